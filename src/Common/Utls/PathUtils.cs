using System;
using System.Configuration;
using System.IO;

namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// The application, cache, log and config paths. The cache and log folders are created when
    /// this class is first touched.
    /// </summary>
    public static class PathUtils
    {
        private static readonly string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MovieMaker");

        public static readonly string AppPath = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string CachePath = Path.Combine(DataPath, "Cache");
        public static readonly string LogPath = Path.Combine(DataPath, "Log");
        public static readonly string BackupPath = Path.Combine(CachePath, "Backup");
        public static readonly string ConfigAppPath = Path.Combine(AppPath, "Configs");
        public static readonly string LocalConfigsPath = Path.Combine(CachePath, "ElementsDirectory");
        public static readonly string MusicAppPath = Path.Combine(CachePath, "Music");
        public static readonly string ThumbCachePath = Path.Combine(CachePath, "ThumbCache");
        public static readonly string TempFilesCachPath = Path.Combine(CachePath, "TempFiles");
        public static readonly string VideoConvertCachePath = Path.Combine(CachePath, "VideoConvert");
        public static readonly string MusicConvertCachePath = Path.Combine(CachePath, "MusicConvert");
        public static readonly string IsFirstRunCachePath = Path.Combine(CachePath, "IsFirstRun");
        public static readonly string UserPreferencesCachePath = Path.Combine(CachePath, "UserPreferences.xml");

        static PathUtils()
        {
            foreach (var folder in new[] { CachePath, LogPath, BackupPath, LocalConfigsPath, MusicAppPath, ThumbCachePath, TempFilesCachPath, VideoConvertCachePath, MusicConvertCachePath })
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// The "IsCollectCmds" setting, read at each use: 1 keeps the commands sent to the engine
        /// for saving.
        /// </summary>
        public static bool IsCollectCmds
        {
            get { return AppSetting("IsCollectCmds") == "1"; }
        }

        /// <summary>
        /// An appSettings value read from the config file at each call, as the services read
        /// theirs; null when the key is missing.
        /// </summary>
        internal static string AppSetting(string key)
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;
        }
    }
}
