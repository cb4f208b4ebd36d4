/*
 * Stores config content on disk as AES-encrypted Base64 text and reads a required version string
 * from an XML file. SaveContentsAES and GetContentsAES are inverses: saving turns the stream's
 * bytes into Base64, encrypts that text through CSecurityUtil and writes it as UTF-8; reading
 * decrypts the file text, Base64-decodes it and returns the bytes in a MemoryStream.
 * GetUpdatePlatform loads XML into a DataSet and returns the NeedVersion value, or an empty string
 * on any problem.
 */
using System;
using System.Text;
using System.IO;
using System.Data;

namespace EftUpdateAgent
{
    class VersionConfigHelper
    {
        #region // AES加解密KEY         

        /// <summary>
        /// Both methods pass this value for both key arguments, which keeps encryption and
        /// decryption matched.
        /// </summary>
        private static readonly string AESKey = "CHANGE_ME_16CHAR";

        #endregion // End

        internal static Stream GetContentsAES(string configFile)
        {
            using (StreamReader sr = new StreamReader(configFile))
            {
                string content = sr.ReadToEnd();
                string newcontent = CSecurityUtil.DecryptTextByAES(content, AESKey, AESKey);
                // If the decrypted text is not valid Base64 this throws FormatException, and with
                // no catch here it reaches the caller.
                byte[] bt = Convert.FromBase64String(newcontent);

                MemoryStream ms = new MemoryStream();
                ms.Write(bt, 0, bt.Length);
                // The stream is rewound so the caller reads from the first byte; it is returned
                // undisposed, so the caller must dispose it.
                ms.Seek(0, SeekOrigin.Begin);

                return ms;
            }
        }

        /// <summary>
        /// 保存配置文件
        /// </summary>
        internal static void SaveContentsAES(string file, MemoryStream stream)
        {
            // Passing false overwrites any existing file instead of appending.
            using (StreamWriter sw = new StreamWriter(file, false, System.Text.Encoding.UTF8))
            {
                // ToArray copies the whole buffer whatever the stream's Position is.
                string content = Convert.ToBase64String(stream.ToArray());
                string newcontent = CSecurityUtil.EncryptTextByAES(content, AESKey, AESKey);
                sw.Write(newcontent);
            }
        }


        /// <summary>
        /// 获取应用需要的版本
        /// </summary>
        internal static string GetUpdatePlatform(string configFile)
        {
            try
            {
                if (!File.Exists(configFile))
                {
                    Console.WriteLine("应用版本文件不存在");
                    return String.Empty;
                }
                DataSet ds = new DataSet();
                ds.ReadXml(configFile);
                // A missing table, zero rows or a missing column all fall through to the
                // empty-string return below.
                if (ds.Tables.Contains("ApplyVersion"))
                {
                    DataTable dt = ds.Tables["ApplyVersion"];
                    if (dt.Rows.Count > 0 && dt.Columns.Contains("NeedVersion"))
                    {
                        Console.WriteLine("正确获取到应用版本");
                        // Only the first row is read.
                        string needVersion = dt.Rows[0]["NeedVersion"].ToString();
                        return needVersion;
                    }
                }
                Console.WriteLine("应用版本配置文件数据不正确");
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Malformed XML or read errors end here, so callers see the same empty string as
                // for a missing file.
                Console.WriteLine("读取应用版本配置文件异常，" + ex.Message);
                return String.Empty;
            }
        }
    }
}
