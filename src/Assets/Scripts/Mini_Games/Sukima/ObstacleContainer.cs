/*
 * Holds the obstacle GameObjects belonging to one container, assigned by ObstacleConstructor and
 * LevelConstructor.
 */
using UnityEngine;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class ObstacleContainer : MonoBehaviour
    {
        [SerializeField]
        private GameObject[] obstacles;

        public GameObject[] Obstacles
        {
            get => this.obstacles;
            set => this.obstacles = value;
        }
    }
}
