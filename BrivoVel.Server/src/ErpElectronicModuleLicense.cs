using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Reads the licensed module names from the license file. Every caught failure gives an empty set,
/// so no module counts as licensed.
/// </summary>
internal sealed class ErpElectronicModuleLicense(IConfiguration config) {
    readonly IConfiguration _config = config;
    internal (bool Invoice, bool Dispatch) Read() {
        // Reads the file once and checks both names in the same set.
        var modules = ReadModules();
        return (modules.Contains("E-Fatura"), modules.Contains("E-İrsaliye"));
    }
    /// <summary>
    /// Names match ordinally and case-sensitively. Each call rereads and decrypts the file.
    /// </summary>
    internal bool HasModule(string name) => ReadModules().Contains(name);
    internal IReadOnlySet<string> ReadModules() {
        try {
            var legacy = _config["Erp:LegacyLibraryPath"] ?? @"D:\Belgeler\Visual Studio 2017\Projects\Quantum Erp\Quantum Erp\bin\Debug\Kutuphanem.dll";
            var path = _config["Erp:LicensePath"] ?? Path.Combine(Path.GetDirectoryName(legacy)!, "SettingsLicanseNew.dll");
            if (!File.Exists(path)) return new HashSet<string>();
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var license = false;
            foreach (var raw in File.ReadLines(path)) {
                var line = raw.Trim();
                // Any header switches the section. Only keys under [Lisans] are kept,
                // case-insensitively, and a later duplicate key overwrites an earlier one.
                if (line.StartsWith('[')) license = line.Equals("[Lisans]", StringComparison.OrdinalIgnoreCase);
                else {
                    var i = line.IndexOf('=');
                    // Lines without '=' or with an empty key are skipped.
                    if (license && i > 0) values[line[..i].Trim()] = line[(i + 1)..].Trim();
                }
            }
            var crypto = Assembly.LoadFrom(legacy).GetType("Kutuphanem._CryptoEngine", true)!;
            string Decrypt(string key, string value, bool final) {
                var engine = Activator.CreateInstance(crypto, key);
                var method = crypto.GetMethod("Decrypt", [typeof(string), typeof(bool), typeof(bool)])!;
                return (string)(method.Invoke(engine, [value, true, final]) ?? "");
            }
            var normalized = Decrypt("LICENSE_ENGINE_KEY_PLACEHOLDER", "LICENSE_SEED_CIPHERTEXT_PLACEHOLDER", true);
            var documentKey = Decrypt(normalized, values["MusteriVergiNo"], false);
            // The key for the module list chains both earlier results. A missing MusteriVergiNo or
            // Modules key throws KeyNotFoundException, which gives the empty set.
            var json = Decrypt(normalized + documentKey, values["Modules"], false);
            using var document = JsonDocument.Parse(json);
            // Entries whose ModulAdi is null are dropped.
            return document.RootElement.EnumerateArray().Select(m => m.GetProperty("ModulAdi").GetString()).Where(n => n is not null).Cast<string>().ToHashSet(StringComparer.Ordinal);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TargetInvocationException or TypeLoadException or BadImageFormatException or MissingMethodException or KeyNotFoundException or JsonException or InvalidOperationException or ArgumentException) {
            return new HashSet<string>();
        }
    }
}
