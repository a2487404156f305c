/*
 * Quick-creates material cards that copy inherited fields from an active base material, and serves
 * the lookup grid used to pick that base. Apply runs one serializable transaction. It reads the
 * base row under update locks and compares its version, then reads three table schemas once. For
 * each row it checks the code, then inserts the material, its barcode, an optional image and an
 * audit log entry. Rows with an empty or already used code are reported as skipped instead of
 * failing the batch. Any exception leaves before the single commit, so disposing the uncommitted
 * transaction rolls back every earlier row.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>SQL-backed quick creation of materials from a base material, with barcodes and images.</summary>
internal sealed class SqlMaterialQuickCreateStore(ErpDatabaseSettings settings, string company)
{
    /// <summary>
    /// The field list is the inherited columns plus identity, code, category and unit columns, and
    /// Distinct drops repeats already in Inherited. Scope is given the command and returns the
    /// predicate spliced into the WHERE clause. When a transaction is passed, UPDLOCK,HOLDLOCK
    /// holds the row until commit, so the base cannot change between Apply's version check and its
    /// inserts. A missing, inactive, other-company or out-of-scope row all end in the same
    /// access-denied exception.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Source(SqlConnection c, SqlTransaction? t, CustomerAccess access, int id, CancellationToken ct)
    {
        await using var x = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = settings.CommandTimeoutSeconds };
        var scope = MaterialService.Scope(x, access);
        x.Parameters.AddWithValue("@company", company); x.Parameters.AddWithValue("@id", id);
        var fields = MaterialQuickCreate.Inherited.Concat(["MalzemeId", "Kodu", "Adi", "Kategorikodu", "Ozelkod1", "Brm1", "Brm2", "Brm2Carpan"]).Distinct();
        x.CommandText = $"SELECT {string.Join(',', fields.Select(k => $"m.[{k}]"))} FROM dbo.Malzemeler m {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE m.SirketKodu=@company AND m.MalzemeId=@id AND m.Aktif=1 AND {scope}";
        return (await MaterialService.Read(x, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Accepts a page from 1 to 100,000, a size from 1 to 100 and a search of at most 100
    /// characters. It runs a COUNT and then a page query on the same command, so the scope, search
    /// and filter parameters are bound once and serve both.
    /// </summary>
    internal async Task<object> Lookup(SqlConnection c, CustomerAccess access, string? search, int page, CancellationToken ct, int size = 100, string? sort = null, bool descending = false, string? filters = null)
    {
        if (page is < 1 or > 100_000 || size is < 1 or > 100 || search?.Length > 100) throw new CardRuleException("Malzeme araması geçersiz.");
        await using var x = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
        var scope = MaterialService.Scope(x, access);
        x.Parameters.AddWithValue("@company", company);
        // The search is a contains-pattern with ~ as the LIKE escape character. The ~ is doubled
        // first so the escapes added afterwards are not escaped again, e.g. "10%_a" becomes
        // "%10~%~_a%".
        x.Parameters.AddWithValue("@search", $"%{(search ?? "").Replace("~", "~~").Replace("%", "~%").Replace("_", "~_").Replace("[", "~[")}%");
        x.Parameters.AddWithValue("@offset", (page - 1) * 100);
        var sortable = new[] { "code", "name", "unit", "category", "subcategory", "brand" }.ToDictionary(k => k, _ => "text");
        sort ??= "code";
        // Only the six keys of sortable are accepted, so the bracketed [sort] in ORDER BY can only
        // name a known column of the lookup subquery.
        if (!sortable.ContainsKey(sort)) throw new CardRuleException("Malzeme sıralaması geçersiz.");
        var where = GridSqlFilters.Build(filters, x, sortable);
        // The offset is derived from the requested size, e.g. page 3 with size 50 skips 100 rows.
        x.Parameters["@offset"].Value = (page - 1) * size;
        x.Parameters.AddWithValue("@take", size);
        var from = "(SELECT m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 unit,m.Kategorikodu category,m.AltKategorikodu subcategory,m.Marka brand FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND " + scope + " AND (m.Kodu LIKE @search ESCAPE N'~' OR m.Adi LIKE @search ESCAPE N'~')) lookup";
        x.CommandText = "SELECT COUNT(*) FROM " + from + " WHERE " + where;
        var total = Convert.ToInt32(await x.ExecuteScalarAsync(ct));
        // Ordering by id after the chosen column gives rows with equal sort values a fixed order,
        // so pages neither overlap nor skip rows.
        x.CommandText = $"SELECT * FROM {from} WHERE {where} ORDER BY [{sort}] {(descending ? "DESC" : "ASC")},id OFFSET @offset ROWS FETCH NEXT @take ROWS ONLY";
        return new { rows = await MaterialService.Read(x, ct), total };
    }

    /// <summary>
    /// Validates the input before opening the transaction. Work is done row by row, and the created
    /// and skipped lists carry each row's own Row number back to the caller.
    /// </summary>
    internal async Task<object> Apply(SqlConnection c, CustomerAccess access, MaterialQuickSave input, int user, string name, CancellationToken ct)
    {
        MaterialQuickCreate.Validate(input);
        // Sums the length of every row's Image string before any database work. The threshold is
        // 28 × 1024 × 1024 = 29,360,128.
        if (input.Rows.Sum(r => r.Image?.Length ?? 0L) > 28L * 1024 * 1024)
            throw new CardRuleException("Bir işlemdeki toplam görseller 20 MB sınırını aşıyor.");
        // Serializable isolation keeps the base row and the code checks stable until the commit.
        await using var transaction = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        var source = await Source(c, t, access, input.SourceId, ct);
        // A version mismatch means the base changed since the client read it, so the whole batch
        // is refused with status 409.
        if (SqlMaterialCreationStore.Version([source]) != input.SourceVersion)
            throw new CardRuleException("Baz malzeme değişti. Yeniden seçip kontrol edin.", 409);
        var schema = await SqlRecordSchema.Read(c, t, "Malzemeler", settings.CommandTimeoutSeconds, ct);
        var barcodeSchema = await SqlRecordSchema.Read(c, t, "MalzemeBarkodlari", settings.CommandTimeoutSeconds, ct);
        var pictureSchema = await SqlRecordSchema.Read(c, t, "MalzemeResimleri", settings.CommandTimeoutSeconds, ct);
        var store = new SqlMaterialCreationStore(settings, company);
        var created = new List<object>(); var skipped = new List<object>();
        foreach (var row in input.Rows)
        {
            var code = row.Values.GetValueOrDefault("Kodu") ?? "";
            if (code == "") { skipped.Add(new { row = row.Row, code, reason = "Kod boş" }); continue; }
            // The code check runs on the same connection and transaction as the inserts.
            if ((await store.Codes(c, t, code, ct)).Count > 0) { skipped.Add(new { row = row.Row, code, reason = "Kod başka bir kartta kullanılıyor" }); continue; }
            var values = MaterialQuickCreate.Values(source, row);
            // The company and creator columns are set after Values, so they overwrite anything
            // copied from the base.
            values["SirketKodu"] = company; values["EkleyenKullaniciId"] = user; values["EkleyenKullaniciAdiSoyadi"] = $"{name} · Web App · Hızlı Kayıt Modülü"; values["EklemeZamani"] = DateTime.Now;
            SqlRecordSchema.Validate(schema, values, true);
            // The image is decoded before the material insert, so an undecodable image aborts the
            // batch before this row writes anything.
            byte[]? image = row.Image is null ? null : MaterialFileRules.Decode("main", row.Image);
            var id = await store.Insert(c, t, values, ct);
            // A barcode row is written for every created material with BirimSira 1, even when
            // Barkod1 is absent and the barcode is empty.
            var barcode = new Dictionary<string, object?> { ["MalzemeId"] = id, ["SirketKodu"] = company, ["Barkod"] = row.Values.GetValueOrDefault("Barkod1") ?? "", ["BirimSira"] = 1 };
            SqlRecordSchema.Validate(barcodeSchema, barcode, true);
            await SqlRecordWriter.Write(c, t, "MalzemeBarkodlari", "ID", 0, barcode, settings.CommandTimeoutSeconds, ct);
            if (image != null)
            {
                var picture = new Dictionary<string, object?> { ["MalzemeId"] = id, ["SirketKodu"] = company, ["img1"] = image };
                SqlRecordSchema.Validate(pictureSchema, picture, true);
                await SqlRecordWriter.Write(c, t, "MalzemeResimleri", "ID", 0, picture, settings.CommandTimeoutSeconds, ct);
            }
            await Audit(c, t, id, user, name, "Hızlı malzeme oluşturdu", $"Kod: {code} · Adı: {values["Adi"]}", ct);
            created.Add(new { row = row.Row, id, code, name = values["Adi"], unit = values["Brm1"], barcode = "1" });
        }
        // The commit happens only after every row succeeds or is skipped.
        await t.CommitAsync(ct);
        return new { created, skipped };
    }

    /// <summary>
    /// Writes one Log row. Ekleme and Degistirme are opposites chosen by added, Silme is always
    /// false, and the header, details and user name are tagged with "Web App".
    /// </summary>
    internal Task<int> Audit(SqlConnection c, SqlTransaction t, int id, int user, string name, string action, string details, CancellationToken ct, bool added = true) =>
        SqlRecordWriter.Write(c, t, "Log", "ID", 0, new Dictionary<string, object?> { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · " + action, ["Details"] = "Web App · " + details, ["KullaniciId"] = user, ["KullaniciAdiSoyadi"] = $"{name} · Web App", ["SirketKodu"] = company, ["KayitId"] = id, ["ModuleNo"] = 1, ["ProgramNo"] = 0, ["Ekleme"] = added, ["Degistirme"] = !added, ["Silme"] = false }, settings.CommandTimeoutSeconds, ct);
}
