// Stand-in for UniRx's Observable: the factories and operators the game calls. Timer, Delay and FromCoroutine
// run on the engine's main loop through MainThreadDispatcher (one thread, engine time), as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UniRx
{
    /// <summary>Observable factories and operators.</summary>
    public static class Observable
    {
        /// <summary>An observable that runs <paramref name="subscribe"/> for each subscriber.</summary>
        public static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe)
            => new AnonymousObservable<T>(subscribe);

        /// <summary>Emits the value and completes, at once.</summary>
        public static IObservable<T> Return<T>(T value)
            => Create<T>(o =>
            {
                o.OnNext(value);
                o.OnCompleted();
                return Disposable.Empty;
            });

        public static IObservable<Unit> ReturnUnit() => Return(Unit.Default);

        /// <summary>Emits 0, 1, 2... first after <paramref name="dueTime"/> (at the earliest on the next dispatcher
        /// tick), then every <paramref name="period"/>, at most once a frame.</summary>
        public static IObservable<long> Timer(TimeSpan dueTime, TimeSpan period)
            => Create<long>(o =>
            {
                long count = 0;
                return MainThreadDispatcher.Schedule(dueTime, period, () => o.OnNext(count++));
            });

        /// <summary>Runs the coroutine on the dispatcher; emits Unit when it ends (and on every yield when
        /// <paramref name="publishEveryYield"/>), then completes. Disposing stops the coroutine.</summary>
        public static IObservable<Unit> FromCoroutine(Func<IEnumerator> coroutine, bool publishEveryYield = false)
            => Create<Unit>(o => MainThreadDispatcher.Run(
                coroutine(),
                o,
                publishEveryYield ? () => o.OnNext(Unit.Default) : (Action)null,
                () =>
                {
                    o.OnNext(Unit.Default);
                    o.OnCompleted();
                }));

        /// <summary>Runs the coroutine on the dispatcher with the observer it pushes its values to.</summary>
        public static IObservable<T> FromCoroutine<T>(Func<IObserver<T>, IEnumerator> coroutine)
            => Create<T>(o => MainThreadDispatcher.Run(coroutine(o), o, null, null));

        /// <summary>Emits one Unit when every source has completed (at once for none).</summary>
        public static IObservable<Unit> WhenAll(params IObservable<Unit>[] sources)
            => Create<Unit>(o => SubscribeAll(sources, o, null, () =>
            {
                o.OnNext(Unit.Default);
                o.OnCompleted();
            }));

        /// <summary>Every value of every source; completes when all have completed.</summary>
        public static IObservable<T> Merge<T>(params IObservable<T>[] sources)
            => Create<T>(o => SubscribeAll(sources, o, o.OnNext, o.OnCompleted));

        /// <summary>Pairs the n-th values of both sources. Completes when a completed source has no queued value
        /// left, and then ends the subscription to the other one.</summary>
        public static IObservable<TR> Zip<TLeft, TRight, TR>(this IObservable<TLeft> left, IObservable<TRight> right, Func<TLeft, TRight, TR> selector)
            => Create<TR>(o =>
            {
                var lefts = new Queue<TLeft>();
                var rights = new Queue<TRight>();
                bool leftEnded = false, rightEnded = false;
                Action drain = () =>
                {
                    while (lefts.Count > 0 && rights.Count > 0)
                    {
                        var a = lefts.Dequeue();
                        var b = rights.Dequeue();
                        Try(o, () => selector(a, b), o.OnNext);
                    }

                    if ((leftEnded && lefts.Count == 0) || (rightEnded && rights.Count == 0))
                    {
                        o.OnCompleted();
                    }
                };
                var group = new CompositeDisposable();
                group.Add(left.Subscribe(new AnonymousObserver<TLeft>(x => { lefts.Enqueue(x); drain(); }, o.OnError, () => { leftEnded = true; drain(); })));
                group.Add(right.Subscribe(new AnonymousObserver<TRight>(x => { rights.Enqueue(x); drain(); }, o.OnError, () => { rightEnded = true; drain(); })));
                return group;
            });

        public static IObservable<TR> Select<T, TR>(this IObservable<T> source, Func<T, TR> selector)
            => Pipe<T, TR>(source, (x, o) => Try(o, () => selector(x), o.OnNext));

        public static IObservable<T> Where<T>(this IObservable<T> source, Func<T, bool> predicate)
            => Pipe<T, T>(source, (x, o) => Try(o, () => predicate(x), pass => { if (pass) o.OnNext(x); }));

        /// <summary>Runs the action on every value before passing it on.</summary>
        public static IObservable<T> Do<T>(this IObservable<T> source, Action<T> onNext)
            => Pipe<T, T>(source, (x, o) => Try(o, () => { onNext(x); return x; }, o.OnNext));

        /// <summary>Hides the identity of the source (a Subject stays private).</summary>
        public static IObservable<T> AsObservable<T>(this IObservable<T> source)
            => Create<T>(o => source.Subscribe(o));

        /// <summary>Every value of the observables that <paramref name="selector"/> makes of the source's values;
        /// completes when the source and all of them have completed.</summary>
        public static IObservable<TR> SelectMany<T, TR>(this IObservable<T> source, Func<T, IObservable<TR>> selector)
            => Create<TR>(o =>
            {
                var group = new CompositeDisposable();
                var running = 1;
                Action completed = () =>
                {
                    if (--running == 0)
                    {
                        o.OnCompleted();
                    }
                };
                group.Add(source.Subscribe(new AnonymousObserver<T>(
                    x => Try(o, () => selector(x), inner =>
                    {
                        running++;
                        var slot = new Slot();
                        group.Add(slot);
                        slot.Set(inner.Subscribe(new AnonymousObserver<TR>(o.OnNext, o.OnError, () =>
                        {
                            group.Remove(slot);
                            completed();
                        })));
                    }),
                    o.OnError,
                    completed)));
                return group;
            });

        /// <summary>The form that LINQ query syntax (<c>from a in x from b in f(a) select ...</c>) calls.</summary>
        public static IObservable<TR> SelectMany<T, TC, TR>(this IObservable<T> source, Func<T, IObservable<TC>> collectionSelector, Func<T, TC, TR> resultSelector)
            => source.SelectMany(x => collectionSelector(x).Select(y => resultSelector(x, y)));

        /// <summary>Passes every value and the completion on after <paramref name="dueTime"/> of engine time
        /// (at the earliest on the next dispatcher tick); errors at once.</summary>
        public static IObservable<T> Delay<T>(this IObservable<T> source, TimeSpan dueTime)
            => Create<T>(o =>
            {
                var group = new CompositeDisposable();
                Action<Action> later = action =>
                {
                    IDisposable pending = null;
                    pending = MainThreadDispatcher.Schedule(dueTime, null, () =>
                    {
                        group.Remove(pending);
                        action();
                    });
                    group.Add(pending);
                };
                group.Add(source.Subscribe(new AnonymousObserver<T>(x => later(() => o.OnNext(x)), o.OnError, () => later(o.OnCompleted))));
                return group;
            });

        public static IDisposable Subscribe<T>(this IObservable<T> source)
            => source.Subscribe(new AnonymousObserver<T>(null, null, null));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext)
            => source.Subscribe(new AnonymousObserver<T>(onNext, null, null));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError)
            => source.Subscribe(new AnonymousObserver<T>(onNext, onError, null));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action onCompleted)
            => source.Subscribe(new AnonymousObserver<T>(onNext, null, onCompleted));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError, Action onCompleted)
            => source.Subscribe(new AnonymousObserver<T>(onNext, onError, onCompleted));

        /// <summary>An operator that handles each value itself and passes errors and completion on.</summary>
        private static IObservable<TR> Pipe<T, TR>(IObservable<T> source, Action<T, IObserver<TR>> onNext)
            => Create<TR>(o => source.Subscribe(new AnonymousObserver<T>(x => onNext(x, o), o.OnError, o.OnCompleted)));

        /// <summary>Hands the selector's result on; an exception it throws goes to <paramref name="observer"/>'s
        /// OnError (exceptions from further down the chain pass through).</summary>
        private static void Try<TO, TV>(IObserver<TO> observer, Func<TV> selector, Action<TV> then)
        {
            TV value;
            try
            {
                value = selector();
            }
            catch (Exception e)
            {
                observer.OnError(e);
                return;
            }

            then(value);
        }

        /// <summary>Subscribes to every source; <paramref name="allCompleted"/> runs when all have completed.</summary>
        private static IDisposable SubscribeAll<T, TO>(IObservable<T>[] sources, IObserver<TO> observer, Action<T> onNext, Action allCompleted)
        {
            var running = sources.Length + 1;
            Action completed = () =>
            {
                if (--running == 0)
                {
                    allCompleted();
                }
            };
            var group = new CompositeDisposable();
            foreach (var source in sources)
            {
                group.Add(source.Subscribe(new AnonymousObserver<T>(onNext, observer.OnError, completed)));
            }

            completed();
            return group;
        }
    }
}
