using System.IO;
using MovieMaker.Common.Utls;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// The first-run flag is read once per process from the marker file, so it stays true for every
    /// call in the first session.
    /// </summary>
    public class HelpMediaService
    {
        private static bool IsShowHelpMedia;
        static HelpMediaService()
        {
            IsShowHelpMedia = !File.Exists(PathUtils.IsFirstRunCachePath);
        }

        public static bool IsFirstRun()
        {
            try
            {
                if (IsShowHelpMedia)
                {
                    // Creates the marker so later launches see it, and closes it at once; any
                    // failure is ignored.
                    File.Create(PathUtils.IsFirstRunCachePath).Dispose();
                }
            }
            catch (System.Exception)
            {

            }

            return IsShowHelpMedia;
        }
        
    }


}
