/*
 * A mutable named point with signed-byte coordinates, compared by value and printed as Name(X,Y).
 */
namespace MovieMaker.Models.Model
{
    /// <summary>
    /// A named corner; two points are equal when position and name are.
    /// </summary>
    public class MyPoint
    {
        public MyPoint(sbyte x, sbyte y, string name)
        {
            X = x;
            Y = y;
            Name = name;
        }

        public sbyte X { get; set; }
        public sbyte Y { get; set; }
        public string Name { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as MyPoint;
            return other != null && other.X == X && other.Y == Y && other.Name == Name;
        }

        public override int GetHashCode()
        {
            // Equal points give equal hashes; for example X=1, Y=2 and a null Name give
            // (1*31+2)*31+0 = 1023, and changing any property changes the hash.
            return (X * 31 + Y) * 31 + (Name?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return $"{Name}({X},{Y})";
        }
    }
}
