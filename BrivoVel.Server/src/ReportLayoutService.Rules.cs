using System.Text;
using BrivoVel.Application;

namespace BrivoVel.Server;

// The layout rules, which need no service, stand apart from the service so that callers build without the report chain.
sealed partial class ReportLayoutService
{
    // Types that can be edited safely with DevExpress' public XtraReport serializer.
    // ERP assemblies are intentionally absent.
    static readonly HashSet<string> AllowedTypes = new(new[] {
        "XtraReport","TopMarginBand","BottomMarginBand","DetailBand","ReportHeaderBand","ReportFooterBand",
        "PageHeaderBand","PageFooterBand","GroupHeaderBand","GroupFooterBand","DetailReportBand","SubBand",
        "XRLabel","XRTable","XRTableRow","XRTableCell","XRPictureBox","XRLine","XRShape","XRPanel","XRPageInfo",
        "XRPageBreak","XRCheckBox","XRBarCode","XRRichText","XRPivotGrid","XRChart","XRCrossBandLine",
        "XRCrossBandBox","XRZipCode","XRPdfSignature","XRCrossTab","CrossTab.XRCrossTabCell"}.Select(
        n => "DevExpress.XtraReports.UI." + n), StringComparer.Ordinal);
    internal static void ValidateMode(int module, int type)
    {
        // Module must be 1–999 and type 1–9999, both inclusive.
        if (module is < 1 or > 999 || type is < 1 or > 9999) throw new ArgumentException("Modül ve rapor türü geçersiz.");
    }
    internal static void ValidateMetadata(string name, int copies)
    {
        // The name must have 1–200 characters, not all whitespace, and no control characters.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200 || name.Any(char.IsControl) || copies is < 1 or > 999)
            throw new ArgumentException("Tasarım adı (1–200 karakter) ve kopya sayısını (1–999) kontrol edin.");
    }

    // Converts a stored ERP REPX into the editable XML subset.
    internal static async Task<byte[]> NormalizeErpLayout(byte[] bytes, IReportRenderer renderer, CancellationToken ct)
    {
        return ValidateLayout(await renderer.NormalizeLayout(bytes, ct));
    }

    internal static byte[] ValidateLayout(byte[] bytes)
    {
        // The size limit is 1 to 5,000,000 bytes inclusive, so an empty array is rejected before
        // any parsing.
        if (bytes.Length is > 5_000_000 or 0) throw new ArgumentException("REPX tasarım boyutu 1–5.000.000 bayt olmalıdır.");
        // Only XmlException is turned into the user-facing message. The ArgumentExceptions thrown
        // inside pass through unchanged.
        try
        {
            // The bytes are first passed through ValidateDesignerLayout, and its result, not the
            // input, is what gets parsed.
            var safe = OutgoingInvoiceService.ValidateDesignerLayout(bytes);
            using var stream = new MemoryStream(safe);
            using var setting = IncomingInvoiceUbl.Reader(stream);
            var document = System.Xml.Linq.XDocument.Load(setting);
            foreach (var element in document.Descendants())
            {
                foreach (var attribute in element.Attributes())
                {
                    if (attribute.Name.LocalName == "ControlType")
                    {
                        // ControlType holds "Type, Assembly". Only the text before the first comma
                        // is kept, so "DevExpress.XtraReports.UI.XRLabel,
                        // DevExpress.XtraReports.v24.1" becomes
                        // "DevExpress.XtraReports.UI.XRLabel".
                        var controlType = attribute.Value.Split(',')[0].Trim();
                        // A ControlType may lack its namespace; qualify it before checking.
                        if (!controlType.Contains('.', StringComparison.Ordinal))
                            controlType = controlType == "XRCrossTabCell" ? "DevExpress.XtraReports.UI.CrossTab.XRCrossTabCell" : "DevExpress.XtraReports.UI." + controlType;
                        if (!AllowedTypes.Contains(controlType))
                            throw new ArgumentException("Bu tasarım özel ERP bileşenleri içeriyor. Web yerleşim düzenleyicisine aktarılamıyor.");
                        // Never pass the raw imported attribute through; emit the whitelisted
                        // type with its exact assembly.
                        attribute.Value = controlType + ", DevExpress.XtraReports.v24.1";
                    }
                    // External OLAP strings and remote resource URLs can contain
                    // credentials or reach other hosts.
                    if (attribute.Name.LocalName == "OLAPConnectionString" && attribute.Value.Length > 0)
                        throw new ArgumentException("Harici pivot veri bağlantısı desteklenmiyor.");
                    // This matches any attribute name ending in "Url", in any case, such as
                    // "ImageUrl". An empty value is still allowed.
                    if (attribute.Name.LocalName.EndsWith("Url", StringComparison.OrdinalIgnoreCase) && attribute.Value.Length > 0)
                        throw new ArgumentException("Harici kaynak adresi içeren tasarımlar desteklenmiyor.");
                }
            }
            // The document is written back out so the rewritten ControlType values are what gets
            // stored, not the uploaded bytes.
            return Encoding.UTF8.GetBytes(document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
        }
        catch (System.Xml.XmlException)
        { throw new ArgumentException("XML REPX tasarımı okunamadı. Eski CodeDOM dizaynları ERP kaynak baskı akışından açılmalıdır."); }
    }
}
