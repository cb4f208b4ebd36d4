/*
 * Parses a reply into an XmlDocument without throwing: malformed XML is written to the console and
 * recorded as a failure, so callers check success() before using getDoc().
 */
using System;
using System.Xml;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// 返回报文解析
    /// </summary>
    class XmlDocParser
    {
        private XmlDocument _doc = new XmlDocument();
        private bool _success = false;

        public XmlDocParser(string xml)
        {
            try
            {
                _doc.LoadXml(xml);
                _success = true;
            }
            catch (XmlException ex)
            {
                Console.WriteLine("解析返回报文出错：" + ex.Message);
            }
        }

        internal bool success()
        {
            return _success;
        }

        internal XmlDocument getDoc()
        {
            return _doc;
        }
    }
}
