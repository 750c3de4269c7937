using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 购买皮肤返回数据
    /// </summary>
    [Serializable]
    public class PurchaseSkinModel
    {
        /// <summary>
        /// 消耗的金币
        /// </summary>
        public int CostGold;

        /// <summary>
        /// 一次性令牌
        /// </summary>
        public OneTimeToken OneTimeToken;
    }
}
