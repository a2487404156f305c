/*
 * Rewrites one known stock query so that its repeated per-row sum subquery is computed once
 * through an OUTER APPLY, and returns any other SQL unchanged. Prepare(string) compares the input
 * with FinancialStock, ignoring whitespace layout and case, then applies three regex rewrites in
 * order. Prepare(XDocument) applies this in place to the text of every element whose local name is
 * Sql.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Quantum.ReportDesigner {
    public static class DashboardRuntimeQueries {
        public const string FinancialStock = "select *,\r\n[Bakiye]=(select sum (AnaMiktari*GirisCikisKodu ) from BelgeDetaylari\r\nwhere MalzemeId=Mal.MalzemeId ),\r\n[BakiyeTutariSonAlis]=((select sum (AnaMiktari*GirisCikisKodu )\r\nfrom BelgeDetaylari where MalzemeId=Mal.MalzemeId ) *\r\n(select Top 1 (Net / AnaMiktari) from BelgeDetaylari where\r\nTuru in (1,26) and MalzemeId=Mal.MalzemeId ORder by Tarih Desc)),\r\n[BakiyeTutariSatisFiyati]=((select sum (AnaMiktari*GirisCikisKodu )\r\nfrom BelgeDetaylari where MalzemeId=Mal.MalzemeId ) *\r\n(select top 1 Fiyat from Fiyatlar where BaslangicTarihi <=GETDATE ()\r\nand BitisTarihi >=GETDATE ()\r\nand Aktif =1 and Turu =1 and MalzemeId =Mal.MalzemeId))\r\nfrom Malzemeler Mal\r\nwhere SirketKodu =@Parametre1 and Aktif=1 and Turu not in(4,5,6)";
        /// <summary>
        /// Collapses each whitespace run to one space and trims, so differing line breaks or
        /// indentation still count as the same query.
        /// </summary>
        static string Canonical(string sql) {
            return Regex.Replace(sql, @"\s+", " ").Trim();
        }
        public static string Prepare(string sql) {
            if(!string.Equals(Canonical(sql), Canonical(FinancialStock), StringComparison.OrdinalIgnoreCase)) return sql;
            // Replaces both copies of the sum subquery with a reference to the Balance column of
            // the QuantumStock alias added below.
            string result = Regex.Replace(
                sql,
                @"\(select\s+sum\s*\(AnaMiktari\*GirisCikisKodu\s*\)\s+from\s+BelgeDetaylari\s+where\s+MalzemeId=Mal\.MalzemeId\s*\)",
                "[QuantumStock].[Balance]",
                RegexOptions.IgnoreCase);
            // Anchored at the start so only the outer select is narrowed to Mal's columns, keeping
            // the applied Balance column out of the result set.
            result = Regex.Replace(result, @"^\s*select\s+\*", "select Mal.*", RegexOptions.IgnoreCase);
            // Only the outer from clause matches, since the inner subqueries read from
            // BelgeDetaylari.
            return Regex.Replace(
                result,
                @"from\s+Malzemeler\s+Mal\s+where",
                "from Malzemeler Mal OUTER APPLY (SELECT SUM(AnaMiktari*GirisCikisKodu) AS Balance FROM BelgeDetaylari WHERE MalzemeId=Mal.MalzemeId) QuantumStock where",
                RegexOptions.IgnoreCase);
        }
        public static void Prepare(XDocument document) {
            // Matching on LocalName finds Sql elements at any depth and in any namespace.
            foreach(XElement element in document.Descendants().Where(x => x.Name.LocalName == "Sql"))
                element.Value = Prepare(element.Value);
        }
    }
}
