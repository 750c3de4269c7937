// Stand-in for UniRx's MainThreadDispatcher: a hidden "~MainThreadDispatcher" object (DontDestroyOnLoad, made
// when first needed and made again after it was destroyed) that runs timers from its Update in engine time and
// runs the coroutines of Observable.FromCoroutine.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UniRx
{
    /// <summary>Runs scheduled work and coroutines on the engine's main loop.</summary>
    public sealed class MainThreadDispatcher : MonoBehaviour
    {
        private static MainThreadDispatcher instance;

        [NonSerialized]
        private readonly List<Work> queue = new List<Work>();

        private static MainThreadDispatcher Instance
        {
            get
            {
                if (instance == null)
                {
                    var host = new GameObject("~MainThreadDispatcher");
                    instance = host.AddComponent<MainThreadDispatcher>();
                    DontDestroyOnLoad(host);
                }

                return instance;
            }
        }

        /// <summary>Runs the action from Update once engine time reaches now + dueTime, never in the tick that
        /// scheduled it; with a period, again every period, at most once a frame. Dispose cancels.</summary>
        internal static IDisposable Schedule(TimeSpan dueTime, TimeSpan? period, Action action)
        {
            var work = new Work
            {
                Due = Time.time + (float)dueTime.TotalSeconds,
                Period = period.HasValue ? (float)period.Value.TotalSeconds : -1f,
                Action = action,
            };
            Instance.queue.Add(work);
            return work;
        }

        /// <summary>Runs the body as a coroutine of the dispatcher; its exceptions go to OnError. Dispose stops it.</summary>
        internal static IDisposable Run<T>(IEnumerator body, IObserver<T> observer, Action onYield, Action onEnd)
        {
            var runner = new CoroutineRun { Owner = Instance };
            runner.Coroutine = runner.Owner.StartCoroutine(Steps(body, observer, onYield, onEnd, runner));
            return runner;
        }

        private static IEnumerator Steps<T>(IEnumerator body, IObserver<T> observer, Action onYield, Action onEnd, CoroutineRun runner)
        {
            while (!runner.Stopped)
            {
                bool more;
                runner.Inside = true;
                try
                {
                    more = body.MoveNext();
                }
                catch (Exception e)
                {
                    runner.Stopped = true;
                    observer.OnError(e);
                    yield break;
                }

                if (!runner.Stopped)
                {
                    runner.Stopped = !more;
                    (more ? onYield : onEnd)?.Invoke();
                }

                runner.Inside = false;
                if (runner.Stopped)
                {
                    yield break;
                }

                yield return body.Current;
            }
        }

        private void Update()
        {
            var now = Time.time;
            foreach (var work in this.queue.ToArray())
            {
                if (work.Cancelled || work.Due > now)
                {
                    continue;
                }

                if (work.Period < 0f)
                {
                    work.Cancelled = true;
                }
                else
                {
                    work.Due = Math.Max(work.Due + work.Period, now);
                }

                try
                {
                    work.Action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            this.queue.RemoveAll(work => work.Cancelled);
        }

        private sealed class Work : IDisposable
        {
            public float Due;
            public float Period;
            public Action Action;
            public bool Cancelled;

            public void Dispose()
            {
                this.Cancelled = true;
            }
        }

        private sealed class CoroutineRun : IDisposable
        {
            public MainThreadDispatcher Owner;
            public Coroutine Coroutine;
            public bool Inside;
            public bool Stopped;

            public void Dispose()
            {
                // Stops at once also while it waits on what it yielded; from inside a step, before the next one.
                if (!this.Stopped && !this.Inside && this.Coroutine != null && this.Owner != null)
                {
                    this.Owner.StopCoroutine(this.Coroutine);
                }

                this.Stopped = true;
            }
        }
    }
}
