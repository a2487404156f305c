/*
 * Starts, pauses or resumes, completes or deletes one production step of a project, and returns a
 * project's stages view to the client. Both paths demand a permission, resolve the caller's
 * customer scope, open a serializable transaction and check each position's linked material
 * against that scope. The details read returns a hash of the project, position, step and staff
 * rows. The action re-reads those same rows under update locks and refuses to act if its hash
 * differs, so a client must fetch details before sending a command. Every action writes a business
 * log entry, and the permission is demanded again just before commit.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using BrivoVel.Application; using ExcelDataReader;

namespace BrivoVel.Server;

internal sealed partial class OrderImportService
{
    /// <summary>
    /// Steps run in a set order: validate the command and the caller, lock the project, reload and
    /// compare its version, validate the position and operation, apply the action, log it, then
    /// commit.
    /// </summary>
    [SuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "WriteContract is closed.")]
    internal async Task<object> RsProductionAction(int id, string action, RsProductionCommand input, CancellationToken ct)
    {
        // RsMode is set first because each Demand call receives it to select the permission area.
        RsMode = RsProductionMode;
        if (new[] { "start", "pause", "complete", "delete" }.Contains(action) is false) throw new ArgumentException("Üretim komutu geçersiz.");
        // Delete needs the Cikar right, start needs Ekle, and pause or complete need Duzenle.
        var caller = await Demand(RsMode, action == "delete" ? "Cikar" : action == "start" ? "Ekle" : "Duzenle", ct);
        // The request must carry this service's Scope and be confirmed; otherwise it is treated as
        // an access denial.
        if (input.Scope != Scope || input.Confirmed is false) throw new ErpAccessDeniedException();
        // Personnel may be null. Otherwise it may hold at most 1000 ids, each at least 1, so [4,
        // 0] is rejected.
        if (input.Personnel?.Length > 1000 || input.Personnel?.Any(x => x < 1) == true) throw new ArgumentException("Personel seçimi geçersiz.");
        var customer = await identities.CustomerScopeAsync(caller, menu.SirketNo, ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct); await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The key is built from the project id, so commands on the same project run one after
        // another inside their transactions.
        await Lock(connection, transaction, "RSProduction:" + id, ct);
        var project = await RsRow(connection, transaction, id, customer, ct);
        // Only a project whose IsEmriVerildi is true can be acted on; null or false gives a 409.
        if (project.GetValueOrDefault("IsEmriVerildi") is not true) throw new CardRuleException("Proje henüz üretime gönderilmedi.", 409);
        // UPDLOCK,HOLDLOCK keeps these rows locked until commit. The queries match
        // RsProductionDetails apart from the hints, so an unchanged project hashes to the same
        // version.
        var positions = await Read(connection, transaction, "SELECT * FROM dbo.RsPos WITH(UPDLOCK,HOLDLOCK) WHERE prj_Ref=@ref ORDER BY Id", ct, ("@ref", Int(project, "prj_Ref")));
        var operations = await Read(connection, transaction, "SELECT * FROM dbo.RsPosUretimler WITH(UPDLOCK,HOLDLOCK) WHERE Rsprj_Ref=@ref ORDER BY Id", ct, ("@ref", Int(project, "prj_Ref")));
        var people = await Read(connection, transaction, "SELECT p.* FROM dbo.RsPosUretimPersonel p WITH(UPDLOCK,HOLDLOCK) JOIN dbo.RsPosUretimler u ON u.Id=p.RsPosUretimId WHERE u.Rsprj_Ref=@ref ORDER BY p.Id", ct, ("@ref", Int(project, "prj_Ref")));
        // A mismatch means some row changed after the client loaded the details, and the command
        // is refused with a 409.
        if (input.Version != Hash(new { Scope, project, positions, operations, people })) throw new CardRuleException("RS üretim kayıtları değişti. Yenileyin.", 409);
        foreach (var item in positions.Where(x => Int(x, "MalzemeId") > 0))
        {
            var material = (await Read(connection, transaction, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", Int(item, "MalzemeId")), ("@company", menu.SirketNo))).SingleOrDefault();
            if (material is null || Allowed(material, customer, false) is false) throw new ErpAccessDeniedException();
        }
        // The position must belong to this project; an id from another project is an access
        // denial.
        var position = positions.SingleOrDefault(x => Int(x, "Id") == input.PositionId) ?? throw new ErpAccessDeniedException();
        // Delete skips the catalog lookup. For every other action @delete is 0, so only an active
        // operation of this company is accepted.
        var operation = action == "delete" ? [] : (await Read(connection, transaction, "SELECT * FROM dbo.UretimOperasyonlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND (@delete=1 OR Aktif=1)", ct, ("@delete", action == "delete" ? 1 : 0), ("@id", input.OperationId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ArgumentException("Geçerli bir operasyon seçin.");
        // A step is identified by the position number and the operation id stored in IslemTipi. If
        // none exists, rowId stays 0.
        var current = operations.FirstOrDefault(x => Int(x, "RsPosNo") == Int(position, "pos_Number") && Int(x, "IslemTipi") == input.OperationId);
        var now = Now;
        var rowId = current is null ? 0 : Int(current, "Id");
        switch (action)
        {
            case "start":
                // A zero quantity is rejected.
                if (input.Quantity == 0) throw new ArgumentException("Miktar hatalı.");
                if (position.GetValueOrDefault("UretimTamamlandi") is true) throw new CardRuleException("Üretim zaten tamamlanmış.", 409);
                if (position.GetValueOrDefault("UretimDuraklatildi") is true) throw new CardRuleException("Üretim duraklatılmış; Devam Et komutunu kullanın.", 409);
                if (current is not null) throw new CardRuleException("Bu operasyon zaten başlatılmış.", 409);
                // A key of 0 adds a row, and the value Write returns becomes rowId. SonAsama
                // records whether this operation is the final one.
                rowId = await Write(connection, transaction, "RsPosUretimler", "Id", 0, new()
                {["BaslamaZamani"]=now,["RsPosNo"]=Int(position,"pos_Number"),["Rsprj_Ref"]=Int(position,"prj_Ref"),["DuraklamaDk"]=0m,["Miktar"]=input.Quantity,["IslemDk"]=0m,["IslemTipi"]=input.OperationId,["IslemTipiAciklamasi"]=Text(operation,"Adi"),["PersonelSayisi"]=0,["SonAsama"]=operation.GetValueOrDefault("SonucOperasyonu") is true,["ToplamDk"]=0m}, ct); break;
            case "pause":
                if (current is null) throw new CardRuleException("Üretim başlatılmamış.", 409);
                // Pause toggles. The pause flag and its start time live on the position, while the
                // accumulated minutes live on the step row.
                if (position.GetValueOrDefault("UretimDuraklatildi") is true)
                {
                    if (position.GetValueOrDefault("UretimDuraklamaZamani") is not DateTime begin) throw new CardRuleException("Duraklama başlangıcı bulunamadı.", 409);
                    // Resuming adds the elapsed pause to the stored total. For example, with 5
                    // minutes stored, a pause from 10:00 to 10:25 stores 30.
                    await Write(connection, transaction, "RsPosUretimler", "Id", rowId, new() { ["DuraklamaDk"] = Num(current, "DuraklamaDk") + Convert.ToDecimal((now - begin).TotalMinutes) }, ct);
                    await Write(connection, transaction, "RsPos", "Id", input.PositionId, new() { ["UretimDuraklatildi"] = false }, ct);
                }
                else await Write(connection, transaction, "RsPos", "Id", input.PositionId, new() { ["UretimDuraklatildi"] = true, ["UretimDuraklamaZamani"] = now }, ct);
                break;
            case "complete":
                if (current is null) throw new CardRuleException("Üretim başlatılmamış.", 409);
                if (current.GetValueOrDefault("BaslamaZamani") is not DateTime start) throw new CardRuleException("Üretim başlatılmamış.", 409);
                if (current.GetValueOrDefault("BitirmeZamani") is DateTime) throw new CardRuleException("Üretim zaten tamamlanmış.", 409);
                if (position.GetValueOrDefault("UretimDuraklatildi") is true) throw new CardRuleException("Önce duraklatılmış üretime devam edin.", 409);
                // Only admins may send their own work or pause minutes.
                if (caller.Admin is false && (input.WorkMinutes != null || input.PauseMinutes != null)) throw new ErpAccessDeniedException();
                var duration = RsProductionRules.Complete(start, now, Num(current, "DuraklamaDk"), caller.Admin, input.WorkMinutes, input.PauseMinutes);
                // Every staff id must exist in the company and fall within the caller's customer
                // scope. These checks finish before any completion row is written.
                foreach (var personId in input.Personnel ?? [])
                {
                    var person = (await Read(connection, transaction, "SELECT * FROM dbo.Personel WITH(HOLDLOCK) WHERE PersonelId=@id AND SirketKodu=@company", ct, ("@id", personId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                    if (Allowed(person, customer, false) is false) throw new ErpAccessDeniedException();
                }
                await Write(connection, transaction, "RsPosUretimler", "Id", rowId, new() { ["BitirmeZamani"] = now, ["DuraklamaDk"] = duration.PauseMinutes, ["IslemDk"] = duration.WorkMinutes, ["ToplamDk"] = duration.TotalMinutes, ["PersonelSayisi"] = input.Personnel?.Length ?? 0 }, ct);
                // The position counts as finished only when the completed operation is the final
                // one; any other operation writes false.
                await Write(connection, transaction, "RsPos", "Id", input.PositionId, new() { ["UretimTamamlandi"] = operation.GetValueOrDefault("SonucOperasyonu") is true }, ct);
                // One staff row is added per id in the order given, each tagged with the position
                // number.
                foreach (var personId in input.Personnel ?? []) await Write(connection, transaction, "RsPosUretimPersonel", "Id", 0, new() { ["PersonelId"] = personId, ["RsPosUretimId"] = rowId, ["SiraNo"] = Int(position, "pos_Number") }, ct);
                break;
            case "delete":
                // No matching step gives an access denial. More than one match makes
                // SingleOrDefault throw.
                current = operations.SingleOrDefault(x => Int(x, "RsPosNo") == Int(position, "pos_Number") && Int(x, "IslemTipi") == input.OperationId) ?? throw new ErpAccessDeniedException();
                rowId = Int(current, "Id");
                // The staff rows are deleted before their step row, in one batch, under the same
                // id.
                await using (var delete = new SqlCommand("DELETE dbo.RsPosUretimPersonel WHERE RsPosUretimId=@id;DELETE dbo.RsPosUretimler WHERE Id=@id", connection, transaction)) { delete.Parameters.AddWithValue("@id", rowId); await delete.ExecuteNonQueryAsync(ct); }
                break;
        }
        if (action is "start" or "complete")
        {
            // The message combines the position number, the operation name and the project titles,
            // and it is cut to 500 characters.
            var log = string.Concat(action == "start" ? "Üretimine başladı. " : "Üretimini yaptı. ", Text(position, "pos_Number"), " numaralı pozisyon · ", Text(operation, "Adi"), " · ", Text(project, "prj_ClientTitle"), " ", Text(project, "prj_CustomerTitle"));
            if (log.Length > 500) log = log.Substring(0, 500);
            // Turu 3 marks a start and 4 marks a completion.
            await Write(connection, transaction, "BildirimMerkezi", "Id", 0, new() { ["Konu"]=log, ["Aciklama"]=log, ["KullaniciId"]=caller.Id, ["KullaniciAdiSoyadi"]=caller.DisplayName + " · Web App", ["Turu"]=action == "start" ? 3 : 4, ["OlusturanKullanici"]=caller.Id, ["Tarih"]=now, ["SirketKodu"]=menu.SirketNo,["OncelikTuru"]=2,["YetkiliBildirimi"]=false }, ct);
        }
        // current is dereferenced only for delete, where it was set above. For the other actions
        // the log text uses the project article instead.
        await ErpBusinessLog.Write(connection, transaction, settings.CommandTimeoutSeconds, menu.SirketNo, caller.Id, caller.UserName, 40, 1, rowId, "RS üretim · " + action, action == "start", ct, action == "delete", null, action == "delete" ? ErpBusinessLog.Card(rowId, Text(project, "prj_Article") + " / " + Text(position, "pos_Number"), Text(current!, "IslemTipiAciklamasi")) : "RS proje " + Text(project, "prj_Article"), null);
        // The permission is checked again so that a right removed while the command ran stops the
        // commit.
        await Demand(RsMode, action == "delete" ? "Cikar" : action == "start" ? "Ekle" : "Duzenle", ct);
        await transaction.CommitAsync(ct);
        return new { message = "RS üretim işlemi tamamlandı." };
    }
    /// <summary>
    /// The stages view of a production project: its positions, production steps and staff, the
    /// active operations to choose from, and the version RsProductionAction checks.
    /// </summary>
    internal async Task<object> RsProductionDetails(int id, CancellationToken ct)
    {
        // RsMode must be set before Demand, as in RsProductionAction.
        RsMode = RsProductionMode;
        var caller = await Demand(RsMode, "Oku", ct);
        var customer = await identities.CustomerScopeAsync(caller, menu.SirketNo, ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct); await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var project = await RsRow(connection, transaction, id, customer, ct);
        // These reads carry no lock hints, but their columns and order match those in
        // RsProductionAction, so the returned version can match there.
        var positions = await Read(connection, transaction, "SELECT * FROM dbo.RsPos WHERE prj_Ref=@ref ORDER BY Id", ct, ("@ref", Int(project, "prj_Ref")));
        var operations = await Read(connection, transaction, "SELECT * FROM dbo.RsPosUretimler WHERE Rsprj_Ref=@ref ORDER BY Id", ct, ("@ref", Int(project, "prj_Ref")));
        var people = await Read(connection, transaction, "SELECT p.* FROM dbo.RsPosUretimPersonel p JOIN dbo.RsPosUretimler u ON u.Id=p.RsPosUretimId WHERE u.Rsprj_Ref=@ref ORDER BY p.Id", ct, ("@ref", Int(project, "prj_Ref")));
        // Any position whose material is missing or outside the caller's scope blocks the whole
        // view.
        foreach (var item in positions.Where(x => Int(x, "MalzemeId") > 0))
        {
            var material = (await Read(connection, transaction, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", Int(item, "MalzemeId")), ("@company", menu.SirketNo))).SingleOrDefault();
            if (material is null || Allowed(material, customer, false) is false) throw new ErpAccessDeniedException();
        }
        // Only active operations are offered, matching what a start or complete command accepts.
        var stages = await Read(connection, transaction, "SELECT * FROM dbo.UretimOperasyonlari WHERE SirketKodu=@company AND Aktif=1 ORDER BY Id", ct, ("@company", menu.SirketNo));
        await transaction.CommitAsync(ct);
        // The version is computed from the raw rows before RsView shapes the project, so the money
        // view does not change the hash.
        return new { version = Hash(new { Scope, project, positions, operations, people }), project = RsView(project, await RsMoney(caller, ct)), positions, operations, people, stages };
    }
}
