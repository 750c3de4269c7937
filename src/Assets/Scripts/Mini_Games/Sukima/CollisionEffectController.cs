/*
 * Spawns one hit effect per contact with this object's collider. A flag blocks repeats until the
 * contact ends. Each effect gets EffectAutoDestroyable, so it removes itself once its animation
 * finishes.
 */
using UnityEngine;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class CollisionEffectController : MonoBehaviour
    {
        private bool isEffectInvoked = false;

        public GameObject EffectPrefab { get; set; }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            // Does nothing when no prefab is assigned. ObstacleConstructor assigns the prefab when
            // it builds an obstacle.
            if (EffectPrefab != null && !this.isEffectInvoked)
            {
                this.isEffectInvoked = true;

                // The effect is parented beside the other object. Copying that object's
                // localPosition then puts the effect where the other object is.
                var effect = Instantiate<GameObject>(this.EffectPrefab, collision.transform.parent);
                effect.GetComponent<Transform>().localPosition = collision.gameObject.GetComponent<Transform>().localPosition;
                effect.GetComponent<Transform>().localScale = Vector3.one;

                effect.AddComponent<EffectAutoDestroyable>();
            }
        }

        private void OnCollisionExit2D(Collision2D collision)
        {
            // Any collision exit re-arms the effect, even when other contacts remain.
            this.isEffectInvoked = false;
        }
    }
}
