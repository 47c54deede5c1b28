namespace MovieMaker.Models.Model.Text
{
    /// <summary>
    /// The textType values of intro and outro captions.
    /// </summary>
    public static class TextConstant
    {
        public const string _VideoHead = "VideoHead";
        public const string _VideoTail = "VideoTail";
    }
}
