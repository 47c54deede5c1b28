using System.Reflection;

namespace MovieMaker.Common.Utls
{
    public static class ProccessUtil
    {
        /// <summary>
        /// The version of the running application.
        /// </summary>
        public static string GetProcessVersion()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }
    }
}
