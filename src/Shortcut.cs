/*
 * Reads and writes Windows shortcut files byte by byte. Save emits a minimal link made of a header
 * and a LinkInfo block that holds the target as both an ANSI and a UTF-16 local base path. Load
 * checks the header, skips any IDList and joins the LinkInfo base path with its suffix, using the
 * Unicode pair when the LinkInfo header is long enough to carry it. A file written by Save
 * therefore reads back to the same Path.
 */
using System;
using System.IO;
using System.Text;

namespace EftUpdateAgent
{
    /// <summary>
    /// 快捷方式（.lnk）读写，直接按Shell Link二进制格式处理，不依赖COM：
    /// 文件头（0x4C字节）之后为可选的IDList，再后为LinkInfo，目标路径取LinkInfo中的本地路径。
    /// </summary>
    class Shortcut
    {
        /// <summary>
        /// The header must carry this class id; Load rejects a file without it, and Save writes it.
        /// </summary>
        private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");
        private const int HeaderSize = 0x4C;
        private const int HasLinkTargetIDList = 0x01;
        private const int HasLinkInfo = 0x02;
        private const int VolumeIDAndLocalBasePath = 0x01;
        private const int LinkInfoHeaderSize = 0x24;
        /// <summary>
        /// 17 bytes: size, drive type, serial and label offset as four ints, plus one zero byte for
        /// an empty label.
        /// </summary>
        private const int VolumeIDSize = 0x11;

        private string _path = string.Empty;

        /// <summary>
        /// 快捷方式的目标路径
        /// </summary>
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// 读取快捷方式文件
        /// </summary>
        public void Load(string linkFile)
        {
            byte[] data = File.ReadAllBytes(linkFile);
            byte[] clsid = new byte[16];
            Array.Copy(data, 4, clsid, 0, 16);
            // The first int must be the header size and bytes 4–19 the class id; anything else is
            // rejected.
            if (BitConverter.ToInt32(data, 0) != HeaderSize || new Guid(clsid) != LinkClsid)
            {
                throw new Exception("不是有效的快捷方式文件：" + linkFile);
            }

            _path = string.Empty;
            int flags = BitConverter.ToInt32(data, 0x14);
            int pos = HeaderSize;
            if ((flags & HasLinkTargetIDList) != 0)
            {
                // The IDList begins with a 2-byte length that does not count itself, hence the
                // extra 2.
                pos += 2 + BitConverter.ToUInt16(data, pos);
            }
            // Without LinkInfo or a local base path, the target stays empty instead of failing.
            if ((flags & HasLinkInfo) == 0 || (BitConverter.ToInt32(data, pos + 8) & VolumeIDAndLocalBasePath) == 0)
            {
                return;
            }
            // A LinkInfo header of 0x24 bytes or more carries Unicode offsets at +28 and +32;
            // shorter headers only have the ANSI base path at +16 and the suffix at +24.
            if (BitConverter.ToInt32(data, pos + 4) >= LinkInfoHeaderSize)
            {
                _path = ReadString(data, pos + BitConverter.ToInt32(data, pos + 28), Encoding.Unicode)
                    + ReadString(data, pos + BitConverter.ToInt32(data, pos + 32), Encoding.Unicode);
            }
            else
            {
                _path = ReadString(data, pos + BitConverter.ToInt32(data, pos + 16), Encoding.Default)
                    + ReadString(data, pos + BitConverter.ToInt32(data, pos + 24), Encoding.Default);
            }
        }

        /// <summary>
        /// 保存为快捷方式文件，目标为Path
        /// </summary>
        public void Save(string linkFile)
        {
            byte[] ansiPath = Encoding.Default.GetBytes(_path + "\0");
            byte[] unicodePath = Encoding.Unicode.GetBytes(_path + "\0");
            // e.g. Path "C:\a.exe": the ANSI path takes 9 bytes at 53, the empty ANSI suffix sits
            // at 62, the Unicode path takes 18 bytes at 63, the empty Unicode suffix sits at 81,
            // and the LinkInfo size is 83.
            int basePathOffset = LinkInfoHeaderSize + VolumeIDSize;
            int suffixOffset = basePathOffset + ansiPath.Length;
            int unicodeOffset = suffixOffset + 1;
            int linkInfoSize = unicodeOffset + unicodePath.Length + 2;

            using (BinaryWriter writer = new BinaryWriter(File.Create(linkFile)))
            {
                // ShellLinkHeader：其余字段（时间、图标、显示方式等）为0
                writer.Write(HeaderSize);
                writer.Write(LinkClsid.ToByteArray());
                writer.Write(HasLinkInfo);
                // Size, class id and flags take 24 bytes; zero padding brings the header to 0x4C.
                writer.Write(new byte[HeaderSize - 24]);

                // LinkInfo
                writer.Write(linkInfoSize);
                writer.Write(LinkInfoHeaderSize);
                writer.Write(VolumeIDAndLocalBasePath);
                writer.Write(LinkInfoHeaderSize);
                writer.Write(basePathOffset);
                writer.Write(0);
                writer.Write(suffixOffset);
                writer.Write(unicodeOffset);
                writer.Write(linkInfoSize - 2);
                // VolumeID：固定磁盘，无卷标
                writer.Write(VolumeIDSize);
                writer.Write(3);
                writer.Write(0);
                writer.Write(0x10);
                writer.Write((byte)0);
                writer.Write(ansiPath);
                writer.Write((byte)0);
                writer.Write(unicodePath);
                writer.Write((short)0);

                // TerminalBlock
                writer.Write(0);
            }
        }

        private static string ReadString(byte[] data, int offset, Encoding encoding)
        {
            int width = encoding == Encoding.Unicode ? 2 : 1;
            int end = offset;
            // Steps one byte at a time, or two for UTF-16, until a zero unit or the end of the
            // data.
            while (end + width <= data.Length && (data[end] != 0 || data[end + width - 1] != 0))
            {
                end += width;
            }
            return encoding.GetString(data, offset, end - offset);
        }
    }
}
