using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 一次性令牌返回数据
    /// </summary>
    [Serializable]
    public class OneTimeTokenModel
    {
        /// <summary>
        /// 一次性令牌
        /// </summary>
        public OneTimeToken OneTimeToken;
    }
}
