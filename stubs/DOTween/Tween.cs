// Stand-in for DOTween's tweens (DG.Tweening.Tween, Tweener, TweenCallback, DOGetter/DOSetter and the
// OnComplete/From/Kill calls): a tween interpolates one value linearly over engine time (Time.deltaTime) and is
// advanced by the hidden "~DOTween" runner.
using System;
using UnityEngine;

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
        private readonly float duration;
        private readonly UnityEngine.Object target;
        private readonly bool hasTarget;
        private float elapsed;
        private bool started;

        internal Tween(float duration, UnityEngine.Object target)
        {
            this.duration = duration;
            this.target = target;
            this.hasTarget = !ReferenceEquals(target, null);
            TweenRunner.Add(this);
        }

        /// <summary>Runs when the tween reaches its end value (not when it is killed without completing).</summary>
        internal TweenCallback onComplete;

        /// <summary>False once the tween has completed or been killed.</summary>
        internal bool IsActive { get; private set; } = true;

        /// <summary>Stops the tween; with <paramref name="complete"/> it first jumps to the end value and runs OnComplete.</summary>
        public void Kill(bool complete = false)
        {
            if (!this.IsActive)
            {
                return;
            }

            if (complete)
            {
                this.Finish();
            }
            else
            {
                this.IsActive = false;
            }
        }

        /// <summary>True when the tween's target object has been destroyed.</summary>
        internal bool TargetLost => this.hasTarget && this.target == null;

        /// <summary>Moves the tween on by <paramref name="deltaTime"/> seconds.</summary>
        internal void Advance(float deltaTime)
        {
            if (!this.started)
            {
                this.Begin();
            }

            this.elapsed += deltaTime;
            if (this.duration <= 0f || this.elapsed >= this.duration)
            {
                this.Finish();
            }
            else
            {
                this.Apply(this.elapsed / this.duration);
            }
        }

        /// <summary>Swaps the ends: the tween runs from the given value back to the current one, starting at once.</summary>
        internal void Reverse()
        {
            this.SwapEnds();
            this.started = true;
            this.Apply(0f);
        }

        private void Begin()
        {
            this.started = true;
            this.CaptureStart();
        }

        private void Finish()
        {
            if (!this.started)
            {
                this.Begin();
            }

            this.IsActive = false;
            this.Apply(1f);
            this.onComplete?.Invoke();
        }

        /// <summary>Reads the start value from the target.</summary>
        internal abstract void CaptureStart();

        /// <summary>Reads the current value as the end and makes the given end value the start.</summary>
        internal abstract void SwapEnds();

        /// <summary>Writes the value at <paramref name="t"/> (0 = start, 1 = end).</summary>
        internal abstract void Apply(float t);
    }

    /// <summary>A tween from a start value to an end value.</summary>
    public abstract class Tweener : Tween
    {
        internal Tweener(float duration, UnityEngine.Object target)
            : base(duration, target)
        {
        }
    }

    /// <summary>A tween of one value of type <typeparamref name="T"/> through a getter and a setter.</summary>
    internal sealed class ValueTweener<T> : Tweener
    {
        private readonly DOGetter<T> getter;
        private readonly DOSetter<T> setter;
        private readonly Func<T, T, float, T> lerp;
        private T start;
        private T end;

        public ValueTweener(DOGetter<T> getter, DOSetter<T> setter, T end, float duration, UnityEngine.Object target, Func<T, T, float, T> lerp)
            : base(duration, target)
        {
            this.getter = getter;
            this.setter = setter;
            this.end = end;
            this.lerp = lerp;
        }

        internal override void CaptureStart()
        {
            this.start = this.getter();
        }

        internal override void SwapEnds()
        {
            this.start = this.end;
            this.end = this.getter();
        }

        internal override void Apply(float t)
        {
            this.setter(this.lerp(this.start, this.end, t));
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
