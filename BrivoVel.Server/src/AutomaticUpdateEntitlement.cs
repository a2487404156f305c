/*
 * Finds the version-update end date of the license in use. It builds a private service container
 * with the site's data-protection keys and a named "licensing" HTTP client. It then resolves a
 * license id, checks the licensing configuration and asks the licensing SOAP client for the
 * license information.
 */
using BrivoVel.Application;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace BrivoVel.Server;

// The site's protected license selection is preferred; the stored active license and
// the configured license id are only fallbacks.
internal sealed class AutomaticUpdateEntitlement(
    ErpDatabaseSettings settings, IConfiguration configuration, AutomaticUpdateHost host)
{
    internal async Task<DateOnly?> Read(CancellationToken ct)
    {
        var keyDirectory = new DirectoryInfo(Path.Combine(host.Settings.SiteRoot, "App_Data", "DataProtectionKeys"));
        // Without the key folder, protected license data cannot be read, so this fails with status
        // 409.
        if (!keyDirectory.Exists)
            throw new CardRuleException("Kurulumun korumalı lisans anahtarı okunamadı; versiyon güncelleme tarihi doğrulanamadı.", 409);
        var services = new ServiceCollection();
        // The application name and key folder must match the site's for its protected data to be
        // unprotected; new keys are never generated here.
        services.AddDataProtection().SetApplicationName("BrivoVel.WebApp")
            .PersistKeysToFileSystem(keyDirectory).DisableAutomaticKeyGeneration();
        services.AddHttpClient("licensing", client =>
        {
            // Requests time out after 8 seconds, responses are capped at 32768 bytes and redirects
            // are not followed.
            client.Timeout = TimeSpan.FromSeconds(8);
            client.MaxResponseContentBufferSize = 32768;
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        // Disposed when the method returns, so the clients built from it are used only inside this
        // call.
        using var provider = services.BuildServiceProvider();
        var protectedStore = new WebSoapLicenseStore(settings, provider.GetRequiredService<IDataProtectionProvider>());
        var licenseId = await protectedStore.SelectedLicense(ct)
            ?? await new WebServerLicenseStore(settings).ActiveLicense(ct)
            ?? configuration["Licensing:LicenseId"];
        if (string.IsNullOrWhiteSpace(licenseId) || WebServerLicense.ConfigurationProblem(configuration, licenseId) is not null)
            throw new CardRuleException("Versiyon güncelleme bilgisi için mevcut lisans bağlantısı okunamadı.", 409);
        var client = new WebLicenseSoapClient(configuration, provider.GetRequiredService<IHttpClientFactory>());
        var info = await client.Information(licenseId, ct, true);
        // A value that is not in yyyy-MM-dd form yields null instead of an exception.
        return DateOnly.TryParseExact(info.VersionUpdateEnd, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var end) ? end : null;
    }
}
