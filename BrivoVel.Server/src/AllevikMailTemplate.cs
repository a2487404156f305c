/*
 * Builds the HTML and plain-text bodies of outgoing mail in one branded layout. Render wraps
 * either escaped plain text or the body and style blocks of an HTML report in fixed header and
 * footer tables, adding optional attachment and domain notes. Plain writes the matching text
 * version from the same arguments. Every caller-given value is escaped through H, except report
 * HTML.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class AllevikMailTemplate
{
    internal static string Render(string subject, string body, string domain, bool applicationDomain, string? attachment = null, bool reportHtml = false)
    {
        // Escaping runs before line breaks become <br>, so the tags stay live; CRLF is swapped
        // first so "a\r\nb" gives one break, "a<br>b", not two.
        string content = reportHtml
            ? ReportBody(body)
            : "<p style=\"margin:0;color:#334155;font-size:15px;line-height:1.8;word-wrap:break-word\">" +
              H(body).Replace("\r\n", "\n").Replace("\n", "<br>") + "</p>";
        string domainLabel = applicationDomain ? "Gönderim yapılan alan adı" : "Gönderen e-posta alan adı";
        // Blank or whitespace-only domains drop the note entirely, and applicationDomain only
        // picks its label.
        string domainNote = string.IsNullOrWhiteSpace(domain)
            ? ""
            : "<div style=\"margin-top:10px;font-size:11px;color:#64748b;line-height:1.7\">" + domainLabel + "<br><strong style=\"color:#334155;font-weight:600\">" +
              H(domain) + "</strong></div>";
        // The badge is the upper-cased extension, so "rapor.pdf" shows "PDF"; a name with no
        // extension leaves the badge cell empty.
        string attachmentNote = attachment is null ? "" :
            "<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin-top:28px;border:1px solid #dce8ec;background:#f5fafb;border-radius:8px\">" +
            "<tr><td width=\"56\" style=\"padding:16px;color:#087f91;font-size:11px;font-weight:bold\">" + H(Path.GetExtension(attachment).TrimStart('.').ToUpperInvariant()) + "</td><td style=\"padding:16px 16px 16px 0;font-size:13px;color:#24364b\"><strong>" + H(attachment) + "</strong><br><span style=\"color:#64748b;font-size:12px\">Belgeniz bu e-postanın ekinde yer almaktadır.</span></td></tr></table>";
        // The mso conditional comments are read only by Outlook, which gets a fixed 640-pixel
        // table in place of the max-width one.
        return $@"<!doctype html><html lang=""tr""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""><title>{H(subject)}</title></head>
<body style=""margin:0;padding:0;background:#f1f5f9;font-family:Arial,Helvetica,sans-serif;color:#24364b"">
<table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f1f5f9""><tr><td align=""center"" style=""padding:32px 12px"">
<!--[if mso]><table role=""presentation"" width=""640"" align=""center""><tr><td><![endif]-->
<table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""max-width:640px;background:#ffffff;border:1px solid #dfe7ef;border-radius:12px"">
<tr><td style=""height:4px;background:#08a4b6;font-size:1px;line-height:4px"">&nbsp;</td></tr>
<tr><td style=""padding:30px 32px 26px;background:#102b46;color:#ffffff""><div style=""font-size:25px;font-weight:bold;letter-spacing:3px"">ALLEVIK</div><div style=""margin-top:6px;color:#9edce4;font-size:11px;letter-spacing:2px"">ERP BULUT SİSTEMLERİ</div></td></tr>
<tr><td style=""padding:32px""><div style=""color:#078596;font-size:10px;font-weight:bold;letter-spacing:1.5px;margin-bottom:12px"">RAPOR VE BELGE PAYLAŞIMI</div><h1 style=""margin:0 0 24px;font-size:22px;line-height:1.4;font-weight:600;color:#17324f;word-wrap:break-word"">{H(subject)}</h1>{content}{attachmentNote}</td></tr>
<tr><td style=""padding:24px 32px 12px;border-top:1px solid #e5edf2;background:#f8fafc""><div style=""font-size:13px;font-weight:bold;color:#17324f"">Allevik Erp Bulut Sistemleri</div>{domainNote}<div aria-hidden=""true"" style=""padding-top:22px;text-align:right;color:#e4ecf2;font-size:30px;line-height:1.2;font-weight:bold;letter-spacing:3px"">Allevik Erp</div></td></tr>
</table><!--[if mso]></td></tr></table><![endif]-->
</td></tr></table></body></html>";
    }
    /// <summary>
    /// In report mode the body holds HTML, so the text part gives a fixed notice pointing to the
    /// HTML view in its place.
    /// </summary>
    internal static string Plain(string subject, string body, string domain, bool applicationDomain, bool reportHtml = false) =>
        subject + "\n\n" + (reportHtml ? "Rapor içeriği için bu e-postanın HTML görünümünü açın." : body) + "\n\nAllevik Erp Bulut Sistemleri" +
        (string.IsNullOrWhiteSpace(domain) ? "" : "\n" + (applicationDomain ? "Gönderim yapılan alan adı: " : "Gönderen e-posta alan adı: ") + domain);
    private static string ReportBody(string html)
    {
        const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.NonBacktracking;
        // Singleline lets "." cross lines, and the greedy group runs to the last closing body tag;
        // each regex throws if it runs past two seconds.
        Match body = Regex.Match(html, @"<body\b[^>]*>(.*)</body\s*>", options, TimeSpan.FromSeconds(2));
        // Style blocks are taken from the whole document, head included, and joined in order, so
        // report CSS survives when only the body is kept.
        string styles = string.Concat(Regex.Matches(html, @"<style\b[^>]*>.*?</style\s*>", options, TimeSpan.FromSeconds(2)).Select(m => m.Value));
        // With no body tag the whole input is used, so "<style>p{}</style><body><p>x</p></body>"
        // yields the div, "<style>p{}</style>", then "<p>x</p>".
        return "<div style=\"max-width:100%;overflow-x:auto\">" + styles + (body.Success ? body.Groups[1].Value : html) + "</div>";
    }
    /// <summary>
    /// Null becomes an empty string before encoding, so callers may pass null.
    /// </summary>
    internal static string H(string? value) => WebUtility.HtmlEncode(value ?? "");
}
