/*
 * Prepares and completes the conversion of an order into a dispatch or invoice document inside a
 * transaction that the caller owns. ConversionGraph loads the order, checks its header, warnings,
 * unsupported fields and material cards, and stamps every line with the quantity still available.
 * SkippedInactive reads back the lines that ConversionGraph flagged. CompleteConversion runs after
 * the new document's detail rows exist and after ConversionGraph has run on the same graph. It
 * links each written row to its source line, adds the delivered quantities, recomputes the order's
 * shipping status and writes a log row through Write.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OrderSaveStore(SqlConnection connection, OrderWriteContext context, int timeout, Action verifySource, Func<OrderDraft, OrderAmounts>? amountCalculator = null, bool sourceImport = false)
{
    private readonly SqlConnection connection = connection;
    private readonly OrderWriteContext context = context;
    private readonly int timeout = timeout;
    private readonly Action verifySource = verifySource;
    private readonly Func<OrderDraft, OrderAmounts>? amountCalculator = amountCalculator;
    private readonly bool sourceImport = sourceImport;
    private readonly Dictionary<string, List<Dictionary<string, object?>>> schemas = new();
    private bool mobileApprovalWorkflow;

    /// <summary>
    /// Returns false instead of throwing. A hidden document passes only for admins or when the user
    /// option allows it. An empty department or authority code counts as unrestricted. Hidden card
    /// types are checked only when customer is true.
    /// </summary>
    private bool AutoLinkVisible(Dictionary<string, object?> row, bool customer = false)
    {
        if (S(row, "SirketKodu") != context.Company) return false;
        if (!context.Admin && (context.UserOptions.GetValueOrDefault("GizliBelgeKullanimi") is not true && row.GetValueOrDefault("GizliBelge") is true)) return false;
        if (!context.Access.Unrestricted &&
            (S(row, "BolumKodu") != "" && !context.Access.Departments.Contains(S(row, "BolumKodu")) ||
             S(row, "YetkiKodu") != "" && !context.Access.Codes.Contains(S(row, "YetkiKodu")) ||
             customer && context.Access.HiddenTypes.Contains((short)N(row, "Turu"))))
            return false;
        return true;
    }

    internal async Task<OrderGraph> ConversionGraph(SqlTransaction t, string kind, int id, string target, CancellationToken ct, bool batch = false, int loadingOrderId = 0, bool skipInactive = false)
    {
        // Skipping inactive materials is only allowed in a batch conversion that has no loading
        // order.
        if (skipInactive && (!batch || loadingOrderId != 0)) throw new ArgumentException("Kullanım dışı atlama toplu dönüşüm bağlamı gerektirir.");
        OrderConversionRules.Type(kind, target);
        var graph = await LoadGraph(t, kind, id, ct); var h = graph.Header;
        // A missing order date stops the conversion with ArgumentException before any line is
        // examined.
        if (batch) DemandBatchHeader(kind, h); await LockedDate(t, (DateTime)(h.GetValueOrDefault("Tarih") ?? throw new ArgumentException("Sipariş tarihi eksik.")), ct);
        // ArgumentException from header validation is rethrown as CardRuleException, so callers
        // see a rule failure. Approval is required if the order is flagged or the company option
        // demands it for all orders.
        try { OrderConversionRules.ValidateHeader((int)N(h, "Durumu"), (int)N(h, "GerceklesmeDurumu"), h.GetValueOrDefault("Onaylandi") is true, h.GetValueOrDefault("OnayGerekli") is true || context.CompanyOptions.GetValueOrDefault("TumVerilenSiparislerdeOnayGerekli") is true); } catch (ArgumentException x) { throw new BrivoVel.Application.CardRuleException(x.Message); }
        if (kind == "sales")
        {
            // Sales orders only: every warning must be confirmed, whether or not the order is
            // approved.
            var w = await CommandWarnings(t,id,ct);
            if (w.Any(r=>r.GetValueOrDefault("UyariOnaylandi") is not true)) throw new BrivoVel.Application.CardRuleException("Siparişin onaylanmamış uyarıları var. Risk analiz/onay işlemini tamamlayın.");
            // The control demand applies only when the service option is on and the order is
            // unapproved and unchecked. GerceklesmeDurumu must also be non-null and 0; a null
            // status passes.
            if (context.UserOptions.GetValueOrDefault("SiparisKontrolServisiAktif") is true && h.GetValueOrDefault("Onaylandi") is not true && h.GetValueOrDefault("SiparisKontroluYapildi") is not true && h.GetValueOrDefault("GerceklesmeDurumu") is not (null or DBNull) && (int)N(h,"GerceklesmeDurumu")==0) throw new BrivoVel.Application.CardRuleException("Siparişin sevk öncesi fiyat/iskonto/vade/risk kontrolünü çalıştırın.");
        }
        // Any present value in these header fields blocks the conversion, because they are not
        // carried over.
        foreach (var field in new[] { "GenelIsk2", "GenelIsk3", "Masraf", "EkKdv", "GenelIndirimOran", "GenelIndirimTutar", "SigortaTutari", "NavlunTutar" })
            if (Present(h.GetValueOrDefault(field))) throw new BrivoVel.Application.CardRuleException("Sipariş dönüşümünün ek mali başlık aktarımı eksik: " + field);
        // Only open, uncancelled lines are checked, where the ordered main quantity exceeds the
        // delivered one. A material outside the company raises access denied.
        foreach (var line in graph.Lines.Where(l => N(l, "AnaMiktari") > N(l, "GerceklesenAnaMiktar") && l.GetValueOrDefault("KalemSevkIptal") is not true))
        {
            var m = (await Rows(t, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", (int)N(line, "MalzemeId")), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // requireActive is false so that an inactive material reaches the skip/report branch
            // below instead of an access error.
            Card(m, false, false);
            if (m.GetValueOrDefault("Aktif") is false)
            {
                if (!skipInactive) throw new BrivoVel.Application.CardRuleException("Siparişte kullanım dışı malzeme var: " + S(m, "Kodu") + " · " + S(m, "Adi") + ". Kullanım Dışı Ürünleri Atla seçimini kullanabilir veya malzeme kartını inceleyebilirsiniz.");
                // Flagged lines keep their material code and name for SkippedInactive and get zero
                // availability further down.
                line["WebSkippedInactive"] = true; line["WebInactiveCode"] = S(m, "Kodu"); line["WebInactiveName"] = S(m, "Adi");
            }
            else
                foreach (var field in new[] { "MalzemeSeriGuid", "MalzemeUretimSeriNoIdBaglantisi", "VaryantMalzemeTabloId", "KarmaKoliKalemi", "KarmaKoliId", "Isk7", "Isk8", "Masraf", "EkKdv" })
                    if (Present(line.GetValueOrDefault(field))) throw new BrivoVel.Application.CardRuleException("Sipariş dönüşümünün özel kalem aktarımı eksik: " + field);
        }
        // Covers every line, including closed or cancelled ones, so each gets the Web availability
        // fields.
        foreach (var line in graph.Lines)
        {
            // Default availability is ordered minus delivered, e.g. Miktar 10 and
            // GerceklesenMiktar 4 give 6.
            var quantity = N(line, "Miktar") - N(line, "GerceklesenMiktar"); var main = N(line, "AnaMiktari") - N(line, "GerceklesenAnaMiktar");
            if (OrderConversionRules.Prepared(target))
            {
                // With a loading order, picked totals for document types 2 and 3 of that order are
                // summed. Otherwise type 2 totals are summed across all loading orders.
                // UPDLOCK/HOLDLOCK holds the rows until the transaction ends.
                var sql = loadingOrderId > 0 ? "SELECT SUM(ToplananMiktar) Quantity,SUM(ToplananAnaMiktari) Main FROM dbo.DepoYuklemeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeTuru IN(2,3) AND BelgeId=@order AND BelgeDetayId=@line AND EmirId=@loading" : "SELECT SUM(ToplananMiktar) Quantity,SUM(ToplananAnaMiktari) Main FROM dbo.DepoYuklemeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeTuru=2 AND BelgeId=@order AND BelgeDetayId=@line";
                var prepared = (await Rows(t, sql, ct, ("@company", context.Company), ("@order", id), ("@line", (int)N(line, "ID")), ("@loading", loadingOrderId))).Single();
                // Picked minus delivered, e.g. 8 picked and 4 delivered give 4. With no picked
                // rows, SUM is NULL and N turns it into 0, giving -4.
                quantity = N(prepared, "Quantity") - N(line, "GerceklesenMiktar"); main = N(prepared, "Main") - N(line, "GerceklesenAnaMiktar");
            }
            if (line.GetValueOrDefault("WebSkippedInactive") is true)
                { quantity = 0; main = 0; }
            line["WebAvailableQuantity"] = quantity; line["WebAvailableMain"] = main;
        }
        return graph;
    }

    /// <summary>
    /// The reported quantity is ordered minus delivered, not the picked-based availability.
    /// </summary>
    internal static OrderSkippedMaterial[] SkippedInactive(OrderGraph graph)
        => graph.Lines.Where(line => line.GetValueOrDefault("WebSkippedInactive") is true)
            .Select(line => new OrderSkippedMaterial((int)N(line, "ID"), S(graph.Header, "No"), S(line, "WebInactiveCode"), S(line, "WebInactiveName"), N(line, "Miktar") - N(line, "GerceklesenMiktar"), S(line, "Brm"))).ToArray();

    internal async Task CompleteConversion(SqlTransaction t, OrderGraph graph, OrderConversionInput request, int documentId, CancellationToken ct)
    {
        // Source lines keyed by ID, so that input lines can be matched through source.LineIds.
        var header = graph.Header; var lines = graph.Lines.ToDictionary(l => (int)N(l, "ID"));
        var source = request.Source; var input = request.Document;
        // Requires a new document with only new lines, at least one line, and exactly one distinct
        // source line ID per input line.
        if (input.Id != 0 || input.Lines.Length == 0 || input.Lines.Length != source.LineIds.Length || source.LineIds.Distinct().Count() != source.LineIds.Length || input.Lines.Any(l => l.Id != 0)) throw new ArgumentException("Yeni belge ile benzersiz kaynak sipariş kalemleri gerekli.");
        var documentTable = OrderConversionRules.Dispatch(source.Target) ? "MalzemeFisleri" : "Belgeler"; var documentKey = OrderConversionRules.Dispatch(source.Target) ? "Id" : "BelgeId";
        // Written rows are read in SiraNo,ID order and matched to input lines by position, so
        // input order must match that order.
        var written = await Rows(t, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu=@type AND SirketKodu=@company ORDER BY SiraNo,ID", ct, ("@id", documentId), ("@type", input.Type), ("@company", context.Company));
        if (written.Count != input.Lines.Length) throw new BrivoVel.Application.CardRuleException("Oluşan belge kalemleri sipariş dönüşümüyle uyuşmuyor.");
        for (var i = 0; i < input.Lines.Length; i++)
        {
            // A source line ID that is not in the loaded order is treated as access denied.
            if (!lines.TryGetValue(source.LineIds[i], out var line)) throw new ErpAccessDeniedException();
            var value = input.Lines[i]; var factor = N(written[i], "BrmCarpani");
            // The unit factor comes from the written row and must equal the source line's.
            // Quantity must be positive and no more than both the remaining order quantity and the
            // WebAvailableQuantity set by ConversionGraph.
            if (value.MaterialId != (int)N(line, "MalzemeId") || value.Unit != S(line, "Brm") || factor != N(line, "BrmCarpani") || value.Quantity <= 0 || value.Quantity > N(line, "Miktar") - N(line, "GerceklesenMiktar") || value.Quantity > N(line, "WebAvailableQuantity") || line.GetValueOrDefault("KalemSevkIptal") is true) throw new BrivoVel.Application.CardRuleException("Sevk miktarı veya kalem/birim kaynağı değişti; dönüşümü yeniden açın.");
            await Write(t, "BelgeDetaylari", "ID", new() { ["SiparisId"] = source.LineIds[i] }, ct, true, (int)N(written[i], "ID"));
            // Main delivered quantity grows by quantity times factor, e.g. 3 units with factor 12
            // add 36.
            var delivered = N(line, "GerceklesenMiktar") + value.Quantity; var main = N(line, "GerceklesenAnaMiktar") + value.Quantity * factor;
            await Write(t, "SiparisDetaylari", "ID", new() { ["GerceklesenMiktar"] = delivered, ["GerceklesenAnaMiktar"] = main }, ct, true, source.LineIds[i]);
            // The in-memory line is updated so that the status computed below sees the new totals.
            line["GerceklesenMiktar"] = delivered; line["GerceklesenAnaMiktar"] = main;
        }
        var now = DateTime.Now; var username = context.UserName + " · Web App";
        // Status is computed from every line's main ordered and delivered quantities; an order
        // without lines gets 0.
        var status = graph.Lines.Count == 0 ? (byte)0 : OrderListCommandRules.ShippingStatus(graph.Lines.Select(l => (((decimal?)N(l, "AnaMiktari")), ((decimal?)N(l, "GerceklesenAnaMiktar")))));
        await Write(t, "Siparisler", "SiparisId", new() { ["GerceklesmeDurumu"] = status, ["DuzeltenKullaniciId"] = context.UserId, ["DuzeltenKullaniciAdiSoyadi"] = username, ["DuzeltmeZamani"] = now }, ct, false, source.Id);
        await Rows(t, $"SELECT [{documentKey}] FROM dbo.[{documentTable}] WHERE [{documentKey}]=@id AND SirketKodu=@company", ct, ("@id", documentId), ("@company", context.Company));
        // Records the change against the order ID, flagged as a modification.
        await Write(t, "Log", "Id", new() { ["Tarih"] = now, ["Header"] = "Web App · Sipariş sevk/faturalama", ["Details"] = "Web App · Sipariş No: " + S(header, "No") + " · Belge ID: " + documentId + " · Tür: " + input.Type, ["KullaniciId"] = context.UserId, ["KullaniciAdiSoyadi"] = username, ["ModuleNo"] = 3, ["ProgramNo"] = 2, ["KayitId"] = source.Id, ["SirketKodu"] = context.Company, ["Ekleme"] = false, ["Degistirme"] = true, ["Silme"] = false }, ct, false);
    }

    /// <summary>
    /// Missing or null values become "". Formatting uses the invariant culture, so numbers and
    /// dates are culture-independent.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Missing, null and DBNull values all read as 0, so absent quantities never throw.
    /// </summary>
    private static decimal N(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is null or DBNull ? 0 : Convert.ToDecimal(r[k], CultureInfo.InvariantCulture);
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? t, string sql, CancellationToken ct, params (string N, object? V)[] args) => SqlRowReader.Read(connection, t, sql, timeout, ct, args);
    /// <summary>
    /// Same company and access rules as AutoLinkVisible, but without the hidden-document check, and
    /// it throws instead of returning false. Inactive cards are rejected only when requireActive is
    /// set.
    /// </summary>
    private void Card(Dictionary<string, object?> row, bool customer = false, bool requireActive = true)
    {
        if (S(row, "SirketKodu") != context.Company || (requireActive && row.GetValueOrDefault("Aktif")is false) ||
            !(context.Access.Unrestricted ||
              (string.IsNullOrEmpty(S(row, "BolumKodu")) || context.Access.Departments.Contains(S(row, "BolumKodu"))) &&
              (string.IsNullOrEmpty(S(row, "YetkiKodu")) || context.Access.Codes.Contains(S(row, "YetkiKodu"))) &&
              !(customer && context.Access.HiddenTypes.Contains((short)N(row, "Turu")))))
            throw new ErpAccessDeniedException();
    }
    internal static string MaterialVersion(Dictionary<string, object?> row) => BrivoVel.Application.CardRecordValues.Version(row);
    /// <summary>
    /// Skipped when the transaction has no connection. An InvalidOperationException from the
    /// rollback is swallowed, so cleanup never hides the original error.
    /// </summary>
    private static async Task Rollback(SqlTransaction transaction)
    {
        try
        {
            if (transaction.Connection != null) await transaction.RollbackAsync(CancellationToken.None);
        }
        catch (InvalidOperationException)
        {
        }
    }
    /// <summary>
    /// Returns the last purchase price. When that is 0 and the MaliyetleriHesaplama option is not
    /// set, further lookups run, ending with the FIFO warehouse cost function.
    /// </summary>
    private async Task<decimal> Cost(SqlTransaction t, int material, DateTime date, CancellationToken ct)
    {
        async Task<decimal> Value(bool lastPurchase, bool fallback)
        {
            // An empty warehouse window database name is passed as SQL NULL.
            var rows = await Rows(t, "SELECT " + (lastPurchase ? "dbo.GetSonAlisFiyati(@material,@company,@dateOnly,@dateTime)" : "dbo.Fifo_GecerliOlanDepoMaliyetleriSPR(@material,@window,@dateTime,@window,@dateTime,NULL)") + " Amount", ct, ("@material", material), ("@company", context.Company), ("@dateOnly", date.Date), ("@dateTime", date), ("@window", string.IsNullOrEmpty(context.WarehouseWindowDatabase) ? DBNull.Value : context.WarehouseWindowDatabase));
            // Rounds to 3 decimals away from zero, e.g. 1.2345 becomes 1.235.
            return decimal.Round(N(rows.Single(), "Amount"), 3, MidpointRounding.AwayFromZero);
        }
        var cost = decimal.Round(await Value(true, false), 3, MidpointRounding.AwayFromZero);
        if (cost == 0 && context.UserOptions.GetValueOrDefault("MaliyetleriHesaplama") is not true)
        {
            cost = await Value(true, true); if (cost == 0) cost = await Value(false, false);
        }
        return cost;
    }
    private async Task<int> Write(SqlTransaction t, string table, string key, Dictionary<string, object?> values, CancellationToken ct, bool detail = false, int id = 0)
    {
        // Column names are matched case-insensitively against the table's schema rows.
        var schema = await Schema(t, table, ct); var columns = schema.ToDictionary(r => S(r, "name"), StringComparer.OrdinalIgnoreCase);
        // Iterates a snapshot because decimal values are replaced in the dictionary inside the
        // loop.
        foreach (var item in values.ToArray())
        {
            // A value for a column the table lacks fails the whole write instead of being dropped.
            if (!columns.TryGetValue(item.Key, out var column)) throw new BrivoVel.Application.CardRuleException("ERP sipariş şeması bu kayıt alanını desteklemiyor: " + table + "." + item.Key);
            if (item.Value is string text)
            {
                var limit = (int)N(column, "max_length");
                // Length checks apply to varchar/char (167/175) and nvarchar/nchar (231/239).
                // max_length is in bytes, so Unicode types allow half: nvarchar(50) has 100 and
                // allows 50 characters. MAX columns report -1 and skip the check.
                if (limit >= 0 && (N(column, "system_type_id") is 167 or 175 or 231 or 239) && text.Length > (N(column, "system_type_id") is 231 or 239 ? limit / 2 : limit)) throw new ArgumentException(item.Key + " alanı ERP uzunluk sınırını aşıyor.");
            }
            if (item.Value is decimal amount)
            {
                var scale = (int)N(column, "scale");
                // Decimals are rounded to the column's scale, capped at 28, e.g. 2.345 into scale
                // 2 becomes 2.35.
                values[item.Key] = decimal.Round(amount, Math.Min(scale, 28), MidpointRounding.AwayFromZero);
            }
        }
        return await SqlRecordWriter.Write(connection, t, table, key, id, values, timeout, ct);
    }
}
