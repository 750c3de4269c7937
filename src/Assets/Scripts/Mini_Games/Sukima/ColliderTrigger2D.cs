/*
 * Turns Unity's 2D trigger callbacks into two UniRx streams and keeps an overlap flag. Awake
 * creates both subjects, so subscribers must wait until Awake has run. Each enter or exit sets
 * IsColliding and then pushes one Unit.
 */
using UniRx;
using UnityEngine;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class ColliderTrigger2D : MonoBehaviour
    {
        /// <summary>
        /// Private subjects that only this component pushes to. Outside code sees them through the
        /// read-only observables built in Awake.
        /// </summary>
        private Subject<Unit> onTriggerEnterSubject;
        private Subject<Unit> onTriggerExitSubject;

        public bool IsColliding { get; set; }

        public IObservable<Unit> OnTriggerEnter { get; set; }

        public IObservable<Unit> OnTriggerExit { get; set; }

        private void Awake()
        {
            // The flag is a single bool, not a count. If two colliders overlap and one of them
            // leaves, the flag reads false.
            IsColliding = false;

            this.onTriggerEnterSubject = new Subject<Unit>();
            this.OnTriggerEnter = this.onTriggerEnterSubject.AsObservable();

            this.onTriggerExitSubject = new Subject<Unit>();
            this.OnTriggerExit = this.onTriggerExitSubject.AsObservable();
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            IsColliding = true;
            this.onTriggerEnterSubject.OnNext(Unit.Default);
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            IsColliding = false;
            this.onTriggerExitSubject.OnNext(Unit.Default);
        }
    }
}
