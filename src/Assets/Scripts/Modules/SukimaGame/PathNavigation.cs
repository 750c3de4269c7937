/*
 * Moves a UI element back and forth along a list of points in its parent's local x/y space, one
 * Update step at a time. It reverses direction at either end of the list. Reaching a point applies
 * that point's options, such as jumping back to the first point, changing speed, or pausing for a
 * set time. Setting Path restarts travel from the first point, and nothing moves until IsActive is
 * true.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    /// <summary>
    /// Simple class that adds objects to follow specific path of movement.
    /// </summary>
    public class PathNavigation : MonoBehaviour
    {
        /// <summary>
        /// Per-point settings, applied when the object reaches this point.
        /// </summary>
        [Serializable]
        public class PathPoint
        {
            [SerializeField] private float timeDelayOnExtit;
            [SerializeField] private float speedOnExit;
            [SerializeField] private bool isSpeedChanger;
            [SerializeField] private bool isResetPoint;
            [SerializeField] private Vector3 point = Vector3.zero;

            public Vector3 Position
            {
                get { return point; }
                set { point = value; }
            }

            public float TimeDelayOnExit
            {
                get { return timeDelayOnExtit; }
                set { timeDelayOnExtit = value; }
            }

            public float SpeedOnExit
            {
                get { return speedOnExit; }
                set { speedOnExit = value; }
            }

            public bool IsSpeedChanger
            {
                get { return isSpeedChanger; }
                set { isSpeedChanger = value; }
            }

            public bool IsResetPoint
            {
                get { return isResetPoint; }
                set { isResetPoint = value; }
            }
        }


        [SerializeField] private PathPoint[] path;
        [SerializeField] private float velocity;
        [SerializeField] private float worldSpeed = 1f;
        [SerializeField] private int nextPointIndex;
        /// <summary>
        /// +1 walks forward through the path and -1 walks backward. The setter and reset restore it
        /// to 1.
        /// </summary>
        [SerializeField] private int pathDirection;
        [SerializeField] private bool isActive;

        private TimeSpan delayTimer;
        private bool delayIsActive;

        public PathPoint[] Path
        {
            get => path;
            // Applies point 0's options at once and heads for point 1, or stays on point 0 if the
            // path has one point.
            set
            {
                path = value;
                pathDirection = 1;
                nextPointIndex = 0;
                InitializeNextPathPoint();
            }
        }

        public int PathLenght { get; private set; }

        public float WorldSpeed
        {
            get => worldSpeed;
            set => worldSpeed = value;
        }

        public bool IsActive
        {
            get => isActive;
            set => isActive = value;
        }


        /// <summary>
        /// While a delay is pending, each frame only counts it down, and movement resumes on the
        /// frame after it expires.
        /// </summary>
        void Update()
        {
            if (!IsActive)
            {
                return;
            }
                
            if (delayIsActive)
            {
                TimerTick();
                return;




            }

            if (path != null && path.Length > 0)
            {
                var rect = GetComponent<RectTransform>();
                Vector3 pos = rect.localPosition;

                Vector3 destination = path[nextPointIndex].Position;
                var normalized = Vector3.Normalize(destination - pos);
                // The step is velocity × WorldSpeed × deltaTime along the unit direction. Only x
                // and y are applied, so z stays unchanged.
                var velocityVector = normalized * velocity * WorldSpeed * Time.deltaTime;

                pos = new Vector3(pos.x + velocityVector.x, pos.y + velocityVector.y, pos.z);

                rect.localPosition = pos;

                if (PointPassed(pos, destination))
                {
                    InitializeNextPathPoint();
                }
            }
        }

        private bool PointPassed(Vector3 position, Vector3 destination)
        {
            // Distances are scaled by 0.01 before squaring. A squared value that rounds to 0.0
            // counts as arrival, which means within roughly 22 local units. This tolerance catches
            // steps that would overshoot the point.
            if (Math.Round((destination * 0.01f - position * 0.01f).sqrMagnitude, 1) == 0)
            {
                return true;
            }

            return false;
        }

        private void TimerTick()
        {
            if (this.delayTimer > TimeSpan.Zero)
            {
                this.delayTimer -= TimeSpan.FromSeconds(Time.deltaTime);
            }
            else
            {
                delayIsActive = false;
            }
        }

        /// <summary>
        /// After a reset, the speed and delay checks below read point 0, and the index then
        /// advances to 1.
        /// </summary>
        private void InitializeNextPathPoint()
        {
            if (path == null || path.Length == 0)
            {
                return;
            }

            if (path[nextPointIndex].IsResetPoint)
            {
                ResetObjectPosition();
            }

            if (path[nextPointIndex].IsSpeedChanger)
            {
                velocity = path[nextPointIndex].SpeedOnExit;
            }

            if (path[nextPointIndex].TimeDelayOnExit > 0)
            {
                delayTimer = TimeSpan.FromSeconds(path[nextPointIndex].TimeDelayOnExit);
                delayIsActive = true;
            }

            nextPointIndex += pathDirection;

            // The ends bounce. For example, with 4 points, index 4 becomes 2 going backward, and
            // index -1 becomes 1 going forward.
            if (nextPointIndex == path.Length)
            {
                pathDirection = -1;
                nextPointIndex = path.Length - 2;
            }
            else if (nextPointIndex < 0)
            {
                pathDirection = 1;
                nextPointIndex = 1;
            }

            // With a single point, the bounce yields -1, and this clamps it back to 0.
            if (nextPointIndex < 0)
            {
                nextPointIndex = 0;
            }
        }



        private void ResetObjectPosition()
        {
            var rect = GetComponent<RectTransform>();
            rect.localPosition = path[0].Position;

            pathDirection = 1;
            nextPointIndex = 0;
        }


    }
}
