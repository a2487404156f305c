// Stand-in for DevExpress.PivotGrid.Printing (not served by any registry): only the members AllevikReportDesigner calls.
using System.Drawing;
using DevExpress.Drawing;

namespace DevExpress.PivotGrid.Printing
{
    public class WebPrintAppearanceObject
    {
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public DXFont Font { get; set; }
    }
}
