/*
 * Defines the event signature a download uses to report progress, and the immutable snapshot it
 * passes: a percentage, a status text and, when a step failed, the exception. The two-argument
 * constructor sets the exception to null.
 */
using System;

namespace EftUpdateAgent
{
    /// <summary>
    /// 下载进度变化处理
    /// </summary>
    delegate void DownloadProgressChangedHandler(DownloadStatus status);

    /// <summary>
    /// 下载进度状态
    /// </summary>
    class DownloadStatus
    {
        private int _progress;
        private string _message;
        private Exception _error;

        public DownloadStatus(int progress, string message)
            : this(progress, message, null)
        {
        }

        /// <summary>
        /// Values are stored as given, with no range check on progress.
        /// </summary>
        public DownloadStatus(int progress, string message, Exception error)
        {
            _progress = progress;
            _message = message;
            _error = error;
        }

        /// <summary>
        /// 进度（0-100）
        /// </summary>
        public int Progress
        {
            get { return _progress; }
        }

        /// <summary>
        /// 状态信息
        /// </summary>
        public string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// 出现的异常
        /// </summary>
        public Exception Error
        {
            get { return _error; }
        }
    }
}
