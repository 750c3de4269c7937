using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 服务器信息返回数据
    /// </summary>
    [Serializable]
    public class SystemViewModel
    {
        /// <summary>
        /// 服务器名称
        /// </summary>
        public string Name;

        /// <summary>
        /// 服务器版本
        /// </summary>
        public string Version;

        /// <summary>
        /// 是否维护中
        /// </summary>
        public bool Maintenance;
    }
}
