using System;
using System.Collections.Generic;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 广告服务器设置返回数据
    /// </summary>
    [Serializable]
    public class ByteDanceAdConfigModel
    {
        /// <summary>
        /// 各用途的激励广告设置
        /// </summary>
        public List<ByteDanceAdModel> TiktokInfoList = new List<ByteDanceAdModel>();
    }
}
