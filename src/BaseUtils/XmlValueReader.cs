/*
 * Maps matching XML elements onto new instances of a value object by reflection, copying each
 * child element's text into the public property of the same name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// 报文节点到对象的读取
    /// </summary>
    class XmlValueReader
    {
        /// <summary>
        /// 每个nodeName节点（parentNodeName不为null时仅取其下的节点）生成一个与template同类型的对象，
        /// 公共属性取同名子节点的值
        /// </summary>
        internal static List<object> fetchObject(XmlDocument doc, object template, string parentNodeName, string nodeName)
        {
            List<object> result = new List<object>();
            // For parent "Files" and node "File" the path is //Files/File; a null parent matches
            // every File element in the document.
            string xpath = parentNodeName == null ? "//" + nodeName : "//" + parentNodeName + "/" + nodeName;
            // Only the template's runtime type is used, and it needs a public parameterless
            // constructor.
            Type type = template.GetType();
            foreach (XmlNode node in doc.SelectNodes(xpath))
            {
                object obj = Activator.CreateInstance(type);
                foreach (PropertyInfo property in type.GetProperties())
                {
                    XmlElement child = node[property.Name];
                    if (child != null && property.CanWrite)
                    {
                        // The text is assigned as a string, so only writable string properties can
                        // be filled; missing children leave defaults.
                        property.SetValue(obj, child.InnerText, null);
                    }
                }
                result.Add(obj);
            }
            return result;
        }
    }
}
