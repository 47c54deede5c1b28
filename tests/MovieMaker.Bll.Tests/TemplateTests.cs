/*
 * Tests that templates are read from a library on disk and that the two template services write a
 * template folder from a project model. WriteTemplateLibrary lays out a TP.tpl index with
 * per-template folders, and TemplateRepository reads them back. Project builds one clip with an
 * effect whose resource is an HTML file, and the generation tests check the files and entity each
 * service writes into its SavePath. Each repository test rebuilds the library first, and each
 * project gets a fresh folder, so no test depends on another's leftovers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.ResourceUpdateModels;
using MovieMaker.Models.Model.Templates;
using Xunit;

namespace MovieMaker.Bll.Tests
{
    /// <summary>
    /// Joining the "Engine" collection gives these tests the shared EngineFixture, whose record
    /// folder is where the explorer record read after OpenTplPath is found.
    /// </summary>
    [Collection("Engine")]
    public class TemplateTests
    {
        private readonly TestLog m_log = new TestLog();

        /// <summary>
        /// Every file attribute derives from the name, so Entry("Trip", "Travel", false) gives
        /// DisplayImg Trip.png, BinFile Trip.xml, ProjectFile Trip.mmm and CppProjectFile
        /// Trip.cpp.mmm. NullFile is always null.png, and a bool interpolates as "True" or "False".
        /// </summary>
        private static string Entry(string name, string catelog, bool isNew, string bgMusic = "")
        {
            return $"<Element Name=\"{name}\" TpCatelog=\"{catelog}\" DisplayImg=\"{name}.png\" PreviewVideo=\"{name}.mp4\" CppProjectFile=\"{name}.cpp.mmm\" "
                + $"ProjectFile=\"{name}.mmm\" NullFile=\"null.png\" BinFile=\"{name}.xml\" BgMusic=\"{bgMusic}\" IsNewTp=\"{isNew}\" Enable=\"true\" />";
        }

        /// <summary>
        /// Lays out root/TP/catelog/name and writes each file with its own name as content.
        /// Deleting an existing folder first matters because a test later fills Beach's folder, and
        /// the next library must find it empty again.
        /// </summary>
        private static string TemplateFolder(string root, string catelog, string name, params string[] files)
        {
            string folder = Path.Combine(root, "TP", catelog, name);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(folder, file), file);
            }
            return folder;
        }

        /// <summary>
        /// TP.tpl with: Trip (complete), Party (project file missing), Lake (new, its music in its
        /// folder), Beach (new, nothing downloaded) and Snow (bin file missing).
        /// </summary>
        private static void WriteTemplateLibrary()
        {
            // The three non-new templates go under the app's Configs folder, and the two new ones
            // go under LocalConfigsPath.
            string configs = Path.Combine(PathUtils.AppPath, "Configs");
            TemplateFolder(configs, "Travel", "Trip", "Trip.xml", "Trip.cpp.mmm", "Trip.mmm", "null.png", "Trip.png");
            TemplateFolder(configs, "Travel", "Party", "Party.xml", "Party.mmm", "null.png");
            TemplateFolder(configs, "Travel", "Snow", "Snow.cpp.mmm", "Snow.mmm");
            TemplateFolder(PathUtils.LocalConfigsPath, "Nature", "Lake", "Lake.xml", "Lake.cpp.mmm", "Lake.mmm", "null.png", "lake.mp3");
            TemplateFolder(PathUtils.LocalConfigsPath, "Nature", "Beach");
            // Removing lake.mp3 from the music folder means the later File.Exists check passes
            // only if loading put it there from Lake's folder.
            File.Delete(Path.Combine(PathUtils.MusicAppPath, "lake.mp3"));
            File.WriteAllText(Path.Combine(configs, "TP.tpl"), "<Templates>" + Entry("Trip", "Travel", false) + Entry("Party", "Travel", false)
                + Entry("Lake", "Nature", true, "lake.mp3") + Entry("Beach", "Nature", true) + Entry("Snow", "Travel", false) + "</Templates>");
        }

        [Fact]
        public void TemplateEntriesBecomeModelsWithResolvedPaths()
        {
            WriteTemplateLibrary();
            var repository = new TemplateRepository(m_log);

            var templates = repository.GetAllTpls();

            // Order follows TP.tpl. Beach (empty folder) and Snow (no Snow.xml) are left out,
            // while Party stays although its folder lacks Party.cpp.mmm and Party.png.
            Assert.Equal(new[] { "Trip", "Party", "Lake" }, templates.Select(t => t.Name));
            var trip = templates[0];
            string tripFolder = Path.Combine(PathUtils.AppPath, "Configs", "TP", "Travel", "Trip");
            Assert.True(trip.Enable);
            Assert.True(trip.IsDownload);
            // File names from the entry resolve to full paths inside the template's own folder.
            Assert.Equal(Path.Combine(tripFolder, "null.png"), trip.NullFile);
            Assert.Equal(Path.Combine(tripFolder, "Trip.xml"), trip.BinFile);
            // Lake's BgMusic entry "lake.mp3" resolves under MusicAppPath, not under Lake's
            // folder.
            Assert.Equal(Path.Combine(PathUtils.MusicAppPath, "lake.mp3"), templates[2].BgMusic);
            Assert.True(File.Exists(templates[2].BgMusic));
            // A path given to ConvertModelFromXml comes back unchanged as BinFile.
            Assert.Equal("/tpl/new.xml", repository.ConvertModelFromXml("/tpl/new.xml").BinFile);
        }

        [Fact]
        public void TemplatesWithMissingFilesAreDisabledOrLoadedLaterFromTheirCategory()
        {
            WriteTemplateLibrary();
            var repository = new TemplateRepository(m_log);
            var party = repository.GetAllTpls().Single(t => t.Name == "Party");
            var beachCate = new ClientCategoryFile { Title = "beach" };

            // "beach" in lower case still finds the Beach template. "Trip" yields nothing because
            // it is already in the loaded list.
            var later = repository.GetTpls(new List<ClientCategoryFile> { beachCate, new ClientCategoryFile { Title = "Trip" } });

            Assert.False(party.Enable);
            var beach = Assert.Single(later);
            Assert.Equal("Beach", beach.Name);
            // The category object itself, not a copy, is attached to the template.
            Assert.Same(beachCate, beach.ElementModel);
            Assert.Contains(beach, repository.GetAllTpls());
            // Once returned, Beach is part of the repository's list, so asking again with the same
            // category returns nothing.
            Assert.Empty(repository.GetTpls(new List<ClientCategoryFile> { beachCate }));

            // Writing Beach's files now stands for the download finishing, after which LoadDnldTpl
            // resolves its paths under LocalConfigsPath.
            TemplateFolder(PathUtils.LocalConfigsPath, "Nature", "Beach", "Beach.xml", "Beach.cpp.mmm", "Beach.mmm", "null.png");
            repository.LoadDnldTpl(beach);
            Assert.True(beach.IsDownload);
            Assert.True(beach.Enable);
            Assert.Equal(Path.Combine(PathUtils.LocalConfigsPath, "TP", "Nature", "Beach", "null.png"), beach.NullFile);
        }

        /// <summary>
        /// Writes a placeholder file at the requested path and records that path, so tests can
        /// check where the service saved the project. The port is ignored.
        /// </summary>
        private class ProjectManager : IProjectManager
        {
            public ProjectManagementModel CurrentProject { get; set; }
            public string SavedTo;

            public void SaveProject(string path, EPort port)
            {
                File.WriteAllText(path, "project");
                SavedTo = path;
            }
        }

        /// <summary>
        /// A project whose last operation has the music and one clip with a text effect.
        /// </summary>
        private static ProjectManagementModel Project(MaterialType effectType, bool multiClip)
        {
            // Each call gets its own folder. title_customize.html must sit beside title.html
            // because both tests expect it copied. The two project paths are copies of the picture
            // named edit.cpp.mmm and edit.mmm.
            string folder = Media.NewFolder("project");
            string html = Path.Combine(folder, "title.html");
            File.WriteAllText(html, "<html/>");
            File.WriteAllText(Path.Combine(folder, "title_customize.html"), "<html/>");
            // The album test expects this 0 to 125 span to appear as the clip time "00:05".
            var clip = new AddClipContent { RawModel = new MaterialModel { ThumImagePath = Media.Picture, PreviewPath = Media.Picture }, In = "0", Out = "125", ID = "clip1" };
            clip.EffectIds.Add(new AddFilterContent { ID = "fx1", RawModel = new MaterialModel { _Type = effectType, TextType = "VideoHead" }, Property = { ["resource"] = html } });
            var videos = new TrackVideos();
            // The album service needs the clip wrapped in a multi-clip. The last test shows it
            // refuses the same HTML project with a plain clip.
            videos.Add(multiClip ? new AddMultClipContent { SubClips = { clip } } : clip);
            var project = new ProjectManagementModel
            {
                CppProjectSavePath = Media.Copy(Media.Picture, folder, "edit.cpp.mmm"),
                CsharpProjectSavePath = Media.Copy(Media.Picture, folder, "edit.mmm")
            };
            project._OperationLogs.Add(new OperationLog
            {
                _videos = videos,
                _Audios = new List<AudioClipContent> { new AudioClipContent { ClipData = new AddClipContent { RawModel = new MaterialModel { PreviewPath = Media.Mp3 } } } }
            });
            return project;
        }

        [Fact]
        public void PhotoAlbumTemplateIsSavedWithXmlImageMusicAndHtml()
        {
            // Uses an HTML effect because the album entity is expected to carry the effect's html
            // file name.
            var manager = new ProjectManager { CurrentProject = Project(MaterialType.HTML, true) };
            var service = new PhotoalbumVideoTplService(m_log, new UserOperateDataService(m_log));

            Assert.True(service.GenerateTemplate("Album", manager, EPort.MovieMaker));

            string folder = service.SavePath;
            // The project is saved under a fixed name in the template folder, not under the
            // template's name.
            Assert.Equal(Path.Combine(folder, "3dphotoalbum.mmm"), manager.SavedTo);
            Assert.True(new[] { "Album.png", "song.mp3", "title.html", "title_customize.html", "pic.png" }.All(f => File.Exists(Path.Combine(folder, f))));
            TemplateXmlEntity entity;
            using (var xml = File.OpenRead(Path.Combine(folder, "Album.xml")))
            {
                entity = (TemplateXmlEntity)new XmlSerializer(typeof(TemplateXmlEntity)).Deserialize(xml);
            }
            // Html and CsharpFile hold bare file names, not the full paths from the project.
            var clip = entity.Stages.Single().Clips.Single();
            Assert.Equal("00:05", clip.Time);
            Assert.Equal("title.html", clip.Html);
            Assert.False(clip.CanReplace);
            Assert.Equal("edit.mmm", entity.CsharpFile);

            // The record comes from a separate stub program, so it is polled for up to 15 seconds
            // rather than checked once.
            service.OpenTplPath();
            Assert.True(Wait.Until(() => EngineFixture.Record("explorer").Contains(folder)));
        }

        [Fact]
        public void VideoTemplateCopiesTheProjectFilesAndWritesTheBinaryEntity()
        {
            var service = new VideoTemplateService(m_log);
            var project = Project(MaterialType.Text, false);
            var effects = project._OperationLogs[0]._videos[0].EffectIds;
            // A second effect with the same model and properties shows that EffectIDs joins all
            // effect IDs in order with a comma: "fx1,fx2".
            effects.Add(new AddFilterContent { ID = "fx2", RawModel = effects[0].RawModel, Property = effects[0].Property });

            Assert.True(service.GenerateTemplate("Clips", project));

            string folder = service.SavePath;
            Assert.True(new[] { "edit.cpp.mmm", "edit.mmm", "Clips.png", "song.mp3", "title.html", "title_customize.html" }.All(f => File.Exists(Path.Combine(folder, f))));
            // Clips.xml is read with the vision serializer, the format this service writes, not
            // with XmlSerializer as in the album test.
            var entity = SerializerFactory.GetSerilizer(SerializerProviderType.vision, m_log).DeSerialize<TemplateXmlEntity>(Path.Combine(folder, "Clips.xml"));
            Assert.Equal("Clips", entity.Name);
            Assert.Equal("fx1,fx2", entity.Stages.Single().Clips.Single().EffectIDs);

            service.OpenTplPath();
            Assert.True(Wait.Until(() => EngineFixture.Record("explorer").Contains(folder)));
        }

        [Fact]
        public void TemplatesNeedANameAndClipsOfTheirKind()
        {
            var service = new VideoTemplateService(m_log);
            var empty = new ProjectManagementModel();
            empty._OperationLogs.Add(new OperationLog { _videos = new TrackVideos() });

            // An empty name fails, as does a project whose only operation has no video clips.
            Assert.False(service.GenerateTemplate("", Project(MaterialType.Text, false)));
            Assert.False(service.GenerateTemplate("Empty", empty));
            // The album service fails when the clip is not wrapped in a multi-clip.
            Assert.False(new PhotoalbumVideoTplService(m_log, new UserOperateDataService(m_log)).GenerateTemplate("Single", new ProjectManager { CurrentProject = Project(MaterialType.HTML, false) }, EPort.MovieMaker));
        }
    }
}
