using System;
using System.Diagnostics;

namespace MovieMaker.Common.Utls
{
    public static class WebUriUtil
    {
        /// <summary>
        /// Opens the URL in the system's default browser; a failure goes to onError. Unix has no
        /// shell association for URLs, so there xdg-open is asked.
        /// </summary>
        public static void OpenUriBySystemDefaultBrowser(string url, Action<Exception> onError = null)
        {
            try
            {
                Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }
                    : new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
            }
        }
    }
}
