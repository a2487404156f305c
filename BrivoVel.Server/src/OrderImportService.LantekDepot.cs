/*
 * Serves the warehouse side of Lantek nesting layouts. It lists layouts with job totals, shows one
 * layout with its job lines, and records or cancels a sheet delivery as a type 25 material
 * voucher. It also serves a job image, merges partial job edits with stored values and previews a
 * material price. Each internal method checks permission through LantekVoucherAccess or Demand,
 * then opens its own company connection. The list and detail views return a hash of Scope, layout
 * row and jobs as a version. The delivery action recomputes that hash under a lock and refuses to
 * act if it differs.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BrivoVel.Server;

internal sealed partial class OrderImportService
{
    internal async Task<object> LantekDepotList(bool hideDelivered, CancellationToken ct, string mode = "lantek-depot")
    {
        var access = await LantekVoucherAccess("Oku", ct, mode);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // When LantekReady reports false, an empty list flagged setupRequired is returned instead
        // of querying the layout table.
        if (!await LantekReady(c, null, ct)) return new { items = Array.Empty<object>(), setupRequired = true };
        // With @hide 0, every company layout is returned. In "lantek-layouts" mode, hiding keeps
        // only layouts whose Kapandi is null or 0. Otherwise it keeps layouts whose delivered
        // quantity is null or below SacMiktari: SacMiktari 5 with 3 delivered stays, with 5
        // delivered it is dropped.
        var layouts = await Read(c, null,
            "SELECT Id FROM dbo.LantekIsYerlesim WHERE SirketKodu=@company AND (@hide=0 OR (@layouts=1 AND ISNULL(Kapandi,0)=0) OR (@layouts=0 AND (TeslimEdilenSacMiktari IS NULL OR TeslimEdilenSacMiktari<SacMiktari))) ORDER BY Id",
            ct, ("@company", menu.SirketNo), ("@hide", hideDelivered), ("@layouts", mode == "lantek-layouts"));
        var items = new List<object>();
        foreach (var id in layouts)
        {
            Dictionary<string, object?> row;
            // A layout the user may not access is skipped, so one denied layout does not fail the
            // whole list.
            try { row = await LantekLayout(c, null, Int(id, "Id"), access.Demand.Access, ct); } catch (ErpAccessDeniedException) { continue; }
            var jobs = (await LantekJobs(c, null, null, null, null, access.Demand.Access, ct, Int(id, "Id"))).Where(r => Int(r, "YerlesimId") == Int(id, "Id")).ToArray();
            // ToplamM2 divides length and width by 1000 each and multiplies by nest quantity:
            // 2000, 1000 and quantity 3 give 6. DepoTeslim reports delivered once SarfFisId is
            // positive.
            var values = new Dictionary<string, object?>(row)
            {
                { "ParcaSayisi", jobs.Length },
                { "ParcaAdeti", jobs.Sum(r => Num(r, "DIS_Nest_Quantity")) },
                { "ToplamM2", jobs.Sum(r => Num(r, "DIS_Length") / 1000m * Num(r, "DIS_Width") / 1000m * Num(r, "DIS_Nest_Quantity")) },
                { "CariAdi", jobs.FirstOrDefault()?.GetValueOrDefault("CariAdi") },
                { "DepoTeslim", Int(row, "SarfFisId") > 0 ? "Teslim Fişi Düzenlendi." : "Bekliyor" }
            };
            // Single throws unless exactly one material row matches the id and company.
            if (Int(row, "MalzemeId") > 0) values["MalzemeAdi"] = (await Read(c, null, "SELECT Adi FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", Int(row, "MalzemeId")), ("@company", menu.SirketNo))).Single().GetValueOrDefault("Adi");
            var lot = Int(row, "LotId") > 0 ? await LotStore.DocumentCard(c, null, Int(row, "LotId"), menu.SirketNo, settings.CommandTimeoutSeconds, ct) : null;
            values["LotNo"] = lot?.GetValueOrDefault("LOTNO");
            // Price hiding removes every key containing "Fiyat" or "Maliyet" from the returned
            // values only.
            if (access.Item2["HidePrices"] is true) values = values.Where(p => !p.Key.Contains("Fiyat") && !p.Key.Contains("Maliyet")).ToDictionary(p => p.Key, p => p.Value);
            // The version hashes the unfiltered row and jobs, so hiding prices does not change it.
            items.Add(new { row = values, version = Hash(new { Scope, row, jobs }) });
        }
        return new { items, setupRequired = false };
    }

    internal async Task<object> LantekDepotDetails(int id, CancellationToken ct, string mode = "lantek-depot")
    {
        var access = await LantekVoucherAccess("Oku", ct, mode);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Unlike the list, an access denial on the layout propagates to the caller here.
        var row = await LantekLayout(c, null, id, access.Demand.Access, ct);
        var jobs = (await LantekJobs(c, null, null, null, null, access.Demand.Access, ct, id)).ToArray();
        var hide = access.Item2["HidePrices"] is true;
        // The same hide flag is applied to the header and to every job line through LantekView.
        return new { header = LantekView(row, hide), lines = jobs.Select(r => LantekView(r, hide)), version = Hash(new { Scope, row, jobs }) };
    }

    internal async Task<object> LantekDepotAction(int id, string action, LantekDepotCommand input, CancellationToken ct, string mode = "lantek-depot")
    {
        // Only "deliver" and "cancel" are accepted; cancelling needs the "Cikar" permission,
        // delivering needs "Ekle".
        if (action is not ("deliver" or "cancel")) throw new ArgumentException("Depo teslim komutu geçersiz.");
        var permission = action == "cancel" ? "Cikar" : "Ekle";
        var access = await LantekVoucherAccess(permission, ct, mode);
        // The caller must echo the current Scope and set Confirmed; anything else is treated as an
        // access denial.
        if (input.Scope != Scope || !input.Confirmed) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // A serializable transaction plus a named lock per layout makes concurrent actions on the
        // same layout wait for each other before the version check.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        await Lock(c, t, "LantekDepot:" + id, ct);
        var row = await LantekLayout(c, t, id, access.Demand.Access, ct);
        var jobs = (await LantekJobs(c, t, null, null, null, access.Demand.Access, ct, id)).Where(r => Int(r, "YerlesimId") == id).ToArray();
        // A mismatched version means the layout or its jobs changed since the client read them, so
        // the action stops with 409.
        if (input.Version != Hash(new { Scope, row, jobs })) throw new CardRuleException("Yerleşim veya işleri değişti. Yenileyin.", 409);
        var store = new MaterialVoucherStore(c, access.Demand, settings.CommandTimeoutSeconds, access.Item2, null);
        // A SarfFisId of 0 means no delivery voucher is linked yet.
        var voucher = Int(row, "SarfFisId");
        if (action == "cancel")
        {
            // The layout link is cleared both before and after the voucher is deleted, leaving it
            // at 0 either way.
            await Write(c, t, "LantekIsYerlesim", "Id", id, new Dictionary<string, object?> { ["SarfFisId"] = 0, ["TeslimEdilenSacMiktari"] = 0m }, ct);
            if (voucher > 0)
            {
                var previous = await store.Snapshot(voucher, t, ct);
                // Only a linked voucher of type 25 is deleted; any other type aborts the whole
                // transaction.
                if (Int(previous.Header, "Turu") != 25) throw new CardRuleException("Bağlı malzeme fişi sarf türünde değil.", 409);
                await store.Delete(voucher, new MaterialVoucherCommand(previous.Version, Scope, true), ct, t);
            }
            await Write(c, t, "LantekIsYerlesim", "Id", id, new Dictionary<string, object?> { ["SarfFisId"] = 0, ["TeslimEdilenSacMiktari"] = 0m }, ct);
        }
        else
        {
            // A layout that already has a consumption voucher cannot be delivered again until it
            // is cancelled.
            if (voucher > 0) throw new CardRuleException("İlgili yerleşim zaten sarf edilmiş. Depo çıkışı sağlanmış.", 409);
            if (input.LotId <= 0) throw new ArgumentException("Lot seçimi yapılmamış.");
            var lot = await LotStore.DocumentCard(c, t, input.LotId, menu.SirketNo, settings.CommandTimeoutSeconds, ct) ?? throw new ErpAccessDeniedException();
            // The material comes from the chosen lot's MalzemeID and is held with HOLDLOCK until
            // commit.
            var material = (await Read(c, t, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", Int(lot, "MalzemeID")), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!Allowed(material, access.Demand.Access, false)) throw new ErpAccessDeniedException();
            // A null SacMiktari counts as 1, so delivering 2 then needs ExcessConfirmed.
            if (input.Quantity > (row.GetValueOrDefault("SacMiktari") == null ? 1 : Num(row, "SacMiktari")) && !input.ExcessConfirmed) throw new CardRuleException("Teslim miktarı Lantek saç miktarından fazla. Devam onayı gerekir.", 409);
            if (jobs.Length == 0) throw new CardRuleException("Yerleşimde bağlı iş bulunamadı.", 409);
            // Only the first job's thickness is compared with the lot's Yukseklik.
            if (Num(jobs[0], "DIS_Thickness") != Num(lot, "Yukseklik") && !input.ThicknessConfirmed) throw new CardRuleException("Lot yüksekliği ve saç kalınlığı farklı. Devam onayı gerekir.", 409);
            // The voucher goes to the company's warehouse with the lowest ID.
            var warehouse = (await Read(c, t, "SELECT TOP(1) ID FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY ID", ct, ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ArgumentException("Depo tanımlı değil.");
            var department = menu.BolumNo ?? "0";
            var numbers = await ErpNumbering.Read(c, t, new ErpNumberScope(menu.SirketNo, access.Demand.UserId, department, 1, 25), ct, true);
            // The first standard numbering template with a non-empty preview supplies the voucher
            // number.
            var number = numbers.FirstOrDefault(n => n.Mode == "standard" && n.Preview != "") ?? throw new CardRuleException("Sarf fişi numara şablonu tanımlı değil.", 409);
            var now = Now;
            // The header is type 25 with the layout's Jobno in its description and the first job's
            // CariId, plus one line carrying the material, quantity and lot.
            var edit = new MaterialVoucherEdit(0, 25, "", Scope, number.Preview, now, department, Int(warehouse, "ID"), 0, 0, false, "Lantek Sarf", "", Text(row, "Jobno") + " Lantek Yerleşim :" + id, "", Int(jobs[0], "CariId"), 0, 0, false, 0, false, 0, 0, false, number.Mode, number.Id, new[]
            { new MaterialVoucherLine(0, Int(material, "MalzemeId"), input.Quantity, 1, 0, 1, 1, 0, "local", "Lantek Saç Çıkış", 0, 0, 0, 0, input.LotId, "", null, "", null, "", null, null, 0, "", null, 0, 0, "", 0, false) }, input.StockWarningConfirmed, false, null);
            // The callback writes the new voucher id, lot, quantity and time onto the layout
            // inside the same transaction and keeps the id for the response.
            await store.SaveLinked(edit, t, async linked => { voucher = linked; await Write(c, t, "LantekIsYerlesim", "Id", id, new Dictionary<string, object?> { ["LotId"] = input.LotId, ["SarfFisId"] = linked, ["TeslimEdilenSacMiktari"] = input.Quantity, ["SacTeslimZamani"] = now }, ct); }, ct);
        }
        await ErpBusinessLog.Write(c, t, settings.CommandTimeoutSeconds, menu.SirketNo, access.Demand.UserId, access.Demand.UserName, 40, 1, id, "Lantek depo · " + action, false, ct, false, null, "Yerleşim " + Text(row, "Jobno"));
        // Permission is demanded again just before commit; if that throws, the transaction is
        // disposed without committing and SqlTransaction rolls it back.
        await Demand(mode, permission, ct);
        await t.CommitAsync(ct);
        return new { voucher, message = action == "cancel" ? "Depo teslimi iptal edildi; sarf fişi ve lot hareketi kaldırıldı." : "Depo teslimi ve lot hareketi kaydedildi." };
    }

    internal async Task<(byte[] Content, string ContentType)> LantekImage(int id, CancellationToken ct)
    {
        var identity = await Demand(LantekMode, "Oku", ct);
        // The job is read under the customer scope resolved for the caller's identity.
        var access = await identities.CustomerScopeAsync(identity, menu.SirketNo, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var job = await LantekJob(c, null, id, access, ct);
        var source = Text(job, "ImageYol");
        // Only http and https URLs count as remote; everything else is treated as a server file
        // path.
        var absolute = Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
        // The content type comes from the file extension, and unknown extensions give an empty
        // type.
        var type = Path.GetExtension(absolute ? uri!.AbsolutePath : source).ToLowerInvariant() switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".bmp" => "image/bmp", _ => "" };
        // Unknown types, and local paths that are not fully qualified or do not exist, end with
        // 404 before any read.
        if (type.Length == 0 || (!absolute && (!Path.IsPathFullyQualified(source) || !File.Exists(source))))
            throw new CardRuleException("İş resmi sunucudan okunamıyor. ERP resim yolunun sunucudan erişilebilir olduğunu kontrol edin.", 404);
        if (absolute)
        {
            // A timeout surfaces as cancellation without ct being cancelled and becomes a 409,
            // while caller cancellation propagates unchanged.
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(settings.CommandTimeoutSeconds) };
                return (await client.GetByteArrayAsync(uri, ct), type);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new CardRuleException("ERP iş resmi okuma süresi doldu.", 409); }
            catch (HttpRequestException) { throw new CardRuleException("ERP iş resminin adresine erişilemiyor.", 409); }
        }
        return (await File.ReadAllBytesAsync(source, ct), type);
    }

    private static LantekJobEdit LantekEffective(Dictionary<string, object?> row, LantekJobEdit e)
    {
        // A null Changed list marks every field as changed, so the whole edit applies.
        bool Changed(string key) => e.Changed is null || e.Changed.Contains(key, StringComparer.Ordinal);
        // Weight is unit Weight times nest quantity and is the base for bending totals.
        var weight = Num(row, "Weight") * Num(row, "DIS_Nest_Quantity");
        var price = Changed("price") ? e.Price : Num(row, "VerilenFiyat");
        var rate = Changed("monthlyRate") ? e.MonthlyRate : Num(row, "FaizOrani");
        var days = Changed("days") ? e.Days : Int(row, "VadeGunu");
        var bendingPrice = Changed("bendingPrice") ? e.BendingPrice : Num(row, "BukumFiyati");
        var subcontractWeight = Changed("subcontractWeight") ? e.SubcontractWeight : Num(row, "FasonKg");
        // A zero subcontract weight falls back to the total weight.
        var subcontractBase = subcontractWeight == 0 ? weight : subcontractWeight;
        var subcontractPrice = Changed("subcontractPrice") ? e.SubcontractPrice : Num(row, "FasonKgFiyati");
        // A changed total overrides the unit price: a bending total of 500 over weight 250 gives
        // price 2. A zero base leaves the price alone.
        if (Changed("bendingTotal") && e.BendingTotal is decimal b && weight != 0) bendingPrice = b / weight;
        if (Changed("subcontractTotal") && e.SubcontractTotal is decimal s && subcontractBase != 0) subcontractPrice = s / subcontractBase;
        // Each derived total keeps the edit's value when changed. It is recomputed when its inputs
        // changed and otherwise taken from the stored row.
        return e with
        {
            Price = price,
            MonthlyRate = rate,
            Days = days,
            DeferredPrice = Changed("deferredPrice") ? e.DeferredPrice : Changed("price") || Changed("monthlyRate") || Changed("days") ? LantekJobRules.DeferredPrice(price, rate, days) : row.GetValueOrDefault("VerilenFiyatVadeli") as decimal?,
            BendingPrice = bendingPrice,
            BendingTotal = Changed("bendingTotal") ? e.BendingTotal : Changed("bendingPrice") ? weight * bendingPrice : row.GetValueOrDefault("MaliyetBukum") as decimal?,
            SubcontractWeight = subcontractWeight,
            SubcontractPrice = subcontractPrice,
            SubcontractTotal = Changed("subcontractTotal") ? e.SubcontractTotal : Changed("subcontractWeight") || Changed("subcontractPrice") ? subcontractBase * subcontractPrice : row.GetValueOrDefault("MaliyetFason") as decimal?,
            SubcontractReturn = Changed("subcontractReturn") ? e.SubcontractReturn : row.GetValueOrDefault("FasonGelmeTarihi") as DateTime?
        };
    }

    internal async Task<object> LantekLayoutPrice(int material, CancellationToken ct, string mode = "lantek-depot")
    {
        var access = await LantekVoucherAccess("Oku", ct, mode);
        // With prices hidden, a price request is refused outright.
        if (access.Item2["HidePrices"] is true) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The serializable transaction and HOLDLOCK read only give a consistent snapshot, and it
        // is rolled back, so nothing is written.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var row = (await Read(c, t, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", material), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!Allowed(row, access.Demand.Access, false)) throw new ErpAccessDeniedException();
        var price = await new ErpPricingService(c, menu.SirketNo, settings.CommandTimeoutSeconds).OrderImportComparison(row, access.Item2, Now, t, ct);
        await t.RollbackAsync(ct);
        return new { price, unit = Text(row, "Brm1") };
    }
}
