/*
 * Runs a separate bridge executable to import orders from Excel and returns its JSON reply. The
 * request is serialized to JSON on standard input, and the reply is read from standard output. The
 * run is limited by a 90-second timeout and by a size cap on the reply. Failures become
 * CardRuleException with an HTTP-style code: 503 when the executable is absent, 409 when it
 * rejects the input, 504 on timeout or cancellation, 502 when the reply is not valid JSON.
 */
using BrivoVel.Application;
using System.Security.Claims;

namespace BrivoVel.Server;

internal sealed class OrderImportBridge
{
    internal static async Task<System.Text.Json.JsonElement> Run(object request, CancellationToken ct)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Configuration", "ReportRuntime", "QuantumOrderImportBridge.exe");
        if (!File.Exists(path))
            throw new CardRuleException("Excel aktarım bileşeni kurulu değil. Build-OrderImportBridge.ps1 ile hazırlayın.", 503);
        // Either caller cancellation or the 90-second limit cancels every pipe operation and the
        // exit wait, so both end in the 504 handler.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        using var process = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo(path)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false), StandardOutputEncoding = System.Text.Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(path)!
        } };
        try
        {
            process.Start();
            // Both output pipes start draining before stdin is written, so the child cannot stall
            // on a full pipe.
            var errors = process.StandardError.ReadToEndAsync(timeout.Token);
            var output = Read(process.StandardOutput, timeout.Token);
            await process.StandardInput.WriteAsync(System.Text.Json.JsonSerializer.Serialize(request).AsMemory(), timeout.Token);
            // Closing stdin gives the child end-of-input.
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token);
            var text = await output; _ = await errors;
            using var document = System.Text.Json.JsonDocument.Parse(text);
            if (process.ExitCode != 0 || !document.RootElement.GetProperty("ok").GetBoolean())
                throw new CardRuleException(document.RootElement.GetProperty("error").GetString()!, 409);
            // The reply is cloned because the parsed document is disposed when the method returns.
            return document.RootElement.Clone();
        }
        catch (OperationCanceledException) { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } throw new CardRuleException("Excel aktarımının süresi doldu; sonuçları yenileyip kontrol edin.", 504); }
        catch (System.Text.Json.JsonException) { throw new CardRuleException("Excel bileşeni geçerli yanıt döndürmedi.", 502); }
    }

    private static async Task<string> Read(StreamReader reader, CancellationToken ct)
    {
        var result = new System.Text.StringBuilder();
        var buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            // The cap is checked before appending, so 39,995,000 characters plus an
            // 8,192-character read is rejected.
            if (result.Length + read > 40000000) throw new CardRuleException("Excel verisi izin verilen boyutu aşıyor.", 409);
            result.Append(buffer, 0, read);
        };
        return result.ToString();
    }
}
