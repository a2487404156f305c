/*
 * Applies one bulk command to a set of selected Lantek job rows inside a single serializable SQL
 * transaction. LantekBatch checks the action name, the confirmation flags and the selected
 * records, and demands a permission that depends on the action. It then locks each job in
 * ascending id order and compares every row with the version hash the caller sent, so a stale
 * selection fails with 409. Depending on the action, it checks the chosen customer, job definition
 * or lot, may insert a layout record, creates or deletes orders, or writes field changes to each
 * LantekIsListesi row. It writes a business log entry and repeats the permission check before
 * committing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Data;
namespace BrivoVel.Server;

internal sealed partial class OrderImportService
{
    public async Task<object> LantekBatch(string action, LantekBatchCommand input, CancellationToken ct)
    {
        // The action set is closed, so any other value is rejected before any permission or
        // database work.
        if (action is not ("customer" or "job" or "unlink" or "layout" or "order" or "bending" or "subcontract" or "not-returned" or "returned" or "edit" or "delete-order")) throw new ArgumentException("Lantek komutu geçersiz.");
        // Delete-order needs Cikar, order and layout need Ekle, and every other action needs
        // Duzenle.
        var permission = action == "delete-order" ? "Cikar" : action is "order" or "layout" ? "Ekle" : "Duzenle";
        var identity = await Demand(LantekMode, permission, ct);
        // Even with the permission, the request is denied unless its Scope matches this service's
        // Scope and Confirmed is set.
        if (input.Scope != Scope || !input.Confirmed) throw new ErpAccessDeniedException();
        // Records must be non-empty, each with a positive Id and a non-null Version, and ids must
        // be distinct; for example ids 5 and 5 give a distinct count of 1 against a length of 2
        // and are rejected.
        if (input.Records is not { Length: > 0 } || input.Records.Any(r => r is null || r.Id <= 0 || r.Version is null) || input.Records.Select(r => r.Id).Distinct().Count() != input.Records.Length) throw new ArgumentException("Lantek iş seçimi geçersiz.");
        var access = await identities.CustomerScopeAsync(identity, menu.SirketNo, ct);
        // The edit, bending, subcontract and order actions also require the RsMoney check.
        if (action is "edit" or "bending" or "subcontract" or "order" && !await RsMoney(identity, ct)) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation, together with the HOLDLOCK reads below, keeps the checked rows
        // stable until commit.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var jobs = new List<Dictionary<string, object?>>();
        // Locks are taken in ascending id order, so batches that share jobs acquire them in the
        // same order; this sorted order is used only for locking.
        foreach (var selected in input.Records.OrderBy(r => r.Id)) await Lock(connection, transaction, "LantekJob:" + selected.Id, ct);
        foreach (var selected in input.Records)
        {
            var job = await LantekJob(connection, transaction, selected.Id, access, ct);
            var operations = await LantekDetails(connection, transaction, selected.Id, ct);
            // The hash covers Scope, the job row and its operations, and must equal the Version
            // the client received; otherwise the client is told to refresh.
            if (selected.Version != Hash(new { Scope, job, operations = operations })) throw new CardRuleException("Lantek işi veya operasyonları değişti. Yenileyin.", 409, null);
            // The jobs list keeps the caller's order, not the lock order, and the layout step uses
            // its last entry.
            jobs.Add(job);
        }
        Dictionary<string, object?>? customer = null;
        // A customer is loaded only for customer and edit with a positive CustomerId; an edit with
        // CustomerId 0 leaves CariId unchanged.
        if (action is "customer" or "edit" && input.CustomerId > 0)
        {
            // A customer missing from the current company is reported as access denied, not as not
            // found.
            var found = await Read(connection, transaction, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", input.CustomerId), ("@company", menu.SirketNo)); customer = found.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!Allowed(customer, access, true)) throw new ErpAccessDeniedException();
        }
        if (action == "job")
        {
            // The job definition must exist in the company and pass Allowed before it is assigned
            // to rows.
            var found = await Read(connection, transaction, "SELECT * FROM dbo.IsTanimlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.JobId), ("@company", menu.SirketNo));
            var work = found.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!Allowed(work, access, false)) throw new ErpAccessDeniedException();
        }
        // The placement value is a warning suffix appended to the final message; placementId stays
        // 0 unless a layout is written.
        var placement = "";
        var placementId = 0;
        Dictionary<string, object?>? material = null;
        if (action == "layout")
        {
            if (input.LotId > 0)
            {
                // A positive LotId must resolve to a lot card in the company. With LotId 0 no
                // material is set, and both material checks are skipped.
                var scoped = await LotStore.DocumentCard(connection, transaction, input.LotId, menu.SirketNo, _settings.CommandTimeoutSeconds, ct);
                if (scoped is null) throw new ErpAccessDeniedException();
                material = scoped;
            }
            if (material is not null)
            {
                var result = await Read(connection, transaction, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", Int(material, "MalzemeID")), ("@company", menu.SirketNo));
                var found = result.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                if (!Allowed(found, access, false)) throw new ErpAccessDeniedException();
            }
            if (material is not null)
            {
                // The lot balance is the sum of ANAMIKTAR*TUR up to Now. A balance below 1 does
                // not stop the layout and only adds a stock warning.
                var result = await Read(connection, transaction, "SELECT ISNULL(SUM(ANAMIKTAR*TUR),0) balance FROM dbo.TBL_DEPO_LOTHAREKET WITH(HOLDLOCK) WHERE LOTURUNYERIID=@id AND TARIH<=@now", ct, ("@id", input.LotId), ("@now", Now));
                var found = result.Single();
                if (Num(found, "balance") < 1) placement = " Lot stoğu yetersiz!";
            }
            var jobLast = jobs[jobs.Count - 1];
            // The job reference and SacMiktari come from the last selected job, and the sheet
            // count falls back to 1 when it is absent or null.
            placementId = await Write(connection, transaction, "LantekIsYerlesim", "Id", 0, new Dictionary<string, object?> { ["SirketKodu"] = menu.SirketNo, ["Tarih"] = Now, ["Jobno"] = Text(jobLast, "DIS_JobRef"), ["LotId"] = input.LotId, ["Aciklama"] = "", ["KesimIscilikHizmetMiktar"] = 0m, ["KesimIscilikHizmetFiyat"] = 0m, ["HurdaKgFiyati"] = 0m, ["HurdaToplamKg"] = 0m, ["SacToplamKg"] = 0m, ["SacKgFiyati"] = 0m, ["SacMiktari"] = jobLast.GetValueOrDefault("SacMiktari") ?? 1m }, ct);
            // A second write sets the description from the id returned by the insert; for example,
            // id 42 becomes "42 Numaralı Yerleşim".
            await Write(connection, transaction, "LantekIsYerlesim", "Id", placementId, new Dictionary<string, object?> { ["Aciklama"] = placementId + " Numaralı Yerleşim" }, ct);
        }
        var orders = new List<object>();
        if (action == "order") orders.AddRange(await LantekCreateOrders(connection, transaction, jobs, input, ct));
        else if (action == "delete-order") await LantekDeleteOrders(connection, transaction, jobs, ct);
        else foreach (var row in jobs)
            {
                var item = new Dictionary<string, object?>();
                switch (action)
                {
                    case "customer":
                        // Jobs already linked to a document detail or an order detail are skipped.
                        // Because this comes before the customer check, a batch made only of
                        // linked jobs passes without a customer.
                        if (Int(row, "BelgeDetayId") != 0 || Int(row, "SiparisDetayId") != 0) continue;
                        if (customer is null) throw new ArgumentException("Cari hesap seçin.");
                        item["CariId"] = input.CustomerId;
                        break;
                    case "returned": item["FasonGeldi"] = true; break;
                    case "layout": item["LotId"] = input.LotId; item["YerlesimId"] = placementId; if (material is not null) item["MalzemeId"] = Int(material, "MalzemeID"); break;
                    case "unlink": item["SiparisId"] = 0; break;
                    case "job": item["IsTanimId"] = input.JobId; break;
                    // The deferred price is used as given when supplied, otherwise it is computed
                    // from the price, monthly rate and days.
                    case "edit": { var effective = LantekEffective(row, input.Edit ?? throw new ArgumentException("Düzenleme girdileri eksik.")); if (customer is not null) item["CariId"] = input.CustomerId; item["VerilenFiyat"] = effective.Price; item["FaizOrani"] = effective.MonthlyRate; item["VadeGunu"] = effective.Days; item["VerilenFiyatVadeli"] = effective.DeferredPrice ?? LantekJobRules.DeferredPrice(effective.Price, effective.MonthlyRate, effective.Days); break; }
                    // A supplied bending total is honoured only for a single selected job. With
                    // several jobs, each row's cost is the weight from Weight and
                    // DIS_Nest_Quantity times the bending price.
                    case "bending": { var effective = LantekEffective(row, input.Edit ?? throw new ArgumentException("Büküm girdileri eksik.")); if (effective.BendingDescription == null || effective.BendingDescription.Length > 2000) throw new ArgumentException("Büküm açıklaması geçersiz."); item["BukumVar"] = effective.Bending; item["BukumFiyati"] = effective.BendingPrice; item["MaliyetBukum"] = jobs.Count <= 1 ? effective.BendingTotal ?? LantekJobRules.Weight(Num(row, "Weight"), Num(row, "DIS_Nest_Quantity")) * effective.BendingPrice : LantekJobRules.Weight(Num(row, "Weight"), Num(row, "DIS_Nest_Quantity")) * effective.BendingPrice; item["BukumAciklama"] = effective.BendingDescription; break; }
                    // A supplied subcontract total takes precedence; otherwise it is derived from
                    // the row's weight and quantity and the subcontract weight and price.
                    case "subcontract": { var effective = LantekEffective(row, input.Edit ?? throw new ArgumentException("Fason girdileri eksik.")); item["Fason"] = effective.Subcontract; item["FasonKgFiyati"] = effective.SubcontractPrice; item["FasonKg"] = effective.SubcontractWeight; item["FasonGelmeTarihi"] = effective.SubcontractReturn; item["MaliyetFason"] = effective.SubcontractTotal ?? LantekJobRules.Subcontract(Num(row, "Weight"), Num(row, "DIS_Nest_Quantity"), effective.SubcontractWeight, effective.SubcontractPrice); break; }
                    case "not-returned": item["FasonGeldi"] = false; break;
                }
                await Write(connection, transaction, "LantekIsListesi", "Id", Int(row, "Id"), item, ct);
            }
        await ErpBusinessLog.Write(connection, transaction, _settings.CommandTimeoutSeconds, menu.SirketNo, identity.Id, identity.UserName, 40, 1, placementId, "Lantek işler · " + action, false, ct, false, null, jobs.Count + " yetkili iş.", null);
        // The permission is demanded again just before commit; if it throws, the commit line is
        // never reached.
        await Demand(LantekMode, permission, ct);
        await transaction.CommitAsync(ct);
        // The result has an orders list that is empty for every action except order, and a message
        // that may carry the lot stock warning.
        return new { placementId, orders, message = "Lantek işlemi tamamlandı." + placement };
    }
}
