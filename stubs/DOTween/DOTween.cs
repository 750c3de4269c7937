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
            // Every tween here changes linearly, while DOTween's own tweens ease with OutQuad
            // unless told otherwise.
            return Tween.Create(getter, setter, endValue, duration, null, Color.Lerp);
        }

        /// <summary>Tweens only the alpha of a colour from its current value to <paramref name="endValue"/>.</summary>
        public static Tweener ToAlpha(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration)
        {
            DOSetter<float> setAlpha = alpha =>
            {
                Color color = getter();
                setter(new Color(color.r, color.g, color.b, alpha));
            };
            return Tween.Create(() => getter().a, setAlpha, endValue, duration, null, Mathf.Lerp);
        }
    }

    /// <summary>Tweens started from a Transform; they are killed when the Transform is destroyed.</summary>
    public static class ShortcutExtensions
    {
        /// <summary>Tweens the local scale to <paramref name="endValue"/> on every axis.</summary>
        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return target.DOScale(new Vector3(endValue, endValue, endValue), duration);
        }

        /// <summary>Tweens the local scale to <paramref name="endValue"/>.</summary>
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return Tween.Create(() => target.localScale, value => target.localScale = value, endValue, duration, target, Vector3.Lerp);
        }

        /// <summary>Tweens the local position to <paramref name="endValue"/>; with <paramref name="snapping"/> to whole numbers.</summary>
        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            DOSetter<Vector3> setPosition = value => target.localPosition = snapping
                ? new Vector3((float)Math.Round(value.x), (float)Math.Round(value.y), (float)Math.Round(value.z))
                : value;
            return Tween.Create(() => target.localPosition, setPosition, endValue, duration, target, Vector3.Lerp);
        }
    }
}
