/*
 * Reads the setup type, run model and autorun flag from the command line and opens the download
 * window with them.
 */
using System;
using System.Windows.Forms;

namespace EftUpdateAgent
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// 命令行：Update.exe [install|update] [official|private|internal] [autorun]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            SetupTypes setupType = SetupTypes.Update;
            // Only an explicit "install", in any case, selects Install; anything else, or no
            // argument, means Update.
            if (args.Length > 0 && args[0].ToLower() == "install")
            {
                setupType = SetupTypes.Install;
            }
            RunModels runModel = args.Length > 1
                ? DownloadController.GetRunModel(args[1])
                : DownloadController.GetBaseRunModelFromConfig();
            // e.g. "install private autorun" sets the flag; it is static and is set before the
            // form opens.
            SetupController.AutoRun = args.Length > 2 && args[2].ToLower() == "autorun";

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new DownloadForm(setupType, runModel));
        }
    }
}
