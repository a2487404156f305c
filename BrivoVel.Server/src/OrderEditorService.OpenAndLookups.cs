/*
 * Serves the order editor's read side: opening a new order, loading reference lists, a customer's
 * header figures, the customer and material pickers, serial or variant choices, a material's
 * pricing context, and recalculation of a draft, with saving handed to SaveCore. Most methods
 * first validate the document kind through OrderDocumentTypes.Get and return canned data in demo
 * mode. Otherwise they authorize the user and then open a company connection, so an unauthorized
 * call never reaches the database. The permission is "Duzenle" when an existing order id is passed
 * and "Ekle" otherwise, except for the customer header ("Oku") and Open (the caller's choice).
 * Queries are scoped by the active company number, and records whose department or authorization
 * code lies outside the user's access are filtered out or refused with ErpAccessDeniedException.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

sealed partial class OrderEditorService
{
    internal async Task<object> Open(string kind, CancellationToken ct, string permission = "Ekle", string program = null)
    {
        var mode = OrderDocumentTypes.Get(kind);
        // Demo mode returns a fixed header and single-entry lists before any authorization or
        // connection, and its warning tells the user that nothing is posted to the books.
        if (Demo) return new { Mode = mode, Allowed = true, Code = "demo", Header = new Dictionary<string, object> { ["Turu"] = mode.Type, ["Tarih"] = DateTime.Now, ["IstenilenTeslimTarihi"] = DateTime.Now, ["BolumKodu"] = "01", ["AmbarId"] = 1, ["PlasiyerId"] = 0, ["GizliBelge"] = false }, Departments = new[] { new { Code = "01", Name = "Merkez" } }, Warehouses = new[] { new { Id = 1, Code = "01", Name = "Merkez" } }, Salespersons = Array.Empty<object>(), VatSelection = true, RateLocked = false, Warnings = new[] { "Örnek ortamda mali kayıt yapılmaz." } };
        var context = await Authorize(kind, ct, permission, program: program); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // For restricted users the department list is narrowed in memory, after the query, to the
        // department codes in their access set.
        var departments = await Rows(c, "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", menu.SirketNo)); if (!context.Access.Unrestricted) departments = [.. departments.Where(d => context.Access.Departments.Contains(S(d, "id")))];
        var warehouses = await Rows(c, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", menu.SirketNo));
        var salespersons = await Rows(c, "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY Kodu", ct, ("@company", menu.SirketNo));
        // The default department is the one matching the user's active department, else the first
        // allowed one; with no departments it stays null and the header's BolumKodu is null.
        var department = departments.FirstOrDefault(d => S(d, "id") == S(context.User, "AktifBolum")) ?? departments.FirstOrDefault();
        // The warehouse is matched on its code against the user's active warehouse code, but the
        // header stores the warehouse's id.
        var warehouse = warehouses.FirstOrDefault(w => S(w, "code") == S(context.User, "AktifAmbarKodu")) ?? warehouses.FirstOrDefault();
        // Hidden documents are offered to admins and to users with the hidden-document flag, and
        // the company flag decides whether the hidden choice has a third, undecided state.
        bool hidden = menu.AktifKullanici.Admin || context.User.GetValueOrDefault("GizliBelgeKullanimi") is true; bool triState = context.Company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true;
        // The default is true when hidden is offered and the user's default flag is set; otherwise
        // null when hidden is offered under the tri-state setting; otherwise false. For example, a
        // non-admin without the flag always gets false, even under tri-state.
        bool? defaultHidden = hidden && context.User.GetValueOrDefault("GizliBelgeOndeger") is true ? true : hidden && triState ? null : false; var currency = await DefaultOrderCurrency(c, context, kind, ct);
        // Code joins the active user id and company id, for example "7:3" for user 7 in company 3.
        return new { Mode = mode, ReadOnly = false, Allowed = true, Code = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}", Header = new Dictionary<string, object> { ["Turu"] = mode.Type, ["Tarih"] = DateTime.Now, ["IstenilenTeslimTarihi"] = DateTime.Now, ["BolumKodu"] = department?.GetValueOrDefault("id"), ["AmbarId"] = warehouse?.GetValueOrDefault("id"), ["PlasiyerId"] = 0, ["DovizTuru"] = currency.Type, ["DovizKuru"] = currency.Rate, ["GizliBelge"] = defaultHidden }, Departments = departments, Warehouses = warehouses, Salespersons = salespersons, Currency = currency, Currencies = await OrderCurrencies(c, ct), HiddenVisible = hidden, TriStateHidden = triState, Warnings = Array.Empty<string>() };
    }
    internal async Task<object> References(string kind, CancellationToken ct, int orderId = 0)
    {
        OrderDocumentTypes.Get(kind); if (Demo) return new { Synonyms = Array.Empty<object>(), Statuses = Array.Empty<object>(), Synergics = Array.Empty<object>(), Taxes = Array.Empty<object>() };
        // Only the permission check uses orderId: a positive id asks for edit rights, zero asks
        // for add rights.
        var context = await Authorize(kind, ct, orderId > 0 ? "Duzenle" : "Ekle"); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Project codes are kept only when their Durumu is zero or null, and only when they have
        // no department or one in the user's access (unrestricted users keep all). Each becomes an
        // integer id and a "code · name" label.
        var rows = await Rows(c, "SELECT * FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND ISNULL(Durumu,0)=0 ORDER BY Kodu", ct, ("@company", menu.SirketNo)); rows = [.. rows.Where(r => context.Access.Unrestricted || string.IsNullOrEmpty(S(r, "BolumKodu")) || context.Access.Departments.Contains(S(r, "BolumKodu")))]; var statuses = rows.Select(r => new { id = (int)N(r, "Id"), name = $"{S(r, "Kodu")} · {S(r, "Adi")}" });
        var synergics = await Rows(c, "SELECT Id id,Kodu+N' · '+ISNULL(Adi,N'') name FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company ORDER BY Kodu", ct, ("@company", menu.SirketNo)); var synonyms = await Rows(c, "SELECT ID id,OdemeKodu+N' · '+ISNULL(Aciklama,N'') name FROM dbo.OdemeTipleri WHERE (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') ORDER BY ID", ct, ("@company", menu.SirketNo));
        // Withholding codes include shared rows with a null or empty company, and rows of the
        // active company sort first, then by Id.
        var taxes = await Rows(c, "SELECT Kodu id,Kodu+N' · '+ISNULL(Adi,N'') name,Pay pay,Payda denominator FROM dbo.TevkifatKodlari WHERE SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='' ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,Id", ct, ("@company", menu.SirketNo));
        return new { Synonyms = statuses, Statuses = synergics, Synergics = synonyms, Taxes = taxes };
    }
    internal async Task<object> CustomerHeader(string kind, int customerId, bool automatic, CancellationToken ct)
    {
        // A non-positive customer id is rejected even in demo mode, since the check runs before
        // the demo branch.
        OrderDocumentTypes.Get(kind); if (customerId <= 0) throw new ArgumentException("Cari hesap seçin."); if (Demo) return new { CustomerId = customerId, Code = "DEMO001", Name = "Örnek cari", Currency = "TRY", CustomerCurrency = "TRY", Balance = 1200m, Limit = 5000m, FinancialRisk = 1500m, RemainingLimit = 3500m, RiskControl = true, PaymentDueDate = DateTime.Today.AddDays(10), RiskFilterDate = DateTime.Today, Warnings = Array.Empty<object>(), Aging = Array.Empty<CustomerAgingLine>() };
        // The customer is refused the same way whether it is missing, belongs to another company,
        // has a department or authorization code outside the user's access, or has a type listed
        // among the user's hidden types; unrestricted users skip all three checks.
        var context = await Authorize(kind, ct, "Oku"); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var rows = await Rows(c, "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customerId), ("@company", menu.SirketNo)); var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException(); var access = context.Access; if (!access.Unrestricted && ((!string.IsNullOrEmpty(S(row, "BolumKodu")) && !access.Departments.Contains(S(row, "BolumKodu"))) || (!string.IsNullOrEmpty(S(row, "YetkiKodu")) && !access.Codes.Contains(S(row, "YetkiKodu"))) || access.HiddenTypes.Contains((short)N(row, "Turu")))) throw new ErpAccessDeniedException();
        // The company setting for showing the average due date in documents is passed through as a
        // boolean, and false is used when the setting is absent.
        return await CustomerFinancialReader.DocumentHeader(c, menu.SirketNo, row, context.Company.GetValueOrDefault("BelgelerdeOrtalamaVadeGorunsun") is true, automatic, erpSettings.CommandTimeoutSeconds, ct, true);
    }
    internal async Task<object> Lookup(string kind, string target, string search, CancellationToken ct, int orderId = 0)
    {
        // Both pickers fetch one row more than they show, so HasMore is true only when a 101st row
        // exists. Customers go to CustomerLookupReader and return early, so the SQL built
        // afterwards serves materials: active cards of the company, with Turu 5 excluded, matched
        // by substring on "code name", and, for restricted users, with no department or
        // authorization code or one from their lists, sorted by code then id.
        OrderDocumentTypes.Get(kind); if (search?.Length > 100 || target is not ("customers" or "materials")) throw new ArgumentException("Sipariş rehberi geçersiz."); if (Demo&&target=="customers")return new{Rows=CustomerLookupReader.Demo(),HasMore=true};if(Demo)return new{Rows=target=="customers"?new[]{new{id=1,code="DEMO-C001",name="Örnek cari"}}:new[]{new{id=1,code="DEMO-M001",name="Örnek malzeme"}},HasMore=true};var context=await Authorize(kind,ct,orderId>0?"Duzenle":"Ekle");using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);if(target=="customers") {var lookupRows=await CustomerLookupReader.Read(c,menu.SirketNo,context.Access,search??"",erpSettings.CommandTimeoutSeconds,ct,true,true);return new{Rows=lookupRows.Take(100),HasMore=lookupRows.Count>100};} var table=target=="customers"?"Cariler":"Malzemeler";var key=target=="customers"?"CariId":"MalzemeId";using var q=new SqlCommand{Connection=c,CommandTimeout=erpSettings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@search",search??"");var where="SirketKodu=@company AND ISNULL(Aktif,1)=1";if(!string.IsNullOrWhiteSpace(search))where+=" AND CHARINDEX(@search,ISNULL(Kodu,N'')+N' '+ISNULL(Adi,N''))>0"; if(target=="materials")where+=" AND ISNULL(Turu,0)<>5"; if(!context.Access.Unrestricted){var codes=q.In(context.Access.Codes,"code");var dep=q.In(context.Access.Departments,"dep");where+=" AND (BolumKodu IS NULL OR BolumKodu=N''"+(dep.Length>0?" OR BolumKodu IN("+dep+")":"")+") AND (YetkiKodu IS NULL OR YetkiKodu=N''"+(codes.Length>0?" OR YetkiKodu IN("+codes+")":"")+")"; if(target=="customers"&&context.Access.HiddenTypes.Count>0)where+=" AND (Turu IS NULL OR Turu NOT IN("+string.Join(',',context.Access.HiddenTypes)+"))";} q.CommandText=$"SELECT TOP(101) {key} id,Kodu code,Adi name,{MaterialLookupPresentation.Columns(table)} FROM dbo.{table} WHERE {where} ORDER BY Kodu,{key}";using var reader=await q.ExecuteReaderAsync(ct);var rows=await SqlInvoiceReader.Rows(reader,ct);return new{Rows=rows.Take(100),HasMore=rows.Count>100};
    }
    /// <summary>The serials or variants a line of this material may take, as the invoice editor lists them.</summary>
    internal async Task<object> SpecialLineLookup(string kind, string target, int material, string? search, int orderId, CancellationToken ct)
    {
        // Arguments are checked before the demo branch, so a bad material, an unknown target or a
        // search over 100 characters fails in demo mode too.
        if (material <= 0 || target is not ("serials" or "variants") || search?.Length > 100) throw new ArgumentException("Seri/varyant seçim türü veya malzemesi geçersiz.");
        if (Demo) return new { rows = Array.Empty<object>() };
        var context = await Authorize(kind, ct, orderId > 0 ? "Duzenle" : "Ekle");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // A material of another company is refused like one outside the user's scope.
        var m = (await Rows(c, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", material), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // The material card must pass the same access check as in the other lookups before any
        // serial or variant is listed.
        CheckCard(m, context.Access);
        // A null search is sent as an empty string.
        return new { rows = await MaterialSpecialReferenceReader.Read(c, null, erpSettings.CommandTimeoutSeconds, menu.SirketNo, target, material, search ?? "", ct) };
    }
    internal async Task<object> Material(string kind, int id, int customerId, DateTime date, CancellationToken ct, int orderId = 0)
    {
        // Dates are accepted from year 1900 through 9998. A customer id of zero means no customer,
        // while a negative one is rejected.
        OrderDocumentTypes.Get(kind); if (id <= 0 || customerId < 0 || date.Year < 1900 || date.Year >= 9999) throw new ArgumentException("Malzeme fiyat bağlamı geçersiz."); if (Demo) return new { Id = id, Code = "DEMO-M001", Name = "Örnek malzeme", Units = new[] { new InvoiceUnit(1, "ADET", 1), new InvoiceUnit(2, "KOLİ", 12) }, VatRate = 20m, Kind = 5, Price = new { Unit = 100m, Source = "Örnek fiyat" }, Defaults = new decimal[6] };
        // The card is loaded only if it is not of type 5. A customer is loaded and checked only
        // when customerId is positive, so the price is otherwise quoted without one. The quote
        // uses the first unit's factor and the price precision of the order detail table. Each
        // mixed-package component is loaded through a callback that checks access to every child
        // card. The VAT rate is read from Kdv for sales and from AlisKdv for any other kind.
        var context = await Authorize(kind, ct, orderId > 0 ? "Duzenle" : "Ekle"); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var m = (await Rows(c, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company AND ISNULL(Turu,0)<>5", ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException(); CheckCard(m, context.Access); Dictionary<string, object> customer = null; if (customerId > 0) { customer = (await Rows(c, "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customerId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException(); CheckCard(customer, context.Access, true); } var units = InvoiceUnits.Read(m); if (units.Length == 0) throw new ArgumentException("Malzemenin geçerli birimi yok."); var priceScale = await ErpPricePrecision.Read(c, "SiparisDetaylari", ct); var price = await new ErpPricingService(c, menu.SirketNo, erpSettings.CommandTimeoutSeconds).Quote(m, customer, context.Company, kind, date, units[0].Factor, priceScale, ct, ErpPricePurpose.DocumentLine); var mixed = m.GetValueOrDefault("TeknikServisTakipli") is true; var components = await DocumentMixedPackageStore.Components(c, null, menu.SirketNo, m, erpSettings.CommandTimeoutSeconds, async childId => { var rows = await Rows(c, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", childId), ("@company", menu.SirketNo)); var child = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException(); CheckCard(child, context.Access); return child; }, r => new { id = (int)N(r, "MalzemeId") }, ct); return new { IsMixedPackage = mixed, Components = components, Kind = (int)N(m, "Turu"), Id = id, Version = OrderSaveStore.MaterialVersion(m), Code = S(m, "Kodu"), Name = S(m, "Adi"), Units = units, VatRate = N(m, kind == "sales" ? "Kdv" : "AlisKdv"), PriceScale = priceScale, Price = price, Defaults = DocumentMeasurementReader.Defaults(m), MeasurementDefaults = new decimal[6] }; }
    internal async Task<OrderAmounts> Calculate(OrderDraft input, CancellationToken ct)
    {
        // In demo mode neither authorization nor measurements run. Lines whose material card was
        // not returned keep their own measurements. Net weight and volume get sign -1 and gross
        // ones +1, and a gross value on a card that is both technical-service tracked and flagged
        // KompoNetMi gets sign 2 instead. The first value is read under the name with "Kg" turned
        // into "P" (so "BrutKg" reads "BrutP", while "M3" is unchanged), and the second is read
        // under the plain name, defaulting to 0.
        if (!Demo) { var context = await Authorize(input.Kind, ct, input.OrderId > 0 ? "Duzenle" : "Ekle"); if (input.Lines.Any(l => l.MaterialId > 0)) { using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var cards = await DocumentMeasurementReader.Read(c, null, menu.SirketNo, context.Access, input.Lines.Where(l => l.MaterialId > 0).Select(l => l.MaterialId), erpSettings.CommandTimeoutSeconds, ct); input = input with { Lines = input.Lines.Select(l => { if (!cards.TryGetValue(l.MaterialId, out var card)) return l; bool host = card.GetValueOrDefault("TeknikServisTakipli") is true && card.GetValueOrDefault("KompoNetMi") is true; OrderMeasurement m(string name, short sign) => new(name, DocumentMeasurementReader.Value(card, name.Replace("Kg", "P"), false), DocumentMeasurementReader.Value(card, name, true) ?? 0m, host && sign > 0 ? (short)2 : sign); return l with { WeightKg = m("Kg", -1), VolumeM3 = m("M3", -1), GrossWeightKg = m("BrutKg", 1), GrossVolumeM3 = m("BrutM3", 1) }; }).ToArray() }; } }
        // Result lines are matched to input lines by position, and lines without a material have
        // both limit values zeroed.
        var amounts = OrderCalculations.Calculate(input); return amounts with { Lines = amounts.Lines.Select((line, index) => input.Lines[index].MaterialId <= 0 ? line with { LineLimitValue = 0, RemainingLimitValue = 0 } : line).ToArray() };
    }
    /// <summary>
    /// Saving adds nothing here; authorization and validation are left to SaveCore.
    /// </summary>
    internal Task<OrderSaveReceipt> Save(OrderSaveInput input, CancellationToken ct) => SaveCore(input, ct);
}
