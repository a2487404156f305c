/*
 * Serves the postal code list and its edits over HTTP for the active user and company. The
 * endpoints pass each request to PostalCodeService, which checks permissions (or falls back to
 * demo mode), opens a company connection and hands the work to PostalCodeStore. List returns the
 * rows with a version hash. Every write must send that hash back. Mutate re-reads the rows under a
 * serializable transaction with update locks and rejects the write if the hash no longer matches.
 * It then loads the standard catalog, deletes one row or saves a batch, logging each change before
 * commit.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class PostalCodeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Demo mode applies when database settings are not configured or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Mixed into the version hash, so a version issued for one user or company never matches a
    /// write made under another.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:postal-codes";
    private async Task<bool> Permission(string field, CancellationToken ct)
    {
        // In demo mode only the "Oku" field is granted, so listing works and every write is
        // refused.
        if (Demo) return field == "Oku";
        // The menu must be loaded before the active user is read; a null user or a company the
        // user may not use raises access denied.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        // Uses the same "99-011" program code that Write passes to ErpProgramAuthorization inside
        // the transaction.
        return await identities.CustomerPermission(user, field, ct, "99-011");
    }
    private async Task Demand(string field, CancellationToken ct)
    { if (!await Permission(field, ct)) throw new ErpAccessDeniedException(); }
    private PostalCodeStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds, Scope);
    internal async Task<object> List(CancellationToken ct)
    {
        await Demand("Oku", ct);
        // Demo response with empty lists, an empty version and all write flags false.
        if (Demo) return new { Readable = true, Version = "", Rows = Array.Empty<object>(), Cities = Array.Empty<object>(), Districts = Array.Empty<object>(), Permissions = new { Eklendi = false, Duzeltildi = false, Silindi = false } };
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Reads without a transaction, so no lock hints are added here.
        var store = Store(c); var rows = await store.Read(null, ct);
        var cities = await SqlRowReader.Read(c, null, "SELECT PlakaNo id,CONVERT(varchar(10),PlakaNo) code,SehirAdi name,UlkeKodu country FROM dbo.Sehirler ORDER BY PlakaNo", settings.CommandTimeoutSeconds, ct);
        var districts = await SqlRowReader.Read(c, null, "SELECT Id id,IlceKodu code,IlceAdi name FROM dbo.Ilceler ORDER BY Id", settings.CommandTimeoutSeconds, ct);
        // The version is hashed from exactly the rows returned, so the client must echo it back
        // unchanged on save, delete or defaults.
        var version = store.Version(rows);
        // Each flag is a separate permission check, so the client can hide actions the user lacks.
        return new { Readable = false, Version = version, Rows = rows, Cities = cities, Districts = districts, Permissions = new { Eklendi = await Permission("Ekle", ct), Duzeltildi = await Permission("Duzenle", ct), Silindi = await Permission("Cikar", ct) } };
    }
    internal async Task<object> Write(string version, PostalCodeChange[]? rows, int? id, bool defaults, CancellationToken ct)
    {
        await Demand("Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using var system = menu.SistemBaglantisiOlustur();
        // The store calls this callback with its own transaction and a field name, so rights are
        // rechecked on the same connection before each kind of change.
        await Store(c).Mutate(version, rows, id, defaults, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, (tx, field) => ErpProgramAuthorization.Demand(c, tx, system.Database, menu.AktifKullanici!.Id, menu.SirketNo, "99-011", field, settings.CommandTimeoutSeconds, ct), ct);
        return new { ok = true };
    }
}
internal static class PostalCodeEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/postal-codes", async (PostalCodeService s, CancellationToken ct) => await Result(() => s.List(ct)));
        app.MapPost("/api/postal-codes/save", async (PostalCodeSave i, PostalCodeService s, CancellationToken ct) => await Result(() => s.Write(i.Version, i.Rows, null, false, ct)));
        // A missing Id becomes 0, which Mutate rejects with an ArgumentException and so a 400
        // response.
        app.MapPost("/api/postal-codes/delete", async (PostalCodeCommand i, PostalCodeService s, CancellationToken ct) => await Result(() => s.Write(i.Version, null, i.Id.GetValueOrDefault(), false, ct)));
        app.MapPost("/api/postal-codes/defaults", async (PostalCodeCommand i, PostalCodeService s, CancellationToken ct) => await Result(() => s.Write(i.Version, null, null, true, ct)));
    }
    /// <summary>
    /// Maps known failures to HTTP results: ArgumentException to 400, CardRuleException to its own
    /// status, access denied to 403, missing company to 409, and any SqlException to 409 carrying
    /// the SQL error number.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (ArgumentException e) { return Results.BadRequest(new ApiMessage(e.Message)); } catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); } catch (ErpAccessDeniedException) { return Results.Problem(title: "Posta kodları işlemi için yetkiniz bulunmuyor.", statusCode: 403); } catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); } catch (SqlException e) { return Results.Problem(title: $"Web App · Posta kodları işlemi geri alındı (SQL {e.Number}). Listeyi yenileyin.", statusCode: 409); } }
}
internal sealed class PostalCodeStore(SqlConnection c, string company, int timeout, string scope)
{
    /// <summary>
    /// With a transaction the read adds UPDLOCK and HOLDLOCK, so the rows stay locked until commit.
    /// Ordering by Id keeps the serialized hash input stable.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(SqlTransaction? tx, CancellationToken ct) => SqlRowReader.Read(c, tx, "SELECT Id id,IlPlakaKodu,IlceKodu,PostaKodu,Mahalle FROM dbo.PostaKodlari " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "ORDER BY Id", timeout, ct);
    /// <summary>
    /// Uppercase hex SHA-256 of the JSON of scope, company and rows; any changed column, added row
    /// or removed row gives a different version.
    /// </summary>
    internal string Version(IEnumerable<Dictionary<string, object?>> rows) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { scope, company, rows }))));
    internal static IReadOnlyList<string[]> Standards => standards.Value;
    /// <summary>
    /// Loaded once per process from the gzipped JSON resource; each entry is four strings in the
    /// column order used by ApplyStandards.
    /// </summary>
    private static readonly Lazy<string[][]> standards = new(static () =>
    {
        using var stream = typeof(PostalCodeStore).Assembly.GetManifestResourceStream("Quantum.PostalCodes.Standards") ?? throw new InvalidOperationException("Posta kodu kataloğu bulunamadı.");
        using var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
        return JsonSerializer.Deserialize<string[][]>(gzip) ?? throw new InvalidOperationException("Posta kodu kataloğu okunamadı.");
    });
    internal async Task Mutate(string version, PostalCodeChange[]? changes, int? deleteId, bool defaults, int user, string name, Func<SqlTransaction, string, Task> authorize, CancellationToken ct)
    {
        // Batch contents are validated before any transaction opens; the defaults and delete paths
        // skip this.
        if (!defaults && deleteId is null) PostalCodeRules.Validate(changes!);
        // Only a delete id of zero or below is rejected here; null means this is not a delete.
        if (deleteId is <= 0) throw new ArgumentException("Geçerli bir posta kodu seçin.");
        using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        await authorize(tx, "Oku");
        var rows = await Read(tx, ct);
        // Optimistic concurrency: the locked rows must hash to the version the client last read,
        // otherwise nothing is written.
        if (Version(rows) != version) throw new CardRuleException("Posta kodları veya kullanıcı/şirket kapsamı değişti. Listeyi yenileyin.");
        if (defaults)
        {
            // Loading the catalog both inserts and updates, so both rights are required.
            await authorize(tx, "Ekle"); await authorize(tx, "Duzenle");
            await ApplyStandards(tx, ct);
            await Log(tx, 0, user, name, true, false, ct, "Standart Posta Kodlarını Oluştur");
        }
        else if (deleteId is not null)
        {
            await authorize(tx, "Cikar");
            // The id must be among the rows just locked, so a row deleted since the last read
            // reports "not found".
            if (!rows.Any(r => Convert.ToInt32(r["id"]) == deleteId)) throw new CardRuleException("Posta kodu bulunamadı.");
            using var command = new SqlCommand("DELETE dbo.PostaKodlari WHERE Id=@id", c, tx) { CommandTimeout = timeout };
            command.Parameters.AddWithValue("@id", deleteId);
            // Exactly one row must be affected; any other count throws and the transaction rolls
            // back.
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Posta kodu silinemedi.");
            await Log(tx, deleteId.Value, user, name, false, true, ct);
        }
        else
        {
            // New rows carry Id 0 and need "Ekle"; rows with a positive Id need "Duzenle".
            if (changes!.Any(r => r.Id == 0)) await authorize(tx, "Ekle");
            if (changes.Any(r => r.Id > 0)) await authorize(tx, "Duzenle");
            var schema = await SqlRecordSchema.Read(c, tx, "PostaKodlari", timeout, ct);
            foreach (var row in changes)
            {
                var original = rows.SingleOrDefault(r => Convert.ToInt32(r["id"]) == row.Id);
                if (row.Id > 0 && original is null) { throw new CardRuleException("Posta kodu silinmiş. Listeyi yenileyin."); }
                // Uniqueness is checked only for new rows or changed codes, with a null code
                // compared as "". For example, changing a row from 34000 to 34100 looks for
                // another row holding 34100 with a different Id.
                if (original is null || Convert.ToString(original["PostaKodu"]) != (row.PostaKodu ?? ""))
                {
                    var found = await SqlRowReader.Read(c, tx, "SELECT TOP(1) Id FROM dbo.PostaKodlari WITH(UPDLOCK,HOLDLOCK) WHERE PostaKodu=@code AND Id<>@id", timeout, ct, ("@code", row.PostaKodu ?? ""), ("@id", row.Id));
                    if (found.Count > 0) throw new CardRuleException(row.PostaKodu + " PostaKodu Kayıtlı Lütfen Kodunu Değiştirin!", 400);
                }
                var values = PostalCodeRules.Values(row);
                SqlRecordSchema.Validate(schema, values, row.Id == 0);
                // The returned Id, which is the new key for inserts, is what gets logged.
                var saved = await SqlRecordWriter.Write(c, tx, "PostaKodlari", "Id", row.Id, values, timeout, ct);
                await Log(tx, saved, user, name, row.Id == 0, false, ct);
            }
        }
        // Commit happens only after every step succeeds; an exception disposes the transaction
        // uncommitted.
        await tx.CommitAsync(ct);
    }
    private async Task ApplyStandards(SqlTransaction tx, CancellationToken ct)
    {
        // TOP(0) INTO creates an empty temp table that takes its column types from
        // dbo.PostaKodlari.
        using (var setup = new SqlCommand("SELECT TOP(0) IlPlakaKodu,IlceKodu,Mahalle,PostaKodu INTO #PostalStandards FROM dbo.PostaKodlari", c, tx) { CommandTimeout = timeout }) await setup.ExecuteNonQueryAsync(ct);
        using var data = new System.Data.DataTable();
        foreach (var name in (string[])["IlPlakaKodu", "IlceKodu", "Mahalle", "PostaKodu"]) data.Columns.Add(name, typeof(string));
        // Catalog values map by position onto the four columns added above.
        foreach (var row in Standards) data.Rows.Add(row.Cast<object>().ToArray());
        using (var bulk = new SqlBulkCopy(c, SqlBulkCopyOptions.Default, tx) { DestinationTableName = "#PostalStandards", BulkCopyTimeout = timeout })
        { foreach (System.Data.DataColumn col in data.Columns) bulk.ColumnMappings.Add(col.ColumnName, col.ColumnName); await bulk.WriteToServerAsync(data, ct); }
        // Existing rows are grouped by code and neighborhood, and the lowest Id of each group is
        // matched to the catalog. Matched rows get province and district refreshed, unmatched
        // catalog rows are inserted, and the temp tables are dropped.
        using var command = new SqlCommand("""
SELECT PostaKodu,Mahalle,MIN(Id) ExistingId INTO #PostalExisting FROM dbo.PostaKodlari WITH(UPDLOCK,HOLDLOCK) GROUP BY PostaKodu,Mahalle;
SELECT s.*,p.ExistingId INTO #PostalMatches FROM #PostalStandards s LEFT JOIN #PostalExisting p ON p.PostaKodu=s.PostaKodu AND p.Mahalle=s.Mahalle;
UPDATE p SET IlPlakaKodu=s.IlPlakaKodu,IlceKodu=s.IlceKodu,Mahalle=s.Mahalle FROM dbo.PostaKodlari p JOIN #PostalMatches s ON s.ExistingId=p.Id;
INSERT dbo.PostaKodlari(IlPlakaKodu,IlceKodu,Mahalle,PostaKodu) SELECT IlPlakaKodu,IlceKodu,Mahalle,PostaKodu FROM #PostalMatches WHERE ExistingId IS NULL;
DROP TABLE #PostalMatches; DROP TABLE #PostalExisting; DROP TABLE #PostalStandards;
""", c, tx) { CommandTimeout = timeout };
        await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Writes under module 99, entry 11; without a description the text is Silme, Ekleme or
    /// Düzeltme, chosen by the delete and add flags.
    /// </summary>
    private Task Log(SqlTransaction tx, int id, int user, string name, bool add, bool delete, CancellationToken ct, string? description = null) => ErpBusinessLog.Write(c, tx, timeout, company, user, name, 99, 11, id, "Posta Kodları · " + (description ?? (delete ? "Silme" : add ? "Ekleme" : "Düzeltme")), add, ct, delete);
}
