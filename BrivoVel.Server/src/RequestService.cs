/*
 * Serves the request screens against the ERP company database. Each entry point first builds a
 * RequestContext through Access, which checks demo mode, company use and per-program permissions
 * and loads the price, approval and number-length flags; it then opens a company connection and
 * hands the work to a RequestStore. Converting request rows into purchase orders or sales invoices
 * takes two calls. PrepareConversion validates rows and offers inside a serializable transaction
 * and returns one draft per customer, each carrying a requestConversion source. ConvertOrder or
 * ConvertInvoice later receives that source with the edited document, reloads the rows through
 * ConversionLines, checks each line by position and saves. Before any commit, Reauthorize re-runs
 * Access and aborts if the caller's rights changed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ExcelDataReader;
using ImageMagick;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Xsl;
using BrivoVel.Application;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using IsolationLevel = System.Data.IsolationLevel;
using Microsoft.Net.Http.Headers;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.ResponseCompression;
using System.IO.Compression;

namespace BrivoVel.Server {
    /// <summary>
    /// Holds no per-call state beyond the injected services, so every method rebuilds its own
    /// context, connection and transaction.
    /// </summary>
    internal sealed class RequestService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration) {
        private FormMenu menu = menu;
        private ErpIdentityService identities = identities;
        private ErpDatabaseSettings settings = settings;
        private IConfiguration configuration = configuration;
        /// <summary>
        /// Shared gate for the conversion calls. An invoice target needs the "Cikar" action and any
        /// other target needs "Oku". It also requires price visibility and a target of exactly
        /// "order" or "invoice".
        /// </summary>
        private async Task<RequestContext> ConversionAccess(string program, string target, CancellationToken ct) {
            RequestContext context = await Access(program, target == "invoice" ? "Cikar" : "Oku", ct);
            // Orders are only allowed from mode type 1 and invoices only from types 2 or 5.
            // Because the target is already limited to those two values, "target != order" here
            // means invoice. Orders additionally require the type-1 approval rule with the fourth
            // argument false.
            if (!context.Prices || target is not ("order" or "invoice")
                || target == "order" && RequestMode.Get(program).Type != 1
                || target != "order" && RequestMode.Get(program).Type is not (2 or 5)
                || target == "order" && !RequestRules.CanApprove(1, context.Admin, context.Purchasing, false))
                throw new ErpAccessDeniedException();
            return context;
        }

        /// <summary>
        /// Returns today's rate for a currency after the "Oku" check; the value is formatted with
        /// the invariant culture so the client always receives a dot decimal separator.
        /// </summary>
        internal async Task<object> Rate(string program, int currency, CancellationToken ct) {
            await Access(program, "Oku", ct);
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var rate = await ErpCurrencyRateReader.Read(c, null, menu.SirketNo, currency, DateTime.Today, true,
                5, settings.CommandTimeoutSeconds, ct);
            return new { value = rate.Value.ToString(CultureInfo.InvariantCulture), date = rate.Date };
        }

        /// <summary>
        /// First half of a conversion. It reads the selected request rows and, for orders, their
        /// accepted offers, then builds editable drafts without saving any document.
        /// </summary>
        internal async Task<object> PrepareConversion(
            string program, RequestConversionPrepare input, OrderEditorService orders,
            InvoiceEditorService invoices, CancellationToken ct) {
            // Precondition: 1 to 1000 non-null rows with distinct Ids. A single-offer conversion
            // must also name exactly one row and exactly one offer id.
            if (input.SingleOffer && (input.Rows?.Length != 1 || input.OfferIds?.Length != 1)
                || input.Rows is not { Length: > 0 and <= 1000 } || input.Rows.Any(r => r == null)
                || input.Rows.Select(r => r.Id).Distinct().Count() != input.Rows.Length)
                throw new ArgumentException("Dönüştürülecek talep satırlarını seçin.");
            var context = await ConversionAccess(program, input.Target, ct);
            // The client echoes the scope it listed under; a mismatch means the visible set
            // differs from what the user selected.
            if (input.Scope != context.Scope(program)) throw new ErpAccessDeniedException();
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            // The serializable transaction keeps the rows read below stable until the commit at
            // the end, so version checks and drafts describe one consistent state.
            await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            var store = Store(c, context, program);
            var lines = new List<RequestConversionLine>();
            // Rows are processed in ascending Id order whatever order the client sent them in,
            // which also fixes the line order inside each draft.
            foreach (var selected in input.Rows.OrderBy(r => r.Id)) {
                var request = await store.Row(selected.Id, t, ct);
                // Optimistic concurrency: the version the client saw must still match the stored
                // row, otherwise the user must reload (409).
                if (RequestStore.RowVersion(request) != selected.Version)
                    throw new CardRuleException("Talep değişti. Listeyi yenileyin.", 409);
                if (input.Target == "invoice") ValidateInvoiceRequest(request);
                var material = await store.Cards.Reference(false, (int)RequestStore.N(request, "MalzemeId"), t, false, ct);
                if (input.Target == "order") {
                    // Only offers that are accepted and not yet ordered qualify. When OfferIds is
                    // null, every such offer of the row is taken, so one request can produce
                    // several lines, one per offer.
                    foreach (var offer in (await store.OfferRows(selected.Id, t, ct)).Where(o =>
                        o.GetValueOrDefault("KabulEdildi") is true && o.GetValueOrDefault("SiparisOlustu") is not true
                        && (input.OfferIds == null || input.OfferIds.Contains((int)RequestStore.N(o, "Id")))))
                    {
                        await store.Cards.Reference(true, (int)RequestStore.N(offer, "CariId"), t, true, ct);
                        // Quantity rule for orders: take OnaylananMiktar when it is above zero and
                        // this is not a single-offer conversion, otherwise TalepMiktari. For
                        // example, an approved quantity of 8 against a requested 10 gives 8, while
                        // a single-offer conversion gives 10. The price comes from
                        // RequestRules.OfferPrice using the offer's foreign price and rate.
                        lines.Add(new RequestConversionLine(request, offer, material,
                            !input.SingleOffer && RequestStore.N(request, "OnaylananMiktar") > 0
                                ? RequestStore.N(request, "OnaylananMiktar") : RequestStore.N(request, "TalepMiktari"),
                            RequestRules.OfferPrice(RequestStore.N(offer, "FiyatDovizli"), RequestStore.N(offer, "Kur")),
                            new InvoiceCurrency((int)RequestStore.N(offer, "DovizTuru"), RequestStore.N(offer, "Kur"))));
                    }
                    continue;
                }
                // For invoices the requesting customer card must resolve. The line keeps the local
                // currency (type 1, rate 1).
                await store.Cards.Reference(true, (int)RequestStore.N(request, "IsteyenCariId"), t, true, ct);
                // Unlike the order branch, the approved quantity is used whenever it is present,
                // even if it is zero. The approved price replaces the requested price only when it
                // is not null.
                lines.Add(new RequestConversionLine(request, null, material!, request.GetValueOrDefault("OnaylananMiktar") == null
                    ? RequestStore.N(request, "TalepMiktari") : RequestStore.N(request, "OnaylananMiktar"),
                    request.GetValueOrDefault("OnayliFiyat") == null ? RequestStore.N(request, "TalepFiyat")
                    : RequestStore.N(request, "OnayliFiyat"), new InvoiceCurrency(1, 1)));
            }
            // An empty result is possible even with valid rows, for example when no offer was
            // accepted or every accepted offer was already ordered.
            if (lines.Count == 0)
                throw new CardRuleException("Dönüşüme uygun kabul edilmiş teklif bulunamadı.", 400);
            var groups = new List<object>();
            // One draft per counterparty: orders group by the offer's CariId and invoices by the
            // request's IsteyenCariId. Lines for suppliers 10, 10 and 20 therefore give two
            // drafts.
            foreach (var group in lines.GroupBy(l => input.Target == "order"
                ? (int)RequestStore.N(l.Offer, "CariId") : (int)RequestStore.N(l.Request, "IsteyenCariId"))) {
                // The editor service's own payload is the base object; BuildRequestDraft then
                // overwrites its header, lines and identity fields.
                object raw = input.Target == "order" ? await orders.Open("purchases", ct, "Ekle")
                    : await invoices.Open("sales", 0, 3, ct, false);
                var draft = await BuildRequestDraft(raw, group.Key, group.ToArray(), input.Target, c, t, store, ct, invoices);
                // This source (scope, target, per-line Source and the single-offer flag) is what
                // ConvertOrder or ConvertInvoice later receive as input.Source. There it is
                // re-read and re-checked against the database.
                draft["requestConversion"] = JsonSerializer.SerializeToNode(new RequestConversionSource(
                    input.Scope, input.Target, group.Select(l => l.Source).ToArray(), input.SingleOffer), ErpDecimalJson.Api);
                groups.Add(draft);
            }
            // The rights are re-checked just before commit, so a permission change during
            // preparation discards the work.
            await Reauthorize(context, program, input.Target == "invoice" ? "Cikar" : "Oku", ct);
            await t.CommitAsync(ct);
            return new { groups };
        }

        /// <summary>
        /// Turns the editor payload into a new unsaved document for one customer, filling one line
        /// per conversion line in the order given.
        /// </summary>
        private async Task<JsonObject> BuildRequestDraft(
            object raw, int customer, RequestConversionLine[] lines, string target,
            SqlConnection c, SqlTransaction t, RequestStore store,
            CancellationToken ct, InvoiceEditorService invoices) {
            var data = JsonSerializer.SerializeToNode(raw, ErpDecimalJson.Api)!.AsObject();
            var header = data["header"]!.AsObject();
            var customerCard = await store.Cards.Reference(true, customer, t, true, ct);
            // "No" is cleared and id/version are reset further down so that saving creates a new
            // document.
            header["CariId"] = customer; header["No"] = "";
            header["Aciklama"] = target == "order" ? "Satınalma Talep" : "Talep Onayından Kayıt";
            header["DovizTuru"] = 1;
            // The header is always local currency. Each line carries its own currency type and
            // rate from the offer.
            header["DovizKuru"] = "1";
            if (target == "order") {
                // Picks the lowest-ID warehouse with RehberSira=1; when none exists, AmbarId is
                // left as the editor payload had it.
                var warehouses = await store.Rows(t, "SELECT TOP(1) ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND RehberSira=1 ORDER BY ID", ct);
                if (warehouses.Count > 0) header["AmbarId"] = (int)RequestStore.N(warehouses[0], "ID");
                // Requested delivery is the latest offer TerminTarihi, with missing dates and
                // today counted as today. Offers due yesterday and next week give next week; if
                // all are past, the result is today.
                header["IstenilenTeslimTarihi"] = lines.Select(l => l.Offer?.GetValueOrDefault("TerminTarihi") as DateTime? ?? DateTime.Today)
                    .Append(DateTime.Today).Max();
            }
            var draftLines = new List<Dictionary<string, object?>>();
            foreach (var source in lines) {
                var request = source.Request; var material = source.Material;
                // Resolves the request's unit against the material's unit list. The resolved
                // Factor converts the line quantity into the base quantity below.
                var unit = InvoiceUnits.Resolve(material,
                    new InvoiceLineInput(0, (int)RequestStore.N(request, "MalzemeId"),
                        RequestStore.S(request, "Birim"), source.Quantity, source.Price, 0, Array.Empty<decimal>(), "",
                        (int)RequestStore.N(request, "BrmSira"), RequestStore.N(request, "BrmCarpan"),
                        null, null, ExtraTax: null, Lot: null));
                // AnaMiktari is quantity times unit factor; 5 in a unit with factor 12 gives 60.
                // The VAT rate uses AlisKdv for orders and Kdv for invoices, matching what
                // ValidateConversionLine later expects. WebRequestId links the line back to its
                // request.
                draftLines.Add(new Dictionary<string, object?> { ["ID"] = 0, ["MalzemeId"] = request["MalzemeId"],
                    ["Kodu"] = material["Kodu"], ["MalzemeAdi"] = material["Adi"], ["Brm"] = unit.Name,
                    ["BrmSira"] = unit.Sequence, ["BrmCarpani"] = unit.Factor, ["Miktar"] = source.Quantity,
                    ["AnaMiktari"] = source.Quantity * unit.Factor, ["BrmFiyati"] = source.Price,
                    ["KdvOran"] = RequestStore.N(material, target == "order" ? "AlisKdv" : "Kdv"),
                    ["Aciklama"] = (target == "order" ? "Satınalma Talep " : "Talep No: ") + RequestStore.S(request, "No"),
                    ["DovizTuru"] = source.Currency.Type, ["DovizKuru"] = source.Currency.Rate,
                    ["DovizBirimFiyat"] = source.Offer?.GetValueOrDefault("FiyatDovizli") ?? source.Price,
                    ["units"] = InvoiceUnits.Read(material),
                    ["priceScale"] = await ErpPricePrecision.Read(c, target == "order" ? "SiparisDetaylari" : "BelgeDetaylari", ct, t),
                    ["materialVersion"] = CardRecordValues.Version(material),
                    ["WebRequestId"] = request["Id"] });
                // Otomatik iskontolu malzeme fiyatları, talep üstünden fatura üretilirken tekrar uygulanmaz.
                foreach (var i in Enumerable.Range(1, 6)) draftLines[^1]["Isk" + i] = 0m;
            }
            // Replaces whatever lines the editor payload contained.
            data["lines"] = JsonSerializer.SerializeToNode(draftLines, ErpDecimalJson.Api);
            data["id"] = 0; data["version"] = "";
            // Display label is the customer code and name joined by a middle dot.
            data["customerName"] = RequestStore.S(customerCard, "Kodu") + " · " + RequestStore.S(customerCard, "Adi");
            data["customer"] = JsonSerializer.SerializeToNode(new { id = customer, code = RequestStore.S(customerCard, "Kodu"), name = RequestStore.S(customerCard, "Adi") });
            // Only invoice drafts get a materials list: one view per distinct MalzemeId, built by
            // the invoice editor service.
            if (target == "invoice")
                data["materials"] = JsonSerializer.SerializeToNode(lines.DistinctBy(l => RequestStore.N(l.Request, "MalzemeId"))
                    .Select(l => invoices.RequestMaterialView(l.Material)), ErpDecimalJson.Api);
            return data;
        }

        /// <summary>
        /// Second-half loader. It rebuilds conversion lines from a client-returned source inside
        /// the caller's transaction and keeps the source's row order, because callers pair the
        /// result with document lines by index.
        /// </summary>
        internal static async Task<List<RequestConversionLine>> ConversionLines(
            RequestStore store, RequestConversionSource source, SqlTransaction t, CancellationToken ct)
        {
            // Rows must be 1 to 1000, non-null and distinct by the (Id, OfferId) pair, since one
            // request may appear once per chosen offer.
            if (source.Rows is not { Length: > 0 and <= 1000 } || source.Rows.Any(r => r == null)
                || source.Rows.Select(r => (r.Id, r.OfferId)).Distinct().Count() != source.Rows.Length)
                throw new ArgumentException("Talep dönüşüm kaynağı geçersiz.");
            var result = new List<RequestConversionLine>();
            foreach (var selected in source.Rows) {
                var request = await store.Row(selected.Id, t, ct);
                if (RequestStore.RowVersion(request) != selected.Version)
                    throw new CardRuleException("Talep değişti. Dönüşümü yeniden açın.", 409);
                if (source.Target == "invoice") ValidateInvoiceRequest(request);
                var material = await store.Cards.Reference(false, (int)RequestStore.N(request, "MalzemeId"), t, false, ct);
                if (source.Target == "order") {
                    // The offer must be among the request's own offer rows; an unknown or foreign
                    // offer id is treated as access denied rather than a conflict.
                    var offer = (await store.OfferRows(selected.Id, t, ct)).SingleOrDefault(o => RequestStore.N(o, "Id") == selected.OfferId)
                        ?? throw new ErpAccessDeniedException();
                    // The offer is rejected with 409 if it changed since preparation, is no longer
                    // accepted, or was already turned into an order.
                    if (RequestStore.Version(offer) != selected.OfferVersion
                        || offer.GetValueOrDefault("KabulEdildi") is not true
                        || offer.GetValueOrDefault("SiparisOlustu") is true)
                        throw new CardRuleException("Teklif değişti veya sipariş zaten oluştu.", 409);
                    // The quantity, price and currency rules are the same as in PrepareConversion,
                    // so a faithful round trip reproduces the draft values.
                    result.Add(new RequestConversionLine(request, offer, material,
                        !source.SingleOffer && RequestStore.N(request, "OnaylananMiktar") > 0
                            ? RequestStore.N(request, "OnaylananMiktar") : RequestStore.N(request, "TalepMiktari"),
                        RequestRules.OfferPrice(RequestStore.N(offer, "FiyatDovizli"), RequestStore.N(offer, "Kur")),
                        new InvoiceCurrency((int)RequestStore.N(offer, "DovizTuru"), RequestStore.N(offer, "Kur"))));
                } else {
                    // The invoice rule likewise repeats PrepareConversion: the approved quantity
                    // and price are used when they are not null.
                    result.Add(new RequestConversionLine(request, null, material!, request.GetValueOrDefault("OnaylananMiktar") == null
                        ? RequestStore.N(request, "TalepMiktari") : RequestStore.N(request, "OnaylananMiktar"),
                        request.GetValueOrDefault("OnayliFiyat") == null ? RequestStore.N(request, "TalepFiyat")
                        : RequestStore.N(request, "OnayliFiyat"), new InvoiceCurrency(1, 1)));
                }
            }
            return result;
        }
        /// <summary>
        /// An invoice can only come from an approved request that has no FaturaId yet and that
        /// references a material.
        /// </summary>
        private static void ValidateInvoiceRequest(Dictionary<string, object?> row) {
            if (row.GetValueOrDefault("Onaylandi") is not true || RequestStore.N(row, "FaturaId") > 0)
                throw new CardRuleException("Talep onaylanmamış veya zaten faturalanmış.", 409);
            if (RequestStore.N(row, "MalzemeId") <= 0)
                throw new CardRuleException("Talepte fatura kalemi oluşturacak malzeme bulunmuyor.", 409);
        }

        /// <summary>
        /// Compares what the submitted document line says against what the stored request and offer
        /// imply. The expected side is derived here, and the actual side and the discounts come
        /// from the caller.
        /// </summary>
        internal static void ValidateConversionLine(
            RequestConversionLine source, int material, string unit, int sequence, decimal? factor,
            decimal quantity, decimal price, decimal vat, decimal[] discounts, InvoiceCurrency currency, int customer) {
            // Expected VAT is Kdv without an offer and AlisKdv with one. The expected customer is
            // the offer's CariId or the request's IsteyenCariId, mirroring the grouping used in
            // PrepareConversion.
            RequestConversionRules.Validate(new(
                (int)RequestStore.N(source.Request, "MalzemeId"),
                RequestStore.S(source.Request, "Birim"),
                (int)RequestStore.N(source.Request, "BrmSira"),
                RequestStore.N(source.Request, "BrmCarpan"),
                source.Quantity, source.Price,
                RequestStore.N(source.Material, source.Offer == null ? "Kdv" : "AlisKdv"),
                source.Currency,
                (int)RequestStore.N(source.Offer ?? source.Request, source.Offer == null ? "IsteyenCariId" : "CariId")),
                new(material, unit, sequence, factor, quantity, price, vat, currency, customer), discounts);
        }

        /// <summary>
        /// Saves a new purchase order built from a prepared draft and marks the used request offers
        /// as converted, all in one serializable transaction.
        /// </summary>
        internal async Task<object> ConvertOrder(
            string program, RequestOrderConversion input, OrderEditorService orders,
            CancellationToken ct) {
            var context = await ConversionAccess(program, "order", ct);
            // The document must be a new purchases order (Id 0, not copied), with 1 to 1000
            // non-null lines and exactly one line per source row.
            if (input.Source == null || input.Document == null || input.Source.Scope != context.Scope(program)
                || input.Source.Target != "order" || input.Document.Kind != "purchases"
                || input.Document.Id != 0 || input.Document.CopyFromId != 0
                || input.Document.Lines is not { Length: > 0 and <= 1000 }
                || input.Document.Lines.Any(l => l == null)
                || input.Document.Lines.Length != input.Source.Rows?.Length)
                throw new ArgumentException("Talep için yeni satınalma siparişi gerekli.");
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            await using var t = (SqlTransaction)await c.BeginTransactionAsync(
                IsolationLevel.Serializable, ct);
            var store = Store(c, context, program);
            // The lines come back in source row order; document line i is checked against
            // conversion line i, so the client must keep the draft's line order.
            var lines = await ConversionLines(store, input.Source, t, ct);
            for (int i = 0; i < lines.Count; i++) {
                var l = input.Document.Lines[i];
                ValidateConversionLine(lines[i], l.MaterialId, l.Unit, l.UnitSequence, l.UnitFactor,
                    l.Quantity, l.Price, l.Vat, l.Discounts, l.Currency, input.Document.CustomerId);
            }
            // The callback runs inside SaveCore with the new order id, so completing the
            // conversion and re-checking rights happen before the outer commit.
            var result = await orders.SaveCore(input.Document, ct, c, t, async (tx, id) => {
                await store.CompleteOrderConversion(tx, lines, id, ct);
                await Reauthorize(context, program, "Oku", ct);
            });
            // Committing last means any failure in validation, saving, completion or
            // reauthorization leaves nothing written.
            await t.CommitAsync(ct);
            return result;
        }

        /// <summary>
        /// Invoice counterpart of ConvertOrder. It saves a new sales document of type 3 and links
        /// the request rows to it.
        /// </summary>
        internal async Task<object> ConvertInvoice(string program, RequestInvoiceConversion input,
            InvoiceEditorService invoices, CancellationToken ct) {
            var context = await ConversionAccess(program, "invoice", ct);
            // The document must be new, sales kind, type 3, with no Incoming or DispatchBilling
            // data, and one line per source row.
            if (input.Source == null || input.Document == null || input.Source.Scope != context.Scope(program)
                || input.Source.Target != "invoice" || input.Document.Kind != "sales" || input.Document.Type != 3
                || input.Document.Id != 0 || input.Document.Incoming != null || input.Document.DispatchBilling != null
                || input.Document.Lines is not { Length: > 0 and <= 1000 }
                || input.Document.Lines.Length != input.Source.Rows?.Length)
                throw new ArgumentException("Talep için yeni satış iade faturası gerekli.");
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            await using var t = (SqlTransaction)await c.BeginTransactionAsync(
                IsolationLevel.Serializable, ct);
            var store = Store(c, context, program);
            var lines = await ConversionLines(store, input.Source, t, ct);
            for (int i = 0; i < lines.Count; i++) {
                var l = input.Document.Lines[i];
                ValidateConversionLine(lines[i], l.MaterialId, l.Unit, l.UnitSequence, l.UnitFactor,
                    l.Quantity, l.Price, l.Vat, l.Discounts, l.Currency, input.Document.CustomerId);
            }
            // The save shares the connection and transaction, so the invoice stays uncommitted
            // until the final commit.
            var result = await invoices.Save(input.Document, ct, false, null, c, t);
            // The receipt supplies the new invoice id and the write authority needed for the
            // re-checks below.
            if (result is not InvoiceSaveReceipt receipt)
                throw new InvalidOperationException("Fatura kayıt sonucu geçersiz.");
            await store.CompleteInvoiceConversion(t, lines, receipt.id, ct);
            await Reauthorize(context, program, "Cikar", ct);
            // Both the request rights ("Cikar") and the invoice write rights are confirmed again
            // before commit.
            await invoices.ReauthorizeWrite(receipt.WriteAuthority, "sales", false, ct);
            await t.CommitAsync(ct);
            return result;
        }

        /// <summary>
        /// Demo mode applies when the database settings are not configured or the
        /// Platform:ForceDemo setting is true.
        /// </summary>
        private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

        private async Task<bool> Permission(string p, string a,
            CancellationToken ct) => await identities.CustomerPermission(menu.AktifKullanici, a, ct, p);

        /// <summary>
        /// Builds the caller's context. It fails with 409 in demo mode and denies access without a
        /// user, without company use, or without both "Oku" and the requested action on this
        /// program.
        /// </summary>
        private async Task<RequestContext> Access(string program, string action,
            CancellationToken ct) {
            // The mode lookup runs for its own effect before any other check; its result is not
            // used here.
            _ = RequestMode.Get(program);
            if (Demo) throw new CardRuleException(
                "Talep işlemleri için ERP şirket bağlantısı gereklidir.", 409);
            // The menu is loaded first because the active user, company and connections below all
            // come from it.
            await menu.YukleAsync(ct);
            var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
            if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)
                || !await Permission(program, "Oku", ct)
                || !await Permission(program, action, ct)) throw new ErpAccessDeniedException();
            await using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            // Single() requires exactly one user row. Number16 is read from the active company's
            // settings in the same query.
            var row = (await SqlRowReader.Read(system, null,
                "SELECT YetkiSatinalmaOnay,DigerYetkiFiyatTutarsalAlanlarKapali,(SELECT TumBelgelerdeNo16KarekterIleSinirla FROM dbo.Sirketler WHERE ID=@companyId) Number16 FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", user.Id), ("@companyId", menu.AktifSirket.Id))).Single();
            // Prices is true for admins, or when the user's price-field restriction flag is not
            // set. The number limit is 16 when the company flag is set, otherwise 50.
            return new(menu.SirketNo, menu.AktifSirket.Id, user.Id,
                user.DisplayName, await identities.CustomersAsync(user, menu.SirketNo, ct, program),
                user.Admin, row.GetValueOrDefault("YetkiSatinalmaOnay") is true,
                user.Admin || row.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true,
                row.GetValueOrDefault("Number16") is true ? 16 : 50);
        }
        /// <summary>
        /// Re-runs Access and denies the call if any context value differs from the one the
        /// operation started with. Codes, departments and hidden types are compared element by
        /// element in order.
        /// </summary>
        private async Task Reauthorize(RequestContext context, string program, string action, CancellationToken ct) {
            var now = await Access(program, action, ct);
            if (now.Scope(program) != context.Scope(program) || now.Admin != context.Admin
                || now.Purchasing != context.Purchasing || now.Prices != context.Prices
                || now.NumberLimit != context.NumberLimit || now.Access.Unrestricted != context.Access.Unrestricted
                || !now.Access.Codes.SequenceEqual(context.Access.Codes)
                || !now.Access.Departments.SequenceEqual(context.Access.Departments)
                || !now.Access.HiddenTypes.SequenceEqual(context.Access.HiddenTypes))
                throw new ErpAccessDeniedException();
        }
        /// <summary>
        /// Each store shares the given connection and is bound to the caller's context and the
        /// program's mode.
        /// </summary>
        private RequestStore Store(SqlConnection c, RequestContext context, string program) =>
            new(c, settings.CommandTimeoutSeconds, context, RequestMode.Get(program));

        /// <summary>
        /// Suggests a purchase price for a material and unit, allowed only with price visibility in
        /// mode types 1 or 2.
        /// </summary>
        internal async Task<object> MaterialPrice(
            string program, RequestMaterialPrice input, CancellationToken ct) {
            var context = await Access(program, "Oku", ct);
            if (!context.Prices || RequestMode.Get(program).Type is not (1 or 2))
                throw new ErpAccessDeniedException();
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var material = await Store(c, context, program).Cards.Reference(false, input.MaterialId, null, false, ct);
            // The unit is chosen by sequence among the material's units; its Factor scales the
            // price lookup.
            var unit = InvoiceUnits.Read(material).SingleOrDefault(u => u.Sequence == input.UnitSequence)
                ?? throw new ArgumentException("Malzeme birimi geçersiz.");
            await using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            // The full company row from the system database is passed to the pricing service.
            var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", context.CompanyId))).Single();
            var value = await new ErpPricingService(c, context.Company,
                settings.CommandTimeoutSeconds).RequestPurchasePrice(material, company, input.Date, unit.Factor, ct, 3);
            return new { value = value.ToString(CultureInfo.InvariantCulture) };
        }

        internal async Task<object> PurchasePrices(string program,
            RequestPriceQuery input, CancellationToken ct) {
            var context = await Access(program, "Oku", ct);
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            return await Store(c, context, program).PurchasePrices(input, ct);
        }

        /// <summary>
        /// Lists requests. In demo mode it answers with an empty list and every permission false
        /// instead of calling Access, which would throw there.
        /// </summary>
        internal async Task<object> List(string program, string status, DateTime? from, DateTime? to,
            CancellationToken ct) {
            var mode = RequestMode.Get(program);
            if (Demo) return new { mode, requests = Array.Empty<object>(), scope = "demo", prices = false,
                demo = true, permissions = new { create = false, update = false, delete = false, approve = false },
                message = "Örnek ortam. Talep kayıtları için ERP şirket bağlantısı gereklidir." };
            var context = await Access(program, "Oku", ct);
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var store = Store(c, context, program);
            var requests = await store.List(status, from, to, ct);
            // The permission flags are computed per call so the client can enable buttons.
            // Approval combines the mode type, admin and purchasing flags with the "Cikar"
            // permission.
            return new { mode, requests, scope = context.Scope(program), prices = context.Prices, demo = false,
                permissions = new { create = await Permission(program, "Ekle", ct),
                    update = await Permission(program, "Duzenle", ct),
                    delete = await Permission(program, "Cikar", ct),
                    approve = RequestRules.CanApprove(mode.Type, context.Admin, context.Purchasing,
                        await Permission(program, "Cikar", ct)) } };
        }

        /// <summary>
        /// Id 0 opens a new request. Opening a new record or a copy needs "Ekle"; an existing
        /// record needs only "Oku".
        /// </summary>
        internal async Task<object> Open(string program, int id, bool copy, CancellationToken ct) {
            if (id < 0) throw new ArgumentException("Talep kimliği geçersiz.");
            var context = await Access(program, id == 0 || copy ? "Ekle" : "Oku", ct);
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var store = Store(c, context, program);
            // The third argument is true only for an existing, non-copied record when the user
            // lacks "Duzenle". The last argument passes the "Ekle" permission.
            return await store.Open(id, copy,
                id > 0 && !copy && !await Permission(program, "Duzenle", ct),
                menu.BolumNo ?? "", ct, await Permission(program, "Ekle", ct));
        }

        internal async Task<object> Lookup(string program, string kind, string search, int id, CancellationToken ct) {
            var context = await Access(program, "Oku", ct);
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            return await Store(c, context, program).Lookup(kind, search, id, ct);
        }

        internal async Task<object> Save(string program, RequestSave input, CancellationToken ct) {
            // The input is validated against the mode before any database or permission work.
            RequestRules.Validate(input, RequestMode.Get(program));
            var action = input.Id > 0 ? "Duzenle" : "Ekle";
            var context = await Access(program, action, ct);
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            // The store receives Reauthorize as a callback so it can re-check rights at its own
            // point inside the save.
            var id = await Store(c, context, program).Save(input, menu.BolumNo ?? "", ct,
                () => Reauthorize(context, program, action, ct));
            return new { id };
        }

        internal async Task<object> Definition(string program, RequestDefinitionSave input, CancellationToken ct) {
            var mode = RequestMode.Get(program);
            if (!mode.Definition) throw new ArgumentException("Talep tanımı seçin.");
            // Deleting needs "Cikar", updating an existing definition needs "Duzenle", and
            // creating one needs "Ekle".
            var action = input.Delete ? "Cikar" : input.Id > 0 ? "Duzenle" : "Ekle";
            var context = await Access(program, action, ct);
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var id = await Store(c, context, program).Definition(input, ct, () => Reauthorize(context, program, action, ct));
            return new { id };
        }

        internal async Task<object> Command(string program, RequestCommand input, CancellationToken ct) {
            var mode = RequestMode.Get(program);
            RequestRules.Validate(input, mode.Type);
            // The required permission depends on the command and the mode type.
            var action = RequestRules.CommandPermission(input.Action, mode.Type);
            var context = await Access(program, action, ct);
            // Approval-type commands also need the approval rule, which includes the "Cikar"
            // permission.
            if (input.Action is "approve" or "reject" or "accept" or "accept-lowest"
                && !RequestRules.CanApprove(mode.Type, context.Admin, context.Purchasing, await Permission(program, "Cikar", ct)))
                throw new ErpAccessDeniedException();
            // Accepting offers additionally requires price visibility.
            if (!context.Prices && input.Action is "accept" or "accept-lowest") throw new ErpAccessDeniedException();
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            return await Store(c, context, program).Command(input, ct,
                () => Reauthorize(context, program, action, ct));
        }

        /// <summary>
        /// Offers exist only for mode type 1 and are shown only to users who can see prices.
        /// </summary>
        internal async Task<object> Offers(string program, int id, CancellationToken ct) {
            var context = await Access(program, "Oku", ct);
            if (!context.Prices || RequestMode.Get(program).Type != 1) throw new ErpAccessDeniedException();
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            return await Store(c, context, program).Offers(id, ct);
        }

        internal async Task<object> SaveOffers(string program, RequestOffersSave input, CancellationToken ct) {
            var context = await Access(program, "Oku", ct);
            // Saving offers uses the same rule as order conversion: type 1, price visibility and
            // the type-1 approval check.
            if (RequestMode.Get(program).Type != 1 || !context.Prices || !RequestRules.CanApprove(1, context.Admin, context.Purchasing, false))
                throw new ErpAccessDeniedException();
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            return await Store(c, context, program).SaveOffers(input, ct, () => Reauthorize(context, program, "Oku", ct));
        }

        /// <summary>
        /// With file 0 this lists a request's documents; otherwise it returns that single file's
        /// content. Only mode type 5 has documents.
        /// </summary>
        internal async Task<object> Documents(string program, int id, int file, CancellationToken ct) {
            var context = await Access(program, "Oku", ct);
            if (RequestMode.Get(program).Type != 5) throw new ArgumentException("Dokümanlar müşteri iş talebine aittir.");
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var store = Store(c, context, program);
            // The repeatable-read transaction keeps the request row and document rows read here
            // unchanged until commit.
            await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
            // The request row is loaded and discarded, so any failure RequestStore.Row raises for
            // this id stops the call before documents are read.
            await store.Row(id, t, ct);
            if (file == 0) {
                // Lists metadata only: the size comes from DATALENGTH and a SHA-256 hash of the
                // content stands in for the bytes.
                var rows = await store.Rows(t, "SELECT Id id,Aciklama,DosyaAdi,Uzanti,DosyaTuru,DATALENGTH(Belge) Boyut,KullaniciId,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) ContentHash FROM dbo.TalepDokuman WHERE TalepId=@id ORDER BY Id", ct, ("@id", id));
                // Each row gets the version that SaveDocument later compares before deleting.
                foreach (var row in rows) row["version"] = RequestStore.Version(row);
                await t.CommitAsync(ct);
                return new { documents = rows, admin = context.Admin };
            }
            // The file must belong to this request; otherwise the call is denied.
            var selected = (await store.Rows(t, "SELECT Belge,DosyaAdi FROM dbo.TalepDokuman WHERE TalepId=@id AND Id=@file", ct, ("@id", id), ("@file", file)))
                .SingleOrDefault() ?? throw new ErpAccessDeniedException();
            await t.CommitAsync(ct);
            // A null content becomes an empty file, and Path.GetFileName drops any directory part
            // of the stored name. The last argument enables range processing.
            return Results.File(selected["Belge"] as byte[] ?? Array.Empty<byte>(), "application/octet-stream",
                Path.GetFileName(RequestStore.S(selected, "DosyaAdi")), true);
        }

        /// <summary>
        /// Adds or deletes one document of a type-5 request under "Duzenle". Deleting is reserved
        /// for admins.
        /// </summary>
        internal async Task<object> SaveDocument(string program, int id, RequestDocumentSave input, CancellationToken ct) {
            var context = await Access(program, "Duzenle", ct);
            // Scope must match the listing, the document id cannot be negative, and only admins
            // may delete.
            if (RequestMode.Get(program).Type != 5 || input.Scope != context.Scope(program)
                || input.Id < 0 || input.Delete && !context.Admin)
                throw new ErpAccessDeniedException();
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var store = Store(c, context, program);
            await using var t = (SqlTransaction)await c.BeginTransactionAsync(
                IsolationLevel.Serializable, ct);
            // The request row is loaded first, as in Documents, before any document change.
            await store.Row(id, t, ct);
            if (input.Delete) {
                // UPDLOCK and HOLDLOCK lock the document row until commit, so the version check
                // and the delete see the same row.
                var current = (await store.Rows(t,
                       "SELECT Id id,Aciklama,DosyaAdi,Uzanti,DosyaTuru,DATALENGTH(Belge) Boyut,KullaniciId,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) ContentHash FROM dbo.TalepDokuman WITH(UPDLOCK,HOLDLOCK) WHERE TalepId=@id AND Id=@file",
                       ct, ("@id", id), ("@file", input.Id))).SingleOrDefault()
                    ?? throw new ErpAccessDeniedException();
                // The version computed here must equal the one returned by the listing; otherwise
                // the user must reload (409).
                if (input.Version != RequestStore.Version(current))
                    throw new CardRuleException("Doküman değişti. Listeyi yenileyin.", 409);
                await store.Rows(t, "DELETE dbo.TalepDokuman WHERE TalepId=@id AND Id=@file", ct,
                    ("@id", id), ("@file", input.Id));
            }
            else {
                // New documents must be sent with Id 0; a missing byte array is stored as empty
                // content.
                if (input.Id != 0) throw new ArgumentException("Doküman kimliği geçersiz.");
                await store.AddDocument(id, new(input.Name, input.Description, input.Bytes ?? Array.Empty<byte>()), t, ct);
            }
            // Only deletions write an audit entry here.
            if (input.Delete)
                await store.Audit(t, id, "Talep dokümanı sil", false, ct, true);
            // Rights are confirmed once more before the add or delete is committed.
            await Reauthorize(context, program, "Duzenle", ct);
            await t.CommitAsync(ct);
            return new { saved = true };
        }
    }
}
