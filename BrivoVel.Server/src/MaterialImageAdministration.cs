/*
 * Reads and stores the per-company material image service settings. Passwords are encrypted with
 * ASP.NET Core Data Protection under one fixed purpose string, so Protect and the decryption
 * inside Read must keep using the same purpose. Read checks for an active user and company, loads
 * that company's row from dbo.Sirketler and returns a MaterialImageConnection. Blank URLs in that
 * row are replaced by built-in defaults. The password is decrypted only when Password is read, so
 * a bad stored value fails at that point rather than during Read.
 */
using Microsoft.AspNetCore.DataProtection;
using System.Security.Cryptography;

namespace BrivoVel.Server;

internal sealed class MaterialImageConnection(
    string downloadUrl,
    string uploadUrl,
    string password,
    Func<string>? resolvePassword = null)
{
    internal string DownloadUrl { get; } = downloadUrl;
    internal string UploadUrl { get; } = uploadUrl;
    /// <summary>
    /// Tests the stored, still-encrypted text, so it can be true even when decryption would fail.
    /// </summary>
    internal bool HasPassword => !string.IsNullOrWhiteSpace(password);
    /// <summary>
    /// Runs the resolver on every read, so each access decrypts again and may throw; without a
    /// resolver the raw constructor value is returned.
    /// </summary>
    internal string Password => resolvePassword?.Invoke() ?? password;

    public override string ToString() => "Web App · Merkez resim bağlantısı";
}

internal static class MaterialImageCompany
{
    /// <summary>
    /// Changing this purpose string makes every previously saved password undecryptable.
    /// </summary>
    private const string Purpose = "Allevik.MaterialImages.CompanyPassword.v1";

    internal static string Protect(string value, IDataProtectionProvider protection)
    {
        // The limit applies to the plain text before encryption; for example, 1001 characters is
        // rejected with status 400.
        if (value.Length > 1000)
        {
            throw new BrivoVel.Application.CardRuleException(
                "Merkez resim parolası en fazla 1000 karakter olabilir.", 400);
        }
        // An empty password is stored as an empty string rather than encrypted, and Read's
        // resolver maps it straight back to empty.
        return value == "" ? "" : protection.CreateProtector(Purpose).Protect(value);
    }

    internal static Uri Address(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            uri.UserInfo != "" ||
            uri.Fragment != "" ||
            uri.Query != "")
        {
            throw new BrivoVel.Application.CardRuleException(
                "Merkez resim servisi adresi geçersiz.", 400);
        }
        return uri;
    }

    internal static async Task<MaterialImageConnection> Read(
        FormMenu menu,
        ErpDatabaseSettings settings,
        IDataProtectionProvider protection,
        CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        if (menu.AktifKullanici is null || menu.AktifSirket is null)
        {
            throw new ErpAccessDeniedException();
        }
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT MaterialImageDownloadUrl,MaterialImageUploadUrl,MaterialImagePassword " +
            "FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds,
            ct,
            ("@id", menu.AktifSirket.Id),
            ("@company", menu.SirketNo));
        // No matching row is reported as access denied; more than one row makes SingleOrDefault
        // throw.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A missing key or a null value becomes an empty string.
        string Text(string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
        var stored = Text("MaterialImagePassword");
        var download = Text("MaterialImageDownloadUrl").Trim();
        var upload = Text("MaterialImageUploadUrl").Trim();
        return new MaterialImageConnection(
            download.Length == 0 ? "http://images.vendor.example/urunresimleri/" : download,
            upload.Length == 0 ? "http://service.vendor.example/ImageService.asmx" : upload,
            stored,
            () =>
            {
                // Decryption happens here, each time Password is read, not while the row is
                // loaded.
                try
                {
                    return stored == ""
                        ? ""
                        : protection.CreateProtector(Purpose).Unprotect(stored);
                }
                catch (CryptographicException)
                {
                    // A value that no longer decrypts becomes a 409 that asks the user to save the
                    // password again on the company card.
                    throw new BrivoVel.Application.CardRuleException(
                        "Merkez resim parolası çözülemiyor. Şirket kartında parolayı yeniden kaydedin.", 409);
                }
            });
    }
}
