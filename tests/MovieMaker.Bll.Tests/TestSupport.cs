/*
 * Shared helpers for the template tests. They provide a log that collects lines, app-setting
 * overrides restored on dispose, ffmpeg-generated media cached in a fixed temp folder, a polling
 * helper, and an xUnit collection fixture. The fixture starts the engine stub under mono and sets
 * environment variables so helper-program stubs write records into a fresh folder. Test
 * parallelization is turned off for the whole assembly, since tests share the config file, process
 * environment, engine and media folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.LogFactory.ITF;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MovieMaker.Bll.Tests
{
    public class TestLog : ILog
    {
        /// <summary>
        /// A concurrent queue lets lines be added from any thread while a test reads them.
        /// </summary>
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public void Log(LogType type, string message, Exception ex = null)
        {
            // With no exception the line ends in a trailing space.
            Lines.Enqueue($"{type} {message} {ex?.Message}");
        }
    }

    /// <summary>
    /// Sets app settings in the test's own config file, as the services read it at each use;
    /// disposing restores the old values.
    /// </summary>
    public sealed class TestConfig : IDisposable
    {
        /// <summary>
        /// Maps each key to its value before Set, which is null when the key did not exist.
        /// </summary>
        private readonly Dictionary<string, string> m_old = new Dictionary<string, string>();

        private TestConfig(params string[] keyValues)
        {
            // keyValues alternates key and value, so its length must be even.
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                m_old[keyValues[i]] = Write(keyValues[i], keyValues[i + 1]);
            }
        }

        public static TestConfig Set(params string[] keyValues) => new TestConfig(keyValues);

        public void Dispose()
        {
            foreach (var item in m_old)
            {
                Write(item.Key, item.Value);
            }
        }

        private static string Write(string key, string value)
        {
            // Each write opens, edits and saves the executable's config file, so services that
            // read settings at use see the change at once. Removing the key before adding it keeps
            // the add from merging with an existing value.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string old = config.AppSettings.Settings[key]?.Value;
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            config.Save();
            return old;
        }
    }

    /// <summary>
    /// Media files made by ffmpeg once per run.
    /// </summary>
    public static class Media
    {
        /// <summary>
        /// The folder name is fixed, so media made by an earlier run are found and reused.
        /// </summary>
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mm-test-media")).FullName;

        public static string Video => Make("clip.mp4", "-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440 -t 4 -pix_fmt yuv420p -shortest");
        public static string Webm => Make("caption.webm", "-f lavfi -i testsrc=size=160x120:rate=25 -t 2");
        public static string Picture => Make("pic.png", "-f lavfi -i testsrc=size=640x480 -frames:v 1");
        public static string BigPicture => Make("big.jpg", "-f lavfi -i testsrc=size=3840x1600 -frames:v 1");
        public static string Mp3 => Make("song.mp3", "-f lavfi -i sine=frequency=300 -t 3");

        /// <summary>
        /// ffmpeg runs only when the file is missing. -nostdin keeps it off the console, -y
        /// overwrites, and -v error limits output to errors.
        /// </summary>
        public static string Make(string name, string ffmpegArgs)
        {
            string path = Path.Combine(Folder, name);
            if (!File.Exists(path))
            {
                Run("ffmpeg", $"-nostdin -y -v error {ffmpegArgs} \"{path}\"");
            }
            return path;
        }

        public static string Copy(string source, string folder, string name)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.Copy(source, path, true);
            return path;
        }

        public static string Run(string program, string args)
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // the child while the parent waits.
            var process = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public static string NewFolder(string name)
        {
            // The GUID suffix gives every call a distinct folder under the media folder.
            string path = Path.Combine(Folder, name + "-" + Guid.NewGuid().ToString("N"));
            return Directory.CreateDirectory(path).FullName;
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Polls every 50 ms. The condition is checked at least once even with zero seconds, and
        /// the method returns false only after a check made past the deadline.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// Starts the engine stand-in (unless one is already listening) and points the helper-program
    /// stand-ins at a fresh record folder.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        private readonly Process m_engine;

        public EngineFixture()
        {
            // Variables set here are inherited by processes started later in this run. Putting
            // AppPath first on PATH makes a stub such as explorer resolve before any system
            // program of that name.
            RecordDir = Directory.CreateDirectory(Path.Combine(Media.Folder, "records-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("STUB_RECORD_DIR", RecordDir);
            Environment.SetEnvironmentVariable("BROWSER", Path.Combine(PathUtils.AppPath, "browser"));
            Environment.SetEnvironmentVariable("PATH", PathUtils.AppPath + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            var ipc = new IPCContainer();
            // The stub starts only when the MovieMaker port is closed, and the constructor then
            // waits up to 15 seconds for the iMovieMaker port to open.
            if (ipc.IsClosed(EPort.MovieMaker))
            {
                m_engine = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(PathUtils.AppPath, "EngineStub.exe")}\" 250")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // An empty handler with BeginOutputReadLine keeps draining the stub's redirected
                // output so its writes never block.
                m_engine.OutputDataReceived += (s, e) => { };
                m_engine.BeginOutputReadLine();
                Wait.Until(() => !ipc.IsClosed(EPort.iMovieMaker));
            }
        }

        /// <summary>
        /// Static so tests can read records without a reference to the fixture instance.
        /// </summary>
        public static string RecordDir { get; private set; }

        public static string Record(string name)
        {
            string path = Path.Combine(RecordDir, name + ".log");
            // A missing record reads as empty, so Contains checks simply keep polling until the
            // stub writes it.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public void Dispose()
        {
            // Only an engine this fixture started is killed. One that was already listening is
            // left running.
            if (m_engine != null && !m_engine.HasExited)
            {
                m_engine.Kill();
            }
        }
    }

    /// <summary>
    /// Binds the "Engine" name to one EngineFixture instance shared by every test class in that
    /// collection.
    /// </summary>
    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture>
    {
    }
}
