/*
 * Lists, inspects and changes Lantek production jobs for the current company, together with the
 * start and finish records of their operations. LantekJobs is the single query path: it keeps only
 * jobs whose linked records belong to this company and that the caller's customer scope allows.
 * The list, detail and action methods hash the scope, the raw job row and its operation records
 * into a version string. Clients send that version back, and a mismatch is rejected with 409
 * before any write. LantekAssign is an admin-only bulk step that stamps this company onto jobs
 * that have none, and adds the SirketKodu column first if it is missing.
 */
namespace BrivoVel.Server;

using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed partial class OrderImportService
{
    private async Task<List<Dictionary<string, object?>>> LantekJobs(
        SqlConnection c, SqlTransaction? t, int? id, DateTime? start, DateTime? end,
        CustomerAccess access, CancellationToken ct, int? layoutId = null)
    {
        // When LantekReady reports false the table is not yet usable per company, so callers get
        // an empty list rather than rows from every company.
        if (!await LantekReady(c, t, ct))
        {
            return [];
        }

        // Each optional link id may be null or zero, or else it must point to a record of this
        // company; a job with any other link is left out entirely. Inside a transaction the job
        // rows are read with UPDLOCK,HOLDLOCK so they stay fixed until commit. Dates are compared
        // as whole days: the end becomes midnight of the next day and is exclusive, so the entire
        // end day is included.
        var rows = await Read(c, t, "SELECT l.*,c.Kodu CariKodu,c.Adi CariAdi,c.BolumKodu CariBolumKodu,c.YetkiKodu CariYetkiKodu,c.Turu CariTuru,m.Adi MalzemeAdi,m.BolumKodu MalzemeBolumKodu,m.YetkiKodu MalzemeYetkiKodu FROM dbo.LantekIsListesi l " +
            (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "LEFT JOIN dbo.Cariler c ON c.CariId=l.CariId AND c.SirketKodu=@company LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=l.MalzemeId AND m.SirketKodu=@company WHERE l.SirketKodu=@company AND (ISNULL(l.YerlesimId,0)=0 OR EXISTS(SELECT 1 FROM dbo.LantekIsYerlesim link WHERE link.Id=l.YerlesimId AND link.SirketKodu=@company)) AND (ISNULL(l.IsTanimId,0)=0 OR EXISTS(SELECT 1 FROM dbo.IsTanimlari link WHERE link.Id=l.IsTanimId AND link.SirketKodu=@company)) AND (ISNULL(l.SiparisId,0)=0 OR EXISTS(SELECT 1 FROM dbo.Siparisler link WHERE link.SiparisId=l.SiparisId AND link.SirketKodu=@company)) AND (ISNULL(l.FaturaId,0)=0 OR EXISTS(SELECT 1 FROM dbo.Belgeler link WHERE link.BelgeId=l.FaturaId AND link.SirketKodu=@company)) AND (ISNULL(l.SiparisDetayId,0)=0 OR EXISTS(SELECT 1 FROM dbo.SiparisDetaylari link WHERE link.ID=l.SiparisDetayId AND link.SirketKodu=@company)) AND (ISNULL(l.BelgeDetayId,0)=0 OR EXISTS(SELECT 1 FROM dbo.BelgeDetaylari link WHERE link.ID=l.BelgeDetayId AND link.SirketKodu=@company)) AND (ISNULL(l.CariId,0)=0 OR c.CariId IS NOT NULL) AND (ISNULL(l.MalzemeId,0)=0 OR m.MalzemeId IS NOT NULL) AND (@id IS NULL OR l.Id=@id) AND (@layout IS NULL OR l.YerlesimId=@layout) AND (@start IS NULL OR l.Tarih>=@start) AND (@end IS NULL OR l.Tarih<@end) ORDER BY l.Id", ct,
            ("@company", _menu.SirketNo), ("@id", id), ("@layout", layoutId), ("@start", start?.Date), ("@end", end?.Date.AddDays(1)));
        // A second filter runs in memory against the customer scope. The customer and material
        // checks are skipped when their id is 0, which lets unassigned jobs through.
        return [.. rows.Where(r => (Int(r, "CariId") == 0 || Allowed(RsCustomer(r), access, true))
            && (Int(r, "MalzemeId") == 0 || Allowed(new Dictionary<string, object?> { ["BolumKodu"] = r.GetValueOrDefault("MalzemeBolumKodu"), ["YetkiKodu"] = r.GetValueOrDefault("MalzemeYetkiKodu") }, access, false)))];
    }

    private async Task<Dictionary<string, object?>> LantekJob(
        SqlConnection c, SqlTransaction? t, int id, CustomerAccess access, CancellationToken ct)
    {
        var rows = await LantekJobs(c, t, id, null, null, access, ct);
        // A missing job and a job outside the caller's scope both raise ErpAccessDeniedException,
        // so the two cases look the same to the caller. SingleOrDefault would also throw if the id
        // matched more than one row.
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    internal async Task<object> LantekTrackingList(DateTime start, DateTime end, CancellationToken ct, string mode = LantekTrackingMode)
    {
        var user = await Demand(mode, "Oku", ct);
        // This rejects reversed ranges, and also extreme years where adding a day to the end would
        // overflow.
        if (start.Year < 1900 || end.Year >= 9999 || start.Date > end.Date)
        {
            throw new ArgumentException("Tarih aralığını kontrol edin.");
        }
        var access = await _identity.CustomerScopeAsync(user, _menu.SirketNo, ct);
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The result is kept for two uses: the processCodeMissing flag and the choice of admin
        // migration query below.
        var ready = await LantekReady(c, null, ct);
        var rows = await LantekJobs(c, null, null, start, end, access, ct);
        var items = new List<object>();
        var money = await RsMoney(user, ct);
        foreach (var row in rows)
        {
            var details = await LantekDetails(c, null, Int(row, "Id"), ct);
            // Without money permission, cost and price columns are dropped from the returned
            // values. The version hash below still uses the full row.
            var values = row.Where(p => money || (!p.Key.StartsWith("Maliyet", StringComparison.OrdinalIgnoreCase)
                && !p.Key.Contains("Fiyat", StringComparison.OrdinalIgnoreCase)
                && !p.Key.StartsWith("DIS_Nest_Cost", StringComparison.OrdinalIgnoreCase)))
                .ToDictionary(p => p.Key, p => p.Value);
            // Task code and name are added only when the task passes the scope check; otherwise
            // the job is still listed, just without them.
            if (Int(row, "IsTanimId") > 0)
            {
                var tasks = await Read(c, null, "SELECT * FROM dbo.IsTanimlari WHERE Id=@id AND SirketKodu=@company",
                    ct, ("@id", Int(row, "IsTanimId")), ("@company", _menu.SirketNo));
                var task = tasks.SingleOrDefault();
                if (task is not null && Allowed(task, access, false))
                {
                    values["IsTanimKodu"] = task.GetValueOrDefault("Kodu");
                    values["IsTanimAdi"] = task.GetValueOrDefault("Adi");
                }
            }
            if (Int(row, "LotId") > 0)
            {
                var document = await LotStore.DocumentCard(c, null, Int(row, "LotId"), _menu.SirketNo, _settings.CommandTimeoutSeconds, ct);
                // The lot number is shown only when the lot's material matches the job's material.
                if (document is not null && Int(document, "MalzemeID") == Int(row, "MalzemeId"))
                {
                    values["BagliSacLotNo"] = document.GetValueOrDefault("LOTNO");
                }
            }
            // The first matching case sets the status. A completed job reads as done even without
            // a customer or invoice; otherwise a missing customer is reported before a missing
            // material, and that before a missing invoice.
            values["Durumu"] = row.GetValueOrDefault("Tamamlandi") is true ? "Tamamlandı."
                : Int(row, "CariId") == 0 ? "Bekliyor Cari Ata!"
                : Int(row, "MalzemeId") == 0 ? "Bekliyor Malzeme Ata!"
                : Int(row, "FaturaId") == 0 ? "Bekliyor Faturalanacak !" : "Bekliyor.";
            values["SiparisOlustu"] = Int(row, "SiparisId") > 0;
            values["OperasyonSayisi"] = details.Count;
            values["OperasyonSayisiTamamlanan"] = details.Count(d => d.GetValueOrDefault("Tamamlandi") is true);
            values["OperasyonDurumu"] = details.LastOrDefault()?.GetValueOrDefault("OperasyonAdi");
            // This version matches the one computed in LantekTrackingDetails and
            // LantekTrackingAction for the same job, which lets the client send it back as its
            // concurrency token.
            items.Add(new { row = values, version = Hash(new { Scope, row, details }) });
        }
        // Without the SirketKodu column every job counts as pending, since none has a company yet.
        // Its id list and hash are what LantekAssign checks again.
        var pending = user.Admin
            ? await Read(c, null, "SELECT Id FROM dbo.LantekIsListesi " + (ready ? "WHERE ISNULL(SirketKodu,'')=''" : "") + " ORDER BY Id", ct)
            : [];
        return new
        {
            items,
            processCodeMissing = !ready,
            migration = user.Admin ? new
            {
                count = pending.Count,
                version = Hash(new { Scope, pending }),
                scope = _menu.SirketNo
            } : null,
            operations = await Read(c, null, "SELECT Id id,Adi name,Aciklama description FROM dbo.UretimOperasyonlari WHERE SirketKodu=@company AND Aktif=1 ORDER BY Adi,Id", ct, ("@company", _menu.SirketNo))
        };
    }

    internal async Task<object> LantekTrackingDetails(int id, CancellationToken ct)
    {
        // Reads use the fixed tracking mode, while the list and assign methods accept a mode from
        // the caller.
        var user = await Demand(LantekTrackingMode, "Oku", ct);
        var access = await _identity.CustomerScopeAsync(user, _menu.SirketNo, ct);
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var row = await LantekJob(c, null, id, access, ct);
        var details = await LantekDetails(c, null, id, ct);
        return new { details, version = Hash(new { Scope, row, details }) };
    }

    internal async Task<object> LantekAssign(RsAssignment input, CancellationToken ct, string mode = LantekTrackingMode)
    {
        var user = await Demand(mode, "Duzenle", ct);
        // Only an admin can assign, and only with an explicit confirmation for the same Scope that
        // produced the version.
        if (!user.Admin || input.Scope != Scope || !input.Confirmed)
        {
            throw new ErpAccessDeniedException();
        }
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation plus the named lock keep two bulk assignments from overlapping.
        // The pending ids are also locked until commit.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await Lock(c, t, "LantekCompany", ct);
        var ready = await LantekReady(c, t, ct);
        var where = ready ? "WHERE ISNULL(l.SirketKodu,'')=''" : "";
        var pending = await Read(c, t, $"SELECT Id FROM dbo.LantekIsListesi l WITH(UPDLOCK,HOLDLOCK) {where} ORDER BY Id", ct);
        // The hash is built the same way as the list's migration.version. Any job added to or
        // removed from the pending set since the list was loaded changes it.
        if (input.Version != Hash(new { Scope, pending }))
            throw new CardRuleException("Atanacak Lantek işleri değişti. Yenileyin.", 409);
        // A job is refused if any link is set but missing, or belongs to another company. Stamping
        // such a job with this company would attach it to foreign records.
        var unsafeRows = await Read(c, t,
            $"SELECT l.Id FROM dbo.LantekIsListesi l LEFT JOIN dbo.Cariler c ON c.CariId=l.CariId LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=l.MalzemeId LEFT JOIN dbo.LantekIsYerlesim y ON y.Id=l.YerlesimId {where}{(where.Length > 0 ? " AND " : " WHERE ")}((ISNULL(l.CariId,0)>0 AND (c.CariId IS NULL OR c.SirketKodu<>@company)) OR (ISNULL(l.MalzemeId,0)>0 AND (m.MalzemeId IS NULL OR m.SirketKodu<>@company)) OR (ISNULL(l.YerlesimId,0)>0 AND (y.Id IS NULL OR y.SirketKodu<>@company)) OR (ISNULL(l.IsTanimId,0)>0 AND NOT EXISTS(SELECT 1 FROM dbo.IsTanimlari link WHERE link.Id=l.IsTanimId AND link.SirketKodu=@company)) OR (ISNULL(l.SiparisId,0)>0 AND NOT EXISTS(SELECT 1 FROM dbo.Siparisler link WHERE link.SiparisId=l.SiparisId AND link.SirketKodu=@company)) OR (ISNULL(l.FaturaId,0)>0 AND NOT EXISTS(SELECT 1 FROM dbo.Belgeler link WHERE link.BelgeId=l.FaturaId AND link.SirketKodu=@company)) OR (ISNULL(l.SiparisDetayId,0)>0 AND NOT EXISTS(SELECT 1 FROM dbo.SiparisDetaylari link WHERE link.ID=l.SiparisDetayId AND link.SirketKodu=@company)) OR (ISNULL(l.BelgeDetayId,0)>0 AND NOT EXISTS(SELECT 1 FROM dbo.BelgeDetaylari link WHERE link.ID=l.BelgeDetayId AND link.SirketKodu=@company)))", ct,
            ("@company", _menu.SirketNo));
        if (unsafeRows.Count > 0)
        {
            throw new CardRuleException("Atanmamış Lantek işlerinde başka şirkete bağlı veya bulunamayan cari/malzeme/yerleşim veya belge bağlantısı var. Bağlantıları düzeltmeden toplu şirket ataması yapılamaz.", 409);
        }
        if (!ready)
        {
            // The column is added inside the same transaction, so a failure later on leaves the
            // table without it.
            await using Microsoft.Data.SqlClient.SqlCommand schema = new("ALTER TABLE dbo.LantekIsListesi ADD SirketKodu nvarchar(100) NULL", c, t) { CommandTimeout = _settings.CommandTimeoutSeconds };
            await schema.ExecuteNonQueryAsync(ct);
        }
        // This updates every job that has no company, which under the locks above is exactly the
        // pending set that was hashed.
        await using (Microsoft.Data.SqlClient.SqlCommand command = new("UPDATE dbo.LantekIsListesi SET SirketKodu=@company WHERE ISNULL(SirketKodu,'')=''", c, t))
        {
            command.Parameters.AddWithValue("@company", _menu.SirketNo);
            await command.ExecuteNonQueryAsync(ct);
        }
        await ErpBusinessLog.Write(c, t, _settings.CommandTimeoutSeconds, _menu.SirketNo, user.Id, user.UserName, 40, 1, 0, "Lantek mevcut şirket ataması", false, ct, false, null, pending.Count + " iş mevcut şirkete atandı.", null);
        // Permission is checked again just before commit, so a right revoked during the work stops
        // the commit.
        await Demand(mode, "Duzenle", ct);
        await t.CommitAsync(ct);
        return new { message = pending.Count + " Lantek işine şirket atandı." };
    }

    internal async Task<object> LantekTrackingAction(int id, string action, LantekTrackingCommand input, CancellationToken ct)
    {
        if (action is not ("start" or "finish" or "delete")) throw new ArgumentException("Operasyon komutu geçersiz.");
        // Each action needs its own permission: start needs Ekle, delete needs Cikar and finish
        // needs Duzenle.
        var permission = action == "start" ? "Ekle" : action == "delete" ? "Cikar" : "Duzenle";
        var user = await Demand(LantekTrackingMode, permission, ct);
        if (input.Scope != Scope || !input.Confirmed) throw new ErpAccessDeniedException();
        var access = await _identity.CustomerScopeAsync(user, _menu.SirketNo, ct);
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The lock is per job, so actions on different jobs do not wait on each other.
        await Lock(c, t, "LantekTracking:" + id, ct);
        var row = await LantekJob(c, t, id, access, ct);
        var details = await LantekDetails(c, t, id, ct);
        if (input.Version != Hash(new { Scope, row, details }))
            throw new CardRuleException("Lantek işi veya operasyonları değişti. Yenileyin.", 409);
        Dictionary<string, object?>? detail = null;
        if (action == "start")
        {
            // HOLDLOCK keeps the chosen operation row fixed until commit, so it cannot be
            // deactivated or deleted in the meantime.
            var operation = await Read(c, t, "SELECT Id FROM dbo.UretimOperasyonlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Aktif=1", ct, ("@id", input.OperationId), ("@company", _menu.SirketNo));
            if (operation.Count != 1) throw new ArgumentException("Geçerli bir operasyon seçin.");
            // A second open record for the same operation is allowed only when RepeatConfirmed is
            // set.
            if (details.Any(d => Int(d, "OperasyonId") == input.OperationId && d.GetValueOrDefault("Tamamlandi") is not true) && !input.RepeatConfirmed)
                throw new CardRuleException("İlgili operasyon için açık kayıt var. Yeniden başlatmak için açık onay verin.", 409);
            await Write(c, t, "IsTakibiBaslaBitir", "Id", 0, new Dictionary<string, object?> { ["Tamamlandi"] = false, ["KullaniciAdi"] = user.DisplayName + " · Web App", ["HataAldi"] = false, ["HataAciklamasi"] = "", ["BaslamaZamani"] = Now, ["IsId"] = id, ["OperasyonId"] = input.OperationId, ["MakineAdi"] = "" }, ct);
        }
        else
        {
            // The detail must be one of this job's records as just read. A detail id from another
            // job is treated as access denied.
            detail = details.SingleOrDefault(d => Int(d, "Id") == input.DetailId) ?? throw new ErpAccessDeniedException();
            if (action == "finish") await Write(c, t, "IsTakibiBaslaBitir", "Id", input.DetailId, new Dictionary<string, object?> { ["BitirmeZamani"] = Now, ["Tamamlandi"] = true }, ct);
            else
            {
                // The delete is also bound to the job id. A row count other than 1 means the
                // record changed, so the transaction is not committed.
                await using Microsoft.Data.SqlClient.SqlCommand command = new("DELETE dbo.IsTakibiBaslaBitir WHERE Id=@detail AND IsId=@id", c, t);
                command.Parameters.AddWithValue("@detail", input.DetailId);
                command.Parameters.AddWithValue("@id", id);
                if (await command.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Operasyon değişti.", 409);
            }
        }
        // A delete logs the removed operation's card. Start and finish log the job's PrdRef, so
        // detail, which is null on start, is read only on the delete path.
        await ErpBusinessLog.Write(c, t, _settings.CommandTimeoutSeconds, _menu.SirketNo, user.Id, user.UserName, 40, 1, id, "Lantek operasyon · " + action, action == "start", ct, action == "delete", null, action == "delete" ? ErpBusinessLog.Card(input.DetailId, Text(detail, "OperasyonAdi"), Text(detail, "OperasyonAciklama")) : "İş " + Text(row, "PrdRef"), null);
        await Demand(LantekTrackingMode, permission, ct);
        await t.CommitAsync(ct);
        return new { message = "Lantek operasyon işlemi tamamlandı." };
    }
}
