namespace MovieMaker.Models.Model
{
    /// <summary>
    /// A rotation angle with horizontal and vertical flips (0 or 1).
    /// </summary>
    public class OperationCmd
    {
        public short Angle { get; set; }
        public int FlipH { get; set; }
        public int FlipV { get; set; }
    }
}
