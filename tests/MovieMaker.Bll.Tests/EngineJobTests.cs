/*
 * Exercises the services that talk to the running engine through IPCContainer: undo/redo history,
 * thumbnail cutting, media import and probing, the music and caption libraries, the playback and
 * preview managers, and video splitting. Each test builds its own service objects over the class's
 * shared TestLog and IPCContainer, and takes media from the Media helper, which copies or
 * generates files in new folders. Engine replies are observed through callbacks (AfterCPPCmd,
 * progress and status events) or by asking the engine for GetCurrentFrame directly. Expected
 * numbers follow from the fixture clip, whose 100 frames last 4 s, i.e. 25 frames per second.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using MovieMaker.Bll.Services;
using MovieMaker.Bll.UndoRedo;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.Models;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Models.Model.ResourceUpdateModels;
using Xunit;

namespace MovieMaker.Bll.Tests
{
    /// <summary>
    /// In the Engine collection with the other test classes, so xUnit runs them one at a time
    /// rather than in parallel against the same engine.
    /// </summary>
    [Collection("Engine")]
    public class EngineJobTests
    {
        private readonly TestLog m_log = new TestLog();
        private readonly IPCContainer m_ipc = new IPCContainer();

        /// <summary>
        /// A fresh instance per call keeps materialList and the unsupported-file list from leaking
        /// between tests.
        /// </summary>
        private FileOprationImpl NewFileOpration() => new FileOprationImpl(m_log, m_ipc);

        /// <summary>
        /// An edit whose Execute and UnExecute are engine commands; replies are recorded in order.
        /// </summary>
        private class EditCommand : IExecuteCommand
        {
            private readonly IPCContainer m_ipc;
            /// <summary>
            /// AfterCPPCmd adds to this on whichever thread delivers the engine reply; the blocking
            /// collection lets the test thread wait for it.
            /// </summary>
            public readonly BlockingCollection<string> Replies = new BlockingCollection<string>();
            /// <summary>
            /// Count how often the history asked this edit to run forwards and backwards.
            /// </summary>
            public int Executed;
            public int UnExecuted;

            public EditCommand(IPCContainer ipc) { m_ipc = ipc; }

            /// <summary>
            /// Both directions send the same engine command and differ only in Width, so the
            /// counters are what tell them apart.
            /// </summary>
            public CommandModel Execute() { Executed++; return m_ipc.BuildCommand(MovieCommand.ResizeWin, new { Width = 1 }); }
            public CommandModel UnExecute() { UnExecuted++; return m_ipc.BuildCommand(MovieCommand.ResizeWin, new { Width = 0 }); }
            public void BeginTransaction() { }
            public void EndTransaction() { }
            public void AfterExecuteCmd() { }
            public void AfterCPPCmd(string msg) { Replies.Add(msg); }

            public string NextReply()
            {
                string reply;
                // Waits up to 10 s; null means no reply arrived, which then fails the comparison
                // instead of hanging the test.
                return Replies.TryTake(out reply, 10000) ? reply : null;
            }
        }

        [Fact]
        public void UndoRedoSendsExecuteAndUnExecuteToTheEngine()
        {
            var history = new URControl(m_ipc);
            var edit = new EditCommand(m_ipc);

            // Push runs Execute at once, so this first reply answers the initial execution.
            history.Push(edit);
            Assert.Equal("true", edit.NextReply());
            Assert.True(history.CanUndo());

            history.Undo();
            Assert.Equal("true", edit.NextReply());
            Assert.True(history.CanRedo());
            Assert.False(history.CanUndo());

            history.Redo();
            Assert.Equal("true", edit.NextReply());
            // Push executed once, Undo unexecuted once and Redo executed again, giving 2 and 1.
            Assert.Equal(2, edit.Executed);
            Assert.Equal(1, edit.UnExecuted);

            // Dispose empties the history, so nothing is left to undo.
            history.Dispose();
            Assert.False(history.CanUndo());
        }

        [Fact]
        public void UndoHistoryIsCappedAndANewPushDropsRedo()
        {
            URControl history;
            // URControl reads UnReNum when it is built, so the cap of 3 stays in force after the
            // using block restores the setting.
            using (TestConfig.Set("UnReNum", "3"))
            {
                history = new URControl(m_ipc);
            }
            var edits = Enumerable.Range(0, 5).Select(i => new EditCommand(m_ipc)).ToList();
            // Each of the five edits is pushed in order, and every push runs Execute on the
            // engine.
            edits.ForEach(history.Push);

            int undone = 0;
            while (history.CanUndo())
            {
                history.Undo();
                undone++;
            }
            Assert.Equal(3, undone);
            // With a cap of three, only the last three edits (indexes 2, 3, 4) remain; edits 0 and
            // 1 were dropped and were never undone.
            Assert.Equal(new[] { 0, 0, 1, 1, 1 }, edits.Select(e => e.UnExecuted));

            // A new push after undoing clears the redo side of the history.
            history.Push(new EditCommand(m_ipc));
            Assert.False(history.CanRedo());
        }

        [Fact]
        public void CutPictureMakesAThumbnailPerPosition()
        {
            var cutter = new CutPictureService(m_ipc, EPort.MovieMaker, m_log);

            // Asks for frames 0, 25 and 50 at 120x90; the result maps each requested position to
            // its image file.
            var pictures = cutter.GetPics(Guid.NewGuid().ToString("N"), Media.Video, new List<int> { 0, 25, 50 }, 120, 90);

            Assert.Equal(new[] { 0, 25, 50 }, pictures.Keys.OrderBy(k => k));
            using (var image = Image.FromFile(pictures[25]))
            {
                Assert.Equal(new Size(120, 90), image.Size);
            }
        }

        [Fact]
        public void CutPictureGivesNothingWhenTheEngineIsClosed()
        {
            // This port has no engine answering, so the service ends with an empty dictionary
            // rather than throwing.
            var cutter = new CutPictureService(m_ipc, (EPort)1, m_log);

            Assert.Empty(cutter.GetPics(Guid.NewGuid().ToString("N"), Media.Video, new List<int> { 0 }));
        }

        /// <summary>
        /// Each case is file name, expected category, width, height and FpsLength. Lengths count 25
        /// per second: the 1 s moving GIF gives 25, the 2 s AAC gives 50, and still pictures get
        /// 125.
        /// </summary>
        public static IEnumerable<object[]> ImportCases()
        {
            yield return new object[] { "clip.mp4", "Videos", 320, 240, 100 };
            yield return new object[] { "pic.png", "Pictures", 640, 480, 125 };
            yield return new object[] { "icon.ico", "Pictures", 160, 90, 125 };
            yield return new object[] { "moving.gif", "Videos", 80, 60, 25 };
            yield return new object[] { "still.gif", "Pictures", 80, 60, 125 };
            yield return new object[] { "song.mp3", "Music", 0, 0, 75 };
            yield return new object[] { "voice.aac", "Music", 0, 0, 50 };
        }

        /// <summary>
        /// Returns a ready fixture file or generates one with Media.Make from lavfi test-source or
        /// sine arguments; any other name becomes a 2 s AAC tone.
        /// </summary>
        private static string ImportMedia(string name)
        {
            switch (name)
            {
                case "clip.mp4": return Media.Video;
                case "pic.png": return Media.Picture;
                case "icon.ico": return Media.Make(name, "-f lavfi -i testsrc=size=64x64 -frames:v 1");
                case "moving.gif": return Media.Make(name, "-f lavfi -i testsrc=size=80x60:rate=10 -t 1");
                case "still.gif": return Media.Make(name, "-f lavfi -i testsrc=size=80x60 -frames:v 1");
                case "song.mp3": return Media.Mp3;
                default: return Media.Make(name, "-f lavfi -i sine=frequency=500 -t 2 -c:a aac");
            }
        }

        [Theory]
        [MemberData(nameof(ImportCases))]
        public void ImportGivesAModelComputedFromTheFile(string name, string category, int width, int height, int frames)
        {
            string file = ImportMedia(name);

            var model = NewFileOpration().GetModelByFileImport(file, new ThumbManager(m_log, PathUtils.ThumbCachePath));

            Assert.NotNull(model);
            Assert.Equal(category, model.Category);
            Assert.Equal(width, model.Width);
            Assert.Equal(height, model.Height);
            // Allows for encoder rounding: for 100 frames, the range is 100 × 0.9 − 2 = 88 up to
            // 100 × 1.15 + 2 = 117.
            Assert.InRange(model.FpsLength, frames * 0.9 - 2, frames * 1.15 + 2);
            // FileSize is in KB rounded up, e.g. 1500 bytes gives 2.
            Assert.Equal(Math.Ceiling(new FileInfo(file).Length / 1024.0), model.FileSize);
            Assert.Equal(Path.GetFileName(file), model.FileName);
            // Music models carry a waveform bar image instead of a thumbnail.
            if (category != "Music")
            {
                Assert.True(File.Exists(model.ThumImagePath));
            }
            else
            {
                Assert.True(File.Exists(model.BarFile));
            }
        }

        [Fact]
        public void ImportOfAnUnreadableFileGivesNull()
        {
            string broken = Path.Combine(Media.NewFolder("broken"), "broken.mp4");
            // A text body under a video extension, so probing fails and import returns null.
            File.WriteAllText(broken, "not a video");

            Assert.Null(NewFileOpration().GetModelByFileImport(broken, new ThumbManager(m_log, PathUtils.ThumbCachePath)));
        }

        [Fact]
        public void ReadFilesInfoKeepsOneModelPerReadableFile()
        {
            string folder = Media.NewFolder("read");
            var files = new List<string>
            {
                Media.Copy(Media.Video, folder, "clip.mp4"),
                Media.Copy(Media.Picture, folder, "pic.png"),
                Media.Copy(Media.Mp3, folder, "song.mp3"),
                Path.Combine(folder, "missing.mp4")
            };
            var fileOpration = NewFileOpration();

            fileOpration.ReadFilesInfo(files);

            Assert.Equal(new[] { "Videos", "Pictures", "Music" }, fileOpration.materialList.Select(m => m.Category));
            Assert.Equal(320, fileOpration.materialList[0].Width);
            // The video model also gets an ItemImage loaded for display.
            Assert.NotNull(fileOpration.materialList[0].ItemImage);
            Assert.Equal(640, fileOpration.materialList[1].Width);
            // The MP3 runs about 3 s, so 73 to 77 frames at 25 per second.
            Assert.InRange(fileOpration.materialList[2].FpsLength, 73, 77);

            // Clear empties materialList, so the same instance can read a new batch.
            fileOpration.Clear();
            Assert.Empty(fileOpration.materialList);
        }

        [Fact]
        public void PropertiesAndSnapshotsComeFromTheFileThroughTheEngine()
        {
            var fileOpration = NewFileOpration();
            string folder = Media.NewFolder("snap");
            string thumb = Path.Combine(folder, "thumb.png");

            var video = fileOpration.GetProperties(Media.Video, thumb);
            // This overload names the engine port explicitly and passes no thumbnail path.
            var probed = fileOpration.GetProperties(EPort.Probe, Media.Video, null);
            // Writes a snapshot to middle.png as well as returning the video properties.
            var videoOnly = fileOpration.GetVideoProperties(Media.Video, Path.Combine(folder, "middle.png"));
            var audio = fileOpration.GetAudioProperties(Media.Mp3);
            var picture = fileOpration.GetImageProperties(Media.Picture);
            // Writes a snapshot at frame 50; the next call also gives an explicit 64x48 size.
            fileOpration.GetCurrentPicture(Media.Video, Path.Combine(folder, "at50.png"), 50);
            fileOpration.GetCurrentPicture(Media.Video, Path.Combine(folder, "small.png"), 50, 64, 48);
            fileOpration.GetCurrentPicture(EPort.Probe, Media.Video, Path.Combine(folder, "probe.png"), 10);
            // For a picture, the preview path and the out thumbnail path come back equal.
            string preview = fileOpration.GetPicturePreviewPath(Media.Picture, new ThumbManager(m_log, PathUtils.ThumbCachePath), out string previewThumb);

            Assert.Equal(320, video.Video.Width);
            Assert.Equal(100, video.Video.Length);
            // 100 frames at 25 fps give 4 s, reported both as a clock string and as 4000 ms.
            Assert.Equal("00:00:04.00", video.Video.Time);
            Assert.Equal("4000", video.Video.Duration);
            Assert.Equal("h264", probed.Video.CodecName);
            Assert.NotNull(video.Audio);
            Assert.Equal(240, videoOnly.Video.Height);
            // An audio-only file has no video part.
            Assert.Null(audio.Video);
            Assert.InRange(audio.Audio.Length, 73, 77);
            Assert.Equal(480, picture.Picture.Height);
            Assert.True(File.Exists(thumb) && File.Exists(Path.Combine(folder, "middle.png")) && File.Exists(Path.Combine(folder, "probe.png")));
            using (var at50 = Image.FromFile(Path.Combine(folder, "at50.png")))
            using (var small = Image.FromFile(Path.Combine(folder, "small.png")))
            {
                Assert.Equal(new Size(1280, 720), at50.Size);
                Assert.Equal(new Size(64, 48), small.Size);
            }
            Assert.True(File.Exists(preview));
            Assert.Equal(preview, previewThumb);
        }

        [Fact]
        public void MusicLoadsProbedOnceAndCachedAndCanBeDisabled()
        {
            string library = Media.NewFolder("music");
            string pop = Path.Combine(library, "Pop");
            Media.Copy(Media.Mp3, pop, "Sunny.mp3");
            Media.Copy(Media.Mp3, pop, "Rainy.mp3");
            string config = Path.Combine(PathUtils.ConfigAppPath, "music.json");
            Directory.CreateDirectory(PathUtils.ConfigAppPath);
            // Marks Rainy as disabled by its English title, so only Sunny loads from the Pop
            // folder.
            File.WriteAllText(config, "{\"Elements\":[{\"Titles\":{\"en\":\"Rainy\"},\"Enable\":false}]}");
            try
            {
                var loader = new MusicLoader(m_log, NewFileOpration());

                // The subfolder name Pop becomes each song's Category, and the file name without
                // extension becomes its DisplayName.
                var songs = loader.LoadMultipleMaterial(library).ToList();

                var sunny = Assert.Single(songs);
                Assert.Equal("Sunny", sunny.DisplayName);
                Assert.Equal("Pop", sunny.Category);
                Assert.InRange(sunny.FpsLength, 73, 77);
                Assert.True(File.Exists(sunny.BarFile));
                string property = Path.Combine(pop, "Sunny.property");
                // Probing writes a .property cache file beside the song.
                Assert.True(File.Exists(property));

                // Overwriting the cache with Length 42 shows that a later load reads this file
                // instead of probing the MP3 again.
                File.WriteAllText(property, "{\"Audio\":{\"Length\":42,\"Time\":\"00:00:01.17\"}}");
                Assert.Equal(42, loader.LoadSingleMaterial(Path.Combine(pop, "Sunny.mp3")).FpsLength);
            }
            finally
            {
                // Removes the config so other tests see no disabled entries.
                File.Delete(config);
            }
        }

        [Fact]
        public void MusicClientEntriesGiveDownloadedOrNotDownloadedModels()
        {
            string cate = Media.NewFolder("music-cate");
            Media.Copy(Media.Mp3, cate, "Wind.mp3");
            var loader = new MusicLoader(m_log, NewFileOpration());
            // Wind.mp3 is present and loaded once; Rain has no file yet.
            loader.LoadSingleMaterial(Path.Combine(cate, "Wind.mp3"));
            var wind = new ClientCategoryFile { Title = "Wind", CatePath = cate };
            var rain = new ClientCategoryFile { Title = "Rain", CatePath = cate };

            var models = loader.LoadMultipleMaterial(new List<ClientCategoryFile> { wind, rain }).ToList();

            // Models come back in the order of the client entries.
            Assert.Equal(DownloadStates.Downloaded, models[0].DnldState);
            Assert.True(models[0].IsDownload);
            Assert.Equal(DownloadStates.NotDownload, models[1].DnldState);
            // The not-downloaded model keeps the client entry itself as ElementModel.
            Assert.Same(rain, models[1].ElementModel);

            Media.Copy(Media.Mp3, cate, "Rain.mp3");
            loader.LoadSingleMaterial(Path.Combine(cate, "Rain.mp3"));
            // Once Rain.mp3 exists, ReLoadSingleMaterial updates the existing model in place,
            // marking it downloaded and setting its preview path.
            loader.ReLoadSingleMaterial(models[1], cate);
            Assert.Equal(DownloadStates.Downloaded, models[1].DnldState);
            Assert.True(models[1].IsDownload);
            Assert.Equal(Path.Combine(cate, "Rain.mp3"), models[1].PreviewPath);
        }

        /// <summary>
        /// Builds Classic/&lt;name&gt; holding a picture, a webm clip, the effect XML wrapped in a
        /// root element and a play.html page. It returns the folder so tests can remove single
        /// pieces.
        /// </summary>
        private static string CaptionFolder(string library, string name, string effectXml)
        {
            string folder = Path.Combine(library, "Classic", name);
            Directory.CreateDirectory(folder);
            Media.Copy(Media.Picture, folder, name + ".png");
            Media.Copy(Media.Webm, folder, name + ".webm");
            File.WriteAllText(Path.Combine(folder, name + ".xml"), "<root>" + effectXml + "</root>");
            File.WriteAllText(Path.Combine(folder, "play.html"), "<html/>");
            return folder;
        }

        [Fact]
        public void CaptionsLoadWithEffectAndIntroTiming()
        {
            string library = Media.NewFolder("captions");
            // The padded name " fade " comes back trimmed to "fade", and the property element
            // becomes a key in EffectJson.
            CaptionFolder(library, "Plain", "<effect name=\" fade \" sortIndex=\"3\"><property name=\"color\">red</property></effect>");
            // The Guid keeps the resource copy in the shared app folder unique per run.
            string intro = "Intro" + Guid.NewGuid().ToString("N");
            CaptionFolder(library, intro, "<effect name=\"open\" textType=\"VideoHead\"/>");
            // A VideoHead caption takes its preview clip from the app's Text Resource folder; the
            // assertions expect PreviewPath to end with this copy's name.
            Media.Copy(Media.Webm, Path.Combine(PathUtils.AppPath, "Configs", "Templates", "Text", "Resource"), intro + ".webm");
            var loader = new TextLoader(m_log, NewFileOpration());

            // The intro has no sortIndex attribute and sorts ahead of Plain's 3.
            var captions = loader.LoadMultipleMaterial(library).OrderBy(c => c.SortIndex).ToList();

            Assert.Equal(2, captions.Count);
            Assert.Equal("open", captions[0].EffectName);
            // The intro's length, 50 frames or 2 s, is checked against the webm clip.
            Assert.Equal(50, captions[0].FpsLength);
            Assert.Equal("00:00:02.00", captions[0].Duration);
            Assert.EndsWith(intro + ".webm", captions[0].PreviewPath);
            Assert.Equal("fade", captions[1].EffectName);
            Assert.Equal("Classic", captions[1].Category);
            Assert.Equal("red", captions[1].EffectJson["color"]);
            Assert.EndsWith("play.html", captions[1].PlayUrl);
            // Captions that are not intros get an empty PreviewPath.
            Assert.Equal("", captions[1].PreviewPath);

            var downloaded = new ClientCategoryFile { Title = "Plain", CatePath = Path.Combine(library, "Classic", "Plain"), SurfaceDnldState = DownloadStates.Success };
            var pending = new ClientCategoryFile { Title = "Plain", CatePath = downloaded.CatePath, SurfaceDnldState = DownloadStates.NotDownload };
            // Two client entries point at the same folder, but only the one whose surface download
            // succeeded becomes a model.
            var fromClient = Assert.Single(loader.LoadMultipleMaterial(new List<ClientCategoryFile> { downloaded, pending }));
            Assert.Same(downloaded, fromClient.ElementModel);
            Assert.Equal("fade", fromClient.EffectName);
        }

        [Fact]
        public void CaptionIntroReadsItsCachedPropertyFileAndReloadUpdatesTheModel()
        {
            string library = Media.NewFolder("captions");
            string intro = "Outro" + Guid.NewGuid().ToString("N");
            string folder = CaptionFolder(library, intro, "<effect name=\"close\" textType=\"VideoTail\"/>");
            Media.Copy(Media.Webm, Path.Combine(PathUtils.AppPath, "Configs", "Templates", "Text", "Resource"), intro + ".webm");
            var cached = new PropertiesInfo { Video = new VideoProperty { Length = 77, FrameRate = 25, Time = "00:00:03.02" } };
            // Caches properties in protobuf-net form as <name>.property. Its 77 frames and 3.02 s
            // differ from the webm clip, so matching values show the cache was read.
            SerializerFactory.GetSerilizer(SerializerProviderType.ProtobufNet, m_log).Serialize(cached, Path.Combine(folder, intro + ".property"));
            var loader = new TextLoader(m_log, NewFileOpration());
            var model = new MaterialModel();

            loader.ReLoadSingleMaterial(model, folder);

            Assert.Equal("close", model.EffectName);
            Assert.Equal(77, model.FpsLength);
            Assert.Equal("00:00:03.02", model.Duration);
            Assert.Equal(DownloadStates.Success, model.DnldState);
            Assert.True(model.IsDownload);

            var byTypeName = new MaterialModel();
            // A TextLoader built from the type name alone reads the same cached length.
            new TextLoader(MaterialType.Text.ToString()).ReLoadSingleMaterial(byTypeName, folder);
            Assert.Equal(77, byTypeName.FpsLength);
        }

        [Fact]
        public void CaptionsWithoutEffectOrVideoAreLeftOutAndWithoutXmlArePlaceholders()
        {
            string library = Media.NewFolder("captions");
            // No effect element, so the folder is skipped.
            CaptionFolder(library, "NoEffect", "<other name=\"x\"/>");
            // An effect without a name is skipped.
            CaptionFolder(library, "NoName", "<effect sortIndex=\"1\"/>");
            // The XML is fine but the webm is deleted, so the folder is skipped.
            File.Delete(Path.Combine(CaptionFolder(library, "NoVideo", "<effect name=\"x\"/>"), "NoVideo.webm"));
            // Only the XML is removed; this folder still yields a model, as a placeholder that is
            // not downloaded.
            File.Delete(Path.Combine(CaptionFolder(library, "NoXml", "<effect name=\"x\"/>"), "NoXml.xml"));
            // Unclosed XML is skipped as well.
            CaptionFolder(library, "Malformed", "<effect name=\"x\">");
            var loader = new TextLoader(m_log, NewFileOpration());

            var placeholder = Assert.Single(loader.LoadMultipleMaterial(library));

            Assert.Equal("NoXml", placeholder.DisplayName);
            Assert.False(placeholder.IsDownload);
            Assert.Equal(DownloadStates.None, placeholder.DnldState);
        }

        [Fact]
        public void PlaybackCommandsReachTheEngineAndProgressReportsItsFrames()
        {
            var progress = new ConcurrentQueue<PlayProgressInfo>();
            // Opens the engine's movie at 640x360; the 0 is passed through as given.
            var player = new PlayManager(EPort.MovieMaker, m_ipc, m_log, 0, 640, 360);
            player.OnPlayProgressChanged += (s, p) => progress.Enqueue(p);

            Assert.True(player.Play());
            // Waits until playback has visibly advanced past frame 5.
            Assert.True(Wait.Until(() => progress.Any(p => p.CurrentFrameNo > 5)));
            Assert.Equal(PlayStatus.Play, player.Status);
            Assert.True(player.Pause());
            Assert.Equal(PlayStatus.Pause, player.Status);

            Assert.True(player.Seek(100, MovieCommand.PreSeek));
            // The seek reports its frame through the progress event, and 100 frames are 4 s at 25
            // fps.
            Assert.Equal(100, progress.Last().CurrentFrameNo);
            Assert.Equal("00:00:04.00", player.CurrentTimeStr);
            // Next and Back step one frame each way from the seek position.
            player.Next();
            Assert.Equal(101, player.CurrentFrameNo);
            player.Back();
            Assert.Equal(100, player.CurrentFrameNo);
            Assert.Equal(249, player.TotalFrameNo);
            Assert.Equal("00:00:10.00", player.TotalTimeStr);
            Assert.Equal(100, player.ExportCurrentPos);
            Assert.Equal(249, player.ExportTotalFrame);
            Assert.True(player.ResizeWin(800, 450));
            Assert.True(player.SetVolume(0.5));

            // Stop reports frame 0 both through progress and on the manager.
            Assert.True(player.Stop());
            Assert.Equal(0, progress.Last().CurrentFrameNo);
            Assert.Equal(0, player.CurrentFrameNo);

            // Restarting at frame 200 reports that frame and keeps the 800 width set by ResizeWin.
            player.RePlay(-1, -1, 200, false);
            Assert.Equal(200, progress.Last().CurrentFrameNo);
            Assert.Equal(800, player.PlayWidth);
            // Reopening the movie resets the position to frame 0.
            player.OpenMovie(0, 640, 360, "atsc_450p_25");
            Assert.Equal(0, player.CurrentFrameNo);
        }

        [Fact]
        public void PlaybackStopsAtTheLastFrame()
        {
            var statuses = new ConcurrentQueue<PlayStatus>();
            var player = new PlayManager(EPort.MovieMaker, m_ipc, m_log, 0, 640, 360);
            player.OnPlayStatusChanged += (s, status) => statuses.Enqueue(status);
            // running counts handler calls in progress; overlaps counts calls that began while
            // another was still running.
            int running = 0, overlaps = 0;
            player.OnPlayProgressChanged += (s, p) =>
            {
                // A listener slower than the 100 ms tick.
                if (Interlocked.Increment(ref running) > 1)
                {
                    Interlocked.Increment(ref overlaps);
                }
                Thread.Sleep(250);
                Interlocked.Decrement(ref running);
            };

            // Starts 9 frames before the last frame, 249, so play runs out within about half a
            // second.
            player.Play(240);

            Assert.True(Wait.Until(() => statuses.Contains(PlayStatus.Stop), 5));
            // Each handler call sleeps 250 ms, longer than the tick, yet no two calls overlapped,
            // so progress events are delivered one at a time.
            Assert.Equal(0, overlaps);
            // Reaching the end raises Stop exactly once.
            Assert.Single(statuses, PlayStatus.Stop);
            // After stopping at the end, the engine position returns to frame 0.
            Assert.True(Wait.Until(() => m_ipc.Send(EPort.MovieMaker, m_ipc.BuildCommand(MovieCommand.GetCurrentFrame)).ToInt() == 0, 5));
        }

        [Fact]
        public void PreviewBatchSeekMovesTheEngineToTheLastFrameAndResumesPlay()
        {
            var progress = new ConcurrentQueue<PlayProgressInfo>();
            // The total is set directly; 249 frames show as 10 s.
            var preview = new PreviewManager(m_ipc, EPort.MovieMaker, m_log, 0, 640, 360) { TotalFrameNo = 249 };
            preview.OnPlayProgressChanged += (s, p) => progress.Enqueue(p);

            preview.Play();
            Assert.True(Wait.Until(() => progress.Any(p => p.CurrentFrameNo > 5)));
            Assert.Equal("00:00:10.00", preview.TotalTimeStr);

            // BatchSeekBegin pauses play so the following seeks only move the position.
            preview.BatchSeekBegin();
            Assert.Equal(PlayStatus.Pause, preview.Status);
            preview.BatchSeek(120);
            preview.BatchSeek(150);
            // Ending the batch moves the engine to the last requested frame, 150, and resumes
            // play. That is why the engine frame can already be a little past 150.
            preview.BatchSeekEnd();

            Assert.Equal(PlayStatus.Play, preview.Status);
            int engineFrame = m_ipc.Send(EPort.MovieMaker, m_ipc.BuildCommand(MovieCommand.GetCurrentFrame)).ToInt();
            Assert.InRange(engineFrame, 150, 175);
            Assert.InRange(preview.ExportCurrentPos, 150, 200);
            Assert.Equal(249, preview.ExportTotalFrame);

            preview.Pause();
            // The seek reaches the engine asynchronously, so the test polls until the engine
            // reports frame 60.
            preview.Seek(60, MovieCommand.PreSeek, true);
            Assert.True(Wait.Until(() => m_ipc.Send(EPort.MovieMaker, m_ipc.BuildCommand(MovieCommand.GetCurrentFrame)).ToInt() == 60));
            preview.Next();
            Assert.Equal(61, preview.CurrentFrameNo);
            preview.Stop();
            Assert.Equal(0, progress.Last().CurrentFrameNo);
        }

        [Fact]
        public void SplitCutsTheFramesIntoANewFile()
        {
            var split = new SplitTrimService();

            // Cuts frames 25 to 75 of the clip into a new file.
            split.SplitVideo(25, 75, Media.Video);

            // In the slice tuple, Item1 and Item2 are the start and end frames and Item4 is the
            // new file, stored under the split cache folder.
            var slice = Assert.Single(split.VideoSliceSource);
            Assert.Equal(25, slice.Item1);
            Assert.Equal(75, slice.Item2);
            Assert.StartsWith(SplitThumbCacheManager.CacheFolder, slice.Item4);
            var info = NewFileOpration().GetVideoProperties(slice.Item4, null);
            // 75 − 25 gives about 50 frames, with a frame of slack either way.
            Assert.InRange(info.Video.Length, 49, 52);
        }
    }
}
