using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 玩家信息
    /// </summary>
    [Serializable]
    public class PlayerModel
    {
        /// <summary>
        /// 当前金币
        /// </summary>
        public int Gold;

        /// <summary>
        /// 使用中的皮肤ID（0为未设置）
        /// </summary>
        public int InUseSkinID;
    }
}
