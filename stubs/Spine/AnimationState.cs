// Stand-in for the Spine runtime's animation state (Spine.AnimationState, Spine.TrackEntry):
// remembers which animation plays on each track and which ones are queued after it. Nothing is drawn.
using System.Collections.Generic;

namespace Spine
{
    /// <summary>An animation set or queued on a track.</summary>
    public class TrackEntry
    {
        /// <summary>The length every stand-in animation has, in seconds.</summary>
        internal const float Duration = 1f;

        internal TrackEntry(string animationName, bool loop, float delay)
        {
            this.AnimationName = animationName;
            this.Loop = loop;
            this.Delay = delay;
        }

        public string AnimationName { get; }

        public bool Loop { get; set; }

        /// <summary>Seconds after the previous entry started before a queued entry starts (0 or less: after the previous one ends).</summary>
        public float Delay { get; set; }

        /// <summary>Seconds this entry has played.</summary>
        public float TrackTime { get; set; }
    }

    /// <summary>The animations playing on the tracks of one skeleton.</summary>
    public class AnimationState
    {
        /// <summary>Per track: the playing entry first, then the queued ones.</summary>
        private readonly Dictionary<int, List<TrackEntry>> tracks = new Dictionary<int, List<TrackEntry>>();

        /// <summary>Plays the animation on the track at once, dropping what played and what was queued there.</summary>
        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            var entry = new TrackEntry(animationName, loop, 0f);
            this.tracks[trackIndex] = new List<TrackEntry> { entry };
            return entry;
        }

        /// <summary>Queues the animation after the last one on the track (plays it at once on an empty track).</summary>
        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
        {
            var entry = new TrackEntry(animationName, loop, delay);
            List<TrackEntry> track;
            if (!this.tracks.TryGetValue(trackIndex, out track))
            {
                this.tracks[trackIndex] = track = new List<TrackEntry>();
            }

            track.Add(entry);
            return entry;
        }

        /// <summary>The entry playing on the track, or null.</summary>
        public TrackEntry GetCurrent(int trackIndex)
        {
            List<TrackEntry> track;
            return this.tracks.TryGetValue(trackIndex, out track) && track.Count > 0 ? track[0] : null;
        }

        /// <summary>Moves every track on by <paramref name="delta"/> seconds, starting queued entries when they are due.</summary>
        public void Update(float delta)
        {
            foreach (List<TrackEntry> track in this.tracks.Values)
            {
                if (track.Count > 0)
                {
                    track[0].TrackTime += delta;
                }

                while (track.Count > 1)
                {
                    float due = track[1].Delay > 0f ? track[1].Delay : TrackEntry.Duration + track[1].Delay;
                    if (track[0].TrackTime < due)
                    {
                        break;
                    }

                    track[1].TrackTime = track[0].TrackTime - due;
                    track.RemoveAt(0);
                }
            }
        }
    }
}
