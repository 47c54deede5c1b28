/*
 * Holds a playback position and total as frame numbers and time strings, with an UpdateProgress
 * flag.
 */
namespace MovieMaker.Models.Model
{
    public class PlayProgressInfo
    {
        public int TotalFrameNo { get; set; }
        public string TotalTimeStr { get; set; }
        public int CurrentFrameNo { get; set; }
        public string CurrentTimeStr { get; set; }
        public bool UpdateProgress { get; set; }
    }
}
