/*
 * Builds editor payloads that turn a quote or an order into a new material document, gathers
 * labels and linked dispatches for a document's "other" panel, and loads and checks a customer's
 * dispatch lines for partial transfer. MaterialDocumentConversionDraft starts from a blank
 * document model and copies selected header fields and pending source lines onto it. It then
 * attaches a quote or order conversion reference that carries the source id, version and line ids.
 * PartialDispatchCustomers takes its CustomerAccess from PartialDispatchAccess, and PartialSources
 * applies a CustomerAccess to pair each dispatch line with its header. PartialIssues then lists
 * why a snapshot cannot be moved.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    async Task<object> MaterialDocumentConversionDraft(SqlConnection c, SqlTransaction t, string kind, string target,
        Dictionary<string, object> h, List<Dictionary<string, object>> sourceLines, string version, CancellationToken ct, int loadingOrderId = 0,
        bool fromQuote = false, bool triStateHidden = false, bool skipInactive = false)
    {
        // The blank model comes from DispatchOpen or Open depending on the target, with id 0 so no
        // existing document is loaded. It is serialized to a JsonObject so fields can be
        // overwritten by name.
        int type = OrderConversionRules.Type(kind, target);
        object model = OrderConversionRules.Dispatch(target)
            ? await DispatchOpen(kind, 0, type, false, false, ct)
            : await Open(kind, 0, type, ct);
        var data = JsonSerializer.SerializeToNode(model, ErpDecimalJson.Api)!.AsObject();
        var header = data["header"]!.AsObject();
        // Only these header fields are copied, and only when the source header has them; absent
        // ones keep the blank model's defaults.
        foreach (var name in new[] { "CariId", "BolumKodu", "AmbarId", "PlasiyerId", "CariSubeId",
            "BelgeNo", "Ozelkod", "YetkiKodu", "Aciklama", "GizliAciklama", "DovizTuru", "DovizKuru", "GenelIsk1" })
            if (h.TryGetValue(name, out var copied))
                header[name] = JsonSerializer.SerializeToNode(copied, ErpDecimalJson.Api);
        // The number is cleared so the draft is saved under a new one, and the type is forced to
        // the conversion type.
        header["No"] = "";
        header["Turu"] = type;
        header["Tarih"] = JsonSerializer.SerializeToNode(fromQuote ? h.GetValueOrDefault("Tarih") : DateTime.Now);
        if (fromQuote)
        {
            header["IrsaliyeYerineGecer"] = true;
            if (data["other"]?["fields"] is JsonObject otherFields) otherFields["IrsaliyeYerineGecer"] = true;
        }
        // A due date that is not a DateTime, or that falls before 1900 (for example
        // DateTime.MinValue, year 1), falls back to today.
        header["Vade"] = h.GetValueOrDefault("Vade") is DateTime due && due.Year >= 1900 ? due : DateTime.Today;
        var lines = new List<Dictionary<string, object?>>();
        var materials = new List<object>();
        var seen = new HashSet<int>();
        var ids = new List<int>();
        // Lines with KalemSevkIptal set to true are dropped, and quote conversions also need a
        // positive WebAvailableQuantity besides WebAvailableMain.
        foreach (var l in sourceLines.Where(l => N(l, "WebAvailableMain") > 0 && (!fromQuote || N(l, "WebAvailableQuantity") > 0) && l.GetValueOrDefault("KalemSevkIptal") is not true))
        {
            // The copy keeps every source field but resets ID and BelgeId to 0 so it saves as a
            // new line. WebOrderLineId keeps the source line id, matching the entry added to ids.
            var line = new Dictionary<string, object?>(l)
            {
                ["ID"] = 0, ["Turu"] = type, ["BelgeId"] = 0, ["Miktar"] = N(l, "WebAvailableQuantity"),
                ["AnaMiktari"] = N(l, "WebAvailableMain"), ["WebOrderLineId"] = (int)N(l, "ID")
            };
            // Quote lines with a TeknikServisMalzemeId pass it on as a one-element serial id list.
            if (fromQuote && N(l, "TeknikServisMalzemeId") > 0)
                line["WebSerialIds"] = new[]
                {
                    (int)N(l, "TeknikServisMalzemeId")
                };
            lines.Add(line);
            ids.Add((int)N(l, "ID"));
            int materialId = (int)N(l, "MalzemeId");
            // HashSet.Add returns false for a repeated material, so each material is loaded once
            // however many lines use it. Single throws if the material row is missing or
            // duplicated for the company.
            if (!seen.Add(materialId)) continue;
            var material = (await Rows(c, t,
                "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",
                ct, ("@id", materialId), ("@company", menu.SirketNo))).Single();
            materials.Add(MaterialView(material, await ErpPricePrecision.Read(c, "BelgeDetaylari", ct, t)));
        }
        // If every source line is filtered out, the conversion fails instead of returning an empty
        // draft.
        if (lines.Count == 0) throw new CardRuleException("Belgeye aktarılacak bekleyen kalem bulunmuyor.");
        data["lines"] = JsonSerializer.SerializeToNode(lines, ErpDecimalJson.Api);
        data["materials"] = JsonSerializer.SerializeToNode(materials, ErpDecimalJson.Api);
        // SingleOrDefault leaves customer null when the account row is not found.
        data["customer"] = JsonSerializer.SerializeToNode((await Rows(c, t,
                "SELECT CariId id,Kodu code,Adi name FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",
                ct, ("@id", (int)N(h, "CariId")), ("@company", menu.SirketNo))).SingleOrDefault());
        // A quote in local currency (DovizTuru 1 or less) takes the currency of its first foreign
        // line. For example, lines with DovizTuru 1 and then 2 at rate 30 give a header of 2 and
        // 30. The rate is copied only when positive.
        if (fromQuote && N(h, "DovizTuru") <= 1)
        {
            var foreign = lines.FirstOrDefault(l => N(l, "DovizTuru") > 1);
            if (foreign is not null)
            {
                header["DovizTuru"] = (int)N(foreign, "DovizTuru");
                if (N(foreign, "DovizKuru") > 0)
                    header["DovizKuru"] = JsonSerializer.SerializeToNode(N(foreign, "DovizKuru"), ErpDecimalJson.Api);
            }
        }
        if (fromQuote)
        {
            var link = DocumentTradeLink.Read(h);
            foreach (string name in new[] { "DisTicaret", "IhracatId", "IthalatId" })
            {
                header[name] = JsonSerializer.SerializeToNode(link.GetValueOrDefault(name), ErpDecimalJson.Api);
                // A JsonNode can have only one parent, so the other-fields copy must be a deep
                // clone of the header node.
                if (data["other"]?["fields"] is JsonObject fields) fields[name] = header[name]?.DeepClone();
            }
            foreach (var (field, targetKind) in new[] { ("IhracatId", "exports"), ("IthalatId", "imports") })
            {
                // A label is resolved only for a positive link id and only when the model has an
                // other.labels object. A reference the user cannot read throws
                // ErpAccessDeniedException.
                if (N(link, field) <= 0 || data["other"]?["labels"] is not JsonObject labels) continue;
                var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Program(kind));
                var row = (await ForeignTradeReferenceReader.Read(
                    c, t, settings.CommandTimeoutSeconds, menu.SirketNo,
                    access, targetKind, "", (int)N(link, field), ct)).SingleOrDefault()
                    ?? throw new ErpAccessDeniedException();
                labels[field] = S(row, "code") + " · " + S(row, "name");
            }
            // The quote reference is serialized with web defaults (camelCase), and the early
            // return keeps order-only fields off quote drafts.
            data["quoteConversion"] = JsonSerializer.SerializeToNode(new QuoteInvoiceReference(
                (int)N(h, "TeklifId"), version, ids.ToArray()),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return data;
        }
        // The hidden flag is set only for non-dispatch targets and is derived from the source
        // GizliBelge together with triStateHidden.
        if (!OrderConversionRules.Dispatch(target))
            header["GizliBelge"] = JsonSerializer.SerializeToNode(InvoiceSourceVisibility.FromOrder(
                h.GetValueOrDefault("GizliBelge") as bool?, triStateHidden).Hidden);
        // The OrderGraph is built from the source header and lines only, with empty collections
        // and null for its other parts.
        data["skippedInactive"] = JsonSerializer.SerializeToNode(OrderSaveStore.SkippedInactive(
            new OrderGraph(h, sourceLines, [], [], null)), ErpDecimalJson.Api);
        data["orderSourceNumber"] = S(h, "No");
        data["orderConversion"] = JsonSerializer.SerializeToNode(new OrderConversionReference(
            (int)N(h, "SiparisId"), version, target, ids.ToArray(), loadingOrderId,
            false, skipInactive), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return data;
    }
    /// <summary>
    /// Foreign trade labels are read inside a RepeatableRead transaction that is committed before
    /// the remaining lookups, which run without a transaction. An unreadable reference yields a
    /// fixed message here rather than an exception.
    /// </summary>
    async Task<object> OtherContext(SqlConnection c, Dictionary<string, object> header, List<Dictionary<string, object>> linked,
        string kind, CancellationToken ct)
    {
        var labels = new Dictionary<string, string>();
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Program(kind));
        using (var transaction = c.BeginTransaction(System.Data.IsolationLevel.RepeatableRead))
        {
            foreach (var (field, targetKind) in new[] { ("IhracatId", "exports"), ("IthalatId", "imports") })
            {
                int id = (int)N(header, field);
                if (id <= 0) continue;
                var row = await ForeignTradeReferenceReader.Read(
                    c, transaction, settings.CommandTimeoutSeconds, menu.SirketNo, access, targetKind, "", id, ct);
                labels[field] = row.Count == 1 ? S(row[0], "code") + " · " + S(row[0], "name")
                    : "Mevcut bağlantıya erişilemiyor";
            }
            await transaction.CommitAsync(ct);
        }
        // Each tuple names the header field, table, key column and display column. Names are
        // placed into the SQL text from this fixed list, while id and company go in as parameters.
        foreach (var (field, table, key, name) in new[]
        {
            ("PesinKasaId", "KasaKartlari", "ID", "Adi"), ("PesinFirmaKKartId", "KrediKartlari", "Id", "KartAdi"),
            ("PesinPosId", "VisaPoslar", "PosId", "Adi"), ("AntrepoTransferTakipId", "AntrepoTransferTakipKodlari", "Id", "No"),
            ("LeasingAlanCariId", "Cariler", "CariId", "Adi"), ("BayiClientId", "BayiClientTanimlari", "Id", "Adi")
        })
        {
            int id = (int)N(header, field);
            if (id <= 0) continue;
            var row = (await Rows(c, null, $"SELECT [{name}] name FROM dbo.[{table}] WHERE [{key}]=@id AND SirketKodu=@company",
                ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault();
            // A missing row yields a message that includes the id, so the panel still shows which
            // link is broken.
            labels[field] = row is null ? "Bağlı kayıt bulunamadı (" + id + ")" : S(row, "name");
        }
        var consignments = new List<object>();
        // Only linked rows with EmanetSevki present, from the current company and within the
        // user's access become consignments.
        foreach (var dispatch in linked.Where(r => Present(r.GetValueOrDefault("EmanetSevki")) && S(r, "SirketKodu") == menu.SirketNo && RecordInScope(access, r)))
        {
            int type = (int)N(dispatch, "Turu");
            consignments.Add(new
            {
                id = (int)N(dispatch, "Id"), type,
                kind = await DispatchKind((int)N(dispatch, "Turu"), ct),
                number = S(dispatch, "No"), date = dispatch.GetValueOrDefault("Tarih")
            });
        }
        // The header is cut down to the OtherFields keys, and keys missing from the source become
        // null. skippedInactive lists linked rows without EmanetSevki, with no company or access
        // filter.
        return new
        {
            consignments,
            header = OtherFields.ToDictionary(k => k, k => header.GetValueOrDefault(k)),
            labels,
            showBank = InvoiceOtherInput.HasDispatchSection((int)N(header, "Turu")),
            skippedInactive = linked.Where(r => !Present(r.GetValueOrDefault("EmanetSevki")))
                .Select(r => new { id = (int)N(r, "Id"), date = r.GetValueOrDefault("Tarih"),
                    number = S(r, "No"), documentNumber = S(r, "BelgeNo"), code = S(r, "Aciklama") })
        };
    }
    /// <summary>
    /// The sales authorization runs first. In demo mode a fixed CustomerAccess is returned without
    /// calling identities, and otherwise the access for PartialDispatchProgram is returned.
    /// </summary>
    async Task<CustomerAccess> PartialDispatchAccess(CancellationToken ct)
    {
        await Authorize("sales", false, ct);
        if (Demo) return new CustomerAccess(true, [], [], []);
        await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "2-2-2");
        return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, PartialDispatchProgram);
    }
    internal async Task<object> PartialDispatchCustomers(string? search, CancellationToken ct)
    {
        var access = await PartialDispatchAccess(ct);
        // The length limit is checked after access, so unauthorized callers fail on access first.
        // A null search is sent as an empty string.
        if (search?.Length > 100) throw new ArgumentException("Arama çok uzun.");
        if (Demo) return new { data = CustomerLookupReader.Demo() };
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await CustomerLookupReader.Read(c, menu.SirketNo, access, search ?? "",
            settings.CommandTimeoutSeconds, ct, false, true, false);
        return new { data = rows };
    }
    /// <summary>
    /// Years of 9999 are rejected because PartialSources adds a day to the end date, and
    /// DateTime.MaxValue plus one day throws. The end is compared by date only, so equal start and
    /// end days are allowed.
    /// </summary>
    static void PartialDates(int customer, DateTime start, DateTime end)
    {
        if (customer <= 0 || start.Year < 1900 || end.Year < 1900 || end.Date < start.Date || end.Year >= 9999)
            throw new ArgumentException("Cari ve tarih aralığını kontrol edin.");
    }
    async Task<List<PartialDispatchSnapshot>> PartialSources(SqlConnection c, SqlTransaction? t, int customer,
        DateTime start, DateTime end, CustomerAccess access, CancellationToken ct)
    {
        // With a transaction, the reads take UPDLOCK and HOLDLOCK so the rows stay locked until it
        // ends; without one they are plain reads.
        string hint = t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        var customerRow = (await Rows(c, t, "SELECT * FROM dbo.Cariler" + hint + " WHERE CariId=@customer "
            + "AND SirketKodu=@company AND Aktif=1", ct, ("@customer", customer), ("@company", menu.SirketNo))).SingleOrDefault();
        // The customer must exist, be active, be within access and not be of a hidden type, or
        // access is denied.
        if (customerRow is null || !RecordInScope(access, customerRow)
            || access.HiddenTypes.Contains((short)N(customerRow, "Turu"))) throw new ErpAccessDeniedException();
        // Headers are limited to those with at least one matching line in the range. The end is
        // exclusive at the next midnight, so start 1st and end 3rd covers all of the 3rd.
        var headers = await Rows(c, t, "SELECT * FROM dbo.MalzemeFisleri" + hint + " WHERE SirketKodu=@company AND CariId=@customer AND Turu=18 "
            + "AND Id IN(SELECT BelgeId FROM dbo.BelgeDetaylari" + hint + " WHERE SirketKodu=@company "
            + "AND CariHesapId=@customer AND Turu=18 AND GirisCikisKodu<>0 AND Tarih>=@start AND Tarih<@end) ORDER BY Id",
            ct, ("@company", menu.SirketNo), ("@customer", customer), ("@start", start.Date), ("@end", end.Date.AddDays(1)));
        var lines = await Rows(c, t, "SELECT * FROM dbo.BelgeDetaylari" + hint + " WHERE SirketKodu=@company "
            + "AND CariHesapId=@customer AND Turu=18 AND GirisCikisKodu<>0 AND Tarih>=@start AND Tarih<@end ORDER BY Tarih,ID",
            ct, ("@company", menu.SirketNo), ("@customer", customer), ("@start", start.Date), ("@end", end.Date.AddDays(1)));
        var result = new List<PartialDispatchSnapshot>();
        foreach (var line in lines)
        {
            // SingleOrDefault throws if two headers share an Id. Lines whose header is missing or
            // out of scope, or that are out of scope themselves, are silently skipped. Each
            // snapshot holds one line, with a version computed from its header and that line only.
            var header = headers.SingleOrDefault(h => N(h, "Id") == N(line, "BelgeId"));
            if (header is null || !RecordInScope(access, header) || !RecordInScope(access, line)) continue;
            result.Add(new PartialDispatchSnapshot(header, line, Version(header, [line])));
        }
        return result;
    }
    /// <summary>
    /// Each failed check adds a message, and an empty list means the snapshot can be transferred.
    /// </summary>
    static List<string> PartialIssues(PartialDispatchSnapshot x)
    {
        var h = x.Header; var l = x.Line; var issues = new List<string>();
        if (N(h, "Durumu") != 0 || N(h, "FaturaId") != 0 || Present(h.GetValueOrDefault("Muhasebelesti")))
            issues.Add("İptal, faturalı veya muhasebeleşmiş irsaliye");
        // The query accepts any non-zero GirisCikisKodu, but only -1 passes here. BrmSira must lie
        // between 1 and 4.
        if (N(l, "Miktar") <= 0 || N(l, "BrmCarpani") <= 0 || N(l, "BrmSira") is < 1 or > 4 || N(l, "GirisCikisKodu") != -1)
            issues.Add("Geçersiz miktar/birim/stok yönü");
        if (N(l, "DovizTuru") > 1 || N(l, "DovizKuru") != 1 || N(h, "DovizTuru") > 1 || N(h, "DovizKuru") != 1)
            issues.Add("Dövizli kaynak aktarımı doğrulanmadı");
        // Any field with a value that is outside SafeLine, or outside SafeLinkedDispatch for the
        // header, is reported by name. GibeGonderildi is exempt on the header.
        foreach (var p in l.Where(p => !SafeLine.Contains(p.Key) && Present(p.Value)))
            issues.Add("Özel kalem alanı: " + p.Key);
        foreach (var p in h.Where(p => !SafeLinkedDispatch.Contains(p.Key) && p.Key != "GibeGonderildi" && Present(p.Value)))
            issues.Add("Özel irsaliye alanı: " + p.Key);
        return issues.Distinct().ToList();
    }
}
