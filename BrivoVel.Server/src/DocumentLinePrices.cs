/*
 * Returns one document-line price, or a batch of price or stock facts, chosen by the request's
 * action string. Read checks the input, loads the material and an optional customer through an
 * order read store, and checks both against the caller's access scope before any action runs. The
 * batch actions and the history actions return their readers' results directly. The other actions
 * compute a single decimal, scaled by the resolved unit factor, and return it as an
 * invariant-culture string. Map exposes one POST endpoint that picks a service by document family
 * and turns access, argument and card-rule exceptions into 403 and 400 responses.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

static class DocumentLinePrices
{
    internal static async Task<object> Read(SqlConnection c, string company, CustomerAccess access, Dictionary<string, object> policy,
        ErpDatabaseSettings settings, DocumentLinePriceInput input, string table, int priceType, ErpPricePurpose purpose, CancellationToken ct)
    {
        // DocumentId and CustomerId may be zero, but MaterialId must be positive. The year must
        // fall between 1753 and 9998, and an empty action is rejected.
        if (input.DocumentId < 0 || input.MaterialId <= 0 || input.CustomerId < 0 ||
            input.Date is { Year: < 1753 or >= 9999 } || string.IsNullOrEmpty(input.Action))
            throw new ArgumentException("Fiyat seçiminin belge, malzeme veya tarihi geçersiz.");

        var readerStore = new OrderCommandReadStore(c, company, access, settings.CommandTimeoutSeconds);
        var material = await readerStore.Material(input.MaterialId, ct);
        EnsureAccess(material, false);
        // A CustomerId of zero means no customer. In that case customer stays null, and any action
        // starting with "customer-" is rejected further down.
        var customer = input.CustomerId > 0 ? await readerStore.Customer(input.CustomerId, ct) : null;
        if (customer != null) EnsureAccess(customer, true);

        if (input.Action == "stock-facts")
        {
            // The dispatch billing context is accepted only for the BelgeDetaylari table.
            if (input.DispatchBilling is not null && table != "BelgeDetaylari")
                throw new ArgumentException("Bu belge ailesinde irsaliye faturalama bağlamı kullanılamaz.");
            var keys = input.StockKeys ?? [];
            // Between 1 and 1000 keys are allowed. A warehouse must be non-null and at most 100
            // characters, so an empty warehouse passes.
            if (keys.Length is < 1 or > 1000 || keys.Any(k => k.MaterialId <= 0 || k.Warehouse is null || k.Warehouse.Length > 100))
                throw new ArgumentException("Stok bilgileri için 1–1000 geçerli malzeme/ambar seçin.");
            await DocumentMeasurementReader.Read(c, null, company, access, keys.Select(k => k.MaterialId), settings.CommandTimeoutSeconds, ct);
            // For order and quote tables, the document date is replaced by the current UTC time
            // plus three hours before the facts are read.
            var factInput = table is "SiparisDetaylari" or "TeklifDetaylari"
                ? input with { Date = DateTime.UtcNow.AddHours(3) }
                : input;
            return await DocumentLineStockFacts.Read(c, company, access, factInput, settings.CommandTimeoutSeconds, ct, table == "BelgeDetaylari");
        }
        if (input.Action == "facts")
        {
            // When no MaterialIds list is sent, the single MaterialId is used as a one-item batch.
            var ids = input.MaterialIds ?? [input.MaterialId];
            if (ids.Length is < 1 or > 1000 || ids.Any(id => id <= 0))
                throw new ArgumentException("Fiyat bilgileri için 1–1000 malzeme seçin.");
            await DocumentMeasurementReader.Read(c, null, company, access, ids, settings.CommandTimeoutSeconds, ct);
            return await DocumentLinePriceFacts.Read(c, company, access, ids, input.CustomerId, settings.CommandTimeoutSeconds, ct, input.Fields);
        }

        // Builds a throwaway invoice line that carries only the material, requested unit, unit
        // sequence and unit factor. The factor it resolves scales every per-unit price computed
        // below.
        var unit = InvoiceUnits.Resolve(material, new InvoiceLineInput(0, input.MaterialId, input.Unit, 1, 0, 0, new decimal[6], "",
            input.UnitSequence, input.UnitFactor));
        var selected = input.Action;
        if (selected.StartsWith("customer-", StringComparison.Ordinal) && customer is null)
            throw new ArgumentException("Cari hesap seçin.");

        // Customer variants pass the customer id, and the others pass 0. The "purchases" suffix
        // selects purchase history.
        if (selected is "history-sales" or "history-purchases" or "customer-history-sales" or "customer-history-purchases")
            return await readerStore.PriceHistory(input.MaterialId, selected.EndsWith("purchases", StringComparison.Ordinal),
                selected.StartsWith("customer-", StringComparison.Ordinal) ? input.CustomerId : 0, ct);

        // "fixed-1" through "fixed-5" select a card price type. Anything else, such as "fixed-6"
        // or "fixed-x", falls through to the final throw.
        decimal value;
        if (selected is "defined-sales" or "defined-purchases")
        {
            var pricing = new ErpPricingService(c, company, settings.CommandTimeoutSeconds, null);
            var quote = await pricing.Quote(material, customer, policy, selected == "defined-sales" ? "sales" : "purchases",
                input.Date, unit.Factor, await ErpPricePrecision.Read(c, table, ct), ct, purpose);
            value = quote.Price;
        }
        else if (selected.StartsWith("fixed-", StringComparison.Ordinal) && int.TryParse(selected.AsSpan(6), out var fixedType) && fixedType is >= 1 and <= 5)
            value = InvoiceLineCommandRules.CardPrice(priceType, fixedType, material, unit.Factor, await ErpPricePrecision.Read(c, table, ct));
        else if (selected is "last-sales" or "last-purchases" or "customer-last-sales" or "customer-last-purchases")
        {
            var purchases = selected.EndsWith("purchases", StringComparison.Ordinal);
            var row = await readerStore.LastPriceLine(input.MaterialId, purchases,
                selected.StartsWith("customer-", StringComparison.Ordinal) ? input.CustomerId : 0, ct);
            // A purchase price is the row's Cost times the factor. A sales price is Net divided by
            // AnaMiktari, times the factor; for example, Net 120, AnaMiktari 10 and factor 12 give
            // 144. It is 0 when there is no row or AnaMiktari is zero.
            value = row is null ? 0 : purchases ? Decimal("Cost", row) * unit.Factor
                : Decimal("AnaMiktari", row) == 0 ? 0m : Decimal("Net", row) / Decimal("AnaMiktari", row) * unit.Factor;
        }
        else if (selected == "fifo")
            value = await Fifo(c, company, access, settings, input.MaterialId, input.Date, unit.Factor, ct);
        else throw new ArgumentException("Fiyat komutu geçersiz.");
        // The invariant culture keeps a point as the decimal separator whatever the server culture
        // is.
        return new { value = value.ToString(CultureInfo.InvariantCulture) };

        // A record is rejected when Aktif is false, but a missing Aktif passes. Restricted callers
        // also need the record's YetkiKodu and BolumKodu in scope. Customers are also rejected
        // when Turu, treated as 0 if missing, is in HiddenTypes.
        void EnsureAccess(Dictionary<string, object?> r, bool customer = false)
        {
            if (r.GetValueOrDefault("Aktif") is bool active && !active ||
                !access.Unrestricted && (!MaterialCardRules.InScope(false, access.Codes, access.Departments,
                Text(r, "YetkiKodu"), Text(r, "BolumKodu")) || customer && access.HiddenTypes.Contains(Convert.ToInt16(r.GetValueOrDefault("Turu") ?? 0))))
                throw new ErpAccessDeniedException();
        }
    }

    internal static async Task<decimal> Fifo(SqlConnection c, string company, CustomerAccess access, ErpDatabaseSettings settings,
        int material, DateTime date, decimal factor, CancellationToken ct)
    {
        // Setting the end to 23:59:59 of the given day makes movements throughout that whole day
        // count.
        var end = date.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
        var rows = await new SqlMaterialStockReader(settings).Rows(c, company, access, material, end, ct, true);
        // The FIFO cost from the movement calculation is scaled by the unit factor, like the other
        // prices.
        return MaterialMovementCalculations.Calculate(rows.Select(SqlMaterialStockReader.Cost), end).Fifo * factor;
    }

    /// <summary>
    /// Gives an empty string for a missing or null value.
    /// </summary>
    private static string Text(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Gives 0 for a missing key, null or DBNull.
    /// </summary>
    private static decimal Decimal(string k, Dictionary<string, object?>? row) => row?.GetValueOrDefault(k) is not null and not DBNull ? Convert.ToDecimal(row![k], CultureInfo.InvariantCulture) : 0;

    /// <summary>
    /// Invoice and dispatch both go to the invoice service and differ only by the boolean flag.
    /// </summary>
    internal static void Map(WebApplication app) => app.MapPost("/api/document-line-prices/{family}", async (string family,
        DocumentLinePriceInput input, InvoiceEditorService invoices, OrderEditorService orders, QuoteContractService quotes,
        MaterialVoucherEditorService vouchers, CancellationToken ct) =>
    {
        // An unknown family throws inside the switch and so becomes a 400. Exceptions other than
        // the three caught types propagate.
        try
        {
            return Results.Ok(family switch
            {
                "invoice" => await invoices.DocumentLinePrice(input, false, ct),
                "dispatch" => await invoices.DocumentLinePrice(input, true, ct),
                "order" => await orders.DocumentLinePrice(input, ct),
                "quote" => await quotes.DocumentLinePrice(input, ct),
                "material-voucher" => await vouchers.DocumentLinePrice(input, ct),
                _ => throw new ArgumentException("Belge ailesi geçersiz.")
            });
        }
        catch (ErpAccessDeniedException) { return Results.Json(new { error = "Bu fiyat verisine erişim yetkiniz yok." }, statusCode: 403); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.BadRequest(new { error = ex.Message }); }
    });
}
