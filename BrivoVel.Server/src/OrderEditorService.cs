/*
 * Serves the order editor's server-side operations: line pricing, attachment download, automatic
 * linking, batch conversion of sales orders to invoices or dispatches, cut-lot planning and draft
 * commands. Most operations follow the same order: DemandLive, Authorize with a permission name,
 * open a company connection from menu, then build an OrderSaveStore from WriteContext.
 * Long-running store operations get a callback that re-authorizes and compares the new context
 * with the captured one, so a change in rights or version raises ErpAccessDeniedException. Batch
 * preview and save share ValidateBatch and DemandBatchScope, and save consumes the items that
 * preview produced.
 */
using System.Data;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal sealed partial class OrderEditorService(FormMenu menu, ErpIdentityService erpIdentity, ErpDatabaseSettings erpSettings, Microsoft.Extensions.Configuration.IConfiguration configuration, OrderSourceRules sourceRules)
{
    /// <summary>
    /// Prices a document line; for an existing order the header is read first inside a short
    /// transaction, so a failing header read stops the request before any price is read.
    /// </summary>
    internal async Task<object> DocumentLinePrice(DocumentLinePriceInput input, CancellationToken ct)
    {
        DemandLive();
        // The permission depends on the document: "Duzenle" when DocumentId is positive, "Ekle"
        // for a new one.
        var ctx = await Authorize(input.Kind, ct, input.DocumentId > 0 ? "Duzenle" : "Ekle");
        using var conn = menu.SirketBaglantisiOlustur();
        await conn.OpenAsync(ct);
        if (input.DocumentId > 0)
        {
            await using var store = (SqlTransaction)await conn.BeginTransactionAsync(ct);
            await new OrderSaveStore(conn, await WriteContext(ctx, ct), erpSettings.CommandTimeoutSeconds, sourceRules.Verify).ReadHeader(store, input.Kind, input.DocumentId, ct);
            await store.CommitAsync(ct);
        }
        return await DocumentLinePrices.Read(conn, menu.SirketNo, ctx.Access, ctx.Company, erpSettings, input, "SiparisDetaylari", input.Kind == "sales" ? 8 : 1, ErpPricePurpose.Order, ct);
    }
    internal async Task<IResult> Attachment(string kind, int order, int file, CancellationToken ct)
    {
        // Both ids must be positive before any authorization or database work.
        if (order <= 0 || file <= 0) throw new ArgumentException("Sipariş ve doküman seçin.");
        DemandLive();
        var ctx = await Authorize(kind, ct, "Oku", true);
        using var conn = menu.SirketBaglantisiOlustur();
        await conn.OpenAsync(ct);
        // Under RepeatableRead, the rows read for the header and the attachment keep their shared
        // locks until commit, so neither can change between the two reads.
        await using var store = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        await new OrderSaveStore(conn, await WriteContext(ctx, ct), erpSettings.CommandTimeoutSeconds, static () => { }).ReadHeader(store, kind, order, ct);
        // Filtering on both Id and BelgeId means a file id that belongs to another order returns
        // no row, and it is reported exactly like a missing file.
        var rows = await SqlRowReader.Read(conn, store, "SELECT DosyaAdi,Belge FROM dbo.SiparisDokuman WHERE Id=@id AND BelgeId=@order", erpSettings.CommandTimeoutSeconds, ct, ("@id", file), ("@order", order));
        // No row means access denied; SingleOrDefault also throws if more than one row matches.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var bytes = row.GetValueOrDefault("Belge") as byte[] ?? throw new CardRuleException("Dokümanın dosya içeriği bulunamadı.", 409);
        await store.CommitAsync(ct);
        // Path.GetFileName keeps only the last path segment of the stored name for the download
        // name.
        return Results.File(bytes, "application/octet-stream", Path.GetFileName(S(row, "DosyaAdi")));
    }
    /// <summary>
    /// The read check on program "2-2-11" must pass first; only the second call's context, with
    /// edit rights on sales, is returned.
    /// </summary>
    private async Task<OrderEditorContext> AutoLinkAccess(CancellationToken ct)
    {
        await Authorize("sales", ct, "Oku", program:"2-2-11");
        return await Authorize("sales", ct, "Duzenle");
    }
    internal async Task<object> AutoLinkOptions(CancellationToken ct)
    {
        // Demo mode skips authorization. The default range runs from the first day of the current
        // month to today, so on the 17th it covers days 1 to 17.
        if (!Demo) await AutoLinkAccess(ct);
        var today = DateOnly.FromDateTime(DateTime.Today);
        return new { demoMode = Demo, defaultFrom = new DateOnly(today.Year, today.Month, 1), defaultTo = today };
    }
    internal async Task<object> AutoLink(OrderAutoLinkInput input, bool execute, CancellationToken ct)
    {
        // Input is validated before the live check and authorization, so malformed input fails
        // without touching the database.
        OrderAutoLinkRules.Validate(input);
        DemandLive();
        var ctx = await AutoLinkAccess(ct);
        var context = await WriteContext(ctx, ct);
        using var conn = menu.SirketBaglantisiOlustur();
        await conn.OpenAsync(ct);
        // The callback is handed to the store to call later. It redoes AutoLinkAccess and rejects
        // if scope, company, admin flag, user or company version, or the serialized access differ
        // from the values captured at the start.
        return await new OrderSaveStore(conn, context, erpSettings.CommandTimeoutSeconds, static () => { }).AutoLink(input, execute, ct, async () =>
        {
            var current = await AutoLinkAccess(ct); var latest = await WriteContext(current, ct);
            if (latest.Scope != context.Scope || latest.Company != context.Company || latest.Admin != context.Admin || CardRecordValues.Version(current.User) != CardRecordValues.Version(ctx.User) || CardRecordValues.Version(current.Company) != CardRecordValues.Version(ctx.Company) || JsonSerializer.Serialize(latest.Access) != JsonSerializer.Serialize(context.Access)) throw new ErpAccessDeniedException();
        });
    }
    private static void ValidateBatch(int[] ids, string target)
    {
        // Rejects any target except invoice or dispatch, and a null, empty, non-positive or
        // duplicated id list; for example [4, 4] fails on the Distinct count.
        if ((target != "invoice" && target != "dispatch") || ids == null || ids.Length == 0 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
            throw new ArgumentException("Toplu sevk/faturalama için farklı alınan siparişler seçin.");
    }
    private async Task DemandBatchScope(string scope, CancellationToken ct)
    {
        // The scope sent by the client must equal the scope WriteContext computes now. A preview
        // made under another user or company scope therefore cannot be saved.
        if (string.IsNullOrWhiteSpace(scope)) throw new ArgumentException("Kullanıcı/şirket kapsamı gerekli.");
        var ctx = await Authorize("sales", ct, "Duzenle");
        if ((await WriteContext(ctx, ct)).Scope != scope) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// One conversion draft per selected order, each in the form SaveBatchConversion takes back; an order that cannot be
    /// converted is listed with its message and does not stop the others. With a numbering start every item takes the
    /// batch-prefix numbering, whose numbers are given out only while saving.
    /// </summary>
    internal async Task<object> BatchConversionPreview(OrderBatchPreviewInput input, InvoiceEditorService documents, CancellationToken ct)
    {
        if (input == null) throw new ArgumentException("Toplu sevk/faturalama için farklı alınan siparişler seçin.");
        ValidateBatch(input.Ids, input.Target);
        if (input.Hidden && input.Target != "invoice") throw new ArgumentException("Gizli faturalama yalnız fatura hedefindedir.");
        // The numbering object is built and discarded, so anything its constructor rejects fails
        // the whole request before any order is read.
        if (input.Numbering != null) _ = new OrderBatchNumbering(input.Numbering, Array.Empty<string>());
        await DemandBatchScope(input.Scope, ct);
        var items = new List<object>();
        foreach (var id in input.Ids)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The draft is turned into a JsonElement with ConversionInputJson and then parsed
                // back by BatchConversionInput, giving each item the shape SaveBatchConversion
                // accepts.
                var draft = JsonSerializer.SerializeToElement(await ConversionDraft("sales", id, input.Target, documents, ct, true, 0, input.SkipInactive), ConversionInputJson);
                var item = BatchConversionInput(draft, input.Target);
                // The record with-expression changes only Document.NumberingMode and leaves the
                // rest of the item as read.
                items.Add(new { id, ok = true, item = input.Numbering == null ? item : item with { Document = item.Document with { NumberingMode = "batch-prefix" } } });
            }
            catch (Exception x) when (x is CardRuleException or ArgumentException or ErpAccessDeniedException or SqlException)
            {
                items.Add(new { id, ok = false, error = x is ErpAccessDeniedException ? "Sipariş veya hedef belge için yetkiniz yok." : x is SqlException ? "Veritabanı okuma hatası." : x.Message });
            }
        }
        return new { items };
    }
    internal async Task<object> SaveBatchConversion(OrderBatchSaveInput input, InvoiceEditorService documents, CancellationToken ct)
    {
        if (input == null || input.Items == null || !input.Confirmed || input.Items.Any(item => item == null || item.Source == null || item.Document == null))
            throw new ArgumentException("Önizlemeyi kontrol edip toplu kayıt işlemini onaylayın.");
        // Each item must carry the same SkipInactive choice as the request; a mismatch means the
        // preview is stale.
        if (input.Items.Any(item => item.Source.SkipInactive != input.SkipInactive)) throw new ArgumentException("Kullanım dışı atlama seçimi değişti. Yeniden önizleyin.");
        var targets = input.Items.Select(item => item.Source.Target).Distinct().ToArray();
        // All items must share one target, which is then checked by ValidateBatch together with
        // the ids.
        if (targets.Length != 1) throw new ArgumentException("Aynı toplu işlemde yalnız bir hedef belge türü kullanılabilir.");
        // Items marked batch-prefix cannot be saved without a numbering start.
        if (input.Items.Any(item => item.Document.NumberingMode == "batch-prefix") && input.Numbering == null) throw new ArgumentException("Özel numaralandırma başlangıcı gerekli.");
        if (input.Numbering != null) _ = new OrderBatchNumbering(input.Numbering, Array.Empty<string>());
        if (input.Hidden && targets[0] != "invoice") throw new ArgumentException("Gizli faturalama yalnız fatura hedefindedir.");
        ValidateBatch([.. input.Items.Select(item => item.Source.Id)], targets[0]);
        await DemandBatchScope(input.Scope, ct);
        var items = new List<object>();
        // Carries the next number candidate from one saved item to the next. It is updated only
        // after ApplyConversion returns, so a number taken by a failed item is offered again to
        // the next one.
        long? nextCandidate = null;
        foreach (var item in input.Items)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Scope is checked again before every item. A scope change during the batch makes
                // the remaining items fail one by one instead of aborting the batch.
                await DemandBatchScope(input.Scope, ct);
                var custom = item.Document.NumberingMode == "batch-prefix";
                // Items with standard numbering get their number refreshed just before saving;
                // batch-prefix items keep theirs as they are, since their number comes from the
                // callback below.
                var source = custom ? item : await RefreshConversionNumber(item, documents, ct);
                long? allocatedNext = null;
                var result = await ApplyConversion("sales", source, documents, ct, true, custom ? async (c, t, token) =>
                {
                    // The numbering is read on the connection and transaction ApplyConversion
                    // supplies. If LastValue ends at 41 after Next, the candidate passed to the
                    // following item is 42.
                    var numbering = await OrderBatchNumberStore.Read(c, t, menu.SirketNo, item.Source.Target, input.Numbering!, erpSettings.CommandTimeoutSeconds, token, nextCandidate);
                    var value = numbering.Next();
                    allocatedNext = numbering.LastValue + 1L;
                    return value;
                } : null, input.Hidden);
                if (allocatedNext.HasValue) nextCandidate = allocatedNext;
                items.Add(new { id = item.Source.Id, ok = true, saved = result });
            }
            catch (Exception x) when (x is CardRuleException or ArgumentException or ErpAccessDeniedException or SqlException)
            {
                items.Add(new { id = item.Source.Id, ok = false, error = x is ErpAccessDeniedException ? "Sipariş veya hedef belge için yetkiniz yok." : x is SqlException ? "Veritabanı kayıt hatası; bu siparişin işlemi geri alındı." : x.Message });
            }
        }
        return new { items };
    }
    internal async Task<object> LotPlanning(string kind, int orderId, int lineId, OrderLotInput input, CancellationToken ct)
    {
        // Only saved sales orders and lines with positive ids qualify.
        if (kind != "sales" || orderId <= 0 || lineId <= 0) throw new ArgumentException("Kesim lot planlaması yalnız kaydedilmiş alınan sipariş ve kalemlerinde kullanılabilir.");
        DemandLive();
        sourceRules.VerifyCommands();
        var context = await Authorize(kind, ct, "Duzenle");
        using var conn = menu.SirketBaglantisiOlustur();
        await conn.OpenAsync(ct);
        // The store's verification callback runs both source-rule checks, not just Verify.
        var store = new OrderSaveStore(conn, await WriteContext(context, ct), erpSettings.CommandTimeoutSeconds, () => { sourceRules.Verify(); sourceRules.VerifyCommands(); });
        // With no input the current plan is returned; otherwise it is saved under a recheck of
        // user and company versions and access. Unlike AutoLink, scope and admin flag are not
        // compared.
        if (input == null) return await store.LotPlanning(orderId, lineId, ct);
        return await store.SaveLotPlanning(orderId, lineId, input, ct, async () =>
        {
            var latest = await Authorize(kind, ct, "Duzenle");
            if (CardRecordValues.Version(context.User) != CardRecordValues.Version(latest.User) || CardRecordValues.Version(context.Company) != CardRecordValues.Version(latest.Company) || JsonSerializer.Serialize(context.Access) != JsonSerializer.Serialize(latest.Access)) throw new ErpAccessDeniedException();
        });
    }
    internal async Task<object> Command(OrderCommandInput input, CancellationToken ct)
    {
        if (input.Draft == null) throw new ArgumentException("Sipariş taslağı gereklidir.");
        if (Demo) throw new CardRuleException("Örnek ortamda ERP komut verisi bulunmuyor.", 409);
        DemandLive();
        sourceRules.VerifyCommands();
        var ctx = await Authorize(input.Draft.Kind, ct, input.Draft.OrderId > 0 ? "Duzenle" : "Ekle");
        OrderCalculations.Calculate(input.Draft);
        OrderDraft draft;
        if (input.Action is "prices" or "conditions" or "vat")
        {
            // CustomerId 0 means no customer, and a negative id is rejected. The date's year must
            // fall in 1900–9998.
            if (!input.Confirmed || input.CustomerId < 0 || input.Date.Year is < 1900 or >= 9999) throw new ArgumentException("Komut tarihi, cari veya onayı geçersiz.");
            using var conn = menu.SirketBaglantisiOlustur(); await conn.OpenAsync(ct);
            var reader = new OrderCommandReadStore(conn, menu.SirketNo, ctx.Access, erpSettings.CommandTimeoutSeconds);
            Dictionary<string, object?>? customer = null;
            if (input.CustomerId > 0) { customer = await reader.Customer(input.CustomerId, ct); CheckCard(customer, ctx.Access, true); }
            var lines = new List<OrderLineInput>();
            // Material cards and condition results are cached by material id, so lines repeating a
            // material read them once.
            var cards = new Dictionary<int, Dictionary<string, object?>>();
            var conditions = new Dictionary<int, ErpOrderConditionResult>();
            foreach (var line in input.Draft.Lines)
            {
                if (!cards.TryGetValue(line.MaterialId, out var card)) { card = await reader.Material(line.MaterialId, ct); CheckCard(card, ctx.Access); cards.Add(line.MaterialId, card); }
                OrderLineInput next = line;
                // The vat action changes only Vat, choosing the sales or purchase rate from the
                // material card by draft kind.
                if (input.Action == "vat") next = next with { Vat = N(card, input.Draft.Kind == "sales" ? "Kdv" : "AlisKdv") };
                else
                {
                    if (!conditions.TryGetValue(line.MaterialId, out var rules)) { rules = await new ErpOrderConditions(conn, menu.SirketNo, erpSettings.CommandTimeoutSeconds).ReadResult(input.Draft.Kind, input.Date, card, customer, ct, false); conditions.Add(line.MaterialId, rules); }
                    // "conditions" takes the rule discounts as they are. "prices" keeps the line's
                    // own discount wherever the rule's is not positive: rules [10, 0] on a line
                    // with [5, 3] give [10, 3].
                    next = next with { Discounts = input.Action == "conditions" ? rules.Discounts : rules.Discounts.Select((r, i) => r > 0 ? r : line.Discounts[i]).ToArray() };
                    if (input.Action == "prices")
                    {
                        // The line's unit sequence must still exist on the card with the same name
                        // and factor; otherwise the line must be re-selected.
                        var unit = InvoiceUnits.Read(card).SingleOrDefault(u => u.Sequence == line.UnitSequence) ?? throw new ArgumentException("Kalem birimi malzeme kartında yok.");
                        if (unit.Name != line.Unit || unit.Factor != line.UnitFactor) throw new ArgumentException("Kalem birimi değişmiş; malzemeyi yeniden seçin.");
                        var quote = await new ErpPricingService(conn, menu.SirketNo, erpSettings.CommandTimeoutSeconds).Quote(card, customer, ctx.Company, input.Draft.Kind, input.Date, line.UnitFactor, await ErpPricePrecision.Read(conn, "SiparisDetaylari", ct), ct, ErpPricePurpose.Order);
                        var vatRate = N(card, input.Draft.Kind == "sales" ? "Kdv" : "AlisKdv");
                        // With VAT-included drafts the quoted price is grossed up, so a quote of
                        // 100 at rate 20 becomes 120. An existing line currency is kept, and the
                        // quote's default is used only when none is set.
                        next = next with { Price = quote.Price * (input.Draft.VatIncluded ? 1 + vatRate / 100 : 1), Vat = vatRate, Currency = next.Currency ?? quote.DefaultCurrency, MaterialVersion = OrderSaveStore.MaterialVersion(card) };
                        // The payment code is taken first from the condition rules, then from the
                        // customer, then from the material card.
                        var payment = !string.IsNullOrEmpty(rules.Payment) ? rules.Payment : customer != null && !string.IsNullOrEmpty(S(customer, "OdemeKodu")) ? S(customer, "OdemeKodu") : S(card, "OdemeKodu");
                        // PaymentId changes only when the payment lookup returns a record.
                        if (!string.IsNullOrEmpty(payment)) { var p = await reader.Payment(payment, ct); if (p != null) next = next with { PaymentId = (int)N(p, "ID") }; }
                        var withholding = card.GetValueOrDefault("TevfikatVar");
                        // Withholding applies when the card flag is true, or for purchases when a
                        // code or a purchase ratio part is present; sales take the sales ratio
                        // fields.
                        if (withholding is true || (input.Draft.Kind == "purchases" && (!string.IsNullOrWhiteSpace(S(card, "TevkifatKodu")) || N(card, "TevfikatAlisPay") > 0 || N(card, "TevfikatAlisPayda") > 0)))
                            next = next with { WithholdingPay = N(card, input.Draft.Kind == "sales" ? "TevfikatSatisPay" : "TevfikatAlisPay"), WithholdingDenominator = N(card, input.Draft.Kind == "sales" ? "TevfikatSatisPayda" : "TevfikatAlisPayda"), WithholdingCode = S(card, "TevkifatKodu") };
                    }
                }
                // Every rewritten line is switched to local price mode and its foreign price is
                // cleared.
                lines.Add(next with { PriceMode = "local", ForeignPrice = null });
            }
            draft = input.Draft with { Lines = lines.ToArray() };
        }
        else draft = OrderCommandRules.Apply(input);
        // Amounts are recalculated from the final draft and returned with it.
        return new { draft, amounts = OrderCalculations.Calculate(draft) };
    }
}
