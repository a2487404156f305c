/*
 * Signs a UBL document by handing it to an external bridge program and then checks the result
 * before returning it. Sign runs one bridge process at a time, writes a JSON request to its
 * standard input and reads a JSON reply from its standard output. The reply carries an ok flag and
 * the signed XML as base64. Validate then checks that reply: exactly one XML-DSig signature, a
 * certificate whose serial number matches the company tax ID and is within its validity dates, a
 * verifying signature, and content identical to the original apart from signature parts.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ErpUblSigner : IErpUblSigner
{
    private readonly IConfiguration configuration;
    /// <summary>
    /// Static, so only one signing process runs at a time across all instances; later callers wait
    /// here.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    public ErpUblSigner(IConfiguration configuration) => this.configuration = configuration;

    public async Task<byte[]> Sign(byte[] xml, UblSignatureScope scope, CancellationToken ct)
    {
        var executable = Path.Combine(AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "QuantumSignatureBridge.exe");
        if (!File.Exists(executable)) throw new CardRuleException("Yerel mali mühür bileşeni kurulmamış.", 503);
        await Gate.WaitAsync(ct);
        try
        {
            // Linked source: either the caller's token or the ten-minute limit cancels the reads,
            // the write and the wait.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(10));
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardInputEncoding = new UTF8Encoding(false),
                    StandardOutputEncoding = Encoding.UTF8
                }
            };
            try
            {
                process.Start();
                // Both streams are read concurrently from the start, so a full output or error
                // pipe cannot stall the child while it is still being written to.
                var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
                var errors = process.StandardError.ReadToEndAsync(timeout.Token);
                var request = new
                {
                    legacyExecutablePath = configuration["Erp:LegacyExecutablePath"]
                        ?? @"D:\Belgeler\Visual Studio 2017\Projects\Quantum Erp\Quantum Erp\bin\Debug\Quantum Erp.exe",
                    xml = Convert.ToBase64String(xml),
                    scope.UserId,
                    scope.UserName,
                    scope.DisplayName,
                    scope.Label
                };
                await process.StandardInput.WriteAsync(JsonSerializer.Serialize(request).AsMemory(), timeout.Token);
                // Closing input marks the end of the JSON request for the child.
                process.StandardInput.Close();
                await process.WaitForExitAsync(timeout.Token);
                var result = await output;
                await errors;
                using var document = JsonDocument.Parse(result);
                // A reply with ok false becomes a 409; the message differs only by whether a
                // "cancelled" property is present.
                if (!document.RootElement.GetProperty("ok").GetBoolean())
                    throw new CardRuleException(document.RootElement.TryGetProperty("cancelled", out _)
                        ? "Mali mühür imzalama kullanıcı tarafından iptal edildi."
                        : "Mali mühür imzalama tamamlanamadı.", 409);
                var signed = Convert.FromBase64String(document.RootElement.GetProperty("xml").GetString()!);
                // The returned bytes are only handed back after Validate passes.
                Validate(signed, xml, scope.TaxId);
                return signed;
            }
            catch (OperationCanceledException)
            {
                // Cancellation or timeout kills the child and its process tree, then reports a
                // 409.
                if (!process.HasExited) process.Kill(true);
                throw new CardRuleException("Mali mühür imzalama iptal edildi veya süresi doldu. Yanıt gönderilmedi.", 409);
            }
        }
        finally { Gate.Release(); }
    }

    internal static void Validate(byte[] signed, byte[] original, string taxId)
    {
        // A null resolver stops external resources from being fetched while loading.
        var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        using (var source = new MemoryStream(signed))
        using (var reader = IncomingInvoiceUbl.Reader(source)) document.Load(reader);
        var signature = document.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")
            .OfType<XmlElement>()
            .SingleOrDefault() ?? throw new CardRuleException("İmzalı UBL içinde tek XML imzası bulunmalıdır.", 409);
        var certificateNode = signature.GetElementsByTagName("X509Certificate", "http://www.w3.org/2000/09/xmldsig#")
            .OfType<XmlElement>().FirstOrDefault()
            ?? throw new CardRuleException("İmza sertifikası bulunamadı.", 409);
        using var certificate = new X509Certificate2(Convert.FromBase64String(certificateNode.InnerText));
        // Takes the 10 or 11 digit serial number from the subject. Example: "CN=X,
        // SERIALNUMBER=1234567890" yields "1234567890". No match yields an empty string, which
        // fails the comparison below.
        var subjectTaxId = Regex.Match(certificate.Subject, @"(?:SERIALNUMBER|OID\.2\.5\.4\.5|2\.5\.4\.5)\s*=\s*(\d{10,11})(?:,|$)", RegexOptions.IgnoreCase).Groups[1].Value;
        if (subjectTaxId != taxId || DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter)
            throw new CardRuleException("Mali mühür kimliği şirketle uyuşmuyor veya sertifika süresi geçersiz.", 409);
        var signed1 = new SignedXml(document) { Resolver = null };
        signed1.LoadXml(signature);
        // With true, only the signature is verified against this certificate; chain trust is not
        // built.
        if (!signed1.CheckSignature(certificate, true))
            throw new CardRuleException("UBL imzası kriptografik olarak doğrulanamadı.", 409);
        var before = IncomingInvoiceUbl.Load(original);
        var after = IncomingInvoiceUbl.Load(signed);
        foreach (var doc in new[] { before, after })
        {
            // Signature extensions, cac:Signature, namespace declarations and whitespace-only text
            // are stripped from both copies. The deep comparison therefore tolerates only those
            // additions.
            doc.Descendants().Where(e => e.Name.LocalName == "UBLExtensions" || e.Name == IncomingInvoiceUbl.Cac + "Signature").Remove();
            doc.Descendants().Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            doc.DescendantNodes().OfType<XText>().Where(n => string.IsNullOrWhiteSpace(n.Value)).Remove();
        }
        if (!XNode.DeepEquals(before.Root, after.Root))
            throw new CardRuleException("İmzalanan yanıtın içeriği değişmiş.", 409);
    }
}
