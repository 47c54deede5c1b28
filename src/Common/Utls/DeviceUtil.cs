using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// Facts about this machine for crash reports.
    /// </summary>
    public static class DeviceUtil
    {
        public static string GetSystemInfo()
        {
            var info = new StringBuilder();
            info.AppendLine("OS: " + Environment.OSVersion);
            info.AppendLine("64-bit OS: " + Environment.Is64BitOperatingSystem);
            info.AppendLine("Machine: " + Environment.MachineName);
            info.AppendLine("User: " + Environment.UserName);
            info.AppendLine("CLR: " + Environment.Version);
            info.Append("Culture: " + System.Globalization.CultureInfo.CurrentCulture.Name);
            return info.ToString();
        }

        public static string Getdevice()
        {
            var info = new StringBuilder();
            info.AppendLine("Processors: " + Environment.ProcessorCount);
            info.AppendLine("CPU: " + ReadProcField("/proc/cpuinfo", "model name", Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")));
            info.AppendLine("Memory: " + ReadProcField("/proc/meminfo", "MemTotal", "unknown"));
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.TotalSize > 0))
            {
                info.AppendLine($"Drive {drive.Name}: {drive.DriveFormat}, {drive.TotalSize / (1024 * 1024)} MB, {drive.AvailableFreeSpace / (1024 * 1024)} MB free");
            }
            return info.ToString().TrimEnd();
        }

        private static string ReadProcField(string file, string field, string fallback)
        {
            if (!File.Exists(file))
            {
                return fallback ?? "unknown";
            }

            var line = File.ReadLines(file).FirstOrDefault(l => l.StartsWith(field));
            return line == null ? (fallback ?? "unknown") : line.Substring(line.IndexOf(':') + 1).Trim();
        }
    }
}
