/*
 * Applies one editor command to an invoice draft and returns the changed draft with its
 * recalculated totals. Every command is first authorized and scope-checked. "reapply-defaults" is
 * handed to its own routine, four price and discount actions go wholly to InvoiceLineCommandRules,
 * and every other command opens a company connection and rebuilds either the selected line or all
 * lines from customer, material, condition and price data. Material rows and condition arrays are
 * cached per material for the length of one call, so a material repeated on several lines is read
 * only once.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Applies one invoice editor command and returns the recalculated document.
    /// </summary>
    public async Task<object> RunAsync(InvoiceLineCommandInput input, CancellationToken ct)
    {
        // A request without a draft fails here, before any authorization or database work.
        InvoiceEditInput draft = input.Draft ?? throw new ArgumentException("Fatura taslağı gereklidir.");
        // The second argument is true only for a saved draft, that is, one with a positive Id.
        await Authorize(draft.Kind, draft.Id > 0, ct);

        bool reapply = input.Action == "reapply-defaults";
        // Only saved drafts are scope-checked, and these checks run before the reapply branch, so
        // "reapply-defaults" goes through them as well.
        if (draft.Id > 0) await Scope(draft.Kind, draft.Id, ct);
        await ValidateDocumentList(draft.Kind, draft.Type, ct);

        if (reapply)
        {
            return await ReapplyDefaults(input, ct);
        }

        // The incoming draft is recalculated before any command reads its line values.
        InvoiceCalculations.Calculate(draft);
        InvoiceEditInput result;
        // These four actions need no connection, so none is opened for them.
        if (input.Action is "discounts" or "target-discount" or "vat-price" or "currency") result = InvoiceLineCommandRules.Apply(input);
        else
        {
            bool paymentAll = input.Action is "payment-refresh" or "payment-all";
            // These actions rewrite every line. "last-purchase-gross-all" and
            // "last-purchase-discounts-all" also set lastPrice below, so both flags are true for
            // them.
            bool rebuildLines = paymentAll || input.Action is "conditions" or "vat" or "return-sales" or "return-purchases" or "last-purchase-gross-all" or "last-purchase-discounts-all";
            // Maps "fixed-1" through "fixed-5" to card numbers 1 to 5. Zero means the action is
            // not a fixed-card action.
            int fixedCard = input.Action switch { "fixed-1" => 1, "fixed-2" => 2, "fixed-3" => 3, "fixed-4" => 4, "fixed-5" => 5, _ => 0 };
            bool definedPricing = input.Action is "defined-sales" or "defined-purchases";
            bool fifo = input.Action == "fifo";
            bool unit = input.Action == "unit";
            bool lastPrice = input.Action is "last-sales" or "last-purchases" or "customer-last-sales" or "customer-last-purchases" or "last-purchase-gross-all" or "last-purchase-discounts-all";
            // Any action that sets none of the flags is rejected.
            if (!rebuildLines && !definedPricing && !lastPrice && !fifo && !unit && fixedCard == 0) throw new ArgumentException("Bu fatura kalem komutu henüz aktarılmadı.");
            if (rebuildLines && !input.Confirmed) throw new ArgumentException("Toplu kalem güncellemesi için onay gereklidir.");
            // Single-line actions need a valid line index, and so does "payment-all", which copies
            // the selected line's payment to every line. With three lines, only indexes 0 to 2
            // pass.
            if (!rebuildLines || input.Action == "payment-all")
            {
                if (input.LineIndex < 0 || input.LineIndex >= draft.Lines.Length) throw new ArgumentException("Bir fatura kalemi seçin.");
            }
            // Customer-specific last-price lookups need a chosen customer, so a CustomerId of zero
            // or less is rejected.
            if (input.Action.StartsWith("customer-last-", StringComparison.Ordinal) && draft.CustomerId <= 0) throw new ArgumentException("Cari hesap seçin.");
            // In the demo environment every command that reaches this point is refused.
            if (Demo) throw new ArgumentException("Örnek ortamda ERP koşul ve malzeme verisi bulunmuyor.");
            // A CustomerId of 0 means no customer and is allowed, while negative ids are rejected.
            // The year must lie between 1900 and 9998.
            if (draft.CustomerId < 0 || draft.Date.Year < 1900 || draft.Date.Year >= 9999) throw new ArgumentException("Cari veya tarih geçersiz.");
            // This access set is passed to the read store and to every EnsureRecordAccess check
            // below.
            CustomerAccess access = await identities.CustomersAsync(env.AktifKullanici, env.SirketNo, ct, Program(draft.Kind));
            using SqlConnection connection = env.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            OrderCommandReadStore read = new(connection, env.SirketNo, access, settings.CommandTimeoutSeconds);
            // Payment actions resolve the draft's payment input first, using stored detail rows
            // with Turu below 10 for saved drafts and an empty list for new ones. The resolved
            // draft replaces the old one before the lines are walked.
            if (paymentAll)
            {
                List<Dictionary<string, object?>> old = draft.Id > 0
                    ? await Rows(connection, null, "SELECT ID,OdemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND SirketKodu=@company AND Turu<10", ct, ("@id", draft.Id), ("@company", env.SirketNo))
                    : [];
                (draft, _) = await ResolvePaymentInput(connection, null, draft, old, ct);
            }
            Dictionary<string, object?>? customer = null;
            // The customer row is read and access-checked only when a customer is chosen.
            // Otherwise customer stays null for the payment, condition and pricing calls below.
            if (draft.CustomerId > 0)
            {
                customer = await read.Customer(draft.CustomerId, ct);
                EnsureRecordAccess(customer, access, true);
            }
            Dictionary<int, Dictionary<string, object?>> materials = new();
            Dictionary<int, decimal[]> conditions = new();
            List<InvoiceLineInput> lines = [];
            int priceScale = await PriceScale(connection, ct);
            // Types 3, 7, 8 and 9 count as sales, and every other type counts as purchases. This
            // choice picks the condition context and the VAT column ("Kdv" or "AlisKdv").
            string conditionContext = draft.Type is 3 or (>= 7 and <= 9) ? "sales" : "purchases";
            Dictionary<string, object?>? companyRow = null;
            // The company row is loaded from the system database only for defined pricing. Single
            // throws unless exactly one row matches.
            if (definedPricing)
            {
                using SqlConnection system = env.SistemBaglantisiOlustur();
                await system.OpenAsync(ct);
                companyRow = (await Rows(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", env.AktifSirket.Id))).Single();
            }
            for (int index = 0; index < draft.Lines.Length; index++)
            {
                InvoiceLineInput line = draft.Lines[index];
                // Single-line actions copy all other lines unchanged, which keeps the line order.
                if (!rebuildLines && index != input.LineIndex)
                {
                    lines.Add(line);
                    continue;
                }
                if (!materials.TryGetValue(line.MaterialId, out Dictionary<string, object?>? material))
                {
                    material = await read.Material(line.MaterialId, ct);
                    EnsureRecordAccess(material, access, false);
                    materials.Add(line.MaterialId, material);
                }

                InvoiceLineInput next = line;
                if (paymentAll)
                {
                    // A null PaymentId on the selected line becomes 0 on every line.
                    if (input.Action == "payment-all") next = line with { PaymentId = draft.Lines[input.LineIndex].PaymentId ?? 0 };
                    else
                    {
                        // A non-empty payment code on the customer takes priority over the
                        // material's code. If no payment row is found, the line keeps its current
                        // payment.
                        string pay = customer is not null && S(customer, "OdemeKodu") != "" ? S(customer, "OdemeKodu") : S(material, "OdemeKodu");
                        Dictionary<string, object?>? payment = await read.Payment(pay, ct);
                        if (payment is not null) next = line with { PaymentId = (int)N(payment, "ID") };
                    }
                }
                else if (input.Action == "conditions")
                {
                    if (!conditions.TryGetValue(line.MaterialId, out decimal[]? condition))
                    {
                        condition = await new ErpOrderConditions(connection, env.SirketNo, settings.CommandTimeoutSeconds).Read(conditionContext, draft.Date, material, customer, ct);
                        conditions.Add(line.MaterialId, condition);
                    }
                    // Each line gets its own copy of the cached discount array, so no two lines
                    // share one array.
                    next = line with { Discounts = condition.ToArray() };
                }
                else if (input.Action == "vat") next = line with { Vat = N(material, conditionContext == "sales" ? "Kdv" : "AlisKdv") };
                else
                {
                    InvoiceUnit quantity = InvoiceUnits.Resolve(material, line);
                    if (unit)
                    {
                        InvoiceUnit[] choices = InvoiceUnits.Read(material);
                        InvoiceUnit selected = choices.SingleOrDefault(x => x.Sequence == input.UnitSequence) ?? throw new ArgumentException("Geçerli bir malzeme birimi seçin.");
                        decimal price;
                        // The price is converted through the factors. For example, a price of 120
                        // in a unit with factor 12 becomes 120 / 12 * 1 = 10 in a unit with factor
                        // 1. If the chosen unit is the current one, the price is kept as it is.
                        try { price = selected.Sequence == quantity.Sequence ? line.Price : line.Price / quantity.Factor * selected.Factor; }
                        catch (OverflowException) { throw new ArgumentException("Birim fiyat dönüşümü sayısal sınırı aşıyor."); }
                        // Keep the selected unit and converted amount atomic instead of bouncing through each external screen's refresh timing.
                        next = line with { Unit = selected.Sequence == quantity.Sequence ? line.Unit : selected.Name, UnitSequence = selected.Sequence, UnitFactor = selected.Factor, Price = price };
                    }
                    else if (fifo)
                    {
                        next = line with { Price = await DocumentLinePrices.Fifo(connection, env.SirketNo, access, settings, line.MaterialId, draft.Date, quantity.Factor, ct) };
                    }
                    else if (fixedCard > 0)
                    {
                        next = line with { Price = InvoiceLineCommandRules.CardPrice(draft.Type, fixedCard, material, quantity.Factor, priceScale) };
                    }
                    else if (definedPricing)
                    {
                        ErpPriceQuote quote = await new ErpPricingService(connection, env.SirketNo, settings.CommandTimeoutSeconds).Quote(
                            material, customer, companyRow!, input.Action == "defined-sales" ? "sales" : "purchases", draft.Date, quantity.Factor, priceScale, ct);
                        next = line with { Price = quote.Price };
                    }
                    else if (lastPrice)
                    {
                        bool cost = input.Action is "last-sales" or "customer-last-sales";
                        // For the two sales actions, the second argument is false. The customer
                        // filter is 0 unless the action is customer-specific.
                        Dictionary<string, object?>? selectedRow = await read.LastPriceLine(line.MaterialId, !cost, input.Action.StartsWith("customer-last-", StringComparison.Ordinal) ? draft.CustomerId : 0, ct);
                        // Fills six discount slots from "İsk1" to "İsk6", or all zeros when no
                        // earlier line is found.
                        if (input.Action == "last-purchase-discounts-all") next = line with { Discounts = Enumerable.Range(1, 6).Select(index => selectedRow is null ? decimal.Zero : N(selectedRow, "İsk" + index)).ToArray() };
                        else
                        {
                            // With no row or a zero "AnaMiktari", the price becomes zero. The
                            // gross action uses "Brut", and the sales actions use "Net", both
                            // through MaterialPriceHistory.Selected. The purchase actions use
                            // "Cost" times the unit factor.
                            decimal selectedPrice = selectedRow is null || N(selectedRow, "AnaMiktari") == 0 ? decimal.Zero : input.Action == "last-purchase-gross-all"
                                ? MaterialPriceHistory.Selected(N(selectedRow, "Brut"), N(selectedRow, "AnaMiktari"), quantity.Factor) ?? decimal.Zero
                                : cost ? MaterialPriceHistory.Selected(N(selectedRow, "Net"), N(selectedRow, "AnaMiktari"), quantity.Factor) ?? decimal.Zero
                                    : N(selectedRow, "Cost") * quantity.Factor;
                            next = line with { Price = selectedPrice };
                        }
                    }
                    else next = line with { Price = N(material, input.Action == "return-sales" ? "FiyatSI1" : "FiyatAI1") * quantity.Factor };
                    // On VAT-included drafts, prices taken from these sources go through
                    // InvoicePriceInput.Display. A unit change and the discounts-only action skip
                    // this step because they leave the price basis as it was.
                    if (draft.VatIncluded && (fifo || fixedCard > 0 || definedPricing || lastPrice && input.Action != "last-purchase-discounts-all" || input.Action is "return-sales" or "return-purchases")) next = next with { Price = InvoicePriceInput.Display(next.Price, next.Vat, true) };
                }
                lines.Add(next);
            }
            // Only the lines are replaced, and every other draft field is kept.
            result = draft with { Lines = [.. lines] };
        }
        string action = input.Action;
        // Prices and unit factors are sent as invariant-culture strings. A line without a factor
        // gives a null entry.
        string[] prices = [.. result.Lines.Select(l => l.Price.ToString(CultureInfo.InvariantCulture))];
        string[] units = [.. result.Lines.Select(l => l.UnitFactor?.ToString(CultureInfo.InvariantCulture))];
        // Totals are computed from the changed draft, not from the incoming one.
        InvoiceAmounts totals = await Calculate(result, ct);
        return new { action, draft = result, prices, units, totals };
    }
}
