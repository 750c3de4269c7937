using System;
using DG.Tweening;
using UniRx;
using UnityEngine;

/// <summary>
/// DOTween tweens as UniRx observables: the tween starts when the observable is subscribed,
/// the observable emits <see cref="Unit"/> once when the tween completes and then completes;
/// disposing the subscription kills the tween where it is.
/// </summary>
public static class DOTweenExtensions
{
    /// <summary>
    /// Scales the transform uniformly to <paramref name="endValue"/>.
    /// </summary>
    public static IObservable<Unit> DOScaleObservable(this Transform transform, float endValue, float duration)
    {
        return DOTweenExtensions.FromTween(() => transform.DOScale(endValue, duration));
    }

    /// <summary>
    /// Scales the transform to <paramref name="endValue"/>.
    /// </summary>
    public static IObservable<Unit> DOScaleObservable(this Transform transform, Vector3 endValue, float duration)
    {
        return DOTweenExtensions.FromTween(() => transform.DOScale(endValue, duration));
    }

    /// <summary>
    /// Moves the transform to the local position <paramref name="endValue"/>.
    /// </summary>
    public static IObservable<Unit> DOLocalMoveObservable(this Transform transform, Vector3 endValue, float duration, bool snapping = false)
    {
        return DOTweenExtensions.FromTween(() => transform.DOLocalMove(endValue, duration, snapping));
    }

    /// <summary>
    /// Fades the alpha of a colour to <paramref name="endValue"/>.
    /// </summary>
    public static IObservable<Unit> ToAlphaObservable(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration)
    {
        return DOTweenExtensions.FromTween(() => DOTween.ToAlpha(getter, setter, endValue, duration));
    }

    /// <summary>
    /// Changes a colour to <paramref name="endValue"/>.
    /// </summary>
    public static IObservable<Unit> ToColorObservable(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
    {
        return DOTweenExtensions.FromTween(() => DOTween.To(getter, setter, endValue, duration));
    }

    private static IObservable<Unit> FromTween(Func<Tween> startTween)
    {
        return Observable.Create<Unit>(observer =>
        {
            Tween tween = startTween();
            tween.OnComplete(() =>
            {
                observer.OnNext(Unit.Default);
                observer.OnCompleted();
            });
            return Disposable.Create(() => tween.Kill());
        });
    }
}
