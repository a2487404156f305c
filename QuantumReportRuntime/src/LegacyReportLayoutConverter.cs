using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.UI;

namespace Quantum.ReportRuntime
{
    /// <summary>
    /// Turns a layout saved in the old code form (text starting with "/// &lt;XRTypeInfo&gt;", then the report class
    /// whose InitializeComponent creates and places the bands and controls) into the XML layout. The statements are
    /// read, not compiled or run: control creation, Name, Text, LocationFloat, SizeF, HeightF, DataMember, Landscape,
    /// Controls/Bands/Rows/Cells.AddRange, ExpressionBindings and DataBindings. Anything else is skipped.
    /// </summary>
    public static class LegacyReportLayoutConverter
    {
        /// <summary>
        /// Matches a double-quoted C# literal that may contain backslash escapes such as \" and \\.
        /// Group 1 is the text without the quotes. Verbatim @"..." strings do not match.
        /// </summary>
        const string Str = "\"((?:[^\"\\\\]|\\\\.)*)\"";

        public static byte[] ConvertLayout(byte[] layout)
        {
            // An ArgumentException is used so that this Turkish message reaches the caller.
            if (layout == null) throw new ArgumentException("Eski rapor düzeni okunamadı.");
            var code = Encoding.UTF8.GetString(layout);
            var controls = new Dictionary<string, XRControl>();
            var report = new XtraReport();
            // Controls are created first because every later pass looks names up in this
            // dictionary. Statements about names not created here are ignored.
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\s*=\s*new\s+DevExpress\.XtraReports\.UI\.(\w+)\s*\(\s*\)\s*;"))
            {
                var control = Create(m.Groups[2].Value);
                if (control != null) { control.Name = m.Groups[1].Value; controls[m.Groups[1].Value] = control; }
            }
            // Returns null for an unknown name, and each pass skips those.
            Func<string, XRControl> find = name => { XRControl c; return controls.TryGetValue(name, out c) ? c : null; };
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.Text\s*=\s*" + Str + @"\s*;"))
                if (find(m.Groups[1].Value) != null) find(m.Groups[1].Value).Text = Unescape(m.Groups[2].Value);
            // Values must be literals with an F suffix. Number parses them with the invariant
            // culture, so "12.5" works even though the process culture is tr-TR.
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.LocationFloat\s*=\s*new\s+DevExpress\.Utils\.PointFloat\(\s*([-\d.]+)F\s*,\s*([-\d.]+)F\s*\)"))
                if (find(m.Groups[1].Value) != null) find(m.Groups[1].Value).LocationFloat = new DevExpress.Utils.PointFloat(Number(m.Groups[2].Value), Number(m.Groups[3].Value));
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.SizeF\s*=\s*new\s+System\.Drawing\.SizeF\(\s*([-\d.]+)F\s*,\s*([-\d.]+)F\s*\)"))
                if (find(m.Groups[1].Value) != null) find(m.Groups[1].Value).SizeF = new SizeF(Number(m.Groups[2].Value), Number(m.Groups[3].Value));
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.HeightF\s*=\s*([-\d.]+)F\s*;"))
                if (find(m.Groups[1].Value) != null) find(m.Groups[1].Value).HeightF = Number(m.Groups[2].Value);
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.DataMember\s*=\s*" + Str + @"\s*;"))
                if (find(m.Groups[1].Value) is DetailReportBand) ((DetailReportBand)find(m.Groups[1].Value)).DataMember = Unescape(m.Groups[2].Value);
            // "this\.DataMember" needs DataMember directly after "this.", so band-level DataMember
            // statements are not picked up here.
            var member = Regex.Match(code, @"this\.DataMember\s*=\s*" + Str + @"\s*;");
            if (member.Success) report.DataMember = Unescape(member.Groups[1].Value);
            // Landscape stays false unless the code literally sets it to true.
            report.Landscape = Regex.IsMatch(code, @"this\.Landscape\s*=\s*true\s*;");
            // When group 1 is absent the owner is the report itself, and only its Bands list is
            // taken. The item list ends at the first "}". Names not created are dropped, and
            // OfType discards items of the wrong kind.
            foreach (Match m in Regex.Matches(code, @"this\.(?:(\w+)\.)?(Controls|Bands|Rows|Cells)\.AddRange\(\s*new\s+[\w.]+\[\]\s*\{([^}]*)\}\s*\)"))
            {
                var items = Regex.Matches(m.Groups[3].Value, @"this\.(\w+)").Cast<Match>().Select(i => find(i.Groups[1].Value)).Where(i => i != null).ToList();
                var owner = m.Groups[1].Success ? find(m.Groups[1].Value) : null;
                if (!m.Groups[1].Success && m.Groups[2].Value == "Bands") report.Bands.AddRange(items.OfType<Band>());
                else if (owner is DetailReportBand && m.Groups[2].Value == "Bands") ((DetailReportBand)owner).Bands.AddRange(items.OfType<Band>());
                else if (owner is XRTable && m.Groups[2].Value == "Rows") ((XRTable)owner).Rows.AddRange(items.OfType<XRTableRow>());
                else if (owner is XRTableRow && m.Groups[2].Value == "Cells") ((XRTableRow)owner).Cells.AddRange(items.OfType<XRTableCell>());
                else if (owner != null && m.Groups[2].Value == "Controls") owner.Controls.AddRange(items);
            }
            // Singleline lets the array span several lines. The lazy match stops at the first "}"
            // that is followed by ")" and ";".
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.ExpressionBindings\.AddRange\(\s*new\s+[\w.]+\[\]\s*\{(.*?)\}\s*\)\s*;", RegexOptions.Singleline))
                foreach (Match b in Regex.Matches(m.Groups[2].Value, @"ExpressionBinding\(\s*" + Str + @"\s*,\s*" + Str + @"\s*,\s*" + Str + @"\s*\)"))
                    if (find(m.Groups[1].Value) != null) find(m.Groups[1].Value).ExpressionBindings.Add(new ExpressionBinding(Unescape(b.Groups[1].Value), Unescape(b.Groups[2].Value), Unescape(b.Groups[3].Value)));
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.DataBindings\.AddRange\(\s*new\s+[\w.]+\[\]\s*\{(.*?)\}\s*\)\s*;", RegexOptions.Singleline))
                foreach (Match b in Regex.Matches(m.Groups[2].Value, @"XRBinding\(\s*" + Str + @"\s*,\s*null\s*,\s*" + Str + @"(?:\s*,\s*" + Str + @")?\s*\)"))
                    if (find(m.Groups[1].Value) is XRLabel) ((XRLabel)find(m.Groups[1].Value)).DataBindings.Add(new XRBinding(Unescape(b.Groups[1].Value), null, Unescape(b.Groups[2].Value), b.Groups[3].Success ? Unescape(b.Groups[3].Value) : null));
            // A layout with no bands is rejected.
            if (report.Bands.Count == 0) throw new ArgumentException("Eski rapor düzeni okunamadı.");
            using (report)
            using (var stream = new MemoryStream())
            {
                report.SaveLayoutToXml(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Looks the name up only in the assembly that defines XtraReport. Unknown, abstract or
        /// non-XRControl types give null, so their statements are skipped.
        /// </summary>
        static XRControl Create(string type)
        {
            var known = typeof(XtraReport).Assembly.GetType("DevExpress.XtraReports.UI." + type);
            return known != null && typeof(XRControl).IsAssignableFrom(known) && !known.IsAbstract ? (XRControl)Activator.CreateInstance(known) : null;
        }

        static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Turns escapes such as \" and \\ back into the characters they stand for.
        /// </summary>
        static string Unescape(string text) { return Regex.Unescape(text); }
    }
}
