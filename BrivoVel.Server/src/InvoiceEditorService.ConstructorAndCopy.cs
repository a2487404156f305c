/*
 * Builds the data for a new invoice that copies an existing one, either as the same type or
 * converted to another allowed type, and holds the constructor and small row helpers. PrepareCopy
 * checks permission, demo mode and scope, then reads the source header and lines inside one
 * serializable transaction. It gathers every reason the copy is refused, starts from the blank
 * editor data that Open returns for the destination, and overlays copied header fields and cleaned
 * lines. It then adds materials, customer, transport, salesperson and numbering data, and commits.
 * N, S and Present read values from dictionary rows, treating null and DBNull as empty.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// accounting and fixedAssets are optional and stay null when not supplied.
    /// </summary>
    public InvoiceEditorService(FormMenu menu, ErpIdentityService identities, SqlInvoiceReader invoices, ErpDatabaseSettings settings, IConfiguration configuration, DocumentAccountingCodeService? accounting = null, FixedAssetService? fixedAssets = null)
    {
        this.menu = menu;
        this.identities = identities;
        this.invoices = invoices;
        this.settings = settings;
        this.configuration = configuration;
        this.accounting = accounting;
        this.fixedAssets = fixedAssets;
    }
    private readonly ErpIdentityService identities; private readonly SqlInvoiceReader invoices; private readonly IConfiguration configuration; private readonly DocumentAccountingCodeService? accounting; private readonly FixedAssetService? fixedAssets;
    /// <summary>
    /// Each of these aliases returns the same menu, identities or settings instance held in the
    /// fields.
    /// </summary>
    private FormMenu session => menu; private ErpIdentityService identity => identities; private FormMenu context => menu; private FormMenu formlar => menu; private FormMenu erpContext => menu; private FormMenu env => menu; private FormMenu _session => menu; private ErpDatabaseSettings ayar => settings; private ErpIdentityService kimlik => identities; private ErpIdentityService customerAccessService => identities; private ErpDatabaseSettings _options => settings; private ErpDatabaseSettings options => settings;

    /// <summary>
    /// GetValue&lt;bool&gt; yields false when the key is absent, so demo mode then depends only on
    /// whether the settings are configured.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// With targetType null the copy keeps the source type. The result is a JSON object for the
    /// editor, and nothing is written to the invoice tables.
    /// </summary>
    internal async Task<object> PrepareCopy(string kind, int id, System.Threading.CancellationToken ct, int? targetType = null)
    {
        if (id <= 0) throw new ArgumentException("Kopyalanacak fatura seçin.");
        await Authorize(kind, false, ct);
        if (Demo) throw new CardRuleException("Örnek ortamda fatura kopyalanmaz.", 409);
        await Scope(kind, id, ct);
        InvoiceLifecycleSourceRules.Verify();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Together with the HOLDLOCK hints below, the serializable transaction keeps every row
        // read here locked until the commit near the end.
        using var t = c.BeginTransaction(IsolationLevel.Serializable);
        var state = await ReadCancellation(c, t, id, ct, false);
        var h = state.Header; var type = (int)N(h, "Turu");
        await ValidateInvoiceSnapshotScope(c, t, kind, h, ct);
        // Only source types 1, 3, 4, 6, 8 and 9 can be copied.
        if (type is not (1 or 3 or 4 or 6 or 8 or 9)) throw new CardRuleException("Bu özel fatura türünün kopyalama akışı henüz aktarılmadı.", 409);
        var destination = targetType ?? type;
        // An explicit target is narrower: sales allows 1, 3, 6 or 8, other kinds also allow 9.
        // Type 4 is therefore reachable only as a same-type copy with targetType null; passing
        // targetType 4 is rejected.
        if (destination is not (1 or 3 or 4 or 6 or 8 or 9) ||
            targetType.HasValue && (kind == "sales" ? destination is not (1 or 3 or 6 or 8)
                : destination is not (1 or 3 or 6 or 8 or 9)))
            throw new ArgumentException("Kopyala Dönüştür hedef türü geçersiz.");
        var destinationKind = kind;
        // A change of type may change the kind, so permission is checked again for the destination
        // kind.
        if (destination != type)
        {
            destinationKind = await InvoiceKind(destination, ct);
            await Authorize(destinationKind, false, ct);
        }
        // Every line must belong to the current company and share the header type, or access is
        // denied.
        if (state.Lines.Any(l => S(l, "SirketKodu") != menu.SirketNo || N(l, "Turu") != type))
            throw new ErpAccessDeniedException();
        await ValidateDocumentList(kind, type, ct, false);
        // Durumu is reset to 0, and the e-invoice status, accounting, cancellation, control,
        // archive and payment columns are removed before StandardBlockers sees the header.
        var source = new Dictionary<string, object?>(h) { ["Durumu"] = 0 };
        source.Remove("EfaturaDurumYazi");
        source.Remove("EfaturaDurumKodu");
        foreach (var open in new[] { "Muhasebelesti", "MuhasebeFisId", "IptalNedeni", "IptalTarihi", "IptalEden", "KontrolEdildi", "KontrolTarihi", "KontrolEden", "Arsivlendi", "ArsivlenmeZamani", "Arsivleyen", "Odendi", "OdenmeZamani", "OdendiYapan" })
            source.Remove(open);
        // Service-material and serial links are cleared on these line copies before they are
        // checked.
        var blockerLines = state.Lines.Select(line => new Dictionary<string, object?>(line)
        { ["TeknikServisMalzemeId"] = 0, ["MalzemeSeriGuid"] = "" }).ToList();
        var blockers = StandardBlockers(source, blockerLines, await LinkedDispatches(c, t, id, ct),
            InvoiceConsignmentRules.SupportsEntry(type), false);
        if (SettlementOf(h).Mode != "open") blockers.Add("Kapalı ödeme bağlantısının kopyalanması");
        if (state.Lines.Any(l => N(l, "OdemeId") > 0)) blockers.Add("Ödeme kodlu planın kopyalanması");
        var electronicSource = Present(h.GetValueOrDefault("Efatura")) || Present(h.GetValueOrDefault("Earsivfatura"));
        if (!electronicSource && (Present(h.GetValueOrDefault("KdvMuafiyetVar")) || state.Lines.Any(l => Present(l.GetValueOrDefault("KdvMuafiyetKodu")))))
            blockers.Add("Kağıt/gelen faturanın KDV istisna bağlantısının kopyalanması");
        // Copies need between 1 and 99999 lines.
        if (state.Lines.Count is < 1 or > 99999) blockers.Add("Kalem sayısı");
        var sourceState = N(h, "Durumu");
        // The status is read from the original header h, not the reset copy, so only sources in
        // state 0 or 1 pass.
        if (sourceState is not (0m or 1m)) blockers.Add("Geçersiz kaynak belge durumu");
        // All reasons are collected first and reported once each in a single 409 error.
        if (blockers.Count > 0) throw new CardRuleException("Fatura kopyalanamadı: " + string.Join(", ", blockers.Distinct()), 409);
        // Open with id 0 supplies the blank editor data for the destination type, so header keys
        // missing from the source keep their defaults.
        var data = JsonSerializer.SerializeToNode(await Open(destinationKind, 0, destination, ct, false, null), ErpDecimalJson.Api)!.AsObject();
        var firstHeader = data["header"]!.AsObject();
        foreach (var key in HeaderFields.Concat(new[] { "DovizTuru", "DovizKuru", "KdvMuafiyetVar", "KdvMuafiyetKodu", "EFaturaTipi", "EfaturaSenaryo", "EfaturaOdemeKodu", "EarsivInternetSatis",
            "IadeFaturaNo", "IadeFaturaTarihi", "OzelMatrahMuafiyetKodu", "IhracKayitMuafiyetKodu" }))
            if (key != "No" && h.TryGetValue(key, out var value)) firstHeader[key] = JsonSerializer.SerializeToNode(value, ErpDecimalJson.Api);
        // The number is cleared so the new invoice gets its own.
        firstHeader["No"] = "";
        firstHeader["Turu"] = destination;
        data["copyKind"] = destinationKind;
        // Yeni kayıt güçlü yeni kimlik alır; dönüştürme kaynağına bağlanmaz.
        var copyLines = state.Lines.OrderBy(line => line.GetValueOrDefault("SiraNo") is null or DBNull ? 1 : 0)
            .ThenBy(line => N(line, "SiraNo")).ThenBy(line => N(line, "ID"))
            .Select(line => line.Where(p => LineFields.Contains(p.Key) || p.Key is "DovizTuru" or "DovizKuru" or "DovizBirimFiyat" or "DovizGenelTutar" or "KdvMuafiyetKodu")
                .ToDictionary(p => p.Key, p => p.Value)).ToList();
        // Lines with no SiraNo sort last, then by SiraNo and ID; SiraNo values 2, null, 1 come out
        // as 1, 2, null.
        foreach (var line in copyLines)
        {
            line["ID"] = 0; line["LotHareketId"] = 0; line["LotYeniOlustu"] = false;
            // Lot identity is cleared only when the destination type's lot direction is positive.
            if (DocumentLotRules.Direction(destination) > 0) { line["LotId"] = 0; line["LotNo"] = ""; }
            line["TeknikServisMalzemeId"] = 0; line["MalzemeSeriGuid"] = "";
        }
        // Only materials of this company used by lines of this document with Turu below 10 are
        // read.
        var materials = await Rows(c, t, """
            SELECT m.* FROM dbo.Malzemeler m WITH(HOLDLOCK)
            WHERE m.SirketKodu=@company AND m.MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu<10)
            """, ct, [("@company", menu.SirketNo), ("@id", id)]);
        // A count below the number of distinct MalzemeId values means some material is not visible
        // in this company, and the copy is refused.
        if (materials.Count != state.Lines.Select(l => N(l, "MalzemeId")).Distinct().Count())
            throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Program(kind));
        // Access is checked against the source kind's program code.
        if (materials.Any(m => !RecordInScope(access, m))) throw new ErpAccessDeniedException();
        var customerRows = await Rows(c, t, """SELECT CariId id,Kodu code,Adi name FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company""",
            ct, [("@id", (int)N(h, "CariId")), ("@company", menu.SirketNo)]);
        // A missing customer row is treated as denied access.
        var customer = customerRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        data["lines"] = JsonSerializer.SerializeToNode(copyLines, ErpDecimalJson.Api);
        data["customer"] = JsonSerializer.SerializeToNode(customer);
        var scale = await PriceScale(c, ct, t);
        data["materials"] = JsonSerializer.SerializeToNode(materials.Select(m => MaterialView(m, scale)), ErpDecimalJson.Api);
        data["transport"] = JsonSerializer.SerializeToNode(await TransportOptions(c, h, ct, t));
        // Inactive salespersons are excluded except the one already set on the source, so that
        // value still has an option.
        data["salespersons"] = JsonSerializer.SerializeToNode(await Rows(c, t, "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE SirketKodu=@company AND (ISNULL(Aktif,1)=1 OR PlasiyerId=@current) ORDER BY Kodu", ct, [("@company", menu.SirketNo), ("@current", (int)N(h, "PlasiyerId"))]));
        data["copySource"] = JsonSerializer.SerializeToNode(new { id, no = S(h, "No") });
        // The blank data from Open must already contain an "other" object, or this line throws.
        data["other"]!["fields"] = JsonSerializer.SerializeToNode(OtherFields.ToDictionary(k => k, k => h.GetValueOrDefault(k)))!;
        var electronic = new InvoiceElectronicInfo((int)N(h, "EfaturaSenaryo"), (int)N(h, "EFaturaTipi"), Present(h.GetValueOrDefault("EarsivInternetSatis")), S(h, "EfaturaOdemeKodu"), Present(h.GetValueOrDefault("KdvMuafiyetVar")), S(h, "KdvMuafiyetKodu"), S(h, "OzelMatrahMuafiyetKodu"), S(h, "IhracKayitMuafiyetKodu"), S(h, "IadeFaturaNo"), h.GetValueOrDefault("IadeFaturaTarihi") as DateTime?);
        // Electronic details are carried over only for e-invoice or e-archive sources copied to
        // the same type.
        if (electronicSource && destination == type)
            data["initialElectronicInfo"] = JsonSerializer.SerializeToNode(electronic, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        // Dinamik numarada kopya artışının kapatıldığı o anki şirket ayarı işlemi yapan
        // istemcide birikmiş değer önbelleği olarak değil, aynı firmanın canlı Sirketler
        // ilgili kaydından okunur; kaynak kimliği, şablon değeri ve sırası bu cevabı değiştirmez.
        using var s = menu.SistemBaglantisiOlustur(); await s.OpenAsync(ct);
        // This company setting is read over a separate system connection outside transaction t,
        // and exactly one row is required.
        var currentCompany = (await Rows(s, null, "SELECT DinamikNumaraSablonuKopyalamaliArttirimDevreDisi FROM dbo.Sirketler WHERE ID=@id", ct, [("@id", menu.AktifSirket.Id)])).Single();
        var dynamicOnSource = h.GetValueOrDefault("DinamikNumaraSablonuId") is not null && h.GetValueOrDefault("DinamikNumaraSablonuId") is not DBNull;
        // Sent only for same-type copies. A source without a template gives templateId 0 and
        // incrementDisabled false; a source with a template gets true when its id is not positive
        // or the company flag is set.
        if (destination == type) data["copyNumbering"] = JsonSerializer.SerializeToNode(new { templateId = (int)N(h, "DinamikNumaraSablonuId"), incrementDisabled = dynamicOnSource && (N(h, "DinamikNumaraSablonuId") <= 0 || Present(currentCompany.GetValueOrDefault("DinamikNumaraSablonuKopyalamaliArttirimDevreDisi"))) });
        // The lifecycle rules are verified again just before the locks are released.
        InvoiceLifecycleSourceRules.Verify();
        await t.CommitAsync(ct);
        return data;
    }

    /// <summary>
    /// The three cost fields always count; EmanetStokEtkisi counts only as -1 without Emanet, and
    /// KomisyonKdvOrani only with zero commission amounts and a rate from 0 to 100.
    /// </summary>
    private static bool SupportedDefaultInvoiceField(Dictionary<string, object?> header, string key) =>
        key is "Maliyet" or "KarZarar" or "MasrafYansitmaTarihi"
        || key == "EmanetStokEtkisi" && !Present(header.GetValueOrDefault("Emanet")) && N(header, key) == -1m
        || key == "KomisyonKdvOrani" && N(header, "KomisyonTutari") == 0m && N(header, "KomisyonKdvTutari") == 0m
            && N(header, key) is >= 0m and <= 100m;

    /// <summary>
    /// Any kind other than sales or purchases throws.
    /// </summary>
    private static string Program(string kind) => kind switch
    {
        "sales" => "2-2-1",
        "purchases" => "3-2-1",
        _ => throw new ArgumentException("Fatura türü geçersiz.")
    };

    /// <summary>
    /// Missing, null and DBNull give 0; any other value is converted with invariant culture and
    /// throws if it is not numeric.
    /// </summary>
    private static decimal N(Dictionary<string, object?> row, string key) => row.TryGetValue(key, out var v) && v is not null and not DBNull ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : 0m;
    /// <summary>
    /// Null and DBNull both give an empty string.
    /// </summary>
    private static string S(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";
    private static string Text(Dictionary<string, object?> row, string key) => S(row, key);
    private static string Str(Dictionary<string, object?> row, string key) => S(row, key);
    // The first non-empty of two columns, e.g. FirmaCariKodu and the older FirmaKodu.
    private static string Key(Dictionary<string, object?> row, string key, string fallback) => S(row, key) is { Length: > 0 } value ? value : S(row, fallback);
    private static InvoiceAmounts Calculate(InvoiceEditInput input) => InvoiceCalculations.Calculate(input);
    private static InvoiceAmounts Amounts(DispatchEditInput input) => DispatchCalculations.Calculate(input);
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, an unrestricted user always passes; otherwise both
    /// the department and the authority code must be empty or allowed.
    /// </summary>
    private static bool RecordInScope(CustomerAccess access, Dictionary<string, object?> row) =>
        access.Unrestricted || (string.IsNullOrEmpty(S(row, "BolumKodu")) || access.Departments.Contains(S(row, "BolumKodu"))) &&
        (string.IsNullOrEmpty(S(row, "YetkiKodu")) || access.Codes.Contains(S(row, "YetkiKodu")));
    /// <summary>
    /// The department is matched by id and the warehouse by code, each falling back to the first
    /// entry; an empty list leaves that header field unchanged.
    /// </summary>
    private static void ApplyDocumentDefaults(Dictionary<string, object?> header, IEnumerable<Dictionary<string, object?>> departments, IEnumerable<Dictionary<string, object?>> warehouses, Dictionary<string, object?> defaults)
    {
        var d = departments.FirstOrDefault(d => S(d, "id") == S(defaults, "AktifBolum")) ?? departments.FirstOrDefault();
        var w = warehouses.FirstOrDefault(w => S(w, "code") == S(defaults, "AktifAmbarKodu")) ?? warehouses.FirstOrDefault();
        if (d is not null) header["BolumKodu"] = d["id"];
        if (w is not null) header["AmbarId"] = w["id"];
    }

    /// <summary>
    /// Strings count when not blank, so "0" is present, while a numeric 0 is not. Dates must fall
    /// after 1900, and values that do not parse as numbers count as present.
    /// </summary>
    private static bool Present(object? value) => value switch
    {
        null or DBNull => false,
        bool b => b,
        string text => !string.IsNullOrWhiteSpace(text),
        DateTime d => d.Year > 1900,
        _ => !decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var number) || number != 0
    };
}
