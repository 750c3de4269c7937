using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 所有关卡成绩返回数据
    /// </summary>
    [Serializable]
    public class StageDataModel
    {
        /// <summary>
        /// 各关卡的成绩（按关卡顺序，第一项为关卡1）
        /// </summary>
        public StageData[] StageList;

        /// <summary>
        /// 一次性令牌
        /// </summary>
        public OneTimeToken OneTimeToken;
    }
}
