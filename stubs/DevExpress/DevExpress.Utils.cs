// Stand-in for DevExpress.Utils (not served by any registry): only the types that the project's files call.
namespace DevExpress.Utils
{
    public enum DefaultBoolean { True, False, Default }
    public enum FormatType { None, Numeric, DateTime, Custom }

    public struct PointFloat
    {
        public PointFloat(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    public class FormatInfo
    {
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; }
    }

    public class OptionsLayoutBase { public static readonly OptionsLayoutBase FullLayout = new OptionsLayoutBase(); }
}
