using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class ErpElectronicBridge(Microsoft.Extensions.Configuration.IConfiguration configuration) : IErpElectronicTransport {
    readonly Microsoft.Extensions.Configuration.IConfiguration _configuration = configuration;
    public async Task<JsonElement> Execute(ElectronicBridgeInput input, CancellationToken ct) {
        var executable = Path.GetFullPath(_configuration["Erp:ElectronicBridgePath"]
            ?? Path.Combine(AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "QuantumElectronicBridge.exe"));
        if (!File.Exists(executable)) throw new CardRuleException("E-dönüşüm bağlantı bileşeni bulunamadı. Build-ElectronicBridge.ps1 ile derleyip platformu yeniden başlatın.", StatusCodes.Status503ServiceUnavailable);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        using var process = new Process {
            StartInfo = new ProcessStartInfo(executable) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(executable)!
            }
        };
        try {
            process.Start();
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var errors = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(input).AsMemory(), timeout.Token);
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token);
            var text = await output; await errors;
            if (text.Length > 60_000_000) throw new CardRuleException("E-dönüşüm yanıtı boyut sınırını aşıyor.", StatusCodes.Status502BadGateway);
            using var response = JsonDocument.Parse(text);
            if (process.ExitCode != 0 || !response.RootElement.GetProperty("ok").GetBoolean())
                throw new CardRuleException(response.RootElement.TryGetProperty("error", out var message) ? message.GetString() ?? "Entegratör işlemi tamamlanamadı." : "Entegratör işlemi tamamlanamadı.", StatusCodes.Status502BadGateway);
            return response.RootElement.GetProperty("data").Clone();
        } catch (OperationCanceledException) {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            var mutating = input.Operation is "respond" or "send" or "sendInvoice" or "cancelArchive";
            throw new CardRuleException(mutating
                ? "Yanıt gönderim sonucu belirsiz. Entegratör durumunu kontrol etmeden yeniden göndermeyin."
                : "E-dönüşüm sorgusu zaman aşımına uğradı.", StatusCodes.Status504GatewayTimeout);
        } catch (JsonException) {
            throw new CardRuleException("E-dönüşüm bağlantı bileşeni geçerli yanıt döndürmedi.", StatusCodes.Status502BadGateway);
        }
    }
}
