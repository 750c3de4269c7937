using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 关卡结果通知返回数据
    /// </summary>
    [Serializable]
    public class StageResultModel
    {
        /// <summary>
        /// 一次性令牌
        /// </summary>
        public OneTimeToken OneTimeToken;
    }
}
