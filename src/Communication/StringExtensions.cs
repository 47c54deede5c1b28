using Newtonsoft.Json;

namespace MovieMaker.Communication
{
    /// <summary>
    /// Reads engine replies; an empty or unreadable reply gives false, 0 or default.
    /// </summary>
    public static class StringExtensions
    {
        public static bool ToBoolean(this string value)
        {
            bool result;
            return bool.TryParse(value?.Trim(), out result) && result;
        }

        public static int ToInt(this string value)
        {
            int result;
            return int.TryParse(value?.Trim(), out result) ? result : 0;
        }

        public static T FromJSON<T>(this string value)
        {
            return string.IsNullOrWhiteSpace(value) ? default(T) : JsonConvert.DeserializeObject<T>(value);
        }
    }
}
