/*
 * Reads, saves and deletes simple code-and-name definitions, plus kind-specific extra columns, in
 * a company's ERP table chosen by the mode. A fingerprint of each row serves as an optimistic
 * version. List returns every company row with its version. SaveBatch and Delete each run in one
 * serializable transaction: they re-read the row under update locks through Row, compare its
 * fingerprint with the client's, check the code and the limits, write, and log. Nothing commits
 * until every step succeeds, so a batch is all-or-nothing.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Kilitler değişen kaydın mali hareketleriyle çakışmasını önler.
internal sealed class MaterialClassificationStore(
    FormMenu menu,
    ErpDatabaseSettings settings)
{
    /// <summary>
    /// Maps the mode kind to extra SELECT columns whose aliases start lowercase. For warehouses
    /// each field is bracketed and aliased, e.g. RehberSira becomes [RehberSira] [rehberSira]. Any
    /// other kind adds nothing, so only ID, code and name are read.
    /// </summary>
    private static string ExtraColumns(MaterialClassificationMode mode) => mode.Kind switch
    {
        "components" => ",Brm brm,GrupKodu grupKodu",
        "cost-centers" => ",GrupKodu grupKodu,OzelKod1 ozelkod1,OzelKod2 ozelkod2,OzelKod3 ozelkod3",
        "warehouses" => "," + string.Join(",", WarehouseFields.Select(f => $"[{f}] [{char.ToLowerInvariant(f[0]) + f[1..]}]")),
        _ => ""
    };

    private static readonly string[] WarehouseFields =
    ["RehberSira", "BozukUrunAmbari", "Ozelkod1", "Ozelkod2", "Ozelkod3",
     "Ozelkod4", "Ozelkod5", "CariHesapKodu", "EntegrasyonKodu"];

    /// <summary>
    /// Every command shares the configured timeout; t is null for reads made outside a transaction.
    /// </summary>
    private SqlCommand Command(SqlConnection c, SqlTransaction? t, string sql) => new(sql, c, t)
    { CommandTimeout = settings.CommandTimeoutSeconds };

    /// <summary>
    /// Every value is turned into an invariant-culture string before fingerprinting, and nulls stay
    /// null, so numbers and dates compare the same whatever the server culture. All selected
    /// columns, extras included, take part, so a change to any of them invalidates a client's
    /// version.
    /// </summary>
    private static string Version(Dictionary<string, object?> row) =>
        MaterialCardRules.Fingerprint(row.ToDictionary(
            p => p.Key, p => (p.Value is null ? null :
                Convert.ToString(p.Value, CultureInfo.InvariantCulture))));

    private async Task<Dictionary<string, object?>> Row(
        SqlConnection c, SqlTransaction? t, MaterialClassificationMode mode,
        int id, CancellationToken ct)
    {
        // Inside a transaction the row is read with UPDLOCK,HOLDLOCK, so no other writer can
        // change it until commit; without one it is a plain read. ID keeps its uppercase name
        // here, matching the key List renames before fingerprinting.
        await using var q = Command(c, t,
            $"SELECT ID,[{mode.Code}] code,Adi name{ExtraColumns(mode)} " +
            $"FROM dbo.[{mode.Table}] {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} " +
            "WHERE SirketKodu=@company AND ID=@id");
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        q.Parameters.AddWithValue("@id", id);
        // A missing row, or one belonging to another company, surfaces as access denied rather
        // than not-found; more than one match makes SingleOrDefault throw.
        return (await MaterialService.Read(q, ct)).SingleOrDefault() ??
            throw new ErpAccessDeniedException();
    }

    internal async Task<List<Dictionary<string, object?>>> List(
        MaterialClassificationMode mode, CancellationToken ct)
    {
        var rows = new List<Dictionary<string, object?>>();
        // The connection is released before versions are computed, since fingerprinting needs no
        // database access.
        await using (var c = menu.SirketBaglantisiOlustur())
        {
            await c.OpenAsync(ct);
            await using var q = Command(c, null,
                $"SELECT ID id,[{mode.Code}] code,Adi name{ExtraColumns(mode)} " +
                $"FROM dbo.[{mode.Table}] WHERE SirketKodu=@company " +
                $"ORDER BY [{mode.Code}],ID");
            q.Parameters.AddWithValue("@company", menu.SirketNo);
            rows = await MaterialService.Read(q, ct);
        }
        // Rows are read with the alias id for the client, but Row reads ID. The copy renames the
        // key so this fingerprint equals the one Write and Delete compute from Row. The version
        // key is added only afterwards, so it never feeds its own fingerprint.
        foreach (var row in rows)
        {
            var values = new Dictionary<string, object?>(row);
            values["ID"] = values["id"];
            values.Remove("id");
            row["version"] = Version(values);
        }
        return rows;
    }

    internal async Task<int[]> SaveBatch(
        MaterialClassificationMode mode, MaterialClassificationBatch batch, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation, together with the range locks taken in Write, stops a concurrent
        // insert of the same code from slipping in between the duplicate check and the insert.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var ids = new List<int>();
        foreach (var item in batch.Items)
        {
            // Items are written in order and their ids are returned in the same positions; the
            // first rule failure throws before commit and abandons the whole batch.
            ids.Add(await Write(c, t, mode, item, ct));
        }
        await t.CommitAsync(ct);
        return ids.ToArray();
    }

    private async Task<int> Write(
        SqlConnection c, SqlTransaction t, MaterialClassificationMode mode,
        MaterialClassificationSave input, CancellationToken ct)
    {
        // Only existing rows (Id above zero) are locked and version-checked; Id 0 means insert and
        // skips the check.
        var previous = input.Id > 0 ?
            await Row(c, t, mode, input.Id, ct) : null;
        if (previous is not null && Version(previous) != input.Version)
        {
            throw new CardRuleException(
                "Tanım başka bir işlemde değişti. Listeyi yenileyin.", 409);
        }
        await ValidateLengths(c, t, mode, input.Code, input.Name, ct);
        // For cost centers and components the duplicate check is skipped when an update keeps its
        // code; every other case is checked. ID<>@id excludes the row itself, and on insert @id is
        // 0.
        if (mode.Kind is not ("cost-centers" or "components") ||
            previous is null || !Equals(previous["code"], input.Code))
        {
            await using var check = Command(c, t,
                $"SELECT COUNT(*) FROM dbo.[{mode.Table}] " +
                "WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company " +
                $"AND [{mode.Code}]=@code AND ID<>@id");
            check.Parameters.AddWithValue("@company", menu.SirketNo);
            check.Parameters.AddWithValue("@code", input.Code);
            check.Parameters.AddWithValue("@id", input.Id);
            if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) > 0)
            {
                throw new CardRuleException("Bu kodla bir tanım zaten kayıtlı.", 409);
            }
        }
        // OUTPUT INSERTED.ID returns the new or updated key in one round trip; the update is also
        // limited to the active company.
        await using var q = Command(c, t,
            input.Id == 0
            ? $"INSERT dbo.[{mode.Table}] ([{mode.Code}],Adi,SirketKodu) " +
              $"OUTPUT INSERTED.ID VALUES (@code,@name,@company)"
            : $"UPDATE dbo.[{mode.Table}] SET [{mode.Code}]=@code,Adi=@name " +
              "OUTPUT INSERTED.ID WHERE ID=@id AND SirketKodu=@company");
        q.Parameters.AddWithValue("@code", input.Code);
        q.Parameters.AddWithValue("@name", input.Name);
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        q.Parameters.AddWithValue("@id", input.Id);
        var id = Convert.ToInt32(await q.ExecuteScalarAsync(ct));
        // Kind-specific columns are written only after the base row exists, so the returned id can
        // address it. Each dictionary is first checked against the table's live schema, and a null
        // group code is stored as an empty string.
        if (mode.Kind == "components")
        {
            var extra = new Dictionary<string, object?>
            {
                ["Brm"] = input.Brm,
                ["GrupKodu"] = input.GrupKodu ?? ""
            };
            SqlRecordSchema.Validate(
                await SqlRecordSchema.Read(c, t, mode.Table,
                    settings.CommandTimeoutSeconds, ct), extra, false);
            await SqlRecordWriter.Write(c, t, mode.Table, "Id", id, extra,
                settings.CommandTimeoutSeconds, ct);
        }
        if (mode.Kind == "cost-centers")
        {
            var extra = new Dictionary<string, object?>
            {
                ["GrupKodu"] = input.GrupKodu ?? "",
                ["OzelKod1"] = input.Ozelkod1,
                ["OzelKod2"] = input.Ozelkod2,
                ["OzelKod3"] = input.Ozelkod3
            };
            SqlRecordSchema.Validate(
                await SqlRecordSchema.Read(c, t, mode.Table,
                    settings.CommandTimeoutSeconds, ct), extra, false);
            await SqlRecordWriter.Write(c, t, mode.Table, "Id", id, extra,
                settings.CommandTimeoutSeconds, ct);
        }
        if (mode.Kind == "warehouses")
        {
            var extra = new Dictionary<string, object?>
            {
                ["RehberSira"] = input.RehberSira,
                ["BozukUrunAmbari"] = input.BozukUrunAmbari,
                ["Ozelkod1"] = input.Ozelkod1,
                ["Ozelkod2"] = input.Ozelkod2,
                ["Ozelkod3"] = input.Ozelkod3,
                ["Ozelkod4"] = input.Ozelkod4,
                ["Ozelkod5"] = input.Ozelkod5,
                ["CariHesapKodu"] = input.CariHesapKodu,
                ["EntegrasyonKodu"] = input.EntegrasyonKodu
            };
            SqlRecordSchema.Validate(
                await SqlRecordSchema.Read(c, t, mode.Table,
                    settings.CommandTimeoutSeconds, ct), extra, false);
            await SqlRecordWriter.Write(c, t, mode.Table, "ID", id, extra,
                settings.CommandTimeoutSeconds, ct);
        }
        // The audit row goes through the same transaction, so it commits or rolls back with the
        // definition; Ekleme marks an insert and Degistirme an update.
        await SqlRecordWriter.Write(c, t, "Log", "ID", 0, new Dictionary<string, object?>
        {
            ["Tarih"] = DateTime.Now,
            ["Header"] = "Web App · " + mode.Title,
            ["Details"] = "Web App · Tanım kaydı · ID: " + id,
            ["KullaniciId"] = menu.AktifKullanici.Id,
            ["KullaniciAdiSoyadi"] = menu.AktifKullanici.DisplayName + " · Web App",
            ["ModuleNo"] = mode.ModuleNo,
            ["ProgramNo"] = mode.ProgramNo,
            ["KayitId"] = id,
            ["SirketKodu"] = menu.SirketNo,
            ["Ekleme"] = input.Id == 0,
            ["Degistirme"] = input.Id > 0,
            ["Silme"] = false
        }, settings.CommandTimeoutSeconds, ct);
        return id;
    }

    internal async Task<object> Delete(
        MaterialClassificationMode mode, MaterialClassificationDelete input, CancellationToken ct)
    {
        // A delete needs a positive id and a version, so a client can only delete a row as it last
        // listed it.
        if (input.Id <= 0 || string.IsNullOrEmpty(input.Version))
        {
            throw new CardRuleException("Silinecek tanım ve sürümü gereklidir.", 400);
        }
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var previous = await Row(c, t, mode, input.Id, ct);
        if (Version(previous) != input.Version)
        {
            throw new CardRuleException("Tanım başka bir işlemde değişti. Listeyi yenileyin.", 409);
        }
        // For warehouses the warehouse code is looked up from the ID, and document lines using it
        // are counted under locks; any count above zero blocks the delete.
        if (mode.Kind == "warehouses")
        {
            await using var movement = Command(c, t,
                "SELECT COUNT_BIG(*) FROM dbo.BelgeDetaylari " +
                "WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND AmbarKodu=" +
                "(SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WHERE ID=@id AND SirketKodu=@company)");
            movement.Parameters.AddWithValue("@company", menu.SirketNo);
            movement.Parameters.AddWithValue("@id", input.Id);
            if (Convert.ToInt64(await movement.ExecuteScalarAsync(ct)) > 0)
            {
                throw new CardRuleException("Ambar hareket görmüş; silinemez.", 409);
            }
        }
        // Blocks deletion when any foreign key referencing the table has a delete action other
        // than NO ACTION (0), since cascade or set-null actions would silently change other
        // records.
        await using (var movement = Command(c, t,
            "SELECT COUNT(*) FROM sys.foreign_keys " +
            "WHERE referenced_object_id=OBJECT_ID(@table) " +
            "AND delete_referential_action<>0"))
        {
            movement.Parameters.AddWithValue("@table", "dbo." + mode.Table);
            if (Convert.ToInt32(await movement.ExecuteScalarAsync(ct)) > 0)
            {
                throw new CardRuleException(
                    "Tanım tablosunda otomatik bağlı kayıt silme ilişkisi var. Silme engellendi.",
                    409);
            }
        }
        await using var q = Command(c, t,
            "DELETE FROM dbo.[" + mode.Table + "] WHERE ID=@id AND SirketKodu=@company");
        q.Parameters.AddWithValue("@id", input.Id);
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        // SQL Server error 547 is a constraint conflict; it becomes a 409 message when rows
        // elsewhere still reference the definition.
        try { await q.ExecuteNonQueryAsync(ct); }
        catch (SqlException e) when (e.Number == 547)
        {
            throw new CardRuleException("Tanım bağlı kayıtlarda kullanıldığı için silinemiyor.", 409);
        }
        var identity = menu.AktifKullanici;
        // The log keeps the code and name from the locked pre-delete row, and it is written before
        // commit so both succeed or fail together.
        await ErpBusinessLog.Write(
            c, t, settings.CommandTimeoutSeconds, menu.SirketNo, identity.Id,
            identity.DisplayName, mode.ModuleNo, mode.ProgramNo, input.Id,
            mode.Title + " · Tanım silme", false, ct, true, null,
            ErpBusinessLog.Card(previous["code"], previous["name"], null));
        await t.CommitAsync(ct);
        return new { ID = input.Id };
    }

    /// <summary>
    /// Checks code and name against the declared lengths of the table's code column and Adi.
    /// Exactly two columns must be found, and both must be non-computed character types.
    /// </summary>
    private async Task ValidateLengths(
        SqlConnection c, SqlTransaction? t, MaterialClassificationMode mode,
        string code, string name, CancellationToken ct)
    {
        await using var q = Command(c, t,
            "SELECT name,TYPE_NAME(system_type_id) type,max_length,is_computed " +
            "FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND name IN(@code,N'Adi')");
        q.Parameters.AddWithValue("@table", "dbo." + mode.Table);
        q.Parameters.AddWithValue("@code", mode.Code);
        var rows = await MaterialService.Read(q, ct);
        if (rows.Count != 2) throw new CardRuleException("ERP tanım tablosunun alanları uyumsuz.", 409);
        foreach (var row in rows)
        {
            var type = (string)row["type"]!;
            var max = Convert.ToInt32(row["max_length"]);
            if (Convert.ToBoolean(row["is_computed"]) || type is not ("nvarchar" or "varchar" or "nchar" or "char"))
            {
                throw new CardRuleException("ERP tanım alanının türü uyumsuz.", 409);
            }
            // sys.columns reports bytes, so n-types are halved: nvarchar(50) has max_length 100,
            // giving a 50-character limit. A max_length of -1 (MAX) skips the length check.
            if (max >= 0 && type.StartsWith('n'))
            {
                max /= 2;
            }
            var limit = max;
            if (limit >= 0 && ((string)row["name"]! == mode.Code ? code : name).Length > limit)
            {
                throw new CardRuleException("Tanım alanı izin verilen uzunluğu aşıyor.", 400);
            }
        }
    }
}
