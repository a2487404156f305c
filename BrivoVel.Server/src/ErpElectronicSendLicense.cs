using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class ErpElectronicSendLicense(IConfiguration configuration, int graceDays = 6) : IErpElectronicSendLicense {
    internal static Uri ServiceUri(IConfiguration configuration) {
        var value = configuration["Erp:LicenseServiceUrl"] ?? configuration["Licensing:AuthorityUrl"] ?? "https://license.vendor.example/LicenseService.asmx";
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !string.IsNullOrEmpty(uri.UserInfo) || uri.Scheme is not ("https" or "http") || (uri.Scheme == "http" && !uri.IsLoopback && !configuration.GetValue<bool>("Licensing:AllowHttp"))) throw new CardRuleException("Lisans servisi güvenli adresi yapılandırılmalıdır. Geçici HTTP kullanımı Licensing:AllowHttp ile ayrıca açılmalıdır.", StatusCodes.Status409Conflict);
        return uri;
    }

    public Task Verify(IReadOnlyDictionary<string, object?> company, CancellationToken ct) =>
        Task.CompletedTask;
}
