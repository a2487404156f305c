/*
 * Resolves material prices for one company from price contracts, the dated price list in
 * dbo.Fiyatlar, or the fixed card prices computed by ErpPricingRules, and converts
 * foreign-currency amounts into local currency with rates from dbo.DovizKurlari. Most entry points
 * first compare the SirketKodu of the material, customer and company dictionaries with the
 * service's company code and throw ErpAccessDeniedException on a mismatch. ReadCatalog is the
 * shared price-list lookup: it matches customer codes against wildcard patterns, ranks rows by
 * specificity, and falls back from a variant to the base material. Rate first reads the currency
 * definition and then one rate row. Every query goes through Rows, which uses the constructor's
 * transaction unless the caller passes another.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// ERP fiyat/döviz çözümü; başka şirkete ait kayıtlarla yapılan çağrılar kabul edilmez.
/// </summary>
internal sealed class ErpPricingService(
    SqlConnection connection,
    string companyCode,
    int timeout,
    SqlTransaction? pricingTransaction = null)
{
    private readonly SqlConnection c = connection;
    private readonly string company = companyCode;
    private readonly int timeout = timeout;
    /// <summary>
    /// Default transaction for every query whose caller passes none; it is also handed to
    /// DocumentCurrencyDefaults.Read.
    /// </summary>
    private readonly SqlTransaction? pricingTransaction = pricingTransaction;

    /// <summary>
    /// Price order is: a sales contract for the customer, then a price-list row, then the fixed
    /// card price. A found row may be in a foreign currency and is then converted with the
    /// company's invoice rate type. The Return purpose can short-circuit with the card's first
    /// price, and LabelReprint uses label-specific rules and returns no DefaultCurrency.
    /// </summary>
    internal async Task<ErpPriceQuote> Quote(
        Dictionary<string, object?> material, Dictionary<string, object?>? customer,
        Dictionary<string, object?> company, string kind, DateTime date,
        decimal factor, int scale, CancellationToken ct,
        ErpPricePurpose purpose = ErpPricePurpose.General, int variant = 0)
    {
        // A label reprint is only valid as a plain sales price with no customer and no factor
        // scaling.
        if (purpose == ErpPricePurpose.LabelReprint)
        {
            if (kind != "sales" || customer is not null || factor != 1)
                throw new ArgumentException("Malzeme etiketi fiyat bağlamı geçersiz.");
        }
        // kind must be exactly "sales" or "purchases", and a blank service company code is
        // rejected before any SirketKodu comparison.
        if (kind is not ("sales" or "purchases") || string.IsNullOrWhiteSpace(this.company))
            throw new ArgumentException("Fiyat bağlamı geçersiz.");
        // Because S returns an empty string for a missing key and the service code is non-blank
        // here, a dictionary without SirketKodu fails this check.
        if (S(material, "SirketKodu") != this.company ||
            (customer is not null && S(customer, "SirketKodu") != this.company) ||
            S(company, "SirketKodu") != this.company)
            throw new ErpAccessDeniedException();
        // The returned window is discarded; any exception RateWindow throws for this date stops
        // the quote before a query runs.
        ErpPricingRules.RateWindow(date, 1);
        // N maps a missing or DBNull id to 0, and 0 is then used as the id.
        var materialId = (int)N(material, "MalzemeId");
        var customerId = customer is null ? 0 : (int)N(customer, "CariId");
        // For returns, the card's first sales or purchase price (FiyatSI1 or FiyatAI1) is used as
        // a local price at rate 1. A value of 0 or less falls through to normal resolution.
        if (purpose == ErpPricePurpose.Return)
        {
            var current = N(material, kind == "sales" ? "FiyatSI1" : "FiyatAI1");
            if (current > 0)
            {
                // With rate 1, ConvertToLocal only applies factor and scale.
                var localFixed = ErpPricingRules.ConvertToLocal(current, 1, factor, scale);
                return new ErpPriceQuote(localFixed,
                    "Malzeme kartı iade fiyatı", scale, 1, "TRY", current, 1, null,
                    "Yerel para", factor)
                {
                    DefaultCurrency = await DocumentCurrencyDefaults.Read(
                        this.c, pricingTransaction, this.company, company, kind, date, this.timeout, ct)
                };
            }
        }
        Dictionary<string, object?>? priced = null;
        // Default source label, replaced below when a contract or price-list row supplies the
        // price.
        var source = "Sabit " + (kind == "sales" ? "satış" : "alım") + " fiyatı";
        // Contracts apply only to sales with a customer. The query takes approved type-1 contracts
        // of this company valid on the date and linked to the customer, and the newest detail row
        // (highest Id) wins. The null transaction makes Rows fall back to pricingTransaction.
        if (kind == "sales" && customer is not null)
        {
            var contract = await Rows(this.c, null,
                "SELECT TOP(1) d.* FROM dbo.FİyatSozlesmeDetaylari d WHERE d.MalzemeId=@material AND d.FıyatSozlesmeId IN" +
                "(SELECT s.Id FROM dbo.FiyatSozlesmeleri s WHERE s.SirketKodu=@company AND s.Turu=1 AND s.Onaylandi=1 AND s.BaslangicTarihi<=@date AND s.BitisTarihi>=@date) " +
                "AND d.FıyatSozlesmeId IN(SELECT b.FıyatSozlesmeId FROM dbo.FiyatSozlesmeCariBaglanti b WHERE b.CariId=@customer) ORDER BY d.Id DESC",
                ct, ("@material", materialId), ("@company", this.company), ("@date", date), ("@customer", customerId));
            priced = contract.FirstOrDefault();
            if (priced is not null) source = "Satış fiyat sözleşmesi";
        }
        if (priced is null)
        {
            // A label reprint asks ReadCatalog for rows with an empty payment code only.
            priced = await ReadCatalog(kind, materialId, customer, date, purpose == ErpPricePurpose.LabelReprint, ct, variant: variant);
            if (priced is not null)
                source = "Cari/tarih fiyat kaydı";
        }
        decimal amount;
        // Local-currency defaults (id 1, TRY, rate 1, no rate date) stay in effect for fixed card
        // prices and local-currency rows.
        var currencyId = 1;
        string code = "TRY";
        var rate = 1m;
        DateTime? date1 = null;
        var rateSource = "Yerel para";
        if (priced is not null)
        {
            // A row whose Fiyat key is missing or null is an error rather than a zero price.
            if (priced.GetValueOrDefault("Fiyat") is null) throw new ArgumentException("ERP fiyat kaydında tutar tanımlı değil.");
            amount = N(priced, "Fiyat");
            currencyId = (int)N(priced, "DovizTuru");
            // For a label reprint, a currency id of 0 or less is treated as local. Other purposes
            // reject any id below 1.
            if (purpose == ErpPricePurpose.LabelReprint && currencyId <= 1)
                currencyId = 1;
            else if (currencyId < 1)
                throw new ArgumentException("ERP fiyatının para birimi tanımlı değil.");
            if (currencyId > 1)
            {
                // The company's invoice rate type for the document kind chooses the rate: 1 means
                // selling rate and 0 means buying rate. Any other value, or a missing one, throws,
                // except for a label reprint, which always uses the selling rate and never reads
                // this value.
                var rateColumn = kind == "sales" ? "SatisFaturalariKurTipi" : "AlisFaturalariKurTipi";
                var invoiceRateType = company.GetValueOrDefault(rateColumn);
                if (purpose != ErpPricePurpose.LabelReprint &&
                    (invoiceRateType is null || Convert.ToInt32(invoiceRateType) is not (0 or 1)))
                    throw new ArgumentException("Şirketin fatura kur tipi tanımlı değil; fiyat atanmadı.");
                var sell = purpose == ErpPricePurpose.LabelReprint ||
                    Convert.ToInt32(invoiceRateType) == 1;
                // A label reprint looks back up to 3 days in utility mode; other purposes use a
                // lookback of 1 in the strict range mode.
                rateSource = sell ? "Satış kuru" : "Alış kuru";
                (rate, date1, code) = await Rate(
                    currencyId, date, sell, ct, lookback: purpose == ErpPricePurpose.LabelReprint ? 3 : 1,
                    utilitySource: purpose == ErpPricePurpose.LabelReprint);
            }
        }
        else
            amount = purpose == ErpPricePurpose.LabelReprint
                ? ErpPricingRules.MaterialLabelFixed(material, company)
                : ErpPricingRules.Fixed(material, customer, company, kind);
        // The label path converts with MaterialLabelConvert and ignores factor and scale. When no
        // row was found, amount is the fixed card price and rate is still 1.
        var local = purpose == ErpPricePurpose.LabelReprint
            ? ErpPricingRules.MaterialLabelConvert(amount, rate)
            : ErpPricingRules.ConvertToLocal(amount, rate, factor, scale);
        // Example: a USD row of 12.5 at selling rate 32.1 appends " · USD 12,50000 × satış kuru
        // 32,10000 → TRY", because tr-TR N5 formatting gives five decimals with a comma separator.
        if (currencyId > 1) source += $" · {code} {amount.ToString("N5", CultureInfo.GetCultureInfo("tr-TR"))} × {rateSource.ToLowerInvariant()} {rate.ToString("N5", CultureInfo.GetCultureInfo("tr-TR"))} → TRY";
        // HasCurrencySource is true only when a contract or price-list row supplied the amount.
        var q = new ErpPriceQuote(local, source, scale, currencyId, code, amount, rate, date1,
                                  rateSource, factor)
        { HasCurrencySource = priced is not null };
        q.DefaultCurrency = purpose == ErpPricePurpose.LabelReprint ? null
            : await DocumentCurrencyDefaults.Read(
                this.c, pricingTransaction, this.company, company, kind, date, this.timeout, ct);
        return q;
    }

    /// <summary>
    /// Returns the highest-ranked active dbo.Fiyatlar row for this company, material, kind and date
    /// whose customer-code patterns match the customer. With strict, two rows are fetched so that
    /// an ambiguous tie can be detected. currencyType restricts DovizTuru, and a variant with no
    /// row falls back to the base material.
    /// </summary>
    private async Task<Dictionary<string, object?>?> ReadCatalog(
        string kind, int materialId, Dictionary<string, object?>? customer, DateTime date,
        bool emptyPayment, CancellationToken ct, bool strict = false,
        int variant = 0, SqlTransaction? transaction = null, int? currencyType = null)
    {
        // @type is 0 for sales and 1 for purchases.
        var args = new List<(string, object?)> { ("@material", materialId), ("@company", this.company),
            ("@date", date), ("@type", kind == "sales" ? 0 : 1), ("@variant", variant) };
        // emptyPayment keeps only rows whose OdemeKodu is null or empty.
        var filter = emptyPayment ? " AND (OdemeKodu IS NULL OR OdemeKodu=N'')" : "";
        foreach (var (column, key) in new[]
        {
            ("CariKodu", "Kodu"), ("CariGrupKodu", "GrupKodu"),
            ("CariAltGrupKodu", "AltGrupKodu"), ("CariOzelKod1", "Ozelkod1"),
            ("CariOzelKod2", "Ozelkod2"), ("CariOzelKod3", "Ozelkod3"),
            ("CariOzelKod4", "Ozelkod4"), ("CariOzelKod5", "Ozelkod5")
        })
        {
            // Parameter names continue from the five fixed arguments, so they run from @match5 to
            // @match12. Each row column is a pattern in which '*' becomes SQL '%'. For example,
            // CariGrupKodu "A*" becomes "A%" and matches customer group "A12". A null customer
            // passes empty strings, so only rows with empty or wildcard-only columns match.
            var name = "@match" + args.Count;
            args.Add((name, customer is null ? "" : S(customer, key)));
            filter += " AND " + name + " LIKE REPLACE(" + column + ",'*','%')";
        }
        if (currencyType is not null)
        {
            args.Add(("@currency", currencyType));
            filter += " AND DovizTuru=@currency";
        }
        // The descending sort ranks rows by customer code first, then subgroup, then group, and
        // the highest ID breaks remaining ties. Only one row is fetched unless strict needs a
        // second for the tie check.
        var rows = await Rows(c, transaction,
            "SELECT TOP(" + (strict ? 2 : 1) +
            ") * FROM dbo.Fiyatlar WHERE Turu=@type AND SirketKodu=@company AND MalzemeId=@material AND Aktif=1 " +
            "AND ((@variant>0 AND VaryantTablosuId=@variant) OR (@variant=0 AND (VaryantTablosuId=0 OR VaryantTablosuId IS NULL))) " +
            "AND BaslangicTarihi<=@date AND BitisTarihi>=@date" + filter +
            " ORDER BY CariKodu DESC,CariAltGrupKodu DESC,CariGrupKodu DESC,ID DESC",
            ct, [.. args]);
        // Two top rows with equal customer, subgroup and group codes but a different price or
        // currency cannot be ranked, so a 409 CardRuleException is thrown. Equal-price ties are
        // accepted and the first row is returned.
        if (strict && rows.Count == 2 && new[] { "CariKodu", "CariAltGrupKodu", "CariGrupKodu" }
            .All(key => S(rows[0], key) == S(rows[1], key)) &&
            (N(rows[0], "Fiyat") != N(rows[1], "Fiyat") ||
             N(rows[0], "DovizTuru") != N(rows[1], "DovizTuru")))
            throw new CardRuleException("Aynı öncelikte farklı fiyat kayıtları var; fiyat tanımlarını kontrol edin.", 409, null);
        // The recursive call passes variant 0, so at most one extra query runs, and it keeps the
        // strict, payment, currency and transaction settings.
        return rows.FirstOrDefault()
            // Varyant fiyatı yoksa ana malzeme fiyatı geçerli kabul edilir.
            ?? (variant > 0
                ? await ReadCatalog(kind, materialId, customer, date, emptyPayment, ct, strict, 0, transaction, currencyType)
                : null);
    }

    /// <summary>
    /// Price-list lookup without customer matching. For sales it uses empty-payment rows, and for
    /// local purchases it uses only currency-1 rows. With no row, sales use the label fixed price
    /// and purchases use a card purchase price chosen by the company's purchase list type. Foreign
    /// rows are multiplied by a rate.
    /// </summary>
    internal async Task<decimal> ClassicStock(
        Dictionary<string, object?> material, Dictionary<string, object?> company,
        bool sales, bool localPurchase, DateTime date, SqlTransaction? transaction,
        CancellationToken ct)
    {
        var kind = sales ? "sales" : "purchases";
        var row = await ReadCatalog(kind, (int)N(material, "MalzemeId"), null, date, sales,
            ct, transaction: transaction, currencyType: !sales && localPurchase ? 1 : null);
        if (row is null)
        {
            if (sales)
                return ErpPricingRules.MaterialLabelFixed(material, company);
            var purchaseList = (int)N(company, "AlisFiyatListesiTipi");
            // N would turn a missing or DBNull list type into 0, which means "first stocked
            // price". This line forces the default to list 1 instead.
            if (company.GetValueOrDefault("AlisFiyatListesiTipi") is null or DBNull) purchaseList = 1;
            // List type 0 scans indexes 1 to 5 and returns FiyatA{i} for the first FiyatS{i} above
            // 0. For example, FiyatS1=0 and FiyatS2=5 returns FiyatA2. An absent or null key ends
            // the scan with 0.
            if (purchaseList == 0)
            {
                for (var i = 1; i <= 5; i++)
                {
                    if (material.GetValueOrDefault("FiyatS" + i) is null) break;
                    if (N(material, "FiyatS" + i) > 0)
                        return N(material, "FiyatA" + i);
                }
                return 0;
            }
            // Types 1 to 5 read FiyatA1 to FiyatA5; any other value gives 0.
            return purchaseList is >= 1 and <= 5 ? N(material, "FiyatA" + purchaseList) : 0;
        }
        var amount = N(row, "Fiyat");
        var currencyId = (int)N(row, "DovizTuru");
        if (currencyId == 1) return amount;
        // Sales use the selling rate and purchases the buying rate, with a 3-day utility lookback.
        // A missing currency or rate (ArgumentException from Rate) yields 0 instead of failing the
        // caller.
        try
        {
            var (rate, _, _) = await Rate(currencyId, date, sales, ct, lookback: 3, utilitySource: true, transaction);
            return amount * rate;
        }
        catch (ArgumentException) { return 0; }
    }

    /// <summary>
    /// An explicit transaction takes precedence over the constructor's. The connection parameter
    /// shadows the field, so callers choose which connection runs the query.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(
        SqlConnection c, SqlTransaction? transaction, string sql, CancellationToken ct,
        params (string Name, object? Value)[] args)
        => SqlRowReader.Read(c, transaction ?? pricingTransaction, sql, this.timeout, ct, args);
    /// <summary>
    /// Missing, null and DBNull values become 0. Other values are converted with the invariant
    /// culture, and text that is not numeric makes Convert.ToDecimal throw.
    /// </summary>
    private static decimal N(Dictionary<string, object?> row, string key)
        => row.GetValueOrDefault(key) is null or DBNull ? 0 : Convert.ToDecimal(row[key], CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing or null value becomes an empty string, so comparisons against it never throw.
    /// </summary>
    private static string S(Dictionary<string, object?> row, string key)
        => Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Reads the currency's central bank code and KurDovizTuru. A KurDovizTuru of 1 returns rate 1
    /// with no date and skips the rate query. Otherwise one rate row inside the window is returned,
    /// and a missing row or a rate of 0 or less throws ArgumentException.
    /// </summary>
    internal async Task<(decimal Rate, DateTime? Date, string Code)> Rate(
        int currencyId, DateTime date, bool selling, CancellationToken ct,
        int lookback = 1, bool utilitySource = false, SqlTransaction? transaction = null)
    {
        var window = ErpPricingRules.RateWindow(date, lookback);
        var currency = (await Rows(this.c, transaction,
                "SELECT TOP(1) [MerkezBankasıKodu] code,KurDovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct,
                ("@id", currencyId))).SingleOrDefault()
            ?? throw new ArgumentException("ERP döviz türü bulunamadı; fiyat atanmadı.");
        var currencyCode = S(currency, "code");
        // A blank central bank code is replaced by a generic label with the id, for example "Döviz
        // 3".
        if (string.IsNullOrWhiteSpace(currencyCode)) currencyCode = "Döviz " + currencyId;
        if (N(currency, "KurDovizTuru") == 1) return (1, null, currencyCode);
        var day = date.Date;
        var rateColumn = selling ? "SatisKuru" : "AlisKuru";
        // With utilitySource, a weekend date accepts only the exact day or the window start. A
        // weekday accepts the day or any date from the start up to the day. Otherwise the range is the day or
        // [start, end).
        string timePredicate = utilitySource
            ? (day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday
                ? "(Tarih=@day OR Tarih=@start)"
                : "(Tarih=@day OR (Tarih>=@start AND Tarih<=@day))")
            : "(Tarih=@day OR (Tarih>=@start AND Tarih<@end))";
        // Utility mode prefers a row dated exactly on the day and then takes the latest date;
        // strict mode takes the latest date in range.
        var order = utilitySource
            ? "CASE WHEN Tarih=@day THEN 0 ELSE 1 END,Tarih DESC"
            : "Tarih DESC";
        // @end is used only by the non-utility predicate. On weekends it is moved to one day after
        // the window start, so the range then reaches no further than that day.
        var rows = await Rows(this.c, transaction,
            $"SELECT TOP(1) [{rateColumn}] rate,Tarih date FROM dbo.DovizKurlari WHERE SirketKodu=@company AND DovizTuru=@currency AND {timePredicate} ORDER BY {order}", ct,
            ("@company", this.company), ("@currency", currencyId), ("@day", day), ("@start", window.Start),
            ("@end", day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday ? window.Start.AddDays(1) : window.End));
        var rowValue = rows.FirstOrDefault();
        if (rowValue is null || N(rowValue, "rate") <= 0)
            throw new ArgumentException($"{currencyCode} için {day:dd.MM.yyyy} tarihinde geçerli {(selling ? "satış" : "alış")} kuru bulunamadı. Fiyat atanmadı.");
        // The row's own date is returned so callers can show which day's rate was applied.
        return (N(rowValue, "rate"), (DateTime)rowValue["date"]!, currencyCode);
    }

    /// <summary>
    /// With a customer, this delegates to OrderControlQuote. Without one, it uses a customerless
    /// sales price-list row with a positive price, or else the fixed card price. The quote carries
    /// the nominal amount at rate 1 with scale 28 and no conversion. The source is "Tanımsız" when
    /// neither gives a positive price.
    /// </summary>
    internal async Task<ErpPriceQuote> InvoiceControlQuote(
        Dictionary<string, object?> material, Dictionary<string, object?>? customer,
        Dictionary<string, object?> company, DateTime date, int variant,
        SqlTransaction? tx, CancellationToken ct)
    {
        if (customer is not null)
            return await OrderControlQuote(material, customer, company, date, variant, tx, ct);
        if (S(material, "SirketKodu") != this.company || S(company, "SirketKodu") != this.company)
            throw new ErpAccessDeniedException();
        var row = await ReadCatalog("sales", (int)N(material, "MalzemeId"), null, date,
            false, ct, variant: variant, transaction: tx);
        var stored = row is not null && N(row, "Fiyat") > 0
            ? N(row, "Fiyat")
            : ErpPricingRules.Fixed(material, null, company, "sales");
        var source = row is not null && N(row, "Fiyat") > 0 ? "Fiyat Listesi" :
            stored > 0 ? "Sabit Fiyat" : "Tanımsız";
        // The currency id comes from the row whenever one was found, even when the fixed card
        // price supplied the amount.
        return new ErpPriceQuote(stored, source, 28, row is null ? 1 : (int)N(row, "DovizTuru"),
            "", stored, 1, null, "Nominal fiyat", 1);
    }

    /// <summary>
    /// For a customer, the newest valid contract detail is tried first, then a sales price-list
    /// row, then the fixed card price. A contract or list row is used only if its price is
    /// positive. The amount is returned nominally at rate 1, unconverted.
    /// </summary>
    internal async Task<ErpPriceQuote> OrderControlQuote(
        Dictionary<string, object?> material, Dictionary<string, object?>? customer,
        Dictionary<string, object?> company, DateTime date, int variant,
        SqlTransaction? transaction, CancellationToken ct)
    {
        if (S(material, "SirketKodu") != this.company ||
            customer is not null && S(customer, "SirketKodu") != this.company ||
            S(company, "SirketKodu") != this.company)
            throw new ErpAccessDeniedException();
        var materialId = (int)N(material, "MalzemeId");
        var contract = customer is null ? null : await Rows(this.c, transaction,
            "SELECT TOP(1) d.* FROM dbo.FİyatSozlesmeDetaylari d WHERE d.MalzemeId=@material AND d.FıyatSozlesmeId IN" +
            "(SELECT s.Id FROM dbo.FiyatSozlesmeleri s WHERE s.SirketKodu=@company AND s.Turu=1 AND s.Onaylandi=1 AND s.BaslangicTarihi<=@date AND s.BitisTarihi>=@date) " +
            "AND d.FıyatSozlesmeId IN(SELECT b.FıyatSozlesmeId FROM dbo.FiyatSozlesmeCariBaglanti b WHERE b.CariId=@customer) ORDER BY d.Id DESC",
            ct, ("@material", materialId), ("@company", this.company), ("@date", date), ("@customer", (int)N(customer, "CariId")));
        var row = contract?.FirstOrDefault();
        var source = "Sözleşme";
        // The source is set to "Fiyat Listesi" before knowing whether the lookup succeeds; the
        // check below overwrites it when no positive list price exists.
        if (row is null || N(row, "Fiyat") <= 0)
        {
            row = await ReadCatalog("sales", materialId, customer, date, false, ct,
                variant: variant, transaction: transaction);
            source = "Fiyat Listesi";
        }
        var stored = row is not null && N(row, "Fiyat") > 0
            ? N(row, "Fiyat")
            : ErpPricingRules.Fixed(material, customer, company, "sales");
        if (row is null || N(row, "Fiyat") <= 0)
            source = stored > 0 ? "Sabit Fiyat" : "Tanımsız";
        return new ErpPriceQuote(stored, source, 28, row is null ? 1 : (int)N(row, "DovizTuru"),
            "", stored, 1, null, "Nominal fiyat", 1);
    }

    /// <summary>
    /// Uses only a customer-matched sales price-list row, with no contract or fixed-price fallback,
    /// so no row gives 0. With vatIncluded, the material's Kdv percentage is added; for example,
    /// 200 with Kdv 20 gives 240.
    /// </summary>
    internal async Task<decimal> OrderImportQuote(
        Dictionary<string, object?> material, Dictionary<string, object?> customer,
        Dictionary<string, object?> company, bool vatIncluded,
        DateTime date, SqlTransaction? transaction, CancellationToken ct)
    {
        if (S(material, "SirketKodu") != this.company || S(customer, "SirketKodu") != this.company ||
            S(company, "SirketKodu") != this.company)
            throw new ErpAccessDeniedException();
        var row = await ReadCatalog("sales", (int)N(material, "MalzemeId"), customer, date, false, ct,
            transaction: transaction);
        var amount = row is null ? 0 : N(row, "Fiyat");
        return vatIncluded ? amount + amount / 100m * N(material, "Kdv") : amount;
    }

    /// <summary>
    /// Compares against a customerless, empty-payment, local-currency (1) sales row, and otherwise
    /// returns the label fixed price.
    /// </summary>
    internal async Task<decimal> OrderImportComparison(
        Dictionary<string, object?> material, Dictionary<string, object?> company,
        DateTime date, SqlTransaction? transaction, CancellationToken ct)
    {
        if (S(material, "SirketKodu") != this.company || S(company, "SirketKodu") != this.company)
            throw new ErpAccessDeniedException();
        var row = await ReadCatalog("sales", (int)N(material, "MalzemeId"), null, date, true,
            ct, currencyType: 1, transaction: transaction);
        return row is null ? ErpPricingRules.MaterialLabelFixed(material, company) : N(row, "Fiyat");
    }

    /// <summary>
    /// Both production entry points share ProductionCatalogPrice and differ only in the list kind.
    /// </summary>
    internal Task<decimal> ProductionPurchase(Dictionary<string, object?> material, DateTime date,
        CancellationToken ct) => ProductionCatalogPrice("purchases", material, date, ct);
    internal Task<decimal> ProductionSale(Dictionary<string, object?> material, DateTime date,
        CancellationToken ct) => ProductionCatalogPrice("sales", material, date, ct);

    /// <summary>
    /// Uses a strict customerless lookup on the date truncated to midnight, so conflicting ties
    /// throw. No row gives 0, and the row's price is returned without currency conversion.
    /// </summary>
    private async Task<decimal> ProductionCatalogPrice(
        string kind, Dictionary<string, object?> material, DateTime date, CancellationToken ct)
    {
        if (S(material, "SirketKodu") != this.company) throw new ErpAccessDeniedException();
        var row = await ReadCatalog(kind, (int)N(material, "MalzemeId"), null, date.Date, false, ct, strict: true);
        return row is null ? 0 : N(row, "Fiyat");
    }

    internal async Task<decimal> ProductTreePurchase(Dictionary<string, object?> material, DateTime date,
        CancellationToken ct)
    {
        // Same strict purchase lookup as ProductionPurchase, but the date keeps its time part.
        if (S(material, "SirketKodu") != this.company) throw new ErpAccessDeniedException();
        var row = await ReadCatalog("purchases", (int)N(material, "MalzemeId"), null, date, false, ct, strict: true);
        return row is null ? 0 : N(row, "Fiyat");
    }

    /// <summary>
    /// A non-positive factor is rejected with the same access exception as a company mismatch. The
    /// price comes from a customerless purchase-list row, or else from the fixed card price. A
    /// foreign row is converted with the buying rate in utility mode, using fallbackDays as the
    /// lookback. The result is price × rate × factor; for example, 10 at rate 30 with factor 2
    /// gives 600.
    /// </summary>
    internal async Task<decimal> RequestPurchasePrice(
        Dictionary<string, object?> material, Dictionary<string, object?> company,
        DateTime date, decimal factor, CancellationToken ct, int fallbackDays = 3)
    {
        if (S(material, "SirketKodu") != this.company || S(company, "SirketKodu") != this.company || factor <= 0)
            throw new ErpAccessDeniedException();
        var sourceCompany = company;
        var listType = company.GetValueOrDefault("AlisFiyatListesiTipi");
        // List type 0 is resolved here to the first index with a positive FiyatS value, or -1 when
        // none qualifies, before ErpPricingRules.Fixed sees it.
        if (listType is not null && listType is not DBNull && Convert.ToInt32(listType) == 0)
        {
            var selected = -1;
            for (var i = 1; i <= 5; i++)
            {
                var stock = material.GetValueOrDefault("FiyatS" + i);
                if (stock is null || stock is DBNull) break;
                if (N(material, "FiyatS" + i) > 0)
                {
                    selected = i;
                    break;
                }
            }
            // A copy is modified, so the caller's company dictionary keeps its original list type.
            sourceCompany = new Dictionary<string, object?>(company) { ["AlisFiyatListesiTipi"] = selected };
        }
        var row = await ReadCatalog("purchases", (int)N(material, "MalzemeId"), null, date, false, ct);
        var price = row is null
            ? ErpPricingRules.Fixed(material, null, sourceCompany, "purchases")
            : N(row, "Fiyat");
        var rate = 1m;
        // A row with DovizTuru 0 or missing reaches the conversion branch and throws; the
        // fixed-price path keeps rate 1.
        if (row is not null && N(row, "DovizTuru") != 1)
        {
            var currency = (int)N(row, "DovizTuru");
            if (currency <= 0) throw new ArgumentException("Alış fiyatının döviz türü tanımlı değil.");
            (rate, _, _) = await Rate(currency, date, false, ct, fallbackDays, utilitySource: true);
        }
        return price * rate * factor;
    }

    /// <summary>
    /// Looks up a customerless or wildcard-customer sales row with an empty payment code. The
    /// lookup is strict unless ncr is set, and scale or ncr restricts it to local-currency rows.
    /// With no row, or with ncr and a zero price, the label fixed price is returned; other foreign
    /// rows are converted with the selling rate over a 3-day utility lookback.
    /// </summary>
    internal async Task<decimal> RetailTransferPrice(
        Dictionary<string, object?> material, Dictionary<string, object?> company,
        bool scale, DateTime date, SqlTransaction? transaction, CancellationToken ct,
        bool ncr = false)
    {
        if (S(material, "SirketKodu") != this.company || S(company, "SirketKodu") != this.company)
            throw new ErpAccessDeniedException();
        // The literal '*' values are matched against the row patterns, so code, group and subgroup
        // columns must accept '*', for example by being '*' themselves. The special-code keys are
        // absent here, so those columns must be empty or wildcard-only.
        var customer = scale ? new Dictionary<string, object?>
        {
            ["Kodu"] = "*", ["GrupKodu"] = "*", ["AltGrupKodu"] = "*"
        } : null;
        var row = await ReadCatalog("sales", (int)N(material, "MalzemeId"), customer, date,
            true, ct, strict: !ncr, currencyType: scale || ncr ? 1 : null,
            transaction: transaction);
        if (row is null || (ncr && N(row, "Fiyat") == 0))
            return ErpPricingRules.MaterialLabelFixed(material, company);
        var amount = N(row, "Fiyat");
        var currencyId = (int)N(row, "DovizTuru");
        if (currencyId == 1) return amount;
        var (rate, _, _) = await Rate(currencyId, date, true, ct, lookback: 3, utilitySource: true, transaction);
        return amount * rate;
    }
}
