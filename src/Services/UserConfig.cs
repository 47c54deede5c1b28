/*
 * Keeps user settings as a JSON dictionary in userconfig.json under the cache path; the file is
 * read once at construction, and each Set rewrites the whole file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using MovieMaker.Common.Utls;
using MovieMaker.Infrastructure.Interfaces;
using Newtonsoft.Json;

namespace MovieMaker.Bll.Services
{
    public class UserConfig : IUserConfig
    {
        Dictionary<object, object> m_dicConfig;
        public UserConfig()
        {
            LoadConfig();
        }

        void LoadConfig()
        {
            string applicationConfigFilePath = Path.Combine(PathUtils.CachePath, $@"userconfig.json");
            try
            {
                var userConfigContent = File.Exists(applicationConfigFilePath) ? File.ReadAllText(applicationConfigFilePath,Encoding.UTF8):"";
                // A missing, empty or unreadable file ends with an empty dictionary, because
                // DeserializeObject of "" returns null and exceptions are swallowed.
                m_dicConfig = JsonConvert.DeserializeObject<Dictionary<object, object>>(userConfigContent);
            }
            catch
            {
            }
            if(m_dicConfig == null)
            {
                m_dicConfig = new Dictionary<object, object>();
            }
        }

        /// <summary>
        /// Static, so all instances share one lock; Store takes it again inside Set, which works
        /// because lock is re-entrant on the same thread.
        /// </summary>
        static object m_lockObject = new object();
        void Store()
        {
            var appConfigPath = Path.Combine(PathUtils.CachePath, $@"userconfig.json");
            lock(m_lockObject)
            {
                try
                {
                    // Write errors are swallowed, so a value then exists only in memory.
                    File.WriteAllText(appConfigPath, JsonConvert.SerializeObject(m_dicConfig), Encoding.UTF8);
                }
                catch
                {
                }
            }
        }

        public void Set<T>(string key, T value)
        {
            lock(m_lockObject)
            {
                m_dicConfig[key] = value;
                Store();
            }
        }
    }
}
