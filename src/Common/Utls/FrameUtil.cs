namespace MovieMaker.Common.Utls
{
    public static class FrameUtil
    {
        /// <summary>
        /// "HH:MM:SS.FF" at 25 frames per second, the last part a frame count.
        /// </summary>
        public static string ConvertToFrameString(int frames)
        {
            int seconds = frames / 25;
            return string.Format("{0:00}:{1:00}:{2:00}.{3:00}", seconds / 3600 % 24, seconds / 60 % 60, seconds % 60, frames % 25);
        }
    }
}
