/*
 * Builds an HTML summary page for one outgoing application response from its stored row and its
 * UBL XML document. The response code and description come from the first DocumentResponse
 * element, matched by local name so any namespace works, and fall back to row columns when the XML
 * lacks them. Every inserted value, including the whole XML shown in a collapsible block, is
 * HTML-encoded.
 */
using System.Net;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal static class ETransformationResponseViewer
{
    internal static string Render(Dictionary<string, object?> row, XDocument doc)
    {
        var response = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "DocumentResponse");
        // If no DocumentResponse exists, or it has no ResponseCode anywhere beneath it, the stored
        // YanitTuru column is used instead.
        var code = response?.Descendants().FirstOrDefault(e => e.Name.LocalName == "ResponseCode")?.Value ?? ETransformationStore.S(row, "YanitTuru");
        var description = response?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Description")?.Value ?? ETransformationStore.S(row, "YanitAciklamasi");
        return "<!doctype html><html lang='tr'><meta charset='utf-8'><title>Uygulama Yanıtı</title><style>"
            +"body{font:14px Arial;color:#162b40;margin:35px}h1{border-bottom:3px solid #008c99;padding-bottom:15px}"
            +"dt{font-weight:bold;margin-top:16px}dd{margin:5px 0}pre{white-space:pre-wrap;background:#f4f5f6;padding:15px}"
            +"</style><h1>Giden Uygulama Yanıtı</h1><dl>"
            +"<dt>Yanıt No / Tarihi</dt><dd>"+Html(ETransformationStore.S(row,"YanitNo"))+" · "+Html(ETransformationStore.S(row,"IssueDate"))+"</dd>"
            +"<dt>Alıcı</dt><dd>"+Html(ETransformationStore.S(row,"AliciUnvani"))+" · "+Html(ETransformationStore.S(row,"AliciVkno"))+"</dd>"
            +"<dt>Gelen Fatura No</dt><dd>"+Html(ETransformationStore.S(row,"GelenFaturaNo"))+"</dd>"
            +"<dt>Yanıt</dt><dd>"+Html(code)+" · "+Html(description)+"</dd>"
            +"<dt>UUID / Zarf UUID</dt><dd>"+Html(ETransformationStore.S(row,"UUID"))+" / "+Html(ETransformationStore.S(row,"EnvelopeUUID"))+"</dd></dl>"
            +"<details><summary>UBL XML</summary><pre>"+Html(doc.ToString())+"</pre></details></html>";
    }

    internal static string Html(string text) => WebUtility.HtmlEncode(text);
}
