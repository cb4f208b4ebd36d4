using System.IO.Compression;

namespace EftUpdateAgent.ZIP
{
    /// <summary>
    /// 压缩文件处理
    /// </summary>
    class ZipClass
    {
        /// <summary>
        /// 解压缩
        /// </summary>
        /// <param name="args">args[0]为压缩文件，args[1]为解压目录</param>
        internal static void UnZip(string[] args)
        {
            ZipFile.ExtractToDirectory(args[0], args[1]);
        }
    }
}
