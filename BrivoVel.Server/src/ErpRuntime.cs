/*
 * Holds ERP helpers: a price quote record, a permission check run inside a SQL transaction, image
 * format sniffing and capped decoding, and a re-check that a user's customer scope did not change
 * during an operation. Demand checks the admin flag first, then a company row, then a program row.
 * Open calls Identify, then reads the image size before it decodes. Verify reloads the user and
 * compares sorted, serialized scopes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Primitives;
using ExcelDataReader;
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;
using Microsoft.Extensions.Configuration;
using ImageMagick;
namespace BrivoVel.Server;
internal sealed record ErpPriceQuote(decimal Price,
    string Source,
    int PriceScale,
    int CurrencyId,
    string Currency,
    decimal OriginalPrice,
    decimal ExchangeRate,
    DateTime? RateDate,
    string RateKind,
    decimal UnitFactor)
{
    internal bool HasCurrencySource { get; init; }
    public InvoiceCurrency DefaultCurrency { get; set; }
    /// <summary>
    /// Invariant culture keeps the decimal separator as '.' whatever the server culture is.
    /// </summary>
    public string PriceText => Price.ToString(CultureInfo.InvariantCulture);
    internal string CustomerMaterialCode { get; init; } = "";
    internal IReadOnlyDictionary<string, object> Measurements { get; init; }
}
internal static class ErpProgramAuthorization
{
    /// <summary>
    /// The field is limited to four names because it is put into the SQL text as a column name.
    /// HOLDLOCK holds the read rows locked until the caller's transaction ends. Admins pass at
    /// once. Other users need an enabled row for the company and a program row where both Oku and
    /// the requested column are true.
    /// </summary>
    internal static async Task Demand(SqlConnection c, SqlTransaction tx, string database, int actor, string company, string program, string field, int timeout, CancellationToken ct)
    {
        if (field is not ("Oku" or "Ekle" or "Duzenle" or "Cikar")) throw new ArgumentException("Geçersiz izin.");
        // Each ']' is doubled so the database name stays inside one bracketed identifier.
        var db = "[" + database.Replace("]", "]]") + "].dbo.";
        var user = (await SqlRowReader.Read(c, tx, "SELECT AdminYetki,YetkiGrubuId FROM " + db + "Kullanicilar WITH(HOLDLOCK) WHERE ID=@user",
            timeout, ct, ("@user", actor))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (user["AdminYetki"] is true) return;
        if ((await SqlRowReader.Read(c, tx, "SELECT TOP(1) KullaniciId FROM " + db + "KullaniciBolumYetki WITH(HOLDLOCK) WHERE KullaniciId=@user AND SirketNo=@company AND YetkiVar=1",
            timeout, ct, ("@user", actor), ("@company", company))).Count == 0) throw new ErpAccessDeniedException();
        // If the user's group is above zero, the group's rows are used; if it is zero or null, the
        // user's own rows are used. When several rows match, TOP(1) with ORDER BY Id takes the one
        // with the lowest Id.
        var rows = await SqlRowReader.Read(c, tx, $"SELECT TOP(1) Oku,[{field}] allowed FROM {db}KullaniciYetkileri WITH(HOLDLOCK) WHERE Program=@program AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id",
            timeout, ct, ("@program", program), ("@group", Convert.ToInt32(user["YetkiGrubuId"] ?? 0)), ("@user", actor));
        if (rows.Count != 1 || rows[0]["Oku"] is not true || rows[0]["allowed"] is not true) throw new ErpAccessDeniedException();
    }
}
internal static class ErpRasterImage
{
    /// <summary>
    /// Compares the leading bytes with fixed signatures. Anything unmatched, including empty input,
    /// is rejected with a rule error.
    /// </summary>
    internal static (MagickFormat Format, string Mime) Identify(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith((byte[])[137, 80, 78, 71, 13, 10, 26, 10])) return (MagickFormat.Png, "image/png");
        if (bytes.StartsWith((byte[])[255, 216, 255])) return (MagickFormat.Jpeg, "image/jpeg");
        if (bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8)) return (MagickFormat.Gif, "image/gif");
        if (bytes.StartsWith("BM"u8)) return (MagickFormat.Bmp, "image/bmp");
        if (bytes.StartsWith("II*\0"u8) || bytes.StartsWith("MM\0*"u8) || bytes.StartsWith("II+\0"u8) || bytes.StartsWith("MM\0+"u8)) return (MagickFormat.Tiff, "image/png");
        throw new CardRuleException("Resim dosyası okunamadı.");
    }
    internal static MagickImage Open(byte[] bytes)
    {
        var format = Identify(bytes).Format;
        try
        {
            // Only the first frame is read, so animated or multi-page files give a single image.
            var settings = new MagickReadSettings { Format = format, FrameIndex = 0, FrameCount = 1 };
            var info = new MagickImageInfo(bytes, settings);
            // Checks the size from header info before the full decode. The ulong cast stops the
            // product from overflowing: 8000×8000 = 64,000,000 passes, while 8001×8000 is
            // rejected.
            if ((ulong)info.Width * info.Height > 64000000) throw new CardRuleException("Resim önizleme için 64 milyon piksel sınırını aşıyor.");
            return new MagickImage(bytes, settings);
        }
        catch (MagickException) { throw new CardRuleException("Resim dosyası okunamadı."); }
    }
    internal static byte[] Jpeg(byte[] bytes)
    {
        using var image = Open(bytes);
        return image.ToByteArray(MagickFormat.Jpeg);
    }
}
internal static class ErpScopeRefresh
{
    /// <summary>
    /// Sorting each collection makes the fingerprint ignore order, so only a real change in
    /// membership or flags makes two fingerprints differ.
    /// </summary>
    private static string Fingerprint(CustomerAccess access) => JsonSerializer.Serialize(new
    {
        access.Unrestricted,
        Codes = access.Codes.Order(StringComparer.Ordinal),
        Departments = access.Departments.Order(StringComparer.Ordinal),
        HiddenTypes = access.HiddenTypes.Order()
    });
    /// <summary>
    /// Reloads the user, checks the company, read and operation permissions again, and rejects with
    /// status 409 if the fresh scope no longer matches the one the operation started with.
    /// </summary>
    internal static async Task Verify(ErpIdentityService identities, int user, string company, string program, string operation, CustomerAccess original, CancellationToken ct)
    {
        var current = await identities.FindAsync(user, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(current, company, ct) || !await identities.CustomerPermission(current, "Oku", ct, program) || !await identities.CustomerPermission(current, operation, ct, program)) throw new ErpAccessDeniedException();
        var fresh = await identities.CustomerScopeAsync(current, company, ct);
        if (Fingerprint(fresh) != Fingerprint(original)) throw new CardRuleException("İşlem sırasında kullanıcı yetkileri veya şirket kapsamı değişti. Kayıt geri alındı; ekranı yeniden açın.", 409);
    }
}
internal sealed record SimpleInvoiceResolvedLine(SimpleImportedInvoiceLine Line,
    Dictionary<string, object> Material,
    Dictionary<string, object> Warehouse = null);
