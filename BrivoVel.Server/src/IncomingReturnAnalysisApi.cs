/*
 * Turns a received UBL e-invoice into HTML for viewing, and declares the records that carry
 * incoming-return analysis results and transfer requests. Render loads the XML, narrows it to a
 * lone nested Invoice, then tries an XSLT template embedded in the invoice, next a template file
 * under the application directory, and finally a plain field summary. Both transforms load with
 * document() and script support turned off and no resolver. They write through a size-capped
 * writer, so an oversized result fails over to the summary.
 */
using BrivoVel.Application;
using System.Collections.Concurrent;
using System.Xml.Linq;
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Antiforgery;
using static BrivoVel.Application.IncomingReturnAnalysisRules;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record IncomingReturnResult(
    int Id,
    string Version,
    int CustomerId,
    string CustomerCode,
    string CustomerName,
    string Number,
    IadeAnalizSatiri[] Rows,
    decimal Difference,
    string Fingerprint,
    bool PreviousYearConfigured,
    string Note,
    int[] MaterialIds,
    KategoriOzetSatiri[] Categories);

internal sealed record IncomingTransferInput(int Id, string Version, int TargetCompanyId);

internal static class IncomingInvoiceViewer
{
    internal static string Render(byte[] xml, bool standard = false)
    {
        var document = IncomingInvoiceUbl.Load(xml);
        // Taking at most two is enough to tell exactly one invoice apart from several without
        // scanning them all.
        var invoices = document.Descendants(XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")).Take(2).ToArray();
        // A single Invoice wrapped inside another root is copied into its own document so
        // templates see it as the root; with zero or several matches the original document is
        // kept.
        if (invoices.Length == 1 && document.Root != invoices[0])
        {
            document = new XDocument(new XElement(invoices[0]));
        }
        // Passing standard as true skips the invoice's own template and goes straight to the
        // shipped one.
        if (!standard)
        {
            try
            {
                var embedded = Embedded(document);
                // A null result means no embedded template was found, so rendering continues with
                // the file template.
                if (embedded != null) return embedded;
            }
            catch (Exception exception) when (exception is System.Xml.Xsl.XsltException or System.Xml.XmlException or FormatException or ArgumentException)
            {
                // A failing embedded template falls back to the summary, not to the file template.
                return Summary(xml, "Gömülü şablon görüntülenemedi; UBL alanları gösteriliyor.");
            }
        }
        var path = Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "general_Gib.xslt");
        if (!File.Exists(path)) return Summary(xml, "UBL içinde görüntüleme şablonu bulunmuyor.");
        try
        {
        using var stream = File.OpenRead(path);
        using var reader = IncomingInvoiceUbl.Reader(stream);
        var transform = new System.Xml.Xsl.XslCompiledTransform();
        transform.Load(reader, new System.Xml.Xsl.XsltSettings(false, false), null);
        using var output = new LimitedWriter();
        using var source = document.CreateReader();
        transform.Transform(source, null, output);
        return output.ToString();
        }
        catch (Exception exception) when (exception is System.Xml.Xsl.XsltException or System.Xml.XmlException or ArgumentException)
        {
            // An output over the writer's cap also ends here, because it raises ArgumentException.
            return Summary(xml, "ERP standart şablonu bu UBL için görüntülenemedi; alan özeti gösteriliyor.");
        }
    }
    /// <summary>
    /// Picks the first AdditionalDocumentReference that has a binary object with an .xslt filename
    /// or an xslt mimeCode, or whose DocumentType is XSLT. It then decodes that reference's first
    /// binary object as base64. It returns null when there is no match or the text is blank; bad
    /// base64 throws FormatException, which Render catches.
    /// </summary>
    internal static string Embedded(XDocument document)
    {
        var reference = document.Descendants(IncomingInvoiceUbl.Cac + "AdditionalDocumentReference")
            .FirstOrDefault(r => r.Descendants(IncomingInvoiceUbl.Cbc + "EmbeddedDocumentBinaryObject").Any(b =>
                (((string?)b.Attribute("filename"))??string.Empty).EndsWith(".xslt",StringComparison.OrdinalIgnoreCase)
                || (((string?)b.Attribute("mimeCode"))??string.Empty).Contains("xslt",StringComparison.OrdinalIgnoreCase))
                || r.Element(IncomingInvoiceUbl.Cbc+"DocumentType")?.Value=="XSLT");
        var text=reference?.Descendants(IncomingInvoiceUbl.Cbc+"EmbeddedDocumentBinaryObject").FirstOrDefault()?.Value;
        if (string.IsNullOrWhiteSpace(text)) return null;
        var template = Convert.FromBase64String(text);
        // Decoded templates over 5,000,000 bytes are refused with ArgumentException, which Render
        // turns into the summary view.
        if (template.Length > 5_000_000) throw new ArgumentException("UBL şablonu çok büyük.");
        using var stream=new MemoryStream(template);
        using var reader=IncomingInvoiceUbl.Reader(stream);
        var transform=new System.Xml.Xsl.XslCompiledTransform();
        transform.Load(reader,new System.Xml.Xsl.XsltSettings(false,false),null);
        using var output=new LimitedWriter();using var source=document.CreateReader();
        transform.Transform(source,null,output);return output.ToString();
    }
    /// <summary>
    /// Builds a fallback page from parsed fields; text values are HTML-encoded, while numbers are
    /// appended as they are and the date uses dd.MM.yyyy.
    /// </summary>
    private static string Summary(byte[] xml,string note)
    {
        var i=IncomingInvoiceUbl.Parse(xml);
        var b=new System.Text.StringBuilder("<!doctype html><html lang='tr'><meta charset='utf-8'><style>body{font:14px Arial;padding:24px;color:#223}table{border-collapse:collapse;width:100%}td,th{border:1px solid #ccd;padding:8px;text-align:left}</style>");
        b.Append("<h1>e-Fatura · ").Append(Escape(i.Number)).Append("</h1><p>").Append(Escape(i.SupplierName)).Append("</p><p>").Append(Escape(i.SupplierTaxId)).Append(" · ").Append(i.Date.ToString("dd.MM.yyyy")).Append(" · ").Append(Escape(i.Profile)).Append("</p><p>").Append(Escape(note)).Append("</p><table><tr><th>Kod</th><th>Malzeme</th><th>Miktar</th><th>Birim</th><th>Fiyat</th><th>Net</th><th>KDV</th></tr>");
        foreach (var l in i.Lines) b.Append("<tr><td>").Append(Escape(l.Code)).Append("</td><td>").Append(Escape(l.Name)).Append("</td><td>").Append(l.Quantity).Append("</td><td>").Append(Escape(l.Unit)).Append("</td><td>").Append(l.Price).Append("</td><td>").Append(l.Net).Append("</td><td>").Append(l.Tax).Append("</td></tr>");
        return b.Append("</table><h2>Genel Toplam: ").Append(i.Total).Append(' ').Append(Escape(i.Currency)).Append("</h2><p>ETTN: ").Append(Escape(i.Uuid)).Append("</p></html>").ToString();
    }
    /// <summary>
    /// Null becomes an empty string, so missing fields render blank instead of throwing.
    /// </summary>
    internal static string Escape(string value) => WebUtility.HtmlEncode(value ?? "");
    private sealed class LimitedWriter : StringWriter {
        /// <summary>
        /// The check runs before each write against the text already buffered: with 9,999,999
        /// characters written, a further two-character write throws instead of growing past
        /// 10,000,000.
        /// </summary>
        private void Check(int length) { if (GetStringBuilder().Length + length > 10_000_000) throw new ArgumentException("UBL görüntüleme çıktısı çok büyük."); }
        public override void Write(char value) { Check(1); base.Write(value); }
        public override void Write(char[] buffer, int index, int count) { Check(count); base.Write(buffer,index,count); }
        public override void Write(string? value) { Check(value?.Length??0); base.Write(value); }
    }
}
