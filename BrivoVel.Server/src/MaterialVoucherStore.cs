/*
 * Stores material vouchers in SQL Server for one company and user session. It toggles a voucher's
 * accounting mark, recalculates line costs, saves a linked consumption voucher, and runs bulk
 * costing as a preview or as an apply. Command and BulkCost each open their own serializable
 * transaction and finish with commit or rollback, and they check a version value so that stale
 * screens are rejected. SaveLinkedConsumption writes inside a transaction the caller owns and
 * never commits it. The static helpers read loosely typed row dictionaries, where a missing key,
 * null or DBNull becomes zero, false or an empty string.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.MaterialDocuments;

namespace BrivoVel.Server;

internal sealed partial class MaterialVoucherStore(
    SqlConnection connection,
    MaterialVoucherContext context,
    int timeout,
    Dictionary<string, object?> policy,
    DateTime? workingDate = null)
{
    /// <summary>
    /// The properties shadow the constructor parameters, so every member reads the same connection
    /// and context that the constructor received.
    /// </summary>
    private MaterialVoucherContext context { get; } = context; private SqlConnection connection { get; } = connection;
    /// <summary>
    /// These aliases return the same context and connection under other names and hold no state of
    /// their own.
    /// </summary>
    MaterialVoucherContext session => context; MaterialVoucherContext erpContext => context; SqlConnection db => connection;
    /// <summary>
    /// Reads line prices for a document detail row. The "stock-facts" action is the only one
    /// allowed when the policy hides prices.
    /// </summary>
    internal async Task<object> DocumentLinePrice(DocumentLinePriceInput input, ErpDatabaseSettings settings, CancellationToken ct)
    {
        if (input.Action != "stock-facts" && B(policy, "HidePrices")) throw new ErpAccessDeniedException();
        // When a document id is given, its snapshot is loaded outside any transaction first, so a
        // failing load ends the call before any price is read.
        if (input.DocumentId > 0) await Snapshot(input.DocumentId, null, ct);
        return await DocumentLinePrices.Read(connection, context.Company, context.Access, policy, settings, input, "BelgeDetaylari", 8, ErpPricePurpose.DocumentLine, ct);
    }
    /// <summary>
    /// Runs the "mark" or a costing command ("fifo" or "last-entry") on one voucher. Any other
    /// action throws.
    /// </summary>
    internal async Task<object> Command(int id, string action, MaterialVoucherCommand input, CancellationToken ct)
    {
        // The caller must echo the session scope and confirm. Otherwise nothing is opened or
        // written.
        if (input.Scope != context.Scope || !input.Confirmed) throw new ArgumentException("İşlem onayı veya oturum kapsamı geçersiz.");
        // The transaction is serializable, so the rows read for the snapshot stay locked until
        // commit or dispose. Disposing without a commit rolls every write back.
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // Optimistic check: the version the client saw must still match the freshly built
            // snapshot.
            var snapshot = await Snapshot(id, tx, ct); if (snapshot.Version != input.Version) throw new CardRuleException("Malzeme fişi veya bağlı kayıtları değişmiş. Yeniden açın.");
            var header = snapshot.Header; var changed = new Dictionary<string, object?>();
            if (action == "mark")
            {
                // An already accounted voucher with a voucher id greater than zero is left
                // untouched. The call rolls back and returns the existing id with no write and no
                // log.
                if (B(header, "Muhasebelesti") && I(header, "MuhasebeFisId") > 0) { await tx.RollbackAsync(ct); return new { muhasebeFisId = I(header, "MuhasebeFisId"), muhasebeFisiOlusturuldu = false }; }
                // A hidden document can be unmarked but never marked.
                if (!B(header, "Muhasebelesti") && B(header, "GizliBelge")) throw new CardRuleException("Gizli belgeye muhasebe işareti konamaz.");
                // Toggles the flag: true becomes false and false becomes true. In both directions
                // the accounting voucher id is reset to 0.
                changed["Muhasebelesti"] = !B(header, "Muhasebelesti");
                changed["MuhasebeFisId"] = 0;
            }
            else if (action is "fifo" or "last-entry")
            {
                if (B(header, "Muhasebelesti")) throw new CardRuleException("Muhasebeleşmiş fişin maliyeti güncellenemez.");
                var total = 0m;
                // Only lines whose Turu equals the header's Turu are re-costed.
                foreach (var line in snapshot.Lines.Where(l => I(l, "Turu") == I(header, "Turu")))
                {
                    // The unit cost is scaled by the line's unit factor and then by the quantity.
                    // Example: cost 10, factor 12 and quantity 3 give a price of 120 and an amount
                    // of 360.
                    var cost = await Cost(tx, I(line, "MalzemeId"), Convert.ToDateTime(header["Tarih"]), I(header, "AmbarId"), action, ct); var price = cost * N(line, "BrmCarpani"); var amount = price * N(line, "Miktar");
                    // Brut, Net and GenelTutar all receive the same amount.
                    await Write(tx, "BelgeDetaylari", "ID", I(line, "ID"), new() { ["BrmFiyati"] = price, ["Brut"] = amount, ["Net"] = amount, ["GenelTutar"] = amount }, ct); total += amount;
                }
                // All four header totals receive the sum of the re-costed lines. If no line
                // matches the header's type, they become 0.
                foreach (var key in new[] { "Brut", "Net", "GenelToplam", "Tutar" }) changed[key] = total;
            }
            else throw new ArgumentException("Malzeme fişi komutu geçersiz.");
            // Audit fields are set on the header for both commands.
            changed["DuzeltenKullaniciId"] = context.UserId; changed["DuzeltenKullaniciAdiSoyadi"] = context.UserName + " · Web App"; changed["DuzeltmeZamani"] = DateTime.Now;
            await Write(tx, "MalzemeFisleri", "Id", id, changed, ct);
            // The log gets the snapshot taken before the changes, so it records the prior state.
            await Log(tx, action == "mark" ? "Muhasebe işaretini değiştirdi" : "Maliyet güncelledi · " + action, snapshot, header, snapshot.Lines, id, ct);
            await tx.CommitAsync(ct); return new { id, kayitVarMi = true };
        }
        finally { await tx.DisposeAsync(); }
    }
    /// <summary>
    /// Writes a consumption header and its lines inside the caller's transaction and returns the
    /// new header id. Committing is left to the caller.
    /// </summary>
    internal async Task<int> SaveLinkedConsumption(DateTime date, int warehouseId, string department, string description, IReadOnlyList<MaterialConsumptionLine> lines, SqlTransaction tx, CancellationToken ct)
    {
        // The transaction must belong to this store's connection.
        if (tx.Connection != connection) throw new ArgumentException("Sarf fişi aynı işlem içinde kaydedilmelidir.");
        // Rejects an empty list, any quantity of 0 or below, and any negative price. A price of 0
        // is allowed.
        if (lines.Count == 0 || lines.Any(l => l.Quantity <= 0 || l.Price < 0)) throw new ArgumentException("Sarf kalemlerinin miktar ve fiyatları geçersiz.");
        // Unless access is unrestricted, the department must be one the user may see.
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        var warehouse = await Lookup(tx, "MalzemeAmbarlari", "ID", warehouseId, ct, true);
        // Each distinct material is loaded once, even when several lines use it.
        var materials = new Dictionary<int, Dictionary<string, object?>>(); foreach (var materialId in lines.Select(l => l.MaterialId).Distinct()) materials[materialId] = await Material(materialId, tx, ct);
        var number = await ErpAutomaticNumbering.Next(connection, tx, new(context.Company, context.UserId, department, 1, 25), timeout, ct);
        // Example: lines of 2 × 5 and 1 × 3 give a total of 13. The header's Brut, Net,
        // GenelToplam and DovizGenelToplam all take this total.
        var total = lines.Sum(l => l.Quantity * l.Price);
        var master = new Dictionary<string, object?> { ["Turu"] = (short)25, ["Tarih"] = date, ["Vade"] = date, ["No"] = number, ["BelgeNo"] = "", ["Ozelkod"] = "Aktarım", ["SirketKodu"] = context.Company, ["BolumKodu"] = department, ["AmbarId"] = warehouseId, ["Aciklama"] = description, ["CariId"] = 0, ["Durumu"] = 0, ["GizliBelge"] = false, ["Muhasebelesti"] = false, ["Eirsaliye"] = false, ["FaturaId"] = 0, ["MiktarBrutKg"] = 0m, ["MiktarNetKg"] = 0m, ["MiktarHacimDs"] = 0m, ["EkKdv"] = 0m, ["GenelIskTutar1"] = 0m, ["GenelIsk1"] = 0m, ["TevfikatTutar"] = 0m, ["Masraf"] = 0m, ["Brut"] = total, ["Isk"] = 0m, ["Net"] = total, ["Kdv"] = 0m, ["GenelToplam"] = total, ["DovizGenelToplam"] = total, ["EkleyenKullaniciId"] = context.UserId, ["EkleyenKullaniciAdiSoyadi"] = context.UserName + " · Web App", ["EklemeZamani"] = DateTime.Now };
        // Id 0 is passed, and the returned value becomes the header id for every detail row.
        var id = await Write(tx, "MalzemeFisleri", "Id", 0, master, ct);
        foreach (var line in lines)
        {
            // Single throws unless the material has exactly one unit with sequence 1.
            var unit = InvoiceUnits.Read(materials[line.MaterialId]).Single(u => u.Sequence == 1);
            var lineTotal = line.Quantity * line.Price;
            var row = new Dictionary<string, object?> { ["BelgeId"] = id, ["IrsaliyeId"] = id, ["Turu"] = (short)25, ["Tarih"] = date, ["No"] = number, ["SirketKodu"] = context.Company, ["BolumKodu"] = department, ["AmbarKodu"] = S(warehouse, "AmbarKodu"), ["MalzemeId"] = line.MaterialId, ["CariHesapId"] = 0, ["PersonelId"] = 0, ["TeknikServisMalzemeId"] = 0, ["LotId"] = 0, ["GizliBelge"] = false, ["Brm"] = unit.Name, ["BrmSira"] = unit.Sequence, ["BrmCarpani"] = unit.Factor, ["Miktar"] = line.Quantity, ["AnaMiktari"] = line.Quantity, ["BrmFiyati"] = line.Price, ["DovizTuru"] = (short)1, ["DovizKuru"] = 1m, ["Brut"] = lineTotal, ["Net"] = lineTotal, ["GenelTutar"] = lineTotal, ["GirisCikisKodu"] = MaterialVoucherRules.Direction(25, 0, false), ["KdvOran"] = 0m, ["Kdv"] = 0m, ["EkKdv"] = 0m, ["Masraf"] = 0m, ["IskTutari"] = 0m, ["GenelIsk1"] = 0m, ["GenelIskTutar1"] = 0m, ["BorsaTescilUcretOrani"] = 0m, ["SgkPrimKesintisiOrani"] = 0m, ["GvStopajOrani"] = 0m, ["TevfikatPay"] = 0m, ["TevfikatPayda"] = 0m, ["TevfikatTutar"] = 0m, ["IsTanimId"] = 0, ["IsTanimKalemDetayId"] = 0, ["Aciklama"] = line.Description };
            // Fills Isk1 to Isk6 and Isk1Tutar to Isk6Tutar with zero.
            for (var i=1;i<=6;i++) { row["Isk"+i] = 0m; row["Isk"+i+"Tutar"] = 0m; }
            await Write(tx, "BelgeDetaylari", "ID", 0, row, ct);
        }
        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 1, 25, id, "Bağlı Sarf fişi eklendi", true, ct, details: ErpBusinessLog.Document(date, number, "Sarf Fişi", total, null, null, null, description, "Tutar (TL)") + " · " + ErpBusinessLog.Fields(("Ambar", S(warehouse,"AmbarKodu")+" "+S(warehouse,"Adi"))));
        return id;
    }
    /// <summary>
    /// Runs the costing engine over the company's vouchers. With apply false it only previews and
    /// rolls back. With apply true it writes the results, but only if the preview version still
    /// matches.
    /// </summary>
    internal async Task<object> BulkCost(MaterialVoucherCostingRequest request, bool apply, CancellationToken ct)
    {
        // Hidden prices block both preview and apply.
        if (B(policy, "HidePrices")) throw new ErpAccessDeniedException();
        var input = request.Input;
        // The year bounds follow SQL Server's datetime range. The method must be 0, 1 or 2.
        if (input.From.Year < 1753 || input.To.Year >= 9999 || input.From.Date > input.To.Date || input.Method is < 0 or > 2) throw new ArgumentException("Maliyet yöntemi veya tarih aralığı geçersiz.");
        // Only apply needs scope and confirmation. A preview can run without them.
        if (apply && (request.Scope != context.Scope || !request.Confirmed)) throw new ArgumentException("İşlem onayı veya oturum kapsamı geçersiz.");
        var run = new BulkCostScope(this, request, ct);
        // A preview also runs in a serializable transaction, so the HOLDLOCK reads see one
        // consistent state.
        run.Transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            run.Reads = new List<object>();
            var headers = await run.Query("SELECT * FROM dbo.MalzemeFisleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND Turu IN(20,21,22,25,26,27) ORDER BY Id", ("@company", context.Company));
            run.ById = headers.ToDictionary(h => I(h, "Id"));
            // Only headers that pass run.IsInitial get their details loaded up front, in ascending
            // id order.
            var initial = headers.Where(run.IsInitial).Select(h => I(h, "Id")).ToHashSet();
            run.Details = new Dictionary<int, List<BelgeDetaylari>>();
            run.Originals = new Dictionary<int, MaterialVoucherSnapshot>();
            run.Denied = false;
            foreach (var headerId in initial.Order()) run.LoadDetails(headerId);
            var materials = await run.Query("SELECT MalzemeId,SirketKodu,Turu FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY MalzemeId", ("@company", context.Company));
            var warehouses = await run.Query("SELECT ID,AmbarKodu,SirketKodu FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY ID", ("@company", context.Company));
            // The engine gets loader delegates from the run scope. Its ReadCost delegate always
            // throws, so any fallback cost read aborts the run.
            var data = new MaterialCostingData
            {
                MalzemeFisleri = headers.Select(PostingRow<MalzemeFisleri>).ToList(),
                Malzemeler = materials.Select(PostingRow<Malzeme>).ToList(),
                MalzemeAmbarlari = warehouses.Select(run.Warehouse).ToList(),
                InitialIds = initial,
                InitialDetails = run.Details,
                LoadDetails = run.LoadDetails,
                LoadMovements = run.LoadMovements,
                DemandHeader = run.DemandHeader,
                ReadCost = (_, _, _, _) => throw new CardRuleException("Maliyet hareket önbelleği doğrulanamadı; kayıt yapılmadı.")
            };
            var result = new MaterialCostingEngine(context.Company, data).Run(request.Input, DateTime.Now, ct);
            // An access denial raised while loading data fails the whole run. No write has
            // happened yet at this point.
            if (run.Denied) throw new ErpAccessDeniedException();
            // Any engine error stops the run before anything is written.
            if (result.Summary.Errors > 0) throw new CardRuleException("Toplu maliyet hesabında hata oluştu; hiçbir kayıt değiştirilmedi. " + result.Message);
            // The version is the hex SHA-256 of the serialized scope, input and run.Reads. Any
            // change to these between preview and apply gives a different value.
            var version = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { context.Scope, request.Input, run.Reads })));
            if (apply)
            {
                // Apply refuses to write unless the client sends back the exact version its
                // preview returned.
                if (version != request.Version) throw new CardRuleException("Fişler, malzemeler veya maliyet hareketleri değişmiş. Önizlemeyi yenileyin.");
                foreach (var line in result.Lines)
                {
                    // Each result line must name a document loaded as an original, and its ID must
                    // occur among that document's original lines.
                    if (line.BelgeId is not int documentId || !run.Originals.TryGetValue(documentId, out var original) || !original.Lines.Any(r => I(r, "ID") == line.ID)) throw new CardRuleException("Maliyet satırının belge sahipliği doğrulanamadı.");
                    await SqlRecordWriter.Write(connection, run.Transaction, "BelgeDetaylari", "ID", line.ID, new Dictionary<string, object?> { ["BrmFiyati"] = line.BrmFiyati, ["Brut"] = line.Brut, ["Net"] = line.Net, ["GenelTutar"] = line.GenelTutar }, timeout, ct, (byte)6, null);
                }
                foreach (var header in result.Headers)
                {
                    // DemandHeader is called before the ownership check, which then requires a
                    // snapshot for this header in Originals.
                    run.DemandHeader(header.Id);
                    if (!run.Originals.TryGetValue(header.Id, out var before)) throw new CardRuleException("Maliyet fişinin sahipliği doğrulanamadı.");
                    await SqlRecordWriter.Write(connection, run.Transaction, "MalzemeFisleri", "Id", header.Id, new Dictionary<string, object?> { ["Brut"] = header.Brut, ["Net"] = header.Net, ["GenelToplam"] = header.GenelToplam, ["Tutar"] = header.Tutar, ["DuzeltenKullaniciId"] = context.UserId, ["DuzeltenKullaniciAdiSoyadi"] = context.UserName + " · Web App", ["DuzeltmeZamani"] = DateTime.Now }, timeout, ct, (byte)6, null);
                    // The log records the state from before the bulk update.
                    await Log(run.Transaction, "Toplu maliyet güncelledi", before, before.Header, before.Lines, header.Id, ct);
                }
                await run.Transaction.CommitAsync(ct);
            }
            else await run.Transaction.RollbackAsync(ct);
            // For a preview, progress and summary messages go through PreviewMessage. Apply
            // returns them unchanged.
            IReadOnlyList<MaterialCostingProgress> progress = apply ? result.Progress : result.Progress.Select(p => p with { Message = PreviewMessage(p.Message) }).ToArray();
            return new { scope = context.Scope, version, applied = apply, summary = result.Summary, message = apply ? result.Message : PreviewMessage(result.Message), progress, headers = result.Headers.Count, lines = result.Lines.Count };
        }
        finally { await run.Transaction.DisposeAsync(); }
    }
    /// <summary>
    /// A missing key, null or DBNull gives 0. Other values are converted with the invariant
    /// culture.
    /// </summary>
    internal static decimal N(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is not null and not DBNull ? Convert.ToDecimal(r[k], CultureInfo.InvariantCulture) : 0;
    /// <summary>
    /// The decimal-to-int cast truncates (2.9 becomes 2) and throws on values outside the int
    /// range.
    /// </summary>
    internal static int I(Dictionary<string, object?> r, string k) => (int)N(r, k);
    internal static string S(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k), CultureInfo.InvariantCulture) ?? "";
    private static string DecimalText(decimal value) => value.ToString(CultureInfo.InvariantCulture);
    private static decimal? NullableNumber(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is not null and not DBNull ? N(row, key) : null;
    /// <summary>
    /// True only for a boolean true or a nonzero non-string value. A string such as "1" reads as
    /// false.
    /// </summary>
    internal static bool B(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is bool value && value || NBool(r.GetValueOrDefault(k));
    private static bool NBool(object? v) => v is not null and not DBNull and not string && Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0;
    private static int Int(Dictionary<string, object?> r, string k) => I(r, k);
    private static int? IntMaybe(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is not null and not DBNull ? I(r, k) : null;
    private static decimal Number(Dictionary<string, object?> r, string k) => N(r, k);
    private static string? TextMaybe(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is not null and not DBNull ? S(r, k) : null;
    private static bool Flag(Dictionary<string, object?> r, string k) => B(r, k);
    /// <summary>
    /// Clips an accounting description to the 500 characters its column holds.
    /// </summary>
    private static string Clip(string text) => text.Length <= 500 ? text : text[..500];
    /// <summary>
    /// Copies the comma-separated columns of a row to consecutive report columns, starting at offset.
    /// </summary>
    private static void CopyColumns(Dictionary<string, object?> row, string columns, int offset, Action<int, object?> set) { var names = columns.Split(','); for (var i = 0; i < names.Length; i++) set(offset + i, row.GetValueOrDefault(names[i])); }
    private string MovementScope(string alias = "") => context.Access.Unrestricted ? "1=1" : context.Access.Departments.Count == 0 ? "1=0" : (alias == "" ? "" : alias + ".") + "BolumKodu IN(" + string.Join(',', context.Access.Departments.Select((_, i) => "@scopeDepartment" + i)) + ")";
}
