/*
 * Holds SQL expression fragments over the movement alias h for cari movement queries.
 */
namespace BrivoVel.Server;

internal static class CustomerMovementSqlPresentation
{
	/// <summary>
	/// Module codes with no listed label produce an empty string.
	/// </summary>
	internal const string Module = "CASE h.HareketModul WHEN 1 THEN N'Malzemeler' WHEN 2 THEN N'Cariler' WHEN 3 THEN N'Faturalar' WHEN 4 THEN N'Kasa' WHEN 5 THEN N'Sipariş' WHEN 6 THEN N'Çek Senet' WHEN 7 THEN N'Banka' WHEN 8 THEN N'Kredi Kartı' WHEN 9 THEN N'Üretim' WHEN 10 THEN N'Demirbaş' WHEN 15 THEN N'Mobil Satış' WHEN 16 THEN N'Web Satış' WHEN 26 THEN N'CRM' WHEN 31 THEN N'Dental Klinik' WHEN 38 THEN N'Dekont' ELSE N'' END";

	/// <summary>
	/// Foreign("Borc") with DovizTuru 2, DovizTutar 100 and Borc 3500 yields 100; with DovizTuru 1
	/// it yields 3500. Column names are spliced into the SQL text, not bound as parameters.
	/// </summary>
	internal static string Foreign(string side, string currency = "DovizTuru", string amount = "DovizTutar")
	{
		return $"CASE WHEN h.[{amount}] IS NULL OR h.[{currency}] IS NULL OR h.[{currency}]=1 THEN COALESCE(h.[{side}],0) WHEN h.[{side}]>0 THEN h.[{amount}] ELSE 0 END";
	}
}
