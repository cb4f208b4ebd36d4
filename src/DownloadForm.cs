/*
 * Shows a fixed-size progress dialog for an install or update run and hands the work to a
 * DownloadController. The constructor builds the window and subscribes to the controller's
 * ProgressChanged event, and the download begins only once the window has been shown. Each status
 * the controller reports is copied onto the progress bar and the label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using EftUpdateAgent.BaseUtils;

namespace EftUpdateAgent
{
    /// <summary>
    /// 下载进度窗口
    /// </summary>
    class DownloadForm : Form
    {
        private ProgressBar _progressBar = new ProgressBar();
        private Label _messageLabel = new Label();
        private DownloadController _controller;

        public DownloadForm(SetupTypes setupType, RunModels runModel)
        {
            this.Text = CFileOper.GetResValueByName<string>("SoftWareChineseName") + (setupType == SetupTypes.Install ? " 安装" : " 更新");
            this.ClientSize = new Size(420, 90);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            _messageLabel.SetBounds(12, 12, 396, 30);
            _progressBar.SetBounds(12, 50, 396, 23);
            this.Controls.Add(_messageLabel);
            this.Controls.Add(_progressBar);

            _controller = new DownloadController(setupType, runModel);
            _controller.ProgressChanged += new DownloadProgressChangedHandler(Controller_ProgressChanged);
            this.Shown += new EventHandler(DownloadForm_Shown);
        }

        private void DownloadForm_Shown(object sender, EventArgs e)
        {
            string temp = string.Empty;
            // temp is handed to CreateDir by ref, and whatever it holds afterwards is passed to
            // Download; if the folder cannot be created, the app exits before any download starts.
            if (!DownloadController.CreateDir(SetupController.SetupFolder, ref temp))
            {
                MessageBox.Show("无法创建下载目录。", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            _controller.Download(SetupController.SetupFolder, temp);
        }

        private void Controller_ProgressChanged(DownloadStatus status)
        {
            // ProgressBar keeps its default 0–100 range, so a Progress outside it makes this
            // assignment throw.
            _progressBar.Value = status.Progress;
            _messageLabel.Text = status.Error == null ? status.Message : status.Message + status.Error.Message;
        }
    }
}
