using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 玩家信息返回数据
    /// </summary>
    [Serializable]
    public class UserInformationModel
    {
        /// <summary>
        /// 玩家信息
        /// </summary>
        public PlayerModel Player;

        /// <summary>
        /// 一次性令牌
        /// </summary>
        public OneTimeToken OneTimeToken;
    }
}
