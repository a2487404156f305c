/*
 * Fetches sales invoices or waybills for a date range over SOAP and maps each one, with its
 * customer and item records, into VisionPlusDocument values. Login must run first: it stores the
 * authorization key that Credentials sends, with company and branch from the profile, on every
 * later search. List runs one document search, then looks up each distinct customer and item code
 * once, caching the replies for that call only. A document whose mapping fails is still returned,
 * with zero totals, no lines and the failure message in its last field.
 */
using System.Globalization;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class VisionPlusClient(IntegrationSoapClient soap, Dictionary<string, object> profile)
{
    private static readonly XNamespace Auth = "http://vpservice/authorization";
    private static readonly XNamespace Sales = "http://tempuri.org/";
    private static readonly XNamespace Idea = "http://ideaservice/";
    private string key = "";
    /// <summary>
    /// Profile keys carry a "VisionPlus" prefix, so P("Company") reads "VisionPlusCompany".
    /// </summary>
    private string P(string field) => MelratorStore.S(profile, "VisionPlus" + field);

    /// <summary>
    /// Matches child elements by local name only, so the namespace used in a reply does not matter.
    /// </summary>
    private static XElement? E(XElement root, string name) => root.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    private static string S(XElement root, string name) => E(root, name)?.Value ?? "";
    /// <summary>
    /// An empty or absent optional field yields 0. An empty required field, malformed text or an
    /// out-of-range value becomes VisionPlusMappingException, which List turns into an error entry
    /// for that document instead of stopping the listing.
    /// </summary>
    private static decimal N(XElement root, string name, bool required = true)
    {
        var raw = S(root, name);
        if (raw == "" && !required) return 0m;
        try { return System.Xml.XmlConvert.ToDecimal(raw); }
        catch (FormatException) { throw new VisionPlusMappingException("VisionPlus sayısal alanı okunamadı: " + name); }
        catch (OverflowException) { throw new VisionPlusMappingException("VisionPlus sayısal alanı sınırı aşıyor: " + name); }
    }
    /// <summary>
    /// Key is empty until Login succeeds, so these headers are only meaningful after Login.
    /// </summary>
    private XElement[] Credentials(XNamespace ns) => [new(ns + "AuthorizationKey", key), new(ns + "ActiveCompany", P("Company")), new(ns + "ActiveBranch", P("Branch"))];
    internal async Task Login(CancellationToken ct)
    {
        // All eight connection fields must be non-empty before any network call is made, otherwise
        // 409.
        if (new[] { "UserName", "Password", "Company", "Branch", "AuthServiceUrl", "CustomerServiceUrl", "ItemServiceUrl", "SalesServiceUrl" }.Any(f => P(f) == "")) throw new CardRuleException("Şirket kartındaki VisionPlus bağlantı alanlarını tamamlayın.", 409, null);
        key = (await soap.CallIn(P("AuthServiceUrl"), Auth.NamespaceName, "GetAuthorizationKey", ct, new XElement(Auth + "UserName", P("UserName")), new XElement(Auth + "Password", P("Password")))).Value;
        if (string.IsNullOrWhiteSpace(key)) throw new CardRuleException("VisionPlus yetkilendirme anahtarı alınamadı.", 422, null);
    }
    /// <summary>
    /// Returns the discount as a percentage of net, capped at 100, and 0 when net is zero. For
    /// example, discount 15 on net 60 gives 25, and discount 80 on net 60 gives 100.
    /// </summary>
    internal static decimal DiscountRate(decimal discount, decimal net) => net == 0 ? 0 : Math.Min(100m, discount / net * 100m);

    internal async Task<VisionPlusDocument[]> List(int mode, DateTime start, DateTime end, CancellationToken ct)
    {
        // Mode 0 searches invoices and modes 1 and 2 search waybills. The start year must be at
        // least 1753, the end year at most 9998, and end must not be before start.
        if (mode is < 0 or > 2 || start.Year < 1753 || end.Year > 9998 || end < start) throw new ArgumentException("VisionPlus tür veya tarih aralığı geçersiz.");
        // BeginDate is cut to midnight, while EndDate keeps its time of day.
        var xml = await soap.CallIn(P("SalesServiceUrl"), Sales.NamespaceName, mode == 0 ? "SalesInvoiceSearch" : "SalesWaybillSearch", ct,
            [VisionPlusSearchSchema.Create(Sales, "InvoiceSearchParameter", new Dictionary<string, object?> { ["BeginDate"] = start.Date, ["EndDate"] = end }), .. Credentials(Sales)]);
        var docs = xml.Elements().Where(e => e.Name.LocalName == "InvoiceParameter").ToArray();
        // More than 10000 documents aborts the whole call with 409 instead of returning a partial
        // list.
        if (docs.Length > 10000) throw new CardRuleException("VisionPlus liste sınırı aşıldı. Tarih aralığını daraltın.", 409, null);
        // Null is cached when a customer search finds nothing, so that code is searched only once.
        // Such documents fall back to the raw CustomerId, with an empty title and tax number.
        var parties = new Dictionary<string, XElement?>();
        var itemCache = new Dictionary<string, XElement[]>();
        var result = new List<VisionPlusDocument>();
        foreach (var d in docs) try
        {
            var customer = S(d, "CustomerId");
            if (!parties.TryGetValue(customer, out var c))
            {
                var partyXml = await soap.CallIn(P("CustomerServiceUrl"), Idea.NamespaceName, "CustomerSearch", ct, [VisionPlusSearchSchema.Create(Idea, "CustomerSearchParameter", new Dictionary<string, object?> { ["Code"] = customer }), .. Credentials(Idea)]);
                c = partyXml.Elements().FirstOrDefault(e => e.Name.LocalName == "CustomerParameter");
                parties[customer] = c;
            }
            var lines = new List<VisionPlusLine>();
            foreach (var line in E(d, "Lines")?.Elements() ?? [])
            {
                // This local shadows the key field; Credentials still reads the field.
                var key = S(line, "ItemId");
                if (!itemCache.TryGetValue(key, out var matches))
                {
                    var itemXml = await soap.CallIn(P("ItemServiceUrl"), Idea.NamespaceName, "ItemSearch", ct, [VisionPlusSearchSchema.Create(Idea, "ItemSearchParameter", new Dictionary<string, object?> { ["Code"] = key }), .. Credentials(Idea)]);
                    matches = itemXml.Elements().Where(e => e.Name.LocalName == "ItemParameter").ToArray();
                    itemCache[key] = matches;
                }
                // An item code with zero or several matches fails the whole document, not just
                // this line.
                if (matches.Length != 1) throw new VisionPlusMappingException("VisionPlus malzeme eşlemesi tekil değil: " + key);
                var it = matches[0];
                // Both discount rates are measured against the line's NetTotal. The last argument
                // keeps the line's leaf elements as name/value pairs.
                lines.Add(new VisionPlusLine(key, S(it, "Description1"), E(it, "Barcodes")?.Elements().FirstOrDefault() is { } bc ? S(bc, "Barcode") : "", S(line, "UnitId"), N(line, "ConvFact2"), N(line, "InvoiceQuantity"), N(line, "Price"), N(line, "VatRate"), DiscountRate(N(line, "TotalItemDiscount", false), N(line, "NetTotal", false)), DiscountRate(N(line, "TotalOtherDiscount", false), N(line, "NetTotal", false)), line.Elements().Where(e => !e.HasElements).ToDictionary(e => e.Name.LocalName, e => e.Value)));
            }
            if (lines.Count == 0) throw new VisionPlusMappingException("VisionPlus belgesinde aktarılacak kalem bulunamadı.");
            var dateNode = E(d, "DocumentDate");
            // RoundtripKind keeps a UTC or offset marker in the parsed date.
            if (dateNode == null || !DateTime.TryParse(dateNode.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)) throw new VisionPlusMappingException("VisionPlus belge tarihi okunamadı.");
            // Only the first customer location's leaf fields are kept. Numbers come from
            // result.Count + 1, so they run 1, 2, 3 across both success and error entries.
            var raw = c == null ? null : E(c, "CustomerLocations")?.Elements().FirstOrDefault(); result.Add(new VisionPlusDocument(result.Count + 1, mode, S(d, "InvoiceNumber"), S(d, "DocumentNumber"), date, S(d, "CurrencyId"), S(d, "Description1"), S(d, "DocumentTime"), c == null ? customer : S(c, "Code"), c == null ? "" : S(c, "CommercialTitle"), c == null ? "" : S(c, "TaxNumber"), S(d, "RepresentativeId"), S(d, "PaymentPeriodId"), N(d, "GrossTotal"), N(d, "NetTotal"), N(d, "TotalDiscount"), N(d, "TotalVat"), raw?.Elements().Where(e => !e.HasElements).ToDictionary(e => e.Name.LocalName, e => e.Value) ?? [], lines.ToArray(), ""));
        }
        catch (VisionPlusMappingException ex) { DateTime.TryParse(S(d, "DocumentDate"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d0); result.Add(new VisionPlusDocument(result.Count + 1, mode, S(d, "InvoiceNumber"), S(d, "DocumentNumber"), d0, S(d, "CurrencyId"), S(d, "Description1"), S(d, "DocumentTime"), S(d, "CustomerId"), "", "", S(d, "RepresentativeId"), S(d, "PaymentPeriodId"), 0m, 0m, 0m, 0m, [], [], ex.Message)); }
        return result.ToArray();
    }
}
