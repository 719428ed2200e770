using System.Collections.Concurrent;

namespace PriteDor.Extension.Bean
{
    /// <summary>
    /// Login token data; the lifetimes are in seconds and ExpireAt is a timestamp.
    /// </summary>
    [System.Serializable]
    public class TokenInfo
    {
        /// <summary>
        /// 登录认证
        /// </summary>
        public string AccessToken { get; set; }
        
        /// <summary>
        /// access_token 存活时间 (秒)
        /// </summary>
        public long? ExpiresIn { get; set; }
        
        /// <summary>
        /// refresh_token 存活时间 (秒)
        /// </summary>
        public long? RefreshExpiresIn { get; set; }
        
        /// <summary>
        /// token 续期
        /// </summary>
        public string RefreshToken { get; set; }
        
        /// <summary>
        /// 鉴权类型
        /// </summary>
        public string TokenType { get; set; }
        
        /// <summary>
        /// 登录状态
        /// </summary>
        public string SessionState { get; set; }
        
        /// <summary>
        /// token 创建时间
        /// </summary>
        public string NotBeforePolicy { get; set; }
        
        /// <summary>
        /// 登录类型
        /// </summary>
        public string Scope { get; set; }
        
        /// <summary>
        /// accessToken 过期时间 (时间戳)
        /// </summary>
        public long? ExpireAt { get; set; }
        
        /// <summary>
        /// 登录 domain
        /// </summary>
        public string Domain { get; set; }
    }
}
