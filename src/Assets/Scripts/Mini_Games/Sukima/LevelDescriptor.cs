/*
 * Plain JSON shapes for a saved level, filled and read by LevelConstructor. Each obstacle's path
 * is stored as parallel arrays indexed by path point. The lowercase containers and obstacles names
 * are the JSON keys, since no naming attributes are set.
 */
namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class LevelDescriptor
    {
        public ContainerDescriptor[] containers { get; set; }
    }

    public class ContainerDescriptor
    {
        public ObstacleDescriptor[] obstacles { get; set; }

        /// <summary>
        /// Z rotation, copied to and from Rotation.RotationZ.
        /// </summary>
        public float Rotation { get; set; }

        public float PositionX { get; set; }

        public float PositionY { get; set; }

        public float PositionZ { get; set; }
    }

    public class ObstacleDescriptor
    {
        /// <summary>
        /// These seven arrays hold one entry per path point. LoadNewLevel sizes the path from
        /// PathPointsX.
        /// </summary>
        public float[] PathPointsX { get; set; }

        public float[] PathPointsY { get; set; }

        public float[] PathPointsZ { get; set; }

        public float[] TimeDelayOnExit { get; set; }

        public float[] SpeedOnExit { get; set; }

        public bool[] IsSpeedChanger { get; set; }

        public bool[] IsResetPoint { get; set; }

        public float Rotation { get; set; }

        public float PositionX { get; set; }

        public float PositionY { get; set; }

        public float PositionZ { get; set; }

        /// <summary>
        /// The stored int value of Obstacle.ObstacleType.
        /// </summary>
        public int Type { get; set; }
    }
}
