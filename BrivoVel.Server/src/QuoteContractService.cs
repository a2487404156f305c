/*
 * Each entry point first runs an ERP access check for the signed-in user and then hands the work
 * to a store bound to a newly opened company connection. Access loads the menu session, resolves
 * the user, checks company use, customer scope and a named permission for a program code, and
 * reads user and company options. EditorAccess then writes two web price-VAT preferences into the
 * company options. Writes pass the store a callback that reruns the check and fails with 409 if
 * scope, option versions or access changed. Invoice and order conversions read the quote, save the
 * target document, mark the quote and commit in one serializable transaction.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

// Scope and query come only from the signed-in session and ERP quote permissions.
internal sealed class QuoteContractService(
    FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    IConfiguration configuration)
{
    /// <summary>
    /// Goes through EditorUse with operation "edit", so an id of 0 needs "Ekle" and any other id
    /// needs "Duzenle", and the financial gate in Access applies.
    /// </summary>
    internal Task<object> DocumentLinePrice(DocumentLinePriceInput input, CancellationToken ct)
        => EditorUse(
            input.Kind, input.DocumentId, "edit",
            async store =>
            {
                // The "stock-facts" action is the only one allowed when the store reports prices
                // as hidden; every other action is refused with ErpAccessDeniedException.
                if (input.Action != "stock-facts" && !store.PricesVisible) throw new ErpAccessDeniedException();
                // Only a saved document (id above zero) has its price header demanded before
                // pricing; a new draft with id 0 goes straight to pricing.
                if (input.DocumentId > 0) await store.DemandPriceHeader(input.DocumentId, ct);
                return await store.DocumentLinePrice(input, settings, ct);
            }, ct);
    /// <summary>
    /// The primary-constructor parameters are kept as fields; menu supplies the session plus both
    /// connection factories (system and company) used throughout.
    /// </summary>
    private readonly FormMenu menu = menu;
    private readonly ErpIdentityService identities = identities;
    private readonly ErpDatabaseSettings settings = settings;
    private readonly IConfiguration configuration = configuration;

    /// <summary>
    /// Builds the context that each store needs, checking in a fixed order: ERP configured, user
    /// found, company allowed, customer scope, named permission, then the financial gate. Any
    /// failure throws before a connection is handed out. The program code defaults to "2-2-4", the
    /// one Guide uses for kind "sales", and financial defaults to true.
    /// </summary>
    private async Task<QuoteContractContext> Access(
        string operation, CancellationToken ct, bool financial = true, string program = "2-2-4")
    {
        // A missing ERP setup or Platform:ForceDemo set to true stops here with a 409, so demo
        // mode never reaches the ERP reads below.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Verilen teklif sözleşme bağlantısı için ERP bağlantısı gereklidir.", 409);
        // The menu is loaded first because the active user id, company number and active company
        // read below come from it.
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        // The customer scope is read for the same program code as the permission and travels in
        // the context; the reauthorization checks compare it as JSON.
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
        if (!await identities.CustomerPermission(user, operation, ct, program)) throw new ErpAccessDeniedException();
        // Options come from a separate system connection that is disposed when Access returns;
        // stores get their own company connection.
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(
            system, user.Id, menu.AktifSirket.Id, settings.CommandTimeoutSeconds, ct);
        var userOptions = options.User;
        var companyOptions = options.Company;
        // Only a literal true for this user option blocks; a missing key or a non-bool value lets
        // the call through, and admins always pass. Callers that pass financial false skip this
        // gate and decide visibility themselves.
        if (financial && !user.Admin && userOptions
            .GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)
            throw new ErpAccessDeniedException();
        // Scope is built from the company number, and the option dictionaries are kept so later
        // writes can compare them.
        return new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName,
            access, companyOptions, userOptions, user.Admin);
    }

    /// <summary>
    /// Every QuoteContractStore gets the configured command timeout and the context that holds the
    /// scope and permissions.
    /// </summary>
    private QuoteContractStore Store(
        Microsoft.Data.SqlClient.SqlConnection c, QuoteContractContext context)
        => new(c, settings.CommandTimeoutSeconds, context);

    /// <summary>
    /// Reruns Access with its default program code and financial gate, then compares the result
    /// with the context captured when the request began. Store.Save calls it through the callback
    /// passed in Execute. Any denial from Access or any difference in scope, option versions or
    /// serialized customer access aborts the save.
    /// </summary>
    private async Task Reauthorize(QuoteContractContext expected, string operation, CancellationToken ct)
    {
        var actual = await Access(operation, ct);
        // The access objects are compared through their JSON form, so two instances with equal
        // content count as unchanged.
        if (expected.Scope != actual.Scope
            || CardRecordValues.Version(expected.UserOptions) != CardRecordValues.Version(actual.UserOptions)
            || CardRecordValues.Version(expected.CompanyOptions) != CardRecordValues.Version(actual.CompanyOptions)
            || System.Text.Json.JsonSerializer.Serialize(expected.Access)
                != System.Text.Json.JsonSerializer.Serialize(actual.Access))
            throw new CardRuleException(
                "Teklif kaydı sırasında kullanıcı/şirket yetkileri veya ayarları değişti. Kaydı yeniden açın.", 409);
    }

    /// <summary>
    /// Listing uses "Oku" with financial false, so users whose price fields are closed still get
    /// rows, but without totals and with add and edit turned off.
    /// </summary>
    internal async Task<object> List(CancellationToken ct)
    {
        var context = await Access("Oku", ct, false);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Store(c, context).List(ct);
        // The context holds only the user id, so the user record is fetched again for the
        // permission checks below.
        var currentUser = await identities.FindAsync(context.UserId, ct)
            ?? throw new ErpAccessDeniedException();
        // Same rule as the gate in Access: an admin, or a user option that is not literally true,
        // means amounts may be shown.
        var financial = context.Admin || context.UserOptions
            .GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true;
        // GenelToplam is removed from each row dictionary in place before the rows are projected.
        if (!financial) foreach (var r in rows) r.Remove("GenelToplam");
        return new
        {
            rows = rows.Select(PriceContractStore.Exact),
            permissions = new
            {
                add = financial && await identities.CustomerPermission(
                    currentUser, "Ekle", ct),
                edit = financial && await identities.CustomerPermission(
                    currentUser, "Duzenle", ct),
                canSeeAmounts = financial
            },
            message = "Sözleşmeden yeni verilen teklif oluşturabilir veya mevcut teklife kalem ekleyebilirsiniz."
        };
    }

    /// <summary>
    /// Maps kind to a quote type: "sales" gives 2 and "purchases" gives 1; any other value is an
    /// ArgumentException before any access check.
    /// </summary>
    internal async Task<object> Guide(
        string kind, CancellationToken ct, string? documentMode = null)
    {
        int type = kind switch { "sales" => 2, "purchases" => 1, _ => throw new ArgumentException("Teklif modu geçersiz.") };
        if (documentMode is not null)
        {
            // A document mode is accepted only as "proforma" and only with "sales"; "proforma"
            // with "purchases" is rejected.
            if (documentMode is not "proforma" || type is not 2)
                throw new ArgumentException("Proforma teklif modu geçersiz.");
            // An extra "Oku" check against the proforma program code; the context is discarded
            // because only a possible denial matters.
            _ = await Access("Oku", ct, false, ForeignTradeDocumentModes.Get(documentMode).Code);
        }
        // The main context uses "2-2-4" for sales and "3-2-4" for purchases; the same pair is
        // reused for the line permissions below.
        var context = await Access("Oku", ct, false, type == 2 ? "2-2-4" : "3-2-4");
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await new QuoteGuideStore(
            c, settings.CommandTimeoutSeconds, context).List(type, ct);
        var user = await identities.FindAsync(context.UserId, ct) ?? throw new ErpAccessDeniedException();
        var financial = context.Admin || context.UserOptions
            .GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true;
        // hasExactValues mirrors the financial rule, and canDelete is limited to admins on sales
        // quotes.
        return new
        {
            rows = rows.Select(PriceContractStore.Exact),
            hasExactValues = financial,
            canDelete = context.Admin && type == 2,
            permissions = new
            {
                select = true, open = true,
                add = financial && await identities.CustomerPermission(user, "Oku", ct, type == 2 ? "2-2-3" : "3-2-3")
                    && await identities.CustomerPermission(user, "Ekle", ct, type == 2 ? "2-2-3" : "3-2-3"),
                addLines = financial && await identities.CustomerPermission(user, "Duzenle", ct, type == 2 ? "2-2-4" : "3-2-4")
                    && await identities.CustomerPermission(user, "Oku", ct, type == 2 ? "2-2-1" : "3-2-1")
                    && await identities.CustomerPermission(user, "Ekle", ct, type == 2 ? "2-2-1" : "3-2-1"),
                editLines = await identities.CustomerPermission(user, "Duzenle", ct, type == 2 ? "2-2-4" : "3-2-4"),
                removeLines = financial && await identities.CustomerPermission(user, "Cikar", ct, type == 2 ? "2-2-4" : "3-2-4"),
                addRapid = financial && await identities.CustomerPermission(user, "Ekle", ct, type == 2 ? "2-2-4" : "3-2-4"),
                editRapid = financial && await identities.CustomerPermission(user, "Duzenle", ct, type == 2 ? "2-2-4" : "3-2-4"),
                addProforma = type == 2 && financial && await identities.CustomerPermission(user, "Ekle", ct, "2-2-4"),
                editProforma = type == 2 && financial && await identities.CustomerPermission(user, "Duzenle", ct, "2-2-4")
            }
        };
    }

    /// <summary>
    /// A negative id is rejected; then inspect asks for "Oku", an id above zero for "Duzenle" and 0
    /// for "Ekle", all with the financial gate on.
    /// </summary>
    internal async Task<object> Open(int id, bool inspect, CancellationToken ct)
    {
        if (id < 0) throw new ArgumentException("Teklif kimliği geçersiz.");
        var context = await Access(inspect ? "Oku" : id > 0 ? "Duzenle" : "Ekle", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, context);
        // An id of 0 yields an empty template with an empty version and no lines. Its date is
        // local time in sortable "s" form, and its currency comes from the company option
        // DovizTuru, clamped to at least 1: option 0 gives 1, a missing option gives 1, option 3
        // gives 3. The rate starts at 1.
        var document = id > 0 ? await store.Open(id, ct) : new
        {
            id = 0, scope = context.Scope, version = "",
            header = new Dictionary<string, object?>
            {
                ["Tarih"] = DateTime.Now.ToString("s"),
                ["No"] = "",
                ["DovizTuru"] = Math.Max(1, Convert.ToInt32(
                    context.CompanyOptions.GetValueOrDefault("DovizTuru") ?? 1)),
                ["DovizKuru"] = 1
            },
            lines = Array.Empty<object>()
        };
        // Form options are loaded for new and existing documents alike.
        var options = await store.Options(ct);
        // canSave is false only in inspect mode; the permission check above has already allowed
        // the mode.
        return new { document, options, canSave = !inspect };
    }

    /// <summary>
    /// The quote id only decides the permission: above zero needs "Duzenle", otherwise "Ekle".
    /// </summary>
    internal async Task<object> Material(int id, int quote, CancellationToken ct)
    {
        var context = await Access(quote > 0 ? "Duzenle" : "Ekle", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, context).Material(id, ct);
    }

    /// <summary>
    /// Same permission rule as Material; search is passed on unchanged, including null.
    /// </summary>
    internal async Task<object> Customers(string? search, int quote, CancellationToken ct)
    {
        var context = await Access(quote > 0 ? "Duzenle" : "Ekle", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, context).Customers(search, ct);
    }

    /// <summary>
    /// Numbering always needs "Ekle"; a restricted user may only ask for a department listed in
    /// their customer access.
    /// </summary>
    internal async Task<object> Numbers(string? department, CancellationToken ct)
    {
        var context = await Access("Ekle", ct);
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(department!))
            throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, context).Numbers(department!, ct);
    }

    /// <summary>
    /// A currency of 0 or below, or a year outside 1900 to 9998, is rejected before any access
    /// check.
    /// </summary>
    internal async Task<object> Rate(
        int currency, DateTime date, int quote, CancellationToken ct)
    {
        if (currency <= 0 || date.Year is < 1900 or >= 9999)
            throw new ArgumentException("Teklif döviz/tarih bilgisi geçersiz.");
        var context = await Access(quote > 0 ? "Duzenle" : "Ekle", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Currency 1 returns a rate of 1 without a query, though only after the permission check
        // and connection open above.
        if (currency == 1) return new { rate = 1m };
        // The rate-type flag is true when SatisFaturalariKurTipi is non-zero; a missing option
        // counts as 1, so it is true too.
        var found = await new ErpPricingService(c, context.Company, settings.CommandTimeoutSeconds)
            .Rate(currency, date, Convert.ToInt32(context.CompanyOptions
            .GetValueOrDefault("SatisFaturalariKurTipi") ?? 1) != 0, ct);
        return new { rate = found.Rate };
    }

    /// <summary>
    /// "Ekle" or "Duzenle" follows from the input id, and the same operation is used for the
    /// recheck run during the save.
    /// </summary>
    internal async Task<object> Execute(QuoteContractInput input, bool save, CancellationToken ct)
    {
        var operation = input.Id > 0 ? "Duzenle" : "Ekle";
        var context = await Access(operation, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, context);
        // A preview needs the same permission as a save but is not rechecked.
        if (!save) return await store.Preview(input, ct);
        // The callback lets the store recheck permissions and settings at the point it chooses
        // during the save, comparing them with the context read above.
        return await store.Save(input, ct, () => Reauthorize(context, operation, ct));
    }

    /// <summary>
    /// Printing asks for "Oku" on the mode's program with the financial gate on, so users whose
    /// price fields are closed cannot print.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(
        string kind, int id, ReportDataCatalog catalog, CancellationToken ct)
    {
        var mode = QuoteMode.Get(kind);
        var context = await EditorAccess("Oku", ct, true, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new QuoteEditorStore(
            c, settings.CommandTimeoutSeconds, context, mode).Print(
                id, catalog, configuration, ct);
    }

    /// <summary>
    /// Wraps Access and then overwrites the two price-VAT company options with the web preference
    /// values. The context's own dictionary is changed in place, so the store and
    /// ReauthorizeEditor's comparison see the overwritten values.
    /// </summary>
    private async Task<QuoteContractContext> EditorAccess(
        string permission, CancellationToken ct, bool financial, string program)
    {
        var context = await Access(permission, ct, financial, program);
        var snapshot = await new WebPreferencesStore(menu, settings, configuration).Read(ct);
        context.CompanyOptions["SatisBelgelerindeFiyatKdvDahil"]
            = snapshot.Values.SalesPriceVatIncluded;
        context.CompanyOptions["AlimBelgelerindeFiyatKdvDahil"]
            = snapshot.Values.PurchasePriceVatIncluded;
        return context;
    }

    /// <summary>
    /// Runs an editor action after one access check. The permission is "Oku" for inspect, "Ekle"
    /// for copy or id 0, else "Duzenle". The financial gate is off only for inspect. For example,
    /// copy of id 5 needs "Ekle" and then also "Oku", while edit of id 5 needs "Duzenle" alone.
    /// </summary>
    private async Task<object> EditorUse(
        string kind, int id, string operation, Func<QuoteEditorStore, Task<object>> action,
        CancellationToken ct)
    {
        var mode = QuoteMode.Get(kind);
        var permission = operation == "inspect" ? "Oku" : operation == "copy" || id == 0 ? "Ekle" : "Duzenle";
        var context = await EditorAccess(permission, ct, operation != "inspect", mode.Program);
        // Copying also reads the source quote, so a read permission with financial visibility is
        // checked too; its context is discarded.
        if (operation == "copy") _ = await EditorAccess("Oku", ct, true, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The store is created with the first context, not the copy check's one.
        return await action(new(c, settings.CommandTimeoutSeconds, context, mode));
    }

    internal Task<object> EditorOpen(string kind, int id, string operation, CancellationToken ct)
    {
        // Allowed pairs are "new" with id 0 and "edit", "inspect" or "copy" with an id above zero;
        // for example id 0 with "edit" or id 7 with "new" is rejected.
        if (id < 0 || operation is not ("new" or "edit" or "inspect" or "copy")
            || (id == 0 && operation is not "new") || (id > 0 && operation is "new"))
            throw new ArgumentException("Teklif açılış modu geçersiz.");
        return EditorUse(kind, id, operation, s => s.Open(id, operation, ct), ct);
    }

    /// <summary>
    /// "edit" makes the permission depend only on the id: 0 needs "Ekle", anything else "Duzenle".
    /// </summary>
    internal Task<object> EditorLookup(string kind, int id, string target, string? search, CancellationToken ct)
        => EditorUse(kind, id, "edit", s => s.Lookup(target, search, ct), ct);

    internal Task<object> EditorMaterial(
        string kind, int id, int material, int customer, DateTime date,
        CancellationToken ct, int unit = 0, int variant = 0)
        => EditorUse(kind, id, "edit", s =>
            s.Material(material, customer, date, ct, unit, variant), ct);

    /// <summary>
    /// Fixed to id 0 and "new", so numbering always needs "Ekle"; the cast makes the awaited result
    /// fit the Task&lt;object&gt; action signature.
    /// </summary>
    internal Task<object> EditorNumbers(string kind, string? department, CancellationToken ct)
        => EditorUse(kind, 0, "new", async s =>
            (object?)await s.Numbers(department!, ct), ct);

    internal Task<object> EditorRate(string kind, int id, int currency, DateTime date, CancellationToken ct)
        => EditorUse(kind, id, "edit", s => s.Rate(currency, date, ct), ct);

    internal Task<object> EditorSelection(
        string kind, int id, string target, string? search, int material, int customer, CancellationToken ct)
        => EditorUse(kind, id, "edit", s => s.Selection(target, search, material, customer, ct), ct);

    internal Task<object> EditorBarcode(string kind, int id, string? value, CancellationToken ct)
        => EditorUse(kind, id, "edit", s => s.Barcode(value, ct), ct);

    /// <summary>
    /// The inspect flag switches the check to "Oku" with the financial gate off; otherwise the edit
    /// rule applies.
    /// </summary>
    internal Task<object> EditorCustomer(string kind, int id, int customer, bool inspect, CancellationToken ct)
        => EditorUse(kind, id, inspect ? "inspect" : "edit", s => s.CustomerSummary(customer, ct), ct);

    internal Task<object> EditorCommand(QuoteEditorCommand command, CancellationToken ct)
        => EditorUse(command.Draft.Kind, command.Draft.Id, "edit", s => s.Command(command, ct), ct);

    /// <summary>
    /// Reading command data always uses "inspect", so only "Oku" is needed whatever the id.
    /// </summary>
    internal Task<object> EditorCommandRead(string kind, int id, int material, string action, CancellationToken ct)
        => EditorUse(kind, id, "inspect", s => s.CommandRead(material, action, ct), ct);

    internal Task<object> EditorTemplates(string kind, int id, string? search, CancellationToken ct)
        => EditorUse(kind, id, "edit", s => s.Templates(search, ct), ct);

    internal Task<object> EditorTemplateLines(string kind, int id, int template, CancellationToken ct)
        => EditorUse(kind, id, "edit", s => s.TemplateLines(template, ct), ct);

    /// <summary>
    /// History is read-only, so "Oku" applies; the same id selects the record whose log pages are
    /// read.
    /// </summary>
    internal Task<object> EditorHistory(
        string kind, int id, int page, string? search, int log, CancellationToken ct)
        => EditorUse(kind, id, "inspect", s => s.RecordInfo(id, page, search, log, ct), ct);

    /// <summary>
    /// Uses "Duzenle" with the financial gate off. With input present it saves the location;
    /// otherwise it returns the stored point, map settings and a frame origin.
    /// </summary>
    internal async Task<object> EditorLocation(
        string kind, int id, QuoteLocationInput? input, string frameOrigin, CancellationToken ct,
        Func<string>? resolveFrame = null)
    {
        var mode = QuoteMode.Get(kind);
        var context = await EditorAccess("Duzenle", ct, false, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = new QuoteEditorStore(c, settings.CommandTimeoutSeconds, context, mode);
        // The recheck also passes financial false so it matches the check the context came from.
        if (input is not null) return await store.SaveLocation(
            id, input, ct, () => ReauthorizeEditor(context, mode, "Duzenle", ct, false));
        var point = await store.Location(id, ct);
        var api = await ErpMapCompanySettings.Read(menu, settings, ct);
        // With empty map settings the frame is empty and resolveFrame is not called; otherwise its
        // result is used, falling back to frameOrigin when it is null or returns null.
        var frame = api.Length == 0 ? "" : resolveFrame?.Invoke() ?? frameOrigin;
        return new { point, api, frame };
    }

    /// <summary>
    /// A status change asks only for "Oku", but with the financial gate on, and the recheck uses
    /// the same permission.
    /// </summary>
    internal async Task<object> EditorStatus(
        string kind, int id, int status, QuoteRecordAction? input, CancellationToken ct)
    {
        var mode = QuoteMode.Get(kind);
        var context = await EditorAccess("Oku", ct, true, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new QuoteEditorStore(c, settings.CommandTimeoutSeconds, context, mode).SetStatus(
            id, status, input, ct, () => ReauthorizeEditor(context, mode, "Oku", ct));
    }

    /// <summary>
    /// Deleting needs "Cikar"; a null input returns a preview of the delete, and a present input
    /// performs it with a recheck under "Cikar".
    /// </summary>
    internal async Task<object> EditorDelete(
        string kind, int id, QuoteRecordAction? input, CancellationToken ct)
    {
        var mode = QuoteMode.Get(kind);
        var context = await EditorAccess("Cikar", ct, true, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = new QuoteEditorStore(c, settings.CommandTimeoutSeconds, context, mode);
        return input is null
            ? await store.DeletePreview(id, ct)
            : await store.Delete(id, input, ct, () => ReauthorizeEditor(context, mode, "Cikar", ct));
    }

    /// <summary>
    /// Saving a template follows EditorExecute: "Duzenle" for an existing draft, "Ekle" otherwise,
    /// plus "Oku" when the draft is copied from another quote.
    /// </summary>
    internal async Task<object> EditorSaveTemplate(
        QuoteTemplateInput input, CancellationToken ct)
    {
        var draft = input.Draft;
        var mode = QuoteMode.Get(draft.Kind);
        var permission = draft.Id > 0 ? "Duzenle" : "Ekle";
        var context = await EditorAccess(
            permission, ct, true, mode.Program);
        // The copy check runs now and again inside the callback, so losing read access during the
        // save also stops it.
        if (draft.CopyFromId > 0) _ = await EditorAccess("Oku", ct, true, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new QuoteEditorStore(
            c, settings.CommandTimeoutSeconds, context, mode).SaveTemplate(
                input, ct, async () =>
        {
            await ReauthorizeEditor(context, mode, permission, ct);
            if (draft.CopyFromId > 0) _ = await EditorAccess("Oku", ct, true, mode.Program);
        });
    }

    /// <summary>
    /// Matches Reauthorize but goes through EditorAccess with the mode's program, so the
    /// overwritten VAT options are part of both contexts. financial must match the first check or
    /// that call may deny access differently.
    /// </summary>
    private async Task ReauthorizeEditor(
        QuoteContractContext expected, QuoteMode mode, string permission, CancellationToken ct,
        bool financial = true)
    {
        var actual = await EditorAccess(permission, ct, financial, mode.Program);
        if (expected.Scope != actual.Scope
            || CardRecordValues.Version(expected.UserOptions) != CardRecordValues.Version(actual.UserOptions)
            || CardRecordValues.Version(expected.CompanyOptions) != CardRecordValues.Version(actual.CompanyOptions)
            || System.Text.Json.JsonSerializer.Serialize(expected.Access)
                != System.Text.Json.JsonSerializer.Serialize(actual.Access))
            throw new CardRuleException(
                "Teklif kaydı sırasında kullanıcı/şirket yetkileri veya ayarları değişti. Formu yeniden açın.", 409);
    }

    /// <summary>
    /// Attachments need "Oku" without the financial gate; content and name come from the store and
    /// are sent as a generic binary download.
    /// </summary>
    internal async Task<IResult> EditorAttachment(
        string kind, int id, int file, CancellationToken ct)
    {
        var mode = QuoteMode.Get(kind);
        var context = await EditorAccess("Oku", ct, false, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var (content, name) = await new QuoteEditorStore(
            c, settings.CommandTimeoutSeconds, context, mode).Attachment(id, file, ct);
        return Results.File(content, "application/octet-stream", name);
    }

    /// <summary>
    /// saving false returns a preview after the same permission checks; saving true passes a
    /// callback that repeats both the main check and, for copies, the read check.
    /// </summary>
    internal async Task<object> EditorExecute(
        QuoteEditorInput input, bool saving, CancellationToken ct)
    {
        var mode = QuoteMode.Get(input.Kind);
        var permission = input.Id > 0 ? "Duzenle" : "Ekle";
        var context = await EditorAccess(permission, ct, true, mode.Program);
        if (input.CopyFromId > 0) _ = await EditorAccess("Oku", ct, true, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = new QuoteEditorStore(c, settings.CommandTimeoutSeconds, context, mode);
        return saving
            ? await store.Save(input, ct, async () =>
            {
                await ReauthorizeEditor(context, mode, permission, ct);
                if (input.CopyFromId > 0) _ = await EditorAccess("Oku", ct, true, mode.Program);
            })
            : await store.Preview(input, ct);
    }

    /// <summary>
    /// Builds an invoice draft from a quote under "Duzenle" with the financial gate. The quote
    /// graph and the draft are read inside one serializable transaction on the same connection.
    /// </summary>
    internal async Task<object> InvoiceConversionDraft(
        string kind, int id, InvoiceEditorService documents, CancellationToken ct)
    {
        var mode = QuoteMode.Get(kind);
        var context = await EditorAccess("Duzenle", ct, true, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        var graph = await new QuoteEditorStore(
            c, settings.CommandTimeoutSeconds, context, mode)
            .InvoiceConversionGraph(transaction, id, ct);
        // The draft must be a JsonObject; any other node type makes the cast throw.
        var data = (System.Text.Json.Nodes.JsonObject)(await documents.QuoteConversionDraft(
            c, transaction, kind, graph, ct))!;
        // Adds quoteDatePrompt, true only when the company option is literally true.
        data["quoteDatePrompt"] = context.CompanyOptions
            .GetValueOrDefault("SiparisFaturalamadaTarihGuncellemeUyarisiGoster") is true;
        // Committing ends the serializable transaction; if anything above throws, disposing the
        // uncommitted transaction rolls it back.
        await transaction.CommitAsync(ct);
        return data;
    }

    /// <summary>
    /// Turns a quote into a new invoice in one serializable transaction. It rereads the quote,
    /// checks its version, fills line defaults, saves the invoice, marks the quote, rechecks both
    /// permission sets and commits only if all steps succeed.
    /// </summary>
    internal async Task<object> ApplyInvoiceConversion(
        string kind, QuoteInvoiceConversionInput request, InvoiceEditorService documents,
        CancellationToken ct)
    {
        // The source must name a positive id, a non-empty version and a line id array, or nothing
        // is opened.
        if (request.Source is null || request.Document is null
            || request.Source.Id <= 0 || string.IsNullOrEmpty(request.Source.Version)
            || request.Source.LineIds is null)
            throw new ArgumentException("Teklif dönüşüm kaynağı gerekli.");
        var mode = QuoteMode.Get(kind);
        var context = await EditorAccess("Duzenle", ct, true, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        var store = new QuoteEditorStore(
            c, settings.CommandTimeoutSeconds, context, mode);
        var graph = await store.InvoiceConversionGraph(transaction, request.Source.Id, ct);
        // A version differing from the one the form was built with means the quote changed since
        // the draft, so the caller must reload.
        if (graph.Version != request.Source.Version)
            throw new CardRuleException(
                "Kaynak teklif değişti. Faturalama formunu yeniden açın.", 409);
        // Invoice lines are paired with source line ids by position, so the two arrays must be the
        // same length.
        if (request.Source.LineIds.Length != request.Document.Lines.Length)
            throw new ArgumentException("Fatura ve teklif kaynak satır sayısı uyuşmuyor.");
        // The target must be new, of the same kind, with type 8 when the mode type is 2 and type 1
        // otherwise, and without dispatch billing or incoming data.
        if (request.Document.Id != 0 || request.Document.Kind != kind
            || request.Document.Type != (mode.Type == 2 ? 8 : 1)
            || request.Document.DispatchBilling is not null
            || request.Document.Incoming is not null)
            throw new ArgumentException("Teklif için yeni satış/alım faturası gerekli.");
        var destination = DocumentTradeLink.Read(graph.Header);
        // A missing Other block is replaced by a default record so the trade fields can be filled
        // below.
        var other = request.Document.Other ?? new(
            true, "", null, "", null, null, null, null, null, null);
        // Trade fields are copied from the quote only when all three are null; if the client set
        // any one of them, none is filled.
        if (other.ForeignTrade is null && other.ExportId is null && other.ImportId is null)
            request = request with
            {
                Document = request.Document with
                {
                    Other = other with
                    {
                        ForeignTrade = destination.GetValueOrDefault("DisTicaret") is true,
                        ExportId = Convert.ToInt32(destination.GetValueOrDefault("IhracatId") ?? 0),
                        ImportId = Convert.ToInt32(destination.GetValueOrDefault("IthalatId") ?? 0)
                    }
                }
            };
        // Source lines are keyed by ID; a duplicate ID would make ToDictionary throw.
        var sourceLines = graph.Lines.ToDictionary(r => Convert.ToInt32(r["ID"]));
        request = request with
        {
            Document = request.Document with
            {
                Lines = request.Document.Lines.Select((line, i) =>
                    sourceLines.TryGetValue(request.Source.LineIds[i], out var source)
                    && Convert.ToInt32(source["MalzemeId"]) == line.MaterialId
                        ? line with
                        {
                            Extra = line.Extra ?? InvoiceSourceLineDefaults.Read(source),
                            SerialIds = line.SerialIds ?? (Convert.ToInt32(source.GetValueOrDefault("TeknikServisMalzemeId") ?? 0) > 0
                                ? new[] { Convert.ToInt32(source["TeknikServisMalzemeId"]) } : null),
                            VariantId = line.VariantId ?? Convert.ToInt32(source.GetValueOrDefault("VaryantMalzemeTabloId") ?? 0),
                            VariantBarcode = line.VariantBarcode ?? Convert.ToString(source.GetValueOrDefault("VaryantMalzemeBarkodu"))
                        } : line).ToArray()
            }
        };
        // The invoice is saved on this connection and transaction, so it stays uncommitted until
        // the commit below.
        var saveResult = await documents.Save(
            request.Document, ct, false, null, c, transaction);
        // The new invoice id is read from the receipt's web-style JSON property "id"; GetProperty
        // throws if it is absent.
        var documentId = System.Text.Json.JsonSerializer.SerializeToElement(
                saveResult, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
            .GetProperty("id").GetInt32();
        // The quote is marked as converted with the new invoice id inside the same transaction.
        await store.CompleteInvoiceConversion(
            transaction, graph, request, documentId, ct);
        // The permission recheck runs after both writes but before the commit, so any change rolls
        // back the invoice and the quote update together.
        await ReauthorizeEditor(context, mode, "Duzenle", ct);
        // The receipt must be an InvoiceSaveReceipt for the write authority recheck; any other
        // result aborts before the commit.
        var result = saveResult as InvoiceSaveReceipt
            ?? throw new InvalidOperationException("Fatura kayıt yetki bilgisi bulunamadı.");
        await documents.ReauthorizeWrite(result.WriteAuthority, kind, false, ct);
        await transaction.CommitAsync(ct);
        return saveResult;
    }

    /// <summary>
    /// Unlike the invoice draft, the order draft needs only "Oku", still with the financial gate
    /// on; the graph and draft are read in one serializable transaction.
    /// </summary>
    internal async Task<object> OrderConversionDraft(
        string kind, int id, OrderEditorService orders, CancellationToken ct)
    {
        var mode = QuoteMode.Get(kind);
        var context = await EditorAccess("Oku", ct, true, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        var graph = await new QuoteEditorStore(
            c, settings.CommandTimeoutSeconds, context, mode)
            .OrderConversionGraph(transaction, id, ct);
        var draft = await orders.QuoteConversionDraft(c, transaction, kind, graph, ct);
        await transaction.CommitAsync(ct);
        return draft;
    }

    /// <summary>
    /// Turns a quote into a new order with the same read, version check, default filling and single
    /// commit as the invoice conversion. Completion and recheck run inside the order save callback.
    /// </summary>
    internal async Task<object> ApplyOrderConversion(
        string kind, QuoteOrderConversionInput request, OrderEditorService orders,
        CancellationToken ct)
    {
        if (request.Source is null || request.Document is null
            || request.Source.Id <= 0 || string.IsNullOrEmpty(request.Source.Version)
            || request.Source.LineIds is null)
            throw new ArgumentException("Teklif sipariş dönüşüm kaynağı gerekli.");
        var lines = request.Document.Lines;
        // The order needs at least one line, must be new and not a copy, must share the quote's
        // kind, and needs one source id per line.
        if (lines is null || lines.Length <= 0 || request.Document.Id != 0
            || request.Document.CopyFromId != 0 || request.Document.Kind != kind
            || request.Source.LineIds.Length != request.Document.Lines.Length)
            throw new ArgumentException("Teklif için yeni sipariş ve kaynak satırlar gerekli.");
        var mode = QuoteMode.Get(kind);
        var context = await EditorAccess("Oku", ct, true, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        var store = new QuoteEditorStore(
            c, settings.CommandTimeoutSeconds, context, mode);
        var graph = await store.OrderConversionGraph(transaction, request.Source.Id, ct);
        // A version mismatch means the quote changed after the draft was built, so the conversion
        // is refused with a 409.
        if (graph.Version != request.Source.Version)
            throw new CardRuleException(
                "Kaynak teklif değişti. Siparişe kabul formunu yeniden açın.", 409);
        var destination = DocumentTradeLink.Read(graph.Header);
        var sourceLines = graph.Lines.ToDictionary(r => Convert.ToInt32(r["ID"]));
        // Each trade field falls back to the quote separately, unlike the invoice path; for
        // example a client ExportId of 12 is kept while a null ImportId is taken from the quote.
        request = request with
        {
            Document = request.Document with
            {
                ForeignTrade = request.Document.ForeignTrade
                    ?? destination.GetValueOrDefault("DisTicaret") is true,
                ExportId = request.Document.ExportId
                    ?? Convert.ToInt32(destination.GetValueOrDefault("IhracatId") ?? 0),
                ImportId = request.Document.ImportId
                    ?? Convert.ToInt32(destination.GetValueOrDefault("IthalatId") ?? 0),
                Lines = request.Document.Lines.Select((line, i) =>
                    sourceLines.TryGetValue(request.Source.LineIds[i], out var source)
                    && Convert.ToInt32(source["MalzemeId"]) == line.MaterialId
                        ? line with
                        {
                            WorkId = line.WorkId ?? Convert.ToInt32(source.GetValueOrDefault("IsTanimId") ?? 0),
                            Measurements = line.Measurements ?? InvoiceSourceLineDefaults.Measurements(source),
                            SerialId = line.SerialId ?? Convert.ToInt32(source.GetValueOrDefault("TeknikServisMalzemeId") ?? 0),
                            VariantId = line.VariantId ?? Convert.ToInt32(source.GetValueOrDefault("VaryantMalzemeTabloId") ?? 0),
                            VariantBarcode = line.VariantBarcode ?? Convert.ToString(source.GetValueOrDefault("VaryantMalzemeBarkodu"))
                        } : line).ToArray()
            }
        };
        // SaveCore calls the callback with its transaction and the new order id, so the quote
        // update and recheck happen before the commit below.
        var result = await orders.SaveCore(
            request.Document, ct, c, transaction,
            async (transaction, id) =>
            {
                await store.CompleteOrderConversion(
                    transaction, graph, request, id, ct);
                await ReauthorizeEditor(context, mode, "Oku", ct);
            });
        // Reached only if the save and callback succeed; otherwise the undisposed transaction
        // rolls back both documents.
        await transaction.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Quick material search follows the edit rule: id 0 needs "Ekle", any other id "Duzenle", with
    /// the financial gate on.
    /// </summary>
    internal Task<object> EditorRapidMaterials(
        string kind, int id, string? search, string? category,
        string? subcategory, string? warehouse, CancellationToken ct)
        => EditorUse(kind, id, "edit", s => s.RapidMaterials(
            search, category, subcategory, warehouse, ct), ct);
}
