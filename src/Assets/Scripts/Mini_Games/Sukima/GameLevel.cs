/*
 * Holds a level's obstacle containers and broadcasts every change of its active state.
 */
using UnityEngine;
using UniRx;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class GameLevel : MonoBehaviour
    {
        [SerializeField]
        private ObstacleContainer[] containers;

        private bool isActive;
        private Subject<bool> OnActiveChangedSubject;

        /// <summary>
        /// The subject is created in the constructor, not in Awake. OnActiveChanged is therefore
        /// usable immediately after AddComponent, and LevelConstructor relies on this when it wires
        /// containers and obstacles to the level.
        /// </summary>
        public GameLevel()
        {
            OnActiveChangedSubject = new Subject<bool>();
            OnActiveChanged = OnActiveChangedSubject.AsObservable();
        }

        public ObstacleContainer[] Containers
        {
            get => this.containers;
            set => this.containers = value;
        }

        public IObservable<bool> OnActiveChanged { get; set; }

        public bool IsActive
        {
            get => this.isActive;
            // Every assignment pushes the value, even when it equals the current one. All
            // subscribed containers and obstacles receive the flag.
            set
            {
                this.isActive = value;
                OnActiveChangedSubject.OnNext(isActive);
            }
        }
    }
}
