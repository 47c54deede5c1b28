/*
 * Builds MaterialModel entries for system music from mp3 files, either by scanning a folder tree
 * or from a list of ClientCategoryFile elements. Each mp3 is paired with a same-named .property
 * file that caches its audio properties. When that file is missing, the properties are read
 * through the injected IFileOpration and written back through the JSON serializer. A music.json
 * config, read once in the constructor, can hide tracks by English title. For category elements
 * whose files are absent, a not-downloaded placeholder model is produced, and ReLoadSingleMaterial
 * later refills an existing model in place.
 */
using MovieMaker.Bll.Interfaces;
using MovieMaker.Common.Base;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.ResourceUpdateModels;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MovieMaker.Bll.Services
{
    public class MusicLoader : IMaterialLoader
    {
        private string _materialTypeName;
        public string MaterialTypeName => _materialTypeName;

        private ISerializer _serilizer;
        private ILog m_logger = null;
        private IFileOpration m_fileOpration = null;
        public MusicLoader(ILog in_logger, IFileOpration in_fileOpration)
        {
            m_logger = in_logger;
            m_fileOpration = in_fileOpration;
            // MaterialTypeName reports the enum member name of MaterialType.Music.
            _materialTypeName = MaterialType.Music.ToString();
            // Later code checks this serializer for null and then neither reads nor writes
            // .property files.
            _serilizer = SerializerFactory.GetSerilizer(SerializerProviderType.SerializerJsonNet, m_logger);

            // Only the Elements token of music.json is kept. Without the file, _musicConfig stays
            // null and no track is filtered out.
            var configPath = Path.Combine(PathUtils.ConfigAppPath, $"music.json");
            if (File.Exists(configPath))
            {
                var strConfig = File.ReadAllText(configPath);
                _musicConfig = JToken.Parse(strConfig).SelectToken("Elements");
            }
        }

        /// <summary>
        /// Track entries from music.json, matched by Titles.en against mp3 file names; null when no
        /// config file was found.
        /// </summary>
        private JToken _musicConfig;

        /// <summary>
        /// Lazy iterator: the folder check and the scan run only when the result is enumerated. Mp3
        /// files in all subfolders are included, and files that LoadSingleMaterial rejects are
        /// skipped.
        /// </summary>
        public IEnumerable<MaterialModel> LoadMultipleMaterial(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                yield break;
            }

            var mp3Paths = Directory.GetFiles(folderPath, "*.mp3", SearchOption.AllDirectories);
            if (mp3Paths.Length == 0)
            {
                yield break;
            }

            foreach (var singlePath in mp3Paths)
            {
                var materialModle = LoadSingleMaterial(singlePath);
                if (materialModle != null)
                {
                    yield return materialModle;
                }
            }
        }

        /// <summary>
        /// Old resources are single mp3 files under the config folder; new ones are category
        /// folders that may not be downloaded yet.
        /// </summary>
        public IEnumerable<MaterialModel> LoadMultipleMaterial(List<ClientCategoryFile> clientCates)
        {
            foreach (ClientCategoryFile clientElem in clientCates)
            {
                if (clientElem.IsOldResource)
                {
                    // For example, RelativePath "Music/Calm/Sea" becomes
                    // ConfigAppPath\Music\Calm\Sea.mp3.
                    var singlePath = Path.Combine(PathUtils.ConfigAppPath, clientElem.RelativePath.Replace('/', '\\') + ".mp3");
                    var materialModle = LoadSingleMaterial(singlePath);
                    if (materialModle != null)
                    {
                        // An old resource that loads is marked Downloaded and linked to its
                        // element. A missing file yields nothing for that element.
                        materialModle.DnldState = DownloadStates.Downloaded;
                        materialModle.ElementModel = clientElem;
                        yield return materialModle;
                    }
                }
                else
                {
                    // New resources need an existing category folder. The model loaded from it may
                    // be a not-downloaded placeholder and is still yielded.
                    if (!Directory.Exists(clientElem.CatePath))
                    {
                        continue;
                    }

                    var materialModle = LoadSingleMaterial(clientElem.CatePath, clientElem);
                    if (materialModle != null)
                    {
                        yield return materialModle;
                    }
                }
            }
        }

        /// <summary>
        /// For example, D:\Music\Pop\Song.mp3 gives name "Song", sidecar D:\Music\Pop\Song.property
        /// and Category "Pop". Returns null when the file is missing, disabled in config, or has no
        /// readable properties.
        /// </summary>
        public MaterialModel LoadSingleMaterial(string singlePath)
        {
            if (!File.Exists(singlePath))
            {
                return null;
            }
            string name = Path.GetFileNameWithoutExtension(singlePath);

            if (_musicConfig != null)
            {
                // Only an entry with an explicit Enable of false hides the track. A missing entry
                // or a missing Enable field keeps it.
                var singleE = _musicConfig.Where(t => t.SelectToken("Titles.en")?.ToString() == name).FirstOrDefault();
                if (singleE != null && singleE["Enable"] != null && !singleE["Enable"].ToObject<bool>())
                {
                    return null;
                }
            }

            // ThumImagePath starts empty and is set to the music icon only once properties have
            // loaded.
            var materialModle = new MaterialModel()
            {
                SourceFileAddress = singlePath,
                DisplayName = name,
                PreviewPath = singlePath,
                ThumImagePath = "",
                IsSystem = true
            };

            var proPath = Path.Combine(Path.GetDirectoryName(singlePath), name + ".property");
            PropertiesInfo property = null;
            if (File.Exists(proPath))
            {
                // With no serializer, an existing sidecar is not read, so property stays null and
                // the track is dropped.
                if (_serilizer != null)
                {
                    property = _serilizer.DeSerialize<PropertiesInfo>(proPath);
                }
            }
            else
            {
                // On the first load of a track, the audio is probed and the result is cached
                // beside the mp3, so later loads read the sidecar instead.
                property = m_fileOpration.GetAudioProperties(singlePath);
                if (_serilizer != null)
                {
                    _serilizer.Serialize(property, proPath);
                }
            }

            // Returns null rather than a model lacking length, duration and bar data.
            if (property == null)
            {
                return null;
            }

            // The category is the name of the folder holding the mp3.
            var categoryName = Directory.GetParent(singlePath).Name;
            materialModle.FpsLength = property.Audio.Length;
            materialModle.Duration = property.Audio.Time;
            materialModle.BarFile = property.Audio.BarFile;
            materialModle.ThumImagePath = Path.Combine(PathUtils.AppPath, "Images\\defult\\music-icon.png");
            materialModle._Type = MaterialType.Mp3;
            materialModle.Category = categoryName;
            materialModle.IsDownload = true;
            materialModle.IsAdded = false;
            return materialModle;
        }

        /// <summary>
        /// Looks only in the top level of singlePath for files named exactly &lt;Title&gt;.mp3 and
        /// &lt;Title&gt;.property. Returns null only for a missing folder, a null element or
        /// unreadable properties.
        /// </summary>
        public MaterialModel LoadSingleMaterial(string singlePath, ClientCategoryFile clientElem)
        {
            if (!Directory.Exists(singlePath) || clientElem == null)
            {
                return null;
            }

            string name = clientElem.Title;
            // singlePath is a folder here, so the category is its parent's name: D:\Res\Music\Calm
            // gives "Music".
            var categoryName = Directory.GetParent(singlePath).Name;
            var singleMusics = Directory.GetFiles(singlePath, $"{clientElem.Title}.mp3");
            var properties = Directory.GetFiles(singlePath, $"{clientElem.Title}.property");
            // If either file is absent, a NotDownload placeholder with empty paths is returned, so
            // the element can still be listed before download.
            if (singleMusics.Length == 0 || properties.Length == 0)
            {
                return new MaterialModel()
                {
                    SourceFileAddress = "",
                    DisplayName = name,
                    PreviewPath = "",

                    ThumImagePath = Path.Combine(PathUtils.AppPath, "Images\\defult\\music-icon.png"),
                    IsSystem = true,
                    IsDownload = false,
                    _Type = MaterialType.Mp3,
                    DnldState = DownloadStates.NotDownload,
                    ElementModel = clientElem
                };
            }

            var proPath = properties[0];
            PropertiesInfo property = null;
            if (File.Exists(proPath))
            {
                if (_serilizer != null)
                {
                    property = _serilizer.DeSerialize<PropertiesInfo>(proPath);
                }
            }
            else
            {
                property = m_fileOpration.GetAudioProperties(singleMusics[0]);
                if (_serilizer != null)
                {
                    _serilizer.Serialize(property, proPath);
                }
            }

            if (property == null)
            {
                return null;
            }
            // Both files were found, so the model is complete and marked Downloaded.
            return new MaterialModel()
            {
                SourceFileAddress = singleMusics[0],
                DisplayName = name,
                PreviewPath = singleMusics[0],
                IsSystem = true,
                FpsLength = property.Audio.Length,
                Duration = property.Audio.Time,
                BarFile = property.Audio.BarFile,
                ThumImagePath = Path.Combine(PathUtils.AppPath, "Images\\defult\\music-icon.png"),
                _Type = MaterialType.Mp3,
                Category = categoryName,
                IsDownload = true,
                IsAdded = false,
                DnldState = DownloadStates.Downloaded,
                ElementModel = clientElem
            };
        }

        /// <summary>
        /// Same lookup as the element overload, but it updates the given model in place, so
        /// references held elsewhere see the new values. Early returns leave the model unchanged.
        /// </summary>
        public void ReLoadSingleMaterial(MaterialModel materialModel, string singlePath)
        {
            var clientElem = materialModel.ElementModel;
            if (!Directory.Exists(singlePath) || clientElem == null)
            {
                return;
            }

            string name = clientElem.Title;
            var categoryName = Directory.GetParent(singlePath).Name;
            var singleMusics = Directory.GetFiles(singlePath, $"{clientElem.Title}.mp3");
            var properties = Directory.GetFiles(singlePath, $"{clientElem.Title}.property");
            // In the placeholder branch, fields not assigned here, such as Category, Duration and
            // BarFile, keep their previous values.
            if (singleMusics.Length == 0 || properties.Length == 0)
            {
                materialModel.SourceFileAddress = "";
                materialModel.DisplayName = name;
                materialModel.PreviewPath = "";
                materialModel.ThumImagePath = Path.Combine(PathUtils.AppPath, "Images\\defult\\music-icon.png");
                materialModel.IsSystem = true;
                materialModel.IsDownload = false;
                materialModel._Type = MaterialType.Mp3;
                materialModel.DnldState = DownloadStates.NotDownload;
                materialModel.ElementModel = clientElem;
                return;
            }

            var proPath = properties[0];
            PropertiesInfo property = null;
            if (File.Exists(proPath))
            {
                if (_serilizer != null)
                {
                    property = _serilizer.DeSerialize<PropertiesInfo>(proPath);
                }
            }
            else
            {
                property = m_fileOpration.GetAudioProperties(singleMusics[0]);
                if (_serilizer != null)
                {
                    _serilizer.Serialize(property, proPath);
                }
            }

            // Leaves the model as it was when properties cannot be read.
            if (property == null)
            {
                return;
            }

            // Assigns the same fields as the downloaded model built by the element overload of
            // LoadSingleMaterial.
            materialModel.SourceFileAddress = singleMusics[0];
            materialModel.DisplayName = name;
            materialModel.PreviewPath = singleMusics[0];
            materialModel.IsSystem = true;
            materialModel.FpsLength = property.Audio.Length;
            materialModel.Duration = property.Audio.Time;
            materialModel.BarFile = property.Audio.BarFile;
            materialModel.ThumImagePath = Path.Combine(PathUtils.AppPath, "Images\\defult\\music-icon.png");
            materialModel._Type = MaterialType.Mp3;
            materialModel.Category = categoryName;
            materialModel.IsAdded = false;
            materialModel.IsDownload = true;
            materialModel.DnldState = DownloadStates.Downloaded;
            materialModel.ElementModel = clientElem;
        }
    }
}
