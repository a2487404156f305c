/*
 * Opens a dispatch document for editing, answers price lookups and works out numbering options.
 * DispatchOpen authorizes the caller, then loads an existing record or builds an empty header. It
 * can turn the record into a fresh copy, optionally of another type, before gathering lookup
 * lists, company and user options and currency defaults. For non-admin users it strips price
 * fields, and it returns everything as one anonymous object. DispatchNumbering relies on
 * DispatchElectronic to choose between electronic and paper numbering; both open a company
 * connection and a separate system connection through menu.
 */
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Supplies the connections, the company number, the active company and the active user that
    /// every query here is scoped to.
    /// </summary>
    private FormMenu menu;
    /// <summary>
    /// Only CommandTimeoutSeconds is read here; it is passed to the option and currency readers.
    /// </summary>
    private ErpDatabaseSettings settings;

    internal async Task<object> DispatchOpen(string kind, int id, int type, bool inspect, bool copy, CancellationToken ct, int convertType = 0)
    {
        // The action follows the mode: inspect asks for read, a copy or a new document (id 0) asks
        // for add, and anything else asks for edit. The check runs before the arguments are
        // validated.
        var access = await DispatchAuthorize(kind, inspect ? "read" : (copy || id == 0 ? "add" : "edit"), ct);
        // Rejects a negative id, inspecting a document that does not exist yet, and copying with
        // no source record.
        if (id < 0 || (id == 0 && inspect) || (copy && id == 0)) throw new ArgumentException("İrsaliye seçimi geçersiz.");
        // Demo mode returns a fixed new-document payload and never touches the database.
        if (Demo) return new { id = 0, version = "demo", no = "", editable = true, header = new Dictionary<string, object?> { ["Turu"] = type, ["Tarih"] = DateTime.Now, ["SevkTarihi"] = DateTime.Now, ["DovizTuru"] = 1, ["DovizKuru"] = 1m }, lines = Array.Empty<object>(), departments = new[] { new { id = "01", name = "Merkez" } }, warehouses = new[] { new { id = 1, name = "Merkez" } }, salespersons = Array.Empty<object>(), materials = Array.Empty<object>(), issues = Array.Empty<string>(), copy };
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        Dictionary<string, object?> header;
        List<Dictionary<string, object?>> lines;
        if (id > 0)
        {
            // Loading goes through the caller's access, so only records within that access come
            // back.
            var r = await DispatchRecord(c, null, kind, id, access, ct);
            (header, lines) = r;
        }
        else
        {
            var types = await DispatchTypes(kind, ct);
            // A new document needs a type listed for this kind that DispatchCalculations also
            // treats as editable.
            if (!types.Contains(type) || !DispatchCalculations.Editable(type)) throw new ArgumentException("İrsaliye türü bu rehberde kullanılamaz.");
            header = new() { ["Turu"] = type, ["Tarih"] = DateTime.Now, ["SevkTarihi"] = DateTime.Now, ["Vade"] = DateTime.Today, ["DovizTuru"] = 1, ["DovizKuru"] = 1m };
            lines = [];
        }
        // Only existing records get a version and issue list; a new document starts with an empty
        // version and no issues.
        var version = id > 0 ? Version(header, lines, null, null) : "";
        var issues = id > 0 ? DispatchIssues(header, lines, false, false) : [];
        if (convertType != 0 && !copy) throw new ArgumentException("Tür dönüşümü yalnız yeni kopyada yapılır.");
        if (copy)
        {
            // The header is copied into a new dictionary so the resets below do not write into the
            // loaded one.
            header = new(header);
            // Without conversion the copy keeps the source Turu. With convertType 10, for example,
            // the target becomes 10 whatever the source type was.
            var target = convertType == 0 ? (int)N(header, "Turu") : convertType;
            if (!DispatchCalculations.Editable(target)) throw new ArgumentException("Kopya türü desteklenmiyor.");
            if (convertType != 0)
            {
                // Conversion can move the document to another kind, so add rights are checked
                // again. The access object is replaced, which means the department filter further
                // down uses the target kind's rights.
                kind = await DispatchKind(target, ct);
                access = await DispatchAuthorize(kind, "add", ct);
                var targetTypes = await DispatchTypes(kind, ct);
                if (!targetTypes.Contains(target))
                    throw new ErpAccessDeniedException();
            }
            // Invoice link, status, e-dispatch state and print tracking are cleared so the copy
            // starts unsent and unprinted.
            header["Turu"] = target;
            header["FaturaId"] = 0;
            header["FaturadanOlusanIrsaiye"] = false;
            header["GibeGonderildi"] = false;
            header["Durumu"] = 0;
            foreach (var key in new[] { "EirsaliyeDurumKodu", "EirsaliyeDurumYazi", "YazdirmaAlani", "SonYazdiranKullanici", "YazdirmaZamani" }) header[key] = null;
            header["YazdirlimaSayisi"] = 0;
            // Each line becomes a new dictionary that carries the target type and records the
            // source id in BelgeId and IrsaliyeId.
            lines = lines.Select(l => new Dictionary<string, object?>(l) { ["Turu"] = target, ["BelgeId"] = id, ["IrsaliyeId"] = id }).ToList();
            // The copy is validated while it still has the source id; any issue aborts it, with
            // the messages joined by " · ".
            issues = DispatchIssues(header, lines, false, false);
            if (issues.Count > 0) throw new CardRuleException(string.Join(" · ", issues));
            id = 0;
            version = "";
            header["No"] = "";
            header["Tarih"] = DateTime.Now;
            header["SevkTarihi"] = DateTime.Now;
            // Line and lot-movement ids are reset so the lines save as new rows. When
            // DocumentLotRules.Direction of the target is positive, the lot id and number are also
            // cleared, so the copy does not reuse the source lots.
            foreach (var line in lines) { line["ID"] = 0; line["LotHareketId"] = 0; line["LotYeniOlustu"] = false; if (DocumentLotRules.Direction(target) > 0) { line["LotId"] = 0; line["LotNo"] = ""; } }
        }
        var departments = await Rows(c, null, "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", menu.SirketNo));
        // Restricted users only see the departments listed in their access.
        if (!access.Unrestricted)
            departments = departments.Where(r => access.Departments.Contains(S(r, "id"))).ToList();
        var warehouses = await Rows(c, null, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", menu.SirketNo));
        var salespersons = await Rows(c, null, "SELECT PlasiyerId id,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY Adi", ct, ("@company", menu.SirketNo));
        var materials = new List<Dictionary<string, object?>>();
        // Runs one query per distinct MalzemeId; lines without one contribute whatever N returns
        // for a missing key.
        foreach (var mid in lines.Select(l => (int)N(l, "MalzemeId")).Distinct())
            materials.AddRange(await Rows(c, null, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", mid), ("@company", menu.SirketNo)));
        // A customer is looked up only when CariId is positive; otherwise customer is null.
        var customer = N(header, "CariId") > 0 ? (await Rows(c, null, "SELECT CariId id,Kodu code,Adi name FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", (int)N(header, "CariId")), ("@company", menu.SirketNo))).SingleOrDefault() : null;
        using var dispatchSystem = menu.SistemBaglantisiOlustur();
        await dispatchSystem.OpenAsync(ct);
        // Single throws when the active company row is missing.
        var company = (await Rows(dispatchSystem, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", menu.AktifSirket.Id))).Single();
        var at = await ErpUserCompanyOptionsReader.Read(dispatchSystem, menu.AktifKullanici.Id, menu.AktifSirket.Id, settings.CommandTimeoutSeconds, ct);
        bool canHidden = menu.AktifKullanici.Admin || Present(at.User.GetValueOrDefault("GizliBelgeKullanimi"));
        bool triStateHidden = Present(company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun"));
        // The hidden-document default is set only for a brand-new document; copies and existing
        // records keep their value.
        if (id == 0 && !copy)
            header["GizliBelge"] = DocumentVisibilityRules.Default(
                canHidden,
                triStateHidden,
                Present(at.User.GetValueOrDefault("GizliBelgeOndeger")));
        // When the company has no TevkifatSiniri value, the limit falls back to 9900.
        var withholdingLimit = company.GetValueOrDefault("TevkifatSiniri") == null ? 9900m : N(company, "TevkifatSiniri");
        // The salesperson is filled automatically unless the company flag BelgePlasiyerBosGelsin
        // is set.
        var autoSalesperson = !Present(company.GetValueOrDefault("BelgePlasiyerBosGelsin"));
        // Anything other than the purchases kind reads the sales-side defaults, at the header's
        // Tarih.
        var defaultLineCurrency = await DocumentCurrencyDefaults.Read(
            c,
            null,
            menu.SirketNo,
            company,
            kind == "purchases" ? "purchases" : "sales",
            Convert.ToDateTime(header["Tarih"]),
            settings.CommandTimeoutSeconds,
            ct);
        // Only a new, non-copy document takes the default currency type and rate.
        if (id == 0 && !copy)
        {
            header["DovizTuru"] = defaultLineCurrency.Type;
            header["DovizKuru"] = defaultLineCurrency.Rate;
        }
        if (id == 0 && !copy)
        {
            // The user's active department and warehouse feed ApplyDocumentDefaults, together with
            // the already-filtered department and warehouse lists.
            var perms = await Rows(dispatchSystem, null, "SELECT AktifBolum,AktifAmbarKodu FROM dbo.Kullanicilar WHERE ID=@user", ct, ("@user", menu.AktifKullanici.Id));
            var user = perms.Single();
            ApplyDocumentDefaults(header, departments, warehouses, user);
        }
        var pricesVisible = true;
        // Non-admins never receive Maliyet or KarZarar. When DigerYetkiFiyatTutarsalAlanlarKapali
        // is set, the rest of the price data is cut back as well.
        if (!menu.AktifKullanici.Admin)
        {
            header.Remove("Maliyet");
            header.Remove("KarZarar");
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            var priceRows = await Rows(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", menu.AktifKullanici.Id));
            if (priceRows.Any(r => Present(r.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali"))))
            {
                pricesVisible = false;
                foreach (var m in materials)
                {
                    m.Remove("Kdv");
                    m.Remove("AlisKdv");
                    m.Remove("TevkifatKodu");
                }
                // Header fields outside this list are dropped, so DovizKuru and any amount fields
                // are not sent.
                var allowed = new HashSet<string>("GizliBelge,Id,Turu,No,Tarih,SevkTarihi,BelgeNo,CariId,BolumKodu,AmbarId,PlasiyerId,Aciklama,GizliAciklama,Ozelkod,YetkiKodu,Durumu,FaturaId,DovizTuru".Split(','));
                header = header.Where(p => allowed.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
                // Lines are reduced to quantity, unit and description fields.
                var allowedLine = new HashSet<string>("ID,MalzemeId,Brm,Miktar,AnaMiktari,BrmCarpani,BrmSira,Aciklama".Split(','));
                lines = lines.Select(l => l.Where(p => allowedLine.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value)).ToList();
            }
        }
        // Lot names are attached after filtering, on whatever lines remain.
        await AttachLotNames(c, lines, ct);
        var priceScale = await PriceScale(c, ct);
        var sold = await DispatchSupplementPreview(c, id, header, pricesVisible, ct);
        // policyToken is built as "userId:companyId" from the active user and company.
        return new { id, kind, canHidden, triStateHidden,
            externalDocumentsFlag = sold, priceScale, pricesVisible,
            autoSalesperson, policyToken = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}", version, demo = false,
            header, lines, departments, warehouses, salespersons, customer, materials = materials.Select(m => MaterialView(m, priceScale)),
            defaultLineCurrency, currencyOptions = await CurrencyOptions(c, ct), extraOptions = await ExtraOptions(c, withholdingLimit, kind, ct, DispatchDocumentTypes.Program(kind)),
            transportOptions = await TransportOptions(c, header, ct), issues, copy };
    }
    /// <summary>
    /// Checks lookup rights and that the type belongs to the kind and is editable, then passes the
    /// work to Price.
    /// </summary>
    internal async Task<object> DispatchPrice(string kind, int type, int materialId, int customerId, DateTime date, int sequence, CancellationToken ct)
    {
        await DispatchAuthorize(kind, "lookup", ct);
        var types = await DispatchTypes(kind, ct);
        if (!types.Contains(type) || !DispatchCalculations.Editable(type)) throw new ErpAccessDeniedException();
        // Types 13 and 16 are priced with the Estimate purpose; every other type uses Dispatch.
        return await Price(kind, materialId, customerId, date, sequence, ct, DispatchDocumentTypes.Program(kind), DispatchCalculations.PriceKind(type),
            type is 13 or 16 ? ErpPricePurpose.Estimate : ErpPricePurpose.Dispatch);
    }
    internal async Task<object> DispatchNumbering(string kind, int type, int customerId, string? department, CancellationToken ct)
    {
        var access = await DispatchAuthorize(kind, "lookup", ct);
        // The department may be at most 100 characters and customerId must not be negative; 0
        // means no customer.
        if (!DispatchCalculations.Editable(type) || department?.Length > 100 || customerId < 0)
            throw new ArgumentException("İrsaliye numara bağlamı geçersiz.");
        if (Demo) return new { mode = "paper", options = Array.Empty<ErpNumberOption>(), selected = (ErpNumberOption?)null };
        var types = await DispatchTypes(kind, ct);
        // Restricted callers must name a department from their access list.
        if (!types.Contains(type) || (!access.Unrestricted && !access.Departments.Contains(department!)))
            throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var electronic = await DispatchElectronic(c, null, access, customerId, ct);
        // Electronic numbering uses the fixed scope values 16 and 10 in place of 3 and the
        // document type.
        var scope = new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, department!, electronic ? 16 : 3, electronic ? 10 : type);
        var options = await ErpNumbering.Read(c, null, scope, ct);
        var mode = electronic ? "electronic" : "paper";
        // A dynamic option owned by this user wins; otherwise the first standard option is chosen,
        // and selected is null if neither exists.
        var selected = options.FirstOrDefault(o => o.Mode == "dynamic" && o.UserId == scope.UserId) ?? options.FirstOrDefault(o => o.Mode == "standard");
        return new { mode, options, selected };
    }
    /// <summary>
    /// Decides whether a dispatch for this customer is electronic, and checks along the way that
    /// the customer is visible to the caller.
    /// </summary>
    private async Task<bool> DispatchElectronic(SqlConnection c, SqlTransaction? t, CustomerAccess access, int customerId, CancellationToken ct)
    {
        var customer = customerId > 0
            ? (await Rows(c, t, "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct,
                ("@id", customerId), ("@company", menu.SirketNo))).SingleOrDefault()
            : null;
        // A given customer id must exist in this company, fall within the caller's access and not
        // have a hidden Turu; otherwise access is denied.
        if (customerId > 0 && (customer == null || !RecordInScope(access, customer) ||
            access.HiddenTypes.Contains((short)N(customer, "Turu"))))
            throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var company = (await Rows(system, null, "SELECT EirsaliyeKullanicisi,TumIrsaliyelerEirsaliyeDuzenlenecek FROM dbo.Sirketler WHERE ID=@id", ct,
            ("@id", menu.AktifSirket.Id))).Single();
        // Electronic requires the company to be an e-dispatch user, plus either the company-wide
        // flag or the customer's EIrsaliye flag. With customerId 0, only the company-wide flag can
        // make it true.
        return Present(company.GetValueOrDefault("EirsaliyeKullanicisi")) &&
            (Present(company.GetValueOrDefault("TumIrsaliyelerEirsaliyeDuzenlenecek")) ||
            customer != null && Present(customer.GetValueOrDefault("EIrsaliye")));
    }
}
