using System.IO;
using DevExpress.XtraReports.UI;

namespace Quantum.OutgoingUblPort
{
    public static class MatbuRenderer
    {
        /// <summary>Loads the layout and binds it to the document, its lines as the detail rows.</summary>
        public static XtraReport CreateReportForDesign(byte[] layout, MatbuBelge document)
        {
            var report = new XtraReport();
            using (var stream = new MemoryStream(layout)) report.LoadLayoutFromXml(stream, false);
            report.DataSource = new[] { document };
            report.DataMember = "BelgeDetaylari";
            return report;
        }
    }
}
