namespace MovieMaker.Bll.Services
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.IO.Compression;
    using MovieMaker.Bll.Interfaces;
    using MovieMaker.Common.Utls;
    using MovieMaker.LogFactory;
    using MovieMaker.LogFactory.ITF;

    /// <summary>
    /// Times a run between RecordRunStart and RecordRunEnd. When the run lasts longer than
    /// runTimeout seconds and IsWriteUserData is "1", the log and backup folders are packed into a
    /// .gz in the cache and sent by FTP in the background.
    /// </summary>
    public class RunRecordService : IRunRecordService
    {
        private DateTime runStartTime;
        private DateTime runEndTime;
        private string feedbackUrl;
        private int time;
        private bool isRecordUserData = false;

        private ILog m_logger = null;

        public RunRecordService(ILog in_logger)
        {
            m_logger = in_logger;
            this.runStartTime = DateTime.UtcNow;
            this.runEndTime = DateTime.UtcNow;
            // Default of 60 seconds. It is kept when runTimeout is absent, empty or not an
            // integer, and the value is not range-checked.
            this.time = 60;
            System.Configuration.Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            //点击超时时间
            if(configuration.AppSettings.Settings.AllKeys.Contains("runTimeout"))
            {
                string t = configuration.AppSettings.Settings["runTimeout"].Value;
                int m;
                if(!string.IsNullOrEmpty(t) && int.TryParse(t, out m))
                {
                    this.time = m;
                }
            }
            //反馈路径
            if(configuration != null && configuration.AppSettings.Settings.AllKeys.Contains("feedback_url"))
            {
                this.feedbackUrl = configuration.AppSettings.Settings["feedback_url"].Value;
            }
            //是否记录
            if(configuration.AppSettings.Settings.AllKeys.Contains("IsWriteUserData"))
            {
                string isRecordUserDataValue = configuration.AppSettings.Settings["IsWriteUserData"].Value;
                // Only the exact text "1" turns recording on; "true" or " 1" leave it off.
                isRecordUserData = isRecordUserDataValue == "1";
            }
        }

        public void RecordRunStart()
        {
            this.runStartTime = DateTime.UtcNow;
            this.runEndTime = DateTime.UtcNow;
            m_logger.Log(LogType.INFO, "start record startup time");
        }

        public void RecordRunEnd()
        {

            this.runEndTime = DateTime.UtcNow;
            m_logger.Log(LogType.INFO, "end record startup time");

            // The run must be strictly longer than the limit: with 60, a 60.0 s run is not
            // reported and a 65 s run is.
            if(this.isRecordUserData && this.runEndTime - this.runStartTime > TimeSpan.FromSeconds(time))
            {
                // Failures while starting the report are logged, so ending a run never throws.
                // Errors in the background work are logged there.
                try
                {
                    this.RecordTimeout();
                }
                catch(Exception ex)
                {
                    m_logger.Log(LogType.ERROR, "record run timeout fail.", ex);
                }
            }
        }

        private void RecordTimeout()
        {
            // Reporting is skipped unless the FTP address, user and password are all set.
            if(string.IsNullOrEmpty(FTPUtl.Rpt_Url) || string.IsNullOrEmpty(FTPUtl.Rpt_User) || string.IsNullOrEmpty(FTPUtl.Rpt_Pwd))
            {
                return;
            }
            string tmpLogDir = Path.Combine(PathUtils.CachePath, "gzipcompress");
            if(!Directory.Exists(tmpLogDir))
            {
                Directory.CreateDirectory(tmpLogDir);
            }

            string zipFileName = GetGZipFileName();
            string zipFilePath = Path.Combine(tmpLogDir, zipFileName);
            string[] dirs = new string[] { PathUtils.LogPath, PathUtils.BackupPath };
            // Compression and upload run on the thread pool, so this method returns before either
            // finishes. A failed compress leaves no archive file, so the File.Exists check in the
            // continuation stops the upload.
            Task.Run(() =>
            {
                var oper = new FileCompress(m_logger);
                try
                {
                    oper.Compress(zipFilePath, dirs);
                }
                catch(Exception ex)
                {
                    m_logger.Log(LogType.ERROR, ex.StackTrace, ex);
                }
                return zipFilePath;
            })
            .ContinueWith(t =>
            {
                if(t.IsCompleted && File.Exists(t.Result))
                {
                    try
                    {
                        var ftpOper = new FileUpload(FTPUtl.Rpt_Url, FTPUtl.Rpt_User, FTPUtl.Rpt_Pwd);
                        ftpOper.UploadFile(t.Result);
                        // The archive is deleted only after a successful upload; on failure it
                        // stays in the gzipcompress folder.
                        File.Delete(t.Result);
                    }
                    catch(Exception ex)
                    {
                        m_logger.Log(LogType.ERROR, ex.StackTrace, ex);
                    }
                }
            });

        }

        /// <summary>
        /// Builds a unique archive name from a 32-hex-digit GUID, then region, machine, user, the
        /// "mm" code, a 17-digit UTC stamp (yyyyMMddHHmmssfff) and "timeout". A null region gives
        /// empty brackets.
        /// </summary>
        private string GetGZipFileName()
        {
            //地区
            string country = RegionInfo.CurrentRegion?.EnglishName;
            //计算机名称
            string pcName = Environment.MachineName;
            //用户名
            string userName = Environment.UserName;
            //版本
            string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string prodCode = "mm";
            //日志搜集时间
            string gatherDate = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            var fristName = Guid.NewGuid().ToString("N");
            return $"{fristName}-[{country}][{pcName}]-[{userName}]-[{prodCode}]-[{gatherDate}]-[timeout].gz";
        }

        /// <summary>
        /// Copies the source folders into a staging folder beside the archive, then packs that
        /// folder into the archive.
        /// </summary>
        internal class FileCompress
        {
            private ILog m_logger = null;
            public FileCompress(ILog in_logger)
            {
                m_logger = in_logger;
            }
            public void Compress(string zipFilePath, params string[] dirs)
            {
                if(dirs == null || dirs.Length == 0)
                {
                    throw new ArgumentNullException("compress directory is empty");
                }
                if(string.IsNullOrEmpty(zipFilePath))
                {
                    throw new ArgumentNullException("zip path is empty");
                }

                string saveFileParent = Path.GetDirectoryName(zipFilePath);
                string saveFileName = Path.GetFileNameWithoutExtension(zipFilePath);
                // The staging folder is the archive path without its extension, e.g.
                // ...\gzipcompress\name.gz stages in ...\gzipcompress\name.
                string tmpLogDir = Path.Combine(saveFileParent, saveFileName);
                // All sources merge into one staging tree. A file at the same relative path in two
                // sources is overwritten by the one from the later source, and missing sources are
                // skipped.
                CopyLogToZip(dirs.ToList(), tmpLogDir); //复制某天日志到目录
                // The returned path is not used; the caller checks whether the archive file
                // exists.
                RunCompress(tmpLogDir, zipFilePath);
            }
            //将对应的日志文件写入目标文件
            private void CopyLogToZip(List<string> logDirs, string targetPath)
            {

                foreach(string d in logDirs)
                {
                    DirectoryInfo info = new DirectoryInfo(d);
                    if(info.Exists)
                    {
                        CopyDir(d, targetPath);
                    }

                }
            }

            //复制目录
            private void CopyDir(string srcPath, string aimPath)
            {
                try
                {
                    // 检查目标目录是否以目录分隔字符结束，如果不是则添加
                    if(aimPath[aimPath.Length - 1] != Path.DirectorySeparatorChar)
                    {
                        aimPath += Path.DirectorySeparatorChar;
                    }

                    // 判断目标目录是否存在，如果不存在则新建
                    if(!Directory.Exists(aimPath))
                    {
                        Directory.CreateDirectory(aimPath);
                    }

                    //得到源目录的所有文件列表
                    string[] fileList = Directory.GetFileSystemEntries(srcPath);
                    //遍历所有文件和目录
                    foreach(string file in fileList)
                    {
                        //源文件或目录子目录是否还存在子目录
                        if(Directory.Exists(file))
                        {
                            string targeDir = aimPath + Path.GetFileName(file);
                            // Each recursive call has its own catch, so a failing subfolder is
                            // logged and its siblings are still copied.
                            this.CopyDir(file, targeDir);
                        }
                        else
                        {
                            // 拷贝文件到新的地址
                            string fileFullName = file;
                            string fileName = Path.GetFileName(file);
                            string newFileFullName = aimPath + fileName;
                            // A file that cannot be copied is passed over, so the rest are still copied.
                            try
                            {
                                File.Copy(fileFullName, newFileFullName, true);
                            }
                            catch(IOException)
                            {
                                m_logger.Log(LogType.INFO, "copy " + fileFullName + " fail");
                            }
                        }
                    }
                }
                catch
                {
                    m_logger.Log(LogType.INFO, "copy directory fail");
                }
            }

            /// <summary>
            /// Returns the archive path only when a non-empty archive was written, otherwise an
            /// empty string. The staging folder is removed only on success and stays after an empty
            /// or failed result.
            /// </summary>
            private string RunCompress(string tmpLogDir, string saveFileName)
            {
                string ret = string.Empty;
                try
                {
                    CompressUtl.CompressDirectory(tmpLogDir, saveFileName);
                    if(File.Exists(saveFileName))
                    {
                        FileInfo info = new FileInfo(saveFileName);
                        // A zero-length archive is deleted so that nothing empty gets uploaded.
                        if(info.Length == 0)
                        {
                            try
                            {
                                info.Delete();
                            }
                            catch(Exception ex1)
                            {
                                m_logger.Log(LogType.ERROR, $"delete[{info.FullName}] fail.", ex1);
                            }
                        }
                        else
                        {
                            this.DeleteDirectory(tmpLogDir);
                            ret = saveFileName;
                        }
                    }
                }
                catch(Exception ex)
                {
                    m_logger.Log(LogType.ERROR, "runrecord service RunCompress fail.", ex);
                }
                return ret;
            }

            private void DeleteDirectory(string dirPath)
            {
                if(Directory.Exists(dirPath))
                {

                    try
                    {
                        Directory.Delete(dirPath, true);
                    }
                    catch(Exception ex1)
                    {
                        m_logger.Log(LogType.ERROR, $"delete[{dirPath}] fail", ex1);
                    }
                }
            }

        }

        internal class FileUpload
        {
            private string url;
            private string userName;
            private string password;

            public FileUpload(string url, string user, string pwd)
            {
                this.url = url;
                this.userName = user;
                this.password = pwd;
            }

            public void UploadFile(string localFile)
            {
                if(string.IsNullOrEmpty(localFile))
                {
                    throw new ArgumentNullException("upload feedback file path is empty");
                }

                if(!File.Exists(localFile))
                {
                    throw new FileNotFoundException("upload feedback file not found");
                }

                string fileName = Path.GetFileName(localFile);
                this.UploadFile(localFile,fileName);
            }

            private void UploadFile(string filePath, string fileName)
            {
                FileInfo fileInfo = new FileInfo(filePath);

                //创建FTP连接
                FtpWebRequest ftpWebReq = (FtpWebRequest)WebRequest.Create(new Uri(url + fileName));

                ftpWebReq.UseBinary = true;

                // FTP登录信息
                ftpWebReq.Credentials = new NetworkCredential(userName, password);

                // The FTP connection is closed after this single request instead of being kept for
                // reuse.
                ftpWebReq.KeepAlive = false;

                //上传：STOR;下载：RETR
                ftpWebReq.Method = WebRequestMethods.Ftp.UploadFile;

                ftpWebReq.ContentLength = fileInfo.Length;

                //缓存大小
                int bufferSize = 2048;

                byte[] buffer = new byte[bufferSize];

                int contentLen;

                using(FileStream fs = fileInfo.OpenRead())
                {
                    using(Stream strm = ftpWebReq.GetRequestStream())
                    {
                        // Copies in 2048-byte chunks until Read returns 0; a 5000-byte file goes
                        // as 2048, 2048 and 904 bytes.
                        contentLen = fs.Read(buffer, 0, bufferSize);

                        while(contentLen != 0)
                        {
                            strm.Write(buffer, 0, contentLen);
                            contentLen = fs.Read(buffer, 0, bufferSize);
                        }
                    }
                }

            }
        }

    }
}
