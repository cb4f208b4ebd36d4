/*
 * Carries one file entry of the software's file list. Every property is a string that starts
 * empty, so a value never set reads as "" rather than null.
 */
using System;

namespace EftUpdateAgent.Vo
{
    /// <summary>
    /// 软件文件信息
    /// </summary>
    public class Etax_File
    {
        private string _file_name = String.Empty;
        /// <summary>
        /// 文件名（相对软件目录）
        /// </summary>
        public string File_name
        {
            get { return _file_name; }
            set { _file_name = value; }
        }

        private string _file_version = String.Empty;
        /// <summary>
        /// 文件版本
        /// </summary>
        public string File_version
        {
            get { return _file_version; }
            set { _file_version = value; }
        }

        private string _file_uri = String.Empty;
        /// <summary>
        /// 文件下载地址（相对文件服务器）
        /// </summary>
        public string File_uri
        {
            get { return _file_uri; }
            set { _file_uri = value; }
        }

        /// <summary>
        /// Held as text, so comparing it with a computed hash depends on the hex case and format
        /// used on both sides.
        /// </summary>
        private string _file_md5code = String.Empty;
        /// <summary>
        /// 文件MD5码
        /// </summary>
        public string File_md5code
        {
            get { return _file_md5code; }
            set { _file_md5code = value; }
        }
    }
}
