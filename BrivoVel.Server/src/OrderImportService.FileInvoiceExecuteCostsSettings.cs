/*
 * Implements four operations of OrderImportService: running a previewed file-invoice import,
 * recalculating and allocating job costs for layouts, and reading or writing import settings kept
 * in settings.cfg next to the legacy executable. The database write paths share one order of
 * steps. They demand a permission, check a version or ticket the client got from a preview against
 * freshly read data, do the work in a Serializable transaction, write a business log entry, demand
 * the permission again and only then commit. Settings writes are serialized through
 * OrderImportIni.Gate instead of a transaction. A stale version surfaces as CardRuleException with
 * 409 so the client refreshes or previews again.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Text.Json;

namespace BrivoVel.Server;
internal sealed partial class OrderImportService
{
    /// <summary>
    /// Replays a preview. input.Version is a data-protected ticket issued at preview time, and the
    /// plan is rebuilt here and must produce the same Stamp, so nothing is written unless the
    /// preview still matches the database.
    /// </summary>
    internal async Task<object> FileInvoiceExecute(string mode, FileInvoiceCommand input, CancellationToken ct)
    {
        var user = await Demand(mode, "Ekle", ct);
        CheckFileInvoice(mode, input);
        if (invoices == null) throw new CardRuleException("Fatura kayıt bileşeni kullanılamıyor.", 503);
        // Rejects an unconfirmed request, or a Version longer than 20000 characters, before any
        // decryption is attempted.
        if (!input.Confirmed || input.Version.Length > 20000) throw new ArgumentException("Güncel önizleme ve açık aktarım onayı gerekir.");
        OrderImportTicket? ticket;
        // Unprotect needs the same purpose string the ticket was protected with; a tampered or
        // foreign payload throws CryptographicException, which becomes a 409 asking for a new
        // preview.
        try { ticket = JsonSerializer.Deserialize<OrderImportTicket>(protection.CreateProtector("Allevik.FileInvoice.v1").Unprotect(input.Version), Json); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException) { throw new CardRuleException("Fatura önizlemesi geçersiz. Yeniden önizleyin.", 409); }
        // The ticket is bound to scope, mode and a hash of the current input, and it expires; a
        // change to any of them invalidates it.
        if (ticket == null || ticket.Scope != Scope || ticket.Mode != mode || ticket.Input != FileInvoiceInputHash(input) || ticket.Expires < DateTime.UtcNow) throw new CardRuleException("Önizlemenin süresi veya kapsamı değişti. Yeniden önizleyin.", 409);
        using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The token comes from the protected ticket, so resubmitting the same preview gives the
        // same token; it names the lock and is also stored in the log entry written per invoice.
        var token = "FaturaAktarım:" + Hash(input.Version);
        await Lock(connection, transaction, token, ct);
        // UPDLOCK and HOLDLOCK under Serializable keep this range locked until commit. Finding the
        // token in an earlier log entry means the import already ran, so it rolls back and reports
        // success without creating invoices again.
        var existing = await Read(connection, transaction, "SELECT KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND Header=N'Web App · Dosya fatura aktarımı' AND CHARINDEX(@token,Details)>0", ct, ("@company", forms.SirketNo), ("@user", user.Id), ("@token", token));
        if (existing.Count > 0) { await transaction.RollbackAsync(ct); return new { ok = true, message = "Bu aktarım daha önce tamamlandı; tekrar fatura oluşturulmadı." }; }
        var plan = await FileInvoicePlanFor(connection, transaction, mode, input, ct);
        // The plan is recomputed inside the transaction; any change to cards, records or
        // permission scope since the preview gives a different Stamp.
        if (plan.Stamp != ticket.Plan) throw new CardRuleException("ERP kartları, kayıtlar veya yetki kapsamı değişti. Yeniden önizleyin.", 409);
        if (plan.Lines.Any(l => l.Status == "Cari bulunamadı" || l.Status == "Malzeme bulunamadı")) throw new CardRuleException("Eksik cari/malzeme kartlarını eşleştirin veya kaynak otomatik kart açma seçeneğini açıkça seçin.", 409);
        var access = await identity.CustomersAsync(user, forms.SirketNo, ct, OrderImportRules.Program(mode));
        using var system = forms.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var company = (await Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", forms.AktifSirket.Id))).Single();
        // Caches for cards created during this run, keyed case-insensitively by source code, so a
        // code repeated across groups creates one card only.
        var createdCustomers = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        var createdMaterials = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        var receipts = new List<object>();
        // Groups already recorded are skipped here and only counted in the final message.
        foreach (var group in plan.Groups.Where(g => !g.Existing))
        {
            // The customer is taken from the group's last line.
            var first = group.Lines[^1];
            var customer = first.Customer ?? (createdCustomers.TryGetValue(first.Source.CustomerCode, out var createdCustomer) ? createdCustomer : null);
            if (customer == null)
            {
                customer = await FileInvoiceNewCard(connection, transaction, true, first.Source, user, access, ct);
                createdCustomers[first.Source.CustomerCode] = customer;
            }
            var lines = new List<InvoiceLineInput>(); var warehouses = new List<int>();
            // Lines marked "Malzeme atlandı" are left out; if every line is left out, the group is
            // skipped without saving.
            foreach (var line in group.Lines.Where(l => l.Status != "Malzeme atlandı"))
            {
                var material = line.Material ?? (createdMaterials.TryGetValue(line.Source.MaterialCode, out var createdMaterial) ? createdMaterial : null);
                if (material == null)
                {
                    material = await FileInvoiceNewCard(connection, transaction, false, line.Source, user, access, ct);
                    createdMaterials[line.Source.MaterialCode] = material;
                }
                var source = line.Source;
                // Picks unit row 3 when the source unit equals Brm3, row 2 when it equals Brm2 or
                // is "Koli", otherwise row 1. Example: Brm2 "Paket" with source unit "Paket" gives
                // row 2 and factor Brm2Carpan; a unit matching neither gives row 1, factor 1 and
                // the Brm1 text.
                var unitRow = material.GetValueOrDefault("Brm3") is string brm3 && source.Unit == brm3 ? 3 : material.GetValueOrDefault("Brm2") is string brm2 && source.Unit == brm2 || source.Unit == "Koli" ? 2 : 1;
                var factor = unitRow == 1 ? 1m : Num(material, "Brm" + unitRow + "Carpan");
                string unit = unitRow == 1 ? Text(material, "Brm1") : source.Unit;
                // A source VAT of 0 falls back to the material's Kdv. A project is attached only
                // for ProjectId above 0. Lot and serials come from the selection whose Row
                // matches, and SingleOrDefault throws if two selections share that row.
                lines.Add(new(0, Int(material, "MalzemeId"), unit, source.Quantity, source.Price, source.Vat == 0 ? Num(material, "Kdv") : source.Vat, source.Discounts, "", unitRow, factor, input.Options.ProjectId > 0 ? new(input.Options.ProjectId, 0, 0, "", 0, 0, "", "", "", "", "", "", "", "", 0, null, false, null) : null, null, null, 0, input.Selections?.SingleOrDefault(m => m.Row == source.Row)?.Lot, input.Selections?.SingleOrDefault(m => m.Row == source.Row)?.SerialIds));
                warehouses.Add(line.WarehouseId);
            }
            if (lines.Count == 0) continue;
            // Type 3 is booked under purchases when the company flag
            // SatisIadeIslemleriAlimIcındeGorunsun is true, otherwise sales. Type 6 is booked
            // under sales when AlimIadeIslemleriSatisIcındeGorunsun is true, otherwise purchases.
            // Every other type is sales.
            var type = input.Options.Type; var kind = type == 3 ? (company.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun") is true ? "purchases" : "sales") : type == 6 ? (company.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun") is true ? "sales" : "purchases") : "sales";
            var number = group.Number; var mode2 = "manual"; int modeId = 0;
            // With no number in the file, the first "standard" numbering option with a non-empty
            // preview supplies the number and its mode; none defined gives 409.
            if (number == "") { var scope = new ErpNumberScope(forms.SirketNo, user.Id, input.Options.Department, 3, type); var options = await ErpNumbering.Read(connection, transaction, scope, ct, true); var selected = options.FirstOrDefault(n => n.Mode == "standard" && n.Preview != "") ?? throw new CardRuleException("Fatura numara şablonu tanımlı değil.", 409); number = selected.Preview; mode2 = selected.Mode; modeId = selected.Id; }
            // The header warehouse is the last kept line's warehouse, while the full per-line list
            // goes to Save.
            var x = new InvoiceEditInput(kind, 0, "", type, number, group.Date, Int(customer, "CariId"), input.Options.Department, warehouses[^1], group.SalespersonId, group.Due, "", "", group.Document, "Aktarım", "", 0, false, [.. lines], Scope, mode2, modeId, false, false, input.BelowCostConfirmed, null, input.RiskLimitConfirmed, null, input.StockWarningConfirmed, input.ZeroPriceConfirmed, null, null, null, null, null, group.BranchId, null, null, true);
            var response = await invoices.Save(x, ct, false, null, connection, transaction, null, [.. warehouses], OrderImportRules.Program(mode));
            var receipt = (InvoiceSaveReceipt)response;
            if (mode == "pansis" && input.Options.GibSent) await Write(connection, transaction, "Belgeler", "BelgeId", receipt.id, new Dictionary<string, object?> { ["GibeGonderildi"] = true }, ct);
            // Logging with the token is what lets the earlier duplicate check recognise this run.
            await ErpBusinessLog.Write(connection, transaction, database.CommandTimeoutSeconds, forms.SirketNo, user.Id, user.UserName, 3, type, receipt.id, "Dosya fatura aktarımı", true, ct, false, null, token);
            receipts.Add(new { receipt.id, receipt.number, receipt.totals.Total });
        }
        // Permission is checked again just before commit; if it fails, the transaction is disposed
        // uncommitted and every invoice and card from this run is discarded.
        await Demand(mode, "Ekle", ct);
        await transaction.CommitAsync(ct);
        return new { ok = true, receipts, message = receipts.Count + " fatura aktarıldı. " + plan.Groups.Count(g => g.Existing) + " kayıtlı belge atlandı." };
    }

    /// <summary>
    /// Returns derived cost figures without writing anything. When the client edited a total, the
    /// unit price is derived back from it: weight 200 and BendingTotal 500 give bendingPrice 2.5. A
    /// zero weight keeps the edited price.
    /// </summary>
    internal async Task<object> LantekCalculate(int id, LantekCalculationCommand input, CancellationToken ct)
    {
        var user = await Demand(LantekMode, "Oku", ct);
        // Requires the scope to match, an edit to be present and RsMoney to allow money figures;
        // otherwise access is denied.
        if (input.Scope != Scope || input.Edit == null || !await RsMoney(user, ct)) throw new ErpAccessDeniedException();
        var access = await identity.CustomerScopeAsync(user, forms.SirketNo, ct);
        using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var row = await LantekJob(connection, null, id, access, ct); var details = await LantekDetails(connection, null, id, ct);
        // The version hashes scope, job row and details, so any change since the client loaded the
        // job gives 409.
        if (input.Version != Hash(new { Scope, row, details })) throw new CardRuleException("Lantek işi değişti. Yenileyin.", 409);
        var edit = LantekEffective(row, input.Edit); var weight = LantekJobRules.Weight(Num(row, "Weight"), Num(row, "DIS_Nest_Quantity"));
        // A nonzero subcontract weight overrides the computed job weight for subcontract figures.
        var subWeight = edit.SubcontractWeight != 0 ? edit.SubcontractWeight : weight;
        var deferred = LantekJobRules.DeferredPrice(edit.Price, edit.MonthlyRate, edit.Days);
        var bending = weight * edit.BendingPrice;
        decimal? bendingPrice = input.Changed == "bendingTotal" && weight != 0 ? edit.BendingTotal / weight : edit.BendingPrice;
        var subTotal = subWeight * edit.SubcontractPrice;
        decimal? subPrice = input.Changed == "subcontractTotal" && subWeight != 0 ? edit.SubcontractTotal / subWeight : edit.SubcontractPrice;
        return new { deferred, bending, bendingPrice, subcontract = subTotal, subPrice, weight };
    }

    /// <summary>
    /// With complete set the layout is only marked closed; otherwise the layout's costs are spread
    /// over its jobs and written per job.
    /// </summary>
    internal async Task<object> LantekAllocate(int id, LantekDepotCommand input, bool complete, CancellationToken ct, string mode = "lantek-layouts")
    {
        var (context, _) = await LantekVoucherAccess("Duzenle", ct, mode);
        if (input.Scope != Scope || !input.Confirmed) throw new ErpAccessDeniedException();
        using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row = await LantekLayout(connection, transaction, id, context.Access, ct);
        var jobs = (await LantekJobs(connection, transaction, null, null, null, context.Access, ct, id)).ToArray();
        // The version covers the layout row and all its jobs, read inside the Serializable
        // transaction.
        if (input.Version != Hash(new { Scope, row, jobs })) throw new CardRuleException("Yerleşim veya işleri değişti. Yenileyin.", 409);
        if (complete) await Write(connection, transaction, "LantekIsYerlesim", "Id", id, new() { ["Kapandi"] = true }, ct);
        else
        {
            // Per-job inputs are total weight, area in square metres and the job's bending and
            // subcontract costs. Example: 2000 mm × 1500 mm × 3 pieces gives 2 × 1.5 × 3 = 9 m².
            // Sheet kilograms use SacKullaniciKg when positive, otherwise SacToplamKg.
            var costs = LantekJobRules.Allocate([.. jobs.Select(j => new LantekAllocationInput(Num(j, "Weight") * Num(j, "DIS_Nest_Quantity"), Num(j, "DIS_Length") / 1000m * Num(j, "DIS_Width") / 1000m * Num(j, "DIS_Nest_Quantity"), Num(j, "MaliyetBukum"), Num(j, "MaliyetFason")))], Num(row, "ToplamMaliyet"), Num(row, "HurdaToplamKg"), Num(row, "HurdaKgFiyati"), Num(row, "KesimIscilikHizmetMiktar"), Num(row, "KesimIscilikHizmetFiyat"), Num(row, "SacKullaniciKg") > 0 ? Num(row, "SacKullaniciKg") : Num(row, "SacToplamKg"), Num(row, "SacKgFiyati"));
            // costs is indexed in the same order as jobs; MaliyetMalzeme receives the same Sheet
            // value as MaliyetSac.
            for (var i = 0; i < jobs.Length; i++) await Write(connection, transaction, "LantekIsListesi", "Id", Int(jobs[i], "Id"), new() { ["MaliyetHurda"] = costs[i].Scrap, ["MaliyetIscilik"] = costs[i].Work, ["MaliyetSac"] = costs[i].Sheet, ["MaliyetMalzeme"] = costs[i].Sheet, ["MaliyetToplam"] = costs[i].Total }, ct);
        }
        await ErpBusinessLog.Write(connection, transaction, database.CommandTimeoutSeconds, forms.SirketNo, context.UserId, context.UserName, 40, 1, id, complete ? "Lantek yerleşim kapatıldı" : "Lantek maliyet analizi", false, ct, false, null, "Yerleşim " + Text(row, "Jobno"));
        // Permission is checked again before commit, as in the invoice import.
        await Demand(mode, "Duzenle", ct);
        await transaction.CommitAsync(ct);
        return new { message = complete ? "Yerleşim tamamlandı olarak kapatıldı." : "Yerleşim maliyeti parçalara dağıtıldı." };
    }

    /// <summary>
    /// The directory of the configured legacy executable, with a fixed fallback path; it is empty
    /// when the path has no directory part.
    /// </summary>
    private string LegacyDirectory => Path.GetDirectoryName(Path.GetFullPath(configuration["Erp:LegacyExecutablePath"] ?? @"D:\Belgeler\Visual Studio 2017\Projects\Quantum Erp\Quantum Erp\bin\Debug\Quantum Erp.exe")) ?? "";
    private string LantekLibrary => configuration["Erp:LegacyLibraryPath"] ?? Path.Combine(LegacyDirectory, "Kutuphanem.dll");
    /// <summary>
    /// settings.cfg is read from disk anew on every call.
    /// </summary>
    private Task<OrderImportIni> Ini(CancellationToken ct) => OrderImportIni.Load(Path.Combine(LegacyDirectory, "settings.cfg"), ct);
    /// <summary>
    /// Writes a mode's import settings to the ERP's settings.cfg as LantekSaveSettings does, inside the same gate and version check;
    /// the Lantek connection keys keep their own encrypted save.
    /// </summary>
    internal async Task<object> SaveSettings(string mode, OrderImportSettingsSave input, CancellationToken ct)
    {
        var user = await Demand(mode, "Duzenle", ct);
        if (input is null || input.Scope != Scope) throw new ErpAccessDeniedException();
        // Null keys and any key in the DisProgramsqlLantek section are refused.
        if (input.Values is null || input.Values.Keys.Any(k => k is null || k.StartsWith("DisProgramsqlLantek/", StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Aktarım ayar anahtarı veya değeri geçersiz.");
        // The gate serializes the read, version check and write across requests and is released in
        // finally on every path.
        await OrderImportIni.Gate.WaitAsync(ct);
        try
        {
            var ini = await Ini(ct);
            if (ini.Version != input.Version) throw new CardRuleException("ERP ayarları değişti. Yenileyin.", 409);
            // Permission and scope are checked again after waiting for the gate.
            await Demand(mode, "Duzenle", ct);
            if (input.Scope != Scope) throw new ErpAccessDeniedException();
            // An empty Values map writes nothing but still returns the current version.
            if (input.Values.Count > 0) await ini.Save(input.Values, ct);
            logger.LogInformation("Web App | Sipariş aktarım ayarları güncellendi | Mod {Mode} | Kullanıcı {UserId} | Şirket {CompanyId}", mode, user.Id, menu.AktifSirket.Id);
            // The file is reloaded so the client gets the version after the write.
            return new { Version = (await Ini(ct)).Version };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new CardRuleException("ERP aktarım ayarı güncellenemedi. Ayarları yenileyip kontrol edin.", 409); }
        finally { OrderImportIni.Gate.Release(); }
    }

    /// <summary>
    /// Reads the connection settings for display and decrypts each value through the ERP library.
    /// </summary>
    internal async Task<object> LantekSettings(CancellationToken ct, string mode = "lantek")
    {
        var user = await Demand(mode, "Oku", ct);
        var ini = await Ini(ct); var unsupported = new List<string>();
        // Every key read also records its unsupported entries: a stored value the ERP library cannot decrypt reads as empty.
        string S(string key, string name) { try { return LantekConnection.Crypt(LantekLibrary, ini.Get("DisProgramsqlLantek", key), false, "Lantek"); } catch (CardRuleException) { unsupported.Add(name); return ""; } }
        var server = S("ad", "server"); var db = S("veritaban", "database"); var user2 = S("kulad", "user");
        // The material code key depends on mode: "ontanimlikod" for lantek-new, "stokkodu"
        // otherwise.
        var headers = S(mode == "lantek-new" ? "ontanimlikod" : "stokkodu", "materialCode");
        // The password itself is never returned, only whether one is stored; permission tells the
        // client whether it may edit.
        return new { version = ini.Version, server, database = db, user = user2, password = ini.Get("DisProgramsqlLantek", "sifre") != "", materialCode = headers, unsupported = unsupported.ToArray(), permission = await identity.CustomerPermission(user, "Duzenle", ct, OrderImportRules.Program(mode)) };
    }
}
