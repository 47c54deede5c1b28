/*
 * Collects crash dumps (.DMP) and crash reports (.rpt) from the log folder into gzip archives
 * under a "gzipcompress" cache folder. It also records device information and deletes old log
 * files. The collection steps depend on the IsWriteUserData setting read in the constructor; 0,
 * which is also the value when reading fails, turns them off and removes any leftover staging
 * folders. StartupCheckLog calls CompressSyn, which first compresses staging folders left from
 * earlier runs. CompressSyn then copies the log folder into a new, uniquely named staging folder,
 * wipes and recreates the log folder, and compresses the staging folder on a background task,
 * after which an upload is requested.
 */
namespace MovieMaker.Bll.Services
{
    using System;
    using System.Configuration;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using MovieMaker.LogFactory;
    using MovieMaker.LogFactory.ITF;
    using MovieMaker.Common.Utls;
    using MovieMaker.Infrastructure.Interfaces;

    public class DMPService
    {
        /// <summary>
        /// Stays 0 when the setting is missing or not a number, because the constructor swallows
        /// the parse exception; any non-zero value turns collection on.
        /// </summary>
        private int isRecodeUserData;

        private readonly ILog m_logger;

        private readonly IUserOperateData m_userOperateData;

        /// <summary>
        /// Builds a unique archive name: a 32-character hex GUID, then the bracketed region English
        /// name, machine name, user name, the tag "mm", the UTC time down to milliseconds, and the
        /// process version. A null region name gives empty brackets.
        /// </summary>
        private string GetGZipFileName()
        {
            var calture = RegionInfo.CurrentRegion?.EnglishName;
            var machine = Environment.MachineName;
            var userName = Environment.UserName;
            var ver = ProccessUtil.GetProcessVersion();
            var app = "mm";
            var dtNow = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            var guid = Guid.NewGuid().ToString("N");
            var fileName = $"{guid}-[{calture}][{machine}]-[{userName}]-[{app}]-[{dtNow}]-[v{ver}]";
            return fileName;
        }

        public DMPService(ILog in_logger, IUserOperateData in_userOperateData)
        {
            m_logger = in_logger;
            m_userOperateData = in_userOperateData;

            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // A missing key throws on .Value and a non-numeric value throws in int.Parse; both
                // are caught.
                isRecodeUserData = int.Parse(config.AppSettings.Settings["IsWriteUserData"].Value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Startup check log.
        /// </summary>
        public void StartupCheckLog()
        {
            if (isRecodeUserData == 0)//0不记录，1记录
            {
                return;
            }

            //1进程crash专用，在开机启动时，开启线程压缩Log，之后uplod！
            Task task = CompressSyn(PathUtils.LogPath);
            // CompressSyn returns null when collection is off, nothing was staged or the copy
            // threw, and in those cases no upload is attempted.
            if (task != null)
            {
                // IsCompleted is also true for faulted or cancelled tasks, so the upload runs
                // whenever the compression task ends.
                task.ContinueWith(t =>
                {
                    if (t.IsCompleted)
                    {
                        //上传压缩包
                        m_userOperateData.UploadCrashFile();
                    }
                });
            }
        }

        /// <summary>
        /// 监控创建正常进程启时创建的
        /// </summary>
        public Task RecordDeviceInfoSyn()
        {
            // Runs on a thread-pool task; the returned task lets callers wait for it.
            return Task.Factory.StartNew(() =>
            {
                string dirPath = PathUtils.CachePath;
                RecordDeviceInfo(dirPath);
            });
        }

        /// <summary>
        /// Writes the system and device text only once into the cache folder and reuses it on later
        /// runs. It then copies that text into the log folder, overwriting any copy there, which
        /// restores it after CompressSyn has wiped the log folder.
        /// </summary>
        private void RecordDeviceInfo(string dirPath)
        {
            string saveDirPath = Path.Combine(PathUtils.LogPath, "deviceinfo.txt");
            string tmpPath = Path.Combine(dirPath, "deviceinfo.txt");

            if (!File.Exists(tmpPath))
            {
                try
                {
                    var systemInfo = DeviceUtil.GetSystemInfo();
                    var deviceInfo = DeviceUtil.Getdevice();
                    string str = systemInfo + Environment.NewLine + deviceInfo;
                    File.WriteAllText(tmpPath, str);
                }
                catch (Exception e)
                {
                    m_logger.Log(LogType.Error, "writer device information fail.", e);
                }
            }

            // Checked again because the write above may have failed, leaving nothing to copy.
            if (File.Exists(tmpPath))
            {
                try
                {
                    File.Copy(tmpPath, saveDirPath, true);
                    m_logger.Log(LogType.Info, "writer device information success.", null);
                }
                catch (Exception e)
                {
                    m_logger.Log(LogType.Error, "copy device information fail.", e);
                }
            }
        }

        /// <summary>
        /// 进程启动前检查gzipcompress目录是否有目录，如果有则gzip掉
        /// </summary>
        private void CheckGZIPDir()
        {
            //检查gzip目录是否存在
            string zipCachePath = Path.Combine(PathUtils.CachePath, "gzipcompress");
            // Handles staging folders left by an earlier run; when collection is off, the whole
            // gzipcompress tree is removed instead.
            if (Directory.Exists(zipCachePath))
            {
                if (isRecodeUserData == 0)//0不记录，1记录
                {
                    try
                    {
                        Directory.Delete(zipCachePath, true);
                    }
                    catch (Exception )
                    { }
                    return;
                }

                //获取Gzipcompress下的目录
                string[] gzipCompresses = Directory.GetDirectories(zipCachePath);
                // Each leftover folder is compressed on its own thread-pool task into
                // "<folder>.gz" next to it. Nothing waits for these tasks, so CompressSyn carries
                // on while they run.
                if (gzipCompresses != null)
                {
                    foreach (string gziDir in gzipCompresses)
                    {
                        // RunCompress already removes the folder after writing a non-empty
                        // archive. The delete that follows covers the other outcomes, and when the
                        // folder is already gone it throws and the exception is swallowed.
                        Task.Factory.StartNew((param) =>
                        {
                            try
                            {
                                string from = param.ToString();
                                string dirName = new DirectoryInfo(from).Name;
                                string to = Path.Combine(zipCachePath, dirName + ".gz");
                                RunCompress(from, to);
                                //执行完成后删除该目录
                                Directory.Delete(from, true);
                            }
                            catch
                            {
                            }
                        }, gziDir);
                    }
                }
            }
        }

        /// <summary>
        /// The order matters. Leftovers are handled first, then the logs are staged, and only after
        /// that is the log folder deleted, so its contents are copied before they are removed.
        /// Returns null when nothing was staged.
        /// </summary>
        public Task CompressSyn(string logDir)
        {
            string fromDir = string.Empty;
            string saveFile = string.Empty;
            try
            {
                CheckGZIPDir();
            }
            catch (Exception e)
            {
                m_logger.Log(LogType.Error, "check gzip fail.", e);
            }

            try
            {
                CopyLogToZip(logDir, ref fromDir, ref saveFile);
            }
            catch (Exception e)
            {
                m_logger.Log(LogType.Error, "copy log to gzipcompress fail.", e);
                return null;
            }

            if (!string.IsNullOrEmpty(fromDir) && !string.IsNullOrEmpty(saveFile))
            {
                string logDirPath = PathUtils.LogPath;
                try
                {
                    // The log folder is cleared so the dumps just staged are not collected again
                    // at the next start; it is recreated below so later logging has a folder to
                    // write to.
                    Directory.Delete(logDirPath, true);
                }
                catch (Exception e)
                {
                    m_logger.Log(LogType.Error, "delete log directory fail.", e);
                }

                if (!Directory.Exists(logDirPath))
                {
                    Directory.CreateDirectory(logDirPath);
                }
                // The two paths are passed as task state instead of being captured. Compression
                // errors are swallowed inside the task.
                return Task.Factory.StartNew((param) =>
                {
                    var item = param as Tuple<string, string>;
                    if (item != null)
                    {
                        try
                        {
                            RunCompress(item.Item1, item.Item2);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }, Tuple.Create(fromDir, saveFile));
            }
            return null;
        }

        /// <summary>
        /// Synchronous version: it skips the leftover check, leaves the log folder in place and
        /// returns the archive path, or an empty string when nothing was staged or compressed. Copy
        /// exceptions are ignored.
        /// </summary>
        public string Compress(string logDir)
        {
            string fromDir = string.Empty;
            string saveFile = string.Empty;

            try
            {
                CopyLogToZip(logDir, ref fromDir, ref saveFile);
            }
            catch (Exception e)
            {

            }

            if (!string.IsNullOrEmpty(fromDir) && !string.IsNullOrEmpty(saveFile))
            {
                return RunCompress(fromDir, saveFile);
            }

            return string.Empty;
        }
        /// <summary>
        /// Deletes each file on its own; a file that fails to delete is skipped without logging.
        /// </summary>
        private void DeleteFiles(FileInfo[] files)
        {
            if (files != null)
            {
                foreach (FileInfo dmpFileInfo in files)
                {
                    try
                    {
                        dmpFileInfo.Delete();
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Both out paths are reset first, so every early return leaves them empty. The method
        /// returns early when collection is off, the log folder is missing, it holds neither .DMP
        /// nor .rpt files, or the gzipcompress folder already holds any file.
        /// </summary>
        public void CopyLogToZip(string logDir, ref string zipDir, ref string saveFile)
        {
            FileInfo[] dmpFileInfos = null;
            FileInfo[] rptFileInfos = null;

            zipDir = string.Empty;
            saveFile = string.Empty;
            if (isRecodeUserData == 0)//0不记录，1记录
            {
                return;
            }

            //1进程crash专用，在开机启动时，开启线程压缩Log，之后uplod！
            string crashCachePath = Path.Combine(PathUtils.CachePath, "gzipcompress");
            if (!Directory.Exists(crashCachePath))
            {
                Directory.CreateDirectory(crashCachePath);
            }
            DirectoryInfo logPathDir = new DirectoryInfo(logDir);
            if (logPathDir.Exists)
            {
                dmpFileInfos = logPathDir.GetFiles("*.DMP");
                rptFileInfos = logPathDir.GetFiles("*.rpt");
                // Staging goes ahead when at least one of the two kinds exists, e.g. 0 dumps and 2
                // reports; with 0 and 0 it stops.
                if (dmpFileInfos == null || dmpFileInfos.Length == 0)
                {
                    if (rptFileInfos == null || rptFileInfos.Length == 0)
                    {
                        return;
                    }
                }

                string gZipName = GetGZipFileName();
                string saveName = Path.Combine(crashCachePath, gZipName + ".gz");
                string tmpLogDir = Path.Combine(crashCachePath, gZipName);

                //检查crashcache目录下是否有需要压缩的项目，如果有则等待压缩后，再压缩
                string[] files = Directory.GetFiles(crashCachePath);
                // Only top-level files are counted, not subfolders. Any archive still sitting
                // there blocks new staging, while a leftover staging folder does not.
                if (files == null || files.Length == 0)
                {
                    //拷贝C:\MovieMaker\MMLL\Cache下的数据至cache目录下
                    CopyDir(logDir, tmpLogDir);
                    // Backup project files are added to the staging folder after the log copy.
                    CopyAutoProject(tmpLogDir);
                    zipDir = tmpLogDir;
                    saveFile = saveName;
                    //删除目录下的dmp文件
                    Task.Factory.StartNew(() =>
                    {
                        // Deletes the dump and report files listed before the copy, on a
                        // thread-pool task that nobody waits for.
                        DeleteFiles(dmpFileInfos);
                        DeleteFiles(rptFileInfos);
                    });
                }
            }
        }

        private void CopyAutoProject(string tmpLogDir)
        {
            //拷贝自动生成的项目至log文件夹下
            string backUpPath = Path.Combine(PathUtils.CachePath, "Backup");
            if (Directory.Exists(tmpLogDir) && Directory.Exists(backUpPath))
            {
                // Searches all subfolders, but each file is copied under its bare name into the
                // staging root, so same-named files overwrite one another and the last one copied
                // wins.
                string[] files = Directory.GetFiles(backUpPath, "*", SearchOption.AllDirectories);
                if (files != null)
                {
                    foreach (string file in files)
                    {
                        string fileName = Path.GetFileName(file);
                        string desFile = Path.Combine(tmpLogDir, fileName);
                        try
                        {
                            File.Copy(file, desFile, true);
                        }
                        catch (Exception e)
                        {
                            m_logger.Log(LogType.Warn, "copy " + file + " project file fail.", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the archive path only when the archive exists and is non-empty, and in that case
        /// also deletes the source folder. A zero-length archive is deleted and an empty string
        /// returned; exceptions are logged and also give an empty string.
        /// </summary>
        private string RunCompress(string tmpLogDir, string saveFileName)
        {
            string sRstFile = string.Empty;
            try
            {
                CompressUtl.CompressDirectory(tmpLogDir, saveFileName);
                if (File.Exists(saveFileName))
                {
                    FileInfo zipfile = new FileInfo(saveFileName);
                    if (zipfile.Length == 0)
                    {
                        try
                        {
                            zipfile.Delete();
                        }
                        catch (Exception e)
                        {
                        }
                    }
                    else
                    {
                        DeleteDirectory(tmpLogDir);
                        sRstFile = saveFileName;
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.Log(LogType.Error, "run rpt file gzip fail.", e);
            }
            return sRstFile;
        }

        /// <summary>
        /// Recursive copy. Paths are built by concatenation, so the target must end with a
        /// separator, e.g. "tmp" becomes "tmp\" and "x.log" is copied to "tmp\x.log". Any error
        /// outside a single file copy ends the whole copy and is only written to the console.
        /// </summary>
        private static void CopyDir(string srcPath, string aimPath)
        {
            try
            {
                // 检查目标目录是否以目录分割字符结束如果不是则添加之
                if (aimPath[aimPath.Length - 1] != Path.DirectorySeparatorChar)
                {
                    aimPath += Path.DirectorySeparatorChar;
                }
                // 判断目标目录是否存在如果不存在则新建之
                if (!Directory.Exists(aimPath))
                {
                    Directory.CreateDirectory(aimPath);
                }

                // 得到源目录的文件列表，该里面是包含文件以及目录路径的一个数组
                foreach (string file in Directory.GetFileSystemEntries(srcPath))
                {
                    // 判断是否为文件夹
                    if (Directory.Exists(file))
                    {
                        CopyDir(file, aimPath + Path.GetFileName(file)); // 递归复制子文件夹
                    }
                    else
                    {
                        // A file that cannot be copied is passed over, so the rest are still copied.
                        try
                        {
                            File.Copy(file, aimPath + Path.GetFileName(file), true); // 复制文件
                        }
                        catch (IOException)
                        {
                            Console.WriteLine("无法复制!");
                        }
                    }
                }
            }
            catch
            {
                Console.WriteLine("无法复制!");
            }
        }

        /// <summary>
        /// Failures to delete are swallowed.
        /// </summary>
        private void DeleteDirectory(string dirPath)
        {
            if (Directory.Exists(dirPath))
            {
                try
                {
                    Directory.Delete(dirPath, true);
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Extracts an archive into a cache subfolder named after the file without its extension,
        /// e.g. "a.gz" goes into "&lt;CachePath&gt;\a". A missing file does nothing.
        /// </summary>
        public void UnCompress(string filePath)
        {
            if (File.Exists(filePath))
            {
                string cachePath = PathUtils.CachePath;
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                string desFilePath = Path.Combine(cachePath, fileName);
                if (!Directory.Exists(desFilePath))
                {
                    Directory.CreateDirectory(desFilePath);
                }

                CompressUtl.DeCompressDirectory(filePath, desFilePath);
            }
        }

        /// <summary>
        /// Starts the log cleanup on a thread-pool task and returns at once, without returning the
        /// task.
        /// </summary>
        public void ManageSystemLog()
        {
            Task.Factory.StartNew(() =>
            {
                OperateLog();
            });
        }

        /// <summary>
        /// The retention period comes from "log_retention_day". When that value is missing, not a
        /// number, or not above 0, it falls back to 5 days; e.g. "7" deletes files last written
        /// more than 7 days ago.
        /// </summary>
        private void OperateLog()
        {

            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            double keepDay = 0;
            try
            {
                keepDay = int.Parse(config.AppSettings.Settings["log_retention_day"].Value);
            }
            catch (Exception e)
            {
                m_logger.Log(LogType.Error, "reader log retention day config fail.", e);
            }
            string[] files = Directory.GetFiles(PathUtils.LogPath, ".", SearchOption.AllDirectories);
            if (files != null)
            {
                DateTime dt_utcNow = DateTime.UtcNow;
                TimeSpan pastDays = TimeSpan.FromDays(keepDay > 0 ? keepDay : 5);
                try
                {
                    foreach (string file in files)
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        DateTime lastUTCTime = fileInfo.LastWriteTimeUtc;
                        // Both times are in UTC, so a change of local time zone does not shift the
                        // age.
                        if (dt_utcNow - lastUTCTime > pastDays)
                        {
                            try
                            {
                                fileInfo.Delete();
                            }
                            catch (Exception e)
                            {
                                m_logger.Log(LogType.Error, "delete log file fail.", e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception outside a single delete ends the loop, leaving the remaining
                    // files unchecked.
                    m_logger.Log(LogType.Error, "delete log file fail.", e);
                }
            }
        }

    }
}
