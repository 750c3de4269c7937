using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 激励广告设置
    /// </summary>
    [Serializable]
    public class ByteDanceAdModel
    {
        /// <summary>
        /// 广告应用ID
        /// </summary>
        public string AppID;

        /// <summary>
        /// 用途代码（如 continue、double coin）
        /// </summary>
        public string Code;

        /// <summary>
        /// 激励广告位ID
        /// </summary>
        public string RewardID;

        /// <summary>
        /// 奖励名称
        /// </summary>
        public string RewardName;

        /// <summary>
        /// 奖励数量
        /// </summary>
        public int RewardNum;
    }
}
