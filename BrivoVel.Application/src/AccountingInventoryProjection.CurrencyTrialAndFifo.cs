/*
 * Builds report tables and cost figures from ledger and stock movement data. CurrencyTrial sums
 * raw debit and credit rows per detail code, converting each row with a rate from CurrencyRate. It
 * then rolls those sums up onto the company's chart of accounts and applies the code-range,
 * exclusion, movement and level filters. SourceFifo computes a weighted unit cost for on-hand
 * stock by walking receipts from newest to oldest. The two static helpers price each receipt line
 * with its reflected costs. Every database read goes through a context taken from data inside a
 * using block, so each call opens and disposes its own context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrivoVel.Application
{
    /// <summary>
    /// LINQ-to-Objects parity projections for accounting and inventory reports.
    /// The caller owns a captured snapshot; this service never reads ambient state.
    /// </summary>
    public sealed partial class AccountingInventoryProjection
    {
        /// <summary>
        /// Returns one row per account, sorted active flag first and then account code; bad or
        /// missing cell values count as zero instead of failing the report.
        /// </summary>
        public DataTable CurrencyTrial(DataTable tabloHam, int hedefDovizTuru, int seviye, bool hareketFiltre, string kodBas, string kodBit, string[] haricKodlar)
        {
            // Running totals keyed by KoduDet; rows with the same code are merged in the first
            // pass, so the account loop only walks distinct codes.
            var bakiyeToplam = new Dictionary<string, (decimal Borc, decimal Alacak, decimal DovizBorc, decimal DovizAlacak)>();
            // DovizTutariHam is optional; when the column is absent every foreign amount stays
            // zero.
            bool adaptedForeignAmountExists = tabloHam.Columns.Contains("DovizTutariHam");

            foreach (DataRow dr in tabloHam.Rows)
            {
                // Rows with a null or empty detail code are dropped before any parsing.
                var kodu = dr["KoduDet"] != DBNull.Value ? dr["KoduDet"].ToString() : "";
                if (String.IsNullOrEmpty(kodu)) continue;

                // A value that cannot be converted leaves the amount at zero rather than aborting
                // the whole table.
                decimal borcHam = 0; try { borcHam = dr["BorcHam"] != DBNull.Value ? Convert.ToDecimal(dr["BorcHam"]) : 0; } catch { }
                decimal alacakHam = 0; try { alacakHam = dr["AlacakHam"] != DBNull.Value ? Convert.ToDecimal(dr["AlacakHam"]) : 0; } catch { }
                decimal dovizTutari = 0;
                if (adaptedForeignAmountExists) {
                    try { dovizTutari = dr["DovizTutariHam"] != DBNull.Value ? Convert.ToDecimal(dr["DovizTutariHam"]) : 0; } catch { }
                }
                // A missing or unreadable date falls back to today, which then decides which rate
                // is looked up.
                DateTime tarih = DateTime.Today; try { tarih = dr["Tarih"] != DBNull.Value ? Convert.ToDateTime(dr["Tarih"]) : DateTime.Today; } catch { }

                // Target currency 1 needs no lookup; any other looks back at most 10 days, and a
                // rate of 0 (none found) is replaced by 1 so the division below cannot fail.
                decimal kurDegeri = hedefDovizTuru == 1 ? 1 : CurrencyRate(tarih, hedefDovizTuru, 10);
                if (kurDegeri == 0) kurDegeri = 1;
                // Amounts are multiplied by the inverse rate, e.g. rate 32 gives 0.03125, so a
                // debit of 1000 becomes 31.25.
                decimal tersKur = 1 / kurDegeri;

                // Each row is rounded to 6 decimals before it is added, so totals are sums of
                // rounded values.
                decimal borcConv = Math.Round(borcHam * tersKur, 6);
                decimal alacakConv = Math.Round(alacakHam * tersKur, 6);
                // The single foreign amount is booked to whichever side has a positive raw amount;
                // if both sides are positive it counts on both.
                decimal dovBorc = borcHam > 0 ? dovizTutari : 0;
                decimal dovAlacak = alacakHam > 0 ? dovizTutari : 0;
                decimal dovBorcConv = Math.Round(dovBorc * tersKur, 6);
                decimal dovAlacakConv = Math.Round(dovAlacak * tersKur, 6);

                // The first row for a code seeds a zero tuple; tuples are values, so the sum is
                // written back into the dictionary.
                if (!bakiyeToplam.ContainsKey(kodu))
                    bakiyeToplam[kodu] = (0, 0, 0, 0);

                var t = bakiyeToplam[kodu];
                bakiyeToplam[kodu] = (t.Borc + borcConv, t.Alacak + alacakConv, t.DovizBorc + dovBorcConv, t.DovizAlacak + dovAlacakConv);
            }

            // The context is disposed when the block ends, after the account table has been fully
            // built.
            using (var context = data)
            {
                // Only accounts whose SirketKodu equals company are read; the whole list is kept
                // in memory for the roll-up and the child counts.
                var hesapListe = context.MuhasebeHesapPlani
                    .Where(h => h.SirketKodu == company)
                    .Select(h => new {
                        Aktif = h.Aktif,
                        Kod = h.Kod,
                        Adi = h.Adi,
                        NameEnglish = h.NameEnglish,
                        OzelKodu = h.OzelKodu,
                        AnaHesap = h.AnaHesap,
                        Seviye = h.Kod.Length == 1 ? -2 : h.Kod.Length == 2 ? -1 : 0
                    }).ToList();

                // Column order here must match the argument order of kt.Rows.Add below.
                DataTable kt = new DataTable();
                kt.Columns.Add("Aktif", typeof(int));
                kt.Columns.Add("HesapKodu", typeof(string));
                kt.Columns.Add("HesapAdi", typeof(string));
                kt.Columns.Add("Seviye", typeof(int));
                kt.Columns.Add("OzelKodu", typeof(object));
                kt.Columns.Add("AnaHesap", typeof(object));
                kt.Columns.Add("Borc", typeof(decimal));
                kt.Columns.Add("Alacak", typeof(decimal));
                kt.Columns.Add("BorcBakiyesi", typeof(decimal));
                kt.Columns.Add("AlacakBakiyesi", typeof(decimal));
                kt.Columns.Add("Bakiye", typeof(decimal));
                kt.Columns.Add("HesapAdiEnglish", typeof(string));
                kt.Columns.Add("AltHesapSayisi", typeof(int));

                foreach (var h in hesapListe)
                {
                    decimal kendiDonemBorcu = 0, kendiDonemAlacagi = 0, kendiDonemDovizBorc = 0, kendiDonemDovizAlacak = 0;
                    // An account collects every aggregated code that SourceContains matches
                    // against its own code, so parent accounts show the totals of their detail
                    // codes.
                    foreach (var kvp in bakiyeToplam)
                    {
                        if (SourceContains(h.Kod, kvp.Key))
                        {
                            kendiDonemBorcu += kvp.Value.Borc;
                            kendiDonemAlacagi += kvp.Value.Alacak;
                            kendiDonemDovizBorc += kvp.Value.DovizBorc;
                            kendiDonemDovizAlacak += kvp.Value.DovizAlacak;
                        }
                    }

                    decimal borcBakiyesi = kendiDonemBorcu - kendiDonemAlacagi;
                    // Foreign totals are not written to the table; they only decide whether the
                    // account counts as having movement.
                    bool hareketVar = kendiDonemBorcu != 0 || kendiDonemAlacagi != 0 ||
                                      borcBakiyesi != 0 || kendiDonemDovizBorc != 0 || kendiDonemDovizAlacak != 0;

                    if (hareketFiltre && !hareketVar) continue;
                    // With both bounds set, codes outside [kodBas, kodBit] are dropped using
                    // string.CompareTo, which compares by current culture, not by number.
                    if (!String.IsNullOrEmpty(kodBas) && !String.IsNullOrEmpty(kodBit) &&
                        (h.Kod.CompareTo(kodBas) < 0 || h.Kod.CompareTo(kodBit) > 0)) continue;
                    // With only kodBas set, an account is kept only when SourceContains(kodBas,
                    // h.Kod) holds; with only kodBit set, no code filter applies.
                    if (!String.IsNullOrEmpty(kodBas) && String.IsNullOrEmpty(kodBit) &&
                        !SourceContains(kodBas, h.Kod)) continue;
                    // Exclusions must match the account code exactly.
                    if (haricKodlar != null && haricKodlar.Any(hk => hk == h.Kod)) continue;

                    // Level is -2 for one-character codes and -1 for two-character codes;
                    // otherwise it is the count of non-digit characters, e.g. "120.01.001" has two
                    // dots and gives 2, and "100" gives 0.
                    int seviyeOut = 0;
                    if (h.Kod.Length == 1) seviyeOut = -2;
                    else if (h.Kod.Length == 2) seviyeOut = -1;
                    else seviyeOut = Regex.Replace(h.Kod, "[0-9]", "").Length;

                    // A positive seviye drops deeper accounts, and the negative top levels always
                    // pass; zero or less disables the level filter.
                    if (seviye > 0 && seviyeOut > seviye) continue;

                    // The signed balance is split into one side, e.g. debit 500 and credit 800
                    // give Bakiye -300, AlacakBakiyesi 300 and BorcBakiyesi 0.
                    decimal borcBakiye = kendiDonemBorcu - kendiDonemAlacagi;
                    decimal borcBakiyesiOut = borcBakiye > 0 ? Math.Abs(borcBakiye) : 0;
                    decimal alacakBakiyesiOut = borcBakiye < 0 ? Math.Abs(borcBakiye) : 0;
                    // Children are counted across the whole company list, including accounts that
                    // were filtered out of this table.
                    int altHesapSayisi = hesapListe.Count(x => x.AnaHesap == h.Kod);

                    // Any Aktif value other than true is written as 0.
                    kt.Rows.Add(
                        h.Aktif == true ? 1 : 0,
                        h.Kod ?? "",
                        h.Adi ?? "",
                        seviyeOut,
                        h.OzelKodu,
                        h.AnaHesap,
                        kendiDonemBorcu,
                        kendiDonemAlacagi,
                        borcBakiyesiOut,
                        alacakBakiyesiOut,
                        borcBakiye,
                        h.NameEnglish ?? "",
                        altHesapSayisi
                    );
                }

                // ToTable copies the view into a new table, so rows come back in this order.
                kt.DefaultView.Sort = "Aktif ASC, HesapKodu ASC";
                return kt.DefaultView.ToTable();
            }
        }

        /// <summary>
        /// Returns the buying rate of the currency for the date, 1 for base currencies, or 0 when
        /// no usable rate exists.
        /// </summary>
        public decimal CurrencyRate(DateTime tarih, int dovizturu, int maxgeritarih)
        {
            // Currency codes 1 and below are treated as the base and need no lookup.
            if (dovizturu <= 1) return 1;
            if (maxgeritarih < 0) maxgeritarih = 0;
            // Dates too close to DateTime.MinValue would make the AddDays(-2) and
            // AddDays(-maxgeritarih) calls below throw, so those dates return 0 first.
            if (tarih < DateTime.MinValue.AddDays(maxgeritarih + 2)) return 0;

            using (var context = data)
            {
                // A currency whose KurDovizTuru is 1 is quoted at 1; an unknown currency (null)
                // continues to the rate table.
                var doviz = context.Dovizturleri.Where(kur => kur.DovizTuru == dovizturu).FirstOrDefault();
                if (doviz?.KurDovizTuru == 1) return 1;

                // The first lookup needs an exact Tarih match, time component included.
                var kur = context.DovizKurlari
                    .Where(k => k.DovizTuru == dovizturu && k.Tarih == tarih)
                    .FirstOrDefault();

                if (kur != null) {
                    // A null AlisKuru makes .Value throw, which is reported as 0.
                    try { return kur.AlisKuru.Value; } catch { return 0; }
                }

                // Weekends only try the preceding Friday (Saturday minus 1 day, Sunday minus 2)
                // and never use the look-back window.
                if (tarih.DayOfWeek == DayOfWeek.Saturday) {
                    var yenitarih = tarih.AddDays(-1);
                    kur = context.DovizKurlari
                        .Where(k => k.DovizTuru == dovizturu && k.Tarih == yenitarih)
                        .FirstOrDefault();
                    if (kur != null) {
                        try { return kur.AlisKuru.Value; } catch { return 0; }
                    }
                    return 0;
                } else if (tarih.DayOfWeek == DayOfWeek.Sunday) {
                    var yenitarih = tarih.AddDays(-2);
                    kur = context.DovizKurlari
                        .Where(k => k.DovizTuru == dovizturu && k.Tarih == yenitarih)
                        .FirstOrDefault();
                    if (kur != null) {
                        try { return kur.AlisKuru.Value; } catch { return 0; }
                    }
                    return 0;
                }

                // Weekdays take the latest rate in the half-open window (tarih - maxgeritarih,
                // tarih], e.g. with 10 days on the 15th, dates after the 5th up to the 15th.
                var yenitarih2 = tarih.AddDays(maxgeritarih * -1);
                var gecmisKur = context.DovizKurlari
                    .Where(k => k.DovizTuru == dovizturu && k.Tarih > yenitarih2 && k.Tarih <= tarih)
                    .OrderByDescending(x => x.Tarih)
                    .FirstOrDefault();

                if (gecmisKur != null) {
                    try { return gecmisKur.AlisKuru.Value; } catch { return 0; }
                }
                return 0;
            }
        }

        /// <summary>
        /// Source FIFO cost.
        /// </summary>
        public decimal SourceFifo(int malzemeid, DateTime SonHareketTarihi, string ambarkodu, string bolumkodu, bool sadecealimfaturalarindanhesapla)
        {
            // Example: 15 on hand; the newest receipt has 10 units costing 1000, the next 20 units
            // at 90 each. Result is (1000 + 90 * 5) / 15, about 96.67.
            decimal maliyet = 0;
            try
            {
                decimal toplamMiktar = 0;
                // The cut-off is moved to 23:59:59 so movements made during the last day are
                // included.
                SonHareketTarihi = SonHareketTarihi.Date.AddHours(23).AddMinutes(59).AddSeconds(59);

                using (var context = data)
                {
                    decimal miktar = 0;
                    // The on-hand quantity is the sum of AnaMiktari times GirisCikisKodu; a row
                    // with a null quantity yields null, its cast throws and the row is skipped.
                    var stokBakiyeleri = context.MaterialMovements(malzemeid)
                        .Where(stokbakiye => stokbakiye.MalzemeId == malzemeid && stokbakiye.SirketKodu == company
                            && stokbakiye.Tarih <= SonHareketTarihi);
                    // Empty or null department and warehouse codes mean no filter on that field.
                    if (bolumkodu != null && bolumkodu != "")
                        stokBakiyeleri = stokBakiyeleri.Where(har => har.BolumKodu == bolumkodu);
                    if (ambarkodu != null && ambarkodu != "")
                        stokBakiyeleri = stokBakiyeleri.Where(har => har.AmbarKodu == ambarkodu);
                    foreach (BelgeDetaylari har in stokBakiyeleri)
                    {
                        try { miktar = miktar + (decimal)(har.AnaMiktari * (decimal?)har.GirisCikisKodu); } catch { }
                    }
                    // The total is saved because miktar is consumed by the receipt walk and ends
                    // at the uncovered remainder.
                    toplamMiktar = miktar;

                    // The second query reads only movements with GirisCikisKodu 1, under the same
                    // company, date, department and warehouse filters.
                    var stokList = context.MaterialMovements(malzemeid)
                        .Where(stokbakiye => stokbakiye.MalzemeId == malzemeid && stokbakiye.SirketKodu == company
                            && (int?)stokbakiye.GirisCikisKodu == 1
                            && stokbakiye.Tarih <= SonHareketTarihi);
                    if (bolumkodu != null && bolumkodu != "")
                        stokList = stokList.Where(har => har.BolumKodu == bolumkodu);
                    if (ambarkodu != null && ambarkodu != "")
                        stokList = stokList.Where(har => har.AmbarKodu == ambarkodu);
                    // Newest receipts come first, so the cost reflects the most recent purchases
                    // covering the current stock.
                    var stokList2 = stokList.OrderByDescending(har => har.Tarih);

                    foreach (BelgeDetaylari har in stokList2)
                    {
                        decimal anamiktari = 0;
                        try { anamiktari = har.AnaMiktari.Value; } catch { }

                        // In this mode only rows with Turu 1 consume quantity; other receipts are
                        // passed over.
                        if (sadecealimfaturalarindanhesapla)
                        {
                            if (har.Turu == 1)
                            {
                                if (miktar > 0)
                                {
                                    // A receipt that fits whole adds its full cost including
                                    // reflected charges.
                                    if (miktar >= anamiktari)
                                    {
                                        miktar = miktar - anamiktari;
                                        maliyet = maliyet + BelgeDetayMasrafDahilTutar(har);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // The receipt that covers only part of the remainder
                                            // is priced per unit for just that remainder, and the
                                            // walk then stops consuming.
                                            maliyet = maliyet + (BelgeDetayMasrafDahilBrmFiyat(har) * miktar);
                                        }
                                        catch { }
                                        miktar = 0;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (miktar > 0)
                            {
                                if (miktar >= anamiktari)
                                {
                                    miktar = miktar - anamiktari;
                                    maliyet = maliyet + BelgeDetayMasrafDahilTutar(har);
                                }
                                else
                                {
                                    try
                                    {
                                        maliyet = maliyet + (BelgeDetayMasrafDahilBrmFiyat(har) * miktar);
                                    }
                                    catch { }
                                    miktar = 0;
                                }
                            }
                        }
                    }
                }

                // Total cost becomes an average unit cost; zero on-hand quantity throws
                // DivideByZeroException and gives 0.
                try { maliyet = maliyet / toplamMiktar; } catch { maliyet = 0; }
            }
            catch { }
            return maliyet;
        }

        /// <summary>
        /// Line cost is Net plus the reflected warehouse, expense and foreign trade charges, minus
        /// the reflected price-difference service income; null parts count as zero.
        /// </summary>
        public static decimal BelgeDetayMasrafDahilTutar(BelgeDetaylari har)
        {
            if (har == null) return 0;
            decimal maliyet = 0;
            try { maliyet = maliyet + har.Net.GetValueOrDefault(); } catch { }
            try { maliyet = maliyet + har.YansiyanAntrepoMasraflariNet.GetValueOrDefault(); } catch { }
            try { maliyet = maliyet + har.YansiyanGiderlerNet.GetValueOrDefault(); } catch { }
            try { maliyet = maliyet + har.YansiyanDisTicaretMasraflari.GetValueOrDefault(); } catch { }
            try { maliyet = maliyet - har.YansiyanFiyatFarkiHizmetBedeliGelirleri.GetValueOrDefault(); } catch { }
            return maliyet;
        }

        /// <summary>
        /// Unit cost with charges; a null or zero quantity returns 0 before any division.
        /// </summary>
        public static decimal BelgeDetayMasrafDahilBrmFiyat(BelgeDetaylari har)
        {
            if (har == null) return 0;
            decimal miktar = 0;
            try { miktar = har.AnaMiktari.GetValueOrDefault(); } catch { }
            if (miktar == 0) return 0;

            decimal maliyet = 0;
            // Net is spread over the quantity, e.g. Net 1000 over 10 units gives 100.
            try { maliyet = har.Net.GetValueOrDefault() / miktar; } catch { }
            try
            {
                // A stored per-unit charge wins; otherwise the total charge is divided by the
                // quantity, e.g. 50 over 10 adds 5.
                if (har.YansiyanAntrepoMasraflariFiyat != null) maliyet = maliyet + har.YansiyanAntrepoMasraflariFiyat.Value;
                else if (har.YansiyanAntrepoMasraflariNet != null) maliyet = maliyet + (har.YansiyanAntrepoMasraflariNet.Value / miktar);
            }
            catch { }
            try
            {
                if (har.YansiyanGiderlerNetFiyat != null) maliyet = maliyet + har.YansiyanGiderlerNetFiyat.Value;
                else if (har.YansiyanGiderlerNet != null) maliyet = maliyet + (har.YansiyanGiderlerNet.Value / miktar);
            }
            catch { }
            try
            {
                if (har.YansiyanDisTicaretMasraflariFiyat != null) maliyet = maliyet + har.YansiyanDisTicaretMasraflariFiyat.Value;
                else if (har.YansiyanDisTicaretMasraflari != null) maliyet = maliyet + (har.YansiyanDisTicaretMasraflari.Value / miktar);
            }
            catch { }
            try
            {
                // The price-difference service income is subtracted with the same per-unit-first
                // rule.
                if (har.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat != null) maliyet = maliyet - har.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat.Value;
                else if (har.YansiyanFiyatFarkiHizmetBedeliGelirleri != null) maliyet = maliyet - (har.YansiyanFiyatFarkiHizmetBedeliGelirleri.Value / miktar);
            }
            catch { }
            return maliyet;
        }
    }
}
