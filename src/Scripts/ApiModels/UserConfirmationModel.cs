using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 用户令牌验证返回数据
    /// </summary>
    [Serializable]
    public class UserConfirmationModel
    {
        /// <summary>
        /// 访问令牌对应的用户ID及权限
        /// </summary>
        public RentevanIdModel RentevanId;
    }
}
