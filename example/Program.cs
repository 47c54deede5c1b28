using System;
using System.Threading;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.LogFactory.ITF;

namespace Example
{
    /// <summary>
    /// Imports the media files named on the command line and plays the engine's timeline briefly.
    /// Start the engine (or its stand-in) first.
    /// </summary>
    public static class Program
    {
        private class ConsoleLog : ILog
        {
            public void Log(LogType type, string message, Exception ex = null)
            {
                Console.WriteLine($"[{type}] {message} {ex?.Message}");
            }
        }

        public static void Main(string[] args)
        {
            var logger = new ConsoleLog();
            var ipcContainer = new IPCContainer();
            var fileOpration = new FileOprationImpl(logger, ipcContainer);
            var thumbManager = new ThumbManager(logger, PathUtils.ThumbCachePath);

            foreach (string file in args)
            {
                var model = fileOpration.GetModelByFileImport(file, thumbManager);
                Console.WriteLine(model == null
                    ? $"{file}: not readable"
                    : $"{file}: {model.Category} {model.Width}x{model.Height}, {model.FpsLength} frames, {model.Duration}, {model.FileSize} KB, thumbnail {model.ThumImagePath}");
            }

            var player = new PlayManager(EPort.MovieMaker, ipcContainer, logger, 0, 640, 360);
            player.OnPlayProgressChanged += (sender, progress) =>
                Console.WriteLine($"progress: frame {progress.CurrentFrameNo}/{progress.TotalFrameNo} {progress.CurrentTimeStr} of {progress.TotalTimeStr}");
            player.OnPlayStatusChanged += (sender, status) => Console.WriteLine($"status: {status}");
            player.Play();
            Thread.Sleep(1000);
            player.Pause();
            player.Stop();
        }
    }
}
