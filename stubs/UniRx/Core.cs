// Stand-in for the core types of the old UniRx (the one that defines its own IObservable/IObserver for .NET 3.5):
// IObservable, IObserver, Unit, Disposable, CompositeDisposable, Subject. Everything runs on Unity's main thread.
using System;
using System.Collections.Generic;

namespace UniRx
{
    /// <summary>A source of values pushed to its observers.</summary>
    public interface IObservable<out T>
    {
        IDisposable Subscribe(IObserver<T> observer);
    }

    /// <summary>Receives values, then at most one error or completion.</summary>
    public interface IObserver<in T>
    {
        void OnNext(T value);

        void OnError(Exception error);

        void OnCompleted();
    }

    /// <summary>The value of an observable that only signals that something happened.</summary>
    [Serializable]
    public struct Unit
    {
        public static readonly Unit Default = new Unit();

        public override string ToString() => "()";
    }

    /// <summary>Disposable helpers.</summary>
    public static class Disposable
    {
        /// <summary>A disposable that does nothing.</summary>
        public static readonly IDisposable Empty = new Slot();

        /// <summary>A disposable that runs the action on its first Dispose.</summary>
        public static IDisposable Create(Action dispose)
        {
            return new Slot { OnDispose = dispose };
        }
    }

    /// <summary>Holds one disposable that may arrive after Dispose was called (then it is disposed at once).</summary>
    internal sealed class Slot : IDisposable
    {
        public Action OnDispose;
        private IDisposable inner;
        private bool disposed;

        public void Set(IDisposable value)
        {
            if (this.disposed)
            {
                value?.Dispose();
            }
            else
            {
                this.inner = value;
            }
        }

        public void Dispose()
        {
            var old = this.inner;
            var action = this.OnDispose;
            this.disposed = true;
            this.inner = null;
            this.OnDispose = null;
            old?.Dispose();
            action?.Invoke();
        }
    }

    /// <summary>A group of disposables disposed together.</summary>
    public sealed class CompositeDisposable : IDisposable
    {
        private readonly List<IDisposable> items = new List<IDisposable>();

        public bool IsDisposed { get; private set; }

        /// <summary>Adds the item; once this group is disposed, the item is disposed at once.</summary>
        public void Add(IDisposable item)
        {
            if (this.IsDisposed)
            {
                item.Dispose();
            }
            else
            {
                this.items.Add(item);
            }
        }

        /// <summary>Removes and disposes the item.</summary>
        public void Remove(IDisposable item)
        {
            this.items.Remove(item);
            item.Dispose();
        }

        /// <summary>Disposes and removes every item; the group stays usable.</summary>
        public void Clear()
        {
            var old = this.items.ToArray();
            this.items.Clear();
            foreach (var item in old)
            {
                item.Dispose();
            }
        }

        public void Dispose()
        {
            this.IsDisposed = true;
            this.Clear();
        }
    }

    /// <summary>An observable that its owner pushes values into; every current subscriber gets them.</summary>
    public sealed class Subject<T> : IObservable<T>, IObserver<T>
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();
        private bool stopped;
        private Exception error;

        public void OnNext(T value)
        {
            foreach (var observer in this.observers.ToArray())
            {
                // Skips whoever unsubscribed while this value went round.
                if (this.observers.Contains(observer))
                {
                    observer.OnNext(value);
                }
            }
        }

        public void OnError(Exception error) => this.Stop(error ?? throw new ArgumentNullException(nameof(error)));

        public void OnCompleted() => this.Stop(null);

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (this.stopped)
            {
                Notify(observer, this.error);
                return Disposable.Empty;
            }

            this.observers.Add(observer);
            return Disposable.Create(() => this.observers.Remove(observer));
        }

        private void Stop(Exception error)
        {
            if (!this.stopped)
            {
                this.stopped = true;
                this.error = error;
                var all = this.observers.ToArray();
                this.observers.Clear();
                foreach (var observer in all)
                {
                    Notify(observer, error);
                }
            }
        }

        private static void Notify(IObserver<T> observer, Exception error)
        {
            if (error != null)
            {
                observer.OnError(error);
            }
            else
            {
                observer.OnCompleted();
            }
        }
    }

    /// <summary>
    /// An observer from delegates. After the first error or completion it ignores everything.
    /// Without an error handler an error is thrown (as UniRx does), so the engine logs it.
    /// </summary>
    internal sealed class AnonymousObserver<T> : IObserver<T>
    {
        private readonly Action<T> onNext;
        private readonly Action<Exception> onError;
        private readonly Action onCompleted;
        private bool stopped;

        public AnonymousObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted)
        {
            this.onNext = onNext;
            this.onError = onError;
            this.onCompleted = onCompleted;
        }

        public void OnNext(T value)
        {
            if (!this.stopped)
            {
                this.onNext?.Invoke(value);
            }
        }

        public void OnError(Exception error)
        {
            if (this.stopped)
            {
                return;
            }

            this.stopped = true;
            if (this.onError == null)
            {
                throw error;
            }

            this.onError(error);
        }

        public void OnCompleted()
        {
            var run = this.stopped ? null : this.onCompleted;
            this.stopped = true;
            run?.Invoke();
        }
    }

    /// <summary>
    /// What Observable.Create hands to its subscribe function: forwards until the first error or completion or
    /// until the subscription is disposed; after an error or completion it disposes its upstream subscription.
    /// </summary>
    internal sealed class AnonymousObservable<T> : IObservable<T>
    {
        private readonly Func<IObserver<T>, IDisposable> subscribe;

        public AnonymousObservable(Func<IObserver<T>, IDisposable> subscribe)
        {
            this.subscribe = subscribe;
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            var upstream = new Slot();
            var done = false;
            upstream.OnDispose = () => done = true;
            Action<Action> end = notify =>
            {
                if (!done)
                {
                    done = true;
                    try
                    {
                        notify();
                    }
                    finally
                    {
                        upstream.Dispose();
                    }
                }
            };
            var sink = new AnonymousObserver<T>(
                x =>
                {
                    if (!done)
                    {
                        observer.OnNext(x);
                    }
                },
                e => end(() => observer.OnError(e)),
                () => end(observer.OnCompleted));
            upstream.Set(this.subscribe(sink));
            return upstream;
        }
    }
}
