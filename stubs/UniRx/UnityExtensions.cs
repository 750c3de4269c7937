// Stand-in for UniRx's Unity glue: AddTo (a subscription that ends when its GameObject is destroyed),
// Button.OnClickAsObservable, and UniRx.Triggers.OnPointerDownAsObservable.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UniRx
{
    /// <summary>Extensions that tie observables to Unity objects.</summary>
    public static class UnityExtensions
    {
        /// <summary>Adds the subscription to the group.</summary>
        public static T AddTo<T>(this T disposable, CompositeDisposable container)
            where T : IDisposable
        {
            container.Add(disposable);
            return disposable;
        }

        /// <summary>Disposes the subscription when the object is destroyed (at once if it already is).</summary>
        public static T AddTo<T>(this T disposable, GameObject gameObject)
            where T : IDisposable
        {
            if (gameObject == null)
            {
                disposable.Dispose();
                return disposable;
            }

            GetOrAdd<ObservableDestroyTrigger>(gameObject).Add(disposable);
            return disposable;
        }

        /// <summary>Disposes the subscription when the component's GameObject is destroyed.</summary>
        public static T AddTo<T>(this T disposable, Component component)
            where T : IDisposable
        {
            return disposable.AddTo(component == null ? null : component.gameObject);
        }

        /// <summary>A Unit on every click while subscribed.</summary>
        public static IObservable<Unit> OnClickAsObservable(this Button button)
        {
            return Observable.Create<Unit>(o =>
            {
                UnityAction listener = () => o.OnNext(Unit.Default);
                button.onClick.AddListener(listener);
                return Disposable.Create(() => button.onClick.RemoveListener(listener));
            });
        }

        internal static T GetOrAdd<T>(GameObject gameObject)
            where T : Component
        {
            var found = gameObject.GetComponent<T>();
            return found != null ? found : gameObject.AddComponent<T>();
        }
    }

    /// <summary>Hidden component that disposes what was added to it when its GameObject is destroyed.</summary>
    public sealed class ObservableDestroyTrigger : MonoBehaviour
    {
        [NonSerialized]
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        internal void Add(IDisposable disposable)
        {
            this.disposables.Add(disposable);
        }

        private void OnDestroy()
        {
            this.disposables.Dispose();
        }
    }
}

namespace UniRx.Triggers
{
    /// <summary>Observables of UI events.</summary>
    public static class ObservableTriggerExtensions
    {
        /// <summary>The pointer-down events on the component's GameObject.</summary>
        public static IObservable<PointerEventData> OnPointerDownAsObservable(this Component component)
        {
            return UnityExtensions.GetOrAdd<ObservablePointerDownTrigger>(component.gameObject).Events;
        }
    }

    /// <summary>Hidden component that passes the pointer-down events of its GameObject on.</summary>
    public sealed class ObservablePointerDownTrigger : MonoBehaviour, IPointerDownHandler
    {
        [NonSerialized]
        private Subject<PointerEventData> onPointerDown;

        internal IObservable<PointerEventData> Events => this.onPointerDown ?? (this.onPointerDown = new Subject<PointerEventData>());

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
        {
            this.onPointerDown?.OnNext(eventData);
        }

        private void OnDestroy()
        {
            this.onPointerDown?.OnCompleted();
        }
    }
}
