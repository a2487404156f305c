/*
 * Loads the data for the sales console in a single serializable transaction: first the invoiced
 * sales lines, then the open sales order lines with their pending amounts. Both reads use one
 * command, so parameters added at the start serve both queries. Customer-access rules become SQL
 * predicates built by the static helpers. These predicates read the JSON lists passed as
 * parameters. For restricted users, company flags read from the system database can further narrow
 * the order query. Each result set is first copied into column-name dictionaries and then mapped
 * to the records.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class SalesConsoleStore(FormMenu menu, ErpDatabaseSettings settings)
{
	/// <summary>
	/// Returns the line list and the order list together, and commits only after both have been
	/// read and mapped, so any failure before that rolls the reads back.
	/// </summary>
	internal async Task<(List<SalesConsoleLine>, List<SalesConsoleOrder>)> Read(SalesConsoleFilter filter, CustomerAccess access, CancellationToken ct)
	{
		using var c = menu.SirketBaglantisiOlustur();
		await c.OpenAsync(ct);
		// Both queries run under this transaction, so they read the data under the same
		// serializable locks.
		using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		using var q = new SqlCommand { Connection = c, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };
		q.Parameters.AddWithValue("@company", menu.SirketNo);
		q.Parameters.AddWithValue("@from", filter.From.ToDateTime(TimeOnly.MinValue));
		// The end bound is exclusive (`Tarih<@until`), so moving it to midnight of the following
		// day includes the whole last day; a `To` of the 31st gives midnight on the 1st.
		q.Parameters.AddWithValue("@until", filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue));
		// The access lists are sent as JSON arrays, and the predicates unpack them with
		// `OPENJSON`.
		q.Parameters.AddWithValue("@codes", JsonSerializer.Serialize(access.Codes));
		q.Parameters.AddWithValue("@departments", JsonSerializer.Serialize(access.Departments));
		q.Parameters.AddWithValue("@hiddenTypes", JsonSerializer.Serialize(access.HiddenTypes));
		q.Parameters.AddWithValue("@currency", filter.Currency);
		// "EUR" maps to EURO and "GBP" to STERLIN; any other value, null included, falls through
		// to DOLAR.
		q.Parameters.AddWithValue("@currencyType", filter.Currency == "EUR" ? DovizTipleri.EURO : filter.Currency == "GBP" ? DovizTipleri.STERLIN : DovizTipleri.DOLAR);
		// When a reporting currency is requested, the shared currency SQL is moved onto the `h`
		// alias. Its trailing comma and `RdNetTutar=` assignment are stripped so it can be
		// embedded as a bare scalar expression; otherwise the column is a constant zero.
		var reporting = filter.ReportingCurrency ? DynamicSalesStore.CurrencySql("h.ReportDate").Replace("h.ReportDate.Tarih", "h.ReportDate").Replace("BelgeDetaylari.", "h.").Trim().TrimEnd(',').Replace("RdNetTutar=", "") : "CAST(0 AS decimal(28,8))";
		var ownOnly = false; var hideMobile = false;
		// Unrestricted users skip the company flags, so neither the own-records filter nor the
		// mobile-order filter applies to them.
		if (!access.Unrestricted)
		{
			using var s = menu.SistemBaglantisiOlustur();
			await s.OpenAsync(ct);
			var settingsRows = await SqlRowReader.Read(s, null, "SELECT SiparisHerKullaniciKendiKaydiniGorsun,MobilBekleyenSiparislerOnaylamadanGorunmesin FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
			// Anything other than exactly one company row, whether none or duplicates, denies
			// access.
			if (settingsRows.Count != 1) throw new ErpAccessDeniedException();
			// `is true` treats a null or non-boolean flag as off.
			ownOnly = settingsRows[0].GetValueOrDefault("SiparisHerKullaniciKendiKaydiniGorsun") is true;
			hideMobile = settingsRows[0].GetValueOrDefault("MobilBekleyenSiparislerOnaylamadanGorunmesin") is true;
		}
		var allowHidden = await SalesReportSql.AllowHidden(menu, settings.CommandTimeoutSeconds, ct);
		// The line source is built from this command and the caller's access, and then becomes the
		// CTE below.
		var source = SalesReportSql.Source(q, access, allowHidden);
		// Material is inner-joined and customer and salesperson are left-joined, so lines without
		// a customer or salesperson stay in the result. The region name falls back first to the
		// raw region code and then to "(Bölgesiz)" when that code is null or blank.
		q.CommandText = $"""
			WITH SalesReportLines AS ({source})
			SELECT h.Turu,h.GirisCikisKodu,h.Emanet,h.EmanetSevkId,h.Net,h.GenelTutar,h.Kdv,h.ReportCustomer CariHesapId,h.MalzemeId,h.ReportSalesperson PlasiyerId,
			 m.Kodu MaterialCode,c.Kodu CustomerCode,p.Kodu SalespersonCode,m.Kategorikodu,c.BolgeKodu,COALESCE(c.SektorKodu,-1) Sector,m.Adi MaterialName,c.Adi CustomerName,p.Adi SalespersonName,
			 (SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) CategoryName,
			 COALESCE((SELECT TOP(1) b.Adi FROM dbo.CariBolgeTanimlari b WHERE b.SirketKodu=@company AND b.BolgeKodu=c.BolgeKodu),CASE WHEN c.BolgeKodu IS NULL OR LTRIM(RTRIM(c.BolgeKodu))=N'' THEN N'(Bölgesiz)' ELSE c.BolgeKodu END) RegionName,
			 m.RaporlardaGizle,m.MalzemeId MaterialExists,c.CariId CustomerExists,({reporting}) ReportingNet
			FROM SalesReportLines h
			 JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu
			 LEFT JOIN dbo.Cariler c ON c.CariId=h.ReportCustomer AND c.SirketKodu=h.SirketKodu
			 LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.ReportSalesperson AND p.SirketKodu=h.SirketKodu
			""";
		var rows = await ReadRows(q, ct);
		// Missing type, direction and shipment ids become 0, a missing sector becomes -1, and
		// missing names and codes become empty strings.
		var lines = rows.Select(r => new SalesConsoleLine(
			I(r, "Turu") ?? 0, I(r, "GirisCikisKodu") ?? 0, r.GetValueOrDefault("Emanet") is true, I(r, "EmanetSevkId") ?? 0,
			N(r, "Net"), N(r, "GenelTutar"), N(r, "Kdv"), I(r, "CariHesapId"), I(r, "MalzemeId"), I(r, "PlasiyerId"),
			S(r, "Kategorikodu"), S(r, "BolgeKodu"), I(r, "Sector") ?? -1, S(r, "MaterialName") ?? "", S(r, "CustomerName") ?? "", S(r, "SalespersonName") ?? "", S(r, "CategoryName") ?? "", S(r, "RegionName") ?? "(Bölgesiz)",
			r.GetValueOrDefault("RaporlardaGizle") is true, I(r, "MaterialExists") is not null, I(r, "CustomerExists") is not null, N(r, "ReportingNet"),
			S(r, "MaterialCode") ?? "", S(r, "CustomerCode") ?? "", S(r, "SalespersonCode") ?? "")).ToList();
		// Selects open sales order lines with quantity still to deliver and no cancelled shipment.
		// PendingNet removes the delivered share: Net 1000, quantity 10 and delivered 4 give 1000
		// − 100×4 = 600. A zero quantity makes the expression null, which `N` turns into 0.
		q.CommandText = $"""
			SELECT h.Net,h.AnaMiktari,h.GerceklesenAnaMiktar,s.PlasiyerId,m.Kategorikodu,c.BolgeKodu,
			 (h.Net-(h.Net/NULLIF(h.AnaMiktari,0)*h.GerceklesenAnaMiktar)) PendingNet
			FROM dbo.SiparisDetaylari h
			 JOIN dbo.Siparisler s ON s.SiparisId=h.SiparisId AND s.SirketKodu=h.SirketKodu
			 LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu
			 LEFT JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=s.SirketKodu
			WHERE h.SirketKodu=@company AND h.Tarih>=@from AND h.Tarih<@until AND h.Turu=2 AND h.GirisCikisKodu<>0
			 AND (h.AnaMiktari-h.GerceklesenAnaMiktar)>0 AND (h.KalemSevkIptal=0 OR h.KalemSevkIptal IS NULL)
			 AND (s.Durumu IS NULL OR s.Durumu=0) AND ({Predicate("s", access)})
			 {(access.Unrestricted ? "" : "AND h.BolumKodu IN(SELECT value FROM OPENJSON(@departments))")}
			 {(ownOnly ? "AND (s.EkleyenKullaniciId=@user OR s.EkleyenKullaniciId IS NULL)" : "")}
			 {(hideMobile ? "AND (ISNULL(s.MobilSiparis,0)=0 OR s.Onaylandi=1)" : "")}
			""";
		// `@user` is added only now, after the first read. It is referenced only when the
		// own-records filter is on.
		q.Parameters.AddWithValue("@user", menu.AktifKullanici.Id);
		var orderRows = await ReadRows(q, ct);
		// Quantities keep null as null instead of going through `N`, which would turn them into 0.
		var orders = orderRows.Select(r => new SalesConsoleOrder(
			N(r, "Net"), r.GetValueOrDefault("AnaMiktari") is null ? null : N(r, "AnaMiktari"), r.GetValueOrDefault("GerceklesenAnaMiktar") is null ? null : N(r, "GerceklesenAnaMiktar"),
			I(r, "PlasiyerId"), S(r, "Kategorikodu"), S(r, "BolgeKodu"), N(r, "PendingNet"))).ToList();
		await tx.CommitAsync(ct);
		return (lines, orders);
	}

	/// <summary>
	/// A missing key and a database null (already turned into null by `ReadRows`) both give null.
	/// </summary>
	private static int? I(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is null ? null : Convert.ToInt32(r[key]);

	/// <summary>
	/// Unlike `I` and `S`, a missing value becomes 0 rather than null.
	/// </summary>
	private static decimal N(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is null ? 0 : Convert.ToDecimal(r[key]);

	private static string? S(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is null ? null : Convert.ToString(r[key]);

	/// <summary>
	/// Copies every row into a dictionary keyed by column name; a repeated column name keeps the
	/// later value. The reader is disposed before returning, which frees the connection before the
	/// command runs again.
	/// </summary>
	private static async Task<List<Dictionary<string, object?>>> ReadRows(SqlCommand q, CancellationToken ct)
	{
		var rows = new List<Dictionary<string, object?>>();
		using var reader = await q.ExecuteReaderAsync(ct);
		while (await reader.ReadAsync(ct))
		{
			var row = new Dictionary<string, object?>();
			for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
			rows.Add(row);
		}
		return rows;
	}

	/// <summary>
	/// A row passes when its authorization code is empty, null or listed, and its department is
	/// empty, null or listed; unrestricted access gives `1=1`.
	/// </summary>
	private static string Same(string alias, CustomerAccess access) => access.Unrestricted ? "1=1" : $"({alias}.YetkiKodu IS NULL OR {alias}.YetkiKodu=N'' OR {alias}.YetkiKodu IN(SELECT value FROM OPENJSON(@codes))) AND ({alias}.BolumKodu IS NULL OR {alias}.BolumKodu=N'' OR {alias}.BolumKodu IN(SELECT value FROM OPENJSON(@departments)))";

	/// <summary>
	/// Applies `Same` to material `m` and customer `c`, and excludes hidden customer types. Unlike
	/// `Same`, the header's department must be listed, with no exception for null or empty.
	/// </summary>
	private static string Predicate(string header, CustomerAccess access) => access.Unrestricted ? "1=1" : $"({Same("m", access)}) AND ({Same("c", access)}) AND c.Turu NOT IN(SELECT CONVERT(smallint,value) FROM OPENJSON(@hiddenTypes)) AND {header}.BolumKodu IN(SELECT value FROM OPENJSON(@departments)) AND ({header}.YetkiKodu IS NULL OR {header}.YetkiKodu=N'' OR {header}.YetkiKodu IN(SELECT value FROM OPENJSON(@codes)))";
}
