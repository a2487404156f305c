// Stand-in for DevExpress.Web.ASPxSpreadsheet (not served by any registry): a plain control around a stand-in Workbook.
using System;
using System.Collections.Generic;
using System.IO;
using DevExpress.Spreadsheet;
using DevExpress.Web;
using DevExpress.XtraSpreadsheet;

namespace DevExpress.Web.ASPxSpreadsheet
{
    public class SpreadsheetBehaviorSettings
    {
        public DocumentCapability Open { get; set; }
        public DocumentCapability Save { get; set; }
        public DocumentCapability SaveAs { get; set; }
    }
    public class SpreadsheetSettings { public SpreadsheetBehaviorSettings Behavior { get; } = new SpreadsheetBehaviorSettings(); }
    public class SRFormulasTab : RibbonTab { public SRFormulasTab() { Name = "Formulas"; Text = "Formulas"; } }

    public class ASPxSpreadsheet : ASPxWebControl
    {
        Workbook document;
        public SpreadsheetSettings Settings { get; } = new SpreadsheetSettings();
        public List<RibbonTab> RibbonTabs { get; } = new List<RibbonTab>();
        public IWorkbook Document { get { return document ?? (document = new Workbook()); } }
        /// <summary>Opens the workbook the factory returns (the stand-in keeps no workbook between requests, so the id is not used).</summary>
        public void Open(string documentId, DocumentFormat format, Func<byte[]> contentAccessor)
        {
            var opened = new Workbook();
            using (var stream = new MemoryStream(contentAccessor())) opened.LoadDocument(stream, format);
            document?.Dispose(); document = opened;
        }
        public byte[] SaveCopy(DocumentFormat format) { using (var stream = new MemoryStream()) { Document.SaveDocument(stream, format); return stream.ToArray(); } }
        public void CreateDefaultRibbonTabs(bool clearExistingTabs) { if (clearExistingTabs) RibbonTabs.Clear(); RibbonTabs.Add(new SRFormulasTab()); }
        public override void Dispose() { document?.Dispose(); base.Dispose(); }
    }
}
