/*
 * Stores and evaluates payment-dispute checks on purchase invoices for the current company,
 * enforcing department and authorization-code access on every invoice it reads. Reads go through
 * Snapshot, which locks the invoice, its single dispute header, the header's lines and history,
 * and the invoice details inside a serializable transaction. Open returns that snapshot with a
 * version token, and Batch later compares the token before calling Mutate, so a change made by
 * someone else in between is rejected. Mutate either recomputes the dispute from order or
 * previous-purchase prices (the "check" action) or applies a manual action, then writes history
 * and a business log entry.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
/// <summary>
/// Every query and write goes through the shared connection, with the context's company, user and
/// access rights and the given command timeout.
/// </summary>
internal sealed class PurchaseDisputeStore(SqlConnection connection, BankContext context, int timeout)
{
    /// <summary>
    /// A missing or null column reads as 0, so a header without difference amounts compares as
    /// zero.
    /// </summary>
    internal static decimal N(Dictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);
    /// <summary>
    /// Casting the decimal truncates toward zero, so 3.9 becomes 3.
    /// </summary>
    private static int I(Dictionary<string, object?> row, string key) => (int)N(row, key);
    /// <summary>
    /// Unlike I, keeps a missing value as null so a row with no status can be told apart from
    /// status 0.
    /// </summary>
    private static int? NI(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is null ? null : I(row, key);
    private static string S(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string parameter, object? value)[] values)
        => SqlRowReader.Read(connection, tx, sql, timeout, ct, values.Prepend(("@company", context.Company)).ToArray());

    /// <summary>
    /// Unrestricted users see everything. Others need the invoice's department in their list, and
    /// each authorization code (the invoice's and the account's) must be empty or one they hold.
    /// </summary>
    private bool Allowed(Dictionary<string, object?> r) => context.Access.Unrestricted || context.Access.Departments.Contains(S(r, "BolumKodu")) && (S(r, "YetkiKodu") == "" || context.Access.Codes.Contains(S(r, "YetkiKodu"))) && (S(r, "CariYetkiKodu") == "" || context.Access.Codes.Contains(S(r, "CariYetkiKodu")));
    /// <summary>
    /// Returns the invoices dated between from and to (whole days), with their dispute state,
    /// filtered by access and cut down to a fixed set of columns.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(DateTime from, DateTime to, int status, CancellationToken ct)
    {
        // 1753 is the lowest year SQL Server datetime accepts, and excluding the last calendar day
        // keeps AddDays(1) below from overflowing. The status filter must be -2 (all), -1 (no
        // dispute record) or 0 to 3.
        if (from.Year < 1753 || to.Year < 1753 || to.Date >= DateTime.MaxValue.Date || status != -2 && status != -1 && status is < 0 or > 3) throw new ArgumentException("Konsol filtresi geçersiz.");
        // A reversed range collapses to the single day from.
        if (to < from) to = from;
        // The upper bound is exclusive on the day after to, so from=to=2 March returns all rows
        // dated 2 March. Order and dispatch numbers come from the first matching detail line only.
        var rows = await Rows(null, "SELECT b.BelgeId id,b.*,c.Adi CariAdi,c.YetkiKodu CariYetkiKodu,u.Id UyusmazlikId,u.Durum,u.OdemeBloklu,u.MiktarFarkTutar,u.FiyatFarkTutar,u.SorumluKullaniciId,u.BeklemeBitis,u.BeklemeGun,u.Aciklama BlokeAciklama,\r\n(SELECT SUM(h.AcikTutar) FROM dbo.CariHareketleri h WHERE h.SirketKodu=b.SirketKodu AND h.HareketModul=3 AND h.HareketBelgeId=b.BelgeId) AcikTutar,\r\n(SELECT TOP(1) s.No FROM dbo.BelgeDetaylari d JOIN dbo.SiparisDetaylari sd ON sd.ID=d.SiparisId JOIN dbo.Siparisler s ON s.SiparisId=sd.SiparisId AND s.SirketKodu=b.SirketKodu WHERE d.BelgeId=b.BelgeId AND d.SirketKodu=b.SirketKodu AND d.SiparisId>0 ORDER BY d.ID) SiparisNo,\r\n(SELECT TOP(1) f.No FROM dbo.BelgeDetaylari d JOIN dbo.MalzemeFisleri f ON f.Id=d.IrsaliyeId AND f.SirketKodu=b.SirketKodu WHERE d.BelgeId=b.BelgeId AND d.SirketKodu=b.SirketKodu AND d.IrsaliyeId>0 ORDER BY d.ID) IrsaliyeNo\r\nFROM dbo.Belgeler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu LEFT JOIN dbo.AlisFaturaUyusmazlik u ON u.SirketKodu=b.SirketKodu AND u.BelgeId=b.BelgeId\r\nWHERE b.SirketKodu=@company AND b.Durumu=0 AND b.Turu IN(1,2,3,4) AND b.Tarih>=@from AND b.Tarih<@to AND (@status=-2 OR (@status=-1 AND u.Durum IS NULL) OR u.Durum=@status) ORDER BY b.Tarih DESC,b.BelgeId DESC", ct, ("@from", from.Date), ("@to", to.Date.AddDays(1)), ("@status", status));
        var fields = "id,BelgeId,Tarih,No,CariAdi,Turu,GenelToplam,Muhasebelesti,UyusmazlikId,Durum,OdemeBloklu,MiktarFarkTutar,FiyatFarkTutar,SorumluKullaniciId,BeklemeBitis,BeklemeGun,BlokeAciklama,AcikTutar,SiparisNo,IrsaliyeNo".Split(',').ToHashSet();
        // Access filtering happens in memory after the query. The whitelist drops every other
        // invoice column, including the ones Allowed needs, and DurumYazi adds the status text.
        return rows.Where(Allowed).Select(r => { var x = r.Where(p => fields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value); x["DurumYazi"] = BrivoVel.Application.PurchaseDisputeRules.Status(NI(r, "Durum")); return x; }).ToList();
    }

    /// <summary>
    /// Locks with UPDLOCK and HOLDLOCK, so the rows stay fixed until the caller's transaction ends.
    /// A missing invoice and a forbidden one raise the same access-denied exception.
    /// </summary>
    internal async Task<PurchaseDisputeSnapshot> Snapshot(SqlTransaction tx, int id, CancellationToken ct)
    {
        var invoice = (await Rows(tx, "SELECT b.*,c.Adi CariAdi,c.YetkiKodu CariYetkiKodu FROM dbo.Belgeler b WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.Cariler c WITH(HOLDLOCK) ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE b.BelgeId=@id AND b.SirketKodu=@company AND b.Durumu=0 AND b.Turu IN(1,2,3,4)", ct, ("@id", id))).SingleOrDefault();
        if (invoice is null || !Allowed(invoice)) throw new ErpAccessDeniedException();
        var heads = await Rows(tx, "SELECT * FROM dbo.AlisFaturaUyusmazlik WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeId=@id ORDER BY Id", ct, ("@id", id));
        // More than one header for an invoice stops the operation before anything is written.
        if (heads.Count > 1) throw new CardRuleException("Faturada birden çok kontrol kaydı var. Kısmi işlem yapılmadı.");
        var uid = heads.Count == 0 ? 0 : I(heads[0], "Id");
        // With no header the line and history queries run with id 0. Invoice details are limited
        // to rows of the invoice's own type.
        return new(invoice, heads, await Rows(tx, "SELECT * FROM dbo.AlisFaturaUyusmazlikSatir WITH(UPDLOCK,HOLDLOCK) WHERE UyusmazlikId=@id ORDER BY Id", ct, ("@id", uid)), await Rows(tx, "SELECT * FROM dbo.AlisFaturaUyusmazlikGecmis WITH(UPDLOCK,HOLDLOCK) WHERE UyusmazlikId=@id ORDER BY Tarih DESC,Id DESC", ct, ("@id", uid)), await Rows(tx, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company AND Turu=@type ORDER BY ID", ct, ("@id", id), ("@type", I(invoice, "Turu"))));
    }
    /// <summary>
    /// The token covers the user, the company and the access rights as well as the data, so it no
    /// longer matches if either the data or the caller changes.
    /// </summary>
    private string Version(object snapshot) => CompanyCreditCardStore.Version(new { context.Company, context.CompanyId, context.UserId, context.Access, snapshot });
    /// <summary>
    /// Covers only headers and history, ignoring lines and invoice details.
    /// </summary>
    internal string AnnotationVersion(PurchaseDisputeSnapshot snapshot) => Version(new { snapshot.Headers, snapshot.History });
    /// <summary>
    /// Builds the read model that the editor receives. Its version is what Batch expects back in
    /// each command.
    /// </summary>
    internal async Task<object?> Open(int id, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var s = await Snapshot(tx, id, ct);
        var lines = new List<Dictionary<string, object?>>();
        foreach (var line in s.Lines)
        {
            var row = new Dictionary<string, object?>(line);
            // One material lookup runs per dispute line.
            var material = await Rows(tx, "SELECT Kodu,Adi FROM dbo.Malzemeler WHERE SirketKodu=@company AND MalzemeId=@id", ct, ("@id", NI(line, "MalzemeId")));
            row["id"] = line["Id"];
            // An unknown material yields an empty label rather than an error.
            row["Malzeme"] = material.Count == 0 ? "" : $"{S(material[0], "Kodu")} {S(material[0], "Adi")}";
            lines.Add(row);
        }
        var history = s.History.Select(r => { var x = new Dictionary<string, object?>(r); x["id"] = r["Id"]; x["OncekiDurumYazi"] = BrivoVel.Application.PurchaseDisputeRules.Status(NI(r, "OncekiDurum")); x["YeniDurumYazi"] = BrivoVel.Application.PurchaseDisputeRules.Status(NI(r, "YeniDurum")); return x; }).ToArray();
        var result = new { version = Version(s), annotationVersion = AnnotationVersion(s), date = Convert.ToDateTime(s.Invoice["Tarih"]).ToString("yyyy-MM-dd"), header = s.Headers.FirstOrDefault(), lines, history };
        // The result is built before the commit, and the commit releases the locks taken by
        // Snapshot.
        await tx.CommitAsync(ct);
        return result;
    }
    /// <summary>
    /// Reads the table schema, converts each decimal to the column's precision, validates the
    /// values (id 0 means insert), then inserts or updates keyed by Id and returns the row id. Keys
    /// are copied first so the loop can replace values in the same dictionary.
    /// </summary>
    private async Task<int> Write(SqlTransaction tx, string table, int id, Dictionary<string, object?> values, CancellationToken ct)
    { var columns = await SqlRecordSchema.Read(connection, tx, table, timeout, ct); foreach (var k in values.Keys.ToArray()) if (values[k] is decimal value) values[k] = SqlErpDecimalConversion.Column(columns, k, value); SqlRecordSchema.Validate(columns, values, id == 0); return await SqlRecordWriter.Write(connection, tx, table, "Id", id, values, timeout, ct); }
    /// <summary>
    /// Each history row records the caller and the time. The texts are trimmed to 500 and 150
    /// characters.
    /// </summary>
    private async Task History(SqlTransaction tx, int uid, string action, int? old, int? status, string description, CancellationToken ct) => await Write(tx, "AlisFaturaUyusmazlikGecmis", 0, new() { ["UyusmazlikId"] = uid, ["Tarih"] = DateTime.Now, ["Islem"] = action, ["OncekiDurum"] = old, ["YeniDurum"] = status, ["Aciklama"] = Cut(description, 500), ["KullaniciId"] = context.UserId, ["KullaniciAdi"] = Cut(context.UserName + " · Web App", 150) }, ct);
    /// <summary>
    /// Null becomes empty and the value is trimmed before cutting, so ("  abcd ", 2) gives "ab".
    /// </summary>
    private static string Cut(string value, int length) { var t = (value ?? "").Trim(); return t.Length <= length ? t : t[..length]; }
    internal async Task<object?> Command(PurchaseDisputeCommand input, PurchaseDisputeOptions options, CancellationToken ct, Func<SqlTransaction, Task>? reauthorize = null)
        => await Batch([input], options, ct, reauthorize);

    /// <summary>
    /// Runs all commands in one serializable transaction: any exception leaves it uncommitted, so
    /// one failing invoice discards the whole batch.
    /// </summary>
    internal async Task<object> Batch(PurchaseDisputeCommand[] inputs, PurchaseDisputeOptions options, CancellationToken ct, Func<SqlTransaction, Task>? reauthorize = null)
    {
        // An empty batch or a repeated invoice id is rejected before the transaction starts.
        if (inputs.Length == 0 || inputs.Select(i => i.Id).Distinct().Count() != inputs.Length) throw new ArgumentException("Kontrol edilecek faturaları seçin.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var messages = new List<object>();
        // Processing in id order makes concurrent batches lock invoices in the same sequence.
        foreach (var input in inputs.OrderBy(i => i.Id))
        {
            var snapshot = await Snapshot(tx, input.Id, ct);
            // The version must equal the one Open handed out. Otherwise the data or the caller's
            // context changed since then.
            if (input.Version != Version(snapshot)) throw new CardRuleException("Fatura veya kontrol kaydı değişti. Listeyi yenileyin.");
            var outcome = await Mutate(tx, input, options, ct);
            if (outcome is not null) messages.Add(new { id = input.Id, message = outcome.Message, blocked = outcome.Blocked });
        }
        // The optional callback runs inside the same transaction after all changes and before the
        // commit, so it can still abort everything.
        if (reauthorize is not null) await reauthorize(tx);
        await tx.CommitAsync(ct);
        // Only check actions add messages. Count is the number of commands, not of changes.
        return new { saved = true, count = inputs.Length, messages };
    }

    /// <summary>
    /// Reloads the snapshot itself, so it also works when called without Batch. accepted optionally
    /// overrides, per detail id, the newly accepted quantity used for order lines.
    /// </summary>
    internal async Task<PurchaseDisputeOutcome?> Mutate(SqlTransaction tx, PurchaseDisputeCommand input, PurchaseDisputeOptions options, CancellationToken ct, Dictionary<int, decimal>? accepted = null)
    {
        var s = await Snapshot(tx, input.Id, ct);
        var h = s.Headers.FirstOrDefault();
        var uid = h is null ? 0 : I(h, "Id");
        var old = h is null ? null : NI(h, "Durum");
        var description = Cut(input.Description, 500);
        PurchaseDisputeOutcome? outcome = null;
        if (input.Action == "check")
        {
            if (!options.Active) throw new CardRuleException("Uyuşmazlık kontrolü kapalı. Şirket kartındaki Satınalma bölümünden açın.");
            var lines = new List<PurchaseDisputeLine>();
            var type = I(s.Invoice, "Turu");
            foreach (var d in s.Details)
            {
                var order = I(d, "SiparisId"); var quantity = N(d, "AnaMiktari");
                // Applies only to type 1 details with no order, no dispatch and a material.
                if (type == 1 && order <= 0 && I(d, "IrsaliyeId") <= 0 && I(d, "MalzemeId") > 0)
                {
                    // Siparişsiz alımda son mal giriş irsaliyesi/fatura fiyatı baz kabul edilir.
                    var prior = await Rows(tx, "SELECT TOP(1) * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND GirisCikisKodu=1 AND Turu IN(1,11) AND ID<>@detail AND (BelgeId IS NULL OR BelgeId<>@invoice) ORDER BY Tarih DESC,ID DESC", ct, ("@material", I(d, "MalzemeId")), ("@detail", I(d, "ID")), ("@invoice", input.Id));
                    // When no earlier receipt exists, the reference cost passed is 0.
                    var referenceRow = prior.FirstOrDefault();
                    lines.Add(PurchaseDisputeRules.Previous(I(d, "ID"), NI(d, "MalzemeId"), quantity, referenceRow is null ? 0 : RowCost(referenceRow), RowCost(d), options));
                }
                else if ((type is 1 or 4) && order > 0)
                {
                    var os = await Rows(tx, "SELECT d.* FROM dbo.SiparisDetaylari d WITH(HOLDLOCK) JOIN dbo.Siparisler s WITH(HOLDLOCK) ON s.SiparisId=d.SiparisId AND s.SirketKodu=@company WHERE d.ID=@id", ct, ("@id", order));
                    var o = os.SingleOrDefault();
                    // Order lines that cannot be found or are marked cancelled are skipped.
                    if (o is not null && (o.GetValueOrDefault("KalemSevkIptal") as bool?) != true)
                    {
                        // Sums quantities already received against the same order line by other
                        // type 11 details, excluding this detail.
                        var existing = await Rows(tx, "SELECT AnaMiktari FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND SiparisId=@order AND Turu=11 AND ID<>@detail", ct, ("@order", order), ("@detail", I(d, "ID")));
                        var ownLine = s.Lines.FirstOrDefault(l => I(l, "BelgeDetayId") == I(d, "ID"));
                        // The accepted quantity saved by the previous check, or null if there was
                        // none.
                        var acceptedBase = ownLine?.GetValueOrDefault("KabulAnaMiktar") is null ? null : (decimal?)Convert.ToDecimal(ownLine["KabulAnaMiktar"]);
                        var alreadyAccepted = existing.Sum(r => N(r, "AnaMiktari"));
                        var newlyAccepted = accepted is not null && accepted.TryGetValue(I(d, "ID"), out var value) ? value : (decimal?)null;
                        var accept = PurchaseDisputeRules.Accepted(alreadyAccepted, newlyAccepted, acceptedBase, I(d, "IrsaliyeId") > 0, quantity);
                        lines.Add(PurchaseDisputeRules.Order(I(d, "ID"), order, NI(d, "IrsaliyeId"), NI(d, "MalzemeId"), type == 1, N(o, "AnaMiktari"), quantity, OrderPrice(o), OrderPrice(d), accept, options));
                    }
                }
            }
            // Compares the latest manual-block history id with the latest release id, so a manual
            // block counts only if no release came after it. Both are 0 when absent.
            var manual = s.History.Where(r => S(r, "Islem") == "ManuelBlok").Select(r => I(r, "Id")).DefaultIfEmpty(0).Max();
            var keep = s.History.Where(r => S(r, "Islem") == "Serbest").Select(r => I(r, "Id")).DefaultIfEmpty(0).Max();
            // Decide gets the previous status, block flag and difference totals so it can take
            // account of the existing state.
            var result = PurchaseDisputeRules.Decide(lines, old, h?.GetValueOrDefault("OdemeBloklu") is true, h is null ? 0m : N(h, "MiktarFarkTutar"), h is null ? 0m : N(h, "FiyatFarkTutar"), manual > keep);
            outcome = new(PurchaseDisputeRules.Message(result, lines, manual > keep, s.Invoice.GetValueOrDefault("Pesin") is true), result.Blocked);
            var values = new Dictionary<string, object?> { ["BelgeTuru"] = type, ["Durum"] = result.Status, ["OdemeBloklu"] = result.Blocked, ["ToleransTipi"] = options.ToleranceType, ["ToleransTutar"] = options.Amount, ["ToleransYuzde"] = options.Percent, ["MiktarFarkTutar"] = result.QuantityDifference, ["FiyatFarkTutar"] = result.PriceDifference, ["SonKontrolZamani"] = DateTime.Now };
            // The waiting period restarts only when there is no end date yet or the invoice was
            // not already status 1. For example, Days=5 sets today plus 5.
            if (result.Blocked && options.Days > 0 && (h?.GetValueOrDefault("BeklemeBitis") is null || old != 1)) { values["BeklemeGun"] = options.Days; values["BeklemeBitis"] = DateTime.Today.AddDays(options.Days); }
            // Creation fields are set only when inserting.
            if (uid == 0) { values["SirketKodu"] = context.Company; values["BelgeId"] = input.Id; values["EklemeZamani"] = DateTime.Now; values["EkleyenKullaniciId"] = context.UserId; }
            uid = await Write(tx, "AlisFaturaUyusmazlik", uid, values, ct);
            // Stored lines are deleted and rewritten on every check, so they always mirror the
            // latest evaluation.
            await using (var delete = new SqlCommand("DELETE dbo.AlisFaturaUyusmazlikSatir WHERE UyusmazlikId=@id", connection, tx) { CommandTimeout = timeout }) { delete.Parameters.AddWithValue("@id", uid); await delete.ExecuteNonQueryAsync(ct); }
            // With no order line and a reference price of at most 0.01 (no earlier price found),
            // the unit price difference is stored as 0.
            foreach (var item in lines) await Write(tx, "AlisFaturaUyusmazlikSatir", 0, new() { ["UyusmazlikId"] = uid, ["BelgeDetayId"] = item.DetailId, ["SiparisDetayId"] = item.OrderDetailId, ["IrsaliyeId"] = item.DispatchId, ["MalzemeId"] = item.MaterialId, ["SiparisAnaMiktar"] = item.OrderQuantity, ["KabulAnaMiktar"] = item.Accepted, ["FaturaAnaMiktar"] = item.Quantity, ["SiparisNetBirim"] = item.ReferencePrice, ["FaturaNetBirim"] = item.Price, ["TeslimAlinmayan"] = item.Undelivered, ["FiyatFarkBirim"] = item.OrderDetailId is null && item.ReferencePrice <= .01m ? 0 : item.Price - item.ReferencePrice, ["MiktarFarkTutar"] = item.QuantityDifference, ["FiyatFarkTutar"] = item.PriceDifference, ["FarkTuru"] = item.DifferenceType, ["ToleransAsildi"] = item.Exceeded }, ct);
            // A history entry is written only when status, block flag or either difference total
            // moves by more than 0.01.
            var changed = old != result.Status || (h?.GetValueOrDefault("OdemeBloklu") is true) != result.Blocked || Math.Abs(N(h!, "MiktarFarkTutar") - result.QuantityDifference) > .01m || Math.Abs(N(h!, "FiyatFarkTutar") - result.PriceDifference) > .01m;
            if (changed) await History(tx, uid, result.Operation, old, result.Status, $"Miktar farkı {result.QuantityDifference:N2} · Fiyat farkı {result.PriceDifference:N2}", ct);
        }
        else
        {
            // Validation order matters: release needs status 1 before the missing-record check,
            // and a release without a record already fails there because its status is null.
            if (input.Action is not ("release" or "responsible" or "manual" or "description")) throw new ArgumentException("Uyuşmazlık komutu geçersiz.");
            if (input.Action is 
                "release" or "manual" && description.Length == 0) throw new ArgumentException("Bloke/serbest bırakma açıklaması yazın.");
            if (input.Action == "release" && old != 1) throw new CardRuleException("Yalnız blokeli fatura serbest bırakılır.");
            if (uid == 0 && input.Action is "release" or "responsible") throw new CardRuleException("Önce faturayı kontrol edin.");
            // An empty description on an invoice with no record, or an unchanged one, returns null
            // without any write or log.
            if (uid == 0 && input.Action == "description" && description.Length == 0) return null;
            if (input.Action == "description" && h is not null && S(h, "Aciklama") == description) return null;
            var values = new Dictionary<string, object?> { ["Aciklama"] = description }; int? next = old;
            // A manual block sets status 1 and blocks payment.
            if (input.Action == "manual") { values["BelgeTuru"] = I(s.Invoice, "Turu"); values["Durum"] = next = 1; values["OdemeBloklu"] = true; values["SonKontrolZamani"] = DateTime.Now; }
            // A release sets status 2 and records who released it, when and why.
            if (input.Action == "release") { values["Durum"] = next = 2; values["OdemeBloklu"] = false; values["SerbestBirakmaZamani"] = DateTime.Now; values["SerbestBirakmaAciklama"] = description; values["SerbestBirakanKullaniciId"] = context.UserId; }
            // The end date is set only for positive days. Zero days keeps any existing end date.
            if (input.Action == "responsible") { values["SorumluKullaniciId"] = input.ResponsibleId; values["BeklemeGun"] = input.Days; if (input.Days > 0) values["BeklemeBitis"] = DateTime.Today.AddDays(input.Days); }
            // A new record created by any action other than manual starts with payment not
            // blocked.
            if (uid == 0) { values["SirketKodu"] = context.Company; values["BelgeId"] = input.Id; values["BelgeTuru"] = I(s.Invoice, "Turu"); values["EklemeZamani"] = DateTime.Now; values["EkleyenKullaniciId"] = context.UserId; if (input.Action != "manual") values["OdemeBloklu"] = false; }
            uid = await Write(tx, "AlisFaturaUyusmazlik", uid, values, ct);
            // The action names "Serbest" and "ManuelBlok" are the ones the check path compares to
            // decide whether a manual block still holds.
            await History(tx, uid, input.Action == "release" ? "Serbest" : input.Action == "manual" ? "ManuelBlok" : input.Action == "responsible" ? "Sorumlu" : "Aciklama", old, next, description, ct);
        }
        // Any action not listed, which by this point can only be "description", uses the
        // description text.
        var actionText = input.Action switch { "check" => "Uyuşmazlık kontrolü yapıldı", "release" => "Ödeme blokesi kaldırıldı", "manual" => "Ödeme blokesi konuldu", "responsible" => "Uyuşmazlık sorumlusu ve bekleme süresi güncellendi", _ => "Uyuşmazlık açıklaması güncellendi" };
        // For check the result shows the evaluation message. Responsible user and days are logged
        // only for the responsible action.
        var fields = ErpBusinessLog.Fields(("Fatura No", s.Invoice.GetValueOrDefault("No")), ("Fatura Tarihi", s.Invoice.GetValueOrDefault("Tarih")), ("Cari", s.Invoice.GetValueOrDefault("CariAdi")), ("Genel Toplam (TL)", N(s.Invoice, "GenelToplam")), ("Sonuç", outcome?.Message ?? actionText), ("Açıklama", description), ("Sorumlu Kullanıcı ID", input.Action == "responsible" ? input.ResponsibleId : null), ("Bekleme (gün)", input.Action == "responsible" ? input.Days : null));
        // The log is written in the same transaction, so it is rolled back together with the
        // change.
        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 3, 0, input.Id, "Satın alma faturası · " + actionText, false, ct, details: fields);
        return outcome;
    }
    /// <summary>
    /// Derives the net unit price from Net, base quantity and unit price, for both the order line
    /// and the invoice detail.
    /// </summary>
    internal static decimal OrderPrice(Dictionary<string, object?> row) => PurchaseDisputeRules.NetPrice(N(row, "Net"), N(row, "AnaMiktari"), N(row, "BrmFiyati"));
    /// <summary>
    /// Like OrderPrice but also passes the reflected warehouse, expense, foreign-trade and
    /// price-difference amounts, giving the cost used as the previous-purchase baseline.
    /// </summary>
    internal static decimal RowCost(Dictionary<string, object?> row) => PurchaseDisputeRules.CostPrice(N(row, "Net"), N(row, "AnaMiktari"), N(row, "BrmFiyati"), N(row, "YansiyanAntrepoMasraflariNet"), N(row, "YansiyanGiderlerNet"), N(row, "YansiyanDisTicaretMasraflari"), N(row, "YansiyanFiyatFarkiHizmetBedeliGelirleri"));
}
