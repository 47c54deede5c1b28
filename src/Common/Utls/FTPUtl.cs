using System.Configuration;

namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// The report server, from the rpt_url, rpt_user and rpt_pwd settings, read at each use.
    /// </summary>
    public static class FTPUtl
    {
        public static string Rpt_Url => Setting("rpt_url");
        public static string Rpt_User => Setting("rpt_user");
        public static string Rpt_Pwd => Setting("rpt_pwd");

        private static string Setting(string key)
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;
        }
    }
}
