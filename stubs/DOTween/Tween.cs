// Stand-in for DOTween's tweens (DG.Tweening.Tween, Tweener, TweenCallback, DOGetter/DOSetter, OnComplete/From/Kill):
// a tween interpolates one value linearly over engine time (Time.deltaTime), advanced by the "~DOTween" runner.
using System;

namespace DG.Tweening
{
    /// <summary>Called when a tween ends.</summary>
    public delegate void TweenCallback();

    /// <summary>Reads the tweened value.</summary>
    public delegate T DOGetter<out T>();

    /// <summary>Writes the tweened value.</summary>
    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>A running animation of one value.</summary>
    public abstract class Tween
    {
        private float duration;
        private float elapsed;
        private bool started;
        private UnityEngine.Object target;
        private bool hasTarget;
        internal TweenCallback onComplete;
        internal Action captureStart;
        internal Action swapEnds;
        internal Action<float> apply;

        internal bool IsActive { get; private set; } = true;

        /// <summary>True when the tween's target object has been destroyed.</summary>
        internal bool TargetLost => this.hasTarget && this.target == null;

        /// <summary>Stops the tween; with <paramref name="complete"/> it first jumps to the end value and runs OnComplete.</summary>
        public void Kill(bool complete = false)
        {
            if (complete)
            {
                this.Finish();
            }

            this.IsActive = false;
        }

        internal void Advance(float deltaTime)
        {
            this.Begin();
            this.elapsed += deltaTime;
            if (this.duration <= 0f || this.elapsed >= this.duration)
            {
                this.Finish();
            }
            else
            {
                this.apply(this.elapsed / this.duration);
            }
        }

        /// <summary>Runs from the given end value back to the current one, starting at once.</summary>
        internal void Reverse()
        {
            this.started = true;
            this.swapEnds();
            this.apply(0f);
        }

        private void Begin()
        {
            if (!this.started)
            {
                this.started = true;
                this.captureStart();
            }
        }

        private void Finish()
        {
            if (!this.IsActive)
            {
                return;
            }

            this.Begin();
            this.IsActive = false;
            this.apply(1f);
            this.onComplete?.Invoke();
        }

        /// <summary>Makes a tween of a value from its current value (read when the tween starts) to <paramref name="end"/>.</summary>
        internal static Tweener Create<T>(DOGetter<T> getter, DOSetter<T> setter, T end, float duration, UnityEngine.Object target, Func<T, T, float, T> lerp)
        {
            T start = default(T);
            var tween = new Tweener
            {
                duration = duration,
                target = target,
                hasTarget = !ReferenceEquals(target, null),
            };
            tween.captureStart = () => start = getter();
            tween.swapEnds = () =>
            {
                start = end;
                end = getter();
            };
            tween.apply = t => setter(lerp(start, end, t));
            TweenRunner.Add(tween);
            return tween;
        }
    }

    /// <summary>A tween from a start value to an end value.</summary>
    public class Tweener : Tween
    {
        internal Tweener()
        {
        }
    }

    /// <summary>Tween settings (DOTween's TweenSettingsExtensions).</summary>
    public static class TweenSettingsExtensions
    {
        /// <summary>Sets the callback run when the tween completes.</summary>
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }

        /// <summary>Makes the tween run from the given end value to the current value; the given value applies at once.</summary>
        public static T From<T>(this T t) where T : Tweener
        {
            t.Reverse();
            return t;
        }
    }
}
