/*
 * Pairs a text label with a value of type T; both remain settable after construction.
 */
namespace MovieMaker.Models.Model
{
    public class LabelledValue<T>
    {
        public LabelledValue(string label, T value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; set; }
        public T Value { get; set; }
    }
}
