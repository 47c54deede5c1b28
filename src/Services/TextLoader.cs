/*
 * Builds subtitle (text) material models from folders on disk. A material folder holds files named
 * after its display name: a .png or .jpg thumbnail, an .xml effect description and a .webm
 * preview, plus optional play, edit and fullscreen html pages. The two LoadMultipleMaterial
 * overloads pick candidate folders, either every subfolder of a root or the folders of downloaded
 * client categories, and hand each one to LoadSingleMaterial, which returns null when a required
 * file is missing. ReLoadSingleMaterial runs the same checks but writes into an existing model.
 * For video head and tail types both methods also need a cached .webm and its video properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using MovieMaker.Bll.Interfaces;
using MovieMaker.Common.Base;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Communication.ITF;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.ResourceUpdateModels;
using MovieMaker.Models.Model.Text;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// 经典字幕
    /// </summary>
    public class TextLoader : IMaterialLoader
    {
        /// <summary>
        /// Set to "Text" by the first constructor; the string constructor replaces it with the
        /// caller's value, and MaterialTypeName returns it.
        /// </summary>
        private string _materialTypeName;
        /// <summary>
        /// Protobuf-net serializer; it reads the .property files, so those files must be in that
        /// format.
        /// </summary>
        private ISerializer _serilizer;
        private ILog m_logger;
        /// <summary>
        /// Used only when no .property file exists, to read the properties from the cached video
        /// itself.
        /// </summary>
        private IFileOpration m_fileOpration;
        /// <summary>
        /// ctor
        /// </summary>
        public TextLoader(ILog in_logger, IFileOpration in_fileOpration)
        {
            m_logger = in_logger;
            m_fileOpration = in_fileOpration;
            _materialTypeName = MaterialType.Text.ToString();
            // The logger passed here may be null when this constructor is reached from the string
            // constructor.
            _serilizer = SerializerFactory.GetSerilizer(SerializerProviderType.ProtobufNet,m_logger);
        }
        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="materialType"></param>
        public TextLoader(string materialType) : this(null, new FileOprationImpl(null, new IPCContainer()))
        {
            // Runs after the chained constructor, which creates the serializer with a null logger
            // and a new FileOprationImpl, so only the type name differs.
            this._materialTypeName = materialType;
        }
        public string MaterialTypeName => _materialTypeName;

        /// <summary>
        /// 加载多个素材
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        public IEnumerable<MaterialModel> LoadMultipleMaterial(string folderPath)
        {
            // A missing root gives an empty sequence instead of throwing.
            if (!Directory.Exists(folderPath))
            {
                yield break;
            }
            // AllDirectories also returns intermediate category folders; they normally lack the
            // matching thumbnail and come back null, so they are skipped.
            string[] folders = Directory.GetDirectories(folderPath, "*", SearchOption.AllDirectories);
            // Enumeration is lazy, so folders are read only as the caller iterates; a folder whose
            // XML file is malformed is left out like any other folder that is not a material.
            foreach (var val in folders)
            {
                var p = LoadSingleMaterial(val);
                if (p != null)
                {
                    yield return p;
                }
            }
        }
        /// <summary>
        /// 加载客户端缓存中的字幕
        /// </summary>
        /// <param name="clientCates"></param>
        /// <returns></returns>
        public IEnumerable<MaterialModel> LoadMultipleMaterial(List<ClientCategoryFile> clientCates)
        {
            // clientCates must not be null, because foreach on a null list throws when the
            // sequence is first enumerated.
            foreach (var cate in clientCates)
            {
                string folderPath = null;
                if (cate.IsOldResource)
                {
                    // Old resources are stored relative to the config folder; forward slashes
                    // become backslashes, so "Text/Intro" becomes ConfigAppPath\Text\Intro.
                    folderPath = Path.Combine(PathUtils.ConfigAppPath, cate.RelativePath.Replace('/', '\\'));
                }
                else if (cate?.SurfaceDnldState == DownloadStates.Success)
                {
                    // New resources are only used once their download has succeeded; every other
                    // state skips the entry.
                    folderPath = cate.CatePath;
                }
                else
                {
                    continue;
                }
                // A resolved folder that does not exist is skipped silently.
                if (Directory.Exists(folderPath))
                {
                    // Passing the category makes the display name come from its Title and lets the
                    // thumbnail fall back to its stored surface image.
                    var p = LoadSingleMaterial(folderPath, cate);
                    if (p != null)
                    {
                        yield return p;
                    }
                }
            }
        }
        /// <summary>
        /// 加载单个素材
        /// </summary>
        /// <param name="singlePath"></param>
        /// <returns></returns>
        public MaterialModel LoadSingleMaterial(string singlePath, ClientCategoryFile clientElem = null)
        {
            // Returns null for anything that cannot be shown; an XML file that is present but
            // unusable also gives null.
            if (!Directory.Exists(singlePath))
            {
                return null;
            }
            //获取文件夹原始名称
            var displayName = clientElem == null ? Path.GetFileNameWithoutExtension(singlePath) : clientElem.Title;
            //素材文件夹名称（素材分类名称）
            var category = Directory.GetParent(singlePath).Name;
            //获取文件夹下所有文件
            var allFIles = Directory.GetFiles(singlePath, "*.*").ToList();
            //查找缩略图文件
            var imgFile = allFIles.FirstOrDefault(a => a.EndsWith($"{displayName}.png", StringComparison.OrdinalIgnoreCase) || a.EndsWith($"{displayName}.jpg", StringComparison.OrdinalIgnoreCase));            
            // Files are matched by suffix, case-insensitively: "Intro" matches "...\Intro.png" but
            // also "...\MyIntro.png". With no local thumbnail, the client's SurfaceStorePath is
            // used only if that file exists; otherwise there is no material.
            if (string.IsNullOrEmpty(imgFile))
            {
                if (clientElem != null && !string.IsNullOrEmpty(clientElem.SurfaceStorePath) && File.Exists(clientElem.SurfaceStorePath))
                {
                    imgFile = clientElem.SurfaceStorePath;
                }
                else
                {
                    return null;
                }
            }
            //查找xml文件
            string xmlFile = allFIles.FirstOrDefault(a => a.EndsWith($"{displayName}.xml", StringComparison.OrdinalIgnoreCase));
            // Without an XML file the folder still counts, as a not-yet-downloaded placeholder
            // with empty effect data and DnldState None; in this case no .webm preview is
            // required.
            if (string.IsNullOrEmpty(xmlFile))
            {
                return new MaterialModel()
                {
                    Category = category,
                    DisplayName = displayName,
                    EffectJson = new Dictionary<string, string>(),
                    EffectName = "",
                    ThumImagePath = imgFile,
                    IsAdded = false,
                    IsDownload = false,
                    PreviewPath = "",
                    _Type = MaterialType.Text,
                    SourceFileAddress = "",
                    DnldState = DownloadStates.None,
                    ElementModel = clientElem
                };
            }
            //查找预览视频文件
            var previewFile = allFIles.FirstOrDefault(a => a.EndsWith($"{displayName}.webm", StringComparison.OrdinalIgnoreCase));
            // Once the XML file exists, the .webm preview becomes mandatory.
            if (string.IsNullOrEmpty(previewFile))
            {
                return null;
            }

            //加载XML数据
            var htmlPlayPath = allFIles.FirstOrDefault(a => a.EndsWith($"play.html", StringComparison.OrdinalIgnoreCase));
            // The html pages are found by suffix alone, without the display name, and may stay
            // null; they are stored as found.
            var htmlEditPath = allFIles.FirstOrDefault(a => a.EndsWith($"edit.html", StringComparison.OrdinalIgnoreCase));
            var htmlFullScreenPath = allFIles.FirstOrDefault(a => a.EndsWith($"fullscreen.html", StringComparison.OrdinalIgnoreCase));

            XElement xml;
            try
            {
                // Only malformed XML is turned into null; I/O errors still reach the caller.
                xml = XElement.Load(xmlFile);
            }
            catch (XmlException)
            {
                return null;
            }
            // Selects the first child element named "effect" under the root element; without it,
            // or without its name attribute, the folder is rejected.
            var effectElem = xml.XPathSelectElement("effect");
            if (effectElem == null)
            {
                return null;
            }
            var nameAttri = effectElem.Attribute("name");
            if (nameAttri == null)
            {
                return null;
            }
            var effectName = nameAttri.Value.Trim();
            string textType = "";
            var textTypeAttri = effectElem.Attribute("textType");
            if (textTypeAttri != null)
            {
                textType = textTypeAttri.Value.Trim();
            }
            // Missing or unparsable sortIndex leaves 0, because TryParse writes 0 on failure: " 5
            // " gives 5, "abc" gives 0.
            int sortIndex = 0;
            var sortIndexAttri = effectElem.Attribute("sortIndex");
            if (sortIndexAttri != null)
            {
                int.TryParse(sortIndexAttri.Value.Trim(), out sortIndex);
            }
            var propertyElems = effectElem.XPathSelectElements("property");
            var dic = new Dictionary<string, string>();
            if (propertyElems != null)
            {
                foreach (var pElem in propertyElems)
                {
                    var propNameAttri = pElem.Attribute("name");
                    if (propNameAttri != null)
                    {
                        // Duplicate property names overwrite, so with two properties named "color"
                        // the last one's trimmed text wins; properties without a name attribute
                        // are ignored.
                        dic[propNameAttri.Value.Trim()] = pElem.Value.Trim();
                    }
                }
            }
            // A complete material is marked downloaded; PreviewPath stays empty unless the head or
            // tail branch below fills it.
            var text = new MaterialModel()
            {
                Category = category,
                DisplayName = displayName,
                EffectJson = dic,
                EffectName = effectName,
                ThumImagePath = imgFile,
                IsAdded = false,
                IsDownload = true,
                PreviewPath = "",
                _Type = MaterialType.Text,
                TextType = textType,
                TextVideoPath = previewFile,
                PlayUrl = htmlPlayPath,
                EditUrl = htmlEditPath,
                FullScreenUrl = htmlFullScreenPath,
                SortIndex = sortIndex,
                SourceFileAddress = xmlFile,
                DnldState = DownloadStates.Success,
                ElementModel = clientElem
            };
            // Only video head and tail types, compared case-insensitively, need the cached video
            // and its timing data.
            if (textType.Equals(TextConstant._VideoHead, StringComparison.OrdinalIgnoreCase)
                   || textType.Equals(TextConstant._VideoTail, StringComparison.OrdinalIgnoreCase))
            {
                // Default cache location for a display name "Intro":
                // AppPath\Configs\Templates\Text\Resource\Intro, with .webm added below.
                var cachefile = $@"{PathUtils.AppPath}\Configs\Templates\{text._Type.ToString()}\Resource\{text.DisplayName}";
                // Non-old client resources use CachePath\ElementsDirectory instead; with no client
                // element the AppPath location is kept.
                if (clientElem != null && !clientElem.IsOldResource)
                {
                    cachefile = $@"{Path.Combine(PathUtils.CachePath, "ElementsDirectory")}\Templates\{text._Type.ToString()}\Resource\{text.DisplayName}";
                }
                var cacheFileResource = cachefile + ".webm";
                // Without the cached video the whole material is dropped, even though its XML and
                // preview exist.
                if (!File.Exists(cacheFileResource))
                {
                    return null;
                }

                // The .property file is looked for in the material folder, not next to the cached
                // video.
                string propertyFilePath = Path.Combine(singlePath, text.DisplayName + ".property");

                PropertiesInfo properties = null;
                if (File.Exists(propertyFilePath))
                {
                    // A stored .property file takes precedence over reading the properties from
                    // the cached video.
                    properties = this._serilizer.DeSerialize<PropertiesInfo>(propertyFilePath);
                }
                else
                {
                    properties = this.m_fileOpration.GetProperties(cacheFileResource);
                }

                // Timing comes from the properties' video part, and the preview switches from
                // empty to the cached .webm.
                text.FpsLength = properties.Video.Length;
                text.Fps = properties.Video.FrameRate;
                text.Duration = properties.Video.Time;
                text.PreviewPath = cacheFileResource;
                // BarFile is set to a non-empty marker string when the properties carry audio
                // information and to an empty string otherwise.
                text.BarFile = properties.Audio != null ? "NoEmpty" : string.Empty;
            }
            return text;
        }

        /// <summary>
        /// 重新加载
        /// </summary>
        /// <param name="materialModel"></param>
        /// <param name="singlePath"></param>
        public void ReLoadSingleMaterial(MaterialModel materialModel, string singlePath)
        {
            // Each early return leaves the passed model untouched, keeping whatever values it had.
            if (!Directory.Exists(singlePath))
            {
                return;
            }
            // The client element is taken from the model itself, so the display name is its Title
            // when one is attached.
            var clientElem = materialModel.ElementModel;
            //获取文件夹原始名称
            var displayName = clientElem == null ? Path.GetFileNameWithoutExtension(singlePath) : clientElem.Title;
            //素材文件夹名称（素材分类名称）
            var category = Directory.GetParent(singlePath).Name;
            //获取文件夹下所有文件
            var allFIles = Directory.GetFiles(singlePath, "*.*").ToList();
            //查找缩略图文件
            var imgFile = allFIles.FirstOrDefault(a => a.EndsWith($"{displayName}.png", StringComparison.OrdinalIgnoreCase) || a.EndsWith($"{displayName}.jpg", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(imgFile))
            {
                if (clientElem != null && !string.IsNullOrEmpty(clientElem.SurfaceStorePath) && File.Exists(clientElem.SurfaceStorePath))
                {
                    imgFile = clientElem.SurfaceStorePath;
                }
                else
                {
                    return;
                }
            }
            //查找xml文件
            string xmlFile = allFIles.FirstOrDefault(a => a.EndsWith($"{displayName}.xml", StringComparison.OrdinalIgnoreCase));
            // The placeholder branch resets only the listed fields; TextType, TextVideoPath, the
            // html urls, SortIndex and the timing fields keep their previous values.
            if (string.IsNullOrEmpty(xmlFile))
            {
                materialModel.Category = category;
                materialModel.DisplayName = displayName;
                materialModel.EffectJson = new Dictionary<string, string>();
                materialModel.EffectName = "";
                materialModel.ThumImagePath = imgFile;
                materialModel.IsAdded = false;
                materialModel.IsDownload = false;
                materialModel.PreviewPath = "";
                materialModel._Type = MaterialType.Text;
                materialModel.SourceFileAddress = "";
                materialModel.DnldState = DownloadStates.None;
                materialModel.ElementModel = clientElem;
                return;
            }
            //查找预览视频文件
            var previewFile = allFIles.FirstOrDefault(a => a.EndsWith($"{displayName}.webm", StringComparison.OrdinalIgnoreCase));
            // Returning here keeps the model unchanged although its XML exists.
            if (string.IsNullOrEmpty(previewFile))
            {
                return;
            }

            //加载XML数据
            var htmlPlayPath = allFIles.FirstOrDefault(a => a.EndsWith($"play.html", StringComparison.OrdinalIgnoreCase));
            var htmlEditPath = allFIles.FirstOrDefault(a => a.EndsWith($"edit.html", StringComparison.OrdinalIgnoreCase));
            var htmlFullScreenPath = allFIles.FirstOrDefault(a => a.EndsWith($"fullscreen.html", StringComparison.OrdinalIgnoreCase));

            // Here an XmlException is not caught, so malformed XML reaches the caller instead of
            // ending the reload quietly.
            var xml = XElement.Load(xmlFile);
            var effectElem = xml.XPathSelectElement("effect");
            if (effectElem == null)
            {
                return;
            }
            var nameAttri = effectElem.Attribute("name");
            if (nameAttri == null)
            {
                return;
            }
            var effectName = nameAttri.Value.Trim();
            string textType = "";
            var textTypeAttri = effectElem.Attribute("textType");
            if (textTypeAttri != null)
            {
                textType = textTypeAttri.Value.Trim();
            }
            int sortIndex = 0;
            var sortIndexAttri = effectElem.Attribute("sortIndex");
            if (sortIndexAttri != null)
            {
                int.TryParse(sortIndexAttri.Value.Trim(), out sortIndex);
            }
            var propertyElems = effectElem.XPathSelectElements("property");
            var dic = new Dictionary<string, string>();
            if (propertyElems != null)
            {
                foreach (var pElem in propertyElems)
                {
                    var propNameAttri = pElem.Attribute("name");
                    if (propNameAttri != null)
                    {
                        dic[propNameAttri.Value.Trim()] = pElem.Value.Trim();
                    }
                }
            }

            // The XML has been fully read before any assignment, so a rejected effect element
            // leaves the model unchanged.
            materialModel.Category = category;
            materialModel.DisplayName = displayName;
            materialModel.EffectJson = dic;
            materialModel.EffectName = effectName;
            materialModel.ThumImagePath = imgFile;
            materialModel.IsAdded = false;
            materialModel.IsDownload = true;
            // PreviewPath is cleared before the head/tail check; if the cached video is then
            // missing, the model keeps the new XML values with an empty preview and its old Fps,
            // FpsLength, Duration and BarFile.
            materialModel.PreviewPath = "";
            materialModel._Type = MaterialType.Text;
            materialModel.TextType = textType;
            materialModel.TextVideoPath = previewFile;
            materialModel.PlayUrl = htmlPlayPath;
            materialModel.EditUrl = htmlEditPath;
            materialModel.FullScreenUrl = htmlFullScreenPath;
            materialModel.SortIndex = sortIndex;
            materialModel.SourceFileAddress = xmlFile;
            materialModel.DnldState = DownloadStates.Success;
            materialModel.ElementModel = clientElem;

            if (textType.Equals(TextConstant._VideoHead, StringComparison.OrdinalIgnoreCase)   ||
                    textType.Equals(TextConstant._VideoTail, StringComparison.OrdinalIgnoreCase))
            {
                // Same cache location rules as in LoadSingleMaterial, built from the model's
                // just-updated DisplayName.
                var cacheFile = $@"{PathUtils.AppPath}\Configs\Templates\{materialModel._Type.ToString()}\Resource\{materialModel.DisplayName}";
                if (clientElem !=null && !clientElem.IsOldResource)
                {
                    cacheFile = $@"{Path.Combine(PathUtils.CachePath, "ElementsDirectory")}\Templates\{materialModel._Type.ToString()}\Resource\{materialModel.DisplayName}";
                }
                var cacheFileResource = cacheFile + ".webm";
                if (!File.Exists(cacheFileResource))
                {
                    return;
                }

                string propertyFilePath = Path.Combine(singlePath, materialModel.DisplayName + ".property");

                PropertiesInfo properties = null;
                if (File.Exists(propertyFilePath))
                {
                    // A stored .property file again takes precedence over reading the cached
                    // video.
                    properties = this._serilizer.DeSerialize<PropertiesInfo>(propertyFilePath);
                }
                else
                {
                    properties = this.m_fileOpration.GetProperties(cacheFileResource);
                }

                // Overwrites the timing fields of the reused model with the values just read.
                materialModel.FpsLength = properties.Video.Length;
                materialModel.Fps = properties.Video.FrameRate;
                materialModel.Duration = properties.Video.Time;
                materialModel.PreviewPath = cacheFileResource;
                materialModel.BarFile = properties.Audio != null ? "NoEmpty" : string.Empty;
            }
        } 
    }
}
