/*
 * Checks an ERP password by running it through an encryption class loaded by reflection from an
 * external assembly, then comparing the result with the stored key.
 */
using Microsoft.Extensions.Configuration;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace BrivoVel.Server;

internal sealed class LegacyPasswordVerifier
{
    private readonly Lazy<Type> type;

    public LegacyPasswordVerifier(IConfiguration config)
    {
        // The assembly is loaded only on first use, from Erp:LegacyLibraryPath or a default path
        // under the application directory. A missing type throws.
        type = new(() =>
        {
            string path = config["Erp:LegacyLibraryPath"] ?? Path.Combine(AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "Kutuphanem.dll");
            var assembly = Assembly.LoadFrom(path);
            return assembly.GetType("Kutuphanem._CryptoEngine", true)!;
        });
    }

    internal string Encode(string user, string password)
    {
        var engine = Activator.CreateInstance(type.Value, user) ?? throw new InvalidOperationException("ERP parola doğrulama bileşeni yüklenemedi.");
        return (string)(type.Value.GetMethod("Encrypt", [typeof(string), typeof(bool)])!.Invoke(engine, [password, true]) ?? "");
    }

    internal bool Matches(string user, string password, string saved)
    {
        // Hashing both strings gives equal-length digests, so FixedTimeEquals compares them in
        // time that does not depend on where they differ.
        var calculated = SHA256.HashData(Encoding.UTF8.GetBytes(Encode(user, password)));
        var actual = SHA256.HashData(Encoding.UTF8.GetBytes(saved));
        return CryptographicOperations.FixedTimeEquals(calculated, actual);
    }
}
