using System.Collections.Generic;

namespace MovieMaker.Models.JsonModels
{
    /// <summary>
    /// A clip on a track; In and Out are frame numbers as text.
    /// </summary>
    public class AddClipContent
    {
        public MaterialModel RawModel { get; set; }
        public string In { get; set; }
        public string Out { get; set; }
        public int Index { get; set; }
        public string ID { get; set; }
        public List<AddFilterContent> EffectIds { get; set; } = new List<AddFilterContent>();
    }

    public class AddMultClipContent : AddClipContent
    {
        public List<AddClipContent> SubClips { get; set; } = new List<AddClipContent>();
    }

    public class TrackVideos : List<AddClipContent>
    {
    }

    public class AudioClipContent
    {
        public AddClipContent ClipData { get; set; }
    }

    public class AddFilterContent
    {
        public string ID { get; set; }
        public MaterialModel RawModel { get; set; }
        public Dictionary<string, object> Property { get; set; } = new Dictionary<string, object>();
    }
}
