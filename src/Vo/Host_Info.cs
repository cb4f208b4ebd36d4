/*
 * Carries one server entry, its address and priority, both as strings that start empty; the
 * priority is text, so it orders as text unless parsed.
 */
using System;

namespace EftUpdateAgent.Vo
{
    /// <summary>
    /// 服务器信息
    /// </summary>
    public class Host_Info
    {
        private string _host_address = String.Empty;
        /// <summary>
        /// 服务器地址
        /// </summary>
        public string Host_address
        {
            get { return _host_address; }
            set { _host_address = value; }
        }

        private string _host_priority = String.Empty;
        /// <summary>
        /// 优先级
        /// </summary>
        public string Host_priority
        {
            get { return _host_priority; }
            set { _host_priority = value; }
        }
    }
}
