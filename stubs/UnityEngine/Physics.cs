// Stand-in for Unity's 2D physics: Rigidbody2D moved by its velocity (no gravity), circle and box colliders with
// an overlap test each frame that sends OnTriggerEnter2D/Exit2D or OnCollisionEnter2D/Exit2D (the minimal response:
// a body in a collision stops).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Moves each active Rigidbody2D by its velocity, then tests each pair of enabled colliders and
    /// compares the overlaps with the previous step's contacts to send enter and exit messages.
    /// Unlike Unity, it never sends OnTriggerStay2D or OnCollisionStay2D, and it has no friction or
    /// bounce.
    /// </summary>
    public enum ForceMode2D
    {
        Force = 0,
        Impulse = 1,
    }

    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }

        [field: SerializeField]
        public float mass { get; set; } = 1f;

        /// <summary>Impulse adds force/mass to velocity; Force adds force/mass*deltaTime.</summary>
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            this.velocity += force / (this.mass > 0f ? this.mass : 1f) * (mode == ForceMode2D.Impulse ? 1f : Time.deltaTime);
        }
    }

    public class Collider2D : Behaviour
    {
        private static int nextId;
        internal readonly int id = ++nextId;

        [field: SerializeField]
        public bool isTrigger { get; set; }

        [field: SerializeField]
        public Vector2 offset { get; set; }

        /// <summary>
        /// Reads the Rigidbody2D on this object only. Unity's attachedRigidbody also finds one on a
        /// parent, so here a child collider under a parent's body counts as having no body.
        /// </summary>
        public Rigidbody2D attachedRigidbody => this.GetComponent<Rigidbody2D>();
    }

    /// <summary>A rectangle (size in local units, scaled and rotated with the object).</summary>
    public sealed class BoxCollider2D : Collider2D
    {
        [field: SerializeField]
        public Vector2 size { get; set; } = Vector2.one;
    }

    /// <summary>A circle (radius in local units, scaled by the larger of the x/y scales).</summary>
    public sealed class CircleCollider2D : Collider2D
    {
        [field: SerializeField]
        public float radius { get; set; } = 0.5f;
    }

    /// <summary>What OnCollisionEnter2D/Exit2D receive: the other object's collider.</summary>
    public class Collision2D
    {
        /// <summary>
        /// Carries only the two colliders. Unity's Collision2D also gives contact points and
        /// relative velocity, which this stub lacks.
        /// </summary>
        internal Collision2D(Collider2D self, Collider2D other)
        {
            this.collider = other;
            this.otherCollider = self;
        }

        public Collider2D collider { get; }
        public Collider2D otherCollider { get; }
        public GameObject gameObject => this.collider.gameObject;
        public Transform transform => this.collider.transform;
    }

    public static class Physics2D
    {
        private static Dictionary<long, Contact> contacts = new Dictionary<long, Contact>();

        internal static void Reset() => contacts.Clear();

        internal static void Step(float deltaTime)
        {
            List<Component> active = Engine.AllObjects().Where(go => go.activeInHierarchy).SelectMany(go => go.components).ToList();
            active.OfType<Rigidbody2D>().ToList().ForEach(body => body.transform.position += (Vector3)(body.velocity * deltaTime));
            List<Collider2D> colliders = active.OfType<Collider2D>().Where(c => c.enabled).ToList();

            Dictionary<long, Contact> now = new Dictionary<long, Contact>();
            List<Contact> entered = new List<Contact>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider2D a = colliders[i], b = colliders[j];
                    if (a.gameObject == b.gameObject || (a.attachedRigidbody == null && b.attachedRigidbody == null) || !Overlap(a, b))
                    {
                        continue;
                    }

                    long key = ((long)Math.Min(a.id, b.id) << 32) | (uint)Math.Max(a.id, b.id);
                    if (!contacts.TryGetValue(key, out Contact contact))
                    {
                        contact = new Contact { a = a, b = b, trigger = a.isTrigger || b.isTrigger };
                        entered.Add(contact);
                    }

                    now[key] = contact;
                }
            }

            Dictionary<long, Contact> before = contacts;
            contacts = now;
            foreach (KeyValuePair<long, Contact> pair in before)
            {
                if (!now.ContainsKey(pair.Key))
                {
                    Notify(pair.Value, "Exit2D");
                }
            }

            foreach (Contact contact in entered)
            {
                if (!contact.trigger)
                {
                    foreach (Rigidbody2D body in new[] { contact.a.attachedRigidbody, contact.b.attachedRigidbody })
                    {
                        if (body != null)
                        {
                            body.velocity = Vector2.zero;
                        }
                    }
                }

                Notify(contact, "Enter2D");
            }
        }

        private static void Notify(Contact contact, string what)
        {
            Send(contact.a, contact.b, contact.trigger, what);
            Send(contact.b, contact.a, contact.trigger, what);
        }

        private static void Send(Collider2D self, Collider2D other, bool trigger, string what)
        {
            if (self != null)
            {
                Engine.SendToObject(self.gameObject, (trigger ? "OnTrigger" : "OnCollision") + what, trigger ? (object)other : new Collision2D(self, other));
            }
        }

        private static bool Overlap(Collider2D a, Collider2D b)
        {
            Shape sa = Shape.Of(a), sb = Shape.Of(b);
            if (sa.circle && sb.circle)
            {
                return (sa.center - sb.center).sqrMagnitude < (sa.radius + sb.radius) * (sa.radius + sb.radius);
            }

            if (sa.circle || sb.circle)
            {
                Shape c = sa.circle ? sa : sb, box = sa.circle ? sb : sa;
                Vector2 d = c.center - box.center;
                Vector2 local = new Vector2(Vector2.Dot(d, box.ux), Vector2.Dot(d, box.uy));
                Vector2 nearest = new Vector2(Mathf.Clamp(local.x, -box.half.x, box.half.x), Mathf.Clamp(local.y, -box.half.y, box.half.y));
                return (local - nearest).sqrMagnitude < c.radius * c.radius;
            }

            foreach (Vector2 axis in new[] { sa.ux, sa.uy, sb.ux, sb.uy })
            {
                float distance = Math.Abs(Vector2.Dot(sb.center - sa.center, axis));
                if (distance >= sa.Extent(axis) + sb.Extent(axis))
                {
                    return false;
                }
            }

            return true;
        }

        private sealed class Contact
        {
            public Collider2D a;
            public Collider2D b;
            public bool trigger;
        }

        private struct Shape
        {
            public bool circle;
            public Vector2 center;
            public float radius;
            public Vector2 half;
            public Vector2 ux;
            public Vector2 uy;

            public static Shape Of(Collider2D c)
            {
                Transform t = c.transform;
                Vector3 scale = t.lossyScale;
                Shape s = new Shape { center = t.TransformPoint(c.offset) };
                if (c is CircleCollider2D circle)
                {
                    s.circle = true;
                    s.radius = circle.radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.y));
                    return s;
                }

                Vector2 size = c is BoxCollider2D box ? box.size : Vector2.zero;
                s.half = new Vector2(size.x * Math.Abs(scale.x) / 2f, size.y * Math.Abs(scale.y) / 2f);
                s.ux = Transform.Rotate2D(Vector3.right, t.WorldAngle);
                s.uy = Transform.Rotate2D(Vector3.up, t.WorldAngle);
                return s;
            }

            public float Extent(Vector2 axis) => this.half.x * Math.Abs(Vector2.Dot(this.ux, axis)) + this.half.y * Math.Abs(Vector2.Dot(this.uy, axis));
        }
    }
}
