// Stand-in for DevExpress.Drawing (not served by any registry): only the types that the project's files call.
namespace DevExpress.Drawing
{
    public enum DXFontStyle { Regular = 0, Bold = 1, Italic = 2, Underline = 4, Strikeout = 8 }
    public enum DXImageFormat { Png, Jpeg, Bmp, Gif }

    public class DXFont
    {
        public DXFont(string name, float size) : this(name, size, DXFontStyle.Regular) { }
        public DXFont(string name, float size, DXFontStyle style) { Name = name; Size = size; Style = style; }
        public string Name { get; private set; }
        public float Size { get; private set; }
        public DXFontStyle Style { get; private set; }
        public bool Bold { get { return (Style & DXFontStyle.Bold) != 0; } }
    }

    public class DXMargins
    {
        public DXMargins(int left, int right, int top, int bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
    }
}
