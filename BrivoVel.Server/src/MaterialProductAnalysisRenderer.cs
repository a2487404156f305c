/*
 * Turns report pages into a PDF or XLSX file by running an external program next to the
 * application. The pages and format go to it as JSON on standard input. It must answer on standard
 * output with JSON holding an "ok" flag and base64 "content".
 */
namespace BrivoVel.Server;

using BrivoVel.Application;
using BrivoVel.Application.ProductAnalysis;

/// <summary>Delegates fidelity rendering to an isolated report runtime process.</summary>
internal sealed class MaterialProductAnalysisRenderer
{
    internal async Task<byte[]> Render(IReadOnlyList<MalzemeDetayliUrunAnalizSayfa> pages, string format, CancellationToken ct)
    {
        //Only named compatibility renderers are valid; callers cannot execute arbitrary command names.
        if (format is not ("pdf" or "xlsx")) throw new ArgumentException("Çıktı türü geçersiz.");
        // The program path is fixed under the application base directory, and a missing file
        // yields 503.
        var executable = Path.Combine(AppContext.BaseDirectory, "Configuration", "ReportRuntime", "QuantumMaterialProductAnalysis.exe");
        if (!File.Exists(executable)) throw new CardRuleException("Ürün analiz rapor bileşeni bulunamadı.", 503);

        // The linked source fires when the caller cancels or after two minutes, whichever comes
        // first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        using var process = new System.Diagnostics.Process
        {
            StartInfo = new(executable)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardInputEncoding = new System.Text.UTF8Encoding(false), StandardOutputEncoding = System.Text.Encoding.UTF8, WorkingDirectory = Path.GetDirectoryName(executable)!
            }
        };

        // The flag keeps the finally block from querying HasExited on a process that never
        // started.
        var started = false;
        try
        {
            process.Start();
            started = true;
            // Both output streams are drained before input is written, so the child cannot stall
            // on a full pipe; the error text is awaited but discarded.
            var errors = process.StandardError.ReadToEndAsync(timeout.Token);
            var output = Read(process.StandardOutput, timeout.Token);
            await process.StandardInput.WriteAsync(System.Text.Json.JsonSerializer.Serialize(new { Format = format, Pages = pages }, ErpDecimalJson.Report).AsMemory(), timeout.Token);
            // Closing standard input marks the end of the JSON, which lets the program finish.
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token);

            using var document = System.Text.Json.JsonDocument.Parse(await output, default(System.Text.Json.JsonDocumentOptions));
            _ = await errors;
            // A non-zero exit code or "ok": false both yield 409, even when output was produced.
            if (process.ExitCode != 0 || document.RootElement.GetProperty("ok").GetBoolean() is false)
                throw new CardRuleException("Ürün analiz rapor çıktısı oluşturulamadı.", 409);
            return Convert.FromBase64String(document.RootElement.GetProperty("content").GetString()!);
        }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            // A caller cancellation is rethrown as such, and only the two-minute timeout becomes
            // 504.
            ct.ThrowIfCancellationRequested();
            throw new CardRuleException("Ürün analiz raporu oluşturma süresi doldu. Filtreleri daraltın.", 504);
        }
        catch (System.Text.Json.JsonException)
        {
            throw new CardRuleException("Ürün analiz rapor bileşeni geçerli çıktı döndürmedi.", 502);
        }
        finally { if (started && !process.HasExited) process.Kill(entireProcessTree: true); }
    }

    /// <summary>
    /// Reads in 8192-char chunks and checks the 90,000,000-char cap before appending, so an
    /// oversized output fails with 409 without ever being held in full.
    /// </summary>
    private static async Task<string> Read(StreamReader reader, CancellationToken ct)
    {
        var text = new System.Text.StringBuilder();
        var buffer = new char[8192];
        int count;
        while ((count = await reader.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            if (text.Length + count > 90_000_000) throw new CardRuleException("Rapor çıktı boyutu sınırı aşıldı.", 409);
            text.Append(buffer, 0, count);
        }
        return text.ToString();
    }
}
