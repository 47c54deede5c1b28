/*
 * Builds a video template folder from a project's most recent operation log. GenerateTemplate
 * gates on the IsTpl setting and recreates CachePath\TmpTpl\<name>. It then has
 * ConvertToTplXmlEntity copy the background music, the first clip's thumbnail and each text
 * effect's HTML files into that folder and describe every clip as a ClipNode in one stage. Finally
 * GenerateTemplate copies the two project files, serializes the entity to <name>.xml and records
 * the folder in SavePath. OpenTplPath opens that folder, so it shows the template only after a
 * generation has reached that step.
 */
using MovieMaker.Common.Base;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.Templates;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// Not the view model but the business logic processing about video template
    /// </summary>
    public class VideoTemplateService : IVideoTemplateService
    {
        /// <summary>
        /// Used to log every caught failure; nothing in this class rethrows.
        /// </summary>
        private ILog m_logger;

        /// <summary>
        /// 视频模板保存目录
        /// </summary>
        public string SavePath { get; private set;  }

        /// <summary>
        /// Ctor, internal used for IOC by ServiceLocate
        /// </summary>
        public VideoTemplateService(ILog in_logger)
        {
            this.m_logger = in_logger;
        }

        /// <summary>
        /// Not strictly required with Administrator Rights
        /// </summary>
        public void OpenTplPath()
        {
            // Opens SavePath in Explorer; the quotes keep paths with spaces as one argument.
            ProcessStartInfo mProcessStartInfo = new ProcessStartInfo();
            mProcessStartInfo.UseShellExecute = true;
            mProcessStartInfo.WorkingDirectory = Environment.CurrentDirectory;
            mProcessStartInfo.FileName = "explorer.exe";
            mProcessStartInfo.Arguments = "\"" + SavePath + "\"";
            // "runas" asks for elevation; if the prompt is declined Process.Start throws and the
            // exception is only logged.
            mProcessStartInfo.Verb = "runas";
            Process myProcess = null;
            try
            {
                myProcess = Process.Start(mProcessStartInfo);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.WARN, ex.Message, ex);
            }
            finally
            {
                if (myProcess != null)
                {
                    // Close releases the process handle only; the Explorer window stays open.
                    myProcess.Close();
                }
            }
        }

        /// <summary>
        /// Generate a 剪辑模板 template and store on local disk
        /// </summary>
        /// <param name="tpName">The template name</param>
        /// <param name="pModel">Project management data</param>
        /// <returns>true-- successful; false -- occurs crashing</returns>
        public bool GenerateTemplate(string tpName, ProjectManagementModel pModel)
        {
            try
            {
                // Template generation is enabled only when IsTpl is exactly "1"; a missing key or
                // any other value returns false.
                string isTpl = ConfigurationManager.AppSettings.Get("IsTpl");
                bool isOpen = !string.IsNullOrEmpty(isTpl) && isTpl == "1";
                if (!isOpen) return false;

                if (string.IsNullOrEmpty(tpName)) return false;
                if (pModel == null) return false;

                // 获取操作日志
                OperationLog lastLog = pModel._OperationLogs.LastOrDefault();
                // The template is taken from the last operation log only, which must contain at
                // least one video clip.
                if (lastLog == null || lastLog._videos == null || lastLog._videos.Count == 0) return false;

                string saveDir = Path.Combine(PathUtils.CachePath, "TmpTpl");
                if (!Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }
                // The folder is named by the template, e.g. "Travel" gives
                // CachePath\TmpTpl\Travel; an existing one is deleted recursively, so each run
                // starts empty.
                saveDir = Path.Combine(saveDir, tpName);
                if (Directory.Exists(saveDir))
                {
                    Directory.Delete(saveDir, true);
                }
                Directory.CreateDirectory(saveDir);
                // Returns null when the background music or first-clip thumbnail file is missing;
                // files already copied stay in the folder.
                TemplateXmlEntity tpEntity = ConvertToTplXmlEntity(pModel, saveDir, tpName);
                if (tpEntity == null) return false;

                tpEntity.Name = tpName;
                // The entity stores only file names, relative to the template folder, so the
                // folder can be moved as a whole.
                tpEntity.BinFile = tpName + ".xml";
                tpEntity.CppFile = Path.GetFileName(pModel.CppProjectSavePath);
                tpEntity.CsharpFile = Path.GetFileName(pModel.CsharpProjectSavePath);
                string cppPath = Path.Combine(saveDir, tpEntity.CppFile);
                string csharpPath = Path.Combine(saveDir, tpEntity.CsharpFile);
                // Overwrites freely since the folder is fresh; a missing project file throws and
                // the catch returns false.
                File.Copy(pModel.CppProjectSavePath, cppPath, true);
                File.Copy(pModel.CsharpProjectSavePath, csharpPath, true);

                // 序列化tpEntity，存储binFile文件
                ISerializer visionBinSerialize = SerializerFactory.GetSerilizer(SerializerProviderType.vision, m_logger);
                if (visionBinSerialize == null) return false;
                string binFile = Path.Combine(saveDir, tpEntity.BinFile);
                // SavePath is set before serialization, so it points at the folder even if
                // Serialize then reports failure.
                this.SavePath = saveDir;
                return visionBinSerialize.Serialize(tpEntity, binFile);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.WARN, ex.Message, ex);
                return false;
            }
        }

        private TemplateXmlEntity ConvertToTplXmlEntity(ProjectManagementModel pModel, string saveDir, string tpName)
        {
            TemplateXmlEntity tplEntity = new TemplateXmlEntity();

            // handle background music
            List<AudioClipContent> audios = pModel._OperationLogs.LastOrDefault()._Audios;
            // Only the first audio clip becomes the background music; other audio clips are
            // ignored.
            if (audios != null && audios.Count > 0)
            {
                AudioClipContent musicContent = audios.FirstOrDefault();
                if (musicContent != null)
                {
                    string bgSource = musicContent.ClipData.RawModel.PreviewPath;
                    if (!File.Exists(bgSource))
                    {
                        m_logger.Log(LogType.ERROR, "Background music file does not exist");
                        return null;
                    }

                    string bgMusic = Path.GetFileName(bgSource);
                    string bgDest = Path.Combine(saveDir, bgMusic);
                    File.Copy(bgSource, bgDest, true);
                    tplEntity.BgMusic = bgMusic;
                }
            }

            TrackVideos videoClips = pModel._OperationLogs.LastOrDefault()._videos;
            if (videoClips == null || videoClips.Count == 0) return null;

            // Generate the 第一个剪辑的图片
            string firstClipThumb = videoClips.FirstOrDefault().RawModel.ThumImagePath;
            // The first clip's thumbnail is copied as the template name plus its extension, e.g.
            // "a.png" becomes "Travel.png", and serves as both the Image and the default NullFile.
            if (!File.Exists(firstClipThumb))
            {
                m_logger.Log(LogType.ERROR, "Failed to get thumbnail of the first clip, file does not exist");
                return null;
            }

            string ext = Path.GetExtension(firstClipThumb);
            string tgtPath = Path.Combine(saveDir, tpName + ext);
            File.Copy(firstClipThumb, tgtPath, true);
            string tgtFileName = Path.GetFileName(tgtPath);
            tplEntity.Image = tgtFileName;
            tplEntity.NullFile = tgtFileName;
            List<ClipNode> clipNodes = new List<ClipNode>();

            videoClips.ForEach(a => {
                // In and Out are frame numbers at 25 fps, truncated to whole seconds; In "0" and
                // Out "130" give 5 s, shown as "00:05", and 3725 frames give 149 s, shown as
                // "02:29".
                int seconds = (int.Parse(a.Out) - int.Parse(a.In)) / 25; // 25fps
                TimeSpan duration = new TimeSpan(0, 0, seconds);
                string time = $"{duration.Minutes:D2}:{duration.Seconds:D2}";
                ClipNode clip = new ClipNode()
                {
                    Index = a.Index,
                    ID = a.ID,
                    Time = time
                };

                // Clips without effects keep only Index, ID and Time.
                if (a.EffectIds.Count != 0)
                {
                    clip.EffectIDs = string.Join(",", a.EffectIds.Select(n => n.ID));
                    // Only text effects bring files into the template; other effects contribute
                    // just their IDs.
                    List<AddFilterContent> texts = a.EffectIds.Where(n => n.RawModel._Type == MaterialType.Text).ToList();

                    if (texts != null && texts.Count != 0)
                    {
                        texts.ForEach(t => {
                            // 1. 替换图片
                            if (t.RawModel.TextType != "")
                            {
                                // A non-empty TextType marks the clip as not replaceable and swaps
                                // in the clip's own preview file as its NullFile.
                                clip.CanReplace = false;
                                // 图片文件名
                                string nullFile = Path.GetFileName(a.RawModel.PreviewPath);
                                string imgPath = Path.Combine(saveDir, nullFile);
                                File.Copy(a.RawModel.PreviewPath, imgPath, true);
                                clip.NullFile = nullFile;
                            }
                            // 2. 复制resource.html && resource_customize.html
                            string htmlFile = t.Property["resource"].ToString();
                            string htmlFileName = Path.GetFileName(htmlFile);
                            string destPath = Path.Combine(saveDir, htmlFileName);
                            File.Copy(htmlFile, destPath, true);

                            // 依赖后缀 _customize
                            string htmlFilePathWithoutExtension = Path.GetFileNameWithoutExtension(htmlFile);
                            // Expects a sibling file named with "_customize" before the extension,
                            // e.g. "resource.html" pairs with "resource_customize.html".
                            string customizeHtmlFile = Path.Combine(Path.GetDirectoryName(htmlFile), htmlFilePathWithoutExtension + "_customize" + Path.GetExtension(htmlFile));
                            string customizeHtmlFilePathName = Path.GetFileName(customizeHtmlFile);
                            string customizeHtmlPath = Path.Combine(saveDir, customizeHtmlFilePathName);
                            // Throws if the _customize sibling is missing, which fails the whole
                            // template just like a missing main HTML file.
                            File.Copy(customizeHtmlFile, customizeHtmlPath, true);

                            // With several text effects on one clip, the last one's file name is
                            // the one kept.
                            clip.Html = htmlFileName;
                        });
                    }
                }
                clipNodes.Add(clip);
            });

            // All clips go into a single stage; the stage name is fixed.
            StageModel stage = new StageModel()
            {
                Clips = clipNodes,
                Name = "阶段1"
            };
            tplEntity.Stages.Add(stage);
            return tplEntity;
        }
    }
}
