/*
 * Open and Save form a read-then-write pair. Open returns a row's values, a version and the
 * caller's scope, and reports only whether a password exists. Save needs that scope and version
 * back unchanged and writes only the fields it receives. Id 0 means a new definition: Open fills
 * defaults, and Save validates it as an insert. Save locks the row inside a serializable
 * transaction, checks the values against the table schema, writes, logs and commits as one unit.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record PanoramaMapping(string Table, string Field, string Value, List<Dictionary<string, object?>> Rows);

internal sealed record PanoramaParameterSave(int Id, string Version, string Scope, Dictionary<string, string> Values);

internal static class PanoramaParameters
{
    /// <summary>
    /// Both methods handle only these columns, and Save walks them in this order.
    /// </summary>
    internal static readonly string[] Fields = ["Adi", "ServisAdresi", "KullaniciAdi", "Sifre", "DistKodu", "Yil", "FirmaKodu", "ProjeKodu", "MuhasebeKoduOnEki", "KategoriKodu", "DepoKodu", "ServisVersiyonu", "BankaKodu"];

    internal static async Task<object> Open(SqlConnection db, int timeout, int id, string scope, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(db, null, "SELECT * FROM dbo.PanaromaParametre WHERE Id=@id", timeout, ct, ("@id", id));
        var row = rows.SingleOrDefault();
        // For id 0 an empty row stands in, so the version is computed from no data, and Save does
        // the same for id 0.
        if (row == null)
        {
            if (id != 0) throw new ArgumentException("Kaynak firma bulunamadı.");
            row = new Dictionary<string, object?>();
        }
        var version = CashCardStore.Version(row);
        var values = Fields.Where(f => f != "Sifre").ToDictionary(f => f, f =>
        {
            // Only a new definition gets defaults for missing values: "1" for FirmaKodu, "0" for
            // ServisVersiyonu and "" for the rest.
            if (id == 0 && row.GetValueOrDefault(f) == null) return f == "FirmaKodu" ? "1" : f == "ServisVersiyonu" ? "0" : "";
            return Convert.ToString(row.GetValueOrDefault(f)) ?? "";
        });
        // The password itself is never returned, only a flag saying whether one is stored.
        return new { id, source = scope, version, hasPassword = !string.IsNullOrEmpty(Convert.ToString(row.GetValueOrDefault("Sifre"))), values };
    }

    internal static async Task<object> Save(SqlConnection db, int timeout, PanoramaParameterSave input, BankContext context, CancellationToken ct)
    {
        if (input.Scope != $"{context.UserId}:{context.Company}:{context.CompanyId}")
            throw new CardRuleException("Şirket/kullanıcı değişti. Tanımı yeniden açın.");
        using var tx = db.BeginTransaction(IsolationLevel.Serializable);
        var rows = await SqlRowReader.Read(db, tx, "SELECT * FROM dbo.PanaromaParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id", timeout, ct, ("@id", input.Id));
        var old = rows.SingleOrDefault();
        if (old == null)
        {
            if (input.Id != 0) throw new ArgumentException("Kaynak firma bulunamadı.");
            old = new Dictionary<string, object?>();
        }
        if (CashCardStore.Version(old) != input.Version) throw new CardRuleException("Kaynak firma tanımı değişti. Yeniden açın.");
        // On an existing record a supplied name must equal the stored one, so a different name
        // needs a new definition.
        if (input.Id > 0 && input.Values.TryGetValue("Adi", out var adi) && adi != Convert.ToString(old.GetValueOrDefault("Adi")))
            throw new ArgumentException("Mevcut kaynak firmanın adı değiştirilemez. Farklı ad için yeni tanım açın.");
        var values = new Dictionary<string, object?>();
        foreach (var field in Fields)
        {
            if (!input.Values.TryGetValue(field, out var value)) continue;
            // An empty password is left out, so an existing password is kept unless a new one is
            // sent.
            if (field == "Sifre" && string.IsNullOrEmpty(value)) continue;
            var numeric = field is "FirmaKodu" or "Yil" or "ServisVersiyonu";
            if (numeric)
            {
                // An unchanged numeric value on an existing record is not written, so a stored
                // value that would fail parsing passes through untouched.
                if (input.Id > 0 && value == Convert.ToString(old.GetValueOrDefault(field))) continue;
                if (!int.TryParse(value, out var number)) throw new ArgumentException("Firma, yıl ve servis sürümü sayısal olmalıdır.");
                // Only 0 to 2 are accepted for a new service version: "3" is refused on a new
                // record, whose stored value counts as "".
                if (field == "ServisVersiyonu" && number is < 0 or > 2 && Convert.ToString(old.GetValueOrDefault(field)) != value)
                    throw new ArgumentException("Desteklenen bir servis sürümü seçin.");
                values[field] = number;
            }
            else values[field] = value ?? "";
        }
        // A new record with no password supplied gets an empty string for that column.
        if (input.Id == 0 && !values.ContainsKey("Sifre")) values["Sifre"] = "";
        var schema = await SqlRecordSchema.Read(db, tx, "PanaromaParametre", timeout, ct);
        // The last argument marks an insert when the id is 0.
        SqlRecordSchema.Validate(schema, values, input.Id == 0);
        // The id returned by the writer is the one logged and sent back to the caller.
        var id = await SqlRecordWriter.Write(db, tx, "PanaromaParametre", "Id", input.Id, values, timeout, ct);
        await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.UserName, 0, 0, id,
            "Panorama kaynak firma tanımı", input.Id == 0, ct, false, null, null, null);
        await tx.CommitAsync(ct);
        return new { id };
    }
}
