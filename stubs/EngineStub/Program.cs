// Stand-in for the media engine, the separate renderer program that the library drives over TCP.
// It is not the engine: it listens on the EPort ports, answers one reply line per JSON command
// line, measures and draws from files with ffprobe/ffmpeg, and keeps a plain player clock over
// a timeline of N frames (N from the command line, default 250) at 25 frames a second.
// Every command it receives is printed, one line each.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MovieMaker.Communication;
using MovieMaker.Common.Utls;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EngineStub
{
    public static class Program
    {
        private const double Fps = 25.0;
        private static readonly object Gate = new object();
        private static int s_totalFrames;
        private static int s_position;
        private static bool s_playing;
        private static DateTime s_playStartedAt;
        private static int s_playStartPosition;

        public static void Main(string[] args)
        {
            s_totalFrames = args.Length > 0 ? int.Parse(args[0]) : 250;
            foreach (EPort port in Enum.GetValues(typeof(EPort)))
            {
                var listener = new TcpListener(IPAddress.Loopback, (int)port);
                listener.Start();
                new Thread(() => Accept(listener, port)) { IsBackground = true }.Start();
            }

            Console.WriteLine($"engine stub: listening, timeline of {s_totalFrames} frames");
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Accept(TcpListener listener, EPort port)
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Serve(client, port));
            }
        }

        private static void Serve(TcpClient client, EPort port)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line = reader.ReadLine();
                if (line == null)
                {
                    return;
                }

                string reply;
                try
                {
                    reply = Handle(JObject.Parse(line), port);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{port}: failed: {ex.Message}");
                    reply = string.Empty;
                }

                byte[] bytes = Encoding.UTF8.GetBytes(reply + "\n");
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static string Handle(JObject request, EPort port)
        {
            var item = (JObject)request["Commands"][0];
            var command = (MovieCommand)Enum.Parse(typeof(MovieCommand), (string)item["Command"]);
            var content = item["Content"] as JObject;
            Console.WriteLine($"{port}: {command} {content?.ToString(Formatting.None)}");

            switch (command)
            {
                case MovieCommand.CommandProperties:
                    return Probe(content.ToObject<Property>());
                case MovieCommand.CommandCutPic:
                    return CutPicture(content.ToObject<SnapPicContent>()).ToString().ToLower();
                case MovieCommand.SCREENSHOT:
                    return Screenshots(content.ToObject<ThumbContent>()).ToString().ToLower();
            }

            lock (Gate)
            {
                int current = CurrentFrame();
                switch (command)
                {
                    case MovieCommand.OpenMovie:
                    case MovieCommand.Stop:
                        MoveTo(0, false);
                        break;
                    case MovieCommand.Play:
                        MoveTo(current, true);
                        break;
                    case MovieCommand.Pause:
                        MoveTo(current, false);
                        break;
                    case MovieCommand.PreSeek:
                    case MovieCommand.SEEK:
                        MoveTo((int)content["Position"], s_playing);
                        break;
                    case MovieCommand.RePlay:
                        MoveTo((int)content["Position"], (bool)content["AutoPlay"]);
                        break;
                    case MovieCommand.Next:
                        MoveTo(current + 1, false);
                        break;
                    case MovieCommand.Back:
                        MoveTo(current - 1, false);
                        break;
                    case MovieCommand.Active:
                        return s_playing.ToString().ToLower();
                    case MovieCommand.GetCurrentFrame:
                    case MovieCommand.ExportCurMapPos:
                        return current.ToString();
                    case MovieCommand.GetTotalTimeFrame:
                    case MovieCommand.ExportTotalFrame:
                        return s_totalFrames.ToString();
                    case MovieCommand.GetTotalTimeStr:
                        return FrameUtil.ConvertToFrameString(s_totalFrames);
                    case MovieCommand.GETCURRENTTIMESTR:
                        return FrameUtil.ConvertToFrameString(current);
                }
            }

            return "true";
        }

        /// <summary>
        /// The frame the clock shows; playing stops at the last frame.
        /// </summary>
        private static int CurrentFrame()
        {
            if (s_playing)
            {
                int frame = s_playStartPosition + (int)((DateTime.UtcNow - s_playStartedAt).TotalSeconds * Fps);
                if (frame >= s_totalFrames - 1)
                {
                    MoveTo(s_totalFrames - 1, false);
                }
                else
                {
                    return frame;
                }
            }

            return s_position;
        }

        private static void MoveTo(int frame, bool playing)
        {
            s_position = Math.Max(0, Math.Min(frame, s_totalFrames - 1));
            s_playing = playing;
            s_playStartPosition = s_position;
            s_playStartedAt = DateTime.UtcNow;
        }

        private static string Probe(Property request)
        {
            string json = Run("ffprobe", $"-v error -print_format json -show_streams -show_format \"{LocalPath(request.FileName)}\"");
            if (string.IsNullOrWhiteSpace(json))
            {
                return string.Empty;
            }

            var probe = JObject.Parse(json);
            var streams = (probe["streams"] as JArray ?? new JArray()).Cast<JObject>().ToList();
            var video = streams.FirstOrDefault(s => (string)s["codec_type"] == "video" && (int?)s["disposition"]?["attached_pic"] != 1);
            var audio = streams.FirstOrDefault(s => (string)s["codec_type"] == "audio");
            double seconds = ParseDouble((string)probe["format"]?["duration"]);
            var info = new PropertiesInfo();

            if (request.FileType == "PICTURES")
            {
                if (video == null)
                {
                    return string.Empty;
                }
                info.Picture = new PictureProperty { Width = (int)video["width"], Height = (int)video["height"] };
                return JsonConvert.SerializeObject(info);
            }

            int frames = (int)Math.Round(seconds * Fps);
            string milliseconds = ((long)Math.Round(seconds * 1000)).ToString();
            if (request.FileType != "MUSIC" && video != null)
            {
                string[] rate = ((string)video["avg_frame_rate"] ?? "0/0").Split('/');
                double frameRate = ParseDouble(rate[1]) > 0 ? ParseDouble(rate[0]) / ParseDouble(rate[1]) : Fps;
                info.Video = new VideoProperty
                {
                    Width = (int)video["width"],
                    Height = (int)video["height"],
                    FrameRate = frameRate,
                    Length = Math.Max(frames, 1),
                    Time = FrameUtil.ConvertToFrameString(Math.Max(frames, 1)),
                    Duration = milliseconds,
                    CodecName = (string)video["codec_name"]
                };
            }

            if (audio != null)
            {
                info.Audio = new AudioProperty
                {
                    Length = frames,
                    Time = FrameUtil.ConvertToFrameString(frames),
                    Duration = milliseconds,
                    BarFile = DrawWave(LocalPath(request.FileName))
                };
            }

            return info.Video == null && info.Audio == null ? string.Empty : JsonConvert.SerializeObject(info);
        }

        /// <summary>
        /// The audio bar: the waveform drawn by ffmpeg into a PNG beside the stub's other output.
        /// </summary>
        private static string DrawWave(string file)
        {
            string folder = Path.Combine(Path.GetTempPath(), "engine-stub-bars");
            Directory.CreateDirectory(folder);
            string bar = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
            Run("ffmpeg", $"-nostdin -y -v error -i \"{file}\" -filter_complex showwavespic=s=640x60 -frames:v 1 \"{bar}\"");
            return File.Exists(bar) ? bar : string.Empty;
        }

        private static bool CutPicture(SnapPicContent request)
        {
            string size = !string.IsNullOrEmpty(request.Width) && !string.IsNullOrEmpty(request.Height)
                ? $"{request.Width}x{request.Height}"
                : ProfileSize(request.Profile);
            return Snapshot(LocalPath(request.FileName), request.Position, Fps, size, LocalPath(request.OutFile));
        }

        private static bool Screenshots(ThumbContent request)
        {
            string size = $"{request.Profile.Width}x{request.Profile.Height}";
            return request.Position.All(p => Snapshot(LocalPath(request.FileName), p, request.Profile.FrameRate, size, Path.Combine(LocalPath(request.OutDir), p + ".png")));
        }

        private static bool Snapshot(string file, int position, double frameRate, string size, string outFile)
        {
            string seconds = (position / frameRate).ToString(CultureInfo.InvariantCulture);
            string scale = string.IsNullOrEmpty(size) ? string.Empty : $"-s {size}";
            Run("ffmpeg", $"-nostdin -y -v error -ss {seconds} -i \"{file}\" -frames:v 1 {scale} \"{outFile}\"");
            return File.Exists(outFile);
        }

        /// <summary>
        /// Profile names carry their height, such as hdv_720_25p; the width is 16:9 of it.
        /// </summary>
        private static string ProfileSize(string profile)
        {
            var match = Regex.Match(profile ?? string.Empty, @"_(\d+)p?(_|$)");
            if (!match.Success)
            {
                return string.Empty;
            }

            int height = int.Parse(match.Groups[1].Value);
            return $"{height * 16 / 9 / 2 * 2}x{height}";
        }

        /// <summary>
        /// The library names files as on Windows; here they are read with '/' separators.
        /// </summary>
        private static string LocalPath(string path)
        {
            return path?.Replace('\\', '/');
        }

        private static double ParseDouble(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static string Run(string program, string args)
        {
            var startInfo = new ProcessStartInfo(program, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    Console.WriteLine($"{program} failed: {error.Result.Trim()}");
                    return string.Empty;
                }
                return output;
            }
        }
    }
}
