using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 用户ID及其权限
    /// </summary>
    [Serializable]
    public class RentevanIdModel
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public string RentevanId;

        /// <summary>
        /// 权限等级
        /// </summary>
        public int Permission;
    }
}
