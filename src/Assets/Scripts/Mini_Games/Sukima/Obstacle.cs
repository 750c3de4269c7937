/*
 * Tags an obstacle prefab with its shape type, which is set in the inspector and read-only from
 * code.
 */
using UnityEngine;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class Obstacle : MonoBehaviour
    {
        public enum ObstacleType
        {
            /// <summary>
            /// None has no prefab in ObstacleConstructor's asset table.
            /// </summary>
            None, Circle, Plank, PlankHorizontal
        }

        [SerializeField]
        private ObstacleType type;

        public ObstacleType Type => this.type;
    }
}
