// Stand-in for DevExpress.XtraSpreadsheet.Import (not served by any registry): importer options handed to BeforeImport.
namespace DevExpress.XtraSpreadsheet.Import
{
    public enum CalculationModeOverride { None, Automatic, AutomaticExceptTables, Manual }
    public class DocumentImporterOptions { public CalculationModeOverride OverrideCalculationMode { get; set; } }
    public class OpenXmlDocumentImporterOptions : DocumentImporterOptions { }
    public class XlsDocumentImporterOptions : DocumentImporterOptions { }
    public class XlsbDocumentImporterOptions : DocumentImporterOptions { }
}
