/*
 * Computes instrument risk on a customer row, checks the filter and turns row columns into a
 * textual health analysis and a status label. Analysis and Status read the KalanRisk and
 * RiskLimiti values that ApplyInstrumentRisk writes. They share the 45- and 90-day thresholds, so
 * the labels stay consistent with the messages.
 */
namespace BrivoVel.Application;
public sealed record CustomerHealthFilter(int SalespersonId = 0, string GroupCode = "", string CodeFrom = "", string CodeTo = "", bool ActiveOnly = true);
/// <summary>Müşteri sağlığı tablosunun iş kuralları.</summary>
public static class CustomerHealthRules
{
    /// <summary>
    /// The row must already contain AcikBakiye, IrsaliyeRiski and RiskLimiti, which are read
    /// through the indexer. A null value counts as 0.
    /// </summary>
    public static void ApplyInstrumentRisk(IDictionary<string, object?> row, decimal cheque, decimal note)
    {
        // Amounts are rounded to cents away from zero (1.005 becomes 1.01) before being summed, so
        // the stored risk matches the shown figures.
        cheque = Math.Round(cheque, 2, MidpointRounding.AwayFromZero);
        note = Math.Round(note, 2, MidpointRounding.AwayFromZero);
        row["CekRiski"] = cheque; row["SenetRiski"] = note;
        decimal risk = Convert.ToDecimal(row["AcikBakiye"] ?? 0) + cheque + note + Convert.ToDecimal(row["IrsaliyeRiski"] ?? 0);
        // A negative KalanRisk means the limit is exceeded. For example, limit 10000 and risk
        // 12000 give -2000.
        row["RiskToplami"] = risk; row["KalanRisk"] = Convert.ToDecimal(row["RiskLimiti"] ?? 0) - risk;
    }
    /// <summary>Filtrenin negatif satış temsilcisi, boş (null) ya da 100 karakterden uzun metin almasını önler.</summary>
    public static void Validate(CustomerHealthFilter f) { if (f.SalespersonId < 0 || f.GroupCode is null || f.CodeFrom is null || f.CodeTo is null || f.GroupCode.Length > 100 || f.CodeFrom.Length > 100 || f.CodeTo.Length > 100) throw new ArgumentException("Müşteri sağlığı filtreleri geçersiz."); }
    /// <summary>
    /// These readers return 0 or null for a missing key, null, DBNull or an unconvertible value,
    /// because every exception is swallowed.
    /// </summary>
    private static decimal SatirDecimal(IReadOnlyDictionary<string, object?> satir, string kolon) { try { return satir[kolon] is null or DBNull ? 0m : Convert.ToDecimal(satir[kolon]); } catch { return 0m; } }
    private static int SatirInt(IReadOnlyDictionary<string, object?> satir, string kolon) { try { return satir[kolon] is null or DBNull ? 0 : Convert.ToInt32(satir[kolon]); } catch { return 0; } }
    private static DateTime? SatirTarih(IReadOnlyDictionary<string, object?> satir, string kolon) { try { return satir[kolon] is null or DBNull ? null : Convert.ToDateTime(satir[kolon]); } catch { return null; } }
    public static string Analysis(IReadOnlyDictionary<string, object?> satir, DateTime today)
    {
        var list = new List<string>();
        decimal ciro = SatirDecimal(satir, "ToplamCiroKdvsiz");
        decimal tahsilat = SatirDecimal(satir, "ToplamTahsilat");
        decimal acikBakiye = SatirDecimal(satir, "AcikBakiye");
        decimal kalanRisk = SatirDecimal(satir, "KalanRisk");
        decimal limit = SatirDecimal(satir, "RiskLimiti");
        int gun = SatirInt(satir, "AcikBakiyeGun");
        int hareketsiz = SatirInt(satir, "HareketsizGun");
        DateTime? ilkCari = SatirTarih(satir, "CariKayitTarihi");
        DateTime? sonSatis = SatirTarih(satir, "SonSatisTarihi");
        DateTime? sonTeklif = SatirTarih(satir, "SonTeklifTarihi");
        DateTime? sonZiyaret = SatirTarih(satir, "SonZiyaretTarihi");
        DateTime? ilkHareket = SatirTarih(satir, "IlkHareketTarihi");
        // "Never moved" requires both the first-movement date and the last-sale date to be absent.
        bool hareketSyok = ilkHareket is null && sonSatis is null;
        // The inactivity messages are exclusive. For example, 60 days yields only the
        // slowed-rhythm message.
        if (hareketSyok) list.Add("Hiç hareketsiz.");
        else if (hareketsiz >= 90) list.Add(hareketsiz + " gündür hareketsiz.");
        else if (hareketsiz >= 45) list.Add("Satış ritmi yavaşlamış (" + hareketsiz + " gün).");
        // Fits a customer with no revenue and no movement who registered at most 90 days before
        // today.
        if (ciro <= 0 && hareketSyok && ilkCari is not null && (today - ilkCari.Value.Date).TotalDays <= 90) list.Add("Yeni kayıt, henüz hareket yok.");
        if (acikBakiye > 0 && gun >= 90) list.Add("Açık bakiye " + gun + " gündür kapanmamış, tahsilat riski yüksek.");
        else if (acikBakiye > 0 && gun >= 45) list.Add("Açık bakiye yaşlanıyor (" + gun + " gün).");
        // A limit of 0 disables the limit check.
        if (limit > 0 && kalanRisk < 0) list.Add("Risk limiti aşılmış.");
        // For example, revenue 1000, collections 400 and an open balance of 600 trigger this
        // message, since 400 is below 500.
        if (ciro > 0 && tahsilat < ciro * 0.5m && acikBakiye > 0) list.Add("Tahsilat, cironun gerisinde.");
        // Flags an offer dated after the last sale, or any offer when there has been no sale.
        if (sonTeklif is not null && (sonSatis is null || sonTeklif.Value.Date > sonSatis.Value.Date)) list.Add("Açık/son teklif satışa dönmemiş, takip edilmeli.");
        // A visit is suggested only when there is no visit in the last 60 days and the customer is
        // also idle for at least 45 days or has no revenue.
        if (sonZiyaret is null || (today - sonZiyaret.Value.Date).TotalDays >= 60) if (hareketsiz >= 45 || ciro <= 0) list.Add("Ziyaret önerilir.");
        // When no message applies, "healthy" needs positive revenue and both day counts under 30.
        // Otherwise the standard text is returned.
        if (list.Count == 0) return ciro > 0 && hareketsiz < 30 && gun < 30 ? "Düzenli çalışan, sağlıklı müşteri." : "Standart takip yeterli.";
        return string.Join(" ", list);
    }
    public static string Status(IReadOnlyDictionary<string, object?> satir)
    {
        decimal acik = SatirDecimal(satir, "AcikBakiye"); decimal kalan = SatirDecimal(satir, "KalanRisk"); decimal limit = SatirDecimal(satir, "RiskLimiti");
        int gun = SatirInt(satir, "AcikBakiyeGun"); int hareket = SatirInt(satir, "HareketsizGun"); DateTime? sonSatis = SatirTarih(satir, "SonSatisTarihi");
        bool hic = SatirTarih(satir, "IlkHareketTarihi") is null && sonSatis is null;
        // The first matching tier wins. For example, 50 idle days with no open balance falls
        // through to "Dikkat".
        if (hic || hareket >= 90 || (limit > 0 && kalan < 0) || (acik > 0 && gun >= 90)) return "Riskli";
        if (hareket >= 45 || (acik > 0 && gun >= 45)) return "Dikkat";
        return "Sağlıklı";
    }
}
