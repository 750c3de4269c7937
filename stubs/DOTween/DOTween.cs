// Stand-in for DOTween's entry points: DOTween.To / DOTween.ToAlpha for colours and the Transform shortcuts
// (DOScale, DOLocalMove) of ShortcutExtensions. Values change linearly.
using System;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>Generic tweens through a getter and a setter.</summary>
    public static class DOTween
    {
        /// <summary>Tweens a colour from its current value to <paramref name="endValue"/>.</summary>
        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            return new ValueTweener<Color>(getter, setter, endValue, duration, null, LerpColor);
        }

        /// <summary>Tweens only the alpha of a colour from its current value to <paramref name="endValue"/>.</summary>
        public static Tweener ToAlpha(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration)
        {
            return new ValueTweener<float>(
                () => getter().a,
                alpha =>
                {
                    Color color = getter();
                    setter(new Color(color.r, color.g, color.b, alpha));
                },
                endValue,
                duration,
                null,
                Lerp);
        }

        internal static float Lerp(float from, float to, float t)
        {
            return from + (to - from) * t;
        }

        internal static Vector3 LerpVector(Vector3 from, Vector3 to, float t)
        {
            return new Vector3(Lerp(from.x, to.x, t), Lerp(from.y, to.y, t), Lerp(from.z, to.z, t));
        }

        private static Color LerpColor(Color from, Color to, float t)
        {
            return new Color(Lerp(from.r, to.r, t), Lerp(from.g, to.g, t), Lerp(from.b, to.b, t), Lerp(from.a, to.a, t));
        }
    }

    /// <summary>Tweens started from a Transform; they are killed when the Transform is destroyed.</summary>
    public static class ShortcutExtensions
    {
        /// <summary>Tweens the local scale to (<paramref name="endValue"/>, <paramref name="endValue"/>, <paramref name="endValue"/>).</summary>
        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return target.DOScale(new Vector3(endValue, endValue, endValue), duration);
        }

        /// <summary>Tweens the local scale to <paramref name="endValue"/>.</summary>
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return new ValueTweener<Vector3>(() => target.localScale, value => target.localScale = value, endValue, duration, target, DOTween.LerpVector);
        }

        /// <summary>Tweens the local position to <paramref name="endValue"/>; with <paramref name="snapping"/> to whole numbers.</summary>
        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return new ValueTweener<Vector3>(
                () => target.localPosition,
                value => target.localPosition = snapping ? new Vector3((float)Math.Round(value.x), (float)Math.Round(value.y), (float)Math.Round(value.z)) : value,
                endValue,
                duration,
                target,
                DOTween.LerpVector);
        }
    }
}
