using System;

namespace Assets.Scenes.SyleRo.Models
{
    /// <summary>
    /// 新用户注册返回数据
    /// </summary>
    [Serializable]
    public class NewUserModel
    {
        /// <summary>
        /// 访问令牌
        /// </summary>
        public string AccessToken;

        /// <summary>
        /// 用户ID
        /// </summary>
        public string RentevanId;
    }
}
