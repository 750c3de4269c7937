using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 玩家拥有的皮肤返回数据
    /// </summary>
    [Serializable]
    public class UserSkinsModel
    {
        /// <summary>
        /// 拥有的皮肤ID
        /// </summary>
        public int[] SkinList;

        /// <summary>
        /// 一次性令牌
        /// </summary>
        public OneTimeToken OneTimeToken;
    }
}
