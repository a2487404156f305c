/*
 * Serves one kind of goods-document grid from SQL Server: a filtered, sorted page of headers with
 * totals, per-currency sums and per-month counts, plus detail lines, the stored electronic XML
 * view and audit log entries for a single record. Read does the main work: it validates the
 * request, returns an empty page in demo mode, reads company options and the user's price
 * permission from the system database, then runs one batch against the company database that
 * stages rows in temporary tables. Details, ElectronicView and RecordInfo first call Read with an
 * id filter and refuse the record unless exactly one row comes back. ElectronicView and RecordInfo
 * also require prices to be visible, and RecordDetail runs RecordInfo first for the same check.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Takes its dependencies through the primary constructor; menu supplies the active user, company
/// and both database connections, and it must be loaded before those are used.
/// </summary>
internal sealed class SqlDispatchReader(
	FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
	/// <summary>
	/// Correlated test against header alias b: true when some detail row has both IrsaliyeId and
	/// BelgeId equal to b.Id, the same Turu and company, and a positive Miktar. It fills HasOpen in
	/// the billing-state temp table.
	/// </summary>
	const string DispatchOpenRowsSql = "EXISTS(SELECT 1 FROM dbo.BelgeDetaylari pd WHERE pd.IrsaliyeId=b.Id AND pd.BelgeId=b.Id AND pd.Turu=b.Turu AND pd.SirketKodu=b.SirketKodu AND pd.Miktar>0)";
	/// <summary>
	/// True when some detail row with Turu below 10 points back to b through IrsaliyeId and belongs
	/// to a Belgeler header for the same CariId and company. It fills HasBilled.
	/// </summary>
	const string DispatchBilledRowsSql = "EXISTS(SELECT 1 FROM dbo.BelgeDetaylari pi JOIN dbo.Belgeler bi ON bi.BelgeId=pi.BelgeId AND bi.Turu=pi.Turu AND bi.SirketKodu=pi.SirketKodu AND bi.CariId=b.CariId WHERE pi.IrsaliyeId=b.Id AND pi.Turu<10 AND pi.SirketKodu=b.SirketKodu)";
	/// <summary>
	/// Demo is true when the database settings are not configured or Platform:ForceDemo is set;
	/// Read then answers without opening any connection.
	/// </summary>
	bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
	/// <summary>
	/// Extends the invoice reader's sensitive set with three more fields; any field in it is
	/// blanked when the user's price-hiding flag is set.
	/// </summary>
	static bool Sensitive(string field) =>
		SqlInvoiceReader.Sensitive.Contains(field)
			|| field == "TevfikatTutar" || field == "NakliyeBrmFiyati" || field == "NakliyeTutari";
	/// <summary>
	/// Returns one page of headers, the total count and sums, per-currency sums, fields missing
	/// from the schema, capability flags and per-month counts, in that argument order.
	/// </summary>
	internal async Task<InvoicePage> Read(string kind, InvoiceRequest request, CancellationToken ct)
	{
		var program = DispatchDocumentTypes.Program(kind);
		var columns = DispatchScreen.Get(kind).Columns;
		// Maps each grid field to "number" or "text" for filter parsing and sort checks. "id" is
		// added so the id-equality filters built by the other methods pass validation.
		var fields = columns.ToDictionary(c => c.Field, c => c.Format == "number" ? "number" : "text");
		fields["id"] = "number";
		// Sort is spliced into ORDER BY, so only known field keys are accepted. To equal to
		// DateOnly.MaxValue is rejected because the upper bound is computed as To plus one day.
		// Type 0 means no single-type restriction.
		if (request.Page is < 1 or > 100000 || request.PageSize is < 1 or > 100
			|| request.Search?.Length > 100 || !fields.ContainsKey(request.Sort)
			|| request.From is not null && request.From > request.To
			|| request.To == DateOnly.MaxValue
			|| request.Status is not ("all" or "pending" or "invoiced")
			|| request.Type is < 0 or > 19 || request.Visibility != "all")
		{
			throw new ArgumentException(@"İrsaliye sorgusu geçersiz.");
		}
		IReadOnlyList<GridFilter> filters = GridFilters.Parse(request.Filters, fields);
		// Date columns accept only empty, notEmpty and dateRanges, or eq/neq with a yyyy-MM-dd
		// value; for example, "gt" is rejected whatever its value.
		foreach (var filter in filters.Where(f => columns.Any(c => c.Field == f.Field && c.Format == "date")))
			if (filter.Operator is not ("empty" or "notEmpty" or "dateRanges")
				&& (!DateOnly.TryParseExact(filter.Value, "yyyy-MM-dd", out _)
				|| filter.Operator is not ("eq" or "neq")))
				throw new ArgumentException(@"Tarih filtresi geçersiz.");
		// Validation runs before this return, so a malformed request still fails in demo mode.
		if (Demo)
			return new InvoicePage([], 0, true, null, [], [],
				new { pricesVisible = true, supported = Array.Empty<string>(), types = DispatchDocumentTypes.Types(kind, false, false), reasonRequired = false }, []);
		await menu.YukleAsync(ct);
		var user = menu.AktifKullanici;
		// Access is resolved for the program id of this kind; it is either unrestricted or limited
		// to department and authorization-code lists.
		var access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
		bool salesReturns = false, purchaseReturns = false, hidePrices = false;
		// The company options decide whether return types join this kind's type list. A missing
		// company row, or a missing user row for a non-admin, ends in access denied.
		using (var system = menu.SistemBaglantisiOlustur())
		{
			await system.OpenAsync(ct);
			var options = await SqlRowReader.Read(system, null,
				"SELECT SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun FROM dbo.Sirketler WHERE ID=@id",
				settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
			if (options.Count != 1) throw new ErpAccessDeniedException();
			salesReturns = Bool(options[0], "SatisIadeIslemleriAlimIcındeGorunsun");
			purchaseReturns = Bool(options[0], "AlimIadeIslemleriSatisIcındeGorunsun");
			if (!user.Admin)
			{
				var permission = await SqlRowReader.Read(system, null,
					"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct,
					("@id", user.Id));
				if (permission.Count != 1) throw new ErpAccessDeniedException();
				hidePrices = permission[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool b && b;
			}
		}
		// Hidden covers price-sensitive fields when prices are hidden, and Maliyet and KarZarar
		// for every non-admin user.
		bool Hidden(string field) => hidePrices && Sensitive(field)
			|| !user.Admin && (field == "Maliyet" || field == "KarZarar");
		// Sorting or filtering on a hidden column is refused, since row order or a filter match
		// would reveal the blanked values.
		if (columns.Any(c => c.Field == request.Sort && Hidden(c.SourceField))
			|| filters.Any(f => columns.Any(c => c.Field == f.Field && Hidden(c.SourceField))))
			throw new ErpAccessDeniedException();
		using var connection = menu.SirketBaglantisiOlustur();
		await connection.OpenAsync(ct);
		// Column, CustomerColumn and Lookup emit a real expression only when the referenced
		// columns exist in the schema, and otherwise the literal "NULL".
		var schema = await SqlInvoiceReader.Schema(connection, ct);
		bool Has(string table, string field) => schema.GetValueOrDefault(table)?.Contains(field) == true;
		string Column(string field) => Has("MalzemeFisleri", field) ? "b.[" + field + "]" : "NULL";
		string CustomerColumn(string field) => Has("Cariler", field) ? "c.[" + field + "]" : "NULL";
		// Example: Lookup("Bolumler","BolumKodu","BolumKodu","Adi",true) gives "(SELECT TOP(1)
		// l.[Adi] FROM dbo.[Bolumler] l WHERE l.[BolumKodu]=b.[BolumKodu] AND
		// l.SirketKodu=b.SirketKodu)".
		string Lookup(string table, string key, string foreign, string value, bool company = false) =>
			Has(table, key) && Has(table, value) && Has("MalzemeFisleri", foreign)
				? $"(SELECT TOP(1) l.[{value}] FROM dbo.[{table}] l WHERE l.[{key}]=b.[{foreign}]{(company ? " AND l.SirketKodu=b.SirketKodu" : "")})"
				: "NULL";
		// Maps source fields to SQL expressions; any field not listed falls back to b.[field].
		// FaturalanmaDurumu uses the billing flags: with no FaturaId, HasBilled=1 and HasOpen=1
		// give the partial label, and HasBilled=0 gives the waiting label. TurAdi yields an empty
		// string for codes outside its list. ResmiCariAdi uses the official customer only when
		// ResmiFarkli=1 and ResmiCariId>0.
		var source = new Dictionary<string, string>
		{
			["CariKodu"] = CustomerColumn("Kodu"), ["CariAdi"] = CustomerColumn("Adi"),
			["CariAdi2"] = CustomerColumn("Adi2"), ["CariYetkiKodu"] = CustomerColumn("YetkiKodu"),
			["DurumKodu"] = Column("Durumu"),
			["DurumuYazi"] = "CASE b.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END",
			["FaturalanmaDurumu"] = "CASE WHEN b.FaturalanmayacakSevkAmacli=1 OR b.EmanetSevki=1 THEN N'SevkAmaçlı' WHEN ISNULL(b.FaturaId,0)=0 AND billing.HasBilled=1 THEN CASE WHEN billing.HasOpen=1 THEN N'Kısmen Faturalandı.' ELSE N'Faturalandı.' END WHEN ISNULL(b.FaturaId,0)=0 THEN N'Bekliyor' ELSE N'Faturalandı.' END",
			["FaturaNo"] = Lookup("Belgeler", "BelgeId", "FaturaId", "No", true),
			["DovizTuruYazi"] = Lookup("Dovizturleri", "DovizTuru", "DovizTuru", "MerkezBankasıKodu"),
			["Bolum"] = Lookup("Bolumler", "BolumKodu", "BolumKodu", "Adi", true),
			["Sube"] = Lookup("CariSube", "CariSubeId", "CariSubeId", "Adi"),
			["PlasiyerAdi"] = Lookup("Plasiyer", "PlasiyerId", "PlasiyerId", "Adi", true),
			["AmbarKodu"] = Lookup("MalzemeAmbarlari", "ID", "AmbarId", "AmbarKodu", true),
			["AmbarAdi"] = Lookup("MalzemeAmbarlari", "ID", "AmbarId", "Adi", true),
			["IthalatNo"] = Lookup("DisTicaretIthalatFisleri", "Id", "IthalatId", "No", true),
			["IhracatNo"] = Lookup("DisTicaretIhracatFisleri", "Id", "IhracatId", "No", true),
			["Yazdirildi"] = "CASE WHEN b.YazdirlimaSayisi>0 THEN 1 ELSE 0 END",
			["TurAdi"] = "CASE b.Turu " + string.Join(' ', new[] { 11, 12, 13, 15, 16, 17, 18, 19 }
				.Select(t => $"WHEN {t} THEN N'{DispatchDocumentTypes.Label(t)}'")) + " ELSE N'' END",
			["CariGrupAdi"] = Has("CariGruplari", "GrupKodu") ? "(SELECT TOP(1) g.Adi FROM dbo.CariGruplari g WHERE g.SirketKodu=b.SirketKodu AND g.GrupKodu=c.GrupKodu)" : "NULL",
			["ResmiCariAdi"] = $"CASE WHEN b.ResmiFarkli=1 AND b.ResmiCariId>0 THEN {Lookup("Cariler", "CariId", "ResmiCariId", "Adi", true)} ELSE {CustomerColumn("Adi")} END"
		};
		// Takes the material of the lowest-ID detail line: either a line of the same Turu, or a
		// line of the linked invoice whose Turu is mapped as 17 to 8 and otherwise Turu minus 10,
		// so 12 becomes 2.
		foreach (var unit in new[] { "IlkMalzemeKodu", "IlkMalzemeAdi" })
			source[unit] =
				"(SELECT TOP(1) m.[" + (unit == "IlkMalzemeKodu" ? "Kodu" : "Adi") + "] FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.IrsaliyeId=b.Id AND d.SirketKodu=b.SirketKodu AND (d.Turu=b.Turu OR (b.FaturaId>0 AND d.BelgeId=b.FaturaId AND d.Turu=CASE WHEN b.Turu=17 THEN 8 ELSE b.Turu-10 END)) ORDER BY d.ID)";
		// Takes the newest loading-order row (highest Id, BelgeTuru=1). YuklendiDurumu checks for
		// the Yuklendi column and turns it into a label; the other two are read as stored.
		foreach (var unit in new[] { "YuklendiDurumu", "YukleyenAdiSoyadi", "YuklemeTarihi" })
			source[unit] = Has("YuklemeemirBelgeleri", unit == "YuklendiDurumu" ? "Yuklendi" : unit)
				? "(SELECT TOP(1) " + (unit == "YuklendiDurumu" ? "CASE WHEN l.Yuklendi=1 THEN N'Yüklendi' ELSE N'Bekliyor' END" : "l.[" + unit + "]") + " FROM dbo.YuklemeemirBelgeleri l WHERE l.BelgeTuru=1 AND l.BelgeId=b.Id AND l.SirketKodu=b.SirketKodu ORDER BY l.Id DESC)"
				: "NULL";
		// Lists grid fields whose source column is absent so the client can mark them. id and
		// customerId are always selected because the id filter and the sort tie-break rely on id.
		var unavailable = new List<string>();
		var selected = new List<string> { "b.Id id", "b.CariId customerId" };
		foreach (var column in columns)
		{
			var value = source.GetValueOrDefault(column.SourceField) ?? Column(column.SourceField);
			if (value == "NULL") unavailable.Add(column.Field);
			// Hidden and missing values are cast to a concrete type so that SELECT INTO creates a
			// typed column in #dispatches.
			if (Hidden(column.SourceField)) value = "CAST(NULL AS decimal(28,6))";
			else if (value == "NULL") value = column.Format == "number" ? "CAST(NULL AS decimal(28,6))" : column.Format == "date" ? "CAST(NULL AS datetime2)" : "CAST(NULL AS nvarchar(500))";
			// Boolean columns become yes/no labels, with an empty string for null; text columns
			// are converted to nvarchar(max) before filtering and search.
			if (column.Format == "boolean") value = $"CASE WHEN {value}=1 THEN N'Evet' WHEN {value}=0 THEN N'Hayır' ELSE N'' END";
			else if (column.Format == "text") value = $"CONVERT(nvarchar(max),{value})";
			selected.Add($"{value} AS [{column.Field}]");
		}
		using var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
		// Adds one parameter per value and returns their names, for example ["A","B"] with "dep"
		// gives "@dep0,@dep1". An empty list gives "", and more than 500 values is refused.
		string In(IReadOnlyList<string> values, string prefix)
		{
			if (values.Count > 500) throw new ErpAccessDeniedException();
			return string.Join(',', values.Select((v, i) =>
			{
				var name = "@" + prefix + i;
				command.Parameters.AddWithValue(name, v);
				return name;
			}));
		}
		command.Parameters.AddWithValue("@company", menu.SirketNo);
		var types = DispatchDocumentTypes.Types(kind, salesReturns, purchaseReturns);
		// Type codes come from DispatchDocumentTypes as integers and are inlined. Sales and credit
		// kinds also require that the document's department exists.
		var where = $"b.SirketKodu=@company AND b.Turu IN ({string.Join(',', types)})";
		if (kind is "sales" or "credit") where += " AND EXISTS(SELECT 1 FROM dbo.Bolumler bo WHERE bo.BolumKodu=b.BolumKodu AND bo.SirketKodu=b.SirketKodu)";
		// With no permitted departments, "1=0" matches nothing. The authorization code on both the
		// document and its customer must be null, empty or in the permitted list.
		if (!access.Unrestricted)
		{
			var departments = In(access.Departments, "dep");
			var codes = In(access.Codes, "code");
			where += " AND " + (departments.Length > 0 ? "b.BolumKodu IN (" + departments + ")" : "1=0");
			foreach (var field in new[] { "b.YetkiKodu", "c.YetkiKodu" })
				where += $" AND ({field} IS NULL OR {field}=N''" + (codes.Length > 0 ? $" OR {field} IN ({codes})" : "") + ")";
		}
		// These conditions use the same flags as FaturalanmaDurumu, so the status filter agrees
		// with the label shown.
		if (request.Status == "pending") where += " AND ISNULL(b.FaturaId,0)=0 AND (billing.HasOpen=1 OR billing.HasBilled=0)";
		else if (request.Status == "invoiced") where += " AND (b.FaturaId>0 OR (billing.HasBilled=1 AND billing.HasOpen=0))";
		if (request.Type != 0) { where += " AND b.Turu=@type"; command.Parameters.AddWithValue("@type", request.Type); }
		// scope is captured before the date range and grid filters, so the per-month counts cover
		// all dates allowed by access, status and type.
		var scope = where;
		if (request.From is not null) { where += " AND b.Tarih>=@from"; command.Parameters.AddWithValue("@from", request.From.Value.ToDateTime(TimeOnly.MinValue)); }
		// To is inclusive: a To of day D becomes b.Tarih earlier than the start of day D+1.
		if (request.To is not null) { where += " AND b.Tarih<@to"; command.Parameters.AddWithValue("@to", request.To.Value.AddDays(1).ToDateTime(TimeOnly.MinValue)); }
		// Build adds its parameters to this command. Each date column's empty test is first
		// reduced to IS NULL, and every reference is then wrapped in CONVERT(date, ...) so
		// comparisons match whole days.
		var filtered = GridSqlFilters.Build(request.Filters, command, fields);
		foreach (var column in columns.Where(c => c.Format == "date"))
		{
			var c = "[" + column.Field + "]";
			filtered = filtered.Replace($"({c} IS NULL OR {c}=N'')", "(" + c + " IS NULL)").Replace(c, "CONVERT(date," + c + ")");
		}
		if (!string.IsNullOrWhiteSpace(request.Search))
		{
			filtered += " AND CHARINDEX(@search,COALESCE(No,N'')+N' '+COALESCE(BelgeNo,N'')+N' '+COALESCE(CariKodu,N'')+N' '+COALESCE(CariAdi,N'')+N' '+COALESCE(Aciklama,N''))>0";
			command.Parameters.AddWithValue("@search", request.Search);
		}
		// Example: Page 3 with PageSize 50 skips 100 rows.
		command.Parameters.AddWithValue("@offset", (request.Page - 1) * request.PageSize);
		command.Parameters.AddWithValue("@size", request.PageSize);
		var from = $" FROM dbo.MalzemeFisleri b JOIN #dispatchBillingState billing ON billing.Id=b.Id LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE ";
		// The batch first computes billing flags for every document of the company and types,
		// indexed on Id for the join. It then stages access-filtered rows in #dispatches and
		// grid-filtered rows in #filtered, and returns four result sets in order: count and sums,
		// the page sorted with id as tie-break, per-currency sums, and per-month counts over
		// scope.
		command.CommandText = "SELECT b.Id,CASE WHEN " + DispatchOpenRowsSql + " THEN 1 ELSE 0 END HasOpen,CASE WHEN " + DispatchBilledRowsSql + " THEN 1 ELSE 0 END HasBilled INTO #dispatchBillingState FROM dbo.MalzemeFisleri b WHERE b.SirketKodu=@company AND b.Turu IN (" + string.Join(',', types) + ") OPTION(MAXDOP 1);" +
			"CREATE UNIQUE CLUSTERED INDEX IX_dispatchBillingState ON #dispatchBillingState(Id);" +
			"SELECT " + string.Join(',', selected) + " INTO #dispatches" + from + where + " OPTION(MAXDOP 1);" +
			"SELECT * INTO #filtered FROM #dispatches WHERE " + filtered + " OPTION(MAXDOP 1);" +
			"SELECT COUNT(*),COALESCE(SUM(Brut),0),COALESCE(SUM(Isk),0),COALESCE(SUM(Net),0),COALESCE(SUM(Kdv),0),COALESCE(SUM(GenelToplam),0) FROM #filtered OPTION(MAXDOP 1);" +
			"SELECT * FROM #filtered ORDER BY [" + request.Sort + "] " + (request.Descending ? "DESC" : "ASC") + ",id OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY OPTION(MAXDOP 1);" +
			"SELECT DovizTuruYazi currency,COUNT(*) count,COALESCE(SUM(DovizGenelToplam),0) amount,COALESCE(SUM(GenelToplam),0) localAmount FROM #filtered GROUP BY DovizTuruYazi OPTION(MAXDOP 1);" +
			"SELECT YEAR(b.Tarih) [year],MONTH(b.Tarih) [month],COUNT(*) [count]" + from + scope + $" AND b.Tarih IS NOT NULL GROUP BY YEAR(b.Tarih),MONTH(b.Tarih) OPTION(MAXDOP 1);";
		// Results are read in the batch's order; the first set always has exactly one row because
		// it is an ungrouped aggregate.
		using var reader = await command.ExecuteReaderAsync(ct);
		await reader.ReadAsync(ct);
		var total = reader.GetInt32(0);
		// Sums and currency amounts are withheld when prices are hidden, while the count is still
		// returned.
		var totals = hidePrices ? null : new { gross = reader.GetDecimal(1), discount = reader.GetDecimal(2), net = reader.GetDecimal(3), vat = reader.GetDecimal(4), general = reader.GetDecimal(5) };
		await reader.NextResultAsync(ct);
		var items = await SqlInvoiceReader.Rows(reader, ct);
		await reader.NextResultAsync(ct);
		var currencies = await SqlInvoiceReader.Rows(reader, ct);
		if (hidePrices) currencies.Clear();
		await reader.NextResultAsync(ct);
		var years = await SqlInvoiceReader.Rows(reader, ct);
		// The supported array lists the grid fields that Hidden blanks for this user.
		return new InvoicePage(items, total, false, totals, currencies, unavailable,
			new { pricesVisible = !hidePrices, supported = columns.Where(c => Hidden(c.SourceField)).Select(c => c.Field).ToArray(), types, reasonRequired = false }, years);
	}
	/// <summary>
	/// Loads the detail lines of one document after confirming through Read that the user may see
	/// its header.
	/// </summary>
	internal async Task<object> Details(string kind, int id, CancellationToken ct)
	{
		if (id <= 0) throw new ArgumentException(@"İrsaliye seçin.");
		// A page of size 1 with an id-equality filter yields at most one header.
		var page = await Read(kind, new InvoiceRequest(1, 1, "Tarih", false, null,
			System.Text.Json.JsonSerializer.Serialize(new[] { new GridFilter("id", "eq", id.ToString()) }), null, null, "all", 0, "all"), ct);
		if (page.Items.Count != 1)
			throw new ErpAccessDeniedException();
		var header = page.Items[0];
		int type = Convert.ToInt32(header["Turu"]);
		// pricesVisible is read back by serializing the capability object to JSON.
		var hideCost = !System.Text.Json.JsonSerializer.SerializeToElement(page.Capabilities).GetProperty("pricesVisible").GetBoolean();
		using var connection = menu.SirketBaglantisiOlustur();
		await connection.OpenAsync(ct);
		var schema = await SqlInvoiceReader.Schema(connection, ct);
		var detail = DispatchScreen.Detail(kind).Columns;
		var selected = new List<string> { "d.ID id" };
		var unavailable = new List<string>();
		foreach (var column in detail)
		{
			// Material code and name come from the joined material row; other fields come from the
			// detail row when that column exists, and otherwise NULL.
			var source = column.SourceField switch
			{
				"MalzemeKodu" => "m.Kodu",
				"MalzemeAdi" => "m.Adi",
				_ => schema.GetValueOrDefault("BelgeDetaylari")?.Contains(column.SourceField) == true
					? "d.[" + column.SourceField + "]" : "NULL"
			};
			if (source == "NULL") unavailable.Add(column.Field);
			if (hideCost && Sensitive(column.SourceField)) source = "CAST(NULL AS decimal(28,6))";
			selected.Add(source + " AS [" + column.Field + "]");
		}
		// Selects lines of this document's type, plus invoice-type lines whose invoice has the
		// same customer as the document. TOP(5001) lets an overflow be detected.
		var rows = await SqlRowReader.Read(connection, null,
			"SELECT TOP(5001) " + string.Join(',', selected) + " FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.IrsaliyeId=@id AND d.SirketKodu=@company AND (d.Turu=@type OR (d.Turu=@invoiceType AND EXISTS(SELECT 1 FROM dbo.Belgeler bi WHERE bi.BelgeId=d.BelgeId AND bi.Turu=d.Turu AND bi.SirketKodu=d.SirketKodu AND bi.CariId=(SELECT b.CariId FROM dbo.MalzemeFisleri b WHERE b.Id=@id AND b.SirketKodu=@company)))) ORDER BY d.ID", settings.CommandTimeoutSeconds, ct,
			("@id", id), ("@company", menu.SirketNo), ("@type", type), ("@invoiceType", DispatchDocumentTypes.InvoiceType(type)));
		// A document with more than 5000 lines is refused rather than shown truncated.
		if (rows.Count > 5000) throw new ArgumentException(@"İrsaliye 5.000 kalemi aşıyor; kısmi liste gösterilmedi.");
		return new { header, rows, columns = detail, unavailable, capabilities = page.Capabilities };
	}

	/// <summary>
	/// Returns rendered HTML for the stored XML of one electronic document; the visible header and
	/// visible prices are both required.
	/// </summary>
	internal async Task<string> ElectronicView(string kind, int id, CancellationToken ct)
	{
		if (id <= 0) throw new ArgumentException(@"İrsaliye seçin.");
		var page = await Read(kind, new InvoiceRequest(1, 1, "Tarih", false, null,
			System.Text.Json.JsonSerializer.Serialize(new[] { new GridFilter("id", "eq", id.ToString()) }), null, null, "all", 0, "all"), ct);
		if (page.Items.Count != 1 || System.Text.Json.JsonSerializer.SerializeToElement(page.Capabilities).GetProperty("pricesVisible").GetBoolean() is false)
			throw new ErpAccessDeniedException();
		var header = page.Items[0];
		// Turu above 15 selects the outgoing archive, which only counts records marked as sent.
		bool outgoing = Convert.ToInt32(header["Turu"]) > 15;
		using var connection = menu.SirketBaglantisiOlustur();
		await connection.OpenAsync(ct);
		var table = outgoing ? "EIrsaliyeler" : "EIrsaliyelerGelen";
		// TOP(2) is enough to tell a single match from duplicates.
		var rows = await SqlRowReader.Read(connection, null,
			"SELECT TOP(2) XmlUbl FROM dbo.[" + table + "] WHERE SirketKodu=@company AND IrsaliyeNo=@no" + (outgoing ? " AND GibeGonderildi=1" : ""), settings.CommandTimeoutSeconds, ct,
			("@company", menu.SirketNo), ("@no", header["No"]));
		// Two rows, no row, or a missing or empty blob give a 409 error with a message for
		// duplicates or absence.
		if (rows.Count != 1 || rows[0].GetValueOrDefault("XmlUbl") is not byte[] blob || blob.Length == 0)
			throw new CardRuleException(rows.Count > 1
				? "Aynı numara için birden fazla e-irsaliye arşivi var; ilgili kayıtların doğrulanması gerekiyor."
				: "Kayıtlı e-irsaliye UBL arşivi bulunamadı.", 409);
		return DispatchElectronicViewer.Render(blob, Convert.ToString(header["No"]));
	}

	/// <summary>
	/// Returns the document's created and edited stamps and one 50-row page of log entries, after
	/// the same access check as ElectronicView.
	/// </summary>
	internal async Task<object> RecordInfo(string kind, int id, int page, string? search, CancellationToken ct)
	{
		if (id <= 0 || page is < 1 or > 100000 || search?.Length > 100)
			throw new ArgumentException(@"İrsaliye kayıt bilgisi sorgusu geçersiz.");
		var owner = await Read(kind, new InvoiceRequest(1, 1, "Tarih", false, null,
			System.Text.Json.JsonSerializer.Serialize(new[] { new GridFilter("id", "eq", id.ToString()) }), null, null, "all", 0, "all"), ct);
		if (owner.Items.Count != 1 || System.Text.Json.JsonSerializer.SerializeToElement(owner.Capabilities).GetProperty("pricesVisible").GetBoolean() is false)
			throw new ErpAccessDeniedException();
		using var connection = menu.SirketBaglantisiOlustur();
		await connection.OpenAsync(ct);
		// Single throws when the header row is missing or duplicated.
		var header = (await SqlRowReader.Read(connection, null,
			"SELECT EkleyenKullaniciAdiSoyadi,EklemeZamani,DuzeltenKullaniciAdiSoyadi,DuzeltmeZamani FROM dbo.MalzemeFisleri WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct,
			("@id", id), ("@company", menu.SirketNo))).Single();
		// One command with shared parameters runs both queries; the count runs before the reader
		// opens. Example: page 2 gives offset 50.
		using var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
		command.Parameters.AddWithValue("@id", id);
		command.Parameters.AddWithValue("@company", menu.SirketNo);
		command.Parameters.AddWithValue("@search", search ?? "");
		command.Parameters.AddWithValue("@offset", (page - 1) * 50);
		// An empty search string matches every log row; otherwise the text is sought in the
		// header, details and user name.
		const string where = " FROM dbo.Log WHERE SirketKodu=@company AND ModuleNo=3 AND ProgramNo=1 AND KayitId=@id AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+COALESCE(CONVERT(nvarchar(max),Details),N'')+N' '+COALESCE(CONVERT(nvarchar(max),KullaniciAdiSoyadi),N''))>0)";
		command.CommandText = "SELECT COUNT(*)" + where;
		int total = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
		command.CommandText = "SELECT Id id,Tarih date,Header description,Details details,KullaniciAdiSoyadi [user]" + where + " ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT 50 ROWS ONLY";
		using var reader = await command.ExecuteReaderAsync(ct);
		var rows = await SqlInvoiceReader.Rows(reader, ct);
		return new { addedBy = header.GetValueOrDefault("EkleyenKullaniciAdiSoyadi"), addedAt = header.GetValueOrDefault("EklemeZamani"), editedBy = header.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi"), editedAt = header.GetValueOrDefault("DuzeltmeZamani"), logs = rows, total, skipped = false };
	}

	internal async Task<InvoiceRecordDetail> RecordDetail(string kind, int id, int logId, CancellationToken ct)
	{
		if (logId <= 0) throw new ArgumentException(@"İşlem kaydı geçersiz.");
		// The RecordInfo result is discarded; the call serves only as the access check.
		await RecordInfo(kind, id, 1, null, ct);
		using var connection = menu.SirketBaglantisiOlustur();
		await connection.OpenAsync(ct);
		// The log row must belong to this record and company; when none matches, access is denied.
		var row = (await SqlRowReader.Read(connection, null,
			"SELECT Header,Details,OncekiHaliHtml FROM dbo.Log WHERE Id=@log AND KayitId=@id AND ModuleNo=3 AND ProgramNo=1 AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct,
			("@log", logId), ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
		var old = row.GetValueOrDefault("OncekiHaliHtml") as byte[];
		// Archives over 16777216 bytes (16 MB) are refused before decoding.
		if (old?.Length > 16777216) throw new ArgumentException(@"Arşiv 16 MB sınırını aşıyor.");
		// Only admins get the decoded previous version and its link; for everyone else both are
		// null.
		var oldHtml = menu.AktifKullanici.Admin && old is { Length: > 0 } ? RecordAuditHtml.Decode(old) : null;
		return new InvoiceRecordDetail(Convert.ToString(row.GetValueOrDefault("Header")) ?? "", Convert.ToString(row.GetValueOrDefault("Details")) ?? "",
			oldHtml, oldHtml is null ? null : $"/api/dispatches/{kind}/{id}/record-info/{logId}/html");
	}

	/// <summary>
	/// True only when the value is the boolean true; null, a missing key or a non-bool value gives
	/// false.
	/// </summary>
	static bool Bool(IReadOnlyDictionary<string, object?> row, string name) => row.GetValueOrDefault(name) is bool b && b;
}
