/*
 * Covers service helpers that need no engine: the LUT list, audio detection, rotate/flip layout
 * matching, the split thumbnail cache, the task queue, thumbnail and EXIF orientation handling,
 * user configuration and preferences, security logging and the GA recorder. Several of these are
 * static and keep state in files under PathUtils folders, so tests write their inputs there and a
 * few restore state in finally blocks. The Engine collection keeps this class from running in
 * parallel with the others that use the same folders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Utls;
using MovieMaker.Models;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.ResourceUpdateModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MovieMaker.Bll.Tests
{
    [Collection("Engine")]
    public class LibraryTests
    {
        [Fact]
        public void CubeLutListStartsWithNoneThenEveryCubeFile()
        {
            string folder = Path.Combine(PathUtils.AppPath, "ResCache", "CubeLUTFiles");
            Directory.CreateDirectory(folder);
            // Only .cube files are listed; notes.txt is there to be ignored.
            File.WriteAllText(Path.Combine(folder, "warm.cube"), "LUT_3D_SIZE 2");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a lut");

            var luts = CubeLUTFilesService.GetLutsCache();
            // A cube file added by path is keyed by its name without extension.
            CubeLUTFilesService.AddToCache("/data/cold.cube");

            Assert.Equal(new[] { "None", "warm" }, luts.Select(l => l.Label));
            // List values are paths relative to the app folder, written with forward slashes.
            Assert.Equal("ResCache/CubeLUTFiles/warm.cube", luts[1].Value);
            Assert.Equal("/data/cold.cube", CubeLUTFilesService.GetCache()["cold"]);
        }

        [Fact]
        public void ContainAudioOnlyForModelWithBarFile()
        {
            Assert.True(MediaInfoHelper.ContainAudio(new MaterialModel { BarFile = "bar.png" }));
            Assert.False(MediaInfoHelper.ContainAudio(new MaterialModel { BarFile = "" }));
            // A null model reports no audio instead of failing.
            Assert.False(MediaInfoHelper.ContainAudio(null));
        }

        [Fact]
        public void RotateFlipMatchFindsTheCommandsThatProduceALayout()
        {
            var manager = new RotateFlipStateManager();
            var points = manager.GetOrgState();
            // Rotates the corner points 90° counter-clockwise about the center, then mirrors them
            // horizontally; Match must find command sets giving that layout.
            manager.RotateUnWishClock(new MyPoint(0, 0, "center"), 90, points);
            manager.AddFlipH(points);

            var matches = manager.Match(points).ToList();

            Assert.Contains(matches, c => c.Angle == 90 && c.FlipH == 1 && c.FlipV == 0);
            // A plain 90° rotation gives a different layout, so it must never appear.
            Assert.All(matches, c => Assert.False(c.Angle == 90 && c.FlipH == 0 && c.FlipV == 0));
            Assert.Contains(manager.Match(manager.GetOrgState()), c => c.Angle == 0 && c.FlipH == 0 && c.FlipV == 0);
        }

        [Fact]
        public void RotateFlipUnknownLayoutMatchesNothing()
        {
            var manager = new RotateFlipStateManager();
            var points = manager.GetOrgState();
            // Swapping the names pairwise gives a layout that a horizontal flip produces.
            points[0].Name = "B";
            points[1].Name = "A";
            points[2].Name = "D";
            points[3].Name = "C";
            Assert.Contains(manager.Match(points), c => c.FlipH == 1);

            // Two corners named A cannot come from any rotation or flip, so nothing matches.
            points[2].Name = "A";
            Assert.Empty(manager.Match(points));
        }

        [Fact]
        public void SplitThumbCacheAddsReadsRemovesAndClears()
        {
            // A stray file not registered in the cache; Clear must still delete it.
            File.WriteAllText(Path.Combine(SplitThumbCacheManager.CacheFolder, "old.png"), "x");
            SplitThumbCacheManager.Add("clip", "thumb.png");
            Assert.Equal("thumb.png", SplitThumbCacheManager.GetCache("clip"));
            SplitThumbCacheManager.Remove("clip");
            // After Remove, a lookup gives null rather than throwing.
            Assert.Null(SplitThumbCacheManager.GetCache("clip"));

            SplitThumbCacheManager.Add("clip", "thumb.png");
            SplitThumbCacheManager.Clear();

            Assert.Null(SplitThumbCacheManager.GetCache("clip"));
            Assert.Empty(Directory.GetFiles(SplitThumbCacheManager.CacheFolder));
        }

        [Fact]
        public void TaskQueueRunsOnlyTheNewestItemAfterTheRunningOne()
        {
            var ran = new List<int>();
            var release = new ManualResetEventSlim();
            var completed = new ManualResetEventSlim();
            string result = null;
            var queue = new TaskQueueManager<int>(new TestLog());
            // The action blocks on release, so item 1 is still running while the later items
            // arrive.
            queue.QueueAction = item =>
            {
                lock (ran) { ran.Add(item); }
                release.Wait();
                return "done " + item;
            };
            queue.QueueCompleted += (s, e) => { result = e.Result; completed.Set(); };

            // Waits until item 1 has started before queueing more, so 2 and 3 arrive while it is
            // blocked.
            queue.EnqueueQueue(1);
            Assert.True(Wait.Until(() => { lock (ran) { return ran.Count == 1; } }));
            queue.EnqueueQueue(2);
            queue.EnqueueQueue(3);
            release.Set();

            Assert.True(completed.Wait(5000));
            Assert.Equal("done 3", result);
            // Item 2 was replaced by 3 before it ran, so only 1 and 3 executed, and the completion
            // carries 3's result.
            Assert.Equal(new[] { 1, 3 }, ran);
        }

        [Fact]
        public void ThumbManagerShrinksLargeCopiesSmallAndEmptiesItsCache()
        {
            var log = new TestLog();
            var thumbs = new ThumbManager(log, Media.NewFolder("thumbs"));

            // A large image is shrunk to 1920x800, while a small one is copied byte for byte.
            string big = thumbs.GetThumb(Media.BigPicture, ImageFormat.Png);
            string small = thumbs.GetThumb(Media.Picture, ImageFormat.Png);

            using (var image = Image.FromFile(big))
            {
                Assert.Equal(new Size(1920, 800), image.Size);
            }
            Assert.Equal(File.ReadAllBytes(Media.Picture), File.ReadAllBytes(small));
            // GetThumbTem gives a result only for images that need shrinking.
            Assert.NotEmpty(thumbs.GetThumbTem(Media.BigPicture, ImageFormat.Png));
            Assert.Empty(thumbs.GetThumbTem(Media.Picture, ImageFormat.Png));
            // A missing source gives an empty string, not an exception.
            Assert.Equal("", thumbs.GetThumb("/no/such/file.png", ImageFormat.Png));

            thumbs.DeleteCache();

            Assert.False(File.Exists(big));
            Assert.False(File.Exists(small));
        }

        [Fact]
        public void ThumbManagerAppliesExifOrientationAndDerivesMissingSide()
        {
            var thumbs = new ThumbManager(new TestLog(), Media.NewFolder("thumbs"));
            var jpeg = new MemoryStream();
            using (var bitmap = new Bitmap(40, 20))
            {
                bitmap.Save(jpeg, ImageFormat.Jpeg);
            }
            // An EXIF block whose one entry is orientation 6 (rotate 90), put right after SOI.
            byte[] exif = { 0xFF, 0xE1, 0, 34, 0x45, 0x78, 0x69, 0x66, 0, 0, 0x49, 0x49, 42, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0 };
            string path = Path.Combine(Media.NewFolder("exif"), "rotated.jpg");
            // Inserts the EXIF block right after the 2-byte JPEG start marker.
            File.WriteAllBytes(path, jpeg.ToArray().Take(2).Concat(exif).Concat(jpeg.ToArray().Skip(2)).ToArray());

            using (var image = Image.FromFile(path))
            {
                // Rotates the image in place and removes the orientation tag 0x0112.
                thumbs.OrientationImage(image);

                Assert.Equal(new Size(20, 40), image.Size);
                Assert.DoesNotContain(0x0112, image.PropertyIdList);
                // A height of 0 is derived from the aspect ratio: the 20x40 image at width 10
                // gives height 20.
                using (var thumbnail = thumbs.GetThumbnail(image, 10, 0))
                {
                    Assert.Equal(new Size(10, 20), thumbnail.Size);
                }
            }
        }

        [Fact]
        public void UserConfigKeepsEveryKeySet()
        {
            // Two separate instances each set one key; the file must keep both, so each Set merges
            // into the saved JSON.
            new UserConfig().Set("volume", 7);
            new UserConfig().Set("theme", "dark");

            var saved = JObject.Parse(File.ReadAllText(Path.Combine(PathUtils.CachePath, "userconfig.json")));
            Assert.Equal(7, (int)saved["volume"]);
            Assert.Equal("dark", (string)saved["theme"]);
        }

        [Fact]
        public void UserPreferencesAreCreatedReadAndUpdated()
        {
            // The first Read creates the preferences file with its defaults.
            Assert.Equal("True", UserPreferencesService.Read("/UserPreferences/ShowAD", "Value"));
            Assert.True(File.Exists(PathUtils.UserPreferencesCachePath));
            UserPreferencesService.ShowAD = false;
            Assert.Equal("False", UserPreferencesService.Read("/UserPreferences/ShowAD", "Value"));
            Assert.Contains("Value=\"False\"", File.ReadAllText(PathUtils.UserPreferencesCachePath));

            UserPreferencesService.Update("/UserPreferences/ShowAD", "ValidUntil", "2030-01-01");
            // Setting ShowAD after Update keeps the other attribute already written to the file.
            UserPreferencesService.ShowAD = true;

            Assert.Contains("ValidUntil=\"2030-01-01\"", File.ReadAllText(PathUtils.UserPreferencesCachePath));
            Assert.Equal("True", UserPreferencesService.Read("/UserPreferences/ShowAD", "Value"));

            // A preferences file that cannot be written leaves the defaults in memory.
            File.Delete(PathUtils.UserPreferencesCachePath);
            // A directory at the file's path makes the preferences file impossible to write.
            Directory.CreateDirectory(PathUtils.UserPreferencesCachePath);
            try
            {
                // Reruns the static constructor so the service reloads under the unwritable path.
                typeof(UserPreferencesService).TypeInitializer.Invoke(null, null);
                Assert.Equal("True", UserPreferencesService.Read("/UserPreferences/ShowAD", "Value"));
            }
            finally
            {
                Directory.Delete(PathUtils.UserPreferencesCachePath);
                // Runs the static constructor again once the directory is gone, so later tests get
                // a normal preferences file.
                typeof(UserPreferencesService).TypeInitializer.Invoke(null, null);
            }
        }

        [Fact]
        public void SecurityRoleReportsAdminStateAndLogsAclChanges()
        {
            var log = new TestLog();
            var security = new SecurityRoleManager(log);
            string folder = Media.NewFolder("acl");
            string file = Path.Combine(folder, "a.txt");
            File.WriteAllText(file, "x");

            // The results of these calls are not checked; the test only looks for their log lines.
            security.IsAdministrator();
            security.SetDirectorySecurity(folder);
            security.SetFileSecurity(file);

            Assert.Contains(log.Lines, l => l.Contains("current environment control"));
            Assert.Contains(log.Lines, l => l.Contains("set " + folder + " security"));
            Assert.Contains(log.Lines, l => l.Contains("set " + file + " security"));
        }

        [Fact]
        public async Task RecordGAOpensBrowserAndStartsTrackingHelperWithCefTag()
        {
            var record = new RecordGAImpl(new TestLog());

            record.DisplayRecord("http://localhost/page?a=1");
            // The tracking URL already has a query, so the web_tool and cef_version parameters are
            // appended with &.
            await record.HideRecordAsync("http://localhost/track?id=2");

            Assert.True(Wait.Until(() => EngineFixture.Record("browser").Contains("http://localhost/page?a=1")));
            Assert.Contains("http://localhost/track?id=2&web_tool=cef&cef_version=", EngineFixture.Record("experience"));
        }
    }
}
