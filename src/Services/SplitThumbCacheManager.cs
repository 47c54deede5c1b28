using MovieMaker.Common.Core;
using MovieMaker.Common.Utls;
using System;
using System.IO;

namespace MovieMaker.Bll.Services
{
	public static class SplitThumbCacheManager
	{
		public static readonly string CacheFolder;
		/// <summary>
		/// Runs on first use and wipes the folder, so files left from an earlier run are removed.
		/// </summary>
		static SplitThumbCacheManager()
		{
			CacheFolder = Path.Combine(PathUtils.CachePath, "SplitThumbCache");
			InitDirectory();
		}

		private static ThreadSafeDictionary<string, string> m_cache = new ThreadSafeDictionary<string, string>();

		public static void InitDirectory()
		{
			if(Directory.Exists(CacheFolder))
			{
				Directory.Delete(CacheFolder, true);
			}

			Directory.CreateDirectory(CacheFolder);
		}

		public static void Add(string key, string value)
		{
			m_cache.Add(key, value);
		}

		public static void Remove(string key)
		{
			m_cache.Remove(key);
		}

		public static string GetCache(string key)
		{
			return m_cache[key];
		}

		public static void Clear()
		{
			try
			{
				Directory.Delete(CacheFolder, true);
			}
			catch(Exception ex)
			{
				Console.WriteLine("清理截图缓存异常：" + ex.Message);
			}
			finally
			{
				// This is in finally so that the map is emptied and the folder recreated even when
				// the delete fails.
				m_cache.Clear();
				InitDirectory();
			}
		}

	}
}
