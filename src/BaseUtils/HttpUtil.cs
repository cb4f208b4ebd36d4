/*
 * Wraps WebRequest for two kinds of traffic: file downloads copied straight to disk, and XML posts
 * whose whole reply is kept and scanned for a Code node. Server addresses are read from App.config
 * once, when the class is first used. DifferentiateProxyType sets the process-wide default proxy,
 * so it must run before the requests meant to use it.
 */
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

using EftUpdateAgent.Vo;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// HTTP通讯工具
    /// </summary>
    class HttpUtil
    {
        /// <summary>
        /// 默认升级服务地址（App.config中的UpdateServer）
        /// </summary>
        internal static readonly string DEFAULT_SERVER = ConfigurationManager.AppSettings["UpdateServer"];

        /// <summary>
        /// 默认文件服务器地址（App.config中的FileServer）
        /// </summary>
        internal static readonly string DEFAULT_FILE_SERVER = ConfigurationManager.AppSettings["FileServer"];

        /// <summary>
        /// 使用系统代理及当前用户的默认凭据
        /// </summary>
        internal static void DifferentiateProxyType()
        {
            // Assigning DefaultWebProxy affects every WebRequest created afterwards in this
            // process.
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            WebRequest.DefaultWebProxy = proxy;
        }

        /// <summary>
        /// 下载文件，失败时抛出异常
        /// </summary>
        /// <param name="url">文件地址</param>
        /// <param name="saveFile">保存路径</param>
        /// <param name="timeout">超时毫秒数，0为不限</param>
        internal static bool DownloadFile(string url, string saveFile, int timeout)
        {
            WebRequest request = WebRequest.Create(url);
            // A timeout of 0 or less becomes Timeout.Infinite.
            request.Timeout = timeout > 0 ? timeout : Timeout.Infinite;
            // Any network or file error propagates, so the result is true or an exception;
            // File.Create replaces an existing file.
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(saveFile))
            {
                input.CopyTo(output);
            }
            return true;
        }

        /// <summary>
        /// 提交请求报文，Code取返回报文中Code节点的值，Message为完整的返回报文
        /// </summary>
        internal static CBaseResponseResult HttpPostResultBase(string url, string postData, Encoding encoding)
        {
            byte[] data = encoding.GetBytes(postData);
            WebRequest request = WebRequest.Create(url);
            request.Method = "POST";
            // The charset follows the body's encoding, e.g. UTF-8 gives "text/xml; charset=utf-8",
            // and the reply is decoded with the same encoding.
            request.ContentType = "text/xml; charset=" + encoding.WebName;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            CBaseResponseResult result = new CBaseResponseResult();
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
            {
                result.Message = reader.ReadToEnd();
            }
            XmlDocument doc = new XmlDocument();
            // A reply that is not XML makes LoadXml throw; //Code takes the first Code element at
            // any depth, and when there is none Code keeps the value the new result started with.
            doc.LoadXml(result.Message);
            XmlNode code = doc.SelectSingleNode("//Code");
            if (code != null)
            {
                result.Code = code.InnerText;
            }
            return result;
        }
    }
}
