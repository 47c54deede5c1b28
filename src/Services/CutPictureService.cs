/*
 * Produces thumbnail images of a video file at given positions and caches them on disk as
 * "<position>.png" inside a per-video subfolder of a hidden base folder. GetPics first records the
 * positions already on disk into PicCacheInfo. It then asks another process over IPC to take
 * screenshots for the rest, waits up to 60 seconds, and scans the disk again. PicCacheInfo is one
 * map kept for the life of the instance, so entries from earlier calls stay unless it is cleared.
 * It is cleared when the screenshot request reports failure or any requested position is still
 * missing afterwards.
 */
namespace MovieMaker.Bll.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using MovieMaker.Communication;
    using MovieMaker.Communication.ITF;
    using MovieMaker.LogFactory;
    using MovieMaker.LogFactory.ITF;
    using MovieMaker.Models;
    using MovieMaker.Models.JsonModels;
    using MovieMaker.Common.Utls;

    public class CutPictureService
    {
        /// <summary>
        /// The m_logger.
        /// </summary>
        private readonly ILog m_logger;

        /// <summary>
        /// The m_e port.
        /// </summary>
        private readonly EPort m_ePort;

        /// <summary>
        /// The m_ipc container.
        /// </summary>
        private readonly IPCContainer m_ipcContainer;

        /// <summary>
        /// Shared by all instances; it is filled from the thumbnail cache path only when it is
        /// still empty, so a value set before the first construction is kept.
        /// </summary>
        public static string BasePath;

        public CutPictureService(IPCContainer in_ipcContainer, EPort in_ePort, ILog in_logger)
        {
            m_logger = in_logger;
            m_ePort = in_ePort;
            m_ipcContainer = in_ipcContainer;
            if (string.IsNullOrEmpty(BasePath))
            {
                BasePath = PathUtils.ThumbCachePath;
            }

            if (!Directory.Exists(BasePath))
            {
                Directory.CreateDirectory(BasePath);
                // Only a folder created here is marked hidden; an existing folder keeps its
                // attributes.
                var basePathInfo = new FileInfo(BasePath);
                if (basePathInfo != null)
                {
                    basePathInfo.Attributes = FileAttributes.Hidden;
                }
            }

            this.PicCacheInfo = new Dictionary<int, string>();
        }

        /// <summary>
        /// Maps a position to the full path of its png file.
        /// </summary>
        public Dictionary<int, string> PicCacheInfo { get; private set; }

        /// <param name="saveDirName">图片保存二级目录名称(视频MD5+时长)</param>
        public Dictionary<int, string> GetPics(string saveDirName, string sourceFile, List<int> positions, int width = 120, int height = 90)
        {
            if (!File.Exists(sourceFile))
            {
                return this.PicCacheInfo;
            }

            if (m_ipcContainer == null)
            {
                return this.PicCacheInfo;
            }

            if (m_ipcContainer.IsClosed(m_ePort))
            {
                return this.PicCacheInfo;
            }
            // The caller's name is joined under BasePath, so each video gets its own subfolder.
            saveDirName = Path.Combine(BasePath, saveDirName);
            if (!Directory.Exists(saveDirName))
            {
                Directory.CreateDirectory(saveDirName);
            }
            // For example, with positions [0, 5, 10] and only 0.png on disk, the map gains entry 0
            // and [5, 10] is returned for capture.
            var noScreenShotPos = GetPicFromDisk(saveDirName, positions);
            if (noScreenShotPos.Count > 0)
            {
                var thumbContent = new ThumbContent();
                thumbContent.FileName = sourceFile;
                thumbContent.OutDir = saveDirName;
                thumbContent.Position = noScreenShotPos;
                // The capture size comes from the width and height arguments (default 120x90); the
                // frame rate is fixed at 25.
                thumbContent.Profile = new JProfile() { FrameRate = 25.0, Height = height, Width = width };
                var stCmd = m_ipcContainer.BuildCommand(MovieCommand.SCREENSHOT, thumbContent, true);
                try
                {
                    // Waits up to 60,000 ms, i.e. 60 seconds, for the reply, which is then read as
                    // a boolean.
                    bool bRst = m_ipcContainer.Send(m_ePort, stCmd, 60 * 1000).ToBoolean();
                    if (!bRst)
                    {
                        this.PicCacheInfo.Clear();
                        return this.PicCacheInfo;
                    }
                    //检测是否所有的图片都截取到了
                    if (GetPicFromDisk(saveDirName, noScreenShotPos).Count > 0)
                    {
                        // The re-scan also adds the newly written files to the map; if even one
                        // position is still missing, the whole map is emptied, so a partial result
                        // is not returned.
                        this.PicCacheInfo.Clear();
                    }

                    return this.PicCacheInfo;
                }
                catch (Exception e1)
                {
                    // On an exception the map keeps the entries found on disk and is returned as
                    // it is.
                    m_logger.Log(LogType.Warn, e1.Message, e1);
                    m_logger.Log(LogType.Warn, string.Format("Batch screenshot exception：json:{0}，exception Info：{1}", stCmd.ToJson(), e1.Message), null);
                }
            }
            return this.PicCacheInfo;
        }

        /// <summary>
        /// Returns the positions with no png file yet and, as a side effect, records each file
        /// found in PicCacheInfo.
        /// </summary>
        private List<int> GetPicFromDisk(string savePath, List<int> position)
        {
            List<int> rsList = new List<int>(position.Count);

            position.ForEach((a) =>
            {
                string picPath = Path.Combine(savePath, a + ".png");
                if (File.Exists(picPath))
                {
                    this.PicCacheInfo[a] = picPath;
                    return;
                }
                rsList.Add(a);
            });
            return rsList;
        }
    }
}
