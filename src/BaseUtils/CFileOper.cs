/*
 * Reads values by name from the assembly's embedded Properties.Resources table and casts each to
 * the type the caller asks for; a missing name yields null.
 */
using System.Resources;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// 程序资源操作
    /// </summary>
    class CFileOper
    {
        private static readonly ResourceManager _resources =
            new ResourceManager("EftUpdateAgent.Properties.Resources", typeof(CFileOper).Assembly);

        /// <summary>
        /// 按名称获取程序资源（Properties\Resources.resx）中的值
        /// </summary>
        internal static T GetResValueByName<T>(string name)
        {
            return (T)_resources.GetObject(name);
        }
    }
}
