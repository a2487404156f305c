/*
 * Serves the loading-order screens for the active user and company: list, open, save, commands,
 * candidate search, option lists, map points, report output and billing. Every entry point runs
 * Access, directly or through With, before it reads data. The two exceptions are List in demo mode
 * and Map without the Professional edition, which return or throw first. Access loads the menu,
 * checks company use and the operation permission, and builds a BankContext. With pairs that check
 * with one open company connection and a LoadingOrderStore. A scope string is handed to the client
 * and must come back on writes, so Scoped can reject a call made after the session switched user
 * or company.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using SqlRows = System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>;

namespace BrivoVel.Server;

/// <summary>
/// Keeps no per-request state of its own; user, company and connections are read from menu on each
/// call, so results follow whatever menu currently holds.
/// </summary>
internal sealed class LoadingOrderService
{
    private FormMenu menu;
    private ErpIdentityService identities;
    private ErpDatabaseSettings settings;
    private IConfiguration config;

    public LoadingOrderService(
        FormMenu menu,
        ErpIdentityService identities,
        ErpDatabaseSettings settings,
        IConfiguration config)
        => (this.menu, this.identities, this.settings, this.config) = (menu, identities, settings, config);

    /// <summary>
    /// GetValue&lt;bool&gt; yields false when the key is absent, so demo mode applies only when
    /// settings are unconfigured or Platform:ForceDemo is explicitly true.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// For user id 5, company id 2 and company number 7 this gives "5:2:7:loading-orders".
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:loading-orders";
    /// <summary>
    /// The menu is loaded before the active user is read, and both the company check and the
    /// operation permission must pass; otherwise access is denied. The context is built only after
    /// those checks succeed.
    /// </summary>
    private async Task<BankContext> Access(string operation, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda yükleme emri kaydı kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(user, operation, ct, "19-2-6"))
            throw new ErpAccessDeniedException();
        return new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo, ct, "19-2-6"));
    }
    private void Scoped(string scope)
    {
        // The comparison is exact and ordinal, so a null or stale scope from the client fails with
        // 409.
        if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yükleme emrini yeniden açın.", 409);
    }
    /// <summary>
    /// The access check runs before any connection is opened. The action is awaited inside the
    /// using, so the connection stays open until the store work completes and is disposed
    /// afterwards.
    /// </summary>
    private async Task<T> With<T>(string permission, Func<LoadingOrderStore, Task<T>> action, CancellationToken ct)
    {
        var context = await Access(permission, ct);
        using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await action(new LoadingOrderStore(connection, context, settings.CommandTimeoutSeconds));
    }

    internal async Task<object> List(bool openOnly, CancellationToken ct)
    {
        // In demo mode this returns an empty list with every permission false, without calling the
        // database or the permission service.
        if (Demo) return new { items = Array.Empty<object>(), scope = "demo", touched = true,
            permissions = new { add = false, edit = false, delete = false } };
        // A denied "Oku" throws here, before the add, edit and delete permissions below are
        // queried.
        SqlRows rows = await With("Oku", s => s.List(openOnly, ct), ct);
        return new
        {
            items = rows,
            scope = Scope,
            touched = false,
            permissions = new
            {
                add = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "19-2-6"),
                edit = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "19-2-6"),
                delete = await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, "19-2-6")
            }
        };
    }
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        object value = await With("Oku", s => s.Open(id, ct), ct);
        return new { item = value, scope = Scope };
    }
    internal async Task<object> Save(LoadingOrderHeader input, CancellationToken ct)
    {
        // An Id above zero is treated as an edit and needs "Duzenle"; zero or a negative Id is a
        // new record and needs "Ekle".
        return await With(input.Id > 0 ? "Duzenle" : "Ekle", async s =>
        {
            // This runs after Access has reloaded the menu, so the client scope is compared with
            // the current session.
            Scoped(input.Scope);
            using SqlConnection c = menu.SistemBaglantisiOlustur();
            await c.OpenAsync(ct);
            // The department is checked in the system database on a second connection while the
            // store's company connection stays open. Exactly one matching row is required,
            // otherwise the save fails with 400 before the store is called.
            SqlRows rows = await SqlRowReader.Read(c, null,
                "SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@department",
                settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@department", input.Department));
            if (rows.Count != 1) throw new CardRuleException("Geçerli bir şirket bölümü seçin.", 400);
            return await s.Save(input, ct);
        }, ct);
    }
    internal async Task<object> Command(int id, LoadingOrderCommand input, CancellationToken ct)
    {
        // "delete" and "reopen" need the "Cikar" permission; every other action needs "Duzenle".
        return await With(input.Action is "delete" or "reopen" ? "Cikar" : "Duzenle", async s =>
        {
            Scoped(input.Scope);
            return await s.Command(id, input, ct);
        }, ct);
    }
    internal async Task<object> Candidates(LoadingCandidateFilter filter, CancellationToken ct)
    {
        SqlRows rows = await With("Oku", s => s.Candidates(filter, ct), ct);
        return new { items = rows };
    }
    internal async Task<object> Options(CancellationToken ct)
    {
        // This calls Access directly instead of With, because the option lists come from both the
        // system and the company database.
        BankContext context = await Access("Oku", ct);
        using SqlConnection c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        SqlRows departmentRows = await SqlRowReader.Read(c, null, "SELECT BolumKodu value,Adi label FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        // The rows are already read, and Where is evaluated lazily when the result is serialized.
        // A restricted user sees only departments whose value is in their department set.
        var departments = departmentRows.Where(d => context.Access.Unrestricted || context.Access.Departments.Contains(Convert.ToString(d["value"])));
        using SqlConnection company = menu.SirketBaglantisiOlustur();
        await company.OpenAsync(ct);
        // Labels join first name, last name and plate; Adi A, Soyadi B and Plaka P give "A B · P".
        SqlRows drivers = await SqlRowReader.Read(company, null,
            "SELECT Id id,Id value,CONCAT(Adi,' ',Soyadi,' · ',Plaka) label,TckNo,Adi,Soyadi,Plaka FROM dbo.TasiyiciPersoneller WHERE SirketKodu=@company ORDER BY Adi,Soyadi,Id",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        SqlRows companies = await SqlRowReader.Read(company, null,
            "SELECT Id id,Id value,Adi label,VergiNo FROM dbo.TasiyiciFirma WHERE SirketKodu=@company ORDER BY Adi,Id",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        return new { departments, drivers, companies, scope = Scope };
    }
    internal async Task<object> Map(int id, IErpEditionLicense edition, string frameOrigin, CancellationToken ct,
        Func<string>? resolveFrame = null)
    {
        // The edition check comes before Access, so a non-Professional edition gets 403 without
        // any database work.
        if (!edition.Professional()) throw new CardRuleException("Harita özellikleri Professional sürüm gerektirir.", 403);
        BankContext context = await Access("Oku", ct);
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        LoadingOrderGraph graph = await new LoadingOrderStore(c, context, settings.CommandTimeoutSeconds).Graph(id, ct);
        var points = new List<object>();
        foreach (var doc in graph.Documents)
        {
            // Each document's customer is looked up by code within the company; a document with no
            // matching customer adds no point.
            SqlRows customerRows = await SqlRowReader.Read(c, null,
            "SELECT CariId,Kodu,Adi,Turu,BolumKodu,YetkiKodu,KonumLatitude,KonumLongitude,Adres,Il,Ilce FROM dbo.Cariler WHERE SirketKodu=@company AND Kodu=@code",
                settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@code", doc.GetValueOrDefault("CariKodu")));
            var customer = customerRows.FirstOrDefault();
            if (customer is null) continue;
            // For a restricted user, a customer of a hidden type, or with a non-empty department
            // or authorization code outside their sets, fails the whole request instead of being
            // skipped. Empty department or code values pass.
            if (!context.Access.Unrestricted && (context.Access.HiddenTypes.Contains((short)LoadingOrderStore.I(customer, "Turu"))
                || LoadingOrderStore.S(customer, "BolumKodu") != "" && !context.Access.Departments.Contains(LoadingOrderStore.S(customer, "BolumKodu"))
                || LoadingOrderStore.S(customer, "YetkiKodu") != "" && !context.Access.Codes.Contains(LoadingOrderStore.S(customer, "YetkiKodu"))))
                throw new ErpAccessDeniedException();
            // A branch is looked up only when SevkSubeKodu is non-blank. When no branch row
            // matches, branch stays null and the customer's own location is used.
            var branch = string.IsNullOrWhiteSpace(LoadingOrderStore.S(doc, "SevkSubeKodu")) ? null : (await SqlRowReader.Read(c, null,
                "SELECT CariSubeId,KonumLatitude,KonumLongitude,Adi FROM dbo.CariSube WHERE CariId=@customer AND Kodu=@code",
                settings.CommandTimeoutSeconds, ct, ("@customer", customer["CariId"]), ("@code", doc["SevkSubeKodu"]))).FirstOrDefault();
            // e is the branch row when one was found, otherwise the customer row, and coordinates
            // come from it.
            var e = branch ?? customer;
            decimal lat = LoadingOrderStore.N(e, "KonumLatitude"), lng = LoadingOrderStore.N(e, "KonumLongitude");
            // A zero in either coordinate, or one out of range, counts as no location. Latitude
            // 41.0 with longitude 0, or latitude 95, gives hasLocation false and both coordinates
            // sent as 0.
            bool geo = lat != 0 && lng != 0 && Math.Abs(lat) <= 90 && Math.Abs(lng) <= 180;
            points.Add(new
            {
                documentId = LoadingOrderStore.I(doc, "Id"),
                customerId = customer["CariId"],
                branchId = branch?.GetValueOrDefault("CariSubeId"),
                code = customer["Kodu"],
                name = LoadingOrderStore.S(doc, "CariAdi") + (branch is null ? "" : " · " + LoadingOrderStore.S(branch, "Adi")),
                lat = geo ? lat : 0m,
                lng = geo ? lng : 0m,
                hasLocation = geo,
                amount = doc.GetValueOrDefault("Tutar"),
                deliveredDocumentId = doc.GetValueOrDefault("BelgeId"),
                deliveredDocumentType = doc.GetValueOrDefault("BelgeTuru")
            });
        }

        using SqlConnection system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Single throws unless exactly one company row exists for the context's company id.
        SqlRows companyRows = await SqlRowReader.Read(system, null,
            "SELECT Adres,Il,Ilce FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds,
            ct, ("@id", context.CompanyId));
        var companyData = companyRows.Single();
        // Blank parts are dropped. An empty Adres with Ilce X and Il Y gives "X, Y, Türkiye".
        string origin = string.Join(", ", new[] { LoadingOrderStore.S(companyData, "Adres"),
            LoadingOrderStore.S(companyData, "Ilce"), LoadingOrderStore.S(companyData, "Il"), "Türkiye" }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        string apiKey = await ErpMapCompanySettings.Read(menu, settings, ct);
        // With no map key, frameOrigin is blanked. With a key, the resolver's result is used when
        // present and non-null, otherwise the passed frameOrigin.
        frameOrigin = apiKey.Length > 0 ? resolveFrame?.Invoke() ?? frameOrigin : "";
        return new
        {
            items = points, origin, scope = Scope, frameOrigin, mapKey = apiKey, hasApiKey = apiKey.Length > 0
        };
    }
    /// <summary>
    /// Reads the active company's name and trade title from the system database; Single requires
    /// exactly one row.
    /// </summary>
    private async Task<Dictionary<string, object?>> Company(CancellationToken ct)
    {
        using SqlConnection c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        SqlRows rows = await SqlRowReader.Read(c, null, "SELECT Adi,TicariUnvani FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
        return rows.Single();
    }
    internal async Task<object> ReportOptions(int id, int type, CancellationToken ct)
    {
        LoadingReportSchema.Columns(type);
        ReportDataSnapshot data = await With("Oku", async s =>
        {
            await s.Graph(id, ct); return await s.Report(id, type, await Company(ct), ct);
        }, ct);
        using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // CONVERT style 2 renders the SHA-256 hash as uppercase hex without a prefix, the same
        // text Convert.ToHexString produces. This lets ReportOutput compare the version the client
        // returns. Both company-specific layouts and shared ones with a NULL SirketNo are listed,
        // and missing copy counts default to 1.
        SqlRows customRows = await SqlRowReader.Read(c, null, """
            SELECT ID id,Adi name,ISNULL(KopyaSayisi,1) copies,
            CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Report)),2) version
            FROM dbo.ReportsLayout WHERE Modul=19 AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)
            ORDER BY Adi,ID
            """, settings.CommandTimeoutSeconds, ct, ("@type", type), ("@company", menu.SirketNo));
        SqlRows custom = customRows;
        // The built-in template is placed first with id 0, the value ReportOutput reads as the
        // built-in layout.
        custom.Insert(0, new() { ["id"] = 0, ["name"] = "Standart Veri Listesi", ["copies"] = 1,
            ["version"] = Convert.ToHexString(SHA256.HashData(LoadingReportTemplate.Bytes(type))) });
        return new { name = LoadingReportTemplate.Title(type), scope = Scope, templates = custom, data };
    }
    internal async Task<object> ReportOutput(int id, int type, LoadingReportRequest input, IReportRenderer renderer,
        CancellationToken ct)
    {
        LoadingReportSchema.Columns(type);
        await Access("Oku", ct); Scoped(input.Scope);
        // Only pdf and xlsx are accepted, and copies must be between 1 and 999; copies 0 or format
        // csv gives 400.
        if (input.Format is not ("pdf" or "xlsx") || input.Copies is < 1 or > 999) throw new CardRuleException("Rapor çıktı türü veya kopya sayısı geçersiz.", 400);
        byte[] layout;
        if (input.LayoutId == 0) layout = LoadingReportTemplate.Bytes(type);
        else
        {
            using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            // The layout must match the id, the report type, and this company or the shared
            // layouts.
            SqlRows rows = await SqlRowReader.Read(c, null, """
                SELECT Report FROM dbo.ReportsLayout WHERE ID=@id AND Modul=19 AND Tur=@type
                AND (SirketNo=@company OR SirketNo IS NULL)
                """, settings.CommandTimeoutSeconds, ct, ("@id", input.LayoutId), ("@type", type), ("@company", menu.SirketNo));
            SqlRows custom = rows;
            // A layout id with no matching row, such as another company's layout, is reported as
            // access denied.
            var selected = custom.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // A Report value that is not a byte array, for example a database null, fails with
            // 409.
            layout = selected["Report"] as byte[] ?? throw new CardRuleException("ERP rapor tasarımı boş.", 409);
        }
        // The hash is taken over the stored bytes before normalization, matching what
        // ReportOptions sent. A layout edited since the print dialog opened fails with 409.
        if (Convert.ToHexString(SHA256.HashData(layout)) != input.Version)
            throw new CardRuleException("Rapor tasarımı değişti. Yazdır penceresini yenileyin.", 409);
        layout = await ReportLayoutService.NormalizeErpLayout(layout, renderer, ct);
        // The report data is read again here rather than taken from the earlier ReportOptions
        // call.
        ReportDataSnapshot data = await With("Oku", async s => await s.Report(id, type, await Company(ct), ct), ct);
        byte[] bytes = await renderer.Render(layout, data, input.Format, input.Copies, ct);
        BankContext context = await Access("Oku", ct);
        using SqlConnection audit = menu.SirketBaglantisiOlustur(); await audit.OpenAsync(ct);
        // The business log is written on its own connection and transaction, and only after
        // rendering succeeded. If the write throws, the transaction is disposed uncommitted and no
        // file is returned.
        DbTransaction raw = await audit.BeginTransactionAsync(ct);
        using (SqlTransaction tx = (SqlTransaction)raw)
        {
            await ErpBusinessLog.Write(audit, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId,
            context.UserName, 19, 6, id, "Yükleme Emri " + LoadingReportTemplate.Title(type) + " Çıktısı", false, ct);
            await tx.CommitAsync(ct);
        }
        // For id 12, type 3 and xlsx, the download name is "yukleme-12-3.xlsx".
        return Results.File(bytes, input.Format == "pdf" ? "application/pdf" :
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "yukleme-" + id + "-" + type + "." + input.Format);
    }

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading; the same options serialize
    /// drafts and read number options back.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions BillingJson = new(System.Text.Json.JsonSerializerDefaults.Web);
    internal async Task<object> BillingPreview(int id, LoadingBillingPreview input, OrderEditorService orders,
        InvoiceEditorService invoices, CancellationToken ct)
    {
        await Access("Duzenle", ct);
        Scoped(input.Scope);
        // A date before 1900 fails with 400; a null date keeps each draft's own date.
        if (input.Date is { Year: < 1900 }) throw new CardRuleException("Faturalama tarihi geçersiz.", 400);
        // When CheckTaxpayer is set, the request fails with 409 before any order is read.
        if (input.CheckTaxpayer) throw new CardRuleException(
            "Entegratör mükellef sorgulama/kart güncelleme akışı henüz aktarılmadı. Bu seçenekle faturalama hazırlanmadı.", 409);
        LoadingOrderGraph graph = await With("Duzenle", s => s.Graph(id, ct), ct);
        // Only documents whose BelgeTuru is 2 or 3 yield orders. Repeated BelgeId values collapse,
        // so an order listed twice is previewed once.
        var ids = graph.Documents.Where(d => LoadingOrderStore.I(d, "BelgeTuru") is 2 or 3)
            .Select(d => LoadingOrderStore.I(d, "BelgeId")).Distinct();
        var output = new List<object>();
        foreach (int orderId in ids)
        {
            // Cancellation escapes the per-order catch below, because OperationCanceledException
            // is not in its filter, and it ends the whole preview.
            ct.ThrowIfCancellationRequested();
            try
            {
                // The scope is checked again for each order. A session change mid-loop turns each
                // remaining order into an error entry instead of aborting.
                Scoped(input.Scope);
                // The control input uses "userId:companyId", without the company number or suffix.
                // Any warning stops this order with the control's message.
                var preControl = await orders.PreShipmentControl("sales", orderId,
                    new OrderPreShipmentControlInput($"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}"), ct,
                    id, false);
                if (preControl.Warnings > 0)
                    throw new CardRuleException(preControl.Message, 409);
                object raw = await orders.ConversionDraft("sales", orderId, "prepared-invoice", invoices, ct, false, id, false);
                // The draft is round-tripped through JSON so BatchConversionInput can rebuild it
                // as a typed conversion input.
                JsonElement preview = System.Text.Json.JsonSerializer.SerializeToElement(raw, BillingJson);
                var source = OrderEditorService.BatchConversionInput(preview, "prepared-invoice");
                // Hidden and an explicit invoice date override the draft before numbering, so the
                // number context sees the final document.
                source = source with { Source = source.Source with { LoadingHidden = input.Hidden } };
                if (input.Date is DateTime invoiceDate)
                    source = source with { Document = source.Document with { Date = invoiceDate } };
                object context = await invoices.NumberContext("sales", source.Document.Type, source.Document.CustomerId,
                    source.Document.Department, ct);
                JsonElement contextElement = System.Text.Json.JsonSerializer.SerializeToElement(context, BillingJson);
                // A number, mode and template are applied only when the context has a "selected"
                // object; otherwise the draft's number stays.
                if (contextElement.TryGetProperty("selected", out var selected) && selected.ValueKind == JsonValueKind.Object)
                {
                    var option = System.Text.Json.JsonSerializer.Deserialize<ErpNumberOption>(selected, BillingJson)!;
                    source = source with { Document = source.Document with
                    { Number = option.Preview, NumberingMode = option.Mode, NumberTemplateId = option.Id } };
                }
                // The grand total is calculated from the final document, after the date and
                // numbering changes.
                output.Add(new { orderId, selected = true, conversion = source, grandTotal =
                    InvoiceCalculations.Calculate(source.Document).Total, customer = preview.GetProperty("customer") });
            }
            catch (Exception ex) when (ex is CardRuleException or ArgumentException or ErpAccessDeniedException)
            {
                output.Add(new { orderId, selected = false, error = ex is ErpAccessDeniedException
                    ? "Sipariş veya hedef belge için yetkiniz bulunmuyor." : ex.Message });
            }
        }
        return new { items = output };
    }

    /// <summary>
    /// Saves the invoices BillingPreview prepared, one order at a time. Each item must be a
    /// prepared invoice of an order of this loading order; the conversion checks that order's
    /// membership again inside its own transaction. Failures are kept per order as in the preview.
    /// </summary>
    internal async Task<object> BillingSave(int id, LoadingBillingSave input, OrderEditorService orders,
        InvoiceEditorService invoices, CancellationToken ct)
    {
        await Access("Duzenle", ct);
        Scoped(input.Scope);
        // The whole batch is rejected before anything is saved if it is unconfirmed, has no item
        // list, or any item lacks Source or Document.
        if (!input.Confirmed || input.Items is null || input.Items.Any(item => item?.Source is null || item.Document is null))
            throw new ArgumentException("Önizlemeyi kontrol edip faturalamayı onaylayın.");
        var output = new List<object>();
        foreach (var item in input.Items)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A session change between items fails each remaining item with the scope message;
                // items already saved stay in the output as saved.
                Scoped(input.Scope);
                // An item pointing at another loading order or another target is refused for that
                // item only, with the access-denied text.
                if (item.Source.LoadingOrderId != id || item.Source.Target != "prepared-invoice") throw new ErpAccessDeniedException();
                output.Add(new { orderId = item.Source.Id, saved = true, result = await orders.ApplyConversion("sales", item, invoices, ct, true) });
            }
            catch (Exception ex) when (ex is CardRuleException or ArgumentException or ErpAccessDeniedException)
            {
                output.Add(new { orderId = item.Source.Id, saved = false, error = ex is ErpAccessDeniedException
                    ? "Sipariş veya hedef belge için yetkiniz bulunmuyor." : ex.Message });
            }
        }
        return new { items = output };
    }
}
