/*
 * Runs an external bridge executable that turns an invoice snapshot into either UBL XML (Build) or
 * a PDF (Matbu), using one shared Run routine. The snapshot is written to the process's standard
 * input as JSON. The process answers on standard output with a JSON object: an "ok" flag, error
 * details, and the document as base64 under "xml" or "pdf". Each failure path is turned into a
 * CardRuleException with a message and a numeric code. A 90-second limit, linked to the caller's
 * token, bounds the whole exchange, and the process tree is killed on cancellation.
 */
using System.Diagnostics;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ErpOutgoingUblBuilder : IOutgoingUblBuilder, IOutgoingMatbuRenderer
{
    /// <summary>
    /// File name only, resolved under Configuration/ElectronicBridge in the application base
    /// directory on every call.
    /// </summary>
    private readonly string executableName;

    public ErpOutgoingUblBuilder(string executableName = "AllevikOutgoingUbl.exe") =>
        this.executableName = executableName;

    public Task<byte[]> Build(
        IReadOnlyDictionary<string, object> snapshot,
        CancellationToken ct
    ) => Run(snapshot, false, ct);

    public Task<byte[]> Matbu(IReadOnlyDictionary<string, object> snapshot, CancellationToken ct) =>
        Run(snapshot, true, ct);

    /// <summary>
    /// The matbu flag chooses the response property to decode ("pdf" when true, "xml" when false)
    /// and how the decoded bytes are checked.
    /// </summary>
    private async Task<byte[]> Run(
        IReadOnlyDictionary<string, object> snapshot,
        bool matbu,
        CancellationToken ct
    )
    {
        var executable = Path.Combine(
            AppContext.BaseDirectory,
            "Configuration",
            "ElectronicBridge",
            executableName
        );
        // The executable's presence is checked before any process starts, so a missing component
        // fails with code 503 rather than a start error.
        if (!File.Exists(executable))
            throw new CardRuleException(
                "ERP UBL üretim bileşeni kurulmamış. Build-OutgoingUbl.ps1 çalıştırılmalıdır.",
                503
            );

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One token covers every read, write and wait below, so a hung bridge cannot block longer
        // than 90 seconds.
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new System.Text.UTF8Encoding(false),
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(executable)!,
            },
        };
        try
        {
            process.Start();
            // Both output reads start before stdin is written. If the child filled a pipe while we
            // were still writing, each side would wait on the other. Standard error is drained
            // only to keep its pipe from filling, and its text is discarded.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var errors = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.StandardInput.WriteAsync(
                System.Text.Json.JsonSerializer.Serialize(snapshot).AsMemory(),
                timeout.Token
            );
            // Closing stdin signals end of input; a bridge that reads to end-of-stream would
            // otherwise never finish.
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token);

            var resultText = await output;
            await errors;
            // The length is checked in characters after the whole output is already in memory,
            // before parsing.
            if (resultText.Length > 40_000_000)
                throw new CardRuleException("UBL üretimi boyut sınırını aşıyor.", 409);
            using var result = System.Text.Json.JsonDocument.Parse(resultText);
            // A nonzero exit code and "ok": false are handled the same way. "error" supplies the
            // message, and "validation" (only literal true) and "diagnostic" are attached to
            // Exception.Data for callers to inspect.
            if (process.ExitCode != 0 || !result.RootElement.GetProperty("ok").GetBoolean())
            {
                var error = new CardRuleException(
                    result.RootElement.TryGetProperty("error", out var message)
                        ? message.GetString() ?? "UBL üretilemedi."
                        : "UBL üretilemedi.",
                    409
                );
                if (
                    result.RootElement.TryGetProperty("validation", out var validation)
                    && validation.ValueKind == System.Text.Json.JsonValueKind.True
                )
                    error.Data["ErpSourceValidation"] = true;
                if (result.RootElement.TryGetProperty("diagnostic", out var diagnostic))
                    error.Data["ErpBridgeDiagnostic"] = diagnostic.GetString();
                throw error;
            }
            // The base64 property is read with a null-forgiving GetString, so a JSON null there
            // reaches Convert.FromBase64String as null.
            var bytes = Convert.FromBase64String(
                result.RootElement.GetProperty(matbu ? "pdf" : "xml").GetString()!
            );
            if (matbu)
            {
                // PDF output is accepted only if it begins with the ASCII bytes "%PDF-"; no other
                // structure is checked.
                if (!bytes.AsSpan().StartsWith("%PDF-"u8))
                    throw new CardRuleException("Matbu PDF çıktısı geçersiz.", 502);
            }
            else
                Application.IncomingInvoiceUbl.Load(bytes);
            return bytes;
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree. This catch also handles cancellation from
            // the caller's own token, not only the 90-second timeout.
            if (!process.HasExited)
                process.Kill(true);
            throw new CardRuleException(
                "UBL üretimi iptal edildi veya süresi doldu. Belge gönderilmedi.",
                409
            );
        }
        catch (System.Text.Json.JsonException)
        {
            // Unparseable output or invalid base64 JSON text surfaces as code 503.
            throw new CardRuleException("ERP UBL bileşeni geçerli yanıt döndürmedi.", 503);
        }
    }
}
