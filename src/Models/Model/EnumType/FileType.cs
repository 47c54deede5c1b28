namespace MovieMaker.Models.Model.EnumType
{
    public enum FileType
    {
        NONE,
        VIDEOS,
        PICTURES,
        MUSIC
    }

    /// <summary>
    /// Material categories; the code also assigns these literals.
    /// </summary>
    public static class MediaType
    {
        public const string Videos = "Videos";
        public const string Pictures = "Pictures";
        public const string Music = "Music";
    }
}
