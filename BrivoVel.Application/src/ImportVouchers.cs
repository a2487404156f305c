/*
 * Adds up the amounts of linked import order lines and writes six header totals, in local and
 * foreign currency, into the given dictionary. Every line needs a nonzero rate, a Net and a
 * DovizGenelTutar, or ArgumentException is thrown before any total is written. An empty sequence
 * writes six zeros.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace BrivoVel.Application;

/*
 * Türkçe notlar: Bağlı ithalat siparişi satırlarından fiş başlık toplamlarını hesaplıyor.
*/
public static class ImportVouchers {

    public const string Program = "22-2-2";

    /// <summary>View'a yazılabilen import başlık toplamlarını satırlardan hesaplar.</summary>
    public static void ApplyTotals(Dictionary<string, object> values, IEnumerable<Dictionary<string, object>> lines) {
        decimal net = 0, kdv = 0, gen = 0, dNet = 0, dKdv = 0, dGen = 0;
        foreach (Dictionary<string, object> r in lines) {
            decimal? rate = ReadDecimal(r, "DovizKuru");
            decimal? n = ReadDecimal(r, "Net");
            decimal? gdoviz = ReadDecimal(r, "DovizGenelTutar");
            // Kdv and GenelTutar may be absent and count as 0, but these three may not, because
            // the rate is a divisor below.
            if (rate == null || rate == 0 || n == null || gdoviz == null)
                throw new ArgumentException("Bağlı ithalat siparişinde döviz kuru, Net veya Dövizli Genel Tutar eksik/geçersiz. Siparişi düzeltip fişi yeniden açın.");
            net += n.Value;
            kdv += ReadDecimal(r, "Kdv") ?? 0;
            gen += ReadDecimal(r, "GenelTutar") ?? 0;
            // For example, Net 1000 at rate 20 adds 50, while DovizGenelTutar below is added as
            // is, without division.
            dNet += n.Value / rate.Value;
            dKdv += (ReadDecimal(r, "Kdv") ?? 0) / rate.Value;
            dGen += gdoviz.Value;
        }
        values["NetTutar"] = net;
        values["KdvTutar"] = kdv;
        values["GenelTutar"] = gen;
        values["DovizliNetTutar"] = dNet;
        values["DovizliKdvTutar"] = dKdv;
        values["DovizliGenelTutar"] = dGen;
    }

    /// <summary>
    /// A missing key, null and DBNull all give null, and a value Convert cannot turn into a decimal
    /// throws.
    /// </summary>
    internal static decimal? ReadDecimal(Dictionary<string, object> r, string field) {
        object v = r.GetValueOrDefault(field);
        return v is null or DBNull ? null : Convert.ToDecimal(r[field]);
    }

}
