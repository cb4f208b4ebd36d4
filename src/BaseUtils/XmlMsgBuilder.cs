/*
 * Starts a ClientMsg request as text: for handler "H", method "M" and token "T" the builder holds
 * the XML declaration followed by
 * <ClientMsg><Head><Handler>H</Handler><Method>M</Method><Token>T</Token></Head>, with ClientMsg
 * left open for the caller to close.
 */
using System.Text;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// 请求报文构造
    /// </summary>
    class XmlMsgBuilder
    {
        /// <summary>
        /// 生成报文头，调用方继续追加&lt;QueryPara&gt;…&lt;/QueryPara&gt;&lt;/ClientMsg&gt;
        /// </summary>
        internal static StringBuilder getXmlHead(string handler, string method, string token)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.Append("<ClientMsg>");
            sb.Append("<Head>");
            sb.Append("<Handler>" + handler + "</Handler>");
            sb.Append("<Method>" + method + "</Method>");
            sb.Append("<Token>" + token + "</Token>");
            sb.Append("</Head>");
            return sb;
        }
    }
}
