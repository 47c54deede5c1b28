/*
 * Loads the colour lookup tables once, on first use of the class, by scanning a
 * "ResCache/CubeLUTFiles" folder under the application path for .cube files. It builds two shared
 * collections: a dictionary from file name (without extension) to path, and a labelled list that
 * always starts with a "None" entry. AddToCache later adds to or overwrites the dictionary only,
 * never the list. Both getters hand out the live collections, so any change a caller makes is seen
 * by every other caller.
 */
namespace MovieMaker.Bll.Services
{
    using System.Collections.Generic;
    using System.IO;
    using MovieMaker.Common.Utls;
    using MovieMaker.Models.Model;

    public static class CubeLUTFilesService
    {
        private static Dictionary<string, string> m_cache;

        private static List<LabelledValue<string>> m_lutList;

        public static string NoneLut => "None";

        static CubeLUTFilesService()
        {
            m_cache = new Dictionary<string, string>();
            m_lutList = new List<LabelledValue<string>>();
            // If the folder is missing, or holds no .cube files, the list keeps only the "None"
            // entry and the dictionary stays empty.
            var basePath = Path.Combine(PathUtils.AppPath, "ResCache", "CubeLUTFiles");
            // Default none
            m_lutList.Add(new LabelledValue<string>(NoneLut, NoneLut));
            if (!Directory.Exists(basePath))
            {
                return;
            }

            var files = Directory.GetFiles(basePath, "*.cube");
            if (files is null)
            {
                return;
            }

            foreach (var file in files)
            {
                // Turns the path into one relative to the application path by removing the AppPath
                // text and any leading slash, e.g. "<AppPath>\ResCache\CubeLUTFiles\warm.cube"
                // becomes "ResCache\CubeLUTFiles\warm.cube".
                var truePath = file.Replace(PathUtils.AppPath, "").TrimStart('\\', '/');
                var fileName = Path.GetFileNameWithoutExtension(file);
                m_cache[fileName] = truePath;
                m_lutList.Add(new LabelledValue<string>(fileName, truePath));
            }
        }

        public static void AddToCache(string filePath)
        {
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            // Stores the path exactly as given, not made relative, and replaces any earlier entry
            // with the same base name.
            m_cache[fileName] = filePath;
        }

        public static Dictionary<string, string> GetCache()
        {
            return m_cache;
        }

        public static List<LabelledValue<string>> GetLutsCache()
        {
            return m_lutList;
        }
    }
}
