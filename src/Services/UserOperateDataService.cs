/*
 * Records user actions in an in-memory queue and appends them as Log elements to a per-session XML
 * file under the cache folder. The file's root carries machine details and a StartTime/EndTime
 * pair. Recording happens only when the IsWriteUserData app setting is 1. In that mode a 3-second
 * timer and the SystemExit message flush the queue under a shared lock. On exit the service then
 * compresses the log folder and starts an external uploader, after which further flushes are
 * skipped. Separately, command strings can be gathered and saved as a JSON array when
 * PathUtils.IsCollectCmds is set.
 */
using MovieMaker.Communication;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.Model;
using MovieMaker.Common.Utls;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Xml;
using MovieMaker.Models.Model.EnumType;
using MVVMLight = GalaSoft.MvvmLight;

namespace MovieMaker.Bll.Services
{
    public class UserOperateDataService : IUserOperateData
    {
        private ILog m_logger;
        /// <summary>
        /// Static, so every instance of the service shares it; it serializes flushes against the
        /// Record methods that enqueue or flush.
        /// </summary>
        private static readonly object locker = new object();
        /// <summary>
        /// Pending records; WriteXmlFile drains it completely on each flush.
        /// </summary>
        private ConcurrentQueue<UserOperateDate> userOperateDateList = new ConcurrentQueue<UserOperateDate>();
        private string logSavePath = PathUtils.CachePath + "\\UserOperateDatelog\\";
        /// <summary>
        /// Base name of the current session file; CreatSaveLogFile appends "_" plus a GUID, so each
        /// session writes its own file.
        /// </summary>
        private string writeLogFileName = "UserOperateDatelogXML_Now";
        /// <summary>
        /// Name that UpdateFileName substitutes for the base name when renaming files left by
        /// earlier sessions.
        /// </summary>
        private string logFileName = "UserOperateDatelogXML";
        /// <summary>
        /// Once UpFile sets this, WriteXmlFile returns at once, so nothing more is written to the
        /// file for the rest of the run.
        /// </summary>
        private bool isUpload = false;
        /// <summary>
        /// Interval is 3000 ms; Elapsed runs on a thread-pool thread, hence the lock in the
        /// handler.
        /// </summary>
        private System.Timers.Timer writeLogTimer = new System.Timers.Timer(3000);
        /// <summary>
        /// 1 enables recording, file creation and the timer; any other value makes
        /// AddUserOperateDateList drop every record.
        /// </summary>
        private int isWriteUserData = 0;
        private bool isUploadRpt = false;
        private List<string> batchCommands = new List<string>();
        private string cmdFilePath;

        public UserOperateDataService(ILog in_logger)
        {
            this.m_logger = in_logger;
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Throws if the IsWriteUserData key is absent (null setting) or its value is not an
            // integer, so the service cannot be built without it.
            this.isWriteUserData = int.Parse(configuration.AppSettings.Settings["IsWriteUserData"].Value);
            if (!System.IO.Directory.Exists(logSavePath))
            {
                System.IO.Directory.CreateDirectory(logSavePath);
            }
            // Must run before CreatSaveLogFile: at this point the name is still the bare base
            // name, so every older "..._Now_<guid>.xml" matches and is renamed, while this
            // session's file does not exist yet.
            this.UpdateFileName();
            if (isWriteUserData == 1)
            {
                this.CreatSaveLogFile();
                writeLogTimer.Elapsed += WriteLogTimer_Elapsed;
                writeLogTimer.Enabled = true;
                writeLogTimer.Start();
            }
            
            // On shutdown the order is fixed: flush remaining records, stop the timer, compress
            // the log folder, then launch the uploader, which also blocks any later flush.
            MVVMLight.Messaging.Messenger.Default.Register<string>(this, MessageTokenType.SystemExit, msg =>
            {
                if (isWriteUserData == 1)
                {
                    lock (locker)
                    {
                        this.WriteXmlFile(this.logSavePath + this.writeLogFileName + ".xml");
                    }
                    this.writeLogTimer.Stop();
                    var dmpSvc = new DMPService(m_logger, this);
                    dmpSvc.Compress(MovieMaker.Common.Utls.PathUtils.LogPath);
                    UpFile();
                }
            });
        }

        private void WriteLogTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Flushes take the records' lock, so two flushes never load and save the file at once.
            lock (locker)
            {
                this.WriteXmlFile(logSavePath + writeLogFileName + ".xml");
            }
        }

        /// <summary>
        /// 创建日志记录文件
        /// </summary>
        public void CreatSaveLogFile()
        {
            // For example "UserOperateDatelogXML_Now" becomes "UserOperateDatelogXML_Now_3f2a…";
            // calling this twice would append a second GUID and start another file.
            writeLogFileName += "_" + Guid.NewGuid().ToString();

            if (!System.IO.Directory.Exists(logSavePath))
            {
                System.IO.Directory.CreateDirectory(logSavePath);
            }
            if (!System.IO.File.Exists(logSavePath + writeLogFileName + ".xml"))
            {
                CreateXmlFile(logSavePath + writeLogFileName + ".xml");
            }
        }

        /// <summary>
        /// 创建XML文件
        /// </summary>
        public void CreateXmlFile(string path)
        {
            // Builds a fresh file whose root UserOperateData holds only attributes; Log children
            // are added later by WriteXmlFile.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement xmlElem = xmlDoc.CreateElement("UserOperateData");

            //创建节点属性
            try
            {
                // All five hardware attributes share one try, so a throw from any setter skips the
                // ones after it but still lets the file be created.
                xmlElem.SetAttribute("System", this.GetSystem());
                xmlElem.SetAttribute("SystemBit", this.GetSystemBit());
                xmlElem.SetAttribute("Processor", this.GetCpuInfo());
                xmlElem.SetAttribute("Memory", GetTotalPhysicalMemory());
                xmlElem.SetAttribute("Resolutionratio", this.GetResolutionratio());
            }
            catch (Exception exception)
            {
                this.m_logger.Log(LogType.WARN, "User data file create useroperatedata node attribute fail.", exception);
            }
            var nowTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            // StartTime and EndTime start equal (UTC); WriteXmlFile and UpdateEndTime move EndTime
            // forward on later saves.
            xmlElem.SetAttribute("StartTime", nowTime);
            xmlElem.SetAttribute("EndTime", nowTime);
            try
            {
                // Version and Coutry are optional; a failure in either is ignored and the
                // attribute is simply left out.
                string procName = ProccessUtil.GetProcessVersion();
                xmlElem.SetAttribute("Version", procName);
            }
            catch (Exception)
            { }

            try
            {
                string country = System.Globalization.RegionInfo.CurrentRegion?.EnglishName;
                xmlElem.SetAttribute("Coutry", country);
            }
            catch
            { }

            xmlDoc.AppendChild(xmlElem);
            xmlDoc.Save(path);
        }

        /// <summary>
        /// 写入Log
        /// </summary>
        public void WriteXmlFile(string path)
        {
            // Returns without touching the file when upload has begun or when there is nothing
            // queued, so an idle timer never rewrites the file.
            if (this.isUpload)
            {
                return;
            }
            if (userOperateDateList.Count == 0)
            {
                return;
            }
            // Recreates the file with a new header if it was deleted between flushes; if that
            // fails the records stay queued for the next attempt.
            if (!System.IO.File.Exists(path))
            {
                try
                {
                    CreateXmlFile(path);
                }
                catch (Exception ex)
                {
                    this.m_logger.Log(LogType.WARN, $"create {path} fail.", ex);
                    return;
                }
            }
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                // A file that cannot be parsed also leaves the queue untouched and returns.
                xmlDoc.Load(path);
            }
            catch (Exception ex)
            {
                this.m_logger.Log(LogType.WARN, $"load {path} file fail.", ex);
                return;
            }
            try
            {
                XmlNode childNode = xmlDoc.SelectSingleNode("UserOperateData");
                try
                {
                    // EndTime is refreshed on every flush that has records, so it marks the last
                    // write rather than the session end.
                    childNode.Attributes["EndTime"].Value = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch (Exception ex)
                {
                    this.m_logger.Log(LogType.WARN, $"update user operate data end time fail.", ex);
                }
                UserOperateDate userOperateDate = null;
                // Dequeues until the queue is empty or a null entry is met; records enqueued
                // during the loop are written in the same pass.
                while (userOperateDateList.TryDequeue(out userOperateDate) && userOperateDate != null)
                {
                    XmlElement Log = xmlDoc.CreateElement("Log");

                    XmlElement Id = xmlDoc.CreateElement("Id");
                    Id.InnerText = userOperateDate.Id;

                    XmlElement LogType = xmlDoc.CreateElement("LogType");
                    // Enums are stored as their integer values, not their names, as is
                    // OperateDataCommand below.
                    LogType.InnerText = ((int)userOperateDate.LogType).ToString();


                    XmlElement SourceMaterialName = xmlDoc.CreateElement("SourceMaterialName");
                    SourceMaterialName.InnerText = userOperateDate.SourceMaterialName;

                    XmlElement OperateDataCommand = xmlDoc.CreateElement("OperateDataCommand");
                    OperateDataCommand.InnerText = ((int)userOperateDate.OperateCommand).ToString();

                    XmlElement Info = xmlDoc.CreateElement("Info");
                    Info.InnerText = userOperateDate.Info;

                    XmlElement Remarks = xmlDoc.CreateElement("Remarks");
                    Remarks.InnerText = userOperateDate.Remarks;

                    XmlElement Time = xmlDoc.CreateElement("Time");
                    // The record's own timestamp, taken in UTC when it was created, in the same
                    // format as StartTime/EndTime.
                    Time.InnerText = userOperateDate.DateTime.ToString("yyyy-MM-dd HH:mm:ss");

                    Log.AppendChild(Id);
                    Log.AppendChild(LogType);
                    Log.AppendChild(SourceMaterialName);
                    Log.AppendChild(OperateDataCommand);
                    Log.AppendChild(Info);
                    Log.AppendChild(Remarks);
                    Log.AppendChild(Time);
                    childNode.AppendChild(Log);
                }
            }
            catch (Exception ex)
            {
                this.m_logger.Log(LogType.WARN, "User data write failed:" + ex, null);
            }
            finally
            {
                try
                {
                    // Saving in finally keeps whatever Log elements were appended before an
                    // exception, since those records have already left the queue.
                    xmlDoc.Save(path);
                }
                catch (Exception ex)
                {
                    this.m_logger.Log(LogType.WARN, $"save user data fail.", ex);
                }
            }
        }

        public void UpFile()
        {
            // Set before the executable check, so writing stops even when no uploader is started.
            this.isUpload = true;
            var procPath = System.IO.Path.Combine(PathUtils.AppPath, "UploadFileProject.exe");
            if (System.IO.File.Exists(procPath))
            {
                // Starts a new uploader only when no process named UploadFileProject is running; a
                // second call while one runs does nothing.
                var uploadProcess = Process.GetProcessesByName("UploadFileProject");
                if(uploadProcess == null || uploadProcess.Length == 0)
                {
                    Process proc = Process.Start(new ProcessStartInfo()
                    {
                        FileName = procPath,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                    });
                    m_logger.Log(LogType.INFO, $@">> Start upload file. upload process id {proc?.Id} process name {proc?.ProcessName}");
                }
            }
        }

        public void UploadCrashFile()
        {
            try
            {
                // Any exception from UpFile, such as a failed Process.Start, is logged here
                // instead of propagating.
                this.UpFile();
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.ERROR, "upload log gzip fail.", ex);
            }
        }

        public bool UpdateEndTime()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                string path = this.logSavePath + this.writeLogFileName + ".xml";
                // Returns true also when the session file does not exist; false only if loading,
                // finding the root attribute or saving throws.
                if (System.IO.File.Exists(path))
                {
                    xmlDoc.Load(path);
                    xmlDoc.SelectSingleNode("UserOperateData").Attributes["EndTime"].Value = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                    xmlDoc.Save(path);
                }
                return true;
            }
            catch (Exception ex)
            {
                this.m_logger.Log(LogType.WARN, "User data write failed:" + ex, null);
                return false;
            }
        }
        #region 操作记录
        /// <summary>
        /// 业务操作
        /// </summary>
        public bool GeneralOperate(string Info, string remark, bool isWrite = false)
        {
            // Holding the lock while enqueueing and optionally flushing keeps an immediate write
            // from interleaving with a timer flush; the lock is re-entrant for WriteXmlFile on the
            // same thread.
            lock (locker)
            {
                UserOperateDate userOperateDate = new UserOperateDate()
                {
                    Id = Guid.NewGuid().ToString(),
                    LogType = UserOperateLogType.CommandLog,
                    Info = Info,
                    Remarks = remark,
                    DateTime = DateTime.UtcNow
                };
                AddUserOperateDateList(userOperateDate);

                // isWrite forces the file write now instead of waiting for the next timer tick.
                if (isWrite)
                {
                    this.WriteXmlFile(this.logSavePath + this.writeLogFileName + ".xml");
                }

                // The info text "CollectCommands" acts as a trigger to dump the gathered command
                // list to JSON.
                if (PathUtils.IsCollectCmds && Info == "CollectCommands")
                {
                    SaveCommandsToFile();
                }
                return true;
            }
        }

        /// <summary>
        /// 素材编辑操作
        /// </summary>
        public bool MeterialOperate(UserOperateLogType logType, string sourceMaterialName, OperateCommand operateCommand, string remarks)
        {
            lock (locker)
            {
                UserOperateDate userOperateDate = new UserOperateDate()
                {
                    Id = Guid.NewGuid().ToString(),
                    LogType = logType,
                    SourceMaterialName = sourceMaterialName,
                    OperateCommand = operateCommand,
                    Remarks = remarks,
                    DateTime = DateTime.UtcNow
                };
                AddUserOperateDateList(userOperateDate);

                return true;
            }
        }

        /// <summary>
        /// 素材操作
        /// </summary>
        public bool SourceMateriaOperate(OperateCommand operateCommand, string name, string format, string size, string resolvingPower, int totalTime, string remarks, MaterialModel model)
        {
            lock (locker)
            {
                // For pictures the passed resolution is replaced by the model's size, e.g. Width
                // 800 and Height 600 give "800*600".
                if(model != null && model.Category == MediaType.Pictures)
                {
                    resolvingPower = model.Width.ToString() + "*" + model.Height.ToString();
                }
                UserOperateDate userOperateDate = new UserOperateDate()
                {
                    Id = Guid.NewGuid().ToString(),
                    SourceMaterialName = name,
                    LogType = UserOperateLogType.SourceMaterialLog,
                    Info = format + "," + size + "," + resolvingPower + "," + totalTime.ToString(),
                    Remarks = remarks,
                    DateTime = DateTime.UtcNow
                };
                AddUserOperateDateList(userOperateDate);

                return true;
            }
        }
        #endregion
        /// <summary>
        /// 追加日志列表
        /// </summary>
        public void AddUserOperateDateList(UserOperateDate userOperateDate)
        {
            // Records are discarded, not stored, when recording is off.
            if (this.isWriteUserData == 1)
            {
                userOperateDateList.Enqueue(userOperateDate);
            }
        }

        #region 获取操作系统信息
        /// <summary>
        /// CPU编号
        /// </summary>
        private string GetCpuID()
        {
            try
            {
                string cpuInfo = string.Empty;
                ManagementClass mc = new ManagementClass("Win32_Processor");
                // Keeps the ProcessorId of the last instance found; returns an empty string if
                // there are none and "unknown" on any exception.
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    cpuInfo = mo.Properties["ProcessorId"].Value.ToString();
                }
                return cpuInfo;
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// cpu型号信息
        /// </summary>
        public string GetCpuInfo()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor");
                // Returns on the first processor that yields both properties, e.g. "<name>,3400
                // Mhz,8 processor"; the count is Environment.ProcessorCount, i.e. logical
                // processors.
                foreach (ManagementObject share in searcher.Get())
                {
                    try
                    {
                        return share.GetPropertyValue("Name").ToString() + "," + share.GetPropertyValue("CurrentClockSpeed").ToString() + " Mhz," + Environment.ProcessorCount + " processor";
                    }
                    catch { }
                }   
            }
            catch(Exception ex)
            {
                m_logger.Log(LogType.WARN, "User data file get cpu info fail.", ex);
            }
            return "unknown";
        }

        /// <summary>
        /// 操作系统信息
        /// </summary>
        public string GetSystem()
        {
            object osVersion = null;
            try
            {
                // Takes the Caption of the first Win32_OperatingSystem instance; no instance or a
                // failed query yields "unknown".
                osVersion = new System.Management.ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<System.Management.ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.WARN, "User data file get system failed", ex);
            }
            if (osVersion == null)
            {
                return "unknown";
            }
            return osVersion.ToString();
        }

        /// <summary>
        /// 物理内存
        /// </summary>
        public string GetTotalPhysicalMemory()
        {
            string vstrResult = "unknown";

            try
            {
                System.Management.ManagementClass mctotal = new System.Management.ManagementClass("Win32_ComputerSystem");
                System.Management.ManagementObjectCollection captotal = mctotal.GetInstances();
                // Value is in bytes as a decimal string; with several instances the last non-null
                // one wins.
                foreach (System.Management.ManagementObject objtotal in captotal)
                {
                    if (objtotal["TotalPhysicalMemory"] != null)
                        vstrResult = long.Parse(objtotal["TotalPhysicalMemory"].ToString()).ToString();
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.WARN, "User data file get total physical memory fail.", ex);
            }
            return vstrResult;
        }

        /// <summary>
        /// 获取分辨率
        /// </summary>
        public string GetResolutionratio()
        {
            // WPF reports device-independent units, so on a 125% scaled 1920x1080 display this
            // yields "1536*864".
            var width = SystemParameters.PrimaryScreenWidth;
            var height = SystemParameters.PrimaryScreenHeight;
            return width.ToString() + "*" + height.ToString();
        }

        /// <summary>
        /// 系统是32还是64位
        /// </summary>
        public string GetSystemBit()
        {
            string result = "unknown";
            // Only "64 bit" or "32 bit" can be returned; the initial "unknown" is always
            // overwritten.
            if (Environment.Is64BitOperatingSystem)
            {
                result = "64 bit";
            }
            else
            {
                result = "32 bit";
            }
            return result;
        }

        /// <summary>
        /// 检查文件中是否有日志数据
        /// </summary>
        public bool CheckFileData(string path)
        {
            bool isHasData = false;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                // GetElementsByTagName searches all descendants, so any Log element counts; an
                // unreadable or missing file gives false.
                if (xmlDoc.DocumentElement.GetElementsByTagName("Log").Count > 0)
                {
                    isHasData = true;
                }
                else
                {
                    isHasData = false;
                }
            }
            catch (Exception)
            {
                isHasData = false;
            }
            return isHasData;
        }

        /// <summary>
        /// 开启服务，将文件重命名为提交时的正常命名方式
        /// </summary>
        public void UpdateFileName() {
            try
            {
                DirectoryInfo TheFolder = new DirectoryInfo(logSavePath);
                // Files are renamed by replacing the base name, e.g.
                // "UserOperateDatelogXML_Now_abc.xml" becomes "UserOperateDatelogXML_abc.xml"; one
                // try wraps the loop, so a failed move stops the remaining renames.
                foreach (FileInfo NextFile in TheFolder.GetFiles("*.xml"))
                {
                    if (NextFile.Name.Contains(writeLogFileName)) {
                        System.IO.File.Move(logSavePath + NextFile.Name, logSavePath + NextFile.Name.Replace(writeLogFileName,logFileName));                       
                    }
                }
            }
            catch (Exception ex)
            {
                this.m_logger.Log(LogType.WARN, "User data file rename failed:" + ex, null);
            }
        }
        
        #endregion
        /// <summary>
        /// 添加命令记录
        /// </summary>
        public void AddCommandList(string commandStr)
        {
            // Commands are kept only while collection is on; the list grows until ClearCommandList
            // is called.
            if (PathUtils.IsCollectCmds)
            {
                batchCommands.Add(commandStr);
            }
        }

        /// <summary>
        /// 清空命令列表
        /// </summary>
        public void ClearCommandList()
        {
            batchCommands.Clear();
        }

        private void CreateSaveCmdFile()
        {
            var path = PathUtils.CachePath + "\\CommandLogs\\";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Each save gets a new file named by local-time ticks, so earlier dumps are never
            // overwritten.
            cmdFilePath = Path.Combine(path, string.Format("CommandsStack_{0}.json", DateTime.Now.Ticks));
        }

        public void SaveCommandsToFile()
        {
            // Nothing is written when collection is off or the list is empty.
            if (PathUtils.IsCollectCmds && batchCommands.Any())
            {
                try
                {
                    CreateSaveCmdFile();
                    using (StreamWriter writer = File.CreateText(cmdFilePath))
                    {
                        // Serializes the whole list as one JSON string array on a single line; the
                        // list is not cleared, so a later save repeats earlier commands.
                        var jsonStr = JsonConvert.SerializeObject(batchCommands); //to json
                        writer.WriteLine(jsonStr);
                        writer.Close();
                    }
                }
                catch (Exception ex)
                {
                    m_logger.Log(LogType.WARN, "SaveCommandsToFile exception.", ex);
                }
            }
        }
    }
}
