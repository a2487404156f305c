/*
 * Reads and changes purchase and customer request records (dbo.Talepler), their supplier offers,
 * attached documents and the request definition tables, always scoped to the session company
 * through the @company parameter that Rows binds. Most operations open their own transaction on
 * the shared connection: reads use RepeatableRead, changes use Serializable. A change locks the
 * rows with UPDLOCK/HOLDLOCK, compares a client-sent version with one recomputed from the current
 * rows, writes through the schema-checked Write, and logs each changed record with Audit. Changing
 * operations then call the supplied reauthorize delegate before commit. CompleteOrderConversion,
 * CompleteInvoiceConversion and AddDocument work inside a transaction the caller supplies.
 */
using System.Collections;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The primary-constructor arguments are copied into fields of the same names. The mode decides the
/// request type, table, title and whether the instance serves a definition table instead of request
/// rows.
/// </summary>
internal sealed class RequestStore(SqlConnection c, int timeout, RequestContext context, RequestMode mode)
{
	private SqlConnection connection = c;
	private int timeout = timeout;
	private RequestContext context = context;
	private RequestMode mode = mode;
	/// <summary>
	/// Runs inside the caller's transaction with no version check. For each line it stamps the
	/// line's offer with the order id and SiparisOlustu, then logs an audit entry against that
	/// line's request. A request with several lines gets one audit entry per line.
	/// </summary>
	internal async Task CompleteOrderConversion(SqlTransaction t, IReadOnlyList<RequestConversionLine> lines, int order, CancellationToken ct)
	{
		foreach(var line in lines)
		{
			await Write(t, "TalepTeklifleri", (int)N(line.Offer, "Id"), new() { ["SiparisId"] = order, ["SiparisOlustu"] = true }, ct);
			await Audit(t, (int)N(line.Request, "Id"), "Talepten sipariş oluştur", false, ct);
		}
	}

	/// <summary>
	/// Links each line's request to the invoice through FaturaId. Once that link is set, Command's
	/// delete action refuses the request.
	/// </summary>
	internal async Task CompleteInvoiceConversion(SqlTransaction t, IReadOnlyList<RequestConversionLine> lines, int invoice, CancellationToken ct)
	{
		foreach(var line in lines)
		{
			await Write(t, "Talepler", (int)N(line.Request, "Id"), new() { ["FaturaId"] = invoice }, ct);
			await Audit(t, (int)N(line.Request, "Id"), "Talepten iade faturası oluştur", false, ct);
		}
	}

	/// <summary>
	/// A missing key, null or DBNull gives an empty string; other values are formatted with the
	/// invariant culture.
	/// </summary>
	internal static string S(IReadOnlyDictionary<string, object> r, string key) => Convert.ToString(r.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? "";
	/// <summary>
	/// A missing key, null or DBNull counts as 0, so callers can test ids with "&gt; 0". Other
	/// values go through invariant-culture conversion, for example "12.5" becomes 12.5m, and a
	/// non-numeric string throws.
	/// </summary>
	internal static decimal N(IReadOnlyDictionary<string, object> r, string key) => r.GetValueOrDefault(key) is null or DBNull ? 0 : Convert.ToDecimal(r[key], System.Globalization.CultureInfo.InvariantCulture);
	/// <summary>
	/// The session scope string; CheckScope compares it with the value Open returned to the client.
	/// </summary>
	internal string Scope => context.Scope(mode.Program);
	/// <summary>
	/// Builds a new store on each access. It shares this connection and timeout, so its reads join
	/// whatever transaction the caller passes. Its first argument picks a customer card (true) or a
	/// material card (false).
	/// </summary>
	internal PriceContractStore Cards => new(connection, timeout, new PriceContractContext(context.Company, context.UserId, context.UserName, context.Access, context.CompanyId));
	internal Task<List<Dictionary<string, object>>> Rows(SqlTransaction t, string sql, CancellationToken ct, params (string, object)[] args) => SqlRowReader.Read(connection, t, sql, timeout, ct, new[] { ("@company", (object)context.Company) }.Concat(args).ToArray());
	/// <summary>
	/// Raises 409 when the user or company behind the session changed after the form was opened.
	/// </summary>
	private void CheckScope(string scope) { if(scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Talep formunu yeniden açın.", 409); }
	/// <summary>
	/// An empty expected version is also rejected, so every change needs the version the client was
	/// last given.
	/// </summary>
	private static void CheckVersion(string expected, string actual) { if(string.IsNullOrEmpty(expected) || expected != actual) throw new CardRuleException("Talep veya bağlı kayıtlar başka bir işlemde değişti. Yeniden açın.", 409); }
	/// <summary>
	/// Names of the price-related fields that List and Open remove when the context has price
	/// visibility turned off.
	/// </summary>
	private static bool Financial(string field) => field is "TalepFiyat" or "OnayliFiyat" or "SonAlisFiyati" or "ZamOrani" or "EnUygunTeklif" or "EnUygunVerenTeklifFirma";
	internal static string Version(Dictionary<string, object> row) => CardRecordValues.Version(row);

	/// <summary>
	/// Locks one request of this company and mode type. An id that does not exist or belongs
	/// elsewhere raises the same access-denied error, and the linked material and customer cards
	/// are then checked as well.
	/// </summary>
	internal async Task<Dictionary<string, object>> Row(int id, SqlTransaction t, CancellationToken ct)
	{
		var row = (await Rows(t, "SELECT * FROM dbo.Talepler WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Turu=@type", ct, ("@id", id), ("@type", mode.Type))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
		await DemandReferences(row, t, ct);
		return row;
	}

	private async Task DemandReferences(Dictionary<string, object> r, SqlTransaction t, CancellationToken ct)
	{
		// Ids of 0 or less are skipped, so requests without a material or a requesting customer
		// pass without a card lookup.
		if(N(r, "MalzemeId") > 0) await Cards.Reference(false, (int)N(r, "MalzemeId"), t, false, ct);
		if(N(r, "IsteyenCariId") > 0) await Cards.Reference(true, (int)N(r, "IsteyenCariId"), t, false, ct);
	}

	/// <summary>
	/// Reads the table schema inside the transaction and validates the values, treating id 0 as a
	/// new record. It then writes keyed on "Id" and returns the id the writer reports, which Save
	/// uses as the new request id.
	/// </summary>
	internal async Task<int> Write(SqlTransaction t, string table, int id, Dictionary<string, object> values, CancellationToken ct)
	{
		var schema = await SqlRecordSchema.Read(connection, t, table, timeout, ct);
		SqlRecordSchema.Validate(schema, values, id == 0);
		return await SqlRecordWriter.Write(connection, t, table, "Id", id, values, timeout, ct);
	}
	/// <summary>
	/// Logs under the request-card program and this mode's type; added and deleted mark inserts and
	/// deletes.
	/// </summary>
	internal Task Audit(SqlTransaction t, int id, string action, bool added, CancellationToken ct, bool deleted = false)
		=> ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, (short)BusinessProgram.RequestCard, mode.Type, id, action, added, ct, deleted);

	/// <summary>
	/// Definition mode returns the whole definition table. Otherwise it validates the filters,
	/// builds access predicates, runs one query with joined totals and then adds computed fields in
	/// memory. Type 1 requests also get last purchase prices, and price fields are removed when
	/// prices are hidden.
	/// </summary>
	internal async Task<List<Dictionary<string, object>>> List(string status, DateTime? from, DateTime? to, CancellationToken ct)
	{
		await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
		if(mode.Definition)
		{
			var definitions = (await Rows(tx, $"SELECT * FROM dbo.[{mode.Table}] ORDER BY Aciklama,Id", ct)).Select(r => new Dictionary<string, object>(r)).ToList();
			// The version is computed before "version" and "id" are added, so it covers only table
			// columns. That is the same set Definition hashes from a fresh SELECT * row.
			foreach(var r in definitions) { r["version"] = Version(r); r["id"] = r["Id"]; }
			await tx.CommitAsync(ct);
			return definitions;
		}
		// Status must be one of six names. Years before 1753 are refused because SQL datetime
		// starts there, and a from date later than the to date is also refused.
		if(status is not ("all" or "open" or "closed" or "waiting" or "offers" or "ordered") || from is { Year: < 1753 } || to is { Year: < 1753 } || from > to) throw new ArgumentException("Talep filtresi geçersiz.");
		// Three access predicates, one for each alias: m for the material, cr for the requesting
		// customer and oc for the supplier of an offer. The access lists are passed below as
		// @codes, @departments and @types.
		var scope = new SqlFinancialReportScope(connection, tx, context.Access, timeout, SqlXmlList.Rows);
		var material = await scope.Where("Malzemeler", "m", ct);
		var customer = await scope.Where("Cariler", "cr", ct);
		var supplier = await scope.Where("Cariler", "oc", ct);
		// "waiting" means open with no visible offers, "offers" means some offers but none turned
		// into an order, and "ordered" means an order exists. "all" is matched by the 1=1 default.
		var where = status switch { "open" => "ISNULL(h.Kapandi,0)=0", "closed" => "h.Kapandi=1", "waiting" => "ISNULL(h.Kapandi,0)=0 AND offer.TeklifSayisi=0", "offers" => "offer.TeklifSayisi>0 AND ISNULL(offer.SiparisOlustu,0)=0", "ordered" => "offer.SiparisOlustu=1", _ => "1=1" };
		var schema = await SqlRecordSchema.Read(connection, tx, "Talepler", timeout, ct);
		// Every Talepler column except Resim is selected, so the image never travels with the
		// list.
		var columns = string.Join(',', schema.Where(f => S(f, "name") != "Resim").Select(f => $"h.[{S(f, "name")}]"));
		// Offer totals count offers with no supplier or with a supplier the user may see. The best
		// supplier is the cheapest visible one by TryFiyat, then by Id. Received amounts come from
		// the order of the first ordered offer, for the same material only. Later purchases are
		// summed only for open requests. SonAlisFiyati starts as NULL and is filled in memory. The
		// to date is inclusive because rows must come before to plus one day.
		var sql = $"""
SELECT {columns},m.Kodu MalzemeKodu,m.Adi MalzemeAdi,cr.Kodu CariKodu,cr.Adi CariAdi,
 b.No FaturaNo,offer.TeklifSayisi,offer.EnUygunTeklif,CAST(ISNULL(offer.SiparisOlustu,0) AS bit) SiparisOlustu,
 best.CariAdi EnUygunVerenTeklifFirma,received.SiparisVerilenMiktar,received.AlimMiktari,
 CASE WHEN ISNULL(h.Kapandi,0)=0 THEN purchases.Total ELSE 0 END TaleptenSonrakiToplamAlim,
 CAST(NULL AS decimal(28,8)) SonAlisFiyati
FROM dbo.Talepler h
LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu
LEFT JOIN dbo.Cariler cr ON cr.CariId=h.IsteyenCariId AND cr.SirketKodu=h.SirketKodu
LEFT JOIN dbo.Belgeler b ON b.BelgeId=h.FaturaId AND b.SirketKodu=h.SirketKodu
OUTER APPLY(SELECT COUNT(*) TeklifSayisi,MIN(o.TryFiyat) EnUygunTeklif,MAX(CAST(o.SiparisOlustu AS int)) SiparisOlustu FROM dbo.TalepTeklifleri o LEFT JOIN dbo.Cariler oc ON oc.CariId=o.CariId WHERE o.TalepId=h.Id AND (ISNULL(o.CariId,0)=0 OR ({supplier}))) offer
OUTER APPLY(SELECT TOP(1) oc.Adi CariAdi FROM dbo.TalepTeklifleri o JOIN dbo.Cariler oc ON oc.CariId=o.CariId AND oc.SirketKodu=h.SirketKodu WHERE o.TalepId=h.Id AND ({supplier}) ORDER BY o.TryFiyat,o.Id) best
OUTER APPLY(SELECT SUM(d.Miktar) SiparisVerilenMiktar,SUM(d.GerceklesenMiktar) AlimMiktari FROM dbo.SiparisDetaylari d JOIN dbo.Siparisler s ON s.SiparisId=d.SiparisId AND s.SirketKodu=h.SirketKodu WHERE d.SirketKodu=h.SirketKodu AND d.MalzemeId=h.MalzemeId AND d.SiparisId=(SELECT TOP(1) o.SiparisId FROM dbo.TalepTeklifleri o WHERE o.TalepId=h.Id AND o.SiparisOlustu=1 ORDER BY o.Id)) received
OUTER APPLY(SELECT SUM(d.AnaMiktari) Total FROM dbo.BelgeDetaylari d WHERE d.SirketKodu=h.SirketKodu AND d.MalzemeId=h.MalzemeId AND d.GirisCikisKodu=1 AND d.Turu IN(1,11) AND d.Tarih>=h.Tarih) purchases
WHERE h.SirketKodu=@company AND h.Turu=@type AND (@from IS NULL OR h.Tarih>=@from) AND (@to IS NULL OR h.Tarih<DATEADD(day,1,CAST(@to AS datetime)))
 AND ({where}) AND (ISNULL(h.MalzemeId,0)=0 OR ({material})) AND (ISNULL(h.IsteyenCariId,0)=0 OR ({customer}))
ORDER BY h.Tarih DESC,h.No,h.Id
""";
		// Both dates are cut to midnight before binding, so any time of day from the caller is
		// ignored.
		var rows = await Rows(tx, sql, ct, ("@type", mode.Type), ("@from", from?.Date), ("@to", to?.Date), ("@codes", SqlXmlList.Serialize(context.Access.Codes)), ("@departments", SqlXmlList.Serialize(context.Access.Departments)), ("@types", SqlXmlList.Serialize(context.Access.HiddenTypes)));
		rows = rows.Select(r => new Dictionary<string, object>(r)).ToList();
		// Only type 1 requests get the previous purchase price, and only when prices are visible.
		if(mode.Type == 1 && context.Prices) await LastPurchasePrices(rows, tx, ct);
		foreach(var row in rows)
		{
			// The version basis keeps only real Talepler columns and drops joined totals such as
			// TeklifSayisi. This lets it line up with RowVersion, which Command and SaveOffers
			// compute from a SELECT * row with Resim removed.
			var basis = row.Where(p => schema.Any(f => S(f, "name") == p.Key)).ToDictionary(p => p.Key, p => p.Value);
			row["version"] = Version(basis);
			row["id"] = row["Id"];
			// The comparison price is the best offer if positive, else TalepFiyat if positive,
			// else OnayliFiyat. For example, with no offer and TalepFiyat 12 the value is 12. A
			// result of 0 is passed to Increase as null.
			var last = N(row, "EnUygunTeklif") > 0 ? N(row, "EnUygunTeklif") : N(row, "TalepFiyat") > 0 ? N(row, "TalepFiyat") : N(row, "OnayliFiyat");
			row["ZamOrani"] = RequestRules.Increase(row.GetValueOrDefault("SonAlisFiyati") as decimal?, last > 0 ? last : null);
			row["TuruYazi"] = mode.Type == 5 ? "Müşteri İş Talebi" : mode.Title;
			// This runs after ZamOrani is computed. ZamOrani is in the Financial list, so it is
			// removed too when prices are hidden.
			if(!context.Prices) foreach(var field in row.Keys.Where(Financial).ToArray()) row.Remove(field);
		}
		await tx.CommitAsync(ct);
		return rows.Select(PriceContractStore.Exact).ToList();
	}
	/// <summary>
	/// Hashes every key except Resim. Command, Offers and SaveOffers use it for single-row version
	/// checks.
	/// </summary>
	internal static string RowVersion(Dictionary<string, object> row) => Version(row.Where(p => p.Key != "Resim").ToDictionary(p => p.Key, p => p.Value));

	/// <summary>
	/// Sets SonAlisFiyati on each row to the unit cost of the newest positive-cost purchase line of
	/// the same material dated on an earlier day, scaled by the row's unit factor. One query loads
	/// history for all materials up to the latest row date. Newest-first order is kept inside each
	/// material group, so the first entry before a row's day is the most recent one.
	/// </summary>
	private async Task LastPurchasePrices(List<Dictionary<string, object>> rows, SqlTransaction t, CancellationToken ct)
	{
		if(rows.Count == 0) return; var ids = rows.Select(r => (int)N(r, "MalzemeId")).Distinct().ToArray();
		// A row without a date counts as DateTime.MinValue. If no row has a date, the year check
		// returns before querying.
		var latest = rows.Select(r => r.GetValueOrDefault("Tarih") as DateTime? ?? DateTime.MinValue).Max();
		if(latest.Year < 1753) return;
		var lines = await Rows(t, $@"SELECT ID,MalzemeId,Tarih,AnaMiktari,Net,YansiyanAntrepoMasraflariNet,YansiyanAntrepoMasraflariFiyat,YansiyanGiderlerNet,YansiyanGiderlerNetFiyat,YansiyanDisTicaretMasraflari,YansiyanDisTicaretMasraflariFiyat,YansiyanFiyatFarkiHizmetBedeliGelirleri,YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND GirisCikisKodu=1 AND Turu IN(1,11) AND Tarih<@latest AND MalzemeId IN(SELECT value FROM {SqlXmlList.Rows("@materials")}) ORDER BY Tarih DESC,ID DESC", ct, ("@latest", latest.Date), ("@materials", SqlXmlList.Serialize(ids)));
		var history = lines.Select(r => new { Id = (int)N(r, "MalzemeId"), Date = (DateTime)r["Tarih"], Price = MaterialMovementCalculations.UnitCost(new MaterialCostMovement((int)N(r, "ID"), (DateTime)r["Tarih"], 1, 1, r.GetValueOrDefault("AnaMiktari") as decimal?, r.GetValueOrDefault("Net") as decimal?, r.GetValueOrDefault("YansiyanAntrepoMasraflariNet") as decimal?, r.GetValueOrDefault("YansiyanAntrepoMasraflariFiyat") as decimal?, r.GetValueOrDefault("YansiyanGiderlerNet") as decimal?, r.GetValueOrDefault("YansiyanGiderlerNetFiyat") as decimal?, r.GetValueOrDefault("YansiyanDisTicaretMasraflari") as decimal?, r.GetValueOrDefault("YansiyanDisTicaretMasraflariFiyat") as decimal?, r.GetValueOrDefault("YansiyanFiyatFarkiHizmetBedeliGelirleri") as decimal?, r.GetValueOrDefault("YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat") as decimal?, "")) }).Where(r => r.Price > 0).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.ToArray());
		// Dates are compared by day, so a purchase on the request day is not "previous". Example:
		// unit cost 4 and BrmCarpan 12 give 48; a factor of 0 or less is treated as 1.
		foreach(var row in rows) if(row.GetValueOrDefault("Tarih") is DateTime date && history.TryGetValue((int)N(row, "MalzemeId"), out var h) && h.FirstOrDefault(r => r.Date.Date < date.Date) is { } p) row["SonAlisFiyati"] = p.Price * (N(row, "BrmCarpan") > 0 ? N(row, "BrmCarpan") : 1);
	}

	/// <summary>
	/// Needs price visibility and type 1. It accepts 1 to 1000 material ids and checks each
	/// distinct id against the material cards. It then reuses LastPurchasePrices on synthetic rows
	/// with factor 1, so each price is per base unit. Prices come back as invariant strings, or
	/// null when there is no history.
	/// </summary>
	internal async Task<object> PurchasePrices(RequestPriceQuery input, CancellationToken ct)
	{
		if(!context.Prices || mode.Type != 1) throw new ErpAccessDeniedException();
		if(input.Date.Year is < 1753 or > 9998 || input.MaterialIds is not { Length: > 0 and <= 1000 }) throw new ArgumentException("Fiyat geçmişi için geçerli tarih ve malzemeler gerekli.");
		await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
		var rows = new List<Dictionary<string, object>>();
		foreach(var id in input.MaterialIds.Distinct()) { await Cards.Reference(false, id, tx, false, ct); rows.Add(new() { ["MalzemeId"] = id, ["Tarih"] = input.Date, ["BrmCarpan"] = 1m }); }
		await LastPurchasePrices(rows, tx, ct);
		await tx.CommitAsync(ct);
		return new { prices = rows.Select(r => new { materialId = (int)N(r, "MalzemeId"), last = r.GetValueOrDefault("SonAlisFiyati") is decimal v ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : null }) };
	}

	/// <summary>
	/// Routes on kind. "customers" searches customer cards, and "customer-code" looks up one
	/// customer by code for type 5 only. "materials" does a substring search. "customer" and
	/// "material" return one card by id.
	/// </summary>
	internal async Task<object> Lookup(string kind, string search, int id, CancellationToken ct)
	{
		if(search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
		if(kind == "customers") return await Cards.Lookup(true, search, ct);
		if(kind == "customer-code" && mode.Type == 5 && !string.IsNullOrWhiteSpace(search)) { var row = await Cards.Reference(true, 0, null, true, ct, search); return CustomerSelection(row); }
		if(kind == "materials")
		{
			// MaterialService.Scope adds its access parameters to this throwaway command; they are
			// copied into the Rows call below.
			await using var command = new SqlCommand { Connection = connection }; var where = MaterialService.Scope(command, context.Access, "m");
			// TOP(101) fetches one row beyond the 100 shown, so "more" can report that results
			// were cut. An empty search matches every active material whose Turu is not 5 or 6,
			// the same rule Material applies when selecting.
			var sql = $"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu NOT IN(5,6) AND ({where}) AND (@search='' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),m.Adi))>0) ORDER BY m.Kodu,m.MalzemeId";
			var rows = await Rows(null, sql, ct, new List<(string, object)> { ("@search", search) }.Concat(command.Parameters.Cast<SqlParameter>().Select(p => (p.ParameterName, p.Value!))).ToArray());
			return new { rows, more = rows.Count > 100, total = rows.Count };
		}
		// Any other kind, or an id of 0 or less, is refused.
		if(kind is not ("customer" or "material") || id <= 0) throw new ArgumentException("Talep seçim türü geçersiz.");
		var row2 = kind == "customer" ? await Cards.Reference(true, id, null, true, ct) : await Material(id, null, true, ct);
		return kind == "customer" ? CustomerSelection(row2) : new { id, code = S(row2, "Kodu"), name = S(row2, "Adi"), units = InvoiceUnits.Read(row2).Select(u => new { u.Sequence, u.Name, factor = u.Factor.ToString(System.Globalization.CultureInfo.InvariantCulture) }) };
	}

	/// <summary>
	/// Shapes a customer card into the fields the request form fills in.
	/// </summary>
	private static object CustomerSelection(Dictionary<string, object> row) => new { id = (int)N(row, "CariId"), code = S(row, "Kodu"), name = S(row, "Adi"), related = S(row, "Ilgili"), phone = S(row, "CepTel"), email = S(row, "Email") };
	/// <summary>
	/// Loads a material card through the access check. When selecting, the card must be active
	/// (null counts as inactive) and its Turu must not be 5 or 6, otherwise a 400 rule error is
	/// raised.
	/// </summary>
	private async Task<Dictionary<string, object>> Material(int id, SqlTransaction? t, bool selecting, CancellationToken ct)
	{
		var row = await Cards.Reference(false, id, t, false, ct);
		if(selecting && (row.GetValueOrDefault("Aktif") is not true || N(row, "Turu") is 5 or 6)) throw new CardRuleException("Talep için geçerli bir malzeme seçin.", 400);
		return row;
	}

	/// <summary>
	/// A request document is stored as several Talepler rows that share a number and have dates
	/// within one minute of each other. Row locks and checks the anchor first, then every sibling
	/// is locked and checked. Order is by SiraNo, with a missing SiraNo sorted last, then by Id.
	/// Type 5 requests are always a single row.
	/// </summary>
	internal async Task<List<Dictionary<string, object>>> Group(int id, SqlTransaction t, CancellationToken ct)
	{
		var row = await Row(id, t, ct);
		if(mode.Type == 5) return new List<Dictionary<string, object>> { row };
		var rows = await Rows(t, "SELECT * FROM dbo.Talepler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no AND Tarih BETWEEN DATEADD(minute,-1,@date) AND DATEADD(minute,1,@date) ORDER BY ISNULL(SiraNo,2147483647),Id", ct, ("@type", mode.Type), ("@no", row["No"]), ("@date", row["Tarih"]));
		foreach(var r in rows) await DemandReferences(r, t, ct);
		return rows;
	}

	/// <summary>
	/// Joins the row versions with "|" and hashes them, so both the content and the order of the
	/// rows affect the result.
	/// </summary>
	internal static string GroupVersion(IEnumerable<Dictionary<string, object>> rows) => Version(new Dictionary<string, object> { ["rows"] = string.Join('|', rows.Select(Version)) });
	/// <summary>
	/// Extends the group version with every offer on those requests, locked. A change to any offer
	/// therefore invalidates an open edit. An empty group falls back to GroupVersion of no rows.
	/// </summary>
	private async Task<string> EditingVersion(List<Dictionary<string, object>> rows, SqlTransaction t, CancellationToken ct)
	{
		if(rows.Count == 0) return GroupVersion(rows);
		var offers = await Rows(t, $"SELECT o.* FROM dbo.TalepTeklifleri o WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Talepler h ON h.Id=o.TalepId WHERE h.SirketKodu=@company AND h.Id IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) ORDER BY o.Id", ct, ("@ids", SqlXmlList.Serialize(rows.Select(r => (int)N(r, "Id")))));
		return Version(new Dictionary<string, object> { ["requests"] = GroupVersion(rows), ["offers"] = string.Join('|', offers.Select(Version)) });
	}

	/// <summary>
	/// Builds the edit form in one serializable transaction. An id of 0 or less gives an empty
	/// header dated now. Otherwise the header is the anchor row and there is one line per group
	/// row; type 5 has no lines. For a copy, the line ids become 0 and a fresh number preview and
	/// date are used.
	/// </summary>
	internal async Task<object> Open(int id, bool copy, bool readOnly, string department, CancellationToken ct, bool canAddCustomer = false)
	{
		if(mode.Definition) throw new ArgumentException("Talep tanımı ortak tanım formundan açılır.");
		await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
		var group = id > 0 ? await Group(id, tx, ct) : new List<Dictionary<string, object>>();
		// The header is a copy, so removing fields from it below leaves the group rows untouched.
		var header = id <= 0 ? new Dictionary<string, object> { ["No"] = "", ["Tarih"] = DateTime.Now, ["Aciklama"] = "" } : new Dictionary<string, object>(group.First(@in => N(@in, "Id") == id));
		var version = await EditingVersion(group, tx, ct);
		var lines = new List<object>();
		foreach(var r in group.Where(_ => mode.Type != 5)) { var m = await Cards.Reference(false, (int)N(r, "MalzemeId"), tx, false, ct); lines.Add(PriceContractStore.Exact(new Dictionary<string, object> { ["id"] = copy ? 0 : r["Id"], ["materialId"] = r["MalzemeId"], ["code"] = S(m, "Kodu"), ["name"] = S(m, "Adi"), ["quantity"] = r.GetValueOrDefault("TalepMiktari") ?? 0m, ["unit"] = S(r, "Birim"), ["unitSequence"] = N(r, "BrmSira"), ["unitFactor"] = r.GetValueOrDefault("BrmCarpan"), ["price"] = !context.Prices ? null : r.GetValueOrDefault("TalepFiyat") ?? 0m, ["description"] = S(r, "KalemAciklama"), ["units"] = InvoiceUnits.Read(m).Select(u => new { u.Sequence, u.Name, factor = u.Factor.ToString(System.Globalization.CultureInfo.InvariantCulture) }) })); }
		var customer = N(header, "IsteyenCariId") > 0 ? await Cards.Reference(true, (int)N(header, "IsteyenCariId"), tx, false, ct) : null;
		var warehouses = await Rows(tx, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct);
		var types = await Rows(tx, "SELECT Id id,Aciklama name FROM dbo.TalepTipleri ORDER BY Aciklama", ct);
		var channels = await Rows(tx, "SELECT Id id,Aciklama name FROM dbo.TalepKanali ORDER BY Aciklama", ct);
		// A new form or a copy takes the first "standard" numbering preview. If there is none, the
		// number is blank.
		if(id == 0 || copy) { var choices = await ErpNumbering.Read(connection, tx, new ErpNumberScope(context.Company, context.UserId, department, (short)BusinessProgram.RequestCard, mode.Type), ct, false); header["No"] = choices.FirstOrDefault(o => o.Mode == "standard")?.Preview ?? ""; if(copy) header["Tarih"] = DateTime.Now; }
		header.Remove("Resim"); if(!context.Prices) foreach(var field in header.Keys.Where(Financial).ToArray()) header.Remove(field);
		var numberChoices = await ErpNumbering.Read(connection, tx, new ErpNumberScope(context.Company, context.UserId, department, (short)BusinessProgram.RequestCard, mode.Type), ct, false);
		await tx.CommitAsync(ct);
		// The EditingVersion goes out as version for a copy and as groupVersion for an edit. This
		// matches the two checks Save makes: CopyVersion against the source group, and Version
		// against the edited group.
		return new { numberChoices = numberChoices.Where(n => n.Mode == "standard"), id = copy ? 0 : id, copyFromId = copy ? id : 0, version = copy ? version : "", scope = Scope, groupVersion = copy ? "" : version, readOnly, canAddCustomer, pricesVisible = context.Prices, numberLimit = context.NumberLimit, header = PriceContractStore.Exact(header), customer = customer == null ? null : new { id = customer["CariId"], code = S(customer, "Kodu"), name = S(customer, "Adi") }, lines, warehouses, types, channels, currencies = await Cards.Currencies(ct) };
	}

	/// <summary>
	/// Accepts 1 byte to 16 MB and requires a name. Path.GetFileName drops any directory part
	/// before the name and extension are stored. It writes in the caller's transaction and logs the
	/// addition against the request.
	/// </summary>
	internal async Task AddDocument(int id, RequestNewDocument document, SqlTransaction t, CancellationToken ct)
	{
		if (document.Bytes is not { Length: > 0 and <= 16 * 1024 * 1024 } || string.IsNullOrWhiteSpace(document.Name)) throw new ArgumentException("Dosya seçin (en fazla 16 MB).");
		var file = Path.GetFileName(document.Name);
		await Write(t, "TalepDokuman", 0, new() { ["TalepId"] = id, ["Aciklama"] = document.Description, ["DosyaAdi"] = file, ["Belge"] = document.Bytes, ["Uzanti"] = Path.GetExtension(file), ["DosyaTuru"] = "application/octet-stream", ["BelgeTuru"] = 0, ["BelgeTuruYazi"] = "", ["YuklemeKonumu"] = "Web App", ["KullaniciId"] = context.UserId, ["SessionCode"] = "Web App" }, ct);
		await Audit(t, id, "Talep dokümanı ekle", true, ct);
	}

	/// <summary>
	/// Saves or deletes one row of the definition table. An existing row is locked and its version
	/// checked. A description already used by another id is refused, and for a new row (id 0) that
	/// means any row. reauthorize runs before commit, so if it throws, disposing the uncommitted
	/// transaction rolls everything back.
	/// </summary>
	internal async Task<int> Definition(RequestDefinitionSave input, CancellationToken ct, Func<Task> reauthorize)
	{
		CheckScope(input.Scope); if(!mode.Definition || input.Id < 0 || input.Delete && input.Id == 0) throw new ArgumentException("Talep tanımı geçersiz.");
		await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
		var table = mode.Table;
		if(input.Id > 0)
		{
			var row = (await Rows(tx, $"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id", ct, ("@id", input.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
			CheckVersion(input.Version, Version(row));
		}
		var id = input.Id;
		if(input.Delete) await Rows(tx, $"DELETE dbo.[{table}] WHERE Id=@id", ct, ("@id", id));
		else { var other = await Rows(tx, $"SELECT TOP(1) Id FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE Aciklama=@description AND Id<>@id", ct, ("@description", input.Description), ("@id", id)); if(other.Count > 0) throw new CardRuleException("Bu açıklamayla bir talep tanımı zaten kayıtlı.", 400); id = await Write(tx, table, id, new() { ["Aciklama"] = input.Description }, ct); }
		await Audit(tx, id, mode.Title + (input.Delete ? " sil" : " kaydet"), input.Id == 0, ct, input.Delete);
		await reauthorize(); await tx.CommitAsync(ct);
		return id;
	}

	/// <summary>
	/// Saves a whole request group. It checks the scope and the group or copy-source version,
	/// confirms that every referenced line id belongs to the group, and refuses to drop lines. It
	/// then writes each line with fresh header values and attaches type 5 documents. A chosen
	/// standard number is consumed only for a new request.
	/// </summary>
	internal async Task<int> Save(RequestSave input, string department, CancellationToken ct, Func<Task> reauthorize)
	{
		RequestRules.Validate(input, mode);
		if(input.Number.Length > context.NumberLimit) throw new ArgumentException("Talep numarası en fazla " + context.NumberLimit.ToString() + " karakter olabilir.");
		CheckScope(input.Scope); await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
		var old = input.Id > 0 ? await Group(input.Id, tx, ct) : new();
		if(input.Id > 0) { var current = await EditingVersion(old, tx, ct); CheckVersion(input.Version, current); }
		if(input.CopyFromId > 0) { var source = await Group(input.CopyFromId, tx, ct); CheckVersion(input.CopyVersion, await EditingVersion(source, tx, ct)); if(input.Lines.Any(l => l.Id > 0)) throw new ArgumentException("Kopya talebin satır kimlikleri yeni olmalıdır."); }
		// The fourth argument is true only for a new request or a changed customer, the same flag
		// Lookup passes when a customer is being chosen.
		if(mode.Type == 5) await Cards.Reference(true, input.CustomerId, tx, input.Id == 0 || N(old[0], "IsteyenCariId") != input.CustomerId, ct);
		if(mode.Type != 5 && input.WarehouseId > 0 && (await Rows(tx, "SELECT ID FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND ID=@id", ct, ("@id", input.WarehouseId))).Count != 1) throw new ErpAccessDeniedException();
		// A new request may not carry line ids, and an edit may only name ids already in its
		// group. Both cases look like access denial.
		if(input.Id == 0 && input.Lines.Any(l => l.Id > 0) || input.Lines.Any(l => l.Id > 0 && !old.Any(r => N(r, "Id") == l.Id))) throw new ErpAccessDeniedException();
		// Every stored line must still be present. Removing lines goes through Command's delete
		// instead.
		if(old.Any(r => mode.Type != 5 && !input.Lines.Any(l => l.Id == N(r, "Id")))) throw new CardRuleException("Mevcut talep satırlarını silmek için rehberdeki Sil komutunu kullanın.", 409);
		var ns = new ErpNumberScope(context.Company, context.UserId, department, (short)BusinessProgram.RequestCard, mode.Type);
		var numbers = input.Id == 0 ? await ErpNumbering.Read(connection, tx, ns, ct, true) : Array.Empty<ErpNumberOption>();
		// The number matches only if the client kept the standard preview. A typed number leaves
		// this null, so nothing is consumed.
		var number = numbers.FirstOrDefault(n => n.Mode == "standard" && n.Preview == input.Number);
		var id = input.Id; var sequence = 0;
		// Type 5 writes one synthetic line carrying the request id, so an edit updates the
		// existing row and a new request inserts one.
		foreach(var line in mode.Type == 5 ? new[] { new RequestLine(input.Id, 0, 0, "", 1, 0, "", false) } : input.Lines)
		{
			var previous = line.Id > 0 ? old.Single(r => N(r, "Id") == line.Id) : null;
			var values = new Dictionary<string, object> { ["Tarih"] = input.Date, ["No"] = input.Number, ["Aciklama"] = input.Description, ["TalepEden"] = context.UserName + " · Web App", ["TalepEdenKullaniciId"] = context.UserId };
			// Company, type and the closed/approved flags are set only on insert, so edits never
			// reopen or unapprove a line.
			if(previous == null) { values["SirketKodu"] = context.Company; values["Turu"] = mode.Type; values["Kapandi"] = false; values["Onaylandi"] = false; }
			if(mode.Type == 5)
			{
				var cf = new Dictionary<string, object> { ["MalzemeId"] = 0, ["Birim"] = "", ["BrmSira"] = 1, ["BrmCarpan"] = 1m, ["IsteyenCariId"] = input.CustomerId, ["TalepYetkiliKisi"] = input.Contact, ["TalepTelefon"] = input.Phone, ["TalepEposta"] = input.Email, ["TalepTipi"] = input.RequestType, ["TalepKanali"] = input.Channel, ["DosyaAdi"] = input.FileName };
				foreach(var pair in cf) values[pair.Key] = pair.Value;
			}
			else
			{
				// The material must pass the selecting check only when the line is new or its
				// material changed, so existing lines can keep a material that has since become
				// inactive.
				var material = await Material(line.MaterialId, tx, previous == null || N(previous, "MalzemeId") != line.MaterialId, ct);
				// The stored unit is kept when the user did not re-pick it, the material, name and
				// sequence are unchanged, and no current unit of the material has the same
				// sequence, name and stored factor. Example: a stored unit with factor 12, where
				// the material now defines 10, keeps 12.
				var kept = previous != null && !line.UnitSelected && N(previous, "MalzemeId") == line.MaterialId && S(previous, "Birim") == line.Unit && N(previous, "BrmSira") == line.UnitSequence && !InvoiceUnits.Read(material).Any(u => u.Sequence == line.UnitSequence && u.Name == line.Unit && u.Factor == N(previous, "BrmCarpan"));
				var unit = kept ? new InvoiceUnit(line.UnitSequence, line.Unit, N(previous!, "BrmCarpan")) : InvoiceUnits.Resolve(material, new InvoiceLineInput(0, line.MaterialId, line.Unit, line.Quantity, line.Price, 0, [], "", line.UnitSequence));
				// With prices hidden, the stored TalepFiyat is kept, or 0 for a new line, so a
				// user who cannot see prices cannot overwrite them.
				values["MalzemeId"] = line.MaterialId; values["TalepMiktari"] = line.Quantity; values["Birim"] = unit.Name; values["BrmSira"] = kept ? previous!.GetValueOrDefault("BrmSira") : unit.Sequence; values["BrmCarpan"] = kept ? previous!.GetValueOrDefault("BrmCarpan") : unit.Factor; values["TalepFiyat"] = context.Prices ? line.Price : previous?.GetValueOrDefault("TalepFiyat") ?? 0m;
				// Every save resets the approved price and quantity to 0. SaveOffers refuses
				// non-bulk offers until an approved quantity is entered again. SiraNo is
				// renumbered 1, 2, 3 in input order.
				values["OnayliFiyat"] = 0m; values["OnaylananMiktar"] = 0m; values["AmbarId"] = input.WarehouseId == 0 ? null : input.WarehouseId; values["KalemAciklama"] = line.Description; values["SiraNo"] = ++sequence;
			}
			// The first saved line's id becomes the returned request id. Each line is logged
			// separately.
			var saved = await Write(tx, "Talepler", line.Id, values, ct); if(id == 0) id = saved; await Audit(tx, saved, "Talep kaydet", line.Id == 0, ct);
		}
		// Documents are allowed only on type 5 requests, at most 100, with no null entries. All of
		// them attach to the returned id.
		if(input.Documents is { Length: > 0 } documents) { if(mode.Type != 5 || input.Documents.Length > 100 || input.Documents.Any(d => d is null)) throw new ArgumentException("Müşteri iş talebi dokümanları geçersiz."); foreach(var document in input.Documents) await AddDocument(id, document, tx, ct); }
		if(input.Id == 0 && number != null) await ErpNumbering.Consume(connection, tx, ns, number.Mode, number.Id, input.Number, ct, false);
		await reauthorize(); await tx.CommitAsync(ct); return id;
	}

	/// <summary>
	/// Applies one action to the selected rows in ascending id order, so locks are taken in a
	/// consistent order. Each row is locked and version-checked first. Rows skipped through
	/// continue get no write, no audit and no count, and the result reports changed and skipped
	/// counts.
	/// </summary>
	internal async Task<object> Command(RequestCommand input, CancellationToken ct, Func<Task> reauthorize)
	{
		RequestRules.Validate(input, mode.Type); CheckScope(input.Scope); await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
		var changed = 0; var skipped = 0;
		foreach(var selected in input.Rows.OrderBy(r => r.Id))
		{
			var row = await Row(selected.Id, tx, ct); CheckVersion(selected.Version, RowVersion(row)); var values = new Dictionary<string, object>();
			switch(input.Action)
			{
				case "delete":
					if(N(row, "FaturaId") > 0) throw new CardRuleException("Talep faturalanmış; silinemez.", 409);
					// Change history rows are deleted before the request. A request with FaturaId
					// set raises an error and rolls back the whole batch.
					await Rows(tx, "DELETE dbo.TalepDegisiklikleri WHERE TalepId=@id; DELETE dbo.Talepler WHERE SirketKodu=@company AND Turu=@type AND Id=@id", ct, ("@id", selected.Id), ("@type", mode.Type)); break;
				case "approve" or "reject":
					// Only in batches of more than one row, rows already approved, or already
					// marked rejected, are skipped instead of being written again.
					if(input.Rows.Length > 1 && ((input.Action == "approve" && row.GetValueOrDefault("Onaylandi") is true) || (input.Action == "reject" && S(row, "Onaylayan").StartsWith("Red", StringComparison.Ordinal)))) { skipped++; continue; }
					var reviewer = context.UserName + " · Web App"; var rejected = mode.Type == 5 ? "Kabul Edilmedi : " : "Red : ";
					// Approving stores the reviewer. Rejecting stores the reject prefix, the
					// reviewer and then the previous Onaylayan text, or " ," when it was null, so
					// earlier approvers stay visible.
					values["Onaylandi"] = input.Action == "approve"; values["Onaylayan"] = input.Action == "approve" ? reviewer : rejected + reviewer + (row.GetValueOrDefault("Onaylayan") == null ? " ," : S(row, "Onaylayan"));
					values["OnayZamani"] = DateTime.Now; if(mode.Type == 1 && input.Action == "approve") values["OnaylananMiktar"] = RequestRules.ApprovedQuantity(row.GetValueOrDefault("OnaylananMiktar") as decimal?, row.GetValueOrDefault("TalepMiktari") as decimal?); break;
				case "close" or "reopen" or "auto-close":
					if(input.Action == "auto-close")
					{
						// The realized quantity is summed from the order of the first ordered
						// offer. SUM over no rows is NULL, which N reads as 0. Example: requested
						// 10 and received 7 means the row is skipped.
						var bought = await Rows(tx, "SELECT SUM(d.GerceklesenMiktar) Total FROM dbo.SiparisDetaylari d WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Siparisler s WITH(HOLDLOCK) ON s.SiparisId=d.SiparisId AND s.SirketKodu=@company WHERE d.SirketKodu=@company AND d.MalzemeId=@material AND d.SiparisId=(SELECT TOP(1) SiparisId FROM dbo.TalepTeklifleri WITH(UPDLOCK,HOLDLOCK) WHERE TalepId=@id AND SiparisOlustu=1 ORDER BY Id)", ct, ("@material", row["MalzemeId"]), ("@id", selected.Id));
						if(N(bought[0], "Total") < N(row, "TalepMiktari")) { skipped++; continue; }
					}
					// Closing a row that is already closed is skipped. Reopen always writes
					// Kapandi false.
					if(input.Action != "reopen" && row.GetValueOrDefault("Kapandi") is true) { skipped++; continue; }
					values["Kapandi"] = input.Action != "reopen"; break;
				// Every other action works on offers, and each offer's supplier is checked first.
				// "accept" toggles KabulEdildi on the named offer. Any other action accepts only
				// the cheapest offer with a TryFiyat, ties going to the lower Id, and clears the
				// rest. If no offer has a price, the row is skipped.
				default:
					var offers = await OfferRows(selected.Id, tx, ct); foreach(var o in offers.Where(o => N(o, "CariId") > 0)) await Cards.Reference(true, (int)N(o, "CariId"), tx, false, ct);
					if(input.Action == "accept") { var selectedOffer = offers.SingleOrDefault(o => N(o, "Id") == input.OfferId) ?? throw new ErpAccessDeniedException(); await Write(tx, "TalepTeklifleri", input.OfferId, new() { ["KabulEdildi"] = !(selectedOffer.GetValueOrDefault("KabulEdildi") is true) }, ct); }
					else { var candidates = offers.Where(o => o.GetValueOrDefault("TryFiyat") != null).OrderBy(o => N(o, "TryFiyat")).ThenBy(o => N(o, "Id")).ToArray(); if(candidates.Length == 0) { skipped++; continue; } foreach(var o in candidates) await Write(tx, "TalepTeklifleri", (int)N(o, "Id"), new() { ["KabulEdildi"] = o == candidates[0] }, ct); }
					break;
			}
			// Offer actions leave values empty, so the request row itself is written only for
			// delete-free actions that set fields.
			if(values.Count > 0) await Write(tx, "Talepler", selected.Id, values, ct);
			await Audit(tx, selected.Id, "Talep " + input.Action, false, ct, input.Action == "delete"); changed++;
		}
		await reauthorize(); await tx.CommitAsync(ct); return new { changed, skipped };
	}

	/// <summary>
	/// Locks and returns a request's offers in Id order.
	/// </summary>
	internal Task<List<Dictionary<string, object>>> OfferRows(int id, SqlTransaction t, CancellationToken ct) => Rows(t, "SELECT * FROM dbo.TalepTeklifleri WITH(UPDLOCK,HOLDLOCK) WHERE TalepId=@id ORDER BY Id", ct, ("@id", id));

	/// <summary>
	/// Loads one request's offers with the currency code and supplier code and name. If a currency
	/// has no match, the raw DovizTuru value is shown. The returned RowVersion of the request is
	/// the value SaveOffers checks per line.
	/// </summary>
	internal async Task<object> Offers(int id, CancellationToken ct)
	{
		await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
		var row = await Row(id, tx, ct);
		var offers = (await OfferRows(id, tx, ct)).Select(o => new Dictionary<string, object>(o)).ToList(); var currencies = await Rows(tx, "SELECT DovizTuru id,MerkezBankasıKodu code FROM dbo.Dovizturleri", ct);
		foreach(var o in offers) { o["DovizTuruYazi"] = currencies.FirstOrDefault(d => N(d, "id") == N(o, "DovizTuru"))?.GetValueOrDefault("code") ?? o.GetValueOrDefault("DovizTuru"); var supplier = N(o, "CariId") > 0 ? await Cards.Reference(true, (int)N(o, "CariId"), tx, false, ct) : null; o["CariKodu"] = supplier == null ? "" : S(supplier, "Kodu"); o["CariAdi"] = supplier == null ? "" : S(supplier, "Adi"); o["id"] = o["Id"]; }
		await tx.CommitAsync(ct); return new { offers = offers.Select(PriceContractStore.Exact), version = RowVersion(row) };
	}

	/// <summary>
	/// Adds one offer per request line for a single supplier, with at most 1000 distinct request
	/// ids. Non-bulk requires an approved quantity. Bulk skips lines priced 0 or less, treats a
	/// missing rate as 1 and may set the approved quantity. The TL price comes from
	/// OfferPrice(price, rate), and the currency must exist. Returns the number of offers inserted.
	/// </summary>
	internal async Task<object> SaveOffers(RequestOffersSave input, CancellationToken ct, Func<Task> reauthorize)
	{
		CheckScope(input.Scope); if(input.Lines is not { Length: > 0 and <= 1000 } || input.CustomerId <= 0 || input.Lines.Any(l => l == null) || input.Lines.Select(l => l.Id).Distinct().Count() != input.Lines.Length) throw new ArgumentException("Teklif verisi geçersiz.");
		await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct); await Cards.Reference(true, input.CustomerId, tx, true, ct); var count = 0; foreach(var line in input.Lines.OrderBy(l => l.Id)) { var row = await Row(line.Id, tx, ct); CheckVersion(line.Version, RowVersion(row)); if(!input.Bulk && N(row, "OnaylananMiktar") <= 0) throw new CardRuleException("Talep onaylı miktarı girilmemiş.", 400); if(input.Bulk && line.Price <= 0) continue; if(line.DueDate.Year is < 1753 or > 9998) throw new ArgumentException("Termin tarihi girin."); var rate = input.Bulk && line.Rate <= 0 ? 1m : line.Rate; var price = RequestRules.OfferPrice(line.Price, rate); if((await Rows(tx, "SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@currency", ct, ("@currency", line.Currency))).Count != 1) throw new ArgumentException("Döviz türü geçersiz."); await Write(tx, "TalepTeklifleri", 0, new() { ["TalepId"] = line.Id, ["CariId"] = input.CustomerId, ["FiyatDovizli"] = line.Price, ["Kur"] = rate, ["TryFiyat"] = price, ["DovizTuru"] = line.Currency, ["TerminTarihi"] = line.DueDate, ["EklemeTarihi"] = DateTime.Now, ["Aciklama"] = line.Description, ["KabulEdildi"] = false, ["SiparisOlustu"] = false, ["SiparisId"] = 0 }, ct); if(input.Bulk && line.Quantity > 0) await Write(tx, "Talepler", line.Id, new() { ["OnaylananMiktar"] = line.Quantity }, ct); await Audit(tx, line.Id, "Talep teklifi ekle", true, ct); count++; }
		await reauthorize(); await tx.CommitAsync(ct); return new { saved = count };
	}
}
