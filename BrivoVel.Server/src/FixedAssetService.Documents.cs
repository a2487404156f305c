/*
 * Serves the fixed-asset document screens: reserving the next document number, opening an
 * existing, blank or copied document with its lines and lookup texts, saving, deleting, and
 * storing pivot layouts for the depreciation report. Each entry point first checks the program
 * permission through Demand and, where a scope is posted, CheckScope. It then opens a company
 * connection and hands row work to a FixedAssetStore built on it. User and company options are
 * read over a separate system connection and drive hidden-document, currency and e-archive
 * choices.
 */
using System.Data;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed partial class FixedAssetService
{
    /// <summary>
    /// An Id of 0 stands for an unsaved document and a Customer of 0 for no customer, so only
    /// negative values are rejected.
    /// </summary>
    internal async Task<object> NextDocumentNumber(FixedAssetNextNumber input, CancellationToken ct)
    {
        if (input.Id < 0 || input.Customer < 0) throw new ArgumentException("Belge numara kapsamı geçersiz.");
        int type = FixedAssetDocumentRules.Type(input.Program);
        // The permission asked for depends on whether the document already exists: "Duzenle" for a
        // positive Id, "Ekle" for a new one.
        await Demand(input.Program, input.Id > 0 ? "Duzenle" : "Ekle", ct); CheckScope(input.Scope);
        if (input.Customer > 0) await Customer(new FixedAssetCustomerInput(input.Program, input.Scope, input.Customer, input.Id == 0), ct);
        // Serializable isolation keeps the locks taken by the reads below until commit, so the
        // version check, customer flag and number advance all see one consistent state.
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        FixedAssetStore store = Store(c);
        if (input.Id > 0)
        {
            // An existing document is reloaded inside the transaction and its version compared
            // with the client's copy; any mismatch raises a 409-coded rule error and no number is
            // taken.
            FixedAssetStore.DocumentGraph graph = await store.Document(input.Id, type, tx, ct);
            CustomerAccess access = await identities.CustomersAsync(menu.AktifKullanici!, menu.SirketNo, ct, input.Program);
            if (!access.Unrestricted && !access.Departments.Contains(FixedAssetStore.S(graph.Header, "BolumKodu"))) throw new ErpAccessDeniedException();
            if (graph.Version != input.Version) throw new CardRuleException("Belge değişti. Yeniden açın.", 409);
        }
        // HOLDLOCK keeps the customer row locked until commit, so its e-invoice flag cannot change
        // between this read and the numbering call.
        Dictionary<string,object?>? customer = input.Customer > 0 ? (await store.Read("SELECT Efatura FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", tx, ct,("@id",input.Customer))).SingleOrDefault() : null;
        // A customer that is not found in this company is reported as an access denial rather than
        // as a missing record.
        if (input.Customer > 0 && customer is null) throw new ErpAccessDeniedException();
        // Options come from the system database over their own connection, which is not part of
        // the transaction above.
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        ErpUserCompanyOptions options = await ErpUserCompanyOptionsReader.Read(system, menu.AktifKullanici!.Id, menu.AktifSirket!.Id, settings.CommandTimeoutSeconds, ct);
        // Advance receives the numbering scope plus four flags: whether a customer is set, the
        // customer's e-invoice flag, the company's e-archive option and whether the document is
        // hidden. A null result means no number was issued.
        ErpNumberOption? option = await FixedAssetNumbering.Advance(
            c, tx, new ErpNumberScope(menu.SirketNo, menu.AktifKullanici!.Id, menu.BolumNo ?? "", 10, type), input.Customer > 0,
            customer?.GetValueOrDefault("Efatura") is true, options.Company.GetValueOrDefault("EarsivKullanicisi") is true, input.Hidden == true, ct);
        // The log row is written in the same transaction, so it is kept only if the number advance
        // commits.
        if (option is not null) await store.Log(tx, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, input.Id, "Yeni demirbaş belge numarası aldı", false, ct, false, 10);
        // If anything above throws, the transaction is disposed without commit and the number
        // advance rolls back.
        await tx.CommitAsync(ct);
        return new { Option = option, Message = option is null ? "Kaynak ERP bu gizli/fiili elektronik belgede numarayı değiştirmiyor." : "" };
    }

    /// <summary>
    /// With id 0 a blank document is built; with copy set, an existing document is loaded but
    /// returned with Id 0 and Source set to the original id.
    /// </summary>
    internal async Task<object> OpenDocument(string program, int id, bool copy, CancellationToken ct)
    {
        if (id < 0) throw new ArgumentException("Demirbaş belge kimliği geçersiz.");
        // A copy produces a new record, so it needs "Ekle" like a new document; a plain open needs
        // only "Oku".
        int type = FixedAssetDocumentRules.Type(program); await Demand(program, id == 0 || copy ? "Ekle" : "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        FixedAssetStore s = Store(c); CustomerAccess access = await identities.CustomersAsync(menu.AktifKullanici!, menu.SirketNo, ct, program);
        FixedAssetStore.DocumentGraph? doc = id > 0 ? await s.Document(id, type, tx, ct) : null;
        Dictionary<string,object?> header = doc?.Header ?? [];
        // The department check applies only to stored documents, because a new header has no
        // department yet.
        if (id > 0 && !access.Unrestricted && !access.Departments.Contains(FixedAssetStore.S(header, "BolumKodu"))) throw new ErpAccessDeniedException();
        List<Dictionary<string,object?>> lines = doc?.Lines ?? [];
        string version = doc?.Version ?? "";
        // Each line is enriched from its asset card, one card read per line; the VAT rate comes
        // from "Kdv" when type is 1 and from "AlisKdv" otherwise.
        foreach (Dictionary<string,object?> line in lines) { var card = await s.Card(FixedAssetStore.N(line, "DemirbasId"), tx, ct); line["KdvOran"] = card.GetValueOrDefault(type==1 ? "Kdv" : "AlisKdv"); line["DemirbasKodu"] = card["Kodu"]; line["DemirbasAdi"] = card["Adi"]; }
        List<Dictionary<string,object?>> currencies = await s.Read("SELECT DovizTuru id,MerkezBankasıKodu code,Aciklama name FROM dbo.Dovizturleri ORDER BY DovizTuru", tx, ct);
        foreach ((string field,string table) in new[] { ("ProjeId","ProjeKodlari"), ("MasrafMerkeziId","MasrafMerkezleri") })
        {
            // Only distinct positive ids are looked up; lines with ProjeId 4, 4 and 0 give a
            // single id, 4.
            int[] ids = [.. lines.Select(line => FixedAssetStore.N(line, field)).Where(value => value > 0).Distinct()];
            if (ids.Length == 0) continue;
            // The table name is taken from the fixed pairs above, and the ids are passed as one
            // serialized parameter. The rows are keyed by Id.
            IReadOnlyDictionary<int,Dictionary<string,object?>> texts = (await s.Read($"SELECT Id,Kodu,Adi FROM dbo.[{table}] WHERE SirketKodu=@company AND Id IN(SELECT value FROM {SqlXmlList.Rows("@ids")})", tx, ct, ("@ids", SqlXmlList.Serialize(ids)))).ToDictionary(row => FixedAssetStore.N(row, "Id"));
            // A row with Kodu "P01" and Adi "Main" yields "P01 · Main"; lines with no match get no
            // Text entry.
            foreach (Dictionary<string,object?> line in lines) if (texts.TryGetValue(FixedAssetStore.N(line, field), out Dictionary<string,object?>? text)) line[field + "Text"] = FixedAssetStore.S(text, "Kodu") + " · " + FixedAssetStore.S(text, "Adi");
        }
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        ErpUserCompanyOptions options = await ErpUserCompanyOptionsReader.Read(system, menu.AktifKullanici!.Id, menu.AktifSirket!.Id, settings.CommandTimeoutSeconds, ct);
        // Hidden documents are offered to admins and to users whose option allows them.
        bool canHidden = menu.AktifKullanici!.Admin || options.User.GetValueOrDefault("GizliBelgeKullanimi") is true;
        bool actual = options.Company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true;
        ErpNumberOption[] numbers = [.. (await FixedAssetNumbering.Read(c, tx, new(menu.SirketNo, menu.AktifKullanici.Id, menu.BolumNo ?? "", 10, type), ct)).Select(n => n.Option)];
        if (id == 0)
        {
            DateTime date = (await workingDate.Read(ct)).Date;
            // Every header field gets a default by kind: 0 for numbers, false for booleans, the
            // working date for dates and an empty string otherwise.
            foreach (ErpField field in FixedAssetDocumentRules.HeaderFields) header[field.Key] = field.Kind switch { "integer" or "decimal" => 0, "boolean" => false, "date" => date, _ => "" };
            // Currency falls back to 1 when the company has no option, and the number preview
            // comes from the first "standard" option, or is empty.
            header["DovizTuru"] = options.Company.GetValueOrDefault("DovizTuru") ?? 1; header["DovizKuru"] = 1m; header["BolumKodu"] = menu.BolumNo ?? ""; header["No"] = numbers.FirstOrDefault(n => n.Mode=="standard")?.Preview ?? ""; header["Turu"] = type;
            // With canHidden false and actual true, GizliBelge becomes null; with both false it
            // becomes false.
            header["GizliBelge"] = canHidden && options.User.GetValueOrDefault("GizliBelgeOndeger") is true ? true : actual ? null : false;
        }
        // A copy gets a fresh number preview and loses its posting and submission state, so it
        // starts unposted.
        if (copy) { header["No"] = numbers.FirstOrDefault(n => n.Mode=="standard")?.Preview ?? ""; header["Muhasebelesti"] = false; header["MuhasebeFisId"] = 0; header["GibeGonderildi"] = false; }
        // When no branch row is found, the response below shows the raw department code as the
        // branch name.
        List<Dictionary<string,object?>> department = await s.Read("SELECT TOP(1) Adi FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@code", tx, ct, ("@code", FixedAssetStore.S(header, "BolumKodu")));
        // ReadOnly can be true only for a stored document opened without copy, and Permission is
        // awaited only in that case.
        return new { Id = copy ? 0 : id, Program = program, Scope = Scope, Version = version, Source = copy ? id : 0, Values = CardRecordValues.Text(header), Lines = lines.Select(CardRecordValues.Text), NumberOptions = numbers, HeaderFields = FixedAssetDocumentRules.HeaderFields, LineFields = FixedAssetDocumentRules.LineFields, ReadOnly = id > 0 && !copy && !await Permission(program, "Duzenle", ct), CanHidden = canHidden, ActualHidden = actual, Currencies = currencies, BranchName = department.SingleOrDefault() is { } branch ? FixedAssetStore.S(branch, "Adi") : FixedAssetStore.S(header, "BolumKodu"), EInvoice = options.Company.GetValueOrDefault("EarsivKullanicisi") is true, Message = "" };
    }

    internal async Task<object> SaveDocument(FixedAssetDocumentSave input, CancellationToken ct)
    {
        // The result is not kept here; the type is computed again where the stored header is read.
        FixedAssetDocumentRules.Type(input.Program);
        if (input.Id < 0 || input.Header is null || input.Lines is null || input.NumberMode is not ("manual" or "standard" or "dynamic")) throw new ArgumentException("Demirbaş belge kaydı geçersiz.");
        await Demand(input.Program, input.Id == 0 ? "Ekle" : "Duzenle", ct); CheckScope(input.Scope);
        Dictionary<string,object?> header = ErpFieldValues.Parse(FixedAssetDocumentRules.HeaderFields, input.Header);
        List<Dictionary<string,object?>> lines = [.. input.Lines.Select(row => (Dictionary<string,object?>)ErpFieldValues.Parse(FixedAssetDocumentRules.LineFields, row))];
        CustomerAccess access = await identities.CustomersAsync(menu.AktifKullanici!, menu.SirketNo, ct, input.Program);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); FixedAssetStore s = Store(c);
        // The stored header is read without a transaction, so no lock hints are added, and its
        // department is checked against the caller's access.
        Dictionary<string,object?> stored = input.Id > 0 ? await DocumentHeader(s, input.Id, FixedAssetDocumentRules.Type(input.Program), null, access, ct) : [];
        // Posted values overwrite stored ones, while stored fields that were not posted remain, so
        // the customer lookup sees the merged header.
        foreach (KeyValuePair<string,object?> value in header) stored[value.Key] = value.Value;
        Dictionary<string,object?> customer = FixedAssetStore.N(stored, "CariId") > 0 ? (await s.Read("SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", null, ct, ("@id", stored["CariId"]))).SingleOrDefault() ?? throw new ErpAccessDeniedException() : [];
        // Restricted users are refused when the customer's authorization code is set but is not
        // among their codes, or when the customer's type is hidden from them.
        if (!access.Unrestricted && ((FixedAssetStore.S(customer, "YetkiKodu") != "" && !access.Codes.Contains(FixedAssetStore.S(customer, "YetkiKodu"))) || access.HiddenTypes.Contains((short)FixedAssetStore.N(customer, "Turu")))) throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        ErpUserCompanyOptions options = await ErpUserCompanyOptionsReader.Read(system, menu.AktifKullanici!.Id, menu.AktifSirket!.Id, settings.CommandTimeoutSeconds, ct);
        // Only a posted GizliBelge of true is checked, so this blocks marking a document hidden,
        // not saving one already marked.
        if (header.TryGetValue("GizliBelge", out object? hidden) && hidden is true && !menu.AktifKullanici.Admin && options.User.GetValueOrDefault("GizliBelgeKullanimi") is not true) throw new ErpAccessDeniedException();
        PreferencesSnapshot preferences = await new WebPreferencesStore(menu, settings, config).Read(ct);
        return new { Id = await s.SaveDocument(input, header, lines, preferences.Values.PurchasePriceVatIncluded, customer, options.Company.GetValueOrDefault("EarsivKullanicisi") is true, access, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, menu.BolumNo ?? "", ct) };
    }

    /// <summary>
    /// Deletion needs the "Cikar" permission; the caller's customer access is passed to the store
    /// with the user's id and display name.
    /// </summary>
    internal async Task<object> DeleteDocument(FixedAssetDocumentDelete input, CancellationToken ct)
    {
        await Demand(input.Program, "Cikar", ct); CheckScope(input.Scope);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); FixedAssetStore s = Store(c);
        await s.DeleteDocument(input, await identities.CustomersAsync(menu.AktifKullanici!, menu.SirketNo, ct, input.Program), menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct);
        return new { Deleted = true };
    }

    /// <summary>
    /// Lock hints are added only when a transaction is supplied. A missing row and a row outside
    /// the caller's departments both raise the same access denial.
    /// </summary>
    async Task<Dictionary<string,object?>> DocumentHeader(FixedAssetStore s,int id,int type,SqlTransaction? tx,CustomerAccess access,CancellationToken ct)
    { var r=(await s.Read("SELECT * FROM dbo.DemirbasBelgeleri "+(tx is null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE BelgeId=@id AND Turu=@type AND SirketKodu=@company", tx, ct, ("@id",id), ("@type",type))).SingleOrDefault() ?? throw new ErpAccessDeniedException(); if(!access.Unrestricted&&!access.Departments.Contains(FixedAssetStore.S(r,"BolumKodu"))) throw new ErpAccessDeniedException(); return r; }
    /// <summary>
    /// Lines come back in ID order, under the same lock rule as the header.
    /// </summary>
    Task<List<Dictionary<string,object?>>> DocumentLines(FixedAssetStore s,int id,SqlTransaction? tx,CancellationToken ct)=>s.Read("SELECT l.* FROM dbo.DemirbasBelgeDetaylari l "+(tx is null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE l.BelgeId=@id AND l.SirketKodu=@company ORDER BY l.ID", tx, ct, ("@id",id));

    /// <summary>
    /// Layouts are stored per user and company under the fixed key "fixed-assets:depreciation".
    /// </summary>
    WebPivotLayoutStore LayoutStore(SqlConnection c) => new(c, settings.CommandTimeoutSeconds, menu.AktifKullanici!.Id, menu.AktifSirket!.Id, menu.AktifKullanici.DisplayName, "fixed-assets:depreciation");

    internal async Task<object> PivotLayouts(CancellationToken ct)
    {
        await Demand("12-3-3", "Oku", ct); using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        // SQL Server error 208 means an object name is invalid, here the missing layout table; the
        // list comes back empty with Available false instead of failing.
        try { return new { Layouts = await LayoutStore(c).List(ct), Scope, Available = true }; } catch (SqlException ex) when (ex.Number == 208) { return new { Layouts = Array.Empty<object>(), Scope, Available = false, Message = "Pivot düzenleri için SystemDb 015-WebPivotLayout.sql kurulumu gerekli." }; }
    }

    internal async Task<object> SavePivot(PivotLayoutSave input, CancellationToken ct)
    {
        // Saving a layout needs only read permission on the report program.
        await Demand("12-3-3", "Oku", ct); CheckScope(input.Scope);
        PivotLayoutRules.Validate(input.Layout, PivotFields);
        // Names must be non-blank and at most 200 characters long; negative ids and revisions are
        // rejected.
        if (string.IsNullOrWhiteSpace(input.Name) || input.Name.Length > 200 || input.Id < 0 || input.Revision < 0) throw new ArgumentException("Rapor düzeni adı veya sürümü geçersiz.");
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        (int @layout, long revision) = await LayoutStore(c).Save(input, ct);
        // The id and revision returned by the store are passed back so the client can send them
        // with its next save.
        return new { Id = @layout, Revision = revision };
    }
}
