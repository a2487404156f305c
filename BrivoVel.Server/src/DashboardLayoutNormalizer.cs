/*
 * Turns dashboard XML that has a DataProvider element into current-format XML by running an
 * external Windows converter, and caches the result in memory. Normalize first cleans the bytes
 * with DashboardXmlPolicy and returns them as they are when there is no DataProvider element,
 * unless verifyNative is set. Otherwise it looks up the SHA-256 of the cleaned bytes in a
 * process-wide cache before starting the converter under a two-slot semaphore. The converter gets
 * the document as base64 on standard input and writes base64 to standard output; the decoded
 * result is cleaned again and cached.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Xml.Linq;
using BrivoVel.Application;
using BrivoVel.Shared;

namespace BrivoVel.Server;

/// <summary>
/// Eski dashboard XML belgelerini harici dönüştürücüyle güncel biçime çevirir
/// ve sonucu önbellekte tutar.
/// </summary>
internal sealed class DashboardLayoutNormalizer(IConfiguration configuration, IWebHostEnvironment environment)
{
    /// <summary>
    /// Shared by every instance; callers receive the cached array itself, so they must not modify
    /// it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Allows at most two converter processes at once across the whole process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(2);
    private readonly IConfiguration settings = configuration;
    private readonly IWebHostEnvironment hostEnvironment = environment;

    internal async Task<byte[]> Normalize(byte[] bytes, CancellationToken ct, bool verifyNative = false)
    {
        var clean = DashboardXmlPolicy.Normalize(bytes);
        var model = XDocument.Parse(System.Text.Encoding.UTF8.GetString(clean));
        if (!verifyNative && !model.Descendants().Any(x => x.Name.LocalName == "DataProvider")) return clean;
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(clean));
        if (Cache.TryGetValue(key, out var cached)) return cached;
        await Gate.WaitAsync(ct);
        try
        {
            // Checked again after waiting, because another caller may have converted the same
            // bytes meanwhile.
            if (Cache.TryGetValue(key, out cached)) return cached;
            var defaultPath = Path.Combine(AppContext.BaseDirectory, "Configuration",
                "ReportRuntime", "QuantumDashboardRuntime.exe");
            // The configured path wins; otherwise the executable next to the application binaries,
            // then the one under the content root.
            var runtime = settings["Erp:DashboardRuntimePath"] ?? (File.Exists(defaultPath)
                ? defaultPath
                : Path.Combine(hostEnvironment.ContentRootPath, "Configuration", "ReportRuntime",
                "QuantumDashboardRuntime.exe"));
            if (!OperatingSystem.IsWindows() || !File.Exists(runtime))
                throw new CardRuleException("Eski dashboard XML dönüştürücüsü bulunamadı. Build-DashboardRuntime.ps1 çalıştırın.", 503);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var start = new ProcessStartInfo(runtime)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Belge komut satırı yerine standart girişten base64 olarak aktarılır.
            using var process = Process.Start(start)
                ?? throw new CardRuleException("Dashboard XML dönüştürücüsü başlatılamadı.", 503);
            try
            {
                // Both output readers start before input is written, so a converter that fills its
                // output pipe cannot block while this side is still writing.
                var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
                var errors = process.StandardError.ReadToEndAsync(timeout.Token);
                await process.StandardInput.WriteAsync(Convert.ToBase64String(clean));
                process.StandardInput.Close();
                await process.WaitForExitAsync(timeout.Token);
                var text = await output;
                _ = await errors;
                // A failing exit code or more than 8,000,000 output characters gives 409; standard
                // error is read only to drain it.
                if (process.ExitCode != 0 || text.Length > 8_000_000)
                    throw new CardRuleException("Eski dashboard XML biçimi dönüştürülemedi. Kaynak tasarımı kontrol edin.", 409);
                var normalized = DashboardXmlPolicy.Normalize(Convert.FromBase64String(text));
                // At 32 entries the whole cache is emptied before the new entry is added.
                if (Cache.Count >= 32) Cache.Clear();
                Cache.TryAdd(key, normalized);
                return normalized;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new CardRuleException("Dashboard XML dönüşümü zaman aşımına uğradı.", 503);
            }
            finally
            {
                // Kills the converter and its children if it is still running after a timeout or
                // an error.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
        }
        finally { Gate.Release(); }
    }
}
