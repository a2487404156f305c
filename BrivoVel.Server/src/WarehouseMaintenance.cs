/*
 * Lists, saves and deletes warehouse definition rows, with the table, column set and company
 * filter chosen from a WarehouseDefinitionMode. Each row gets a version token, a hash of its
 * values. Save and Delete check that token against the caller's under a serializable transaction
 * with update locks, and reject stale edits with 409. Save writes a whole batch in one
 * transaction. Delete refuses rows that are still referenced or have cascading foreign keys, and
 * both write a Log row before committing.
 */
namespace BrivoVel.Server;

internal sealed class WarehouseDefinitionStore(FormMenu menu, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Global modes see every row; other modes see only the current company's rows, so an id from
    /// another company behaves like a missing one.
    /// </summary>
    private static string Scope(Application.WarehouseDefinitionMode m) => m.Global ? "1=1" : "SirketKodu=@company";
    /// <summary>
    /// The checks run in order, so scale-locations is matched before Global. Every set aliases Id
    /// as id and a code column as code, which the duplicate check and the delete log read.
    /// </summary>
    private static string Columns(Application.WarehouseDefinitionMode m) => m.Kind == "scale-locations" ? "Id id,Kodu code,Adi name,Aktif" : m.Global ? "Id id,KantarAdi code,Port,BoundRate,DataBits,Parity,StopBit,TartimServisiAktif,KantarTipi" : m.Kind == "locations" ? "Id id,Kodu code,Aciklama name,Bolum,Blok,Raf,Kat" : "Id id,Kodu code,Adi name";
    /// <summary>
    /// Hex SHA-256 of the row as JSON, leaving out the version and total keys so that stamping
    /// either one does not change the token. The token depends on the column order, which Columns
    /// fixes per mode.
    /// </summary>
    private static string Version(Dictionary<string, object?> row) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(row.Where(p => p.Key is not ("version" or "total")).ToDictionary(p => p.Key, p => p.Value)))));

    private Task<List<Dictionary<string, object?>>> Read(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction? t, string sql, CancellationToken ct, params (string N,object V)[] a) => SqlRowReader.Read(c,t,sql,settings.CommandTimeoutSeconds,ct,a);

    /// <summary>
    /// Inside a transaction, UPDLOCK,HOLDLOCK pin the row until commit. A missing row or one
    /// outside scope throws ErpAccessDeniedException.
    /// </summary>
    private async Task<Dictionary<string, object?>> Row(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, Application.WarehouseDefinitionMode m, int id, CancellationToken ct) =>
        (await Read(c, t, $"SELECT {Columns(m)} FROM dbo.[{m.Table}] {(t == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE {Scope(m)} AND Id=@id", ct, ("@company", menu.SirketNo), ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();

    internal async Task<List<Dictionary<string, object?>>> List(Application.WarehouseDefinitionMode m, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Scales sort by KantarAdi because their column set has no Kodu; Id breaks ties.
        var rows = await Read(c, null, $"SELECT {Columns(m)} FROM dbo.[{m.Table}] WHERE {Scope(m)} ORDER BY [{(m.Kind == "scales" ? "KantarAdi" : "Kodu")}],Id", ct, ("@company", menu.SirketNo));
        foreach (var r in rows) r["version"] = Version(r);
        if (m.Kind == "locations")
        {
            // Net quantity per product location: an entry of 10 with code 1 and an exit of 4 with
            // code -1 give 6.
            var totals = (await Read(c, null,"SELECT b.DepoAdresUrunYeriId id,SUM(b.GirisCikisKodu*b.AnaMiktari) total FROM dbo.BelgeDetaylari b JOIN dbo.DepoAdresUrunYerleriListesi u ON u.Id=b.DepoAdresUrunYeriId AND u.SirketKodu=@company WHERE b.SirketKodu=@company GROUP BY b.DepoAdresUrunYeriId",ct,("@company",menu.SirketNo))).ToDictionary(r=>Convert.ToInt32(r["id"]),r=>r["total"]);
            // Locations with no document lines get a null total.
            foreach (var r in rows) r["total"] = totals.GetValueOrDefault(Convert.ToInt32(r["id"]));
        }
        return rows;
    }

    internal async Task<int[]> Save(Application.WarehouseDefinitionMode m, Application.WarehouseDefinitionBatch batch, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Serializable isolation with the lock hints holds both the edited rows and the scanned
        // code ranges. A concurrent save therefore cannot insert a duplicate between the check and
        // the write.
        using var t = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var schema = await SqlRecordSchema.Read(c,t,m.Table,settings.CommandTimeoutSeconds,ct);
        var ids = new List<int>();
        // Any exception leaves the transaction uncommitted, so disposing it rolls back the whole
        // batch, including items already written.
        foreach (var input in batch.Items)
        {
            // Id 0 means insert; a positive id must exist in scope, or Row throws.
            var before=input.Id>0?await Row(c,t,m,input.Id,ct):null;
            if(before!=null&&Version(before)!=input.Version)
                throw new Application.CardRuleException("Tanım değişti. Listeyi yenileyin.",409);
            var values = Application.WarehouseDefinitions.Values(m, input);
            // Only company-scoped modes are checked, and only when the code is new or changed.
            // Because the check runs in the same transaction, a code repeated earlier in this
            // batch is also caught.
            if (!m.Global && (before==null||!Equals(before["code"],input.Code)))
            {
                var duplicate=await Read(c,t,$"SELECT TOP(1) Id FROM dbo.[{m.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND Id<>@id",ct,("@company",menu.SirketNo),("@code",input.Code),("@id",input.Id));
                if (duplicate.Count>0) throw new Application.CardRuleException("Bu kodla bir tanım zaten kayıtlı. Kodunu değiştirin.",409);
            }
            // The company code is set only on insert, so an update never moves a row to another
            // company.
            if (!m.Global && input.Id == 0) values["SirketKodu"] = menu.SirketNo;
            SqlRecordSchema.Validate(schema, values, input.Id == 0);
            int id = await SqlRecordWriter.Write(c, t, m.Table, "Id", input.Id, values, settings.CommandTimeoutSeconds, ct);
            ids.Add(id);
            await Log(c, t, m, id, input.Id == 0, false, ct);
        }
        await t.CommitAsync(ct); return ids.ToArray();
    }

    /// <summary>
    /// Writes one audit row with ID 0, which Save also uses for inserts. ProgramNo is the third
    /// dash-separated part of m.Program, so "a-b-7" gives 7; a malformed value throws and aborts
    /// the transaction.
    /// </summary>
    private Task<int> Log(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, Application.WarehouseDefinitionMode m, int id, bool add, bool delete, CancellationToken ct, string? detail = null) => SqlRecordWriter.Write(c, t, "Log", "ID", 0, new() { ["Tarih"] = DateTime.Now, ["Header"] = $"Web App · {m.Title}", ["Details"] = $"Web App · {detail ?? "Depo tanımı · ID: " + id}", ["KullaniciId"] = menu.AktifKullanici.Id, ["KullaniciAdiSoyadi"] = menu.AktifKullanici.DisplayName + " · Web App", ["ModuleNo"] = 19, ["ProgramNo"] = int.Parse(m.Program.Split('-')[2]), ["KayitId"] = id, ["SirketKodu"] = menu.SirketNo, ["Ekleme"] = add, ["Degistirme"] = !add && !delete, ["Silme"] = delete }, settings.CommandTimeoutSeconds, ct);

    internal async Task<object> Delete(Application.WarehouseDefinitionMode m, Application.WarehouseDefinitionDelete input, CancellationToken ct)
    {
        if (input.Id <= 0) throw new Application.CardRuleException("Silinecek tanım seçin.", 400);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using var t = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var previous = await Row(c,t,m,input.Id,ct);
        if(Version(previous)!=input.Version)
            throw new Application.CardRuleException("Tanım değişti. Listeyi yenileyin.",409);
        // Scale-locations check KantarTartim.YerId, other global modes check
        // KantarTartim.KantarId, and locations check BelgeDetaylari.
        if(m.Global||m.Kind=="locations")
        {
            var used=await Read(c,t,m.Kind=="scale-locations"?"SELECT TOP(1) Id FROM dbo.KantarTartim WITH(UPDLOCK,HOLDLOCK) WHERE YerId=@id":m.Global?"SELECT TOP(1) Id FROM dbo.KantarTartim WITH(UPDLOCK,HOLDLOCK) WHERE KantarId=@id":"SELECT TOP(1) Id FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE DepoAdresUrunYeriId=@id",ct,("@id",input.Id));
            if(used.Count>0) throw new Application.CardRuleException(m.Global?"Kantar tartım kayıtlarında kullanılıyor; silinemez.":"Ürün yeri hareket görmüş; silinemez.",409);
        }
        // Any foreign key onto this table whose delete action is not NO ACTION blocks the delete,
        // so removing a definition never silently changes other rows.
        var dependents=await Read(c,t,"SELECT name FROM sys.foreign_keys WHERE referenced_object_id=OBJECT_ID(@table) AND delete_referential_action<>0",ct,("@table","dbo."+m.Table));
        if(dependents.Count>0) throw new Application.CardRuleException("Otomatik bağlı kayıt silme ilişkisi var; işlem engellendi.",409);
        using var d = new Microsoft.Data.SqlClient.SqlCommand($"DELETE dbo.[{m.Table}] WHERE Id=@id AND " + Scope(m), c, t) { CommandTimeout = settings.CommandTimeoutSeconds };
        d.Parameters.AddWithValue("@id", input.Id); d.Parameters.AddWithValue("@company", menu.SirketNo);
        // Any result other than exactly one deleted row is rejected. SQL error 547, a constraint
        // conflict, is reported as the definition still being in use.
        try { if (await d.ExecuteNonQueryAsync(ct) != 1) throw new Application.CardRuleException("Kayıt silinemedi.", 409); }
        catch (Microsoft.Data.SqlClient.SqlException e) when (e.Number == 547) { throw new Application.CardRuleException("Tanım bağlı kayıtlarda kullanılıyor; silinemez.", 409); }
        // Name is read with GetValueOrDefault because some column sets have no name.
        await Log(c,t,m,input.Id,false,true,ct,$"Kod: {previous["code"]} · Adı: {previous.GetValueOrDefault("name")} · ID: {input.Id}"); await t.CommitAsync(ct); return new { deleted = input.Id };
    }

    internal async Task<List<Dictionary<string, object?>>> Stocks(int id, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Only confirms that the location exists for this company; no lock is taken without a
        // transaction.
        await Row(c, null, Application.WarehouseDefinitions.Mode("locations"), id, ct);
        // Per material and warehouse, 10 in and 4 out give Giren 10, Cikan 4 and Kalan 6. Lines
        // with code 0 are skipped, the LEFT JOINs keep lines whose names are missing, and
        // ROW_NUMBER supplies an id.
        return await Read(c, null, "SELECT ROW_NUMBER() OVER(ORDER BY b.MalzemeId,b.AmbarKodu) id,b.MalzemeId,b.AmbarKodu,a.Adi AmbarAdi,m.Kodu MalzemeKodu,m.Adi Malzeme,u.Kodu UrunYeriKodu,u.Aciklama UrunYeriAciklamasi,\r\nSUM(CASE WHEN b.GirisCikisKodu=1 THEN b.AnaMiktari ELSE 0 END) Giren,\r\nSUM(CASE WHEN b.GirisCikisKodu=-1 THEN b.AnaMiktari ELSE 0 END) Cikan,SUM(b.GirisCikisKodu*b.AnaMiktari) Kalan\r\nFROM dbo.BelgeDetaylari b JOIN dbo.DepoAdresUrunYerleriListesi u ON u.Id=b.DepoAdresUrunYeriId AND u.SirketKodu=@company\r\nLEFT JOIN dbo.Malzemeler m ON m.MalzemeId=b.MalzemeId AND m.SirketKodu=@company\r\nLEFT JOIN dbo.MalzemeAmbarlari a ON a.AmbarKodu=b.AmbarKodu AND a.SirketKodu=@company\r\nWHERE b.SirketKodu=@company AND b.DepoAdresUrunYeriId=@id AND b.GirisCikisKodu<>0\r\nGROUP BY b.MalzemeId,b.AmbarKodu,a.Adi,m.Kodu,m.Adi,u.Kodu,u.Aciklama", ct, ("@company",menu.SirketNo),("@id",id));
    }
}

internal sealed record WarehouseHeaderSave(int Id,string Version,string Scope,DateTime?Date,string Code,string?Description);
internal sealed record WarehouseRecordDelete(int Id,string Version,string Scope);
