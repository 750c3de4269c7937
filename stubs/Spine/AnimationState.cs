// Stand-in for the Spine runtime's animation state (Spine.AnimationState, Spine.TrackEntry, Spine.Animation):
// remembers which animation plays on each track and which ones are queued after it. Nothing is drawn.
using System.Collections.Generic;

namespace Spine
{
    /// <summary>A named skeleton animation.</summary>
    public class Animation
    {
        /// <summary>The length every stand-in animation has, in seconds.</summary>
        public const float DefaultDuration = 1f;

        public Animation(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public float Duration => DefaultDuration;
    }

    /// <summary>An animation set or queued on a track.</summary>
    public class TrackEntry
    {
        internal TrackEntry(int trackIndex, string animationName, bool loop, float delay)
        {
            this.TrackIndex = trackIndex;
            this.Animation = new Animation(animationName);
            this.Loop = loop;
            this.Delay = delay;
        }

        public int TrackIndex { get; }

        public Animation Animation { get; }

        public bool Loop { get; set; }

        /// <summary>Seconds after the previous entry started before a queued entry starts (0 or less: after the previous one ends).</summary>
        public float Delay { get; set; }

        /// <summary>Seconds this entry has played.</summary>
        public float TrackTime { get; set; }

        public override string ToString()
        {
            return this.Animation.Name;
        }
    }

    /// <summary>The animations playing on the tracks of one skeleton.</summary>
    public class AnimationState
    {
        private readonly Dictionary<int, TrackEntry> current = new Dictionary<int, TrackEntry>();
        private readonly Dictionary<int, Queue<TrackEntry>> queued = new Dictionary<int, Queue<TrackEntry>>();

        /// <summary>Plays the animation on the track at once, dropping what played and what was queued there.</summary>
        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            var entry = new TrackEntry(trackIndex, animationName, loop, 0f);
            this.current[trackIndex] = entry;
            this.Queue(trackIndex).Clear();
            return entry;
        }

        /// <summary>Queues the animation after the last one on the track (plays it at once on an empty track).</summary>
        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
        {
            var entry = new TrackEntry(trackIndex, animationName, loop, delay);
            if (this.GetCurrent(trackIndex) == null)
            {
                this.current[trackIndex] = entry;
            }
            else
            {
                this.Queue(trackIndex).Enqueue(entry);
            }

            return entry;
        }

        /// <summary>The entry playing on the track, or null.</summary>
        public TrackEntry GetCurrent(int trackIndex)
        {
            TrackEntry entry;
            return this.current.TryGetValue(trackIndex, out entry) ? entry : null;
        }

        /// <summary>Moves every track on by <paramref name="delta"/> seconds, starting queued entries when they are due.</summary>
        public void Update(float delta)
        {
            foreach (int trackIndex in new List<int>(this.current.Keys))
            {
                TrackEntry entry = this.current[trackIndex];
                entry.TrackTime += delta;
                Queue<TrackEntry> queue = this.Queue(trackIndex);
                while (queue.Count > 0)
                {
                    TrackEntry next = queue.Peek();
                    float due = next.Delay > 0f ? next.Delay : entry.Animation.Duration + next.Delay;
                    if (entry.TrackTime < due)
                    {
                        break;
                    }

                    queue.Dequeue();
                    next.TrackTime = entry.TrackTime - due;
                    this.current[trackIndex] = entry = next;
                }
            }
        }

        private Queue<TrackEntry> Queue(int trackIndex)
        {
            Queue<TrackEntry> queue;
            if (!this.queued.TryGetValue(trackIndex, out queue))
            {
                queue = new Queue<TrackEntry>();
                this.queued[trackIndex] = queue;
            }

            return queue;
        }
    }
}
