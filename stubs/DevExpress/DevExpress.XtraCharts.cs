// Stand-in for DevExpress.XtraCharts (not served by any registry): only the types that the project's files call.
// ExportToImage is a plain stand-in: it draws the title, a legend line and one flat bar per point, whatever the view type.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.Utils;

namespace DevExpress.XtraCharts
{
    public enum ViewType
    {
        Bar, StackedBar, FullStackedBar, SideBySideStackedBar, SideBySideFullStackedBar, Point, Line, StepLine, Spline,
        Area, SplineArea, StackedArea, StackedSplineArea, FullStackedArea, FullStackedSplineArea, Pie, Doughnut, ManhattanBar,
        Bar3D, StackedBar3D, FullStackedBar3D, SideBySideStackedBar3D, SideBySideFullStackedBar3D, Line3D, Spline3D,
        Area3D, SplineArea3D, StackedArea3D, StackedSplineArea3D, FullStackedArea3D, FullStackedSplineArea3D, Pie3D, Doughnut3D
    }
    public enum ScaleType { Auto, Qualitative, Numerical, DateTime }

    public class SeriesLabel { public string TextPattern { get; set; } }
    public class AxisLabel { public string TextPattern { get; set; } }
    public class Axis { public AxisLabel Label { get; } = new AxisLabel(); }
    public class Legend { public DefaultBoolean Visibility { get; set; } }
    public class Diagram { }
    public class XYDiagram : Diagram { public Axis AxisY { get; } = new Axis(); }

    public class SeriesBase
    {
        public SeriesLabel Label { get; } = new SeriesLabel();
        public ScaleType ArgumentScaleType { get; set; }
        public ViewType View { get; protected set; }
        public void ChangeView(ViewType view) { View = view; }
    }

    public class SeriesTemplate : SeriesBase { }

    public class SeriesPoint
    {
        public SeriesPoint(object argument, double[] values) { Argument = argument; Values = values; }
        public object Argument { get; private set; }
        public double[] Values { get; private set; }
    }

    public class Series : SeriesBase
    {
        public Series(string name, ViewType view) { Name = name; View = view; }
        public string Name { get; set; }
        public List<SeriesPoint> Points { get; } = new List<SeriesPoint>();
    }

    public class ChartTitle
    {
        public string Text { get; set; }
        public Font Font { get; set; }
    }

    public class ChartControl : Component
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public Color BackColor { get; set; }
        public Legend Legend { get; } = new Legend();
        public List<Series> Series { get; } = new List<Series>();
        public List<ChartTitle> Titles { get; } = new List<ChartTitle>();

        public void ExportToImage(Stream stream, DXImageFormat format)
        {
            var colors = new[] { Color.SteelBlue, Color.IndianRed, Color.SeaGreen, Color.DarkOrange, Color.MediumPurple, Color.Goldenrod };
            using (var bitmap = new Bitmap(Math.Max(1, Width), Math.Max(1, Height)))
            using (var g = Graphics.FromImage(bitmap))
            using (var text = new Font(FontFamily.GenericSansSerif, 9f))
            {
                g.Clear(BackColor.IsEmpty ? Color.White : BackColor);
                float top = 8;
                foreach (var title in Titles) { var font = title.Font ?? text; g.DrawString(title.Text ?? "", font, Brushes.Black, 8, top); top += font.GetHeight(g) + 4; }
                if (Legend.Visibility != DefaultBoolean.False) { g.DrawString(string.Join("   ", Series.Select(s => s.Name)), text, Brushes.DimGray, 8, top); top += text.GetHeight(g) + 4; }
                var points = Series.SelectMany((s, i) => s.Points.Select(p => new { Color = colors[i % colors.Length], Point = p })).ToList();
                double max = points.Select(p => Math.Abs(p.Point.Values.FirstOrDefault())).DefaultIfEmpty(0).Max();
                float bottom = Height - 20, width = points.Count == 0 ? 0 : (Width - 16f) / points.Count;
                for (int i = 0; i < points.Count; i++)
                {
                    float h = max == 0 ? 0 : (float)(Math.Abs(points[i].Point.Values.FirstOrDefault()) / max * (bottom - top));
                    using (var brush = new SolidBrush(points[i].Color)) g.FillRectangle(brush, 8 + i * width + 1, bottom - h, Math.Max(1, width - 2), h);
                }
                g.DrawLine(Pens.Gray, 8, bottom, Width - 8, bottom);
                bitmap.Save(stream, format == DXImageFormat.Jpeg ? System.Drawing.Imaging.ImageFormat.Jpeg : format == DXImageFormat.Bmp ? System.Drawing.Imaging.ImageFormat.Bmp : format == DXImageFormat.Gif ? System.Drawing.Imaging.ImageFormat.Gif : System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
