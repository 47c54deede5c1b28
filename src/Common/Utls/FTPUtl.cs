namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// The report server, from the rpt_url, rpt_user and rpt_pwd settings, read at each use.
    /// </summary>
    public static class FTPUtl
    {
        public static string Rpt_Url => PathUtils.AppSetting("rpt_url");
        public static string Rpt_User => PathUtils.AppSetting("rpt_user");
        public static string Rpt_Pwd => PathUtils.AppSetting("rpt_pwd");
    }
}
