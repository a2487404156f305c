/*
 * Lists dispatch-note lines that can be partly invoiced, bills a chosen set of them as one sales
 * invoice, and reads the payment terms of a document's lines. PartialDispatchList and
 * BillPartialDispatch both load candidate lines through PartialSources, and the list hands each
 * line's version and a user:company scope string back to the caller. BillPartialDispatch checks
 * those values again before building an InvoiceEditInput and passing a PartialDispatchPlan to
 * Save. PreparePartialDispatch, PartialDispatchValues and LogPartialDispatch take that plan, with
 * request lines and snapshots kept at the same index, and the async ones work on an open
 * connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using Microsoft.Extensions.Configuration;

namespace BrivoVel.Server
{
    internal sealed partial class InvoiceEditorService
    {
        /// <summary>
        /// Checks the dates and access first, then joins each source line to its material row and
        /// drops lines whose material is missing or outside the caller's access.
        /// </summary>
        internal async Task<object> PartialDispatchList(int customerId, DateTime start, DateTime end, CancellationToken ct)
        {
            // Oku
            PartialDates(customerId, start, end);
            var access = await PartialDispatchAccess(ct);
            // Demo mode returns an empty, queued result before any connection is opened.
            if (Demo) return new { scope = "demo", queued = true, rows = Array.Empty<object>() };
            using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            var sources = await PartialSources(c, null, customerId, start, end, access, ct);
            var items = await Rows(c, null,
                "SELECT MalzemeId,Kodu,Adi,BolumKodu,YetkiKodu FROM dbo.Malzemeler WHERE SirketKodu=@company", ct,
                ("@company", menu.SirketNo));
            var rows = new List<object>();
            foreach (var source in sources)
            {
                // SingleOrDefault throws if two material rows share the same MalzemeId, so
                // duplicate material ids fail the whole listing.
                var item = items.SingleOrDefault(m => N(m, "MalzemeId") == N(source.Line, "MalzemeId"));
                if (item == null || !RecordInScope(access, item)) continue;
                // Only these whitelisted columns are copied into the returned row; every other
                // column of the source line stays server-side.
                var row = source.Line.Where(p => p.Key is "Tarih" or "No" or "Miktar" or "Brm" or "Net" or "Kdv" or "BrmFiyati" or "GenelIsk1" or "Brut" or "Isk1" or "Isk2" or "Isk3" or "Isk4" or "Isk5" or "Isk6" or "GenelTutar").ToDictionary(p => p.Key, p => p.Value);
                row["id"] = (int)N(source.Line, "ID");
                row["version"] = source.Version;
                row["MalzemeKodu"] = item.GetValueOrDefault("Kodu");
                row["MalzemeAdi"] = item.GetValueOrDefault("Adi");
                // The quantity to invoice always starts at zero in the listing.
                row["FaturalanacakMiktar"] = 0;
                row["blockers"] = PartialIssues(source);
                rows.Add(row);
            }
            // This scope string must come back unchanged in BillPartialDispatch.Scope, or billing
            // is refused.
            return new { scope = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}", queued = false, rows };
        }
        internal async Task<object> BillPartialDispatch(PartialDispatchInput request, CancellationToken ct, bool rollbackOnly = false)
        {
            PartialDates(request.CustomerId, request.Start, request.End);
            var access = await PartialDispatchAccess(ct);
            if (Demo) throw new ArgumentException("Örnek ortamda mali kayıt yapılmaz.");
            if (!await identities.CanEditSalesDispatchAsync(menu.AktifKullanici, ct)) throw new ErpAccessDeniedException();
            // Needs explicit confirmation and 1 to 500 non-null lines with distinct ids; for
            // example, two lines both with Id 7 give a distinct count of 1 against a length of 2,
            // so the call throws.
            if (!request.Confirmed || request.Lines == null || request.Lines.Length is < 1 or > 500 || request.Lines.Any(l => l == null) || request.Lines.Select(l => l.Id).Distinct().Count() != request.Lines.Length) throw new ArgumentException("Faturalama için 1–500 farklı kalem ve açık onay gerekir.");
            // Rejects a request whose listing was made under another user or company.
            if (request.Scope != $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}") throw new CardRuleException("Kullanıcı/şirket değişti. Listeyi yeniden açın.");
            using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            var current = await PartialSources(c, null, request.CustomerId, request.Start, request.End, access, ct);
            var sources = new List<PartialDispatchSnapshot>();
            foreach (var line in request.Lines)
            {
                // A requested id missing from the current sources, because it is gone, outside the
                // date range or outside the caller's access, is reported as access denied.
                var source = current.SingleOrDefault(s => N(s.Line, "ID") == line.Id) ?? throw new ErpAccessDeniedException();
                // Optimistic concurrency: a version that differs from the listed one means the
                // dispatch line changed after listing.
                if (source.Version != line.Version) throw new CardRuleException("İrsaliye değişmiş. Yeniden listeleyin.");
                BrivoVel.Application.PartialDispatchBilling.Validate(line, N(source.Line, "Miktar"));
                // Any blocker that the listing showed also stops billing here, joined into one
                // message.
                var issues = PartialIssues(source); if (issues.Count > 0) throw new CardRuleException(string.Join(" · ", issues));
                sources.Add(source);
            }
            // sources[0] always exists because at least one line is required, and its header is
            // the reference for the whole invoice.
            var first = sources[0].Header;
            var department = S(first, "BolumKodu");
            var warehouse = (int)N(first, "AmbarId");
            // Every source header must match the first on department, warehouse and shipment
            // branch, because one invoice carries a single value for each.
            if (sources.Any(s => S(s.Header, "BolumKodu") != department || N(s.Header, "AmbarId") != warehouse || N(s.Header, "CariSubeId") != N(first, "CariSubeId"))) throw new CardRuleException("Farklı bölüm, ambar veya sevk şubesi tek faturada birleştirilemez.");
            var context = await NumberContext("sales", 8, request.CustomerId, department, ct);
            var contextJson = JsonSerializer.SerializeToElement(context);
            // Hidden invoices are accepted only when the numbering context reports a paper medium.
            if (request.Hidden && contextJson.GetProperty("medium").GetString() != "paper") throw new CardRuleException("ERP kaynağı gizli e-belgede geçerli numara üretmiyor. Gizli e-belge kaydı desteklenmiyor.");
            var selectedNumber = contextJson.GetProperty("selected");
            if (selectedNumber.ValueKind == JsonValueKind.Null || string.IsNullOrWhiteSpace(selectedNumber.GetProperty("Preview").GetString())) throw new CardRuleException("ERP numara şablonu bulunamadı.");
            // sources[i] lines up with request.Lines[i] because sources were added in request
            // order. Quantity, price and discounts come from the request; unit, VAT rate,
            // description, unit multiplier and cost links come from the source line.
            var body = request.Lines.Select((l, i) => { var d = sources[i].Line; return new InvoiceLineInput(0, (int)N(d, "MalzemeId"), S(d, "Brm"), l.Quantity, l.Price, N(d, "KdvOran"), l.Discounts, S(d, "Aciklama"), (int)N(d, "BrmSira"), N(d, "BrmCarpani"), new InvoiceLineExtra((int)N(d, "ProjeId"), (int)N(d, "IsTanimId"), (int)N(d, "ButceId"), "", 0, 0, "", "", "", "", "", "", "", "", (int)N(d, "MasrafMerkeziId"), null, false, null), new InvoiceCurrency(1, 1), null, 0, null, null, null, null, null, null, null, null); }).ToArray();
            var now = DateTime.Now;
            // The invoice number is the selected template's preview, and both dates are the
            // current time.
            var bulk = new InvoiceEditInput("sales", 0, "", 8, selectedNumber.GetProperty("Preview").GetString()!, now, request.CustomerId, department, warehouse, (int)N(first, "PlasiyerId"), now, "", "", "", "", "", 0, false, body, request.Scope, selectedNumber.GetProperty("Mode").GetString(), selectedNumber.GetProperty("Id").GetInt32(), false, request.AccountingConfirmed, request.BelowCostConfirmed, null, request.RiskConfirmed, null, request.StockConfirmed, request.ZeroPriceConfirmed, null, null, null, null, null, (int)N(first, "CariSubeId"), new InvoiceCurrency(1, 1), null, true, null, null, null, null, null);
            return await Save(bulk, ct, rollbackOnly, new PartialDispatchPlan(request, sources), null, null, null, null, null, false, null);
        }
        /// <summary>
        /// Runs inside the caller's transaction and reloads sources through it, so the version
        /// check sees the state that this transaction will commit against.
        /// </summary>
        private async Task PreparePartialDispatch(SqlConnection c, SqlTransaction t, PartialDispatchPlan plan, CancellationToken ct)
        {
            if (!await identities.CanEditSalesDispatchAsync(menu.AktifKullanici, ct)) throw new ErpAccessDeniedException();
            var access = await PartialDispatchAccess(ct);
            var current = await PartialSources(c, t, plan.Input.CustomerId, plan.Input.Start, plan.Input.End, access, ct);
            // Index i in Sources and Input.Lines refers to the same line, as built by
            // BillPartialDispatch.
            for (var i = 0; i < plan.Sources.Count; i++)
            {
                var source = plan.Sources[i];
                var line = plan.Input.Lines[i];
                var latest = current.SingleOrDefault(s => N(s.Line, "ID") == line.Id);
                // Catches changes made by another operation between the request check and this
                // transaction.
                if (latest == null || latest.Version != source.Version) throw new CardRuleException("İrsaliye başka bir işlemde değişti. Yeniden listeleyin.");
                // HOLDLOCK keeps the period-lock range locked until the transaction ends, so a
                // lock cannot be added for the source line's date while this save runs.
                var locks = await Rows(c, t, "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,3) AND Baslangic<=@date AND Bitis>=@date", ct,
                    ("@company", menu.SirketNo), ("@date", source.Line["Tarih"]));
                if (locks.Count > 0) throw new CardRuleException("Kaynak irsaliye dönemi kilitli.");
                await ValidateLineRemovalLinks(c, t, new[] { line.Id }, ct, true, true, false);
                await new LotDocumentGraphStore(c, t, menu.SirketNo, settings.CommandTimeoutSeconds, 3).Read([source.Line], ct);
                var values = new Dictionary<string, object>();
                var quantity = N(source.Line, "Miktar");
                // A fully billed line keeps its quantity and only gets GirisCikisKodu 0. A partial
                // one is reduced: with Miktar 10, billed 4 and BrmCarpani 12, Miktar becomes 6 and
                // AnaMiktari becomes 72.
                if (line.Quantity == quantity)
                {
                    values["GirisCikisKodu"] = 0;
                }
                else
                {
                    // Only proportional fields present on the source row are scaled to the
                    // remaining quantity.
                    foreach (var field in PartialProportionalFields)
                        if (source.Line.ContainsKey(field)) values[field] = PartialDispatchBilling.Remainder(N(source.Line, field), quantity, line.Quantity);
                    values["Miktar"] = quantity - line.Quantity;
                    values["AnaMiktari"] = (quantity - line.Quantity) * N(source.Line, "BrmCarpani");
                }
                values["DuzeltenKullaniciId"] = menu.AktifKullanici.Id;
                values["DuzeltenKullaniciAdiSoyadi"] = menu.AktifKullanici.DisplayName + " · Web App";
                values["DuzeltmeZamani"] = DateTime.Now;
                await Write(c, t, "BelgeDetaylari", "ID", line.Id, values, ct);
            }
        }
        /// <summary>
        /// Builds the new invoice line from a full copy of the source line without its ID, overlays
        /// the calculated values, then forces the source date, the requested general discount, the
        /// hidden flag and the link to the source document.
        /// </summary>
        private static (int, Dictionary<string, object>) PartialDispatchValues(PartialDispatchPlan plan, int index, Dictionary<string, object> calculated)
        {
            var source = plan.Sources[index].Line;
            var values = new Dictionary<string, object>(source);
            values.Remove("ID");
            foreach (var pair in calculated) values[pair.Key] = pair.Value;
            // Set after the overlay, so a calculated Tarih never replaces the dispatch date.
            values["Tarih"] = source["Tarih"];
            values["GenelIsk1"] = plan.Input.Lines[index].GeneralDiscount;
            values["GizliBelge"] = plan.Input.Hidden;
            values["IrsaliyeId"] = source["BelgeId"];
            // Full quantity reuses the source line's ID, for example 10 of 10; partial quantity,
            // for example 4 of 10, returns 0.
            var reusedId = plan.Input.Lines[index].Quantity == N(source, "Miktar") ? (int)N(source, "ID") : 0;
            return (reusedId, values);
        }
        /// <summary>
        /// Writes one log row per distinct source document, listing the source line ids moved into
        /// the invoice and an HTML snapshot of those lines.
        /// </summary>
        private async Task LogPartialDispatch(SqlConnection c, SqlTransaction t, PartialDispatchPlan plan, int invoiceId, CancellationToken ct)
        {
            foreach (var group in plan.Sources.GroupBy(s => N(s.Header, "Id")))
            {
                var first = group.First();
                await Write(c, t, "Log", "ID", 0, new Dictionary<string, object>
                {
                    { "Tarih", DateTime.Now },
                    { "Header", "Web App · Parçalı hızlı irsaliye faturalama" },
                    { "Details", "Web App · Fatura ID: " + invoiceId + " · Aktarılan kaynak kalemler: " + string.Join(",", group.Select(s => N(s.Line, "ID"))) },
                    { "KullaniciId", menu.AktifKullanici.Id },
                    { "KullaniciAdiSoyadi", menu.AktifKullanici.DisplayName + " · Web App" },
                    { "ModuleNo", 3 },
                    { "ProgramNo", 15 },
                    { "KayitId", (int)group.Key },
                    { "SirketKodu", menu.SirketNo },
                    { "Degistirme", true },
                    { "OncekiHaliHtml", RecordAuditHtml.Create("İrsaliye önceki hali", first.Header, group.Select(s => s.Line).ToList(), menu.SirketNo, menu.AktifKullanici.DisplayName + " · Web App", null, null, false) }
                }, ct);
            }
        }
        /// <summary>
        /// Both sides must agree on whether a payment is planned. If neither has one, they match;
        /// otherwise both planned dates must be DateTime values and equal. For example, a header
        /// with a date and a movement with none gives false.
        /// </summary>
        private static bool PlannedPaymentMatches(Dictionary<string, object> header, Dictionary<string, object> movement)
        {
            if (Present(header.GetValueOrDefault("OdemePlanlandi")) != Present(movement.GetValueOrDefault("OdemePlanlandi"))) return false;
            if (!Present(header.GetValueOrDefault("OdemePlanlandi"))) return true;
            return header.GetValueOrDefault("OdemePlanlananTarih") is DateTime planned && movement.GetValueOrDefault("OdemePlanlananTarih") is DateTime recorded && planned == recorded;
        }
        /// <summary>
        /// Returns null for a null header, for a document with no qualifying lines, for any
        /// negative payment id, or when any positive payment id fails to resolve. An unsaved
        /// document (BelgeId ≤ 0) gets an empty state that still carries the split-payment
        /// preference.
        /// </summary>
        private async Task<InvoicePaymentTermState> ReadPaymentTerm(SqlConnection c, SqlTransaction t, Dictionary<string, object> header, InvoiceSettlementState state, CancellationToken ct)
        {
            if (header == null) return null;
            var preferences = await new WebPreferencesStore(menu, settings, configuration).Read(ct);
            var split = preferences.Values.InvoiceSplitPayments;
            if (N(header, "BelgeId") <= 0) return new InvoicePaymentTermState(null, Array.Empty<int>(), new Dictionary<int, InvoicePaymentTerm>(), new Dictionary<int, int>(), Array.Empty<InvoicePaymentPlanLine>(), split);
            // Row locks are added only when a transaction is given, so plain reads take no update
            // locks.
            var hint = t == null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
            // Lines with Turu below 10 are ordered by SiraNo with nulls last, then by ID, which
            // fixes the order of the payment plan.
            var lines = await Rows(c, t, "SELECT ID,OdemeId,Net,Kdv FROM dbo.BelgeDetaylari" + hint + " WHERE BelgeId=@id AND Turu<10 ORDER BY CASE WHEN SiraNo IS NULL THEN 1 ELSE 0 END,SiraNo,ID", ct,
                ("@id", (int)N(header, "BelgeId")));
            // Payment id 0 is kept as a line without a term; only positive ids are looked up
            // below.
            var ids = lines.Select(l => (int)N(l, "OdemeId")).Distinct().ToArray();
            if (lines.Count == 0) return null;
            if (ids.Any(i => i < 0))
            {
                state.Issues.Add("Satır ödeme kodu geçersiz");
                return null;
            }
            var terms = new Dictionary<int, InvoicePaymentTerm>();
            foreach (var id in ids.Where(i => i > 0))
            {
                var found = await Rows(c, t, "SELECT * FROM dbo.OdemeTipleri" + hint + " WHERE ID=@id AND SirketKodu=@company", ct,
                    ("@id", id), ("@company", menu.SirketNo));
                state.References.AddRange(found);
                if (found.Count != 1)
                {
                    state.Issues.Add("Satır ödeme kodu bu şirkette bulunamadı");
                    continue;
                }
                var row = found[0];
                // A null Gun gives a null day count, and a SabitGun that is not a date gives null.
                var term = new InvoicePaymentTerm(id, row.GetValueOrDefault("Gun") != null ? (int)N(row, "Gun") : null, row.GetValueOrDefault("SabitGun") as DateTime?);
                try
                {
                    // Due is called only to validate the term against the document date; an
                    // ArgumentException records its message as an issue and skips the term.
                    term.Due((DateTime)header["Tarih"]);
                    terms.Add(id, term);
                }
                catch (ArgumentException ex)
                {
                    state.Issues.Add(ex.Message);
                }
            }
            // The issues are already recorded at this point, so a null return here means at least
            // one positive payment id is unresolved.
            if (terms.Count != ids.Count(i => i > 0)) return null;
            // Each plan line's amount is Net plus VAT, for example 100 + 20 = 120.
            var plan = lines.Select(l => new InvoicePaymentPlanLine((int)N(l, "OdemeId"), N(l, "Net") + N(l, "Kdv"))).ToArray();
            // A single shared term is set only when exactly one distinct payment id exists and it
            // is positive; the line-to-payment map covers every line.
            return new InvoicePaymentTermState(ids.Length == 1 && ids[0] > 0 ? terms[ids[0]] : null, lines.Select(l => (int)N(l, "ID")).ToArray(), terms, lines.ToDictionary(l => (int)N(l, "ID"), l => (int)N(l, "OdemeId")), plan, split);
        }
    }
}
