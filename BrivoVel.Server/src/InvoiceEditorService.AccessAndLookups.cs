/*
 * Access checks, lookup endpoints and editability rules for invoices. Permissions builds a flag
 * object from the signed-in user's record and permission rows. Authorize and AuthorizeLookup read
 * that object back by property name and throw ErpAccessDeniedException when the needed flag is
 * false. The material and customer lookups authorize first, then check the search length, then
 * answer from demo data or from the company database. StandardBlockers and Version work only on
 * loaded header and line dictionaries: one lists why a document cannot be edited, the other
 * fingerprints its content.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Uppercase hex SHA-256 of the JSON form of header, lines, linked rows and settlement. A null
    /// linked list is serialized as an empty list, so passing null or an empty list gives the same
    /// hash. Changing any value or the key order of a dictionary changes the result.
    /// </summary>
    private static string Version(Dictionary<string, object?> header, List<Dictionary<string, object?>> lines, List<Dictionary<string, object?>>? linked = null, InvoiceSettlementState? settlement = null) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { header, lines, documentTransaction = linked ?? new(), settlement }))));

    /// <summary>
    /// Every command built here uses the configured timeout and is enlisted in the given
    /// transaction.
    /// </summary>
    private SqlCommand Command(SqlConnection c, SqlTransaction t, string sql) => new(sql, c, t) { CommandTimeout = settings.CommandTimeoutSeconds };

    /// <summary>
    /// Thin wrapper that passes the configured timeout to SqlRowReader. A null transaction is
    /// allowed for reads outside one.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] parameters) =>
        SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, parameters);

    /// <summary>
    /// Returns an anonymous flag object. Demo mode and admins get fixed answers; other users get
    /// flags derived from dbo.Kullanicilar and one dbo.KullaniciYetkileri row.
    /// </summary>
    internal async Task<object> Permissions(string kind, CancellationToken ct)
    {
        // Evaluated before the demo check, so an unrecognised kind fails even in demo mode.
        Program(kind);
        if (Demo) return new { print = true, export = true, add = false, edit = false, delete = false, administration = false, cancel = false, wholesaleSeller = true };
        await menu.YukleAsync(ct);
        var e = await identities.FindAsync(menu.AktifKullanici.Id, ct); var user = e ?? throw new ErpAccessDeniedException();
        // The customer-access result is discarded here; the call is made only for its checks.
        await identities.CustomersAsync(user, menu.SirketNo, ct, Program(kind));
        // For admins, cancel is true only for one hard-coded user name.
        if (user.Admin) return new { print = true, export = true, add = true, edit = true, delete = true, administration = true, cancel = user.UserName == "Allevik", wholesaleSeller = false };
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        // Single() throws unless exactly one user row exists for the id.
        var row = (await Rows(c, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali,FaturaIptalYetkisiVar,FaturaTuccarPlasiyerYetkisi FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", user.Id))).Single();
        if (Present(row.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali"))) throw new ErpAccessDeniedException();
        // Matches on the permission group when the user has one, otherwise on the user id. TOP(1)
        // with ORDER BY Id keeps only the lowest-id match, so the Any calls below inspect at most
        // one row.
        var rows = await Rows(c, null, "SELECT TOP(1) Ekle,Duzenle,Cikar FROM dbo.KullaniciYetkileri WHERE Program=@program AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id", ct, ("@program", Program(kind)), ("@group", user.GroupId ?? 0), ("@user", user.Id));
        bool edit = rows.Any(r => Present(r.GetValueOrDefault("Duzenle")));
        return new { print = rows.Any(r => Present(r.GetValueOrDefault("Ekle"))), export = edit, add = rows.Any(r => Present(r.GetValueOrDefault("Ekle"))), edit = edit && Present(row.GetValueOrDefault("FaturaIptalYetkisiVar")), delete = edit && Present(row.GetValueOrDefault("FaturaTuccarPlasiyerYetkisi")), administration = false, cancel = user.UserName == "Allevik", wholesaleSeller = false };
    }

    private async Task Authorize(string kind, bool edit, CancellationToken ct)
    {
        // The anonymous object is serialized and reparsed so its flags can be read by name. The
        // property names must stay in step with the objects Permissions returns.
        using var p = JsonDocument.Parse(JsonSerializer.Serialize(await Permissions(kind, ct)));
        if (!p.RootElement.GetProperty(edit ? "edit" : "add").GetBoolean()) throw new ErpAccessDeniedException();
    }

    private async Task AuthorizeLookup(string kind, CancellationToken ct, string? contextProgram = null)
    {
        // With a context program, the kind's dispatch program must equal it and dispatch
        // authorization replaces the invoice flags.
        if (contextProgram is not null)
        {
            if (contextProgram != DispatchDocumentTypes.Program(kind)) throw new ErpAccessDeniedException();
            await DispatchAuthorize(kind, "lookup", ct);
            return;
        }
        using var p = JsonDocument.Parse(JsonSerializer.Serialize(await Permissions(kind, ct)));
        // Without a context program, either add or edit permission is enough for a lookup.
        if (!p.RootElement.GetProperty("add").GetBoolean() && !p.RootElement.GetProperty("edit").GetBoolean()) throw new ErpAccessDeniedException();
    }

    private async Task Scope(string kind, int id, CancellationToken ct)
    {
        // Asks the invoice list for one row filtered on this id. The request passes through the
        // same visibility rules as the list screen.
        var page = await invoices.Read(kind, new(1,1,"Tarih",false,null,JsonSerializer.Serialize(new[]{new GridFilter("id","eq",id.ToString())}),null,null,"all",0,"all"), ct);
        // Denies access unless exactly one invoice matches and the page reports prices as visible.
        if (page.Total != 1 || !JsonSerializer.SerializeToElement(page.Capabilities).GetProperty("pricesVisible").GetBoolean()) throw new ErpAccessDeniedException();
    }

    private static System.Collections.Generic.Dictionary<string, object?> InvoiceLineView(
        System.Collections.Generic.Dictionary<string, object?> line)
    {
        // Keeps only whitelisted line and display fields plus ID and LotNo.
        var view = line
            .Where(p => LineFields.Contains(p.Key) || DisplayLineFields.Contains(p.Key) || p.Key == "ID" || p.Key == "LotNo")
            .ToDictionary(p => p.Key, p => p.Value);
        // The unit price is formatted with the invariant culture, so 12.5 becomes "12.5" whatever
        // the server locale.
        view["WebPriceText"] = N(line, "BrmFiyati").ToString(System.Globalization.CultureInfo.InvariantCulture);
        return view;
    }

    internal static List<string> StandardBlockers(
        Dictionary<string, object?> header,
        List<Dictionary<string, object?>> lines,
        List<Dictionary<string, object?>>? linked = null,
        bool consignmentSupported = false,
        bool retailCurrencySupported = false)
    {
        // When consignment is supported, linked documents flagged EmanetSevki are left out before
        // checking linked dispatch issues.
        var reasons = LinkedDispatchIssues(header, lines, (linked ?? []).Where(d => !consignmentSupported || !Present(d.GetValueOrDefault("EmanetSevki"))).ToList());
        bool einvoice = Present(header.GetValueOrDefault("Efatura")) || Present(header.GetValueOrDefault("Earsivfatura"));
        // For e-documents, a scenario outside 0–1 or a type outside 0–9 blocks editing.
        if (einvoice && (N(header, "EfaturaSenaryo") is < 0 or > 1 || N(header, "EFaturaTipi") is < 0 or > 9))
            reasons.Add("Özel e-belge senaryosu/tipi");
        // Type 7 documents with a currency code above 1 on the header or any line are blocked
        // unless retail currency is supported.
        if (!retailCurrencySupported && N(header, "Turu") == 7 &&
            (N(header, "DovizTuru") > 1 || lines.Any(l => N(l, "DovizTuru") > 1)))
            reasons.Add("Dövizli perakende fişinin düzenleme akışı henüz desteklenmiyor");
        if (N(header, "Durumu") != 0) reasons.Add("İptal/geçersiz belge");
        // Any header field that is not on an allowed list and has a value is reported by its key
        // name.
        foreach (var entry in header.Where(p => !SafeHeader.Contains(p.Key) &&
                 !(consignmentSupported && (p.Key is "Emanet" or "EmanetStokEtkisi")) &&
                 !SupportedRetailField(header, p.Key) &&
                 !PreservedAnnotationFields.Contains(p.Key) &&
                 !SupportedDefaultInvoiceField(header, p.Key) && Present(p.Value)))
            reasons.Add(entry.Key);
        foreach (var line in lines)
        {
            // Blocks a line when it is not marked Stopajli yet carries GV stopaj values. It also
            // blocks when the line is marked Stopajli but the GV code, rate or amount differs from
            // the EkVergi one.
            if (!Present(line.GetValueOrDefault("Stopajli")) &&
                new[] { "GvStopajKodu", "GvStopajOrani", "GvStopajTutari" }.Any(k => Present(line.GetValueOrDefault(k))) ||
                Present(line.GetValueOrDefault("Stopajli")) &&
                (S(line, "GvStopajKodu") != S(line, "EkVergiKodu") || N(line, "GvStopajOrani") != N(line, "EkVergiOrani") || N(line, "GvStopajTutari") != N(line, "EkVergiTutari")))
                reasons.Add("Bağımsız GV stopajı");
            // The line type must be editable and BrmSira must be between 1 and 4.
            bool supportedLineType = InvoiceDocumentTypes.Editable((int)N(line, "Turu")) &&
                N(line, "BrmSira") is >= 1 and <= 4;
            if (!supportedLineType || N(line, "BrmCarpani") <= 0 || !InvoiceCurrencyRules.Valid(CurrencyOf(line)))
                reasons.Add("Özel kalem türü/geçersiz birim/döviz");
            // Gross must equal quantity × unit price within 0.01. For example, 3 × 3.335 = 10.005:
            // a gross of 10.01 passes, while 10.02 (off by 0.015) is reported.
            if (Math.Abs(N(line, "Brut") - N(line, "Miktar") * N(line, "BrmFiyati")) > .01m)
                reasons.Add("Kalem fiyat hesaplama biçimi");
            foreach (var entry in line.Where(p => !SafeLine.Contains(p.Key) && !(consignmentSupported && p.Key == "Emanet") && Present(p.Value)))
                reasons.Add("Kalem · " + entry.Key);
        }
        // Duplicates are removed before the cap, so a reason repeated on many lines counts once
        // toward the 30-item limit.
        return reasons.Distinct().Take(30).ToList();
    }

    private static Task<int> PriceScale(SqlConnection connection, CancellationToken ct, SqlTransaction? transaction = null)
        => ErpPricePrecision.Read(connection, "BelgeDetaylari", ct, transaction);

    /// <summary>
    /// Each field accepts either the raw column name or a lowercase alias. The order of preference
    /// differs per field: id, code and name try the column first, while materialType and the
    /// classification fields try the alias first.
    /// </summary>
    private static object MaterialView(Dictionary<string, object?> row, int priceScale) => new
    {
        id = row.GetValueOrDefault("MalzemeId") ?? row.GetValueOrDefault("id"),
        code = row.GetValueOrDefault("Kodu") ?? row.GetValueOrDefault("code"),
        name = row.GetValueOrDefault("Adi") ?? row.GetValueOrDefault("name"),
        unit = row.GetValueOrDefault("Brm1"),
        materialType = row.GetValueOrDefault("materialType") ?? row.GetValueOrDefault("Turu"),
        category = row.GetValueOrDefault("category") ?? row.GetValueOrDefault("Kategorikodu"),
        subcategory = row.GetValueOrDefault("subcategory") ?? row.GetValueOrDefault("AltKategorikodu"),
        brand = row.GetValueOrDefault("brand") ?? row.GetValueOrDefault("Marka"),
        vat = row.GetValueOrDefault("Kdv"),
        purchaseVat = row.GetValueOrDefault("AlisKdv"),
        units = InvoiceUnits.Read(row), priceScale,
        lotTracking = Present(row.GetValueOrDefault("LotTakibi")), taxCode = S(row, "EkVergiKodu"), taxRate = N(row, "EkVergiOrani"), purchaseTaxRate = N(row, "EkVergiOraniAlis"), withholdingCode = S(row, "TevkifatKodu")
    };

    internal async Task<object> Materials(string kind, string? search, CancellationToken ct, string? contextProgram = null)
    {
        await AuthorizeLookup(kind, ct, contextProgram);
        // The length check comes before the demo branch, so over-long searches fail in demo mode
        // as well.
        if (search?.Length > 100) throw new ArgumentException("Arama çok uzun.");
        if (Demo) return new { items = new[] { new { id = 1, code = "DEMO-M1", name = "Örnek malzeme", unit = "ADET", vat = 20m, purchaseVat = 100m, priceScale = 5, units = new InvoiceUnit[] { new(1, "ADET", 1), new(2, "KOLİ", 12) } } } };
        // The customer-access result is computed for the context program when given, and it scopes
        // the material rows.
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, contextProgram ?? Program(kind));
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await DocumentMaterialLookupReader.Read(c, menu.SirketNo, access, search ?? "", settings.CommandTimeoutSeconds, ct);
        // Price precision is read on the same company connection and applied to every item.
        int priceScale = await PriceScale(c, ct);
        return new { items = rows.Select(r => MaterialView(r, priceScale)) };
    }

    internal async Task<object> Customers(string kind, string? search, CancellationToken ct, string? contextProgram = null)
    {
        await AuthorizeLookup(kind, ct, contextProgram);
        if (search?.Length > 100) throw new ArgumentException("Arama çok uzun.");
        if (Demo) return new { items = CustomerLookupReader.Demo() };
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, contextProgram ?? Program(kind));
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The three boolean flags are passed through unchanged to CustomerLookupReader.
        var rows = await CustomerLookupReader.Read(c, menu.SirketNo, access, search ?? "", settings.CommandTimeoutSeconds, ct, false, true, false);
        return new { items = rows };
    }

    internal async Task<InvoiceSaveReceipt> SaveTorlanor(
        InvoiceEditInput input,
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx,
        CancellationToken ct)
    {
        // Delegates to SaveIntegrationInvoice with a fixed code, inside the caller's connection
        // and transaction.
        var receipt = await SaveIntegrationInvoice(input, c, tx, "98-014-09", ct);
        return receipt;
    }

    private async Task<string> DocumentListKind(int type, CancellationToken ct)
    {
        // Types other than 3 and 6 follow InvoiceDocumentTypes.Sales; only 3 and 6 depend on
        // company settings.
        if (type is not (3 or 6)) return InvoiceDocumentTypes.Sales(type) ? "sales" : "purchases";
        // In demo mode, type 6 lists under purchases and type 3 under sales.
        bool incoming = type == 6;
        if (!Demo)
        {
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            var row = (await Rows(system, null, "SELECT SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", menu.AktifSirket.Id))).Single();
            // Type 3 goes to purchases when its company flag is set. Type 6 goes to purchases
            // unless its own flag is set.
            incoming = type is 3
                ? Present(row.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun"))
                : !Present(row.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun"));
        }
        return incoming ? "purchases" : "sales";
    }

    private async Task ValidateDocumentList(string kind, int type, CancellationToken ct, bool incomingReturn = false)
    {
        // A type 3 incoming return opened from the purchases list is accepted without reading
        // company settings.
        if (type==3 && incomingReturn && kind=="purchases") return;
        string expected = await DocumentListKind(type, ct);
        if (kind != expected)
            throw new ArgumentException((type is 3 or 6) ? "Satış iadesini şirket ayarındaki fatura listesinden açın." : "Liste ve fatura türü uyuşmuyor.");
    }

    /// <summary>
    /// The currency code is truncated to int; the rate is kept as a decimal.
    /// </summary>
    private static InvoiceCurrency CurrencyOf(Dictionary<string, object?> row) =>
        new((int)N(row, "DovizTuru"), N(row, "DovizKuru"));
}
