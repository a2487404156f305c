/*
 * Builds the SQL text for sales reports over two line sources: document lines joined to Belgeler
 * headers, and to MalzemeFisleri slips. Source combines the join from From with the filters from
 * Eligible into one UNION ALL query. Shape gives the same default columns with no rows.
 * DispatchHeaderCte regroups those lines into per-document headers, and AlignDispatch rewrites
 * stored report queries to read from these CTEs in place of the base tables. AllowHidden decides
 * whether hidden documents may pass Eligible's filter.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class SalesReportSql
{
    /// <summary>
    /// Line columns come from h and header fields from b. The header fields get Report* aliases so
    /// that DispatchHeaderCte can regroup lines by document without another join.
    /// </summary>
    const string Projection = "SELECT h.ID,h.BelgeId,h.Turu,h.SirketKodu,h.Tarih,h.GirisCikisKodu,h.MalzemeId,h.Net,h.GenelTutar,h.Kdv,h.Brut,h.Miktar,h.AnaMiktari,h.Emanet,h.EmanetSevkId,h.DovizTuru,h.DovizKuru,h.DovizGenelTutar,b.Tarih ReportDate,b.CariId ReportCustomer,b.PlasiyerId ReportSalesperson,b.No ReportNo,b.BelgeNo ReportDocumentNo";
    /// <summary>
    /// Starts with a comma, so it must be appended to an existing WITH list, and #SDC_ReportLines
    /// must already hold the lines. A NULL currency counts as 1. A document whose lines carry more
    /// than one currency gets DovizTuru -1 and a NULL DovizGenelToplam, because that CASE has no
    /// ELSE. Net flips the line sign and flips it again for types 3 and 13. For example, a line
    /// with Net 100 and GirisCikisKodu -1 adds 100, or -100 under type 3.
    /// </summary>
    internal const string DispatchHeaderCte = ",SalesReportLines AS (SELECT * FROM #SDC_ReportLines),\r\nSalesReportHeaders AS (\r\n SELECT BelgeId,Turu,SirketKodu,0 Durumu,ReportDate Tarih,ReportNo No,ReportDocumentNo BelgeNo,\r\n  ReportSalesperson PlasiyerId,ReportCustomer CariId,\r\n  CASE WHEN COUNT(DISTINCT ISNULL(DovizTuru,1))=1 THEN MAX(ISNULL(DovizTuru,1)) ELSE -1 END DovizTuru,\r\n  SUM(Net*GirisCikisKodu*-1)*CASE WHEN Turu IN(3,13) THEN -1 ELSE 1 END Net,\r\n  CASE WHEN COUNT(DISTINCT ISNULL(DovizTuru,1))=1 THEN SUM(DovizGenelTutar*GirisCikisKodu*-1)*CASE WHEN Turu IN(3,13) THEN -1 ELSE 1 END END DovizGenelToplam\r\n FROM SalesReportLines\r\n GROUP BY BelgeId,Turu,SirketKodu,ReportDate,ReportNo,ReportDocumentNo,ReportSalesperson,ReportCustomer\r\n)";

    /// <summary>
    /// Both branches carry WHERE 1=0, so the result has no rows but has the column names and union
    /// types of the default projection used by Source.
    /// </summary>
    internal static string Shape => Projection + " " +
        From("Belgeler", "BelgeId", "b", "h", "m") + " WHERE 1=0 UNION ALL " +
        Projection + " " +
        From("MalzemeFisleri", "Id", "b", "h", "m") + " WHERE 1=0";

    /// <summary>
    /// Both joins also match SirketKodu. A line whose material row is missing in the same company
    /// drops out of the result.
    /// </summary>
    internal static string From(string table, string id, string header, string line, string material) => $"FROM dbo.BelgeDetaylari {line} JOIN dbo.{table} {header} ON {line}.BelgeId={header}.{id} AND {header}.SirketKodu={line}.SirketKodu JOIN dbo.Malzemeler {material} ON {line}.MalzemeId={material}.MalzemeId AND {material}.SirketKodu={line}.SirketKodu";

    internal static string Eligible(string h, string l, string m, string types, string materialScope, string headerScope, string customerScope, string department, bool allowHidden) => $@"{l}.Turu IN ({types}) AND {l}.GirisCikisKodu<>0 AND {h}.Durumu=0 AND {l}.SirketKodu=@company
AND ({m}.RaporlardaGizle=0 OR {m}.RaporlardaGizle IS NULL)
AND ({materialScope}) AND ({headerScope}) AND ({department})
AND (COALESCE({h}.CariId,0)<=0 OR EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.CariId={h}.CariId AND c.SirketKodu=@company AND {customerScope}))
{(allowHidden ? "" : "AND ISNULL(" + h + ".GizliBelge,0)=0")}";

    internal static string Source(SqlCommand command, CustomerAccess access, bool allowHidden, string? projection = null)
    {
        string material = SqlAccessScope.Material(command, access, "m");
        string header = SqlAccessScope.Material(command, access, "b");
        string customer = SqlAccessScope.Customer(command, access, "c");
        // An unrestricted access passes every department. A restricted access with no departments
        // matches nothing. Otherwise the header and the line must both sit in a listed department.
        string department = access.Unrestricted ? "1=1" : access.Departments.Count == 0 ? "1=0" :
            "b.BolumKodu IN(" + string.Join(',', access.Departments.Select((_, i) => "@dept" + i).ToArray()) + ") AND h.BolumKodu IN(" + string.Join(',', access.Departments.Select((_, i) => "@dept" + i).ToArray()) + ")";
        string Part(string table, string id, string types) => $"{projection ?? Projection}\r\n{From(table, id, "b", "h", "m")}\r\nWHERE {Eligible("b", "h", "m", types, material, header, customer, department, allowHidden)} AND b.Tarih>=@from AND b.Tarih<@until";
        return Part("Belgeler", "BelgeId", "8,3,7,9") + " UNION ALL " + Part("MalzemeFisleri", "Id", "18,13");
    }

    internal static async Task<bool> AllowHidden(FormMenu menu, int timeout, CancellationToken ct)
    {
        // An admin returns true before any database work is done.
        if (menu.AktifKullanici.Admin) return true;
        using var database = menu.SistemBaglantisiOlustur();
        await database.OpenAsync(ct);
        var row = await SqlRowReader.Read(database, null, "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@user", timeout, ct, ("@user", menu.AktifKullanici.Id));
        // Zero rows or more than one row for the user both deny access.
        if (row.Count != 1) throw new ErpAccessDeniedException();
        // A NULL or non-boolean value counts as not allowed.
        return row[0].GetValueOrDefault("GizliBelgeKullanimi") is bool allowed && allowed;
    }

    /// <summary>
    /// Changes the given dictionary in place and returns that same instance. A name that is absent
    /// is skipped. A replacement that finds no match leaves the query as it was.
    /// </summary>
    internal static Dictionary<string, string> AlignDispatch(Dictionary<string, string> queries)
    {
        string[] names = { "SiparisAylik", "SatisAylik", "SatisKar", "Kategori", "Sektor",
            "Plasiyer", "TopMalzeme", "TopCari", "Top10CariPay", "TopFatura", "DovizOzet",
            "IlIlceToplam", "MalzemeGrupToplam", "KategoriDetay", "SatisBelgeAdet", "SatisNetToplam", "SatisNoktaSayisi", "SatisUrunSayisi",
            "AktiviteCiro", "Aktivite2", "Aktivite3" };
        foreach (string n in names)
            if (queries.TryGetValue(n, out string? q))
            {
                // This aliases the CTE as BelgeDetaylari so that existing column references still
                // resolve. It must run before the next line, which collapses the double alias for
                // queries that already used BD.
                q = q.Replace("FROM BelgeDetaylari", "FROM SalesReportLines BelgeDetaylari");
                q = q.Replace("FROM SalesReportLines BelgeDetaylari BD", "FROM SalesReportLines BD");
                // Ids from the two sources can collide. For example, Belgeler id 5 of type 8 and
                // MalzemeFisleri id 5 of type 18 become "8:5" and "18:5", so both are counted.
                q = q.Replace("COUNT(DISTINCT Belgeler.BelgeId)", "COUNT(DISTINCT CONCAT(Belgeler.Turu,':',Belgeler.BelgeId))");
                if (n == "SatisKar") q = q.Replace("SUM(ISNULL(B.Net,0)*BD.GirisCikisKodu*-1)", "SUM(ISNULL(BD.Net,0)*BD.GirisCikisKodu*-1)");
                // Header Net already includes the type flip, and the query flips it again, which
                // gives the line-level Net*GirisCikisKodu*-1. The join splits documents with mixed
                // currencies (-1) by the currency of each line.
                if (n == "DovizOzet")
                    q = q.Replace("ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END", "ISNULL(BelgeDetaylari.Net,0)*BelgeDetaylari.GirisCikisKodu*-1")
                         .Replace("ISNULL(Belgeler.DovizGenelToplam,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END", "ISNULL(BelgeDetaylari.DovizGenelTutar,0)*BelgeDetaylari.GirisCikisKodu*-1")
                         .Replace("Belgeler.DovizTuru", "BelgeDetaylari.DovizTuru")
                         .Replace("FROM SalesReportHeaders Belgeler WHERE", "FROM SalesReportHeaders Belgeler JOIN SalesReportLines BelgeDetaylari ON BelgeDetaylari.BelgeId=Belgeler.BelgeId AND BelgeDetaylari.Turu=Belgeler.Turu WHERE");
                // A document with mixed currencies shows no currency amount and a fixed label
                // instead of a currency-code lookup.
                if (n == "TopFatura")
                    q = q.Replace("[DovizTutar]=CASE WHEN", "[DovizTutar]=CASE WHEN Belgeler.DovizTuru=-1 THEN NULL WHEN")
                         .Replace("[Doviz]=(SELECT TOP 1 MerkezBankasıKodu FROM Dovizturleri WHERE Dovizturleri.DovizTuru=Belgeler.DovizTuru)", "[Doviz]=CASE WHEN Belgeler.DovizTuru=-1 THEN N'Çoklu döviz' ELSE (SELECT TOP 1 MerkezBankasıKodu FROM Dovizturleri WHERE Dovizturleri.DovizTuru=Belgeler.DovizTuru) END");
                if (n == "Aktivite2" || n == "Aktivite3") q = q.Replace("FROM Belgeler WHERE", "FROM SalesReportHeaders Belgeler WHERE");
                queries[n] = q;
            }
        return queries;
    }
}
