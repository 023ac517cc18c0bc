/*
 * Label and value pair, both set once in the constructor and never changed.
 */
namespace FenviNor.ViewModels
{
    public class ParameterInfo
    {
        public string Label { get; }
        public string Value { get; }

        public ParameterInfo(string label, string value)
        {
            Label = label;
            Value = value;
        }
    }
}
