/*
 * Backs a package print queue made of package print orders (type 101) and packing detail rows
 * (type 102) that are waiting to be printed. It also records a user's confirmation that a physical
 * print was checked. Read turns either type into its row, a version string and a package code,
 * applying the material store's access rules. List calls Read without a transaction to build queue
 * entries. Confirm calls it inside a serializable transaction, compares versions, then marks the
 * record printed and writes a log row in that same transaction.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record PackagePrintConfirmation(int Type, int Id, string Version, string Scope, bool Confirmed);

internal sealed class PackagePrintQueueStore(Microsoft.Data.SqlClient.SqlConnection c, BankContext context, ErpDatabaseSettings settings)
{
    private int Timeout => settings.CommandTimeoutSeconds;
    private SqlMaterialPackageStore Packages => new(settings, context.Company);

    private Task<List<Dictionary<string, object>>> Rows(Microsoft.Data.SqlClient.SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object Value)[] p) =>
        SqlRowReader.Read(c, t, sql, Timeout, ct, [.. p.Prepend(("@company", context.Company))]);

    private async Task<(Dictionary<string, object> Row, string Version, string Code)> Read(int type, int id, Microsoft.Data.SqlClient.SqlTransaction? t, CancellationToken ct)
    {
        if (type == 101)
        {
            var package = await Packages.Read(c, t, context.Access, id, ct);
            return (package.Item1, package.Item3, Convert.ToString(package.Item1["PaketKodu"]) ?? "");
        }
        if (type != 102) throw new CardRuleException("Paket yazdırma türü geçersiz.");
        // Update and hold locks are added only when a transaction is passed, so Confirm keeps the
        // row locked until commit while List reads without locking.
        var detail = await Rows(t, "SELECT * FROM dbo.PaketlemeDetaylari " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id));
        // A missing row, like a material outside the user's material list, surfaces as access
        // denied rather than as not found.
        var row = detail.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var materials = await Packages.Materials(c, t, context.Access, ct);
        if (!materials.Any(m => Convert.ToInt32(m["id"]) == Convert.ToInt32(row["MalzemeId"] ?? 0))) throw new ErpAccessDeniedException();
        var packageId = Convert.ToInt32(row["PaketId"] ?? 0);
        if (packageId > 0)
        {
            var package = await Packages.Read(c, t, context.Access, packageId, ct);
            return (row, package.Item3, Convert.ToString(package.Item1["PaketKodu"]) ?? "");
        }
        // A detail row not linked to any package is versioned from the row alone and has an empty
        // package code.
        return (row, SqlMaterialCreationStore.Version([row]), "");
    }

    internal async Task<List<Dictionary<string, object>>> List(bool details, CancellationToken ct, DateTime? clock = null)
    {
        // The optional clock fixes the time windows. For example, at 12:00 print orders must be
        // newer than 11:30, and detail rows must be no older than 11:55.
        var now = clock ?? DateTime.Now;
        var active = await Rows(null, """
SELECT Id FROM dbo.PaketlemeListesi
WHERE SirketKodu=@company AND YazdirmaEmriGeldi=1 AND YazdirmaEmriTarihi>@threshold
AND ISNULL(YazdirmaEmriGerceklesti,0)=0 ORDER BY YazdirmaEmriTarihi,Id
""", ct, ("@threshold", now.AddMinutes(-30)));
        var result = new List<Dictionary<string, object>>();
        foreach (var row in active)
        {
            await Add(101, Convert.ToInt32(row["Id"]));
            // The loop stops after the first order that Add accepts, so the result holds at most
            // one type-101 entry. If an order is skipped as access denied, the next oldest one is
            // tried.
            if (result.Any(r => Convert.ToInt32(r["type"]) == 101)) break;
        }
        if (details)
        {
            var pending = await Rows(null, """
SELECT Id FROM dbo.PaketlemeDetaylari
WHERE SirketKodu=@company AND EklemeZamani>=@threshold AND ISNULL(Yazdirildi,0)=0
ORDER BY EklemeZamani,Id
""", ct, ("@threshold", now.AddMinutes(-5)));
            foreach (var row in pending)
            {
                await Add(102, Convert.ToInt32(row["Id"]));
                if (result.Any(r => Convert.ToInt32(r["type"]) == 102)) break;
            }
        }
        return result;
        // Only ErpAccessDeniedException is swallowed, so a row the user may not see is skipped,
        // while any other failure aborts the whole listing.
        async Task Add(int type, int id)
        {
            try
            {
                var detail = await Read(type, id, null, ct);
                result.Add(new()
                {
                    ["id"] = $"{type}:{id}",
                    ["recordId"] = id,
                    ["type"] = type,
                    ["code"] = detail.Code,
                    ["description"] = type == 101 ? detail.Row["Aciklama"] : detail.Row.GetValueOrDefault("SatirAciklamasi"),
                    ["date"] = detail.Row[type == 101 ? "YazdirmaEmriTarihi" : "EklemeZamani"],
                    ["version"] = detail.Version
                });
            }
            catch (ErpAccessDeniedException) { }
        }
    }

    internal async Task<object> Confirm(PackagePrintConfirmation input, CancellationToken ct)
    {
        if (!input.Confirmed || input.Id <= 0) throw new CardRuleException("Çıktıyı kontrol edip yazdırıldığını açıkça onaylayın.");
        // Disposing the transaction without reaching CommitAsync rolls it back, so a failed check
        // or write applies neither the printed flag nor the log row.
        await using var transaction = await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (Microsoft.Data.SqlClient.SqlTransaction)transaction;
        var detail = await Read(input.Type, input.Id, t, ct);
        // The version the client received from List must still match. Otherwise the checked output
        // may no longer reflect the record, and the call fails with 409.
        if (detail.Version != input.Version) throw new CardRuleException("Paket veya yazdırma emri değişti. Kuyruğu yenileyin ve güncel çıktıyı kontrol edin.", 409);
        // These pattern checks treat DBNull the same as false. An order whose arrival flag is null
        // therefore counts as not awaiting printing and is rejected.
        if (input.Type == 101 && (detail.Row["YazdirmaEmriGeldi"] is not true || detail.Row["YazdirmaEmriGerceklesti"] is true)
            || input.Type == 102 && detail.Row["Yazdirildi"] is true)
            throw new CardRuleException("Yazdırma emri artık beklemiyor.", 409);
        var table = input.Type == 101 ? "PaketlemeListesi" : "PaketlemeDetaylari";
        var changes = new Dictionary<string, object> { [input.Type == 101 ? "YazdirmaEmriGerceklesti" : "Yazdirildi"] = true };
        await SqlRecordWriter.Write(c, t, table, "Id", input.Id, changes, Timeout, ct);
        await SqlRecordWriter.Write(c, t, "Log", "ID", 0, new Dictionary<string, object>
        {
            ["Tarih"] = DateTime.Now,
            ["Header"] = "Web App · Paket çıktısı kullanıcı tarafından doğrulandı",
            ["Details"] = $"Web App · Paket Kodu: {detail.Code} · Tür: {input.Type} · Kayıt: {input.Id} · Kullanıcı fiziksel çıktıyı doğruladı.",
            ["KullaniciId"] = context.UserId,
            ["KullaniciAdiSoyadi"] = context.UserName + " · Web App",
            ["ModuleNo"] = 19,
            ["ProgramNo"] = 9,
            ["KayitId"] = input.Id,
            ["SirketKodu"] = context.Company,
            ["Ekleme"] = false,
            ["Degistirme"] = true,
            ["Silme"] = false
        }, Timeout, ct);
        await transaction.CommitAsync(ct);
        return new { confirmed = input.Id };
    }
}
