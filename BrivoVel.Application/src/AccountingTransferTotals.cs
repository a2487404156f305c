/*
 * Appends a grand-total row to the passed table in the current-trial and currency-trial modes and
 * returns any other table unchanged.
 */
using System;
using System.Data;
using System.Linq;

namespace BrivoVel.Application;

public static class AccountingTransferTotals
{
    public static DataTable Append(DataTable table, string mode)
    {
        if (mode is not ("current-trial" or "currency-trial"))
            return table;

        // Döviz mizanında Seviye=0 satırları, cari mizanda yalnızca yaprak satırlar
        // (Seviye>=0 ve AltHesapSayisi==0) toplanır.
        var roots = table.Rows.Cast<DataRow>()
            .Where(r => !(r["Seviye"] is DBNull) && (mode == "currency-trial" ? Convert.ToInt32(r["Seviye"]) == 0 : Convert.ToInt32(r["Seviye"]) >= 0 && Convert.ToInt32(r["AltHesapSayisi"]) == 0))
            .ToArray();
        // Only the selected rows are summed, with DBNull amounts counted as zero. Bakiye is Borc
        // minus Alacak, and AltHesapSayisi equals the table's row count including the new row.
        var total = table.NewRow();
        total["HesapAdi"] = "Genel Toplam";
        foreach (var key in new[] { "Borc", "Alacak", "BorcBakiyesi", "AlacakBakiyesi" })
            total[key] = roots.Sum(r => r[key] is DBNull ? 0m : Convert.ToDecimal(r[key]));
        total["Bakiye"] = Convert.ToDecimal(total["Borc"]) - Convert.ToDecimal(total["Alacak"]);
        total["AltHesapSayisi"] = table.Rows.Count + 1;
        table.Rows.Add(total);
        return table;
    }
}
