/*
 * Turns the current project into a photo-album video template inside a fresh folder under the
 * cache directory. GenerateTemplate gates on the IsTpl app setting and on the last operation log
 * holding example videos, then saves the project as 3dphotoalbum.mmm. ConvertToTplXmlEntity then
 * copies the background music, the first clip's thumbnail and any HTML effect files into that
 * folder and builds the clip list, which is serialized to <template name>.xml. SavePath is set
 * only when a run reaches that final serialization, and OpenTplPath opens it in Explorer, so it
 * depends on a prior generation having set it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MovieMaker.Common.Base;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.Templates;

namespace MovieMaker.Bll.Services
{
    public class PhotoalbumVideoTplService : IVideoTemplateService
    {
        public string SavePath { get; private set; }

        private ILog m_logger;
        private IUserOperateData m_userOperateData;

        public PhotoalbumVideoTplService(ILog in_logger, IUserOperateData in_userOperateData)
        {
            m_logger = in_logger;
            m_userOperateData = in_userOperateData;
        }

        /// <summary>
        /// 生成模板
        /// 调用者可以通过SavePath属性得到对应生成VT的保存地址，其中SavePath最后一级文件夹名即为模板名
        /// </summary>
        public bool GenerateTemplate(string tpName, IProjectManager projectManager, EPort in_ePort)
        {
            if (projectManager == null || projectManager.CurrentProject == null)
            {
                return false;
            }

            // The project type is changed before any other check, so it stays changed even when
            // generation returns false.
            projectManager.CurrentProject.Type = "Movie Template";

            bool isOk = false;
            try
            {
                // 判断是否可以生成
                string str = ConfigurationManager.AppSettings.Get("IsTpl");
                // Any value other than exactly "1", including a missing setting, disables template
                // generation.
                if (string.IsNullOrEmpty(str) || str != "1")
                {
                    // 不可以
                    return false;
                }

                // 模板名称不能为空
                if (string.IsNullOrEmpty(tpName))
                {
                    return false;
                }

                // 没有工程
                if (projectManager.CurrentProject == null)
                {
                    return false;
                }

                // 获取最后一页操作信息
                OperationLog lastOpLog = projectManager.CurrentProject._OperationLogs.LastOrDefault();
                // Only the last operation log is used, and it must contain at least one video
                // clip.
                if (lastOpLog == null || lastOpLog._videos == null || lastOpLog._videos.Count == 0)
                {
                    // 没有操作信息或者范例视频为空
                    return false;
                }

                // 获取临时存储目录
                string tmpTplDir = Path.Combine(PathUtils.CachePath, "TmpTpl");
                if (!Directory.Exists(tmpTplDir)) //判断文件夹是否存在
                {
                    Directory.CreateDirectory(tmpTplDir);
                }
                // 存储目录
                string saveDir = Path.Combine(tmpTplDir, tpName);
                // An earlier template with the same name is deleted with all its contents, so each
                // run starts from an empty folder.
                if (Directory.Exists(saveDir))
                {
                    Directory.Delete(saveDir, true);
                }

                // 创建模板目录
                Directory.CreateDirectory(saveDir);

                string mmmFile = Path.Combine(saveDir, string.Format("{0}.mmm", "3dphotoalbum"));
                if (File.Exists(mmmFile))
                {
                    File.Delete(mmmFile);
                }
                // An empty .mmm file is created and closed before SaveProject writes the project
                // into it.
                File.Create(mmmFile).Close();
                // 保存工程
                projectManager.SaveProject(mmmFile, in_ePort);
                m_userOperateData.GeneralOperate("SaveProject", "SaveProject:" + mmmFile, false);


                // 转换成模板文件（写入XML文件）
                TemplateXmlEntity tplEntity = ConvertToTplXmlEntity(projectManager.CurrentProject, saveDir, tpName);
                // A null result means the background music, the first thumbnail or a multi-clip
                // was missing.
                if (tplEntity == null)
                {
                    return false;
                }

                // The XML file is named after the template, and the C++ and C# project files are
                // referenced by file name only, relative to the template folder.
                tplEntity.Name = tpName;
                tplEntity.BinFile = tpName + ".xml";
                tplEntity.CppFile = Path.GetFileName(projectManager.CurrentProject.CppProjectSavePath);
                tplEntity.CsharpFile = Path.GetFileName(projectManager.CurrentProject.CsharpProjectSavePath);

                var serilizer = SerializerFactory.GetSerilizer(SerializerProviderType.SerializerXml, m_logger);
                if (serilizer == null)
                {
                    return false;
                }

                string templsteSavePath = Path.Combine(saveDir, tplEntity.BinFile);
                // SavePath is set before serializing, so it points at the folder even if
                // serialization then fails.
                SavePath = saveDir;

                isOk = serilizer.Serialize(tplEntity, templsteSavePath);
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as false; files already written to the
                // template folder remain.
                m_logger.Log(LogType.Error, ex.Message, ex);
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Copies referenced media into saveDir and records only bare file names in the entity, so
        /// the template folder is self-contained. Returns null when the first clip is not an
        /// AddMultClipContent or a required file is missing.
        /// </summary>
        private TemplateXmlEntity ConvertToTplXmlEntity(ProjectManagementModel pModel, string saveDir, string tpName)
        {
            // 初始化TemplateXmlEntity对象
            TemplateXmlEntity templateXmlEntity = new TemplateXmlEntity();

            List<AudioClipContent> audios = pModel._OperationLogs.LastOrDefault()?._Audios;
            // 获取背景音乐
            if (audios != null && audios.Count != 0)
            {
                // Only the first audio clip of the last log becomes the background music.
                AudioClipContent audio = audios.FirstOrDefault();
                if (audio != null)
                {
                    // 背景音乐需要复制到保存目录
                    string filePath = audio.ClipData.RawModel.PreviewPath;

                    if (!File.Exists(filePath))
                    {
                        m_logger.Log(LogType.Warn, "Background music file does not exist");
                        return null;
                    }

                    string bgFile = Path.GetFileName(filePath);
                    var dest = Path.Combine(saveDir, bgFile);

                    File.Copy(filePath, dest, true);

                    templateXmlEntity.BgMusic = bgFile;
                }
            }

            // 获取范例视频数据
            var clips = pModel._OperationLogs.LastOrDefault()?._videos;
            if (clips == null || clips.Count == 0)
            {
                return null;
            }

            // Only the first video clip is read, and it must be an AddMultClipContent, whose
            // sub-clips become the template's clips.
            AddMultClipContent multClip = clips.FirstOrDefault() as AddMultClipContent;
            if (multClip == null)
            {
                return null;
            }

            // 获取第一个clip的缩略图（其实就是第一张图），复制到保存目录并以模板名重命名
            string firstImgFile = multClip.SubClips.FirstOrDefault().RawModel.ThumImagePath;
            if (!File.Exists(firstImgFile))
            {
                m_logger.Log(LogType.Warn, "Failed to get thumbnail of the first clip, file does not exist");
                return null;
            }

            string exName = Path.GetExtension(firstImgFile);
            var destFile = Path.Combine(saveDir, tpName + exName);

            // The thumbnail is renamed after the template: with tpName "Trip", C:\t\img01.jpg is
            // copied as Trip.jpg and used as both Image and NullFile.
            File.Copy(firstImgFile, destFile, true);

            string imgFile = Path.GetFileName(destFile);
            templateXmlEntity.Image = imgFile;

            // 将第一个clip的缩略图作为NullFile，元素为空时使用
            templateXmlEntity.NullFile = imgFile;

            List<ClipNode> clipNodes = new List<ClipNode>();

            multClip.SubClips.ForEach(a =>
            {
                // 计算持续时间，格式化为“MM:ss”
                int duration = (int.Parse(a.Out) - int.Parse(a.In)) / 25;
                TimeSpan timeSpan = new TimeSpan(0, 0, duration);
                int minu = timeSpan.Minutes;
                int sec = timeSpan.Seconds;
                string time = string.Format("{0:00}:{1:00}", minu, sec);

                ClipNode clip = new ClipNode
                {
                    Index = a.Index,
                    ID = a.ID,
                    Time = time,
                };

                // Effect IDs are stored comma-joined, for example "12,40".
                if (a.EffectIds.Count != 0)
                {
                    // 获取使用的滤镜
                    clip.EffectIDs = string.Join(",", a.EffectIds.Select(n => n.ID));

                    // 判断是否为html，是则复制html文件以及对应的json文件
                    var htmlEntities = a.EffectIds.Where(n => n.RawModel._Type == MaterialType.HTML).ToList();
                    if (htmlEntities != null && htmlEntities.Count != 0)
                    {
                        htmlEntities.ForEach(t =>
                        {
                            // A clip with a text-type HTML effect is marked not replaceable, and
                            // its own preview file is copied to become the clip's NullFile.
                            if (t.RawModel.TextType != "")
                            {
                                clip.CanReplace = false;

                                // 将缩略图保存至保存目录中，并改为相对路径
                                string tplFileName = Path.GetFileName(a.RawModel.PreviewPath);
                                string tplSavePath = Path.Combine(saveDir, tplFileName);

                                File.Copy(a.RawModel.PreviewPath, tplSavePath, true);
                                clip.NullFile = tplFileName;
                            }

                            // 将html文件保存至保存目录中，并改为相对路径
                            string outHtmlPath = t.Property["resource"].ToString();
                            string htmlName = Path.GetFileName(outHtmlPath);
                            string htmlPath = Path.Combine(saveDir, htmlName);
                            File.Copy(outHtmlPath, htmlPath, true);

                            // 获取对应的json文件路径并复制
                            string customizeFilePath = Path.GetFileNameWithoutExtension(outHtmlPath);
                            // The companion file keeps the HTML extension: C:\fx\card.html pairs
                            // with C:\fx\card_customize.html.
                            string jsonCustomizeFile = Path.Combine(Path.GetDirectoryName(outHtmlPath), customizeFilePath + "_customize" + Path.GetExtension(outHtmlPath));
                            string jsonCustomizeFileName = Path.Combine(saveDir, Path.GetFileName(jsonCustomizeFile));
                            File.Copy(jsonCustomizeFile, jsonCustomizeFileName, true);

                            // With several HTML effects on one clip, the last one processed sets
                            // clip.Html.
                            clip.Html = htmlName;
                        });
                    }
                }

                clipNodes.Add(clip);
            });

            // All clips go into a single stage.
            StageModel stage = new StageModel
            {
                Clips = clipNodes,
                Name = "Scenario 1"
            };

            templateXmlEntity.Stages.Add(stage);

            return templateXmlEntity;
        }

        public void OpenTplPath()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // UseShellExecute with the "runas" verb asks the shell to start Explorer elevated,
            // opening the quoted template folder.
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            startInfo.FileName = "explorer.exe";
            startInfo.Arguments = "\"" + this.SavePath + "\"";
            startInfo.Verb = "runas";
            System.Diagnostics.Process process = null;
            try
            {
                process = System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.Message, ex);
            }
            finally
            {
                // Close releases the process handle without ending Explorer.
                if (process != null)
                {
                    process.Close();
                }
            }
        }
    }
}
