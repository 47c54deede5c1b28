/*
 * Lets the user pick media files, checks them and reads their properties so they can be imported
 * as MaterialModel objects. Open and save paths come from Windows Forms common dialogs. When
 * CommDlgExtendedError reports a failure, helper executables in the application folder are used
 * instead. Picked paths are checked against the extensions in the dialog filter, and rejected ones
 * are kept until GetErrorFormatFiles drains them. Properties and thumbnails come from commands
 * built and sent through the IPC container, with the JSON reply parsed into PropertiesInfo.
 * ReadFilesInfo fills materialList, which Clear later disposes, while GetModelByFileImport builds
 * one model at a time and converts gif and aac input with FFmpeg first.
 */
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.Infrastructure.Helpers;
using MovieMaker.Communication.ITF;
using System.Windows.Forms;
using MovieMaker.Models;
using MovieMaker.Communication;
using MovieMaker.Common.Utls;
using System.Configuration;
using System.Diagnostics;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using System.IO;
using System.Drawing;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// Both constructors run the parameterless one first, but only the two-argument constructor
    /// sets the logger, the IPC container and the error list. Dialog checking, logging and every
    /// property query use those fields, so the parameterless form leaves them null.
    /// </summary>
    public class FileOprationImpl : IFileOpration
    {
        /// <summary>
        /// 打开可选择文件窗口外部程序路径
        /// </summary>
        private static readonly string OPEN_FILE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileOpenDialog.exe");
        /// <summary>
        /// 打开另存为文件窗口外部程序路径
        /// </summary>
        private static readonly string SAVE_FILE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileSaveDialog.exe");
        /// <summary>
        /// Static, so one lock is shared by all instances. It is taken only in
        /// IconToThumbnailImage, so only one icon thumbnail is built and saved at a time.
        /// </summary>
        private static object lockObj = new object();

        /// <summary>
        /// Returns the backing list itself rather than a copy. Callers see entries added by
        /// ReadFilesInfo and see the list emptied by ReadFilesInfo or Clear.
        /// </summary>
        public List<MaterialModel> materialList { get { return _materialList; } }

        private List<MaterialModel> _materialList = new List<MaterialModel>();
        /// <summary>
        /// Holds the video model being processed while ReadFilesInfo runs and is set back to null
        /// when that call ends.
        /// </summary>
        private MaterialModel context;
        private ILog m_logger;
        private IPCContainer m_ipcContainer;

        /// <summary>
        /// Holds the paths that the latest CheckSelectFiles call rejected. That call clears the
        /// list at its start, and GetErrorFormatFiles hands the list out and empties it.
        /// </summary>
        private List<string> errorFormatFiles;
        /// <summary>
        /// 不支持的视频格式
        /// </summary>
        private static List<string> noSupportFormat;

        /// <summary>
        /// Returns the shared static set, whose entries are lower-case and start with a dot, so
        /// callers lower-case an extension before looking it up.
        /// </summary>
        public HashSet<string> VideoTypeList
        {
            get
            {
                return _VideoTypeList;
            }
        }

        public HashSet<string> ImageTypeList
        {
            get
            {
                return _ImageTypeList;
            }
        }

        public HashSet<string> AudioTypeList
        {
            get
            {
                return _AudioTypeList;
            }
        }
        

        /// <summary>
        /// Rebuilds the static noSupportFormat list on every construction, so the configuration
        /// read by the latest instance replaces the list for all instances.
        /// </summary>
        public FileOprationImpl()
        {
           

            noSupportFormat = new List<string>();

            //读取无效格式配置
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Reads the "format" appSetting from the executable's own config file.
            // GetVideoProperties compares each entry with a video codec name. Split keeps empty
            // pieces, so a value "c1;c2;" yields "c1", "c2" and an empty entry.
            if (configuration.AppSettings.Settings.AllKeys.Contains("format"))
            {
                string strConfigItems = configuration.AppSettings.Settings["format"].Value;
                if (!string.IsNullOrEmpty(strConfigItems))
                {
                    string[] strs = strConfigItems.Split(';');
                    noSupportFormat.AddRange(strs);
                }
            }
        }

        /// <summary>
        /// 视频格式集合
        /// </summary>
        private static readonly HashSet<string> _VideoTypeList = new HashSet<string> {
            ".mp4",
            ".mov",
            ".3gp",
            ".avi",
            ".rmvb",
            ".flv",
            ".mkv",
            ".mpg",
            ".vob",
            ".wmv",
            ".webm"
        };
        /// <summary>
        /// 图片格式集合
        /// </summary>
        public static readonly HashSet<string> _ImageTypeList = new HashSet<string> {
            ".jpg",
            ".png",
            ".bmp",
            ".ico",
            ".jpeg",
            ".gif",
            ".tif"
        };
        /// <summary>
        /// 音频格式集合
        /// </summary>
        public static readonly HashSet<string> _AudioTypeList = new HashSet<string>
        {
            ".mp3",
            ".flac",
            ".m4a",
            ".m4r",
            ".mmf",
             ".wav",
             ".wv",
             ".ape",
            ".aac",
            ".amr"
        };

        /// <summary>
        /// Chains to this(), so the unsupported-codec list is loaded before the logger, IPC
        /// container and error list are set.
        /// </summary>
        public FileOprationImpl(ILog in_logger, IPCContainer in_ipcContainer) : this()
        {
            m_logger = in_logger;
            m_ipcContainer = in_ipcContainer;
            errorFormatFiles = new List<string>();
        }

        /// <summary>
        /// Builds a Windows Forms filter string made of description|pattern pairs joined by '|'.
        /// CheckSelectFiles later reads that same string back to learn which extensions are
        /// allowed.
        /// </summary>
        public String GetFilter()
        {
            //视频文件
            var vList = VideoTypeList.ToList();
            //构造视频文件 如：*.mp4;*.mov
            StringBuilder videoFiltStr = CombineStr(vList);
            // Yields for example "Video Files|*.mp4;*.mov;...;", which keeps the trailing
            // semicolon from CombineStr.
            string videoFilt = string.Format("{0}|{1}", "Video Files", videoFiltStr);

            //构造图片文件 如：*.bmp;*.jpg
            var piList = ImageTypeList.ToList();
            StringBuilder picFiltStr = CombineStr(piList);
            string picFilt = string.Format("{0}|{1}", "Image Files", picFiltStr);

            //构造音频文件
            var mlList = AudioTypeList.ToList();
            StringBuilder musicFiltStr = CombineStr(mlList);
            string musicFilt = string.Format("{0}|{1}", "Audio Files", musicFiltStr);

            //拼接成 *.mp4;*.jpg;*.mp3 
            string allFilt = string.Format("{0}|{1}{2}{3}", "All Supported Files", videoFiltStr, picFiltStr, musicFiltStr);

            // Joins four pairs into a string such as "All Supported
            // Files|*.mp4;...;*.jpg;...;*.mp3;...;|Video Files|...|Image Files|...|Audio
            // Files|...". The first pair is the one the dialog shows first. Because each
            // CombineStr result ends with ';', the three pattern lists can be joined in the first
            // pair with no extra separator.
            string fileFilter = string.Format("{0}|{1}|{2}|{3}", allFilt, videoFilt, picFilt, musicFilt);
            return fileFilter;
        }

        /// <summary>
        /// Same layout as GetFilter, but with three pairs and no audio patterns. Audio files are
        /// therefore rejected by CheckSelectFiles even when their names are typed into the dialog.
        /// </summary>
        public string GetFilterWithoutAudio()
        {
            //视频文件
            var vList = VideoTypeList.ToList();
            //构造视频文件 如：*.mp4;*.mov
            StringBuilder videoFiltStr = CombineStr(vList);
            string videoFilt = string.Format("{0}|{1}", "Video Files", videoFiltStr);

            //构造图片文件 如：*.bmp;*.jpg
            var piList = ImageTypeList.ToList();
            StringBuilder picFiltStr = CombineStr(piList);
            string picFilt = string.Format("{0}|{1}", "Image Files", picFiltStr);

            // The video and picture pattern lists run straight together into one list, which works
            // because each ends in ';'.
            string allFilt = string.Format("{0}|{1}{2}", "All Supported Files", videoFiltStr, picFiltStr);

            string fileFilter = string.Format("{0}|{1}|{2}", allFilt, videoFilt, picFilt);
            return fileFilter;
        }
        /// <summary>
        /// 过滤抠像不支持的格式（动态图）
        /// </summary>
        /// <returns></returns>
        public string GetFilterWithoutAudioAndGif()
        {
            //视频文件
            var vList = VideoTypeList.ToList();
            //构造视频文件 如：*.mp4;*.mov
            StringBuilder videoFiltStr = CombineStr(vList);
            // Video patterns are the same as in GetFilter; only the picture list differs in this
            // variant.
            string videoFilt = string.Format("{0}|{1}", "Video Files", videoFiltStr);

            //构造图片文件 如：*.bmp;*.jpg
            var piList = ImageTypeList.ToList();
            // The removal acts on the copy made by ToList, so the shared static ImageTypeList
            // keeps ".gif".
            piList.Remove(".gif");
            StringBuilder picFiltStr = CombineStr(piList);
            string picFilt = string.Format("{0}|{1}", "Image Files", picFiltStr);


            string allFilt = string.Format("{0}|{1}{2}", "All Supported Files", videoFiltStr, picFiltStr);

            string fileFilter = string.Format("{0}|{1}|{2}", allFilt, videoFilt, picFilt);
            return fileFilter;
        }
        /// <summary>
        /// 不支持格式过滤
        /// </summary>
        /// <returns></returns>
        private string GetFilterWithoutAudioAndGifAndTif()
        {
            //视频文件
            var vList = VideoTypeList.ToList();
            //构造视频文件 如：*.mp4;*.mov
            StringBuilder videoFiltStr = CombineStr(vList);
            // Video patterns are unchanged; gif and tif are dropped from the picture list below.
            string videoFilt = string.Format("{0}|{1}", "Video Files", videoFiltStr);

            //构造图片文件 如：*.bmp;*.jpg
            var piList = ImageTypeList.ToList();
            // Both removals work on the ToList copy. A picked .gif or .tif file therefore fails
            // the later extension check and ends up in errorFormatFiles.
            piList.Remove(".gif");
            piList.Remove(".tif");
            StringBuilder picFiltStr = CombineStr(piList);
            string picFilt = string.Format("{0}|{1}", "Image Files", picFiltStr);


            string allFilt = string.Format("{0}|{1}{2}", "All Supported Files", videoFiltStr, picFiltStr);

            string fileFilter = string.Format("{0}|{1}|{2}", allFilt, videoFilt, picFilt);
            return fileFilter;
        }

        /// <summary>
        /// Turns each extension into "*" + extension + ";". For example [".mp4", ".mov"] gives
        /// "*.mp4;*.mov;", and an empty list gives an empty builder. The trailing ';' is tolerated
        /// because CheckSelectFiles drops empty pieces.
        /// </summary>
        private StringBuilder CombineStr(List<string> source)
        {
            StringBuilder sbResult = new StringBuilder();
            source.ForEach(a =>
            {
                sbResult.Append("*");
                sbResult.Append(a);
                sbResult.Append(";");
            });
            return sbResult;
        }

        /// <summary>
        /// Opens the dialog with every supported type. Multiple selection is on unless the caller
        /// passes false.
        /// </summary>
        public List<string> GetFiles(bool isMultiselect = true)
        {
            var filter = GetFilter();
            return GetFilesByCommDialog(filter, isMultiselect);
        }
        /// <summary>
        /// 获取从上次获取文件时的不支持的文件类型
        /// </summary>
        /// <returns></returns>
        public List<string> GetErrorFormatFiles()
        {
            // Returns a copy and then empties the field, so a second call returns an empty list
            // until another selection is checked.
            List<string> retValue = new List<string>(errorFormatFiles);
            errorFormatFiles.Clear();
            return retValue;
        }

        /// <summary>
        /// Uses a one-pair filter, "Audio Files|*.mp3;...;", so only audio extensions pass
        /// CheckSelectFiles.
        /// </summary>
        public List<string> GetOnlyAudioFiles(bool isMultiselect = true)
        {
            var musicList = AudioTypeList.ToList();
            StringBuilder musicFiltStr = CombineStr(musicList);
            string filter = string.Format("{0}|{1}", "Audio Files", musicFiltStr);
            return GetFilesByCommDialog(filter, isMultiselect);
        }

        /// <summary>
        /// 获取文件列表 过滤音频文件
        /// </summary>
        /// <param name="isMultiselect"></param>
        /// <returns></returns>
        public List<string> GetFilesWithoutAudio(bool isMultiselect = true)
        {
            var filter = GetFilterWithoutAudio(); //过滤音频文件
            return GetFilesByCommDialog(filter, isMultiselect);
        }
        /// <summary>
        /// 获取文件列表 过滤音频 动态图文件
        /// </summary>
        /// <param name="isMultiselect"></param>
        /// <returns></returns>
        public List<string> GetFilesWithoutAudioAndGif(bool isMultiselect = true)
        {
            var filter = GetFilterWithoutAudioAndGif(); //过滤音频文件
            return GetFilesByCommDialog(filter, isMultiselect);
        }
        /// <summary>
        /// 获取文件列表 过滤音频 动态图 TIF文件  探针不支持
        /// </summary>
        /// <param name="isMultiselect"></param>
        /// <returns></returns>
        public List<string> GetFilesWithoutAudioAndGifAndTif(bool isMultiselect = true)
        {
            // This filter carries no audio, gif or tif patterns, so those files are rejected after
            // selection.
            var filter = GetFilterWithoutAudioAndGifAndTif(); //过滤音频文件
            filter = GetFilterWithoutAudioAndGifAndTif();
            return GetFilesByCommDialog(filter, isMultiselect);
        }
         /// <summary>
        /// 检查全部选中的文件 是否为规定的格式文件
        /// </summary>
        /// <param name="fileList"></param>
        /// <param name="nameFilter"></param>
        /// <returns></returns>
        private List<string> CheckSelectFiles(List<string> fileList,string nameFilter)
        {
            // An empty result is built even when the dialog was cancelled. With a non-empty
            // filter, a cancel therefore yields an empty list, not null.
            List<string> retValue = new List<string>();
            // Clearing happens before the early returns, so rejections from an earlier selection
            // never survive a new check.
            errorFormatFiles.Clear();
            // With no filter, the input list is returned exactly as given, including null, and
            // nothing is recorded as rejected.
            if (string.IsNullOrEmpty(nameFilter)) return fileList;    //未指定格式时，不需验证直接返回

            // A filter alternates description and pattern list, so after splitting on '|' the
            // pattern lists sit at odd indexes. For example "Audio Files|*.mp3;*.wav;" splits into
            // ["Audio Files", "*.mp3;*.wav;"].
            string[] filters = nameFilter.Split('|');
            List<string> supportFormat = new List<string>();
            for (int index=1;index<filters.Length;index+=2)
            {
                // Drops the empty piece left by the trailing ';' and strips the leading '*', so
                // "*.mp3;*.wav;" becomes ".mp3" and ".wav". The all-supported pair repeats every
                // extension, which only adds duplicates that Contains ignores.
                var formats = filters[index].Split(';').Where(t => !string.IsNullOrEmpty(t)).Select(t => t.TrimStart('*'));
                supportFormat.AddRange(formats);
            }
            // A filter with no patterns, or one whose only pattern is "*.*", allows every type, so
            // the list is returned without checking.
            if(supportFormat.Count==0 || (supportFormat.Count ==1 && supportFormat[0]==".*") )
            {
                return fileList;  //该过滤包含所有类型，不需验证直接返回
            }
            // A null or empty selection skips the loop and yields the empty list.
            if (fileList != null && fileList.Count != 0)
            {
                foreach (string path in fileList)
                {
                    // Null or empty paths are dropped and are not recorded as rejected.
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Path.GetExtension keeps the dot. The result is lower-cased to match the
                        // lower-case patterns, so "A.MP4" becomes ".mp4", while a name with no
                        // extension gives "" and is rejected.
                        string extend = Path.GetExtension(path).ToLower();
                        if (supportFormat.Contains(extend))
                        {
                            retValue.Add(path);
                        }
                        else
                        {
                            errorFormatFiles.Add(path);
                        }
                    }
                }
            }
            return retValue;
        }

        public List<string> GetFilesByCommDialog(string nameFilter, bool isMultiselect)
        {
            List<string> retValue = null;
            // Multiselect and the filter are set below, before ShowDialog.
            OpenFileDialog createopenfile = new OpenFileDialog();//WPF没有openfile类所以用winform类进行操作。
            if (!string.IsNullOrEmpty(nameFilter))
            {
                createopenfile.Filter = nameFilter; //选择筛选格式的文件，选择过滤器部分出现的文件格式。
            }
            // Name validation and the path and file existence checks make the dialog itself refuse
            // names or paths that do not exist.
            createopenfile.ValidateNames = true;
            createopenfile.CheckPathExists = true;    //检查路径存不存在
            createopenfile.CheckFileExists = true;    //检查文件存不存在
            createopenfile.Multiselect = isMultiselect;      //设定是否能同时选择多个文件
            // ShowDialog blocks until the dialog closes. Only OK fills the list; on cancel it
            // stays null and CheckSelectFiles decides the return value.
            if (createopenfile.ShowDialog() == DialogResult.OK)
            {
                retValue = createopenfile.FileNames.ToList();
            }
            // The extension check runs on both confirmed and cancelled selections.
            retValue = CheckSelectFiles(retValue, nameFilter);
            // A non-zero extended error code means the common dialog itself failed. The external
            // helper's paths then replace the result, and those paths are used as returned,
            // without the extension check.
            int errorCode = UnsafeMethodNative.CommDlgExtendedError();
            if (errorCode != 0)
            {
                m_logger.Log(LogType.DEBUG, string.Format("Open Process Dialog,Error Code:{0}", errorCode));
                retValue = GetFilesByProcessDialog(nameFilter, isMultiselect);
            }
            if (retValue != null && retValue.Count > 0)
            {
                // Sorts in place with the shell's numeric-aware comparison, so "clip2.mp4" sorts
                // before "clip10.mp4".
                retValue.Sort(UnsafeMethodNative.StrCmpLogicalW);
            }
            return retValue;
        }

        /// <summary>
        /// Returns null when the helper executable is missing or prints nothing. Otherwise it
        /// returns the lines the helper prints.
        /// </summary>
        private List<string> GetFilesByProcessDialog(string nameFilter, bool isMultiselect)
        {
            List<string> retValue = null;
            if (File.Exists(OPEN_FILE_PATH))
            {
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo(OPEN_FILE_PATH);
                // Builds four arguments: the quoted process name, the quoted title "Import Media",
                // the quoted filter and the Boolean as "True" or "False". An empty quote pair is
                // appended straight onto the Boolean, as in "app" "Import Media" "Audio
                // Files|*.mp3;" True"".
                string args = string.Format("\"{0}\" \"{1}\" \"{2}\" {3}\"\"", Process.GetCurrentProcess().ProcessName, "Import Media", nameFilter, isMultiselect);
                startInfo.Arguments = args;
                startInfo.CreateNoWindow = true;
                // Shell execution must be off for standard output to be redirected. CreateNoWindow
                // hides any console window the helper would open.
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                process.StartInfo = startInfo;
                process.Start();
                // The program writes one selected path per line to standard output. It is read to
                // the end before waiting, so a long list cannot fill the pipe and block the program.
                var fileNames = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Close releases the Process object's resources once the helper has exited and its
                // output is already captured.
                process.Close();
                if (!string.IsNullOrEmpty(fileNames))
                {
                    // Splits on the platform newline and drops empty lines, so the line break
                    // after the last path adds no blank entry.
                    retValue = fileNames.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
            }
            return retValue;
        }

        /// <summary>
        /// Returns the chosen path, or an empty string when the user cancels. Each optional setting
        /// is applied only when its argument is non-empty.
        /// </summary>
        public string SaveFileByCommDialog(string initialDirectory, string nameFilter, string title, string exportName = null, string defaultExt = null)
        {
            string retValue = string.Empty;
            SaveFileDialog dialog = new SaveFileDialog();
            // Reset puts every dialog property back to its default before the optional settings
            // are applied.
            dialog.Reset();
            if (!string.IsNullOrEmpty(initialDirectory))
            {
                dialog.InitialDirectory = initialDirectory;
            }
            if (!string.IsNullOrEmpty(nameFilter))
            {
                dialog.Filter = nameFilter; //选择筛选格式的文件，选择过滤器部分出现的文件格式。
            }
            if (!string.IsNullOrEmpty(exportName))
            {
                dialog.FileName = exportName;//此处加上用于打开时，默认文件名显示。
            }
            if (!string.IsNullOrEmpty(defaultExt))
            {
                dialog.DefaultExt = defaultExt;//默认后缀
            }
            if (!string.IsNullOrEmpty(title))
            {
                dialog.Title = title;
            }
            // Only OK replaces the empty result; on cancel the empty string stays.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                retValue = dialog.FileName;
            }
            // A non-zero extended error means the dialog failed. The helper's answer then replaces
            // the result, even if that answer is empty.
            int errorCode = UnsafeMethodNative.CommDlgExtendedError();
            if (errorCode != 0)
            {
                m_logger.Log(LogType.DEBUG, string.Format("Open Process Dialog,Error Code:{0}", errorCode));
                retValue = SaveFileByProcessDialog(initialDirectory, nameFilter, title, exportName, defaultExt);
            }
            return retValue;
        }

        /// <summary>
        /// Sends each setting to the helper as a quoted key:value argument. The result is the
        /// helper's standard output with trailing whitespace removed, or an empty string if the
        /// helper executable does not exist.
        /// </summary>
        private string SaveFileByProcessDialog(string initialDirectory, string nameFilter, string title, string exportName = null, string defaultExt = null)
        {
            string retValue = string.Empty;
            if (File.Exists(SAVE_FILE_PATH))
            {
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo(SAVE_FILE_PATH);

                List<string> list = new List<string>();
                // The process name, filter, title and initial directory are always sent, even when
                // empty, for example "title:". The export name and default extension are sent only
                // when they are given.
                list.Add("\"processName:" + Process.GetCurrentProcess().ProcessName + "\"");
                list.Add("\"filter:" + nameFilter + "\"");
                list.Add("\"title:" + title + "\"");
                list.Add("\"initialDirectory:" + initialDirectory + "\"");
                if (!string.IsNullOrEmpty(exportName))
                {
                    list.Add("\"exportName:" + exportName + "\"");
                }
                if (!string.IsNullOrEmpty(defaultExt))
                {
                    list.Add("\"defaultExt:" + defaultExt + "\"");
                }
                // Yields a line such as "processName:app" "filter:..." "title:Export"
                // "initialDirectory:C:\out".
                startInfo.Arguments = string.Join(" ", list);
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
                // TrimEnd strips the line break the helper writes after the path.
                retValue = process.StandardOutput.ReadToEnd()?.TrimEnd();
            }
            return retValue;
        }

        /// <summary>
        /// Shows the full-filter dialog with multiple selection on. It keeps only paths that still
        /// exist and wraps each one in a model named after its file name, with an empty thumbnail
        /// path. A cancelled or empty selection gives an empty list.
        /// </summary>
        public List<MaterialModel> GetFilesPath()
        {
            List<MaterialModel> retValue = new List<MaterialModel>();
            List<string> fileList = GetFilesByCommDialog(GetFilter(), true);
            if (fileList != null)
            {
                foreach (string filePath in fileList)
                {
                    if (File.Exists(filePath))
                    {
                        retValue.Add(new MaterialModel()
                        {
                            EffectName = Path.GetFileName(filePath),
                            PreviewPath = filePath,
                            ThumImagePath = ""
                        });
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// Rebuilds materialList from the given paths, or from a dialog when paths is null. Each
        /// model's fields are filled by asking for its properties. A model is added only when its
        /// branch below does not hit a continue.
        /// </summary>
        public void ReadFilesInfo(List<string> paths = null)
        {
            // Removes any entries left from a previous call before the new list is built.
            materialList.Clear();
            List<MaterialModel> list = new List<MaterialModel>();
            // Only a null argument opens the dialog. An empty list adds nothing, and given paths
            // skip the dialog's extension check.
            if (paths == null)
            {
                list = GetFilesPath();
            }
            else
            {
                foreach (string filePath in paths)
                {
                    if (File.Exists(filePath))
                    {
                        list.Add(new MaterialModel()
                        {
                            EffectName = filePath.Split('\\').Last(),
                            PreviewPath = filePath,
                            ThumImagePath = ""
                        });
                    }
                }
            }
            foreach (MaterialModel model in list)
            {
                // Lower-cases the extension before matching it against the type sets. A path whose
                // extension is in none of the sets skips all three branches and is still added
                // with only its name and path set.
                string extension = Path.GetExtension(model.PreviewPath);
                if (VideoTypeList.Contains(extension.ToLower()))
                {
                    // The temp thumbnail is named after the file, so "a.mp4" produces "a.mp4.png"
                    // in the temp cache. That file is deleted again below once it has been loaded.
                    string thumImagePath = Path.Combine(PathUtils.TempFilesCachPath, model.EffectName + ".png");
                    // Because an output file is given, GetProperties first asks for a frame grab
                    // at position 0 and then for the properties.
                    PropertiesInfo info = GetProperties(model.PreviewPath, thumImagePath);
                    // With no property reply the model is skipped, and the continue also skips
                    // adding it to materialList.
                    if (info == null)
                    {
                        continue;
                    }
                    model.Width = info.Video.Width;
                    model.Height = info.Video.Height;
                    // GetProperties has already forced the video frame rate to 25, so Fps is 25
                    // here.
                    model.Fps = info.Video.FrameRate;
                    model.FpsLength = info.Video.Length;
                    model.Duration = info.Video.Time;
                    model._Type = MaterialType.VIDEO;
                    model.Category = MediaType.Videos;
                    // The "NoEmpty" marker records that the reply included an audio section;
                    // otherwise BarFile is empty.
                    model.BarFile = info?.Audio != null ? "NoEmpty" : string.Empty;

                    context = model;
                    // A video whose frame grab produced no file is skipped and never added to
                    // materialList.
                    if (!File.Exists(thumImagePath))
                    {
                        continue;
                    }
                    // The PNG is copied into memory first so the temp thumbnail file is not locked
                    // by the Image and can be deleted below. The Image reads from that stream for
                    // as long as it lives, so the stream is rewound and left open.
                    MemoryStream ms = new MemoryStream();
                    using (Bitmap bmp = new Bitmap(thumImagePath))
                    {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    ms.Position = 0;
                    model.ItemImage = Image.FromStream(ms);
                    // The Tag carries the model's ID so the image can be matched back to its
                    // model.
                    model.ItemImage.Tag = model.ID;

                    File.Delete(thumImagePath);
                }
                else if (ImageTypeList.Contains(extension.ToLower()))
                {
                    // Any exception while loading the picture or reading its properties skips the
                    // file entirely.
                    try
                    {
                        Image bmp = null;
                        // Files with the .ico extension are loaded through
                        // Icon.ExtractAssociatedIcon and ToBitmap. Any other picture is loaded
                        // with Image.FromFile.
                        if (string.Compare(extension, ".ico", true) == 0)
                        {
                            using (Icon icon = Icon.ExtractAssociatedIcon(model.PreviewPath))
                            {
                                bmp = icon.ToBitmap();
                            }
                        }
                        else
                        {
                            bmp = Image.FromFile(model.PreviewPath);
                        }
                        if (bmp != null)
                        {
                            // Pictures are typed as VIDEO clips with a default length of 125
                            // frames at 25 fps, which is 5 seconds.
                            model._Type = MaterialType.VIDEO;
                            model.ThumImagePath = model.PreviewPath;
                            model.Category = MediaType.Pictures;
                            model.FpsLength = 125;
                            model.Fps = 25;
                            // Passing a null output file means no frame grab is requested, and a
                            // .gif is queried as a video type.
                            PropertiesInfo propertyInfo = GetProperties(model.PreviewPath, null);
                            if (propertyInfo != null && propertyInfo.Video != null)
                            {
                                model.Fps = propertyInfo.Video.FrameRate;
                                // The frame rate in the reply has already been forced to 25, so 5
                                // × 25 = 125, the same as the default.
                                model.FpsLength = (int)(5 * propertyInfo.Video.FrameRate);
                            }
                            if (propertyInfo?.Picture != null)
                            {
                                model.Width = propertyInfo.Picture.Width;
                                model.Height = propertyInfo.Picture.Height;
                            }

                            // Set the same way as for videos: the "NoEmpty" marker if the reply
                            // has an audio section, otherwise empty.
                            model.BarFile = propertyInfo?.Audio != null ? "NoEmpty" : string.Empty;
                        }
                        // The picture is opened only to check that it loads, so it is released here.
                        bmp?.Dispose();
                    }
                    catch (Exception) { continue; }
                }
                else if (AudioTypeList.Contains(extension.ToLower()))
                {
                    // An audio file with no property reply is skipped and not added.
                    PropertiesInfo info = GetProperties(model.PreviewPath, null);
                    if (info == null)
                    {
                        continue;
                    }

                    model.FpsLength = info.Audio.Length;
                    model.Duration = info.Audio.Time;
                    // This relative path points at the bundled music icon used as the thumbnail.
                    model.ThumImagePath = "Images\\defult\\music-icon.png";
                    model._Type = MaterialType.AUDIO;
                    model.Category = MediaType.Music;
                }

                // Only models that reached the end of their branch are added.
                materialList.Add(model);
            }
            // Cleared so the field does not keep a model after ReadFilesInfo returns.
            context = null;
        }

        /// <summary>
        /// Chooses the file type from the extension and returns null for an unknown extension, with
        /// no IPC sent. For a video with an output file it first requests a frame grab at position
        /// 0. It then sends a properties request to the MovieMaker port and parses the JSON reply.
        /// </summary>
        public PropertiesInfo GetProperties(string filePath, string outFile)
        {
            FileType fileType = FileType.NONE;
            CommandModel commandModel = null;

            string extension = Path.GetExtension(filePath);
            if (VideoTypeList.Contains(extension.ToLower()))
            {
                fileType = FileType.VIDEOS;
                #region 生成图片文件
                if (!string.IsNullOrEmpty(outFile))
                {
                    SnapPicContent contentModel = new SnapPicContent()
                    {
                        FileName = filePath,
                        OutFile = outFile,
                        Position = 0,
                        Profile = "hdv_720_25p"
                    };
                    // The frame-grab command is built with the last argument true, while the
                    // properties request below uses false.
                    commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandCutPic, contentModel, true);
                    m_ipcContainer.Send(EPort.MovieMaker, commandModel, 60000);
                }
                #endregion
            }
            else if (ImageTypeList.Contains(extension.ToLower()))
            {
                fileType = FileType.PICTURES;
                //gif按视频处理
                if (string.Compare(extension, ".gif", true) == 0)
                {
                    fileType = FileType.VIDEOS;
                }
            }
            else if (AudioTypeList.Contains(extension.ToLower()))
            {
                fileType = FileType.MUSIC;
            }

            if (fileType == FileType.NONE)
            {
                return null;
            }

            #region 获取媒体文件属性信息
            Property jsonModel = new Property()
            {
                FileName = filePath,
                FileType = fileType.ToString()
            };
            // The request carries the file name and the enum's name as the file type, for example
            // "VIDEOS".
            commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandProperties, jsonModel, false);
            string ret = m_ipcContainer.Send(EPort.MovieMaker, commandModel, 60000);


            // An empty reply, including one after a timeout, gives null.
            if (string.IsNullOrEmpty(ret)) { return null; }

            PropertiesInfo info = ret.FromJSON<PropertiesInfo>();
            if (info.Video != null)
            {
                // The reported video frame rate is overwritten with 25. Every caller sees 25, and
                // only the private GetVideoProperties keeps the original value.
                info.Video.FrameRate = 25;
            }
            #endregion

            return info;
        }

        /// <summary>
        /// 自定义端口获取媒体文件属性信息
        /// </summary>
        /// <param name="in_ePort"></param>
        /// <param name="filePath"></param>
        /// <param name="outFile"></param>
        /// <returns></returns>
        public PropertiesInfo GetProperties(EPort in_ePort, string filePath, string outFile)
        {
            // Works like the two-argument GetProperties, but both the frame grab and the
            // properties request go to the port passed in.
            CommandModel commandModel;
            FileType fileType = FileType.NONE;

            string extension = Path.GetExtension(filePath);
            if (VideoTypeList.Contains(extension.ToLower()))
            {
                fileType = FileType.VIDEOS;
                #region 生成图片文件
                if (!string.IsNullOrEmpty(outFile))
                {
                    SnapPicContent contentModel = new SnapPicContent()
                    {
                        FileName = filePath,
                        OutFile = outFile,
                        Position = 0,
                        Profile = "hdv_720_25p"
                    };
                    commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandCutPic, contentModel, true);
                    // The frame-grab reply is converted with ToBoolean but the result is not kept,
                    // so a failed grab does not stop the properties request.
                    m_ipcContainer.Send(in_ePort, commandModel, 60000).ToBoolean();
                }
                #endregion
            }
            else if (ImageTypeList.Contains(extension.ToLower()))
            {
                fileType = FileType.PICTURES;
                //gif按视频处理
                if (string.Compare(extension, ".gif", true) == 0)
                {
                    fileType = FileType.VIDEOS;
                }
            }
            else if (AudioTypeList.Contains(extension.ToLower()))
            {
                fileType = FileType.MUSIC;
            }

            if (fileType == FileType.NONE)
            {
                return null;
            }

            #region 获取媒体文件属性信息
            Property jsonModel = new Property()
            {
                FileName = filePath,
                FileType = fileType.ToString()
            };
            commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandProperties, jsonModel, false);
            string ret = m_ipcContainer.Send(in_ePort, commandModel, 60000);


            if (string.IsNullOrEmpty(ret)) { return null; }

            PropertiesInfo info = ret.FromJSON<PropertiesInfo>();
            if (info.Video != null)
            {
                info.Video.FrameRate = 25;
            }
            #endregion

            return info;
        }

        /// <summary>
        /// Queries the Probe port as a video before taking any frame. It keeps the reported frame
        /// rate in frameRate before forcing it to 25. frameRate stays 0 when there is no reply or
        /// no video section.
        /// </summary>
        private PropertiesInfo GetVideoProperties(string filePath, string outFile, out double frameRate)
        {
            string extension = "";
            FileType fileType = FileType.VIDEOS;
            frameRate = 0;

            CommandModel commandModel = null;

            #region 获取媒体文件属性信息
            Property jsonModel = new Property()
            {
                FileName = filePath,
                FileType = fileType.ToString()
            };
            commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandProperties, jsonModel, false);
            m_logger.Log(LogType.DEBUG, "get video property " + extension);
            string ret = m_ipcContainer.Send(EPort.Probe, commandModel, 60000);
            if (string.IsNullOrEmpty(ret)) { return null; }

            // The frame grab happens only after the properties arrive, because its position is
            // derived from the reported length.
            PropertiesInfo info = ret.FromJSON<PropertiesInfo>();
            if (info.Video != null)
            {
                frameRate = info.Video.FrameRate;
                info.Video.FrameRate = 25;

                #region 生成图片文件
                // Skips the grab when the codec name is in the list read from the "format"
                // setting. In that case no thumbnail file appears, and GetModelByFileImport then
                // returns null.
                if (!string.IsNullOrEmpty(outFile) && !noSupportFormat.Contains(info.Video.CodecName))
                {
                    // Grabs the middle frame using integer division, so a length of 251 gives
                    // position 125.
                    SnapPicContent contentModel = new SnapPicContent()
                    {
                        FileName = filePath,
                        OutFile = outFile,
                        Position = info.Video.Length / 2,
                        Profile = "hdv_720_25p"
                    };
                    commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandCutPic, contentModel, true);
                    m_ipcContainer.Send(EPort.Probe, commandModel, 60000);
                }
                #endregion
            }
            #endregion

            return info;
        }

        /// <summary>
        /// Same steps as the private overload but without returning the original frame rate. The
        /// frame is always taken at the reported length divided by 2.
        /// </summary>
        public PropertiesInfo GetVideoProperties(string filePath, string outFile,int position = 0)
        {
            string extension = "";
            FileType fileType = FileType.VIDEOS;
            CommandModel commandModel = null;

            #region 获取媒体文件属性信息
            Property jsonModel = new Property()
            {
                FileName = filePath,
                FileType = fileType.ToString()
            };
            commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandProperties, jsonModel, false);
            m_logger.Log(LogType.DEBUG, "get video property " + extension);
            string ret = m_ipcContainer.Send(EPort.Probe, commandModel, 60000);
            if (string.IsNullOrEmpty(ret)) { return null; }

            PropertiesInfo info = ret.FromJSON<PropertiesInfo>();
            if (info.Video != null)
            {
                // Forced to 25 as in the other property queries, so the original value is lost
                // here.
                info.Video.FrameRate = 25;

                #region 生成图片文件
                if (!string.IsNullOrEmpty(outFile) && !noSupportFormat.Contains(info.Video.CodecName))
                {
                    SnapPicContent contentModel = new SnapPicContent()
                    {
                        FileName = filePath,
                        OutFile = outFile,
                        Position = info.Video.Length / 2,
                        Profile = "hdv_720_25p"
                    };
                    commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandCutPic, contentModel, true);
                    m_ipcContainer.Send(EPort.Probe, commandModel, 60000);
                }
                #endregion
            }
            #endregion

            return info;
        }


        /// <summary>
        /// Reads the width and height locally with System.Drawing first. Only when the bitmap
        /// cannot be created does it ask the MovieMaker port. A .gif is queried as a video.
        /// </summary>
        public PropertiesInfo GetImageProperties(string filePath)
        {
            CommandModel commandModel;
            string extension = "";

            FileType fileType = FileType.PICTURES;
            if (string.Compare(Path.GetExtension(filePath), ".gif", true) == 0)
            {
                fileType = FileType.VIDEOS;
            }

            #region 获取媒体文件属性信息
            PropertiesInfo info = null;
            // Stays true when the bitmap loads and is set to false in the catch. The IPC branch
            // below therefore runs only after a load failure.
            bool isExceptionOccur = true;
            try
            {
                using (Bitmap bp = new Bitmap(filePath))
                {
                    // On a successful local load the result has only a Picture section, and its
                    // Video section stays null.
                    info = new PropertiesInfo();
                    info.Picture = new PictureProperty();
                    info.Picture.Width = bp.Width;
                    info.Picture.Height = bp.Height;
                }
            }
            catch (Exception ie)
            {
                m_logger.Log(LogType.ERROR, "create " + filePath + " bitmap fail", ie);
                isExceptionOccur = false;
            }

            if (!isExceptionOccur)
            {
                Property jsonModel = new Property()
                {
                    FileName = filePath,
                    FileType = fileType.ToString()
                };
                commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandProperties, jsonModel, false);

                m_logger.Log(LogType.DEBUG, "get picture property " + extension);
                string ret = m_ipcContainer.Send(EPort.MovieMaker, commandModel, 60000);

                // With neither a local load nor a reply, the method gives null.
                if (string.IsNullOrEmpty(ret)) { return null; }

                info = ret.FromJSON<PropertiesInfo>();
                if (info?.Video != null)
                {
                    info.Video.FrameRate = 25;
                }
                if (info?.Picture != null)
                {
                    // A reply that reports a zero width or height is treated as unusable and gives
                    // null.
                    if (info.Picture.Width == 0 || info.Picture.Height == 0)
                    {
                        return null;
                    }
                }
            }


            #endregion

            return info;
        }

        /// <summary>
        /// Sends a MUSIC properties request to the MovieMaker port and returns the parsed reply
        /// unchanged, or null when the reply is empty.
        /// </summary>
        public PropertiesInfo GetAudioProperties(string filePath)
        {
            CommandModel commandModel;
            string extension = "";
            FileType fileType = FileType.MUSIC;

            #region 获取媒体文件属性信息
            Property jsonModel = new Property()
            {
                FileName = filePath,
                FileType = fileType.ToString()
            };
            commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandProperties, jsonModel, false);

            m_logger.Log(LogType.DEBUG, "get music property " + extension);
            string ret = m_ipcContainer.Send(EPort.MovieMaker, commandModel, 60000);

            if (string.IsNullOrEmpty(ret)) { return null; }

            #endregion

            return ret.FromJSON<PropertiesInfo>();
        }

        /// <summary>
        /// Passing 0 for both sizes means no size is sent with the frame grab.
        /// </summary>
        public void GetCurrentPicture(string filePath, string outFile, int currentPos)
        {
            GetCurrentPicture(filePath, outFile, currentPos, 0, 0);
        }

        public void GetCurrentPicture(string filePath, string outFile, int currentPos, int width, int height)
        {
            CommandModel commandModel = null;

            #region 生成图片文件
            SnapPicContent snapPicModel = new SnapPicContent()
            {
                FileName = filePath,
                OutFile = outFile,
                Position = currentPos,
                Profile = "hdv_720_25p"
            };

            // A size is sent only when both values are non-zero, and it is sent as decimal
            // strings. If either value is zero the size is omitted.
            if (width != 0 && height != 0)
            {
                snapPicModel.Width = string.Format("{0}", width);
                snapPicModel.Height = string.Format("{0}", height);
            }

            // The reply is ignored, so callers have to check for the output file themselves.
            commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandCutPic, snapPicModel, true);
            m_ipcContainer.Send(EPort.MovieMaker, commandModel, 60000);
            #endregion
        }

        /// <summary>
        /// Same as the first overload, but sent to the given port and never with a size.
        /// </summary>
        public void GetCurrentPicture(EPort in_ePort, string filePath, string outFile, int currentPos)
        {
            #region 生成图片文件
            SnapPicContent snapPicModel = new SnapPicContent()
            {
                FileName = filePath,
                OutFile = outFile,
                Position = currentPos,
                Profile = "hdv_720_25p"
            };

            CommandModel commandModel = m_ipcContainer.BuildCommand(MovieCommand.CommandCutPic, snapPicModel, true);
            m_ipcContainer.Send(in_ePort, commandModel, 60000);
            #endregion
        }

        /// <summary>
        /// 此方法为materialModel类提供相应的赋值
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public MaterialModel GetModelByFileImport(string filePath, IThumb ThumbService, int position = 0)
        {
            // The original path is kept in SourceFileAddress. PreviewPath may be replaced below by
            // a converted file or a thumbnail.
            MaterialModel temp = new MaterialModel()
            {
                SourceFileAddress = filePath,
                DisplayName = Path.GetFileNameWithoutExtension(filePath),
                PreviewPath = filePath,
                ThumImagePath = ""
            };
            string extension = Path.GetExtension(temp.PreviewPath);

            // A .gif or .aac file is first converted into the cache. The extension variable is
            // then changed so that the type checks below handle the converted file.
            switch (extension.ToLower())
            {
                case ".gif":
                    {
                        string tempConvertCachePath = PathUtils.VideoConvertCachePath;
                        if (!Directory.Exists(tempConvertCachePath))
                        {
                            Directory.CreateDirectory(tempConvertCachePath);
                        }

                        // A gif with more than one frame becomes a video. A gif with one frame, or
                        // none counted, becomes a jpg picture.
                        if (ImageSourceUtil.GetFramesOfGif(temp.PreviewPath) > 1)
                        {
                            string gifToMovPath = Path.Combine(tempConvertCachePath, string.Format("{0}.mov", Guid.NewGuid()));
                            // FFmpeg rewrites the gif as a .mov at 25 frames per second under a
                            // new GUID name. Its output goes to the empty Output handler.
                            FFmpegHelper.RunCommand($"-i \"{temp.PreviewPath}\" -r 25 \"{gifToMovPath}\"", Output);

                            temp.PreviewPath = gifToMovPath;
                            // The extension only has to be in VideoTypeList for the video branch
                            // below to take the converted .mov.
                            extension = ".webm";
                            temp.Category = "Videos";
                        }
                        else
                        {
                            string gifToJpgPath = Path.Combine(tempConvertCachePath, string.Format("{0}.jpg", Guid.NewGuid()));
                            // The single-frame gif is saved as a jpg and then handled by the
                            // picture branch.
                            ImageSourceUtil.ConvertGifToJpg(temp.PreviewPath, gifToJpgPath);
                            temp.PreviewPath = gifToJpgPath;

                            extension = ".jpg";
                            temp.Category = MediaType.Pictures;
                        }
                    }
                    break;
                case ".aac":
                    {
                        string tempConvertCachePath = PathUtils.MusicConvertCachePath;
                        if (!Directory.Exists(tempConvertCachePath))
                        {
                            Directory.CreateDirectory(tempConvertCachePath);
                        }

                        string aacToMp3Path = Path.Combine(tempConvertCachePath, string.Format("{0}.mp3", Guid.NewGuid()));
                        // Re-encodes the aac file to mp3 at an 8000 Hz sample rate with 2
                        // channels, then handles it as audio.
                        FFmpegHelper.RunCommand($"-i \"{temp.PreviewPath}\" -b 1500 -ar 8000 -ac 2 -ab 32 -f mp3 \"{aacToMp3Path}\"", Output);

                        temp.PreviewPath = aacToMp3Path;
                        extension = ".mp3";
                        temp.Category = MediaType.Music;
                    }
                    break;
            }

            // This LINQ Contains overload ignores case, so ".MP4" also matches.
            if (VideoTypeList.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                // Unlike ReadFilesInfo, this thumbnail gets a GUID name in the thumbnail cache and
                // is kept as the model's ThumImagePath.
                string thumImagePath = Path.Combine(PathUtils.ThumbCachePath, string.Format("{0}.png", Guid.NewGuid()));
                double x = 0;
                // x receives the frame rate the probe reported before it was forced to 25. A 29.97
                // fps source gives FrameRate 29.97 and Fps 25.
                PropertiesInfo info = GetVideoProperties(temp.PreviewPath, thumImagePath, out x);
                // A missing thumbnail also makes the whole import fail, including when the codec
                // is listed in the "format" setting.
                if (info == null || !File.Exists(thumImagePath))
                {
                    return null;
                }


                temp.Width = info.Video.Width;
                temp.Height = info.Video.Height;
                temp.FrameRate = x;
                temp.Fps = info.Video.FrameRate;
                temp.FpsLength = info.Video.Length;
                temp.Duration = info.Video.Time;
                long srcTotalDuration;
                // SrcTotalDuration is set only when the reported duration parses as a whole
                // number. Otherwise it keeps its default value.
                if (!string.IsNullOrEmpty(info.Video.Duration) && long.TryParse(info.Video.Duration, out srcTotalDuration))
                {
                    temp.SrcTotalDuration = srcTotalDuration;
                }
                temp._Type = MaterialType.VIDEO;
                temp.Category = MediaType.Videos;
                temp.ThumImagePath = thumImagePath;

                temp.Category = "Videos";
                temp.BarFile = info?.Audio != null ? "NoEmpty" : string.Empty;

            }
            else if (ImageTypeList.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                // The preview path becomes the thumbnail returned by GetPicturePreviewPath, and
                // the size is read from that file rather than from the original.
                string iPath, tImgPath;
                //如果是ico文件则转换为缩略图然后交由ffmpeg处理
                iPath = GetPicturePreviewPath(temp.PreviewPath, ThumbService, out tImgPath);
                temp.PreviewPath = iPath;
                temp._Type = MaterialType.VIDEO;
                temp.ThumImagePath = tImgPath;
                temp.Category = MediaType.Pictures;

                // As in ReadFilesInfo, pictures default to 125 frames at 25 fps.
                temp.FpsLength = 125;
                temp.Fps = 25;

                PropertiesInfo info = GetImageProperties(temp.PreviewPath);
                // Without readable properties the picture import fails as a whole.
                if (info == null)
                {
                    return null;
                }
                if (info.Picture != null)
                {
                    temp.Width = info.Picture.Width;
                    temp.Height = info.Picture.Height;
                }

                temp.Category = "Pictures";
            }
            else if (AudioTypeList.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                PropertiesInfo info = GetAudioProperties(temp.PreviewPath);
                if (info == null)
                {
                    return null;
                }

                temp.FpsLength = info.Audio.Length;
                long srcTotalDuration;
                if (!string.IsNullOrEmpty(info.Audio.Duration) && long.TryParse(info.Audio.Duration, out srcTotalDuration))
                {
                    temp.SrcTotalDuration = srcTotalDuration;
                }
                temp.Duration = info.Audio.Time;
                // BarFile is copied from the audio section of the reply.
                temp.BarFile = info.Audio.BarFile;

                // Unlike ReadFilesInfo, the music icon path here is made absolute under the
                // application path.
                temp.ThumImagePath = Path.Combine(PathUtils.AppPath, "images/defult/music-icon.png");
                temp._Type = MaterialType.AUDIO;
                temp.Category = MediaType.Music;

                temp.Category = "Music";
            }
            // Size and name come from the original file, and the size is in kilobytes rounded up,
            // so 1500 bytes gives ceil(1.46) = 2. FileFormat comes from the final preview path, so
            // a converted gif reports ".mov" or ".jpg" and an aac file reports ".mp3". An
            // extension in none of the sets still returns a model with only these fields and the
            // initial ones.
            FileInfo fileInfo = new FileInfo(filePath);
            temp.FileSize = Math.Ceiling(fileInfo.Length / 1024.0);
            temp.FileFormat = Path.GetExtension(temp.PreviewPath);
            temp.FileName = fileInfo.Name;
            return temp;
        }

        /// <summary>
        /// Tries the file's associated icon first and then a plain image load, ignoring any
        /// exception from either attempt. The result is null when both fail or when the loaded
        /// image is not a Bitmap.
        /// </summary>
        private Bitmap LoadIconFromFile(string icoFile)
        {
            Bitmap bmp = null;
            try
            {
                bmp = Icon.ExtractAssociatedIcon(icoFile).ToBitmap();
            }
            catch
            {
            }
            if (bmp == null)
            {
                try
                {
                    bmp = Image.FromFile(icoFile) as Bitmap;
                }
                catch
                {
                }
            }
            return bmp;
        }

        /// <summary>
        /// Makes a 160×90 PNG thumbnail under a GUID name in the thumbnail cache from an icon file.
        /// It logs an error and returns null if the icon cannot be loaded.
        /// </summary>
        private string IconToThumbnailImage(string icoFile)
        {
            Bitmap bitmap = LoadIconFromFile(icoFile);
            if (bitmap == null)
            {
                m_logger.Log(LogType.ERROR, "GetPicturePreviewPath Fail:" + icoFile);
                return null;
            }

            lock (lockObj)
            {
                // The thumbnail is made from a GDI bitmap handle created from the loaded Bitmap.
                // It always has a fixed size of 160×90 whatever the icon's proportions.
                using (var tempImage = Image.FromHbitmap(bitmap.GetHbitmap()).GetThumbnailImage(160, 90, null, new IntPtr()))
                {
                    string result = Path.Combine(PathUtils.ThumbCachePath, string.Format("{0}.png", Guid.NewGuid()));
                    tempImage.Save(result);
                    return result;
                }
            }
        }

        /// <summary>
        /// Both the return value and thumbImagePath get the same path. It is the generated
        /// thumbnail when one was produced, otherwise the original file path.
        /// </summary>
        public string GetPicturePreviewPath(string filePath, IThumb ThumbService, out string thumbImagePath)
        {
            string extension = Path.GetExtension(filePath);
            string retValue = filePath;
            if (extension.ToLower() == ".ico")
            {
                string icon = IconToThumbnailImage(filePath);
                if (!string.IsNullOrEmpty(icon))
                {
                    retValue = icon;
                }
            }
            else
            {
                // Non-icon pictures get their thumbnail from the injected service in BMP format.
                // An empty result leaves the original path in place.
                string temp = ThumbService.GetThumb(filePath, System.Drawing.Imaging.ImageFormat.Bmp);
                if (!string.IsNullOrEmpty(temp))
                {
                    retValue = temp;
                }
            }
            thumbImagePath = retValue;
            return retValue;
        }

        //此处为FFMpeg输出重定向接口，该类不使用输出，故为空
        private void Output(object sendProcess, DataReceivedEventArgs output)
        {
        }

        /// <summary>
        /// Disposes every model image before emptying the list, so images created by ReadFilesInfo
        /// are released. An empty or null list returns at once.
        /// </summary>
        public void Clear()
        {
            if (materialList == null || materialList.Count == 0) return;
            materialList.ForEach(a => {
                if (a.ItemImage != null)
                {
                    a.ItemImage.Dispose();
                }
            });
            materialList.Clear();
        }

        public string ToUTF8(string content)
        {
            // Encodes the text with Encoding.Default and decodes those bytes as UTF-8. Plain ASCII
            // text comes back unchanged, because both encodings give it the same bytes.
            return Encoding.UTF8.GetString(Encoding.Default.GetBytes(content));
        }
    }
}
