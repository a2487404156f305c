/*
 * Serves fixed-asset pick lists, maintains useful-life codes and posts asset documents. Every
 * entry point first awaits Demand with a program code and an action, and only then opens a company
 * or system connection. Writes run in a serializable transaction and read rows
 * WITH(UPDLOCK,HOLDLOCK), so competing writers wait until commit. Useful-life saves and deletes
 * compare the caller's Version with the stored row and answer 409 when they differ. Posting is
 * handed to PostDocumentCore, and the caller decides whether to commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class FixedAssetService
{
    internal async Task<object> DeletePivot(PivotLayoutDelete input, CancellationToken ct)
    {
        // Permission and scope are checked before the input is validated and before any connection
        // opens.
        await Demand("12-3-3", "Oku", ct); CheckScope(input.Scope);
        // Id must be positive and Revision at least 1, so Revision 0 is rejected without touching
        // the database.
        if (input.Id <= 0 || input.Revision < 1) throw new ArgumentException("Bir rapor düzeni seçin.");
        // Pivot layouts live on the system connection, not the company connection the other
        // methods use.
        using var c = database.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        await LayoutStore(c).Delete(input, ct); return new { ok = true };
    }
    internal async Task<object> Lookup(string field, string? search, string program, CancellationToken ct)
    {
        await Demand(program, "Oku", ct);
        // A null search passes, because the null-conditional comparison with 100 is false.
        if (search?.Length > 100) throw new ArgumentException("Arama çok uzun.");
        using var c = database.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The access result feeds the customer reader and the department filter of BolumKodu
        // through @all and @departments.
        var access = await identity.CustomersAsync(database.AktifKullanici, database.SirketNo, ct, program);
        if (field == "CariId")
        {
            // Customers go through their own reader with the trimmed search. clipped is only
            // reported when the search is blank and more than 100 customers come back.
            var customers = await CustomerLookupReader.Read(c, database.SirketNo, access, search?.Trim() ?? "", settings.CommandTimeoutSeconds, ct, false, true, false);
            var clipped = string.IsNullOrWhiteSpace(search) && customers.Count > 100;
            return new { items = customers, clipped, total = customers.Count };
        }
        if (field == "selectedUsefulLife")
        {
            // Exact code match returning at most one row, never clipped. A null search matches the
            // empty code.
            var one = await Store(c).Read("SELECT TOP(1) Id id,Kod code,[Adı] name,YilOmur FROM dbo.DemirbasFaydaliOmur WHERE Kod=@code ORDER BY Id", null, ct, ("@code", search ?? ""));
            return new { items = one, clipped = false, total = one.Count };
        }
        // Fields map only to fixed SQL text, so the field value never reaches the query, and
        // unknown fields throw. The Muhasebe fallback applies only to keys that are both defined
        // in Definitions.Fields and start with "Muhasebe".
        var sql = field switch
        {
            "TurFaydaliOmurKodu" => "SELECT Id id,Kod code,[Adı] name,YilOmur FROM dbo.DemirbasFaydaliOmur WHERE 1=1",
            "ProjeId" => "SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0",
            "asset" => "SELECT Id id,Kodu code,Adi name,Stok,Brm1,AlisFiyati,SatisFiyati,Kdv,AlisKdv,(SELECT COALESCE(SUM(Miktar),0) FROM dbo.DemirBasZimmetleri z WHERE z.DemirbasId=Demirbaslar.Id AND z.SirketKodu=@company AND z.GeriAlindi=0) ZimmetliMiktar FROM dbo.Demirbaslar WHERE SirketKodu=@company",
            "BolumKodu" => "SELECT BolumKodu id,BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company AND (@all=1 OR BolumKodu IN(SELECT value FROM " + SqlXmlList.Rows("@departments") + "))",
            "AmbarId" => "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company",
            "DovizTuru" => "SELECT DovizTuru id,MerkezBankasıKodu code,Aciklama name FROM dbo.Dovizturleri WHERE 1=1",
            "MasrafMerkeziId" => "SELECT Id id,Kodu code,Adi name FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company",
            "EkVergiKodu" => "SELECT Id id,Kodu code,Adi name,Oran FROM dbo.EkVergiKodlari WHERE 1=1",
            "KdvMuafiyetKodu" => "SELECT Kodu id,Kodu code,Adi name FROM dbo.KdvIstisnaKodlari WHERE 1=1",
            "personnel" => "SELECT PersonelId id,Kodu code,Adi+N' '+ISNULL(Soyad,N'') name FROM dbo.Personel WHERE SirketKodu=@company",
            "Kategori" => "SELECT ID id,Kategorikodu code,Adi name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company",
            "AltKategori" => "SELECT ID id,AltKategoriKodu code,Adi name FROM dbo.MalzemeAltKategoriler WHERE SirketKodu=@company",
            "Grup" => "SELECT ID id,GrupKodu code,Adi name FROM dbo.MalzemeGruplari WHERE SirketKodu=@company",
            _ when Definitions.Fields.Any(f => f.Key == field) && field.StartsWith("Muhasebe", StringComparison.Ordinal) => "SELECT Id id,Kod code,Adi name FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company",
            _ => throw new ArgumentException("Demirbaş seçim alanı geçersiz.")
        };
        // The inner query is wrapped in a shared filter on code and name. A blank search adds
        // TOP(101) so one extra row signals truncation: 250 matches give 101 rows, clipped true,
        // total 101. A non-blank search returns every match. All three parameters are always sent,
        // even when the inner query ignores them.
        var rows = await Store(c).Read("SELECT " + (string.IsNullOrWhiteSpace(search) ? "TOP(101) " : "") + "* FROM (" + sql + ") q WHERE @search=N'' OR CHARINDEX(@search,code)>0 OR CHARINDEX(@search,name)>0 ORDER BY code", null, ct,
            ("@search", search?.Trim() ?? ""), ("@all", access.Unrestricted), ("@departments", SqlXmlList.Serialize(access.Departments)));
        var clippedRows = string.IsNullOrWhiteSpace(search) && rows.Count > 100;
        return new { items = rows, clipped = clippedRows, total = rows.Count };
    }
    internal async Task<object> LifeSave(FixedAssetLifeBatch input, CancellationToken ct)
    {
        // The single permission Ekle covers both inserts and updates in the batch.
        await Demand("12-1-3", "Ekle", ct); CheckScope(input.Scope);
        if (input.Items == null) throw new ArgumentException("Faydalı ömür listesi geçersiz.");
        using var c = database.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        var s = Store(c);
        // Locks every existing row for the whole transaction. The list serves version checks and
        // is kept in step with the writes.
        var old = await s.Read("SELECT * FROM dbo.DemirbasFaydaliOmur WITH(UPDLOCK,HOLDLOCK) ORDER BY Id", tx, ct);
        var ids = new HashSet<int>();
        foreach (var row in input.Items)
        {
            // Id 0 means a new row and may repeat, positive Ids may appear once, and negatives
            // fail. So [0,0,5] passes while [5,5] throws; && binds tighter than ||.
            if (row.Id < 0 || !ids.Add(row.Id) && row.Id > 0) throw new ArgumentException("Faydalı ömür satırı geçersiz.");
            var prior = old.SingleOrDefault(r => FixedAssetStore.N(r, "Id") == row.Id);
            // A positive Id must exist with a matching version. Throwing here leaves the
            // transaction uncommitted, so earlier items in the batch are discarded too.
            if (row.Id > 0 && (prior == null || CardRecordValues.Version(prior) != row.Version)) throw new CardRuleException("Faydalı ömür kaydı değişti. Listeyi yenileyin.", 409);
            // The duplicate query runs only for new or changed codes and excludes the row's own
            // Id. For a new row that Id is 0.
            if ((prior == null || FixedAssetStore.S(prior, "Kod") != (row.Code ?? ""))
                && (await s.Read("SELECT TOP(1) Id FROM dbo.DemirbasFaydaliOmur WITH(UPDLOCK,HOLDLOCK) WHERE Kod=@code AND Id<>@id", tx, ct, ("@code", row.Code ?? ""), ("@id", row.Id))).Count > 0)
                throw new CardRuleException("Bu demirbaş tür kodu zaten kayıtlı.");
            // A null code or name becomes empty and a null life becomes 0. The company number is
            // only set on insert.
            var values = new Dictionary<string, object?> { ["Kod"] = row.Code ?? "", ["Adı"] = row.Name ?? "", ["YilOmur"] = row.Life ?? 0 };
            if (row.Id == 0) values["SirketKodu"] = database.SirketNo;
            var id = await s.Write("DemirbasFaydaliOmur", "Id", row.Id, values, tx, ct);
            // The cached entry is replaced with the written Id and code, so later items see this
            // batch's state.
            old.RemoveAll(r => FixedAssetStore.N(r, "Id") == id); old.Add(new() { ["Id"] = id, ["Kod"] = row.Code });
            // One log entry per item, flagged as an insert when the incoming Id was 0.
            await s.Log(tx, database.AktifKullanici.Id, database.AktifKullanici.DisplayName, id, "Demirbaş faydalı ömür kaydet", row.Id == 0, ct);
        }
        // The commit is reached only if every item passes.
        await tx.CommitAsync(ct); return new { saved = true };
    }
    internal async Task<object> LifeDelete(FixedAssetCommand input, CancellationToken ct)
    {
        await Demand("12-1-3", "Cikar", ct); CheckScope(input.Scope);
        using var c = database.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        var s = Store(c);
        // The single row is read under lock. A missing row and a version mismatch both give 409.
        var rows = await s.Read("SELECT * FROM dbo.DemirbasFaydaliOmur WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id", tx, ct, ("@id", input.Id));
        var row = rows.SingleOrDefault();
        if (row == null || CardRecordValues.Version(row) != input.Version) throw new CardRuleException("Faydalı ömür kaydı değişti. Listeyi yenileyin.", 409);
        await s.Execute("DELETE dbo.DemirbasFaydaliOmur WHERE Id=@id", tx, ct, ("@id", input.Id));
        // The log is written in the same transaction, so the delete and its log commit or roll
        // back together.
        await s.Log(tx, database.AktifKullanici.Id, database.AktifKullanici.DisplayName, input.Id, "Demirbaş faydalı ömür sildi", false, ct, true);
        await tx.CommitAsync(ct); return new { ok = true };
    }
    internal async Task<object> LifeSeed(string scope, CancellationToken ct)
    {
        await Demand("12-1-3", "Ekle", ct); CheckScope(scope);
        using var c = database.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // count tallies inserts and updated tallies overwrites of existing codes.
        var s = Store(c); int count = 0, updated = 0;
        // Each standard is matched by company and code. An existing row gets its name and life
        // overwritten, so running the seed again updates rather than duplicates.
        foreach (var row in Definitions.Standards)
        {
            var rows = await s.Read("SELECT TOP(1) Id FROM dbo.DemirbasFaydaliOmur WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code ORDER BY Id", tx, ct, ("@code", row.Kod));
            var prior = rows.SingleOrDefault();
            var values = new Dictionary<string, object?> { ["Kod"] = row.Kod, ["Adı"] = row.Adı, ["YilOmur"] = row.YilOmur };
            if (prior == null) values["SirketKodu"] = database.SirketNo;
            await s.Write("DemirbasFaydaliOmur", "Id", prior == null ? 0 : FixedAssetStore.N(prior, "Id"), values, tx, ct);
            if (prior == null) count++; else updated++;
        }
        // A single log entry with Id 0 covers the whole seed.
        await s.Log(tx, database.AktifKullanici.Id, database.AktifKullanici.DisplayName, 0, "Standart demirbaş türlerini oluşturdu", true, ct);
        await tx.CommitAsync(ct); return new { count, updated };
    }
    internal async Task<object> PostDocument(FixedAssetPostingCommand input, bool save, CancellationToken ct)
    {
        using var c = database.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        var result = await PostDocumentCore(input, save, c, tx, false, ct);
        // When save is false the transaction is disposed uncommitted, so any writes made by
        // PostDocumentCore roll back.
        if (save) await tx.CommitAsync(ct);
        return result;
    }
    /// <summary>
    /// Runs on the caller's connection and transaction and never commits; the caller owns the
    /// commit. The command uses program "12-2-1", the service Scope and an empty final string.
    /// </summary>
    internal Task<object> PostSavedDocument(SqlConnection c, SqlTransaction tx, int id, CancellationToken ct) =>
        PostDocumentCore(new(id, "12-2-1", Scope, ""), true, c, tx, true, ct);
}
