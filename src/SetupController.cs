/*
 * Holds process-wide setup state, namely the install folder and the autorun flag that Main sets,
 * and writes the program's shortcuts.
 */
using System;
using System.IO;
using System.Windows.Forms;

using EftUpdateAgent.BaseUtils;

namespace EftUpdateAgent
{
    /// <summary>
    /// 安装信息及快捷方式
    /// </summary>
    static class SetupController
    {
        private static bool _autoRun = false;

        /// <summary>
        /// 软件目录，即本程序所在目录
        /// </summary>
        internal static string SetupFolder
        {
            // Application.StartupPath is the folder of the running executable, so downloads land
            // beside the agent itself.
            get { return Application.StartupPath; }
        }

        /// <summary>
        /// 安装完成后是否自动启动软件
        /// </summary>
        internal static bool AutoRun
        {
            get { return _autoRun; }
            set { _autoRun = value; }
        }

        /// <summary>
        /// 创建桌面快捷方式及开始菜单快捷方式
        /// </summary>
        internal static void CreateShortcut()
        {
            string shortcutName = CFileOper.GetResValueByName<string>("SoftWareShortcutName");
            Shortcut link = new Shortcut();
            // Every shortcut targets the SoftWareIconName resource plus ".exe" inside SetupFolder.
            link.Path = Path.Combine(SetupFolder, CFileOper.GetResValueByName<string>("SoftWareIconName") + ".exe");

            string[] folders = {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), shortcutName) };
            foreach (string folder in folders)
            {
                // The Programs subfolder may not exist yet; CreateDirectory does nothing for an
                // existing folder, and Save overwrites an existing .lnk.
                Directory.CreateDirectory(folder);
                link.Save(Path.Combine(folder, shortcutName + ".lnk"));
            }
        }
    }
}
