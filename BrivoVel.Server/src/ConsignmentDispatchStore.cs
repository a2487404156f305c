/*
 * Turns consignment-flagged document lines of the current company into one dispatch document, with
 * detail lines and serial rows. Sources loads the chosen lines with their remaining quantity,
 * original serials and a version value. Preview calls it without a transaction to offer lines,
 * serials, numbering options, carriers and drivers. Save calls it again inside a serializable
 * transaction, so the rows stay locked until commit. It checks each submitted version, quantity
 * and serial choice against that fresh read, consumes a number, then writes the header, details,
 * serial rows and log entries before committing. Every query built through Rows receives the bank
 * context's company as @company.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ConsignmentDispatchStore(SqlConnection connection, BankContext context, int timeout)
{
	private SqlConnection database = connection;
	private BankContext bank = context;
	private int commandTimeout = timeout;

	/// <summary>
	/// A missing field or null value yields 0, and any other value goes through Convert, so a
	/// non-numeric string throws.
	/// </summary>
	private static int I(Dictionary<string, object> row, string field)
	{
		return Convert.ToInt32(row.GetValueOrDefault(field) ?? 0);
	}

	private static decimal N(Dictionary<string, object> row, string field)
	{
		return Convert.ToDecimal(row.GetValueOrDefault(field) ?? 0);
	}

	/// <summary>
	/// A missing field or null value yields an empty string, never null.
	/// </summary>
	private static string S(Dictionary<string, object> row, string field)
	{
		return Convert.ToString(row.GetValueOrDefault(field)) ?? "";
	}

	/// <summary>
	/// Only a boxed bool true counts, so values such as 1 or "true" read as false.
	/// </summary>
	private static bool B(Dictionary<string, object> row, string field)
	{
		return row.GetValueOrDefault(field) is true;
	}

	/// <summary>
	/// Invariant culture keeps the decimal point as '.', whatever the server culture is.
	/// </summary>
	private static string Decimal(decimal value)
	{
		return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Amount columns that Detail scales from the source quantity to the dispatched quantity; a
	/// field is scaled only when its value is a decimal.
	/// </summary>
	private static readonly string[] ProratedFields =
	[
		"Brut", "Net", "Kdv", "GenelTutar", "IskTutari", "Isk1Tutar", "Isk2Tutar",
		"Isk3Tutar", "Isk4Tutar", "Isk5Tutar", "Isk6Tutar"
	];

	private Task<List<Dictionary<string, object>>> Rows(SqlTransaction? tx, string sql,
		CancellationToken ct, params (string, object)[] args)
	{
		return SqlRowReader.Read(database, tx, sql, commandTimeout, ct, args.Prepend(("@company", bank.Company)).ToArray());
	}

	/// <summary>
	/// Save passes 0 as id on every call and uses the returned int as the new row's key.
	/// </summary>
	private Task<int> Write(SqlTransaction tx, string table, string key, int id,
		Dictionary<string, object> row, CancellationToken ct)
	{
		return SqlRecordWriter.Write(database, tx, table, key, id, row, commandTimeout, ct);
	}

	internal async Task<ConsignmentDispatchSource[]> Sources(int[] ids, SqlTransaction? tx, CancellationToken ct)
	{
		// Requires 1 to 500 positive, distinct ids. For example, [5, 5] fails because its distinct
		// count is 1, not 2.
		if (ids.Length is < 1 or > 500 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
			throw new ArgumentException("Sevk için 1–500 farklı emanet satırı seçin.");
		using var command = new SqlCommand("", database, tx) { CommandTimeout = commandTimeout };
		command.Parameters.AddWithValue("@company", bank.Company);
		command.Parameters.Add("@ids", SqlDbType.Xml).Value = SqlXmlList.Serialize(ids).Xml;
		// The material scope and movement scope conditions from the access context are joined with
		// AND and added to the WHERE clause below.
		var scope = MaterialService.Scope(command, bank.Access, "m") + " AND " + MaterialService.MovementScope(command, bank.Access);
		// Locks are taken only inside Save's transaction. They cover the source rows and the lines
		// already dispatched from them, so the remaining quantity cannot change before commit.
		var locking = tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
		// WebRemaining is the line quantity minus the summed quantity of lines whose EmanetSevkId
		// points at it; Miktar 10 with 4 already sent gives 6. Only lines with Emanet=1 qualify,
		// and only when they have no document or their document has Durumu=0.
		command.CommandText = SqlXmlList.Materialize("@ids") + $"""
SELECT h.*,m.Adi WebMaterial,m.TeknikServisTakipli WebTracked,m.SeriNegatifSeviyeIzinli WebNegativeSerialStock,
       h.Miktar-ISNULL(sent.Quantity,0) WebRemaining
FROM dbo.BelgeDetaylari h{locking}
JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu
JOIN dbo.Bolumler department ON department.BolumKodu=h.BolumKodu AND department.SirketKodu=h.SirketKodu
LEFT JOIN dbo.Belgeler b ON b.BelgeId=h.BelgeId AND b.SirketKodu=h.SirketKodu
OUTER APPLY(SELECT SUM(x.Miktar) Quantity FROM dbo.BelgeDetaylari x{locking}
            WHERE x.EmanetSevkId=h.ID AND x.SirketKodu=h.SirketKodu) sent
WHERE h.ID IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@ids")})
  AND h.SirketKodu=@company AND h.Emanet=1 AND (b.BelgeId IS NULL OR b.Durumu=0) AND {scope}
ORDER BY h.ID
""";
		var rows = await MaterialService.Read(command, ct);
		// A shorter result means at least one id was filtered out, for example because it is no
		// longer flagged, is out of scope or belongs to another company.
		if (rows.Count != ids.Length)
			throw new CardRuleException("Seçili emanet değişmiş veya erişim kapsamında değil. Listeyi yenileyin.", 409);
		// Passes the customer and type of every row, so the batch rules can reject a mixed
		// selection.
		ConsignmentDispatchRules.ValidateBatch(rows.Select(r => (I(r, "CariHesapId"), I(r, "Turu"))));
		var result = new List<ConsignmentDispatchSource>();
		foreach (var row in rows)
		{
			var tracked = B(row, "WebTracked");
			var original = tracked ? await OriginalSerials(row, tx, ct) : [];
			// Adds the original serial list to a copy of the row before computing the version. A
			// change to the serials or to the computed remaining quantity then changes the version
			// that Save compares.
			var snapshot = new Dictionary<string, object>(row) { ["WebOriginalSerials"] = string.Join(',', original) };
			result.Add(new ConsignmentDispatchSource(
				row, N(row, "WebRemaining"), S(row, "WebMaterial"), tracked,
				B(row, "WebNegativeSerialStock"), original, CardRecordValues.Version(snapshot)));
		}
		// Rows come back ordered by ID; this maps them back to the caller's order, so sources[0]
		// is the first id given.
		var byId = result.ToDictionary(s => I(s.Row, "ID"));
		return ids.Select(id => byId[id]).ToArray();
	}

	private async Task<Dictionary<string, object>> Customer(int id, SqlTransaction? tx, CancellationToken ct)
	{
		var rows = await Rows(tx, "SELECT CariId,Adi,EIrsaliye,BolumKodu,YetkiKodu,Turu FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",
			ct, ("@id", id));
		var row = rows.SingleOrDefault();
		// Unrestricted access skips the checks. Otherwise access is denied when a non-empty
		// department or authority code is not allowed, or the customer's type is hidden. A missing
		// customer is also denied; empty codes do not restrict.
		if (row is null || (!bank.Access.Unrestricted &&
			((S(row, "BolumKodu") is { Length: > 0 } department && !bank.Access.Departments.Contains(department)) ||
			 (S(row, "YetkiKodu") is { Length: > 0 } code && !bank.Access.Codes.Contains(code)) ||
			 bank.Access.HiddenTypes.Contains((short)I(row, "Turu")))))
			throw new ErpAccessDeniedException();
		return row;
	}

	/// <summary>
	/// Runs only the customer access check, outside any transaction, and discards the row.
	/// </summary>
	internal Task EnsureCustomer(ConsignmentDispatchSource source, CancellationToken ct)
	{
		return Customer(I(source.Row, "CariHesapId"), null, ct);
	}

	/// <summary>
	/// Lists the serial ids recorded for this line under its MalzemeSeriGuid. A line without a guid
	/// has none.
	/// </summary>
	private async Task<int[]> OriginalSerials(Dictionary<string, object> row, SqlTransaction? tx, CancellationToken ct)
	{
		var guid = S(row, "MalzemeSeriGuid");
		if (guid.Length == 0) return [];
		(string, object)[] args = [
			("@guid", guid), ("@line", I(row, "ID")), ("@material", I(row, "MalzemeId"))];
		// Looks first at the committed serial rows for this line and guid. Both queries keep only
		// serial records of the same material.
		var result = await Rows(tx, """
SELECT s.MalzemeSeriId id FROM dbo.BelgeDetaySeriler s
JOIN dbo.TeknikServisMalzemeler m ON m.Id=s.MalzemeSeriId AND m.SirketKodu=@company AND m.MalzemeId=@material
WHERE s.SirketKodu=@company AND s.BelgeDetayId=@line AND s.GuidTemp=@guid ORDER BY s.KalemSira,s.Id
""", ct, args);
		// Falls back to the temporary serial table, matched by guid alone, when no committed rows
		// exist.
		if (result.Count == 0)
			result = await Rows(tx, """
SELECT s.MalzemeSeriId id FROM dbo.BelgeDetaySeriTemp s
JOIN dbo.TeknikServisMalzemeler m ON m.Id=s.MalzemeSeriId AND m.SirketKodu=@company AND m.MalzemeId=@material
WHERE s.GuidTemp=@guid ORDER BY s.MalzemeSeriId
""", ct, args);
		// Distinct keeps the first occurrence of each id, so the query order is preserved.
		return result.Select(r => I(r, "id")).Distinct().ToArray();
	}

	internal async Task<List<Dictionary<string, object>>> Serials(ConsignmentDispatchSource source, SqlTransaction? tx,
		CancellationToken ct, int[]? requested = null)
	{
		if (!source.Tracked) throw new ArgumentException("Bu malzeme seri takipli değil.");
		// Candidate serials of the line's material. When requested is null it lists every
		// candidate; otherwise it lists only the requested ids. A serial qualifies if it is active
		// with a positive warehouse balance (or negative stock is allowed), or if it is one of the
		// original serials. Serials already used on a line dispatched from this source are
		// excluded. Balance is the sum of GirisCikisKodu, so entries +1 and -1 give 0, which is
		// not positive.
		return await Rows(tx, $"""
SELECT m.Id id,m.Kodu code,m.SeriNo serial,m.SeriNo2 serial2,m.SeriNo3 serial3,m.Aciklama description
FROM dbo.TeknikServisMalzemeler m
OUTER APPLY(SELECT SUM(s.GirisCikisKodu) Balance FROM dbo.BelgeDetaySeriler s
    JOIN dbo.BelgeDetaylari d ON d.ID=s.BelgeDetayId AND d.SirketKodu=@company
    WHERE s.SirketKodu=@company AND s.AmbarKodu=@warehouse AND s.MalzemeSeriId=m.Id
      AND s.GirisCikisKodu<>0 AND d.GirisCikisKodu<>0) stock
WHERE m.SirketKodu=@company AND m.MalzemeId=@material
  AND (@all=1 OR m.Id IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@requested")}))
  AND ((m.Aktif=1 AND (@negative=1 OR stock.Balance>0)) OR m.Id IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@original")}))
  AND NOT EXISTS(SELECT 1 FROM dbo.BelgeDetaySeriler s JOIN dbo.BelgeDetaylari d ON d.ID=s.BelgeDetayId
    WHERE s.SirketKodu=@company AND d.SirketKodu=@company AND d.EmanetSevkId=@line AND s.MalzemeSeriId=m.Id)
ORDER BY m.SeriNo,m.Id
""", ct,
			("@warehouse", S(source.Row, "AmbarKodu")),
			("@material", I(source.Row, "MalzemeId")),
			("@line", I(source.Row, "ID")),
			("@negative", source.NegativeSerialStock),
			("@all", requested is null),
			("@requested", SqlXmlList.Serialize(requested ?? [])),
			("@original", SqlXmlList.Serialize(source.OriginalSerials)));
	}

	/// <summary>
	/// Derives the numbering scopes from the first source's customer, which also repeats the
	/// customer access check.
	/// </summary>
	private async Task<(bool Electronic, ErpNumberScope Standard, ErpNumberScope Dynamic, ErpNumberScope? StandardDefault)> NumberContext(
		ConsignmentDispatchSource source, ConsignmentDispatchCompany company, SqlTransaction? tx, CancellationToken ct)
	{
		var customer = await Customer(I(source.Row, "CariHesapId"), tx, ct);
		var type = I(source.Row, "Turu");
		var dispatchType = ConsignmentDispatchRules.DispatchType(type);
		// Type below 10 maps to 10 plus type, so 3 gives 13; any other type gives 18.
		var invoiceType = type < 10 ? 10 + type : 18;
		// Electronic only when the company is electronic and either every dispatch is electronic
		// or the customer has EIrsaliye set.
		var electronic = company.Electronic && (company.AllElectronic || B(customer, "EIrsaliye"));
		var forwarding = electronic && (dispatchType is 16 or 18);
		// The standard scope uses module 16, operation 10 only for electronic dispatch types 16 or
		// 18 on documents that are not hidden. Otherwise it uses module 3 with the dispatch type
		// as operation.
		var written = forwarding && !B(source.Row, "GizliBelge");
		ErpNumberScope Scope(int module, int operation) => new(bank.Company, bank.UserId,
			S(source.Row, "BolumKodu"), module, operation);
		// StandardDefault is module 3 with the invoice type for non-electronic companies. It is
		// module 16, operation 10 for electronic dispatch when the invoice type is 16 or 18, and
		// null otherwise.
		return (electronic, Scope(written ? 16 : 3, written ? 10 : dispatchType),
			Scope(company.AllElectronic ? 16 : 3, company.AllElectronic ? 10 : 18),
			!company.Electronic ? Scope(3, invoiceType)
				: electronic && (invoiceType is 16 or 18) ? Scope(16, 10) : null);
	}

	internal async Task<object> Preview(int[] ids, ConsignmentDispatchCompany company, string scope, CancellationToken ct)
	{
		// A null transaction means the preview takes no locks; Save re-reads and compares versions
		// instead.
		var sources = await Sources(ids, null, ct);
		var first = sources[0];
		var numbering = await NumberContext(first, company, null, ct);
		var standard = (await ErpNumbering.Read(database, null, numbering.Standard, ct, false))
			.Where(o => o.Mode == "standard").ToArray();
		var dynamic = (await ErpNumbering.Read(database, null, numbering.Dynamic, ct, false))
			.Where(o => o.Mode == "dynamic").ToArray();
		// When the default scope equals the standard scope, the options already read are reused
		// instead of querying again.
		var defaults = numbering.StandardDefault is null ? [] : numbering.StandardDefault == numbering.Standard
			? standard : (await ErpNumbering.Read(database, null, numbering.StandardDefault, ct, false))
				.Where(o => o.Mode == "standard").ToArray();
		var lines = new List<object>();
		foreach (var source in sources)
		{
			// Offers only the original serials that are still eligible, in their original order.
			var serials = source.Tracked
				? (await Serials(source, null, ct, source.OriginalSerials)).OrderBy(s => Array.IndexOf(source.OriginalSerials, I(s, "id"))).ToArray()
				: [];
			lines.Add(new
			{
				id = I(source.Row, "ID"),
				version = source.Version,
				source.Material,
				unit = S(source.Row, "Brm"),
				number = S(source.Row, "No"),
				date = source.Row["Tarih"],
				remaining = Decimal(source.Remaining),
				source.Tracked,
				serials,
				suggested = Decimal(Math.Max(0, Math.Min(serials.Length, source.Remaining)))
			});
		}
		var companyScope = scope;
		var numberingEnabled = numbering.Electronic;
		var allElectronic = company.AllElectronic;
		// Default options come first, standard options not already listed follow (deduplicated by
		// Id), and dynamic options are appended.
		var numberOptions = defaults.Concat(standard).DistinctBy(o => o.Id).Concat(dynamic);
		var defaultNumber = defaults.FirstOrDefault();
		var carriers = await Rows(null, "SELECT Id id,Adi name FROM dbo.TasiyiciFirma WHERE SirketKodu=@company ORDER BY Adi,Id", ct);
		var drivers = await Rows(null, "SELECT Id id,CONCAT(Adi,' ',Soyadi) name FROM dbo.TasiyiciPersoneller WHERE SirketKodu=@company ORDER BY Adi,Soyadi,Id", ct);
		return new { scope = companyScope, lines, numberingEnabled, allElectronic, numberOptions, defaultNumber, carriers, drivers };
	}

	internal async Task<object> SuggestNumber(string series, int year, CancellationToken ct)
	{
		// Takes the highest number, by string order, among electronic dispatch documents of types
		// 15 to 20 whose first three characters equal the series.
		const string sql = """
SELECT TOP(1) No,Tarih FROM dbo.MalzemeFisleri
WHERE SirketKodu=@company AND Turu IN(15,16,17,18,19,20) AND Eirsaliye=1 AND LEFT(No,3)=@series
ORDER BY No DESC
""";
		var rows = await Rows(null, sql, ct, ("@series", series));
		var last = rows.SingleOrDefault();
		// Without a previous document, the date falls back to January 1 of the current year.
		var date = last?.GetValueOrDefault("Tarih") as DateTime? ?? new DateTime(DateTime.Now.Year, 1, 1);
		var current = last is null ? "" : S(last, "No");
		// Continues the sequence only when the last document's year matches the requested one. Its
		// last nine characters must parse as an int; "...000000041" gives 42. Otherwise the
		// sequence restarts at 1.
		var sequence = date.Year == year && current.Length >= 9 && int.TryParse(current[^9..], out var number)
			? number + 1 : 1;
		// Pads the sequence to nine digits and keeps only the last nine.
		return new { no = series + year.ToString(System.Globalization.CultureInfo.InvariantCulture) + sequence.ToString("D9", System.Globalization.CultureInfo.InvariantCulture)[^9..], date };
	}

	internal async Task<int> Save(ConsignmentDispatchInput input, ConsignmentDispatchCompany company, CancellationToken ct)
	{
		var number = input.Number?.Trim() ?? "";
		// Year 1753 is the lowest year that SQL Server's datetime type accepts.
		if (input.WarningDate.Year < 1753 || input.CarrierId < 0 || input.DriverId < 0 ||
			input.NumberMode is not ("manual" or "standard" or "dynamic") ||
			input.Lines is null || input.Lines.Any(l => l is null))
			throw new ArgumentException("Sevk başlığı veya satırları geçersiz.");
		// Serializable isolation plus the lock hints in Sources keep the checked rows stable.
		// Disposing the transaction without commit rolls everything back.
		using var tx = (SqlTransaction)await database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		var sources = await Sources(input.Lines.Select(l => l.Id).ToArray(), tx, ct);
		var bySource = sources.ToDictionary(s => I(s.Row, "ID"));
		// The first submitted line supplies the customer, type, hidden flag, numbering and header
		// fields.
		var first = bySource[input.Lines[0].Id];
		var hidden = first.Row.GetValueOrDefault("GizliBelge");
		var selectedSerials = new HashSet<int>();
		foreach (var requested in input.Lines)
		{
			var source = bySource[requested.Id];
			// The version from Preview must still match, so a change in remaining quantity, row
			// data or original serials forces a refresh.
			if (source.Version != requested.Version)
				throw new CardRuleException("Emanet veya kalan miktar başka bir işlemde değişti. Listeyi yenileyin.", 409);
			if (!Equals(hidden, source.Row.GetValueOrDefault("GizliBelge")))
				throw new CardRuleException("Gizli ve normal belgeler aynı irsaliyede sevk edilemez.", 409);
			ConsignmentDispatchRules.ValidateQuantity(requested.Quantity, source.Remaining,
				N(source.Row, "Miktar"), N(source.Row, "BrmCarpani"));
			var ids = requested.SerialIds ?? [];
			if (source.Tracked)
			{
				// For tracked materials the quantity must equal the number of chosen serials;
				// quantity 2 with 3 serials is rejected.
				if (ids.Length == 0 || requested.Quantity != ids.Length)
					throw new CardRuleException("Seri takipli malzemede seri seçin. Sevk miktarı seçili seri adedi olmalıdır.", 409);
				// Reusing exactly the original serial set, in any order, needs explicit
				// confirmation.
				if (ids.Order().SequenceEqual(source.OriginalSerials.Order()) && !requested.OriginalSerialsConfirmed)
					throw new CardRuleException("Faturadaki seri seçimini kullanmak için onay verin.", 409);
				// The shared set catches a serial chosen on two lines. Re-running Serials with the
				// chosen ids inside the transaction confirms that each one is still eligible.
				if (ids.Any(id => !selectedSerials.Add(id)) || (await Serials(source, tx, ct, ids)).Count != ids.Length)
					throw new CardRuleException("Bir seri tekrarlanmış veya artık bu sevk için seçilebilir değil.", 409);
			}
			else if (ids.Length != 0) throw new ArgumentException("Seri takibi olmayan satıra seri atanamaz.");
		}
		var row = first.Row;
		var now = DateTime.Now;
		var type = ConsignmentDispatchRules.DispatchType(I(row, "Turu"));
		var numbering = await NumberContext(first, company, tx, ct);
		// Number warnings are checked only for electronic dispatch; any warning text returned is
		// logged after the document is written.
		string? warning = numbering.Electronic
			? ErpElectronicDispatchNumberRules.RequireConfirmation(bank.Company, bank.UserId, 0, number, await ErpElectronicDispatchNumberRules.Warnings(
				database, tx, bank.Company, number, input.WarningDate, 0, commandTimeout, ct, true), input.NumberApproval) : null;
		if (input.NumberMode != "manual")
		{
			var scope = (input.NumberMode == "dynamic" ? numbering.Dynamic : numbering.Standard);
			var defaultScope = input.NumberMode == "standard" ? numbering.StandardDefault : null;
			// In standard mode the default scope replaces the standard one only when the chosen
			// template belongs to it.
			if (defaultScope is not null && defaultScope != scope)
			{
				var defaults = await ErpNumbering.Read(database, tx, defaultScope, ct, true);
				if (defaults.Any(o => o.Mode == "standard" && o.Id == input.NumberTemplateId))
					scope = defaultScope;
			}
			await ErpNumbering.Consume(database, tx, scope, input.NumberMode, input.NumberTemplateId, number, ct, false);
		}
		else if (company.Electronic && numbering.Electronic && type is 16 or 18)
		{
			// A manual number that matches the current standard preview is consumed, so that
			// series advances past it.
			var defaults = await ErpNumbering.Read(database, tx, numbering.Standard, ct, true);
			var standard = defaults.FirstOrDefault(o => o.Mode == "standard");
			if (standard?.Preview == number)
				await ErpNumbering.Consume(database, tx, numbering.Standard, standard.Mode, standard.Id, number, ct, false);
		}
		// Resolves the warehouse id from the source's warehouse code; a missing warehouse aborts
		// with 409.
		var warehouse = (await Rows(tx, "SELECT ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND AmbarKodu=@warehouse",
			ct, ("@warehouse", S(row, "AmbarKodu")))).SingleOrDefault()
			?? throw new CardRuleException("Emanet ambarı bu şirkette bulunamadı.", 409);
		var lineSchema = await SqlRecordSchema.Read(database, tx, "BelgeDetaylari", commandTimeout, ct);
		// Only columns that are not generated, not identity and not timestamp can be copied into
		// new lines.
		var writable = lineSchema
			.Where(c => !B(c, "generated") && !B(c, "identityColumn") && S(c, "type") != "timestamp")
			.Select(c => S(c, "name")).ToHashSet();
		// Details are built before the header because the header totals are summed from the
		// prorated detail amounts.
		var details = input.Lines.Select(line => Detail(bySource[line.Id], line, type, number, now, writable)).ToArray();
		var header = await Header(input, first, input.Lines.Select(l => bySource[l.Id].Row), details, I(warehouse, "ID"), type, number,
			numbering.Electronic, now, tx, ct);
		var headerSchema = await SqlRecordSchema.Read(database, tx, "MalzemeFisleri", commandTimeout, ct);
		SqlRecordSchema.Validate(headerSchema, header, true);
		var id = await Write(tx, "MalzemeFisleri", "Id", 0, header, ct);
		for (var i = 0; i < details.Length; i++)
		{
			var requested = input.Lines[i];
			var source = bySource[requested.Id];
			// Links each detail to the new header before it is validated and written.
			details[i]["BelgeId"] = details[i]["IrsaliyeId"] = id;
			SqlRecordSchema.Validate(lineSchema, details[i], true);
			var detailId = await Write(tx, "BelgeDetaylari", "ID", 0, details[i], ct);
			var ids = requested.SerialIds ?? [];
			// Writes one serial row per chosen id, numbered from 1 by KalemSira. Each row copies
			// the detail's guid and direction.
			for (var serial = 0; serial < ids.Length; serial++)
				await Write(tx, "BelgeDetaySeriler", "Id", 0, new Dictionary<string, object>
				{
					["SirketKodu"] = bank.Company, ["BelgeId"] = id, ["BelgeDetayId"] = detailId,
					["MalzemeSeriId"] = ids[serial], ["MalzemeId"] = source.Row["MalzemeId"],
					["AmbarKodu"] = source.Row["AmbarKodu"], ["KalemSira"] = serial + 1,
					["GuidTemp"] = details[i]["MalzemeSeriGuid"], ["GirisCikisKodu"] = details[i]["GirisCikisKodu"], ["Turu"] = type
				}, ct);
		}
		await ErpBusinessLog.Write(database, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 1, 7, id,
			"Emanet sevk edildi · İrsaliye: " + number + " · Kalem sayısı: " + input.Lines.Length, true, ct);
		if (warning is not null)
			await ErpBusinessLog.Write(database, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName,
				1, 7, id, "Emanet e-irsaliye numara uyarısı onaylandı · " + warning, false, ct);
		// Nothing is visible to other sessions until this commit.
		await tx.CommitAsync(ct);
		return id;
	}

	private Dictionary<string, object> Detail(ConsignmentDispatchSource snapshot, ConsignmentDispatchLine line,
		int type, string number, DateTime now, HashSet<string> writable)
	{
		var source = snapshot.Row;
		// Copies the source line minus its ID and any non-writable or non-column fields, such as
		// the Web* computed values.
		var row = source.Where(p => p.Key != "ID" && writable.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
		// This back-reference is what Sources sums as already sent and what Serials uses to
		// exclude used serials.
		row["EmanetSevkId"] = line.Id;
		row["Emanet"] = false;
		// The copy clears the flag, but Direction below still receives the source's original
		// value.
		if (B(source, "EmanetStoktanDusulsun"))
			row["EmanetStoktanDusulsun"] = false;
		row["GirisCikisKodu"] = ConsignmentDispatchRules.Direction(type, B(source, "EmanetStoktanDusulsun"));
		row["Turu"] = type;
		row["Tarih"] = now;
		row["No"] = number;
		// Amounts are scaled by ConsignmentDispatchRules.Prorate from the source quantity to the
		// dispatched quantity.
		foreach (var field in ProratedFields)
			if (row.GetValueOrDefault(field) is decimal value)
				row[field] = ConsignmentDispatchRules.Prorate(value, N(source, "Miktar"), line.Quantity);
		row["Miktar"] = line.Quantity;
		// Base quantity is the dispatched quantity times the unit multiplier; 4 × 12 gives 48.
		row["AnaMiktari"] = line.Quantity * N(source, "BrmCarpani");
		if (line.SerialIds is { Length: > 0 })
		{
			var identical = line.SerialIds.Order().SequenceEqual(snapshot.OriginalSerials.Order());
			// An unchanged serial set keeps the source guid; a different set gets a new guid
			// shared with its serial rows.
			row["MalzemeSeriGuid"] = identical ? source["MalzemeSeriGuid"] : Guid.NewGuid().ToString();
			// Stores the serial id only when exactly one serial is chosen.
			row["TeknikServisMalzemeId"] = line.SerialIds.Length == 1 ? line.SerialIds[0] : null;
		}
		Stamp(row, now);
		row["KayitTarihi"] = now;
		// Drops modifier fields copied from the source, so the new line carries only insert
		// stamps.
		foreach (var column in new[] { "DuzeltenKullaniciId", "DuzeltenKullaniciAdiSoyadi", "DuzeltmeZamani" })
			row.Remove(column);
		return row;
	}

	private async Task<Dictionary<string, object>> Header(ConsignmentDispatchInput input, ConsignmentDispatchSource first,
		IEnumerable<Dictionary<string, object>> sources, Dictionary<string, object>[] details, int warehouse, int type,
		string number, bool electronic, DateTime now, SqlTransaction tx, CancellationToken ct)
	{
		var source = first.Row;
		var rate = N(source, "DovizKuru");
		// A zero or negative rate becomes 1, so the division is safe; a total of 500 at rate 25
		// gives 20 in foreign currency.
		if (rate <= 0) rate = 1;
		var total = details.Sum(d => N(d, "GenelTutar"));
		var header = new Dictionary<string, object>
		{
			["SirketKodu"] = bank.Company, ["BolumKodu"] = source["BolumKodu"], ["AmbarId"] = warehouse,
			["CariId"] = source["CariHesapId"], ["FaturaId"] = source["BelgeId"], ["PlasiyerId"] = source["PlasiyerId"],
			["Turu"] = type, ["Tarih"] = now, ["No"] = number, ["Aciklama"] = ConsignmentDispatchRules.Description(
				sources.Where(s => s["Tarih"] is DateTime).Select(s => (S(s, "No"), (DateTime)s["Tarih"])), input.IncludeInvoiceInfo),
			["BelgeNo"] = "Emanet", ["Ozelkod"] = "", ["GizliBelge"] = source["GizliBelge"], ["EmanetSevki"] = true,
			["Eirsaliye"] = electronic, ["AcilisKaydi"] = false, ["SirketAktarildi"] = false, ["SonAktarilanSirket"] = "",
			["DovizTuru"] = source["DovizTuru"], ["DovizKuru"] = rate, ["DovizGenelToplam"] = total / rate,
			["Brut"] = details.Sum(d => N(d, "Brut")), ["Net"] = details.Sum(d => N(d, "Net")),
			["Kdv"] = details.Sum(d => N(d, "Kdv")), ["Isk"] = details.Sum(d => N(d, "IskTutari")),
			["GenelToplam"] = total, ["SoforAdi"] = ""
		};
		// Columns set to 0 explicitly on every new header.
		foreach (var column in new[] { "Durumu", "SayimFisId", "SerbestUretimId", "SonOlcum", "TaslakUretimId",
			"TevfikatTutar", "Tutar", "UretimId", "YansitilanMasrafTutar", "YazdirlimaSayisi", "YemDusumId",
			"Masraf", "MiktarBrutKg", "MiktarHacimDs", "MiktarNetKg" })
			header[column] = 0;
		// A carrier id that does not exist for this company is treated as access denied.
		if (input.CarrierId > 0)
		{
			var carrier = (await Rows(tx, "SELECT Adi,VergiNo FROM dbo.TasiyiciFirma WHERE SirketKodu=@company AND Id=@id",
				ct, ("@id", input.CarrierId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
			header["TasiyiciFirmaId"] = input.CarrierId;
			header["TasiyiciAdi"] = carrier["Adi"];
			header["TasiyiciVkno"] = carrier["VergiNo"];
		}
		// The driver name and plate are copied onto the header; a driver id not found for this
		// company is denied.
		if (input.DriverId > 0)
		{
			var driver = (await Rows(tx, "SELECT CONCAT(Adi,' ',Soyadi) name,Plaka FROM dbo.TasiyiciPersoneller WHERE SirketKodu=@company AND Id=@id",
				ct, ("@id", input.DriverId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
			header["TasiciPersonelId"] = input.DriverId;
			header["SoforAdi"] = driver["name"];
			header["TasiyiciPlaka"] = driver["Plaka"];
		}
		Stamp(header, now);
		return header;
	}

	/// <summary>
	/// Insert stamps shared by header and detail rows; the user name gets a " · Web App" suffix.
	/// </summary>
	private void Stamp(Dictionary<string, object> record, DateTime now)
	{
		record["EkleyenKullaniciId"] = bank.UserId;
		record["EkleyenKullaniciAdiSoyadi"] = bank.UserName + " · Web App";
		record["EklemeZamani"] = now;
	}
}
