namespace MovieMaker.Models
{
    /// <summary>
    /// Commands understood by the media engine; they travel by name.
    /// </summary>
    public enum MovieCommand
    {
        SCREENSHOT,
        CommandCutPic,
        CommandProperties,
        GetTotalTimeStr,
        GETCURRENTTIMESTR,
        Active,
        ExportCurMapPos,
        ExportTotalFrame,
        GetTotalTimeFrame,
        GetCurrentFrame,
        OpenMovie,
        Back,
        Next,
        Pause,
        Play,
        PreSeek,
        RePlay,
        Stop,
        ResizeWin,
        SetVolume,
        SEEK
    }
}
