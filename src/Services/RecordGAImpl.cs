/*
 * Sends usage-record URLs outside the app. DisplayRecord opens a URL in the system default
 * browser. HideRecordAsync appends a CEF version suffix, which the constructor computes once, and
 * passes the URL to a helper executable that sits next to the application.
 */
using MovieMaker.Common.Utls;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// 在系统默认浏览器显示html文件
    /// </summary>
    public class RecordGAImpl : IRecordGA
    {
        #region 属性变量

        private ILog _Logger;

        /// <summary>
        /// Query-string suffix that starts with "&amp;", so it must follow an existing query. For
        /// example, version parts 1, 2 and 3 give "&amp;web_tool=cef&amp;cef_version=1.2.3", and
        /// the revision part is left out.
        /// </summary>
        private readonly string _moreInfo;
        #endregion

        #region 构造函数

        public RecordGAImpl(ILog logger)
        {
            _Logger = logger;

            // GetVersionInfo throws FileNotFoundException when libcef.dll is missing from the app
            // folder, so construction fails in that case.
            var fileVersion = FileVersionInfo.GetVersionInfo(Path.Combine(PathUtils.AppPath, "libcef.dll"));
            _moreInfo = $"&web_tool=cef&cef_version={fileVersion.FileMajorPart}.{fileVersion.FileMinorPart}.{fileVersion.FileBuildPart}";
        }
        #endregion

        #region 基类重写函数

        /// <summary>
        /// Displays the record.
        /// </summary>
        public void DisplayRecord(string url)
        {
            // A null or empty url does nothing.
            if (!string.IsNullOrEmpty(url))
            {
                WebUriUtil.OpenUriBySystemDefaultBrowser(url, null);
            }
        }
        #endregion

        #region 隐藏ga记录
        /// <summary>
        /// 隐藏ga记录
        /// </summary>
        /// <param name="trackingUrl"></param>
        /// <returns></returns>
        public Task HideRecordAsync(string trackingUrl)
        {
            // Runs on a thread-pool thread. The returned task completes only after the helper
            // exits, or right away if the helper is absent.
            return Task.Run(() =>
            {
                try
                {
                    // Appended every time, so a null trackingUrl becomes just the suffix.
                    trackingUrl += _moreInfo;
                    _Logger?.Log(LogType.Info, "GA Upload:" + trackingUrl, null);
                    var path = Path.Combine(PathUtils.AppPath, "experience.exe");
                    // A missing helper is skipped silently; only the earlier info line is logged.
                    if (File.Exists(path))
                    {
                        Process p = new Process();
                        p.StartInfo.FileName = path;
                        p.StartInfo.Arguments = trackingUrl;
                        p.StartInfo.UseShellExecute = false;    //是否使用操作系统shell启动
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.Start();
                        // Blocks the pool thread until the helper process ends.
                        p.WaitForExit();
                        p.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed, so the returned task never faults.
                    _Logger?.Log(LogType.Error, ex.Message, ex);
                }
            });
        }
        #endregion
    }
}
