/*
 * Spins a UI element about its z axis by rotationZ × WorldSpeed degrees per second while IsActive
 * is true.
 */
using UnityEngine;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    /// <summary>
    /// Simple class that allows to rotate specific object on z axis.
    /// </summary>
    public class Rotation : MonoBehaviour
    {
        [SerializeField]
        private float rotationZ;
        [SerializeField]
        private float worldSpeed = 1f;
        [SerializeField]
        private bool isActive;

        public float WorldSpeed
        {
            get { return worldSpeed; }
            set { worldSpeed = value; }
        }

        public float RotationZ
        {
            get { return rotationZ; }
            set { rotationZ = value; }
        }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        private void Update()
        {
            if (IsActive)
            {
                var rect = GetComponent<RectTransform>();
                // Multiplying by Time.deltaTime makes the speed independent of frame rate, and a
                // negative rotationZ spins the other way.
                rect.Rotate(new Vector3(0, 0, rotationZ * WorldSpeed * Time.deltaTime));
            }
        }
    }
}
