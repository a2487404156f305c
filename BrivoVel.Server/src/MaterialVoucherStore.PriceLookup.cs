/*
 * Computes a unit price for a material voucher and returns it as an anonymous object holding the
 * price as text, its source and its currency. Sales and purchase kinds are quoted through
 * ErpPricingService. Last-purchase and last-sale read the newest matching document detail inside a
 * serializable transaction. Any other kind goes to Cost. The unit picked by sequence, or
 * re-resolved from the line, supplies the conversion factor.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class MaterialVoucherStore
{
    internal async Task<object> Price(
        int materialId,
        int sequence,
        DateTime date,
        int warehouseId,
        string kind,
        CancellationToken ct,
        MaterialVoucherLine? line = null,
        int documentId = 0)
    {
        // The policy flag blocks every price lookup before any material or database read happens.
        if (B(policy, "HidePrices"))
        {
            throw new ErpAccessDeniedException();
        }

        Dictionary<string, object?> material = await Material(materialId, null, ct);
        var units = InvoiceUnits.Read(material);
        var unit = units.SingleOrDefault(item => item.Sequence == sequence)
            ?? throw new ArgumentException("Malzeme birimi geçersiz.");
        // A supplied line replaces the unit chosen by sequence. For a saved document, the snapshot
        // row whose ID matches the line's Id takes part in resolving the unit.
        if (line != null)
        {
            MaterialVoucherSnapshot? snapshot = documentId > 0
                ? await Snapshot(documentId, null, ct)
                : null;
            unit = await ResolveUnit(
                line,
                material,
                snapshot?.Lines.SingleOrDefault(item => Int(item, "ID") == line.Id),
                null,
                ct);
        }
        if (kind is "sales" or "purchases")
        {
            // unit.Factor is passed into the quote, and the returned price is used as is, with no
            // multiplication like the one in the other branches.
            ErpPriceQuote quote = await new ErpPricingService(
                    connection,
                    context.Company,
                    timeout,
                    null)
                .Quote(
                    material,
                    null,
                    policy,
                    kind,
                    date,
                    unit.Factor,
                    8,
                    ct);
            return new
            {
                price = DecimalText(quote.Price),
                priceSource = quote.Source,
                currencyId = quote.CurrencyId,
                defaultCurrency = quote.DefaultCurrency,
                exchangeRate = DecimalText(quote.ExchangeRate),
            };
        }
        // Serializable isolation together with HOLDLOCK keeps the rows that were read stable until
        // the commit.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);
        decimal price;
        if (kind is "last-purchase" or "last-sale")
        {
            bool purchase = kind == "last-purchase";
            // The purchase price adds the reflected costs to Net and subtracts reflected
            // price-difference income, then divides by AnaMiktari. A zero or null AnaMiktari gives
            // 0 instead of a division error. For example, Net 100 plus 20 in costs with AnaMiktari
            // 4 gives 30.
            List<Dictionary<string, object?>> last = await Rows(
                transaction,
                "SELECT TOP(1) "
                    + (purchase
                        ? "CASE WHEN ISNULL(AnaMiktari,0)=0 THEN 0 ELSE (ISNULL(Net,0)+ISNULL(YansiyanAntrepoMasraflariNet,0)+ISNULL(YansiyanGiderlerNet,0)+ISNULL(YansiyanDisTicaretMasraflari,0)-ISNULL(YansiyanFiyatFarkiHizmetBedeliGelirleri,0))/AnaMiktari END"
                        : "CASE WHEN ISNULL(AnaMiktari,0)=0 THEN 0 ELSE Net/AnaMiktari END")
                    + " Price FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company "
                    + "AND MalzemeId=@id AND "
                    + (purchase
                        ? "GirisCikisKodu=1 AND Turu=1"
                        : "GirisCikisKodu=-1 AND Turu IN(7,8,9,17,18)")
                    + " ORDER BY Tarih DESC,ID DESC",
                ct,
                ("@company", context.Company), ("@id", materialId));
            // When no matching detail row exists, the price is 0.
            price = last.Count == 0 ? 0 : N(last[0], "Price");
        }
        else
        {
            price = await Cost(transaction, materialId, date, warehouseId, kind, ct);
        }
        await transaction.CommitAsync(ct);
        // For example, a base price of 2.5 with a Factor of 12 returns "30" in currency 1.
        return new
        {
            price = DecimalText(price * unit.Factor),
            priceSource = kind,
            currencyId = 1,
            defaultCurrency = "1",
        };
    }
}
