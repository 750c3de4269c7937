using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 一次性令牌
    /// </summary>
    [Serializable]
    public class OneTimeToken
    {
        /// <summary>
        /// 一次性令牌
        /// </summary>
        public string Token;

        /// <summary>
        /// 有效截止日期
        /// </summary>
        public string ExpireUntil;
    }
}
