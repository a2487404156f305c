/*
 * Renders invoice HTML to PDF bytes by running a headless Edge or Chrome. Each call writes a fresh
 * temporary directory holding the HTML source, the output PDF and the browser profile. The browser
 * gets sixty seconds, or less if the caller cancels first. The PDF is read back and checked for
 * the PDF signature, and the directory is deleted whether the call succeeds or fails.
 */
using BrivoVel.Application;
using System.Diagnostics;
using System.Text;

namespace BrivoVel.Server;

// Renders the invoice HTML entirely inside one request-scoped temporary
// directory, which is deleted once the output has been read; no page, variable,
// generated file or object is shared between users.
internal static class HtmlPdfRenderer
{
    internal static async Task<byte[]> Render(
        string html,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        CancellationToken ct)
    {
        var configured = configuration["Platform:PdfBrowserPath"];
        // The locator takes the configured path as a hint. With no usable browser the caller gets
        // a 503 explaining what to install or configure.
        var browser = PdfBrowserLocator.Find(configured);
        if (browser is null)
            throw new CardRuleException("PDF oluşturucu sunucuda bulunamadı. Sunucuya tüm kullanıcılar için Microsoft Edge veya Google Chrome kurunuz ya da Platform:PdfBrowserPath ayarına tarayıcının tam dosya yolunu giriniz. Web App hizmet hesabının bu dosyaya erişebilmesi gerekir.", 503);

        // A new GUID per call gives concurrent renders separate source, output and profile files.
        var directory = Path.Combine(
            Path.GetTempPath(), "AllevikWebPdf_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var source = Path.Combine(directory, "invoice.html");
            var output = Path.Combine(directory, "invoice.pdf");
            // The prepended Content-Security-Policy blocks scripts and network loads and allows
            // only inline styles plus data: images and fonts, so the invoice HTML must embed any
            // images or fonts it uses. The file is written as UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(source,
                "<!doctype html><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:; script-src 'none'; connect-src 'none'; font-src data:;\">" + html,
                new UTF8Encoding(false), ct);
            var startInfo = new ProcessStartInfo(browser)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes each item as a separate argument, so paths with spaces need no
            // quoting. Putting the profile inside the temporary directory means it is deleted
            // together with the output.
            foreach (var argument in new[]
            {
                "--headless=new",
                "--disable-gpu",
                "--disable-extensions",
                "--disable-background-networking",
                "--no-first-run",
                "--no-default-browser-check",
                "--disable-javascript",
                "--no-pdf-header-footer",
                "--user-data-dir=" + Path.Combine(directory, "profile"),
                "--print-to-pdf=" + output,
                new Uri(source).AbsoluteUri
            })
                startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo)
                ?? throw new CardRuleException("PDF oluşturucu başlatılamadı.", 503);
            // Both pipes are drained while the process runs; if the redirected output were never
            // read, a full pipe buffer could stall the browser until the timeout.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            // The linked source fires on caller cancellation or after sixty seconds, whichever
            // comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
                await Task.WhenAll(stdout, stderr);
            }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed and awaited, so the cleanup below does not run
                // while a browser is still writing files.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
                // A cancellation from the caller is rethrown as cancellation; only the
                // sixty-second timeout becomes a 504.
                ct.ThrowIfCancellationRequested();
                throw new CardRuleException("PDF oluşturma zaman aşımına uğradı.", 504);
            }
            if (!File.Exists(output))
                throw new CardRuleException("Fatura PDF dosyası oluşturulamadı.", 502);
            var bytes = await File.ReadAllBytesAsync(output, ct);
            // A missing file or one that does not start with "%PDF-" gives a 502 instead of being
            // returned as a PDF.
            if (bytes.Length < 5 || !bytes.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
                throw new CardRuleException("PDF çıktısı geçersiz.", 502);
            return bytes;
        }
        finally
        {
            // Errors while deleting the directory are swallowed so they cannot replace the PDF
            // result or the exception already in flight.
            try { Directory.Delete(directory, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
