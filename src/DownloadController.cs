/*
 * Downloads, installs and verifies the application's files in a background worker, then restarts
 * or exits the application. Download() stores the target and temp folders and starts the worker.
 * DoWork then runs in this order: read saved server addresses, post an update query, compare the
 * returned file list with the saved versions, download each needed file (trying file servers in
 * priority order), copy the temp folder over the target and check MD5 codes. The server and file
 * lists live in instance fields shared by these steps. The completion handler reports errors or
 * success, may launch the installed program, and always exits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.IO;
using System.Threading;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Diagnostics;
using System.ComponentModel;

using EftUpdateAgent.BaseUtils;
using EftUpdateAgent.Vo;
using EftUpdateAgent.ZIP;

namespace EftUpdateAgent
{
    class DownloadController
    {
        /// <summary>
        /// Fallback platform tag sent in the update query when the apply-version config gives none
        /// or cannot be read.
        /// </summary>
        const string SOFT_DEFAULT_PLATFORM = "wwpc";

        /// <summary>
        /// Sent as FrameworkVersion in the update query.
        /// </summary>
        private string _compileEnvironment = "4.0";
        BackgroundWorker _bkWorker = new BackgroundWorker();
        /// <summary>
        /// Every file the server lists. It is written back to the local config after a successful
        /// run.
        /// </summary>
        List<Etax_File> _serverFiles = new List<Etax_File>();

        /// <summary>
        /// Subset of _serverFiles whose name and version are not found in the local config, or
        /// every server file when there is no usable config or this is an install.
        /// </summary>
        List<Etax_File> _downloadFiles = new List<Etax_File>();
        /// <summary>
        /// Server files that carry an MD5 code; each is checked against the installed copy after
        /// copying.
        /// </summary>
        private List<Etax_File> _compareMd5CodeFiles = new List<Etax_File>();

        /// <summary>
        /// File download hosts, sorted by Host_priority before each file download. It starts with a
        /// default host and, in Official mode, one more host placed first; hosts from the server
        /// response are appended.
        /// </summary>
        List<Host_Info> _downFileServer = new List<Host_Info>();
        /// <summary>
        /// Update-query servers read from the local config. RoundPostData puts the default server
        /// first.
        /// </summary>
        List<Host_Info> _etaxServer = new List<Host_Info>();

        RunModels _runModel = RunModels.Official;
        SetupTypes _setupType = SetupTypes.Update;
        string _downloadDir = string.Empty;
        string _targetDir = string.Empty;
        private BackWorkTypes _currentBackWorkType;

        internal event DownloadProgressChangedHandler ProgressChanged;

        #region property

        /// <summary>
        /// Local version config, read through VersionConfigHelper.GetContentsAES and written
        /// through SaveContentsAES. It holds File, ModelType and ETaxServer entries.
        /// </summary>
        private string SystemConfigFile
        {
            get
            {
                return Path.Combine(SetupController.SetupFolder, @"config\VersionConfig.xml");
            }
        }

        /// <summary>
        /// 应用的新版本配置信息
        /// </summary>
        private string SystemApplyVersionConfigFile
        {
            get
            {
                return Path.Combine(SetupController.SetupFolder, @"config\ApplyVersionConfig.xml");
            }
        }

        #endregion

        /// <summary>
        /// Wires the worker events and seeds the file-server list. The worker reports progress but
        /// cannot be cancelled. In Official mode there are two hosts with priorities "8" and "9",
        /// so after sorting the "8" host is tried first.
        /// </summary>
        public DownloadController(SetupTypes setupType, RunModels runModel)
        {
            _bkWorker.WorkerReportsProgress = true;
            _bkWorker.WorkerSupportsCancellation = false;
            _bkWorker.DoWork += new DoWorkEventHandler(DownLoadWorker_DoWork);
            _bkWorker.ProgressChanged += new ProgressChangedEventHandler(DownLoadWorker_ProgressChanged);
            _bkWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DownLoadWorker_RunWorkerCompleted);

            _setupType = setupType;
            _runModel = runModel;

            Host_Info fileSer = new Host_Info();
            fileSer.Host_address = HttpUtil.DEFAULT_FILE_SERVER;
            fileSer.Host_priority = "9";
            _downFileServer.Add(fileSer);
            if (_runModel == RunModels.Official)
            {
                Host_Info cert = new Host_Info();
                cert.Host_address = "http://download.bjca.org.cn/download/bjtax";
                cert.Host_priority = "8";
                _downFileServer.Insert(0, cert);
            }

            GetFrameworkVersion();
        }

        #region BackgroundWorker事件

        /// <summary>
        /// BackgroundWorker raises this on the context that called RunWorkerAsync, so subscribers
        /// get each DownloadStatus there. A UserState that is not a DownloadStatus arrives as null.
        /// </summary>
        private void DownLoadWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(e.UserState as DownloadStatus);
            }
        }

        /// <summary>
        /// Any exception thrown from DoWork arrives here as e.Error and is shown with a title
        /// chosen by setup type. Installs not started by AutoRun only show a success message.
        /// Auto-run installs and updates rename old shortcuts and launch the program.
        /// Application.Exit runs in every case.
        /// </summary>
        private void DownLoadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            if (e.Error != null)
            {

                string title = "安装失败";
                if (this._setupType == SetupTypes.Update)
                    title = "更新失败";
                MessageBox.Show(e.Error.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);


            }
            else if (this._setupType == SetupTypes.Install && !SetupController.AutoRun)
            {
                string msg = string.Format("您已成功安装{0}。", CFileOper.GetResValueByName<string>("SoftWareChineseName"));
                MessageBox.Show(msg, "安装成功", MessageBoxButtons.OK, MessageBoxIcon.Information);

            }
            else if ((this._setupType == SetupTypes.Install && SetupController.AutoRun) || (this._setupType == SetupTypes.Update))
            {
                // 软件升级自动重命名更新快捷方式名称。
                RenameLinkFileName();

                // The program is started with the arguments "1 " followed by the lower-case run
                // model, for example "1 official".
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = System.IO.Path.Combine(SetupController.SetupFolder, CFileOper.GetResValueByName<string>("SoftWareIconName") + ".exe");
                StringBuilder sb = new StringBuilder();
                sb.Append("1 ");
                sb.Append(this._runModel.ToString().ToLower());
                psi.Arguments = sb.ToString();
                if (File.Exists(psi.FileName))
                {
                    Process.Start(psi);
                }
                else
                {
                    string msg = string.Format("更新安装失败，未能找到软件启动程序“{0}”。", psi.FileName);
                    MessageBox.Show(msg, "开启软件", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            Application.Exit();
        }

        /// <summary>
        /// Runs on the worker thread. An exception from any step ends the run and reaches
        /// RunWorkerCompleted as e.Error. The finally block removes the temp folder and records the
        /// program path on both success and failure.
        /// </summary>
        private void DownLoadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                _bkWorker.ReportProgress(0, new DownloadStatus(2, "正在连接服务器"));

                #region server info

                // Proxy detection runs before the first network request.
                HttpUtil.DifferentiateProxyType();
                try
                {
                    // Saved servers must be loaded first, because RoundPostData inside
                    // GetServerRequestInfo iterates _etaxServer.
                    GetServerInfoFromConfig();
                    GetServerRequestInfo();
                }
                catch (Exception ex)
                {
                    // The status carries the exception, and the rethrow keeps its message so the
                    // error dialog can show it.
                    _bkWorker.ReportProgress(0, new DownloadStatus(100, "获取软件文件列表出现异常。 ", ex));
                    throw new Exception("获取软件文件列表出现异常，" + ex.Message);
                }
                #endregion

                #region Download

                // Starting at 0.2 keeps the first report above zero. With 4 files the reports are
                // 5, 30, 55 and 80 percent.
                float fCurrDownloaded = 0.2f;
                int proValue = 0;

                bool isFinished = false;
                // Raises the per-host HTTP connection limit to twice the file count, for example
                // 10 for 5 files. With two or fewer files the limit is left unchanged.
                if (this._downloadFiles != null && this._downloadFiles.Count > 2)
                {
                    System.Net.ServicePointManager.DefaultConnectionLimit = this._downloadFiles.Count * 2;
                }

                foreach (Etax_File f in this._downloadFiles)
                {
                    #region report progress
                    proValue = (int)((fCurrDownloaded / this._downloadFiles.Count) * 100);
                    fCurrDownloaded = fCurrDownloaded + 1;

                    _bkWorker.ReportProgress(
                        proValue,
                        new DownloadStatus(proValue, "正在下载: " + Path.GetFileNameWithoutExtension(f.File_name))
                        );
                    #endregion

                    // Server file names use forward slashes. They are turned into Windows
                    // separators so that subfolders are created under the temp folder.
                    var saveFile = Path.Combine(this._downloadDir, f.File_name.Replace("/", "\\"));
                    // Rejects list entries whose resolved path leaves the temp folder, such as
                    // names containing "..\". Nothing is written outside the folder for them.
                    if (!IsPathInsideFolder(this._downloadDir, saveFile))
                    {
                        throw new Exception("软件文件列表中的文件路径无效：" + f.File_name);
                    }

                    // Creates any subfolder named in the file path before the download writes into
                    // it.
                    Directory.CreateDirectory(Path.GetDirectoryName(saveFile));

                    // Tries each file host in turn. A false result means every host failed, and
                    // the whole run stops.
                    isFinished = RoundDownloadFile(f, saveFile);
                    if (!isFinished)
                    {
                        _bkWorker.ReportProgress(
                            99,
                            new DownloadStatus(100, "更新出现错误")
                            );
                        throw new Exception("未能连接到软件相关文件，请检查网络是否存在问题。");
                    }

                    if (_runModel == RunModels.Official)
                    {
                        Thread.Sleep(30);
                    }
                }

                _bkWorker.ReportProgress(99, new DownloadStatus(100, "更新文件下载完毕"));

                #endregion

                #region Apply

                _bkWorker.ReportProgress(99, new DownloadStatus(100, "正在应用更新"));
                try
                {
                    // Copies everything from the temp folder to the target except .zip files,
                    // which were already extracted there. Any copy failure is replaced by a
                    // message about files being in use.
                    CopyFiles(_downloadDir, _targetDir);
                }
                catch (Exception)
                {
                    throw new Exception("未能成功应用更新的文件，请确定相关文件未被占用。");
                }

                if (_setupType == SetupTypes.Install)
                {
                    SetupController.CreateShortcut();
                }

                #endregion

                #region save info

                // When no file needed downloading, the saved config and the install log stay as
                // they were.
                if (_downloadFiles.Count > 0)
                {
                    SaveServerInfoToConfig();
                    SaveInstallLog(_targetDir);
                }
                #endregion

                #region 完成

                string nowFile = string.Empty;
                string nowHashValue = string.Empty;
                // Runs even when nothing was downloaded, so every server file with an MD5 code is
                // checked against the installed copy. A missing file or a different hash aborts
                // the run.
                foreach (Etax_File f in this._compareMd5CodeFiles)
                {
                    // A zip entry was extracted and not copied, so its installed counterpart is
                    // found by base name. For example "lib/data.zip" matches "lib\data.xml" in the
                    // target.
                    if (this.IsZipFile(f.File_name))
                    {
                        nowFile = FindSameNameFile(_targetDir, f.File_name);
                        if (string.IsNullOrEmpty(nowFile))
                        {
                            throw new Exception(CFileOper.GetResValueByName<string>("SoftWareChineseName") + "：" + f.File_name + "\n" + nowFile + "文件丢失，请重新下载安装。");
                        }
                    }
                    else
                    {
                        // Non-zip names are combined directly. A forward slash in the name still
                        // works, because Windows path APIs accept both separators.
                        nowFile = Path.Combine(_targetDir, f.File_name);
                    }

                    if (File.Exists(nowFile))
                    {
                        nowHashValue = GetMD5HashFromFile(nowFile);
                        if (nowHashValue != f.File_md5code)
                        {
                            throw new Exception(CFileOper.GetResValueByName<string>("SoftWareChineseName") + "：" + f.File_name + "\n" + nowFile + "(" + nowHashValue + ")" + "\n" + "不是最新文件或相关文件已被外部程序修改，请重新下载安装。");
                        }

                    }
                    else
                    {
                        throw new Exception(CFileOper.GetResValueByName<string>("SoftWareChineseName") + "：" + f.File_name + "\n" + nowFile + "文件丢失，请重新下载安装。");
                    }
                }

                if (this._setupType == SetupTypes.Install)
                {
                    _bkWorker.ReportProgress(99, new DownloadStatus(100, "安装完成"));
                }

                #endregion
            }
            finally
            {
                //cleanup download directory
                if (Directory.Exists(_downloadDir))
                {
                    // Deletion failures are only logged, so the finally block can still record the
                    // program path.
                    try { Directory.Delete(_downloadDir, true); }
                    catch (Exception ep) { Console.WriteLine(ep.ToString()); }
                }
                RecordApplicationPath();
            }
        }


        /// <summary>将旧版本的桌面快捷方式以及开始菜单快捷方式更名为当前软件的快捷方式名称
        /// </summary>
        private void RenameLinkFileName()
        {
            // Moves a legacy desktop shortcut to the current shortcut name only when it points at
            // this program's executable, compared case-insensitively. A legacy Start-menu shortcut
            // is renamed inside its old folder without that check. Any exception is swallowed, so
            // a rename problem never blocks the launch that follows.
            try
            {
                //桌面快捷方式
                string deskLinkFileFromName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + "\\syrolor(企业版).lnk"; // 2.6.1版本以前
                string deskLinkFileToName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + "\\" + CFileOper.GetResValueByName<string>("SoftWareShortcutName") + ".lnk";
                if (System.IO.File.Exists(deskLinkFileFromName))
                {
                    Shortcut curShortcut = new Shortcut();
                    curShortcut.Load(deskLinkFileFromName);
                    string softwareExeFile = System.IO.Path.Combine(SetupController.SetupFolder, CFileOper.GetResValueByName<string>("SoftWareIconName") + ".exe");
                    if (curShortcut.Path.ToLower() == softwareExeFile.ToLower())
                    {
                        System.IO.File.Move(deskLinkFileFromName, deskLinkFileToName);
                        MessageBox.Show("现对软件名称做如下调整：\n原名称：syrolor(企业版)\n新名称：" +
                            "norriria(企业版)" +
                            "\n同时将桌面快捷方式更名为“norriria(企业版)”。", "软件更名告知", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }

                //开始菜单快捷方式目录
                string startMenuFolderFromName = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), @"syrolor(企业版)", @"syrolor(企业版).lnk"); // 2.6.1版本以前
                string startMenuFolderToName = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), @"syrolor(企业版)", CFileOper.GetResValueByName<string>("SoftWareShortcutName") + ".lnk");
                if (System.IO.File.Exists(startMenuFolderFromName))
                {
                    System.IO.File.Move(startMenuFolderFromName, startMenuFolderToName);
                }
            }
            catch (Exception)
            {
                System.Console.WriteLine();
            }
        }

        /// <summary>
        /// 根据名称（名称可以有扩展名）查找rootDir下相同名称的文件（名称相同时忽略扩展名和大小写）
        /// </summary>
        /// <param name="rootDir"></param>
        /// <param name="fileFullName"></param>
        /// <returns></returns>
        private string FindSameNameFile(string rootDir, string fileFullName)
        {
            // Directory.GetFiles with "name.*" can also return names such as "name.v2.dll". The
            // loop keeps only a file whose name without extension equals the requested base name,
            // ignoring case. It returns an empty string when none matches.
            var dir = Path.Combine(rootDir, Path.GetDirectoryName(fileFullName));
            var name = Path.GetFileNameWithoutExtension(fileFullName);
            var files = Directory.GetFiles(dir, name + ".*");
            var tempName = string.Empty;
            foreach (var f in files)
            {
                tempName = Path.GetFileNameWithoutExtension(f);
                if (tempName.ToLower() == name.ToLower())
                {
                    return f;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// 记录应用程序目录到ProgramData下
        /// </summary>
        private void RecordApplicationPath()
        {
            try
            {
                // Overwrites the record with the UTF-8 path of the program executable. The folder
                // is not created here, so if it does not exist the write fails and the error is
                // only logged.
                string filePath = string.Format(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"{0}", @"\hlwdsj\install.txt");
                var file = Path.Combine(SetupController.SetupFolder, CFileOper.GetResValueByName<string>("SoftWareIconName") + ".exe");
                using (var sw = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    byte[] bytFile = System.Text.Encoding.UTF8.GetBytes(file);
                    sw.Write(bytFile, 0, bytFile.Length);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(string.Format("记录应用程序目录发生错误，错误信息：{0}，所在方法为：RecordApplicationPath。", ex.ToString()));
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Both folders must be set before the worker starts, because DoWork reads them. Calling
        /// this again while the worker is still busy makes BackgroundWorker throw.
        /// </summary>
        internal void Download(string targetDir, string tempDir)
        {
            _targetDir = targetDir;
            _downloadDir = tempDir;

            _bkWorker.RunWorkerAsync();
        }
        #endregion

        #region private methods

        /// <summary>
        /// 随机创建一个目录
        /// </summary>
        /// <param name="targetDir"></param>
        /// <param name="tempDir"></param>
        /// <returns></returns>
        internal static bool CreateDir(string targetDir, ref string tempDir)
        {
            // Creates the target if needed, then a hidden subfolder with a random name inside it.
            // The ref parameter returns that subfolder's path. On failure it returns false, and
            // tempDir may already hold the path that could not be created.
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                string rndString = Path.GetRandomFileName();
                tempDir = Path.Combine(targetDir, rndString);
                DirectoryInfo folder = new DirectoryInfo(tempDir);
                folder.Create();
                folder.Attributes = System.IO.FileAttributes.Hidden;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                return false;
            }
        }


        /// <summary>
        /// Copy fromDirectory to toDirectory recursively
        /// </summary>
        /// <param name="fromDirectory"></param>
        /// <param name="toDirectory"></param>
        private void CopyFiles(string fromDirectory, string toDirectory)
        {
            // Recursively mirrors fromDirectory into toDirectory, creating subfolders first and
            // then copying the files at each level. A missing source folder leaves only an empty
            // target folder.
            Directory.CreateDirectory(toDirectory);
            if (!Directory.Exists(fromDirectory))
                return;
            //copy directory
            string[] directories = Directory.GetDirectories(fromDirectory);
            if (directories.Length > 0)
            {
                string dirName = string.Empty;
                foreach (string d in directories)
                {
                    dirName = Path.Combine(toDirectory, Path.GetFileName(d));
                    Directory.CreateDirectory(dirName);
                    CopyFiles(d, dirName);
                }
            }

            //copy file
            string[] files = Directory.GetFiles(fromDirectory);
            if (files.Length > 0)
                foreach (string file in files)
                {
                    try
                    {
                        // .zip files are skipped because RoundDownloadFile has already extracted
                        // them next to the archive.
                        if (!IsZipFile(file))
                        {
                            CopyFile(file, Path.Combine(toDirectory, Path.GetFileName(file)));
                        }
                    }
                    catch (Exception ep)
                    {
                        // A copy failure for a file ending in update.exe is ignored. Any other
                        // failure is rethrown and stops the copy.
                        if (!file.ToLower().EndsWith("update.exe"))
                        {
                            throw ep;
                        }
                        //当前Update存在被占用时报错的问题，需要进行特殊处理异常


                    }

                }
        }

        /// <summary>
        /// Copy file with retries; succeeds also if the target file already has the same content.
        /// </summary>
        /// <param name="srcFile">source file name</param>
        /// <param name="tarFile">target file name</param>
        private bool CopyFile(string srcFile, string tarFile)
        {
            // Tries File.Copy up to 10 times, one second apart. If every attempt fails, the copy
            // still counts as done when the source and target MD5 hashes match. Otherwise the last
            // copy exception is thrown. The method therefore returns true or throws, and never
            // returns false.
            Exception tempException = null;
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    File.Copy(srcFile, tarFile, true);
                    return true;//if failed before, won't reach here
                }
                catch (Exception ep)
                {
                    tempException = ep;
                    Thread.Sleep(1000);
                }
            }

            //比较源文件与目标文件的内容
            try
            {
                // If either hash cannot be computed, for example because the target is missing,
                // the error is printed and the last copy exception is thrown below.
                string computedHashOfSourceFile = GetMD5HashFromFile(srcFile);
                string computedHashOfTargetFile = GetMD5HashFromFile(tarFile);
                if (computedHashOfSourceFile == computedHashOfTargetFile)
                {
                    return true;
                }
            }
            catch (Exception ep)
            {
                Debug.Print(ep.Message);
            }

            //　　　if failed to copy in 10 seconds, then throw exception
            throw tempException;
        }

        /// <summary>
        /// Builds the update query as XML. IsGAFlag is 0 in Official mode and 1 otherwise, and
        /// IsSetup is 1 for installs and 0 for updates. The closing ClientMsg tag is appended here
        /// to complete the document started by getXmlHead.
        /// </summary>
        private string GetUpdateSoftFileInfoPostData()
        {
            string platform = GetSoftPlatform();
            StringBuilder sb = XmlMsgBuilder.getXmlHead(
                "com.jalbeza.hlwdsj.application.zhglptUpdate.handler.UpdateHandler",
                "UpdateFileInfo", "");
            sb.Append("<QueryPara>");
            sb.Append("<FrameworkVersion>" + this._compileEnvironment + "</FrameworkVersion>");
            if (_runModel == RunModels.Official)
            {
                sb.Append("<IsGAFlag>0</IsGAFlag>");
            }
            else
            {
                sb.Append("<IsGAFlag>1</IsGAFlag>");
            }

            if (_setupType == SetupTypes.Install)
            {
                sb.Append("<IsSetup>1</IsSetup>");
            }
            else
            {
                sb.Append("<IsSetup>0</IsSetup>");
            }

            sb.Append("<platform>" + platform + "</platform>");
            sb.Append("</QueryPara>");
            sb.Append("</ClientMsg>");
            return sb.ToString();
        }

        /// <summary>
        /// 获取本程序的升级请求中标识本程序的平台标识，默认值为wwpc.
        /// </summary>
        /// <returns>升级请求中标识本程序的平台标识，默认值为wwpc.</returns>
        private string GetSoftPlatform()
        {
            // Returns the trimmed platform from the apply-version config. A null or whitespace
            // value, or any read error, falls back to SOFT_DEFAULT_PLATFORM.
            try
            {
                string filePlatform = VersionConfigHelper.GetUpdatePlatform(this.SystemApplyVersionConfigFile);
                if (string.IsNullOrEmpty(filePlatform) || string.IsNullOrEmpty(filePlatform.Trim()))
                    return SOFT_DEFAULT_PLATFORM;

                return filePlatform.Trim();
            }
            catch (Exception ep)
            {
                System.Console.WriteLine(ep.ToString());
                return SOFT_DEFAULT_PLATFORM;
            }
        }

        /// <summary>
        /// 初始化获取.Net版本编译环境.
        /// </summary>
        private void GetFrameworkVersion()
        {
            this._compileEnvironment = "4.0";

            //前面为Ui检查更新时即已获取，因此此处不用重复获取了。
        }

        /// <summary>
        /// 下载文件.
        /// </summary>
        /// <param name="etaxFile">要下载的文件信息.</param>
        /// <param name="saveFile">文件存放路径.</param>
        /// <returns>文件下载成功与否.</returns>
        private bool RoundDownloadFile(Etax_File etaxFile, string saveFile)
        {
            // Host_priority is compared as a string, so "8" sorts before "9" and that host is
            // tried first.
            if (this._downFileServer.Count > 1)
            {
                this._downFileServer.Sort(new ICPFileServerPriority());
            }
            string url = string.Empty;
            foreach (Host_Info fileserver in this._downFileServer)
            {
                try
                {
                    // Builds the address as host plus "/" plus the file's URI, for example
                    // "<host>/dir/a.dll".
                    url = fileserver.Host_address + "/" + etaxFile.File_uri;

                    Console.WriteLine("下载前先删除原文件：" + saveFile);
                    // Removes any file left by a previous host's attempt, so the download starts
                    // from an empty path.
                    DeleteFileWithoutException(saveFile);

                    Console.WriteLine("开始下载文件：" + url);

                    bool result = false;
                    // Only that one host gets a 30000 timeout. Every other host is called with 0.
                    if (fileserver.Host_address.Contains("download.bjca.org.cn"))
                        result = HttpUtil.DownloadFile(url, saveFile, 30000);
                    else
                        result = HttpUtil.DownloadFile(url, saveFile, 0);

                    Console.WriteLine("下载结果：" + result);
                    if (!result)
                    {
                        // A false result moves on to the next host. An exception waits one second
                        // before the next host.
                        continue;
                    }

                    // An archive is extracted into its own folder and then deleted, so only its
                    // contents reach CopyFiles.
                    if (this.IsZipFile(saveFile))
                    {
                        string[] unzip ={ saveFile, Path.GetDirectoryName(saveFile) };
                        Console.WriteLine("开始解压文件：" + saveFile);
                        ZipClass.UnZip(unzip);
                        Console.WriteLine("解压缩完成，再删除源文件：" + saveFile);
                        DeleteFileWithoutException(saveFile);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("循环异常： " + ex.ToString());
                    Thread.Sleep(1000);
                }
            }

            return false;
        }

        /// <summary>
        /// 删除文件，不抛异常.
        /// </summary>
        /// <param name="fileFullName">文件绝对路径</param>
        private void DeleteFileWithoutException(string fileFullName)
        {
            try
            {
                Console.WriteLine("DeleteFileWithoutException:" + fileFullName);
                if (File.Exists(fileFullName))
                {
                    File.Delete(fileFullName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DeleteFileWithoutException Error:" + ex.Message);
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// 判断给定路径是否位于指定目录之内.
        /// </summary>
        private static bool IsPathInsideFolder(string baseDir, string path)
        {
            // An empty base means the current directory. Both paths go through GetFullPath, so
            // ".." segments are resolved before the comparison.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a sibling folder from matching. For example "C:\tmp\ab"
            // must not accept "C:\tmp\abc\x".
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 判断给定路径的文件是否为压缩文件.
        /// </summary>
        /// <param name="file">文件名, 不限扩展名大小写.</param>
        /// <returns>表示文件是否为压缩文件的布尔型值.</returns>
        private bool IsZipFile(string file)
        {
            // The check is case-insensitive, so "A.ZIP" counts. Only the final extension is
            // checked.
            if (Path.GetExtension(file).ToLower() == ".zip")
                return true;
            return false;
        }

        /// <summary>
        /// Posts the update query to each server until one call returns without throwing, and
        /// returns that result regardless of its Code. It returns null when every server throws or
        /// the list is empty.
        /// </summary>
        private CBaseResponseResult RoundPostData()
        {
            //请求更新报文
            string postData = GetUpdateSoftFileInfoPostData();

            string webServiceUrl = HttpUtil.DEFAULT_SERVER;
            Host_Info tempInfo = new Host_Info();
            tempInfo.Host_address = HttpUtil.DEFAULT_SERVER;

            //此处将默认的服务地址加入到升级服务器列表的开头处
            _etaxServer.RemoveAll(s => s.Host_address == tempInfo.Host_address);
            _etaxServer.Insert(0, tempInfo);
            //轮循
            foreach (Host_Info server in this._etaxServer)
            {
                try
                {
                    // The servlet path segment depends on run mode: "platform" in Official mode,
                    // "hlwdsj" otherwise.
                    string dirWeb = "hlwdsj";
                    if (_runModel == RunModels.Official)
                    {
                        dirWeb = "platform";
                    }
                    webServiceUrl = server.Host_address + "/" + dirWeb + "/ClientActionServlet";
                    CBaseResponseResult ccTxResult = HttpUtil.HttpPostResultBase(webServiceUrl, postData, Encoding.UTF8);
                    return ccTxResult;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("RoundPostData() error :" + ex.ToString());
                }
            }

            return null;
        }

        /// <summary>
        /// 获取请求更新的文件列表
        /// </summary>
        /// <returns></returns>
        private void GetServerRequestInfo()
        {
            // Only a response Code of "0" is accepted. A null result, a parse failure, an empty
            // file list or any other code throws, and DoWork wraps that as a file-list error.
            CBaseResponseResult ccTxResult = RoundPostData();
            if (ccTxResult == null)
            {
                throw new Exception("无法连接服务器");
            }
            if ("0".Equals(ccTxResult.Code))
            {
                XmlDocParser parser = new XmlDocParser(ccTxResult.Message);
                if (parser.success())
                {
                    List<object> files = XmlValueReader.fetchObject(parser.getDoc(), new Etax_File(), null, "BjETax_File");
                    if (files == null || files.Count == 0)
                    {
                        throw new Exception("未能获取到软件文件列表或文件列表为空。");
                    }
                    foreach (object obj in files)
                    {
                        if (obj is Etax_File)
                        {
                            _serverFiles.Add(obj as Etax_File);
                            // Files without an MD5 code are still downloaded but are left out of
                            // the final hash check.
                            if (!string.IsNullOrEmpty((obj as Etax_File).File_md5code))
                            {
                                this._compareMd5CodeFiles.Add(obj as Etax_File);
                            }
                        }
                    }
                    // Builds _downloadFiles before the host list is read. The order does not
                    // matter, because the downloads begin only after this method returns.
                    CompareVersion(this._serverFiles);
                    // Hosts from the response are appended after the built-in ones. They are
                    // placed by priority when RoundDownloadFile sorts the list.
                    List<object> downfileserver = XmlValueReader.fetchObject(parser.getDoc(), new Host_Info(), "File_Host", "Host_Info");
                    Host_Info hostinfo = new Host_Info();
                    foreach (object obj in downfileserver)
                    {
                        if (obj is Host_Info)
                        {
                            hostinfo = obj as Host_Info;
                            this._downFileServer.Add(hostinfo);
                        }
                    }
                }
                else
                {
                    throw new Exception("无法解析服务器返回的软件文件列表。");
                }
            }
            else
            {
                throw new Exception("服务器返回错误，错误代码：" + ccTxResult.Code);
            }
        }

        /// <summary>
        /// 对比文件版本信息.
        /// </summary>
        private void CompareVersion(List<Etax_File> serverFiles)
        {
            // Every server file is queued when there is no setup folder or saved config, or when
            // this is an install.
            if (!Directory.Exists(SetupController.SetupFolder) || !File.Exists(SystemConfigFile) || (_setupType == SetupTypes.Install))
            {
                _downloadFiles.AddRange(serverFiles);
                return;
            }
          

            DataSet dataSet = new DataSet();
            Stream configStream;
            try
            {
                configStream = VersionConfigHelper.GetContentsAES(SystemConfigFile);
                dataSet.ReadXml(configStream);
                if (!dataSet.Tables.Contains("File"))
                {
                    _downloadFiles.AddRange(serverFiles);
                    return;
                }
            }
            catch (Exception)
            {
                //配置文件损坏或缺失，重新下载全部文件
                _downloadFiles.AddRange(serverFiles);
                return;
            }

            DataTable filesTable = dataSet.Tables["File"];
            string strFilter = string.Empty;
            DataRow[] dataRows = null;
            foreach (Etax_File f in serverFiles)
            {
                try
                {
                    // Single quotes are doubled to escape them in the DataTable filter expression.
                    // For example a'b.dll becomes name='a''b.dll'. Only a file with no row
                    // matching both name and version is queued.
                    strFilter = string.Format("name='{0}' and version='{1}'",
                        (f.File_name ?? string.Empty).Replace("'", "''"),
                        (f.File_version ?? string.Empty).Replace("'", "''"));
                    dataRows = filesTable.Select(strFilter);
                    if (dataRows == null || dataRows.Length == 0)
                    {
                        _downloadFiles.Add(f);
                    }
                }
                catch (Exception ex)
                {
                    // If the filter throws for a file, that file is only logged and is not queued.
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// 获取文件md5码.
        /// </summary>
        /// <param name="fileName">文件名.</param>
        /// <returns>文件的md5码.</returns>
        private string GetMD5HashFromFile(string fileName)
        {
            try
            {
                // FileShare.ReadWrite lets the hash be computed while another process still has
                // the file open for writing.
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);
                    file.Close();

                    StringBuilder sb = new StringBuilder();
                    // Each byte becomes two lower-case hex digits, giving a 32-character string
                    // that is compared directly with File_md5code.
                    for (int i = 0; i < retVal.Length; i++)
                    {
                        sb.Append(retVal[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("GetMD5HashFromFile() fail,error:" + ex.Message);
            }
        }

        /// <summary>
        /// 获取最新的服务器升级信息
        /// </summary>
        private void GetServerInfoFromConfig()
        {
            // A missing or unreadable config leaves _etaxServer empty, and RoundPostData then uses
            // only the default server.
            if (!File.Exists(SystemConfigFile))
            {
                return;
            }
            try
            {
                DataSet dataSet = new DataSet();
                Stream configStream = VersionConfigHelper.GetContentsAES(SystemConfigFile);
                dataSet.ReadXml(configStream);

                DataTable dataTable = null;

                //ETaxServer
                if (dataSet.Tables.Contains("ETaxServer"))
                {
                    dataTable = dataSet.Tables["ETaxServer"];
                    Host_Info tempServer = null;
                    // Rows with an empty url are skipped.
                    foreach (DataRow dr in dataTable.Rows)
                    {
                        tempServer = new Host_Info();
                        tempServer.Host_address = dr["url"].ToString();
                        if (!string.IsNullOrEmpty(tempServer.Host_address))
                        {
                            _etaxServer.Add(tempServer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// 保存服务端信息到本地配置文件
        /// </summary>
        private void SaveServerInfoToConfig()
        {
            // Writes Files/File (name, version), RunModel/ModelType (name) and Server/ETaxServer
            // (url). These are the elements that CompareVersion, GetBaseRunModelFromConfig and
            // GetServerInfoFromConfig read back as DataSet tables. Every server file is recorded,
            // not only the downloaded ones, so the next comparison treats all of them as
            // installed. Errors are only logged.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SystemConfigFile));
                MemoryStream ms = new MemoryStream();
                using (XmlTextWriter newconfig = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    newconfig.Formatting = Formatting.Indented;
                    newconfig.WriteStartDocument();
                    newconfig.WriteStartElement("Assembly");
                    newconfig.WriteStartElement("Files");
                    foreach (Etax_File f in _serverFiles)
                    {
                        newconfig.WriteStartElement("File");
                        newconfig.WriteAttributeString("name", f.File_name);
                        newconfig.WriteAttributeString("version", f.File_version);
                        newconfig.WriteEndElement();
                    }
                    newconfig.WriteEndElement();
                    newconfig.WriteStartElement("RunModel");
                    newconfig.WriteStartElement("ModelType");
                    newconfig.WriteAttributeString("name", _runModel.ToString());
                    newconfig.WriteEndElement();
                    newconfig.WriteEndElement();
                    newconfig.WriteStartElement("Server");
                    foreach (Host_Info server in _etaxServer)
                    {
                        newconfig.WriteStartElement("ETaxServer");
                        newconfig.WriteAttributeString("url", server.Host_address);
                        newconfig.WriteEndElement();
                    }
                    newconfig.WriteEndElement();
                    newconfig.WriteEndElement();
                    newconfig.WriteEndDocument();
                }
                VersionConfigHelper.SaveContentsAES(SystemConfigFile, ms);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// 从本地配置文件中获取升级模式.
        /// </summary>
        /// <returns></returns>
        public static RunModels GetBaseRunModelFromConfig()
        {
            // Reads the config next to the running executable, not under SetupFolder. A missing
            // file, a missing ModelType table, no rows or a read error all give Official.
            string sysConfigFile = Path.Combine(Application.StartupPath, @"config\VersionConfig.xml");
            if (!File.Exists(sysConfigFile))
            {
                return RunModels.Official;
            }
            try
            {
                DataSet dataSet = new DataSet();
                Stream configStream = VersionConfigHelper.GetContentsAES(sysConfigFile);
                dataSet.ReadXml(configStream);

                DataTable dataTable = null;
                if (dataSet.Tables.Contains("ModelType"))
                {
                    dataTable = dataSet.Tables["ModelType"];
                    if (dataTable.Rows.Count > 0)
                    {
                        string modelType = dataTable.Rows[0]["name"].ToString();
                        return GetRunModel(modelType);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return RunModels.Official;
        }

        /// <summary>
        /// 获取运行模式 不传则返回默认模式
        /// </summary>
        /// <param name="modelType"></param>
        /// <returns></returns>
        public static RunModels GetRunModel(string modelType)
        {
            // Matching is case-insensitive. "private" and "internal" map to their modes, and every
            // other value gives Official.
            modelType = modelType.ToLower();
            if (modelType == "private")
                return RunModels.Private;
            if (modelType == "internal")
                return RunModels.Internal;
            return RunModels.Official;
        }

        internal void SaveInstallLog(string targetDir)
        {
            try
            {
                string fileName = "installlog.txt";
                string programDataName = "hlwdsj";
                string systemDisk = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                string filePath = Path.Combine(systemDisk, programDataName, fileName);

                if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }

                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    // GetBytes returns only the encoded text, with no byte-order mark. The file
                    // holds "assemblypath=" followed by the target folder and is overwritten on
                    // each run.
                    byte[] data = new UTF8Encoding(true).GetBytes("assemblypath=" + targetDir);
                    fs.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SaveInstallLog error" + ex.Message);
            }
        }

        private ServerLinkTypes CheckServerLink()
        {
            ServerLinkTypes sltype = ServerLinkTypes.Both;
            return sltype;
        }

        private bool ProxyRemoting(ServerLinkTypes linkType)
        {
            MessageBox.Show("");
            return true;
        }

        #endregion

    }
}
