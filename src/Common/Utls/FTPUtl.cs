using System.Configuration;

namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// The report server, from the rpt_url, rpt_user and rpt_pwd settings.
    /// </summary>
    public static class FTPUtl
    {
        public static string Rpt_Url => ConfigurationManager.AppSettings["rpt_url"];
        public static string Rpt_User => ConfigurationManager.AppSettings["rpt_user"];
        public static string Rpt_Pwd => ConfigurationManager.AppSettings["rpt_pwd"];
    }
}
