/*
 * Carries a response code and message as strings, both starting empty rather than null, though the
 * setters still accept null.
 */
using System;

namespace EftUpdateAgent.Vo
{
    /// <summary>
    /// 公用返回结果对象
    /// </summary>
    public class CBaseResponseResult
    {
        private string _code = String.Empty;
        /// <summary>
        /// 返回代码
        /// </summary>
        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }

        private string _message = String.Empty;
        /// <summary>
        /// 返回消息
        /// </summary>
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }
    }
}
