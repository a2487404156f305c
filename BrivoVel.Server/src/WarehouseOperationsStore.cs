/*
 * Serves two warehouse record kinds for one company: packing lists ("packages") and warehouse
 * loading slips (every other kind). Listing reads company-scoped rows and then filters them by the
 * caller's access rights. Packing lists take those rights from the package store, and loading
 * slips use Allowed. Save and Delete start a serializable transaction on the shared connection.
 * They compare the client's version with a freshly read one, write or delete, add a Log row
 * through Audit, and commit. Delete calls List inside its transaction so that the slip version is
 * computed from locked rows.
 */
using System.Collections.Generic;
using System.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Every query and command runs on connection c, and Save and Delete each begin their transaction
/// on it.
/// </summary>
internal sealed class WarehouseOperationsStore(Microsoft.Data.SqlClient.SqlConnection c, BankContext context, ErpDatabaseSettings settings)
{
    private int timeout => settings.CommandTimeoutSeconds;
    private System.Threading.Tasks.Task<List<Dictionary<string, object?>>> Read(Microsoft.Data.SqlClient.SqlTransaction? t, string sql, System.Threading.CancellationToken ct, params (string n, object? v)[] p) => SqlRowReader.Read(c, t, sql, timeout, ct, [("@company", context.Company), .. p]);
    /// <summary>
    /// A new package store is built on each access, so nothing is kept between uses.
    /// </summary>
    private global::BrivoVel.Server.SqlMaterialPackageStore Packages => new(settings, context.Company);
    /// <summary>
    /// The transaction t matters only for loading slips, where it also turns on UPDLOCK,HOLDLOCK
    /// for the header and item reads used for versions.
    /// </summary>
    internal async System.Threading.Tasks.Task<List<Dictionary<string, object?>>> List(string kind, System.Threading.CancellationToken ct, Microsoft.Data.SqlClient.SqlTransaction? t = null)
    {
        if (kind == "packages")
        {
            var rows = await Packages.List(c, context.Access, ct);
            // Only the ids the package store returns for this access survive the filter below; the
            // SQL itself reads every package of the company.
            var allowed = rows.Select(r => System.Convert.ToInt32(r["id"])).ToHashSet();
            // OUTER APPLY keeps packages with no detail lines: KalemSayisi is then 0, and the null
            // SUM becomes 0 through ISNULL.
            var packages = await Read(null, "SELECT p.Id id,p.Tarih,p.PaketKodu,p.Aciklama,p.Olusturan,p.OlusturmaTarihi," +
                "d.KalemSayisi,ISNULL(d.ToplamMiktar,0) ToplamMiktar FROM dbo.PaketlemeListesi p OUTER APPLY(" +
                "SELECT COUNT(*) KalemSayisi,SUM(d.Miktar) ToplamMiktar FROM dbo.PaketlemeDetaylari d " +
                "WHERE d.PaketId=p.Id AND d.SirketKodu=@company) d WHERE p.SirketKodu=@company ORDER BY p.PaketKodu,p.Id", ct);
            return [.. packages.Where(r => allowed.Contains(System.Convert.ToInt32(r["id"])))];
        }
        // BelgeTuru 0, 1 or 2 selects which document table joins, because each LEFT JOIN tests its
        // own type, so COALESCE takes department and account from the one that matched; any other
        // value yields 'Bilinmiyor!' with null BelgeNo and AccessDepartment.
        var result = await Read(t, """
            SELECT f.Id id,f.Id No,f.Tarih,f.Ozelkod,f.Aciklama,f.ToplayanKullaniciAdi,f.ToplamaZamani,f.KontrolEdildi,e.No EmirNo,
            CASE f.BelgeTuru WHEN 0 THEN N'Fatura' WHEN 1 THEN N'İrsaliye' WHEN 2 THEN N'Sipariş' ELSE N'Bilinmiyor!' END BelgeTuru,
            CASE f.BelgeTuru WHEN 0 THEN b.No WHEN 1 THEN m.No WHEN 2 THEN s.No END BelgeNo,
            ca.Adi BelgeCari,ca.YetkiKodu AccessCode,COALESCE(b.BolumKodu,m.BolumKodu,s.BolumKodu) AccessDepartment,
            f.BelgeTuru DocumentKind,f.BelgeId DocumentId
            FROM dbo.DepoYuklemeFis f LEFT JOIN dbo.YuklemeEmirleri e ON e.Id=f.EmirId AND e.SirketKodu=@company
            LEFT JOIN dbo.Belgeler b ON f.BelgeTuru=0 AND b.BelgeId=f.BelgeId AND b.SirketKodu=@company
            LEFT JOIN dbo.MalzemeFisleri m ON f.BelgeTuru=1 AND m.Id=f.BelgeId AND m.SirketKodu=@company
            LEFT JOIN dbo.Siparisler s ON f.BelgeTuru=2 AND s.SiparisId=f.BelgeId AND s.SirketKodu=@company
            LEFT JOIN dbo.Cariler ca ON ca.CariId=COALESCE(b.CariId,m.CariId,s.CariId) AND ca.SirketKodu=@company
            WHERE f.SirketKodu=@company ORDER BY f.Id
            """, ct);
        // Versiyon tam aynı fişe ait başlık+kalem ile hesaplanır.
        var headers = await Read(t, "SELECT * FROM dbo.DepoYuklemeFis " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE SirketKodu=@company", ct);
        // Item rows come in Id order, which fixes the order in which they are fed into the
        // version.
        var items = await Read(t, "SELECT * FROM dbo.DepoYuklemeDetaylari " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE SirketKodu=@company ORDER BY Id", ct);
        // Each slip's version is built from its header row followed by its detail rows, and Delete
        // compares this string with the client's version.
        foreach (var r in result)
        {
            var id = System.Convert.ToInt32(r["id"]);
            // Single needs exactly one header per slip id; both reads filter the same table by the
            // same company.
            var header = headers.Single(h => System.Convert.ToInt32(h["Id"]) == id);
            r["version"] = SqlMaterialCreationStore.Version(items.Where(i => System.Convert.ToInt32(i["DepoyuklemeFisId"]) == id).Prepend(header));
        }
        // Versions are computed for every row first, then rows the caller may not see are dropped.
        return [.. result.Where(Allowed)];
    }
    /// <summary>
    /// Unrestricted access passes every row; otherwise the department must be in Departments and a
    /// non-empty AccessCode must be in Codes, e.g. a listed department with AccessCode "" passes,
    /// but with a code absent from Codes it is hidden.
    /// </summary>
    private bool Allowed(Dictionary<string, object?> r) => context.Access.Unrestricted || (context.Access.Departments.Contains(System.Convert.ToString(r.GetValueOrDefault("AccessDepartment"))) && (string.IsNullOrEmpty(System.Convert.ToString(r.GetValueOrDefault("AccessCode"))) || context.Access.Codes.Contains(System.Convert.ToString(r["AccessCode"]))));
    /// <summary>
    /// Only packages can be opened; details gain material code and name from the materials visible
    /// to this access.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Open(string kind, int id, System.Threading.CancellationToken ct)
    {
        if (kind != "packages") throw new CardRuleException("Bu kaynak rehberinde düzenleme komutu bulunmuyor.", 400);
        var (header, details, version) = await Packages.Read(c, null, context.Access, id, ct);
        var materials = await Packages.Materials(c, null, context.Access, ct);
        // ToDictionary needs unique material ids, and the lookup below needs every detail's
        // MalzemeId to be among the returned materials.
        var byId = materials.ToDictionary(r => System.Convert.ToInt32(r["id"]));
        foreach (var r in details)
        {
            var m = byId[System.Convert.ToInt32(r["MalzemeId"])];
            r["MalzemeKodu"] = m["code"];
            r["MalzemeAdi"] = m["name"];
        }
        // Details without BirimSira sort as 0, and ties are broken by Id.
        return new { header, details = details.OrderBy(r => System.Convert.ToInt32(r.GetValueOrDefault("BirimSira") ?? 0)).ThenBy(r => System.Convert.ToInt32(r["Id"])), version };
    }
    /// <summary>
    /// Validates values against the table schema read in the same transaction, treating id 0 as an
    /// insert, then returns the id that Save uses as the record key.
    /// </summary>
    private async System.Threading.Tasks.Task<int> Write(Microsoft.Data.SqlClient.SqlTransaction? t, string table, string key, int id, Dictionary<string, object?> values, System.Threading.CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(c, t, table, timeout, ct);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(c, t, table, key, id, values, timeout, ct, default, default);
    }
    /// <summary>
    /// Tries PAKET plus the id padded to six digits, then suffixes -01 to -99; e.g. id 42 gives
    /// PAKET000042, then PAKET000042-01. Rows with this same id are excluded, and the range stays
    /// locked until commit.
    /// </summary>
    private async System.Threading.Tasks.Task<string> Code(Microsoft.Data.SqlClient.SqlTransaction? t, int id, System.Threading.CancellationToken ct)
    {
        var stem = "PAKET" + id.ToString("D6");
        for (var n = 0; n < 100; n++)
        {
            var value = stem + (n == 0 ? "" : "-" + n.ToString("D2"));
            var r = await Read(t, "SELECT Id FROM dbo.PaketlemeListesi WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND PaketKodu=@code AND Id<>@id", ct, ("@code", value), ("@id", id));
            if (r.Count == 0) return value;
        }
        // After 100 taken candidates, four hex characters of a new GUID are appended after X.
        return stem + "X" + System.Guid.NewGuid().ToString("N")[..4];
    }
    internal async System.Threading.Tasks.Task<object> Save(WarehouseHeaderSave input, System.Threading.CancellationToken ct)
    {
        if (input.Id < 0) throw new CardRuleException("Paket kimliği geçersiz.", 400);
        // Serializable isolation keeps the locked code and version reads valid until commit.
        var t = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // A null or blank code means the code is generated after the write.
            var code = (input.Code ?? "").Trim();
            var add = input.Id == 0;
            // For an existing package, a stale version is rejected with 409, and the duplicate
            // check below runs only if the code changed.
            if (input.Id > 0)
            {
                var current = await Packages.Read(c, t, context.Access, input.Id, ct);
                if (current.Version != input.Version) throw new CardRuleException("Paket değişti. Yeniden açın.", 409);
                add = System.Convert.ToString(current.Head["PaketKodu"]) != code;
            }
            // Kod eklenirken boş bırakılabilir; sistem aynı numaralayıcıyla üretir ve kendi insert'ini de kapsar.
            if (add && code != "" && (await Read(t, "SELECT Id FROM dbo.PaketlemeListesi WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND PaketKodu=@code AND Id<>@id", ct, ("@code", code), ("@id", input.Id))).Count > 0)
                throw new CardRuleException("Bu paket kodu zaten kayıtlı.", 409);
            // A blank description is stored as null, and an empty code is stored as null until one
            // is generated.
            var values = new Dictionary<string, object?> { ["Tarih"] = input.Date, ["PaketKodu"] = code == "" ? null : code, ["Aciklama"] = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim() };
            // Company, creator and creation time are written only on insert.
            if (input.Id == 0) { values["SirketKodu"] = context.Company; values["Olusturan"] = context.UserName + " · Web App"; values["OlusturmaTarihi"] = System.DateTime.Now; }
            var id = await Write(t, "PaketlemeListesi", "Id", input.Id, values, ct);
            // Generation needs the id, so a new package gets its code in a second update within
            // the same transaction.
            if (code == "")
            {
                code = await Code(t, id, ct);
                await Write(t, "PaketlemeListesi", "Id", id, new() { ["PaketKodu"] = code }, ct);
            }
            // input.Id 0 marks the audit row as an insert; otherwise it is recorded as a change.
            await Audit(t, "packages", id, input.Id == 0, false, $"Paket Kodu: {code} · Açıklama: {values["Aciklama"]}", ct);
            // If anything throws before this commit, the finally block disposes the uncommitted
            // transaction, which rolls it back.
            await t.CommitAsync(ct);
            return new { id };
        }
        finally { t.Dispose(); }
    }
    /// <summary>
    /// Packages are checked through the package store, and any other kind is treated as a loading
    /// slip; both then delete detail rows and the header together with an audit row.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Delete(string kind, WarehouseRecordDelete input, System.Threading.CancellationToken ct)
    {
        if (input.Id <= 0) throw new CardRuleException("Silinecek kayıt seçin.", 400);
        var t = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            string details, table, children, foreign;
            if (kind == "packages")
            {
                var current = await Packages.Read(c, t, context.Access, input.Id, ct);
                if (current.Version != input.Version) throw new CardRuleException("Paket değişti. Yeniden açın.", 409);
                details = $"Paket Kodu: {current.Head["PaketKodu"]} · Açıklama: {current.Head["Aciklama"]} · Kalem: {current.Rows.Count}"; table = "PaketlemeListesi"; children = "PaketlemeDetaylari"; foreign = "PaketId";
            }
            else
            {
                // Yükleme fişi bir mali belge değildir; mali tutar alanı yoktur.
                var rows = await Read(t, "SELECT * FROM dbo.DepoYuklemeFis WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.Id));
                // A missing slip gets the same access-denied error as one the caller cannot see.
                var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                // Calling List with t computes the version from rows under update locks, and it
                // applies Allowed to this slip.
                var visible = (await List(kind, ct, t)).SingleOrDefault(r => System.Convert.ToInt32(r["id"]) == input.Id) ?? throw new ErpAccessDeniedException();
                var items = await Read(t, "SELECT * FROM dbo.DepoYuklemeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE DepoyuklemeFisId=@id ORDER BY Id", ct, ("@id", input.Id));
                // Detail rows of another company block the delete.
                if (items.Any(r => System.Convert.ToString(r["SirketKodu"]) != context.Company)) throw new ErpAccessDeniedException();
                // A version mismatch means the slip or its lines changed since listing, giving
                // 409.
                if (System.Convert.ToString(visible["version"]) != input.Version) throw new CardRuleException("Sevkiyat fişi değişti. Listeyi yenileyin.", 409);
                details = $"Tarih: {row["Tarih"]} · No: {input.Id} · Tür: {visible["BelgeTuru"]} · Cari: {visible["BelgeCari"]} · Mali tutar alanı yok (yükleme fişi) · Açıklama: {row["Aciklama"]}";
                table = "DepoYuklemeFis"; children = "DepoYuklemeDetaylari"; foreign = "DepoyuklemeFisId";
            }
            // Child rows with another company or a null SirketKodu would be left behind by the
            // company-filtered delete, so they deny it.
            var foreignRows = await Read(t, $"SELECT Id FROM dbo.[{children}] WITH(UPDLOCK,HOLDLOCK) WHERE [{foreign}]=@id AND (SirketKodu<>@company OR SirketKodu IS NULL)", ct, ("@id", input.Id));
            if (foreignRows.Count > 0) throw new ErpAccessDeniedException();
            await SqlWarehouseDeleteGuard.Demand(c, t, timeout, table, children, ct);
            // Children are deleted before the header, in one batch, and both statements are
            // limited to the company.
            using var delete = new Microsoft.Data.SqlClient.SqlCommand($"DELETE dbo.[{children}] WHERE [{foreign}]=@id AND SirketKodu=@company; DELETE dbo.[{table}] WHERE Id=@id AND SirketKodu=@company", c, t) { CommandTimeout = timeout };
            delete.Parameters.AddWithValue("@id", input.Id); delete.Parameters.AddWithValue("@company", context.Company);
            await delete.ExecuteNonQueryAsync(ct);
            await Audit(t, kind, input.Id, false, true, details, ct);
            await t.CommitAsync(ct);
            return new { id = input.Id };
        }
        finally { t.Dispose(); }
    }
    /// <summary>
    /// Writes a new Log row, with ID 0 meaning insert; Degistirme is set only when the record was
    /// neither added nor deleted.
    /// </summary>
    internal System.Threading.Tasks.Task<int> Audit(Microsoft.Data.SqlClient.SqlTransaction t, string kind, int id, bool add, bool delete, string detail, System.Threading.CancellationToken ct) => SqlRecordWriter.Write(c, t, "Log", "ID", 0, new() { ["Tarih"] = System.DateTime.Now, ["Header"] = "Web App · " + (kind == "packages" ? "Paket Listeleri" : "Depo Sevkiyat Fişleri"), ["Details"] = "Web App · " + detail, ["KullaniciId"] = context.UserId, ["KullaniciAdiSoyadi"] = context.UserName + " · Web App", ["ModuleNo"] = 19, ["ProgramNo"] = kind == "packages" ? 9 : 7, ["KayitId"] = id, ["SirketKodu"] = context.Company, ["Ekleme"] = add, ["Degistirme"] = !add && !delete, ["Silme"] = delete }, timeout, ct, default, default);
}
