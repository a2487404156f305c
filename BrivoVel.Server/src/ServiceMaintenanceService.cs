/*
 * Gates every service-maintenance screen operation behind the current user's ERP permissions and
 * delegates the data work to a ServiceMaintenanceStore. Each entry point demands "Oku" (read) for
 * the mode, then the operation-specific right, and writes also compare the client's Scope string
 * with the live session. Then it opens a company connection and builds the store with the company
 * row, customer scope and eligible mobile users. Bill and Issue run inside a serializable
 * transaction that spans planning, invoice or voucher generation and marking the form billed,
 * re-checking edit rights just before commit. Writes also hand the store a Reauthorize callback
 * that repeats the same permission demand.
 */
namespace BrivoVel.Server;

internal sealed class ServiceMaintenanceService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, ServiceMaintenanceCatalog catalog, InvoiceEditorService invoices, MaterialVoucherEditorService materialVouchers)
{
    FormMenu _menu = menu;

    ErpIdentityService _identities = identities;

    ErpDatabaseSettings _settings = settings;

    Microsoft.Extensions.Configuration.IConfiguration _config = config;

    ServiceMaintenanceCatalog _catalog = catalog;

    InvoiceEditorService _invoices = invoices;

    MaterialVoucherEditorService _materialVouchers = materialVouchers;

    /// <summary>
    /// Demo applies when the database settings are not configured or the Platform:ForceDemo flag is
    /// set; in demo only "Oku" passes, lists come back empty, and most other calls throw.
    /// </summary>
    private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Made of user id, company id and company number. A write whose Scope was captured before the
    /// user switched company no longer matches, so it is rejected.
    /// </summary>
    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:{_menu.SirketNo}";

    /// <summary>
    /// The catalog lookup runs before the demo check, so an unknown mode is handled by the catalog
    /// even in demo. Losing access to the company throws instead of returning false; otherwise the
    /// answer is the customer permission for the operation under the mode's Program code.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> Permission(string mode, string operation, System.Threading.CancellationToken ct) { var definition = _catalog.Mode(mode); if (Demo) return operation == "Oku"; await _menu.YukleAsync(ct); if (!await _identities.CanUseCompanyAsync(_menu.AktifKullanici, _menu.SirketNo, ct)) throw new ErpAccessDeniedException(); return await _identities.CustomerPermission(_menu.AktifKullanici, operation, ct, definition.Program); }

    /// <summary>
    /// Turns a false permission into ErpAccessDeniedException.
    /// </summary>
    private async System.Threading.Tasks.Task Demand(string mode, string operation, System.Threading.CancellationToken ct) { if (!await Permission(mode, operation, ct)) throw new ErpAccessDeniedException(); }

    /// <summary>
    /// Reads through a separate system connection: the company row (Single throws unless exactly
    /// one row matches), the customer scope, and mobile users. Each mobile user is looked up and
    /// checked for access to this company one by one, so cost grows with their number. The same
    /// access value fills two store arguments.
    /// </summary>
    private async System.Threading.Tasks.Task<ServiceMaintenanceStore> Store(Microsoft.Data.SqlClient.SqlConnection c, System.Threading.CancellationToken ct) { using var system = _menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct); var policy = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", _menu.AktifSirket.Id))).Single(); var access = await _identities.CustomerScopeAsync(_menu.AktifKullanici, _menu.SirketNo, ct); var mobiles = new System.Collections.Generic.Dictionary<int, string>(); foreach (var row in await SqlRowReader.Read(system, null, "SELECT ID,AdiSoyadi FROM dbo.Kullanicilar WHERE MobilKullanici=1", _settings.CommandTimeoutSeconds, ct)) { var user = await _identities.FindAsync(System.Convert.ToInt32(row["ID"]), ct); if (user != null && await _identities.CanUseCompanyAsync(user, _menu.SirketNo, ct)) mobiles[user.Id] = System.Convert.ToString(row["AdiSoyadi"]) ?? ""; } return new(c, new(_menu.SirketNo, _menu.AktifKullanici.Id, _menu.AktifKullanici.DisplayName, Scope, access, access, _menu.BolumNo ?? "", mobiles), _settings.CommandTimeoutSeconds, _catalog, policy); }

    /// <summary>
    /// Report modes (work, calendar, analysis) and demo get all-false permissions. "period" and
    /// "maintenance" take Add from "Duzenle", not "Ekle". The allowed set holds the modes among
    /// service, electric, tasks and maintenance the user may read, and is passed to store.List. The
    /// invalid-serial count is queried only for admins in serial mode and is 0 otherwise.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> List(string mode, System.Threading.CancellationToken ct) { await Demand(mode, "Oku", ct); var def = _catalog.Mode(mode); bool report = mode is "work" or "calendar" or "analysis"; bool a = !report && !Demo ? await Permission(mode, mode is "period" or "maintenance" ? "Duzenle" : "Ekle", ct) : false; bool b = !report && !Demo ? await Permission(mode, "Duzenle", ct) : false; bool c = !report && !Demo ? await Permission(mode, "Cikar", ct) : false; var permissions = new { Add = a, Edit = b, Delete = c }; if (Demo) return new { Definition = def, Rows = System.Array.Empty<object>(), Scope = "demo", Demo = true, Permissions = permissions }; using var c2 = _menu.SirketBaglantisiOlustur(); await c2.OpenAsync(ct); var store = await Store(c2, ct); var allowed = new System.Collections.Generic.HashSet<string>(); foreach (var item in new[] { "service", "electric", "tasks", "maintenance" }) { var m=item; if (await Permission(m, "Oku", ct)) allowed.Add(m); } var definition = await store.Definition(mode, ct); return new { Definition = definition, Rows = await store.List(mode, allowed, ct), Scope, Demo = false, Permissions = permissions, InvalidSerials = new { Visible = mode=="serial"&&_menu.AktifKullanici.Admin, Count = mode=="serial"&&_menu.AktifKullanici.Admin?await store.InvalidSerialCount(ct):0 } }; }

    /// <summary>
    /// In demo, "editor" and "lookup" return empty shapes and every other action throws.
    /// "corrections" and "movements" are valid only in serial mode; any other action/mode pair
    /// falls to the ArgumentException.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Read(string mode, string action, int id, string field, string search, int parent, System.Threading.CancellationToken ct) { await Demand(mode, "Oku", ct); if (Demo) return action=="editor"?(object)new { Numbers = System.Array.Empty<object>() }:action=="lookup"?new { Items = System.Array.Empty<object>() }:throw new BrivoVel.Application.CardRuleException("Örnek ortamda kayıt bulunmuyor."); using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct); return action switch { "card" => await store.Card(mode, id, ct), "corrections" when mode == "serial" => await store.Corrections(id, ct), "editor" => await store.Editor(mode, ct), "lookup" => await store.Lookup(field, search, parent, ct), "related" => await store.Related(mode, id, ct), "movements" when mode == "serial" => await store.Movements(id, new SqlMaterialSerialReader(_settings), ct), _ => throw new System.ArgumentException("Servis-Bakım okuma işlemi geçersiz.") }; }

    /// <summary>
    /// The operation is "Duzenle" for an existing record (Id &gt; 0) or any "period" save,
    /// otherwise "Ekle"; Reauthorize repeats that same demand. Demo is rejected with the
    /// session-changed message.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Save(string mode, ServiceMaintenanceSave input, System.Threading.CancellationToken ct) { await Demand(mode, "Oku", ct); await Demand(mode, input.Id > 0 || mode == "period" ? "Duzenle" : "Ekle", ct); if (Demo || input.Scope != Scope) throw new BrivoVel.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın."); using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct); store.Reauthorize = token => Demand(mode, input.Id > 0 || mode == "period" ? "Duzenle" : "Ekle", token); return await store.Save(mode, input, ct); }

    /// <summary>
    /// delete needs "Cikar", bulk needs "Ekle", every other action needs "Duzenle". "cleanup" also
    /// requires an admin user, checked before the demo and scope test.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Command(string mode, ServiceMaintenanceCommand input, System.Threading.CancellationToken ct) { await Demand(mode, "Oku", ct); await Demand(mode, input.Action == "delete" ? "Cikar" : input.Action == "bulk" ? "Ekle" : "Duzenle", ct); if (input.Action == "cleanup") { if (_menu.AktifKullanici?.Admin != true) throw new ErpAccessDeniedException(); } if (Demo || input.Scope != Scope) throw new BrivoVel.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın."); using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct); store.Reauthorize = token => Demand(mode, input.Action == "delete" ? "Cikar" : input.Action == "bulk" ? "Ekle" : "Duzenle", token); return await store.Command(mode, input, ct); }

    internal async System.Threading.Tasks.Task<object> Bill(string mode, ServiceMaintenanceBill input, System.Threading.CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);

        await Demand(mode, "Duzenle", ct);
        // Here demo and scope mismatch raise access denied instead of the CardRuleException used
        // by Save and Command.
        if (Demo || input.Scope != Scope) throw new ErpAccessDeniedException();
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // If anything below throws, the transaction is disposed without commit, so the billing
        // plan, invoice and billed mark are rolled back together.
        using var tx = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The store's own policy and user reads use the system connection, outside this
        // transaction.
        var store = await Store(c, ct);
        var plan = await store.Billing(mode, input, tx, ct);
        var date = input.Date ?? System.DateTime.Today;
        // Date defaults to today and is passed as both date arguments. The invoice carries the
        // plan's customer, lines, description and number and the mode's Program code.
        var receipt = await _invoices.GeneratedSalesCore(c, tx, plan.Customer, 8, date, date, plan.Lines, plan.Description, plan.Number, false, input.Confirmations, ct, _catalog.Mode(mode).Program);
        // Links the generated receipt id to the form inside the same transaction.
        await store.Billed(mode, input.Id, plan, receipt.id, tx, ct);
        // Re-checked after the long work so a permission revoked meanwhile throws and rolls
        // everything back.
        await Demand(mode, "Duzenle", ct);
        await tx.CommitAsync(ct);
        return receipt;
    }

    internal async System.Threading.Tasks.Task<object> BillingPreview(string mode, ServiceMaintenanceBill input, System.Threading.CancellationToken ct)
    {
        // Preview writes nothing, so only read permission and no transaction are needed.
        await Demand(mode, "Oku", ct);
        if (Demo || input.Scope != Scope)
            throw new ErpAccessDeniedException();
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        return await store.BillingPreview(mode, input, ct);
    }

    /// <summary>
    /// A non-null input means a write (delete needs "Cikar", anything else "Duzenle"). Without
    /// input, a null file lists the assets and a file id returns that document's bytes as a
    /// download result.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Assets(string mode, int id, string kind, int? file, ServiceMaintenanceAsset input, System.Threading.CancellationToken ct) { await Demand(mode, "Oku", ct); if (input != null) { await Demand(mode, input.Action == "delete" ? "Cikar" : "Duzenle", ct); if (input.Scope != Scope) throw new ErpAccessDeniedException(); } if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda dosya kaydı bulunmuyor."); using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct); if (input!=null) store.Reauthorize = token=>Demand(mode, input.Action=="delete"?"Cikar":"Duzenle", token); if (input!=null) return await store.AssetSave(mode, id, kind, input, ct); if (file is null) return await store.Assets(mode, id, kind, ct); var document=await store.AssetBytes(mode, id, kind, file.Value, ct); return Microsoft.AspNetCore.Http.Results.File(document.Bytes, document.Mime, document.Name); }

    /// <summary>
    /// Options always work in serial mode; null input reads the options and non-null input saves
    /// them with edit rights.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Options(int id, ServiceMaintenanceOptionsSave input, System.Threading.CancellationToken ct) { await Demand("serial", "Oku", ct); if (input!=null) { await Demand("serial", "Duzenle", ct); if (input.Scope != Scope) throw new ErpAccessDeniedException(); } if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda seri özellik kaydı bulunmuyor."); using var c=_menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store=await Store(c, ct); if (input != null) store.Reauthorize = token => Demand("serial", "Duzenle", token); return input==null?await store.Options(id, ct):await store.SaveOptions(id, input, ct); }

    internal async System.Threading.Tasks.Task<CustomerAccess> PrintAccess(BrivoVel.Application.ReportPrintFilter input, System.Threading.CancellationToken ct)
    {
        // Accepts only a single form: module 29, type 101 or 102, a positive document id, and no
        // customer, cash, material, department or project filters, with visibility "all".
        if (input.Module != 29 || input.Type is not (101 or 102) || input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds is {Length:>0} || input.MaterialIds is {Length:>0} || input.Departments is {Length:>0} || input.ProjectIds is {Length:>0} || input.Visibility!="all")
            throw new System.ArgumentException("Servis baskısında tek yetkili form seçin.");
        // Type 102 is checked under the electric mode; type 101 under service.
        await Demand(input.Type == 102 ? "electric" : "service", "Oku", ct);
        if (Demo)
            throw new BrivoVel.Application.CardRuleException("Örnek ortamda servis formu baskısı bulunmuyor.");
        // The caller gets the customer scope, which can restrict what the printed report shows.
        return await _identities.CustomerScopeAsync(_menu.AktifKullanici, _menu.SirketNo, ct);
    }

    internal async System.Threading.Tasks.Task<object> Issue(ServiceMaintenanceIssue input, System.Threading.CancellationToken ct)
    {
        await Demand("electric", "Oku", ct);

        await Demand("electric", "Duzenle", ct);
        if (Demo || input.Scope != Scope) throw new ErpAccessDeniedException();
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var tx = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // IssuePlan returns a tuple: Item1 is the billing plan, Item2 the material lines to issue,
        // Item3 the lines to invoice.
        var store = await Store(c, ct); var split = await store.IssuePlan(input, tx, ct); InvoiceSaveReceipt invoice=null!; object? issue=null;
        var date = input.Date ?? System.DateTime.Today;
        // An invoice is generated only when there are lines to invoice, under the fixed program
        // code "11-2-2".
        if (split.Item3.Length > 0) invoice=await _invoices.GeneratedSalesCore(c, tx, split.Item1.Customer, 8, date, date, split.Item3, split.Item1.Description, split.Item1.Number, false, input.Confirmations, ct, "11-2-2");
        // A material issue voucher is created only when there are lines to issue, described with
        // the form number.
        if (split.Item2.Length > 0) issue=await _materialVouchers.ServiceIssue(c, tx, input, split.Item2, "Teknik Servis Formu "+split.Item1.Number, ct);
        // With no invoice lines, 0 is recorded as the invoice id. The edit right is re-checked
        // just before commit, as in Bill.
        await store.Billed("electric", input.Id, split.Item1, invoice?.id ?? 0, tx, ct); await Demand("electric", "Duzenle", ct); await tx.CommitAsync(ct);
        return new { Invoice = invoice, Issue = issue };
    }

    internal async System.Threading.Tasks.Task<BrivoVel.Application.ReportDataSnapshot> Print(BrivoVel.Application.ReportPrintFilter input, System.Threading.CancellationToken ct)
    {
        // Used for validation and the read demand only; the returned scope is discarded here.
        await PrintAccess(input, ct);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        // Maps type 102 to electric and anything else to service, matching the check in
        // PrintAccess.
        return await store.Print(input.Type == 102 ? "electric" : "service", input.DocumentId, ct);
    }
}
