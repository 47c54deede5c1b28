namespace MovieMaker.Models
{
    /// <summary>
    /// Kind of a material; ToString is also used as a folder name.
    /// </summary>
    public enum MaterialType
    {
        VIDEO,
        AUDIO,
        Music,
        Mp3,
        HTML,
        Text
    }
}
