using MovieMaker.Bll.Interfaces;
using MovieMaker.Common.Utls;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.Model.ResourceUpdateModels;
using MovieMaker.Models.Model.Templates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// Reads template definitions from TP.tpl once and caches them. Templates whose files aren't
    /// present are held in notLoadedTemplates until GetTpls matches them to a category.
    /// </summary>
    public class TemplateRepository : ITemplateRepository
    {
        private ILog m_logger = null;

        //已加载的模板缓存
        private readonly List<TemplateModel> m_tplCaches = new List<TemplateModel>();
        //未加载的模板
        private readonly List<TemplateModel> notLoadedTemplates = new List<TemplateModel>();

        public TemplateRepository(ILog in_logger)
        {
            m_logger = in_logger;
        }

        public List<TemplateModel> GetAllTpls(bool useNewConfig = false, List<ClientCategoryFile> templateCates = null)
        {
            // After the first non-empty load, the same list instance is returned and the arguments
            // are ignored. A missing or empty file leaves the cache empty, so the next call tries
            // again.
            if(m_tplCaches.Count > 0)
            {
                return m_tplCaches;
            }

            string tplXmlPath = useNewConfig ? Path.Combine(PathUtils.LocalConfigsPath, "TP.tpl") : Path.Combine(PathUtils.AppPath, "Configs", "TP.tpl");
            if(!File.Exists(tplXmlPath))
            {
                return m_tplCaches;
            }

            try
            {
                XElement specialNode = XElement.Load(tplXmlPath);
                IEnumerable<XElement> items = specialNode.XPathSelectElements("Element");
                if(items.Count() == 0)
                {
                    return m_tplCaches;
                }

                foreach(var item in items)
                {
                    TemplateModel model = ConvertModelFromXml(item);
                    if(model != null)
                    {
                        if(useNewConfig)
                        {
                            // templateCates must not be null here; otherwise the exception is
                            // logged and only the templates added so far are kept. Titles match
                            // names ignoring case, and unmatched templates are skipped.
                            var category = templateCates
                                .FirstOrDefault(it => it.Title.Equals(model.Name, StringComparison.OrdinalIgnoreCase));
                            if(category == null)
                            {
                                continue;
                            }
                            model.ElementModel = category;
                            model.ElementModel.SurfaceDnldState = DownloadStates.Downloaded;
                        }
                        m_tplCaches.Add(model);
                    }
                }
                return m_tplCaches;
            }
            catch(Exception ex)
            {
                m_logger.Log(LogType.ERROR, ex.Message, ex);
                return m_tplCaches;
            }
        }

        public List<TemplateModel> GetTpls(List<ClientCategoryFile> templateCates = null)
        {
            List<TemplateModel> list = new List<TemplateModel>();
            if(templateCates == null)
            {
                return list;
            }

            foreach(var cate in templateCates)
            {
                TemplateModel model = notLoadedTemplates
                    .FirstOrDefault(it => it.Name.Equals(cate.Title, StringComparison.OrdinalIgnoreCase));
                if(model != null)
                {
                    // DisplayImg already holds a full path from LoadModel. Only the part after the
                    // last backslash is kept and re-rooted under SurfaceImages, e.g.
                    // ...\TP\c\n\a.png becomes ...\SurfaceImages\a.png.
                    var idx = model.DisplayImg.LastIndexOf('\\');
                    if(idx >= 0)
                    {
                        var fileName = model.DisplayImg.Substring(idx + 1, model.DisplayImg.Length - idx - 1);
                        model.DisplayImg = Path.Combine(PathUtils.LocalConfigsPath, "SurfaceImages", fileName);
                    }

                    model.ElementModel = cate;
                    list.Add(model);

                    // A repeated category title puts the same model in the result twice; this
                    // check keeps the cache free of duplicates.
                    if(!m_tplCaches.Contains(model))
                    {
                        m_tplCaches.Add(model);
                    }
                }
            }

            // Matched templates leave notLoadedTemplates, so a later call does not return them
            // again.
            list.ForEach(it => notLoadedTemplates.Remove(it));

            return list;
        }

        public void LoadDnldTpl(TemplateModel template)
        {
            // LoadModel changes the given object in place; its return value is discarded.
            LoadModel(template);
        }

        private TemplateModel ConvertModelFromXml(XElement node)
        {
            TemplateModel model;

            model = new TemplateModel(m_logger);
            try
            {
                Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                var AllAttributes = node.Attributes();

                foreach(var xa in AllAttributes)
                {
                    // Attribute names are keyed ignoring case, so two names that differ only by
                    // case throw here and the template is dropped.
                    attributes.Add(xa.Name.LocalName, xa.Value);
                }

                if(attributes.Count > 0)
                {
                    XmlFieldReflectionUtl.SetXmlAttributes(model, attributes);
                    // LoadModel returns null on rejection. The parsed model, with its paths
                    // already rewritten, is what is kept as not loaded.
                    var model1 = model;
                    model = LoadModel(model);
                    if(model == null)
                    {
                        notLoadedTemplates.Add(model1);
                    }
                }

                return model;
            }
            catch(Exception ex)
            {
                m_logger.Log(LogType.ERROR, ex.Message, ex);
                return null;
            }
        }

        private TemplateModel LoadModel(TemplateModel model)
        {
            string tpDirFullPath = model.IsNewTp ?  Path.Combine(PathUtils.LocalConfigsPath, "TP", model.TpCatelog, model.Name) : Path.Combine(PathUtils.AppPath, "Configs", "TP", model.TpCatelog, model.Name);
            string displayImgName = model.DisplayImg;
            // Built-in templates count as downloaded; new ones count as downloaded only after
            // passing the checks below.
            model.IsDownload = !model.IsNewTp;
            // Path.Combine throws on null, so PreviewVideo, CppProjectFile and ProjectFile must be
            // set for every template.
            model.DisplayImg = Path.Combine(tpDirFullPath, model.DisplayImg);
            model.PreviewVideo = Path.Combine(tpDirFullPath, model.PreviewVideo);
            model.CppProjectFile = Path.Combine(tpDirFullPath, model.CppProjectFile);
            model.ProjectFile = Path.Combine(tpDirFullPath, model.ProjectFile);
            // Disabled templates skip the file checks and keep BinFile and NullFile relative.
            if(model.Enable)
            {
                if(string.IsNullOrEmpty(model.NullFile))
                {
                    return null;
                }

                if(string.IsNullOrEmpty(model.BinFile))
                {
                    return null;
                }

                model.BinFile = Path.Combine(tpDirFullPath, model.BinFile);
                // Without the bin file, a built-in template is rejected. A new one is returned as
                // not downloaded if its display image exists, with the shared SurfaceImages folder
                // as a fallback.
                if(!File.Exists(model.BinFile))
                {
                    if(model.IsNewTp)
                    {
                        if(!File.Exists(model.DisplayImg))
                        {
                            var path = Path.Combine(Path.Combine(PathUtils.LocalConfigsPath, "SurfaceImages"), displayImgName);
                            if(File.Exists(path))
                            {
                                model.DisplayImg = path;
                                return model;
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            return model;
                        }
                    }
                    return null;
                }

                if(!string.IsNullOrEmpty(model.BgMusic))
                {
                    string bgMusicName = model.BgMusic;
                    // Music resolves against the shared music folder. A new template's own copy is
                    // copied there when absent, and a copy failure is rethrown; a built-in
                    // template with missing music is rejected.
                    model.BgMusic = Path.Combine(PathUtils.MusicAppPath, model.BgMusic);
                    if(!File.Exists(model.BgMusic))
                    {
                        if(model.IsNewTp)
                        {
                            string musicpPath = Path.Combine(tpDirFullPath, bgMusicName);
                            if(File.Exists(musicpPath))
                            {
                                try
                                {
                                    File.Copy(musicpPath, model.BgMusic);
                                }
                                catch(Exception ex)
                                {
                                    m_logger.Log(LogType.ERROR, ex.Message, ex);
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                }

                model.NullFile = Path.Combine(tpDirFullPath, model.NullFile);

                model.IsDownload = true;

            }

            // Missing project files disable the template instead of rejecting it.
            if(!File.Exists(model.CppProjectFile) || !File.Exists(model.ProjectFile))
            {
                model.Enable = false;
            }

            return model;

        }

        /// <summary>
        /// Only records the given path as BinFile; the file is not read.
        /// </summary>
        public TemplateModel ConvertModelFromXml(string xmlFile)
        {
            TemplateModel model;

            model = new TemplateModel(m_logger);
            try
            {
                model.BinFile = xmlFile;

                return model;
            }
            catch(Exception ex)
            {
                m_logger.Log(LogType.ERROR, ex.Message, ex);
                return null;
            }
        }

        #region XElement 对象帮助方法
        private XElement GetStageElement(XElement node)
        {
            try
            {
                return node.XPathSelectElement("stages");
            }
            catch(Exception)
            {
                return null;
            }
        }
        #endregion
    }
}
