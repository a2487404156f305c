/*
 * Plain mutable holders for a cell's colours, format and alignment, and for a named column with a
 * width and a default cell style.
 */
namespace BrivoVel.Server.Nostalgic
{
    internal sealed class NostalgicCellStyle
    {
        internal string BackColor;
        internal string ForeColor;
        internal string Format;
        internal NostalgicAlignment Alignment;
    }

    internal sealed class NostalgicColumnStyle
    {
        internal string Name;
        internal int Width;
        internal NostalgicCellStyle DefaultCellStyle;

        /// <summary>
        /// A new column starts 100 wide with an empty cell style, so DefaultCellStyle is not null
        /// after construction.
        /// </summary>
        public NostalgicColumnStyle(string name)
        {
            Name = name;
            Width = 100;
            DefaultCellStyle = new NostalgicCellStyle();
        }
    }
}
