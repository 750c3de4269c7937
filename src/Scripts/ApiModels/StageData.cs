using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 单个关卡的最佳成绩
    /// </summary>
    [Serializable]
    public class StageData
    {
        /// <summary>
        /// 最高评分
        /// </summary>
        public int HighScore;

        /// <summary>
        /// 最大连锁数
        /// </summary>
        public int HighChain;
    }
}
