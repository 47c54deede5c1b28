/*
 * Integration tests for crash-log packing and upload, device info, old-log cleanup, first-run
 * detection, slow-run reports over FTP and usage-data recording. They work on real files under the
 * PathUtils folders and switch settings with TestConfig.Set inside using blocks. Work that may
 * finish later, such as a helper start or a file removal, is checked by polling with Wait.Until
 * rather than on return. A helper's run is detected by clearing its record with ClearRecord and
 * then waiting for "ran" in EngineFixture.Record.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.EnumType;
using Xunit;

namespace MovieMaker.Bll.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, which these tests need because they
    /// share ZipDir, the log and cache folders and the helper records.
    /// </summary>
    [Collection("Engine")]
    public class DataJobTests
    {
        private readonly TestLog m_log = new TestLog();
        private static readonly string ZipDir = Path.Combine(PathUtils.CachePath, "gzipcompress");

        /// <summary>
        /// Deleting the record first means a later "ran" comes from this test's own step;
        /// File.Delete does nothing when the file is absent.
        /// </summary>
        private static void ClearRecord(string name)
        {
            File.Delete(Path.Combine(EngineFixture.RecordDir, name + ".log"));
        }

        [Fact]
        public void CrashLogsArePackedRestoredAndTheUploadHelperStarted()
        {
            using (TestConfig.Set("IsWriteUserData", "1"))
            {
                // ZipDir is removed so the Single call below sees only this test's archive; Single
                // throws on zero or several.
                if (Directory.Exists(ZipDir))
                {
                    Directory.Delete(ZipDir, true);
                }
                File.WriteAllText(Path.Combine(PathUtils.LogPath, "crash.DMP"), "dump");
                File.WriteAllText(Path.Combine(PathUtils.BackupPath, "auto.mmm"), "project");
                ClearRecord("UploadFileProject");
                var dmp = new DMPService(m_log, new UserOperateDataService(m_log));

                dmp.StartupCheckLog();

                // The upload start and the crash file's removal are polled, since they may finish
                // after StartupCheckLog returns.
                Assert.True(Wait.Until(() => EngineFixture.Record("UploadFileProject").Contains("ran")));
                string archive = Directory.GetFiles(ZipDir, "*.gz").Single();
                dmp.UnCompress(archive);
                // UnCompress restores into a cache folder named after the archive without .gz,
                // holding the dump from the log folder and the project from the backup folder.
                string restored = Path.Combine(PathUtils.CachePath, Path.GetFileNameWithoutExtension(archive));
                Assert.Equal("dump", File.ReadAllText(Path.Combine(restored, "crash.DMP")));
                Assert.Equal("project", File.ReadAllText(Path.Combine(restored, "auto.mmm")));
                Assert.True(Wait.Until(() => !File.Exists(Path.Combine(PathUtils.LogPath, "crash.DMP"))));
            }
        }

        [Fact]
        public void PackingNeedsRecordingACrashFileAndNoPendingArchive()
        {
            string report = Path.Combine(PathUtils.LogPath, "error.rpt");
            // ZipDir is emptied because a leftover .gz there makes Compress return an empty
            // string, as checked below.
            Directory.CreateDirectory(ZipDir);
            foreach (var file in Directory.GetFiles(ZipDir))
            {
                File.Delete(file);
            }
            File.WriteAllText(report, "report");
            // Outside TestConfig.Set, recording keeps its default, under which Compress returns an
            // empty string even with a report present.
            Assert.Equal("", new DMPService(m_log, null).Compress(PathUtils.LogPath));

            using (TestConfig.Set("IsWriteUserData", "1"))
            {
                var dmp = new DMPService(m_log, null);
                // A .gz already waiting in ZipDir also makes Compress return an empty string.
                File.WriteAllText(Path.Combine(ZipDir, "pending.gz"), "x");
                Assert.Equal("", dmp.Compress(PathUtils.LogPath));

                File.Delete(Path.Combine(ZipDir, "pending.gz"));
                string archive = dmp.Compress(PathUtils.LogPath);

                Assert.True(File.Exists(archive));
                // Compress returns the archive path and leaves no folder named after the archive
                // in ZipDir.
                Assert.False(Directory.Exists(Path.Combine(ZipDir, Path.GetFileNameWithoutExtension(archive))));
                File.Delete(archive);
            }
        }

        [Fact]
        public async Task DeviceInformationIsRecordedInTheLogFolder()
        {
            // Both locations are cleared so the file read below must come from this call.
            File.Delete(Path.Combine(PathUtils.CachePath, "deviceinfo.txt"));
            File.Delete(Path.Combine(PathUtils.LogPath, "deviceinfo.txt"));

            await new DMPService(m_log, null).RecordDeviceInfoSyn();

            string info = File.ReadAllText(Path.Combine(PathUtils.LogPath, "deviceinfo.txt"));
            Assert.Contains(Environment.MachineName, info);
            Assert.Contains("Processors: " + Environment.ProcessorCount, info);
        }

        [Fact]
        public void LogsOlderThanTheRetentionDaysAreDeleted()
        {
            string folder = Directory.CreateDirectory(Path.Combine(PathUtils.LogPath, "old-" + Guid.NewGuid().ToString("N"))).FullName;
            string old = Path.Combine(folder, "old.log");
            string recent = Path.Combine(folder, "recent.log");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            // With old at 6 days and recent at 4, the test pins the retention limit between 4 and
            // 6 days.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-6));
            File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-4));

            new DMPService(m_log, null).ManageSystemLog();

            Assert.True(Wait.Until(() => !File.Exists(old)));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void FirstRunIsTrueAndLeavesTheMarker()
        {
            // Removing the marker makes this a first run; IsFirstRun must both report it and
            // create the marker.
            File.Delete(PathUtils.IsFirstRunCachePath);

            Assert.True(HelpMediaService.IsFirstRun());
            Assert.True(File.Exists(PathUtils.IsFirstRunCachePath));
        }

        [Fact]
        public void SlowRunReportIsPackedAndUploadedOverFtp()
        {
            int port;
            // Binding port 0 lets the OS choose a free port, and stopping the listener frees it
            // for the FTP server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string ftpRoot = Media.NewFolder("ftp");
            // pyftpdlib serves a fresh local folder over FTP, and -w gives the test user write
            // access for uploads.
            var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -u reporter -P secret -d \"{ftpRoot}\" -w")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Stderr is redirected, so it is read and discarded; an unread pipe could fill and
            // stall the server.
            ftp.ErrorDataReceived += (s, e) => { };
            ftp.BeginErrorReadLine();
            try
            {
                Assert.True(Wait.Until(() => { try { using (new TcpClient("127.0.0.1", port)) { return true; } } catch (SocketException) { return false; } }));
                File.WriteAllText(Path.Combine(PathUtils.LogPath, "run.log"), "slow start");
                using (TestConfig.Set("IsWriteUserData", "1", "runTimeout", "1", "rpt_url", $"ftp://127.0.0.1:{port}/", "rpt_user", "reporter", "rpt_pwd", "secret"))
                {
                    var record = new RunRecordService(m_log);
                    record.RecordRunStart();
                    // The 1200 ms pause makes the run outlast runTimeout, set to 1 above, so
                    // RecordRunEnd reports it as slow.
                    Thread.Sleep(1200);
                    record.RecordRunEnd();

                    // Brackets are literal in this search pattern, so the uploaded name must end
                    // in "[timeout].gz", and the file must not be empty.
                    Assert.True(Wait.Until(() => Directory.GetFiles(ftpRoot, "*[timeout].gz").Any(f => new FileInfo(f).Length > 0)));
                }
            }
            finally
            {
                ftp.Kill();
            }
        }

        [Fact]
        public void UsageDataReachesTheXmlFileCommandsAreSavedAndExitUploads()
        {
            using (TestConfig.Set("IsWriteUserData", "1", "IsCollectCmds", "1"))
            {
                var service = new UserOperateDataService(m_log);
                var ipc = new IPCContainer(service);
                string info = "Import-" + Guid.NewGuid().ToString("N");
                service.GeneralOperate(info, "clip.mp4");
                service.MeterialOperate(UserOperateLogType.CommandLog, "clip.mp4", default(OperateCommand), "cut");
                service.SourceMateriaOperate(default(OperateCommand), "pic.png", ".png", "15", "1*1", 5, "import", new MaterialModel { Category = MediaType.Pictures, Width = 1920, Height = 1080 });
                ipc.Send(EPort.iMovieMaker, ipc.BuildCommand(MovieCommand.ResizeWin, new ResizeWin { Width = 5, Height = 6 }));
                var polling = ipc.BuildCommand(MovieCommand.GetCurrentFrame);
                // RecodeCommand false keeps this polling command out of the saved command stack,
                // as the DoesNotContain check below shows.
                polling.RecodeCommand = false;
                ipc.Send(EPort.MovieMaker, polling);
                // One second earlier than now, so a file written next still passes the time filter
                // despite coarse timestamps.
                DateTime beforeSave = DateTime.UtcNow.AddSeconds(-1);
                service.GeneralOperate("CollectCommands", "");

                string folder = Path.Combine(PathUtils.CachePath, "UserOperateDatelog");
                string xml = null;
                // The unique info string picks out this run's XML file among earlier ones, with a
                // longer wait of 8.
                Assert.True(Wait.Until(() => (xml = Directory.GetFiles(folder, "*_Now_*.xml").FirstOrDefault(f => File.ReadAllText(f).Contains(info))) != null, 8));
                Assert.Contains("1920*1080", File.ReadAllText(xml));
                Assert.Contains("<Remarks>cut</Remarks>", File.ReadAllText(xml));
                Assert.True(service.CheckFileData(xml));
                Assert.True(service.UpdateEndTime());
                string commands = File.ReadAllText(new DirectoryInfo(Path.Combine(PathUtils.CachePath, "CommandLogs")).GetFiles("CommandsStack_*.json")
                    .Where(f => f.LastWriteTimeUtc >= beforeSave).OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
                Assert.Contains("ResizeWin", commands);
                Assert.DoesNotContain("GetCurrentFrame", commands);

                ClearRecord("UploadFileProject");
                // Sending "exit" with the SystemExit token through the MvvmLight messenger must
                // start the upload helper again.
                Messenger.Default.Send("exit", MessageTokenType.SystemExit);
                Assert.True(Wait.Until(() => EngineFixture.Record("UploadFileProject").Contains("ran")));
            }
        }

        [Fact]
        public void UsageDataIsDroppedWhenRecordingIsOff()
        {
            var service = new UserOperateDataService(m_log);
            string info = "Off-" + Guid.NewGuid().ToString("N");

            // With recording at its default, this call writes nothing to the usage folder even
            // with the third argument true.
            service.GeneralOperate(info, "", true);

            string folder = Path.Combine(PathUtils.CachePath, "UserOperateDatelog");
            Assert.DoesNotContain(Directory.GetFiles(folder), f => File.ReadAllText(f).Contains(info));
        }
    }
}
