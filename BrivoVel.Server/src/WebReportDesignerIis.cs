/*
 * Finds the report designer's data folder under the content root, tells whether the process runs
 * as an IIS worker, reads a small JSON binding record and writes a machine-protected secret file.
 * Read returns null when the record is absent and turns an oversized, malformed or out-of-range
 * record into a CardRuleException with status 503. WriteGateway creates the sessions folder and
 * writes gateway.bin only once, encrypted with DPAPI.
 */
using System.Diagnostics; 
using System.Security.Cryptography; 
using System.Text; 
using System.Text.Json; 
using BrivoVel.Application; 
 
namespace BrivoVel.Server; 
 
internal static class WebReportDesignerIisHosting 
{ 
    internal static string Root(string contentRoot) => 
        Path.Combine(contentRoot, "App_Data", "ReportDesigner"); 
 
    /// <summary>
    /// Either a non-blank APP_POOL_ID variable or a process named w3wp (any letter case) is enough
    /// to count as an IIS worker.
    /// </summary>
    internal static bool IsIisWorker() => 
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("APP_POOL_ID")) || 
        Process.GetCurrentProcess().ProcessName.Equals("w3wp", StringComparison.OrdinalIgnoreCase); 
 
    internal static WebReportDesignerIisBinding? Read(string contentRoot) 
    { 
        string path = Path.Combine(Root(contentRoot), "iis-hosting.json"); 
        if (!File.Exists(path)) return null; 
        try 
        { 
            // Files over 4096 bytes are refused before they are parsed, and the thrown
            // JsonException sends them to the same 503 error as bad JSON.
            if (new FileInfo(path).Length > 4096) throw new JsonException(); 
            var value = JsonSerializer.Deserialize<WebReportDesignerIisBinding>( 
                File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); 
            // Version must be exactly 1 and Port must be 1024 to 65535, so 80 is rejected and 8080
            // passes; SiteName must be non-blank and at most 100 characters.
            if (value is null || value.Version != 1 || value.Port is < 1024 or > 65535 ||
                string.IsNullOrWhiteSpace(value.SiteName) || value.SiteName.Length > 100) throw new JsonException(); 
            return value; 
        } 
        catch (JsonException) 
        { 
            throw new CardRuleException( 
                "Normal IIS tasarımcı kurulum kaydı geçersiz. Install-ReportDesignerIis.ps1 ile kurulumu yeniden doğrulayın.", 
                StatusCodes.Status503ServiceUnavailable); 
        } 
    } 
 
    internal static void WriteGateway(string runtime, string secret) 
    { 
        if (!OperatingSystem.IsWindows()) 
            throw new CardRuleException("Normal IIS tasarımcısı Windows gerektirir.", StatusCodes.Status503ServiceUnavailable); 
        Directory.CreateDirectory(Path.Combine(runtime, "sessions")); 
        string path = Path.Combine(runtime, "gateway.bin"); 
        // An existing gateway.bin is never overwritten, so a different secret passed on a later
        // call is ignored.
        if (File.Exists(path)) return; 
        byte[] plain = Encoding.UTF8.GetBytes(secret); 
        try 
        { 
            // The entropy includes the runtime folder's own name, so decryption needs the same
            // folder name and the same machine, because the scope is LocalMachine.
            File.WriteAllBytes(path, ProtectedData.Protect( 
                plain, Encoding.UTF8.GetBytes("Quantum.WebApp.ReportDesigner.v1|" + Path.GetFileName(runtime)), 
                DataProtectionScope.LocalMachine)); 
        } 
        finally { CryptographicOperations.ZeroMemory(plain); } 
    } 
} 

internal sealed record WebReportDesignerIisBinding(int Version, int Port, string SiteName);
