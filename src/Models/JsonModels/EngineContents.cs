using System.Collections.Generic;

namespace MovieMaker.Models.JsonModels
{
    // Contents of the requests sent to the media engine. Positions are frames.

    public class JProfile
    {
        public double FrameRate { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class ThumbContent
    {
        public string FileName { get; set; }
        public string OutDir { get; set; }
        public List<int> Position { get; set; }
        public JProfile Profile { get; set; }
    }

    public class SnapPicContent
    {
        public string FileName { get; set; }
        public string OutFile { get; set; }
        public int Position { get; set; }
        public string Profile { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
    }

    public class Property
    {
        public string FileName { get; set; }
        public string FileType { get; set; }
    }

    public class OpenMovieContent
    {
        public string Profile { get; set; }
        public int WindowID { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string CachePath { get; set; }
    }

    public class RePlayContent
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Position { get; set; }
        public bool AutoPlay { get; set; }
    }

    public class PreSeekContent
    {
        public int Position { get; set; }
    }

    public class ResizeWin
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class VolumeContent
    {
        public string Volume { get; set; }
    }
}
