namespace Assets.Scenes
{
    /// <summary>
    /// The stages of the game and the level assets each of them plays, in order.
    /// </summary>
    public static class StageManager
    {
        /// <summary>
        /// Level asset names (Resources paths of <c>LevelDescriptor</c> JSON files) of every stage.
        /// A stage needs at least three levels.
        /// </summary>
        public static readonly string[][] Stages =
        {
            new[] { "Levels/Level1", "Levels/Level2", "Levels/Level3" },
            new[] { "Levels/Level2", "Levels/Level3", "Levels/Level4" },
            new[] { "Levels/Level3", "Levels/Level4", "Levels/Level5", "Levels/Level2" }
        };

        /// <summary>
        /// Number of stages.
        /// </summary>
        public static int StageCount => StageManager.Stages.Length;
    }
}
