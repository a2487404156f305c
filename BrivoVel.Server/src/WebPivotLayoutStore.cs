/*
 * Stores named pivot layouts per user, company and report key in dbo.WebPivotLayout; LayoutJson
 * holds the layout and Revision acts as an optimistic-concurrency token. Save, Delete and
 * SetDefault each run a serializable transaction on the caller's connection, which must already be
 * open. Each of them writes dbo.WebPivotLayoutAudit rows alongside its changes. The default flag
 * lives inside the JSON. Saving a default layout or calling SetDefault rewrites the other layouts
 * in scope so that only the chosen one keeps the flag.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class WebPivotLayoutStore(SqlConnection connection, int timeout, int user, int company, string actor, string reportKey = "dynamic-sales")
{
    private string Key => reportKey;
    internal Task<List<Dictionary<string, object?>>> List(CancellationToken ct) => SqlRowReader.Read(connection, null, "SELECT Id,Adi Name,Revision,KayitTarihi Created,DuzenlemeTarihi Updated,LayoutJson FROM dbo.WebPivotLayout WHERE KullaniciId=@user AND SirketId=@company AND ReportKey=@key ORDER BY Adi", timeout, ct, ("@user", user), ("@company", company), ("@key", Key));
    private SqlCommand Command(SqlTransaction tx, int id) { var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout }; q.Parameters.AddWithValue("@id", id); q.Parameters.AddWithValue("@user", user); q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@key", Key); q.Parameters.AddWithValue("@actor", (actor.Length > 230 ? actor[..230] : actor) + " · Web App"); return q; }
    internal async Task<(int Id, long Revision)> Save(PivotLayoutSave f, CancellationToken ct)
    {
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable); await using var q = Command(tx, f.Id);
        q.Parameters.AddWithValue("@revision", f.Revision); q.Parameters.AddWithValue("@name", f.Name.Trim()); q.Parameters.AddWithValue("@json", JsonSerializer.Serialize(f.Layout, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var id = f.Id;
        if (id == 0)
        {
            // A new layout must arrive with Revision 0. The insert stores Revision 1, which
            // matches the @revision+1 written to the audit row.
            if (f.Revision != 0) throw new ArgumentException("Yeni düzen sürümü geçersiz.");
            q.CommandText = "INSERT dbo.WebPivotLayout(KullaniciId,SirketId,ReportKey,Adi,LayoutJson,Revision,KayitTarihi,DuzenlemeTarihi,Kaynak,DuzeltenKullaniciAdiSoyadi) OUTPUT INSERTED.Id VALUES(@user,@company,@key,@name,@json,1,SYSUTCDATETIME(),SYSUTCDATETIME(),N'Web App',@actor)";
            // OUTPUT INSERTED.Id returns the new key, which is copied into @id so the audit insert
            // and ApplyDefault refer to the new row.
            id = Convert.ToInt32(await q.ExecuteScalarAsync(ct)); q.Parameters["@id"].Value = id;
        }
        else
        {
            q.CommandText = "UPDATE dbo.WebPivotLayout SET Adi=@name,LayoutJson=@json,Revision=Revision+1,DuzenlemeTarihi=SYSUTCDATETIME(),Kaynak=N'Web App',DuzeltenKullaniciAdiSoyadi=@actor WHERE Id=@id AND KullaniciId=@user AND SirketId=@company AND ReportKey=@key AND Revision=@revision";
            // Zero affected rows means a stale revision, a deleted layout or a layout outside this
            // user's scope; all three give the same 409.
            if (await q.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Rapor düzeni değişti veya erişilemiyor. Listeyi yenileyin.", 409);
        }
        // Records the revision now stored: saving revision 4 writes 5 here, and Save returns (id,
        // 5).
        q.CommandText = "INSERT dbo.WebPivotLayoutAudit(LayoutId,KullaniciId,SirketId,Revision,Islem,Kaynak,KullaniciAdiSoyadi,TarihUtc) VALUES(@id,@user,@company,@revision+1,'save',N'Web App',@actor,SYSUTCDATETIME())";
        await q.ExecuteNonQueryAsync(ct);
        // DefaultRows runs in the same transaction, so it sees the row just written. That row
        // already has IsDefault set and is skipped, while any other default in scope is cleared.
        if (f.Layout.IsDefault) await ApplyDefault(tx, await DefaultRows(tx, ct), id, ct);
        await tx.CommitAsync(ct); return (id, f.Revision + 1);
    }
    internal async Task Delete(PivotLayoutDelete f, CancellationToken ct)
    {
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable); await using var q = Command(tx, f.Id);
        q.Parameters.AddWithValue("@revision", f.Revision);
        q.CommandText = "DELETE dbo.WebPivotLayout WHERE Id=@id AND KullaniciId=@user AND SirketId=@company AND ReportKey=@key AND Revision=@revision";
        if (await q.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Rapor düzeni değişti veya erişilemiyor. Listeyi yenileyin.", 409);
        // Unlike Save, this audit row keeps the deleted revision, not revision+1.
        q.CommandText = "INSERT dbo.WebPivotLayoutAudit(LayoutId,KullaniciId,SirketId,Revision,Islem,Kaynak,KullaniciAdiSoyadi,TarihUtc) VALUES(@id,@user,@company,@revision,'delete',N'Web App',@actor,SYSUTCDATETIME())";
        await q.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct);
    }
    internal async Task SetDefault(PivotLayoutDelete input, CancellationToken ct)
    {
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable); await using var q = Command(tx, input.Id);
        // UPDLOCK,HOLDLOCK hold every layout in scope until commit, so other writers wait while
        // ApplyDefault updates those rows without a revision check.
        q.CommandText = "SELECT Id,Revision,LayoutJson FROM dbo.WebPivotLayout WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND SirketId=@company AND ReportKey=@key";
        // An id outside the caller's scope is reported as access denied, not as a conflict.
        var rows = await SqlRowReader.Read(q, ct); var selected = rows.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == input.Id) ?? throw new ErpAccessDeniedException();
        if (Convert.ToInt64(selected["Revision"]) != input.Revision) throw new CardRuleException("Pivot düzeni değişti. Listeyi yenileyin.", 409);
        await ApplyDefault(tx, rows, input.Id, ct); await tx.CommitAsync(ct);
    }
    private async Task<List<Dictionary<string, object?>>> DefaultRows(SqlTransaction tx, CancellationToken ct) { await using var q = Command(tx, 0); q.CommandText = "SELECT Id,Revision,LayoutJson FROM dbo.WebPivotLayout WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND SirketId=@company AND ReportKey=@key"; return await SqlRowReader.Read(q, ct); }
    private async Task ApplyDefault(SqlTransaction tx, List<Dictionary<string, object?>> rows, int selectedId, CancellationToken ct)
    {
    foreach (var row in rows)
    {
        // A row whose JSON deserializes to null throws a 400. The transaction is then disposed
        // uncommitted, which rolls it back.
        var layout = JsonSerializer.Deserialize<PivotLayout>(Convert.ToString(row["LayoutJson"])!, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new CardRuleException("Pivot düzeni okunamadı.", 400);
        var desired = Convert.ToInt32(row["Id"]) == selectedId;
        // Only rows whose flag differs are rewritten, each with revision+1 and a 'default' audit
        // row. A layout that loses the flag therefore also invalidates clients holding its old
        // revision.
        if (layout.IsDefault != desired)
        {
            using var update = Command(tx, Convert.ToInt32(row["Id"]));
            update.Parameters.AddWithValue("@json", JsonSerializer.Serialize(layout with { IsDefault = desired }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            update.Parameters.AddWithValue("@revision", Convert.ToInt64(row["Revision"]) + 1);
            update.CommandText = "UPDATE dbo.WebPivotLayout SET LayoutJson=@json,Revision=@revision,DuzenlemeTarihi=SYSUTCDATETIME(),Kaynak=N'Web App',DuzeltenKullaniciAdiSoyadi=@actor WHERE Id=@id AND KullaniciId=@user AND SirketId=@company AND ReportKey=@key; INSERT dbo.WebPivotLayoutAudit(LayoutId,KullaniciId,SirketId,Revision,Islem,Kaynak,KullaniciAdiSoyadi,TarihUtc) VALUES(@id,@user,@company,@revision,'default',N'Web App',@actor,SYSUTCDATETIME())";
            await update.ExecuteNonQueryAsync(ct);
        }
    } }
}
