/*
 * Summarises one company's pre-accounting activity over a date range, read from a SummarySnapshot:
 * cash, bank, current-account, invoice, cheque/note, dekont and credit-card records. Hesapla turns
 * the range into a half-open day range and then calls one collector per module. Each collector
 * filters its source by company, status, date and the hidden-document setting, loads only the
 * columns it needs, and classifies each record as money coming in, money going out or internal.
 * Every collector appends HamSatir rows to one shared list. SonucOlustur then groups that list
 * into four DataTables and computes overall totals. The current-account and document collectors
 * run only when CariBelgelerDahil is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace BrivoVel.Application.TransactionSummary
{
    /// <summary>
    /// Ön muhasebe raporu: kasa, banka, cari, fatura, çek/senet, dekont, kredi kartı işlemlerini
    /// belirtilen tarih aralığında toplar.
    /// </summary>
    public static class OnMuhasebeIslemOzetiServisi
    {
        /// <summary>
        /// Etki labels. SonucOlustur counts only rows tagged EtkiNakit in its NakitGiren,
        /// NakitCikan and NakitNet totals. A group tagged EtkiIc always gets YonIc from YonHesapla.
        /// </summary>
        private const string EtkiNakit = "Nakit / Banka";
        private const string EtkiCari = "Cari / Belge";
        private const string EtkiIc = "Şirket İçi";

        /// <summary>
        /// Yon labels. Each collector writes one per row, and SonucOlustur recomputes one per group
        /// from summed amounts; EtkiIc and YonIc hold the same text.
        /// </summary>
        private const string YonGiren = "Şirkete Giren";
        private const string YonCikan = "Şirketten Çıkan";
        private const string YonIc = "Şirket İçi";
        private const string YonKarisik = "Karışık";

        /// <summary>
        /// gizliBelgeFiltre is passed through to GizliBelgeFiltrele (1 keeps normal rows, 2 keeps
        /// hidden rows, any other value keeps all); erp must not be null because erp.Company is
        /// read before any query.
        /// </summary>
        public static OnMuhasebeIslemOzetiSonuc Hesapla(
            SummarySnapshot erp,
            DateTime baslangic,
            DateTime bitis,
            int gizliBelgeFiltre,
            OnMuhasebeIslemOzetiSecenekler secenekler)
        {
            // A null options object is replaced by one that includes current-account documents;
            // DevirDahil keeps whatever default the options type gives it.
            secenekler ??= new OnMuhasebeIslemOzetiSecenekler
            {
                CariBelgelerDahil = true
            };

            // The start loses its time of day, and the end becomes midnight of the following day.
            // Every collector tests Tarih >= bas && Tarih < bitisSinir, so the whole last day is
            // included whatever time bitis carried.
            DateTime bas = baslangic.Date;
            DateTime bitisSinir = bitis.Date.AddDays(1);
            string sirket = erp.Company;

            // Shared accumulator filled by every collector; insertion order matters only for ties,
            // because SonucOlustur uses stable ordering.
            var ham = new List<HamSatir>();

            // Only the cash and bank collectors use these names; every other module writes "TRY"
            // directly.
            var dovizAdlari = DovizAdlariniAl(erp);

            // Cash and bank rows are always collected, even when CariBelgelerDahil is false.
            KasaTopla(erp, sirket, bas, bitisSinir, gizliBelgeFiltre, secenekler, ham, dovizAdlari);
            BankaTopla(erp, sirket, bas, bitisSinir, gizliBelgeFiltre, secenekler, ham, dovizAdlari);

            // These five collectors are skipped together, so with the flag off the result holds
            // only Kasa and Banka rows.
            if (secenekler.CariBelgelerDahil)
            {
                CariTopla(erp, sirket, bas, bitisSinir, gizliBelgeFiltre, secenekler, ham);
                FaturaTopla(erp, sirket, bas, bitisSinir, gizliBelgeFiltre, ham);
                CekSenetTopla(erp, sirket, bas, bitisSinir, gizliBelgeFiltre, ham);
                DekontTopla(erp, sirket, bas, bitisSinir, gizliBelgeFiltre, ham);
                KrediKartiTopla(erp, sirket, bas, bitisSinir, gizliBelgeFiltre, ham);
            }

            // Turns the shared list into tables and totals; an empty list gives empty tables and
            // zero totals.
            return SonucOlustur(ham);
        }

        /// <summary>
        /// Starts with ids 0 and 1 mapped to "TRY", then adds or overwrites entries from
        /// Dovizturleri; when an id appears twice, the later row wins.
        /// </summary>
        private static Dictionary<int, string> DovizAdlariniAl(SummarySnapshot erp)
        {
            var sozluk = new Dictionary<int, string>
            {
                [0] = "TRY",
                [1] = "TRY"
            };

            try
            {
                // The list is loaded with ToList before the loop; a blank code is stored as "TRY".
                // If reading throws, whatever entries were stored before the exception stay in the
                // dictionary.
                foreach (var d in erp.Dovizturleri.Select(x => new { x.DovizTuru, x.MerkezBankasıKodu }).ToList())
                {
                    string kod = string.IsNullOrWhiteSpace(d.MerkezBankasıKodu) ? "TRY" : d.MerkezBankasıKodu;
                    sozluk[d.DovizTuru] = kod;
                }
            }
            catch
            {
                // Liste okunamazsa varsayılan adlar kullanılır.
            }

            return sozluk;
        }

        /// <summary>
        /// A null currency id counts as 1, and any id of 1 or less yields "TRY" even if the map
        /// says otherwise. An id above 1 with no non-empty name gives "Döviz", so id 3 missing from
        /// the map becomes "Döviz".
        /// </summary>
        private static string DovizAdi(Dictionary<int, string> adlar, int? dovizTuru)
        {
            int id = dovizTuru ?? 1;
            if (id <= 1)
                return "TRY";

            if (adlar != null && adlar.TryGetValue(id, out var ad) && !string.IsNullOrEmpty(ad))
                return ad;

            return "Döviz";
        }

        /// <summary>Gizli belge filtresi: 0=hepsi, 1=sadece normal, 2=sadece gizli.</summary>
        private static IQueryable<T> GizliBelgeFiltrele<T>(IQueryable<T> kaynak, int filtre, Expression<Func<T, bool?>> gizliSecici)
        {
            // Filter 1 builds the predicate gizli == false || gizli == null as an expression tree,
            // so a record with no flag counts as normal and the query stays translatable by the
            // provider.
            if (filtre == 1)
            {
                // The new body reuses the selector's own parameter, so the lambda binds to the
                // same row variable the selector body refers to.
                var p = gizliSecici.Parameters[0];
                var gizli = gizliSecici.Body;
                var sifir = Expression.Constant(false, typeof(bool?));
                var bos = Expression.Constant(null, typeof(bool?));
                var normal = Expression.OrElse(
                    Expression.Equal(gizli, sifir),
                    Expression.Equal(gizli, bos));
                return kaynak.Where(Expression.Lambda<Func<T, bool>>(normal, p));
            }

            // Filter 2 keeps only rows whose flag equals true, so null-flag rows are excluded.
            if (filtre == 2)
            {
                var p = gizliSecici.Parameters[0];
                var gizli = gizliSecici.Body;
                var bir = Expression.Constant(true, typeof(bool?));
                return kaynak.Where(Expression.Lambda<Func<T, bool>>(Expression.Equal(gizli, bir), p));
            }

            // Filter 0, and any value other than 1 or 2, returns the source unfiltered.
            return kaynak;
        }

        private static void KasaTopla(
            SummarySnapshot erp,
            string sirket,
            DateTime bas,
            DateTime bitisSinir,
            int gizliBelgeFiltre,
            OnMuhasebeIslemOzetiSecenekler secenekler,
            List<HamSatir> ham,
            Dictionary<int, string> dovizAdlari)
        {
            // Only cash slips with Durumu null or 0 are kept. The hidden filter is applied before
            // the company and date conditions, but all of it is composed into one query.
            var sorgu = GizliBelgeFiltrele(erp.KasaFisleri, gizliBelgeFiltre, b => b.GizliBelge)
                .Where(k => k.SirketKodu == sirket && (k.Durumu == null || k.Durumu == 0)
                            && k.Tarih >= bas && k.Tarih < bitisSinir);

            // Projection and ToList load just these columns; everything after this runs in memory.
            var satirlar = sorgu.Select(k => new
            {
                k.ID,
                k.Turu,
                k.Tarih,
                k.No,
                k.BelgeNo,
                k.Aciklama,
                k.Borc,
                k.Alacak,
                k.Toplam,
                k.DovizToplami,
                k.DovizTuru,
                k.DovizKuru,
                k.GizliBelge
            }).ToList();

            foreach (var k in satirlar)
            {
                short turu = k.Turu ?? 0;
                // Type 90 rows are dropped unless DevirDahil is set; the bank and current-account
                // collectors apply the same rule.
                if (!secenekler.DevirDahil && turu == 90)
                    continue;

                // The raw amounts are kept as borcIslem and alacakIslem because DovizTutar falls
                // back to their sum when DovizToplami is null.
                decimal borcIslem = k.Borc ?? 0m, alacakIslem = k.Alacak ?? 0m;
                // Converts the two sides into local amounts for non-TRY slips; TRY slips pass
                // through unchanged.
                TryTutarAyir(k.DovizTuru, k.DovizKuru, k.Toplam, borcIslem, alacakIslem, out var borc, out var alacak);

                // Types 70, 71 and 91 count as internal and get EtkiIc; every other type gets
                // EtkiNakit.
                KasaYon(turu, out var etki, out var ic);

                decimal giren = 0, cikan = 0, icTutar = 0;
                // An internal slip puts borc + alacak into SirketIci and leaves giren and cikan at
                // zero, so it never affects Net.
                if (ic)
                    icTutar = borc + alacak;
                else
                {
                    // For a cash slip, Borc counts as money in and Alacak as money out; a slip
                    // with both 300 and 100 gets Yon "Karışık".
                    giren = borc;
                    cikan = alacak;
                }

                // ModulSira 1 makes cash rows sort first in every ordered output; KaynakId is the
                // slip ID.
                ham.Add(new HamSatir
                {
                    ModulSira = 1,
                    Modul = "Kasa",
                    ModulKodu = "KASA",
                    KaynakId = k.ID,
                    Turu = turu,
                    FisTuru = TurAdi("Kasa", turu),
                    Yon = YonHesapla(ic, giren, cikan),
                    Etki = etki,
                    Tarih = k.Tarih,
                    FisNo = k.No,
                    BelgeNo = k.BelgeNo,
                    Aciklama = k.Aciklama,
                    Borc = borc,
                    Alacak = alacak,
                    SirketeGiren = giren,
                    SirkettenCikan = cikan,
                    SirketIci = icTutar,
                    DovizCinsi = DovizAdi(dovizAdlari, k.DovizTuru),
                    DovizTutar = k.DovizToplami ?? (borcIslem + alacakIslem),
                    GizliBelge = k.GizliBelge ?? false
                });
            }
        }

        /// <summary>
        /// Unlike KasaTopla, bank amounts are used as stored, with no rate conversion; commission
        /// is applied only to the outgoing side.
        /// </summary>
        private static void BankaTopla(
            SummarySnapshot erp,
            string sirket,
            DateTime bas,
            DateTime bitisSinir,
            int gizliBelgeFiltre,
            OnMuhasebeIslemOzetiSecenekler secenekler,
            List<HamSatir> ham,
            Dictionary<int, string> dovizAdlari)
        {
            var filtreli = GizliBelgeFiltrele(erp.BankaHareketleri, gizliBelgeFiltre, b => b.GizliBelge);
            // Both cancelled-ID sets stay IQueryable, so Contains is composed into the main query
            // instead of being loaded first. Only Durumu == 1 excludes here, while other modules
            // keep only null or 0.
            var iptalBankaFis = erp.BankaFisleri.Where(f => f.SirketKodu == sirket && f.Durumu == 1).Select(f => f.ID);
            var iptalKasaFis = erp.KasaFisleri.Where(k => k.SirketKodu == sirket && k.Durumu == 1).Select(k => k.ID);

            // A movement with no bank slip ID, or ID 0, skips the bank-cancellation check. The
            // cash-cancellation check applies only when HareketModul is 4 and HareketBelgeId is
            // present.
            var sorgu = filtreli
                .Where(h => h.SirketKodu == sirket && h.Tarih >= bas && h.Tarih < bitisSinir
                            && (h.BankaFisId == null || h.BankaFisId == 0 || !iptalBankaFis.Contains(h.BankaFisId.Value))
                            && (h.HareketModul == null || h.HareketModul != 4 || h.HareketBelgeId == null || !iptalKasaFis.Contains(h.HareketBelgeId.Value)));

            var satirlar = sorgu.Select(h => new
            {
                h.BankaFisId,
                h.HareketModul,
                h.HareketBelgeId,
                h.Turu,
                h.Tarih,
                h.No,
                h.Aciklama,
                h.Borc,
                h.Alacak,
                h.Komisyon,
                h.DovizTutar,
                h.DovizTuru,
                h.GizliBelge
            }).ToList();

            foreach (var h in satirlar)
            {
                short turu = h.Turu ?? 0;
                if (!secenekler.DevirDahil && turu == 90)
                    continue;

                decimal borc = h.Borc ?? 0m, alacak = h.Alacak ?? 0m;
                // Commission counts only for types 1 to 4; for other types it is zero even if
                // stored.
                decimal komisyon = (turu >= 1 && turu <= 4) ? (h.Komisyon ?? 0m) : 0m;

                BankaYon(turu, out var etki, out var ic);

                decimal giren = 0, cikan = 0, icTutar = 0;
                // For internal types (5, 6, 70, 71, 91) commission is not added, and only borc +
                // alacak reaches SirketIci.
                if (ic)
                    icTutar = borc + alacak;
                else
                {
                    giren = borc;
                    // Example: type 2 with Alacak 1000 and Komisyon 5 gives cikan 1005, and the
                    // Alacak column also shows 1005.
                    cikan = alacak + komisyon;
                }

                // Source link: by default, BANKA with BankaFisId. When that is missing or not
                // positive and HareketBelgeId is positive, the document ID is used, with module
                // code KASA, CARI or CEKSENET for HareketModul 4, 2 or 6. Any other module keeps
                // BANKA but takes the document ID.
                string modulKodu = "BANKA";
                int kaynakId = h.BankaFisId ?? 0;
                // A null HareketBelgeId makes the lifted > comparison false; with no bank slip
                // either, KaynakId stays 0.
                if (kaynakId <= 0 && h.HareketBelgeId > 0)
                {
                    if (h.HareketModul == 4)
                    {
                        modulKodu = "KASA";
                        kaynakId = h.HareketBelgeId.Value;
                    }
                    else if (h.HareketModul == 2)
                    {
                        modulKodu = "CARI";
                        kaynakId = h.HareketBelgeId.Value;
                    }
                    else if (h.HareketModul == 6)
                    {
                        modulKodu = "CEKSENET";
                        kaynakId = h.HareketBelgeId.Value;
                    }
                    else
                        kaynakId = h.HareketBelgeId.Value;
                }

                // BelgeNo is empty because bank movements carry none. DovizTutar falls back to
                // borc + alacak, which excludes the commission.
                ham.Add(new HamSatir
                {
                    ModulSira = 2,
                    Modul = "Banka",
                    ModulKodu = modulKodu,
                    KaynakId = kaynakId,
                    Turu = turu,
                    FisTuru = TurAdi("Banka", turu),
                    Yon = YonHesapla(ic, giren, cikan),
                    Etki = etki,
                    Tarih = h.Tarih,
                    FisNo = h.No,
                    BelgeNo = "",
                    Aciklama = h.Aciklama,
                    Borc = borc,
                    Alacak = alacak + komisyon,
                    SirketeGiren = giren,
                    SirkettenCikan = cikan,
                    SirketIci = icTutar,
                    DovizCinsi = DovizAdi(dovizAdlari, h.DovizTuru),
                    DovizTutar = h.DovizTutar ?? (borc + alacak),
                    GizliBelge = h.GizliBelge ?? false
                });
            }
        }

        /// <summary>
        /// Reads current-account movements whose own module is 2 and whose parent slip is active;
        /// amounts are treated as local currency.
        /// </summary>
        private static void CariTopla(
            SummarySnapshot erp,
            string sirket,
            DateTime bas,
            DateTime bitisSinir,
            int gizliBelgeFiltre,
            OnMuhasebeIslemOzetiSecenekler secenekler,
            List<HamSatir> ham)
        {
            // Only these type codes are read; 85, 90 and 91 are classified as internal by CariYon.
            var turler = new short[] { 2, 6, 11, 16, 85, 90, 91 };
            // A movement is kept only if its HareketBelgeId is among slips with Durumu null or 0,
            // so movements without a slip ID are excluded.
            var gecerliFis = erp.CariHareketFisleri
                .Where(f => f.SirketKodu == sirket && (f.Durumu == null || f.Durumu == 0))
                .Select(f => f.ID);

            var sorgu = GizliBelgeFiltrele(erp.CariHareketleri, gizliBelgeFiltre, b => b.GizliBelge)
                .Where(h => h.SirketKodu == sirket
                            && h.HareketModul == 2
                            && h.Turu != null
                            && turler.Contains(h.Turu.Value)
                            && h.Tarih >= bas && h.Tarih < bitisSinir
                            && h.HareketBelgeId != null
                            && gecerliFis.Contains(h.HareketBelgeId.Value));

            var satirlar = sorgu.Select(h => new
            {
                h.HareketBelgeId,
                h.Turu,
                h.Tarih,
                h.No,
                h.BelgeNo,
                h.Aciklama,
                h.Borc,
                h.Alacak,
                h.GizliBelge
            }).ToList();

            foreach (var h in satirlar)
            {
                short turu = h.Turu ?? 0;
                if (!secenekler.DevirDahil && turu == 90)
                    continue;

                decimal borc = h.Borc ?? 0m, alacak = h.Alacak ?? 0m;
                CariYon(turu, out var etki, out var ic);

                decimal giren = 0, cikan = 0, icTutar = 0;
                // Types 2 and 16 count as incoming and types 6 and 11 as outgoing, whichever side
                // of the movement holds the amount.
                if (ic)
                    icTutar = borc + alacak;
                else if (turu == 16 || turu == 2)
                {
                    // The positive side is used first. Example: Alacak 0 and Borc 200 give giren
                    // 200. If neither side is positive, the sum is used, so Alacak -50 and Borc 0
                    // give giren -50.
                    giren = alacak > 0 ? alacak : borc;
                    if (giren == 0)
                        giren = alacak + borc;
                }
                else if (turu == 6 || turu == 11)
                {
                    // The mirror of the incoming rule, preferring Borc: Borc 0 and Alacak 75 give
                    // cikan 75.
                    cikan = borc > 0 ? borc : alacak;
                    if (cikan == 0)
                        cikan = borc + alacak;
                }
                else
                {
                    giren = alacak;
                    cikan = borc;
                }

                // Currency is fixed as TRY, and DovizTutar is simply borc + alacak.
                ham.Add(new HamSatir
                {
                    ModulSira = 3,
                    Modul = "Cari",
                    ModulKodu = "CARI",
                    KaynakId = h.HareketBelgeId ?? 0,
                    Turu = turu,
                    FisTuru = TurAdi("Cari", turu),
                    Yon = YonHesapla(ic, giren, cikan),
                    Etki = etki,
                    Tarih = h.Tarih,
                    FisNo = h.No,
                    BelgeNo = h.BelgeNo,
                    Aciklama = h.Aciklama,
                    Borc = borc,
                    Alacak = alacak,
                    SirketeGiren = giren,
                    SirkettenCikan = cikan,
                    SirketIci = icTutar,
                    DovizCinsi = "TRY",
                    DovizTutar = borc + alacak,
                    GizliBelge = h.GizliBelge ?? false
                });
            }
        }

        /// <summary>
        /// Invoices with Durumu null or 0 and a non-null type are read, and each row's GenelToplam
        /// is classified by type alone.
        /// </summary>
        private static void FaturaTopla(
            SummarySnapshot erp,
            string sirket,
            DateTime bas,
            DateTime bitisSinir,
            int gizliBelgeFiltre,
            List<HamSatir> ham)
        {
            var sorgu = GizliBelgeFiltrele(erp.Belgeler, gizliBelgeFiltre, b => b.GizliBelge)
                .Where(b => b.SirketKodu == sirket && (b.Durumu == null || b.Durumu == 0)
                            && b.Tarih >= bas && b.Tarih < bitisSinir
                            && b.Turu != null);

            var satirlar = sorgu.Select(b => new
            {
                b.BelgeId,
                b.Turu,
                b.Tarih,
                b.No,
                b.BelgeNo,
                b.Aciklama,
                b.GenelToplam,
                b.GizliBelge
            }).ToList();

            foreach (var b in satirlar)
            {
                short turu = b.Turu ?? 0;
                // Types outside 1 to 10 are skipped in memory after loading.
                if (turu < 1 || turu > 10)
                    continue;

                decimal tutar = b.GenelToplam ?? 0m;
                // Types 6 to 10 set cikis. For those, the total goes to SirketeGiren and Alacak
                // with YonGiren; types 1 to 5 put it in SirkettenCikan and Borc with YonCikan.
                bool cikis = turu == 6 || turu == 7 || turu == 8 || turu == 9 || turu == 10;

                decimal giren = cikis ? tutar : 0, cikan = cikis ? 0 : tutar;
                // Yon is assigned directly rather than through YonHesapla, so a zero-total invoice
                // still gets its type's label.
                string yon = cikis ? YonGiren : YonCikan;

                // Etki is always EtkiCari, so invoices never enter the cash totals. Example: type
                // 7 with GenelToplam 1180 gives SirketeGiren 1180 and Alacak 1180.
                ham.Add(new HamSatir
                {
                    ModulSira = 4,
                    Modul = "Fatura",
                    ModulKodu = "FATURA",
                    KaynakId = b.BelgeId,
                    Turu = turu,
                    FisTuru = TurAdi("Fatura", turu),
                    Yon = yon,
                    Etki = EtkiCari,
                    Tarih = b.Tarih,
                    FisNo = b.No,
                    BelgeNo = b.BelgeNo,
                    Aciklama = b.Aciklama,
                    Borc = cikis ? 0 : tutar,
                    Alacak = cikis ? tutar : 0,
                    SirketeGiren = giren,
                    SirkettenCikan = cikan,
                    SirketIci = 0,
                    DovizCinsi = "TRY",
                    DovizTutar = tutar,
                    GizliBelge = b.GizliBelge ?? false
                });
            }
        }

        /// <summary>
        /// Every active cheque/note slip with a type is included, with no type range check.
        /// </summary>
        private static void CekSenetTopla(
            SummarySnapshot erp,
            string sirket,
            DateTime bas,
            DateTime bitisSinir,
            int gizliBelgeFiltre,
            List<HamSatir> ham)
        {
            var sorgu = GizliBelgeFiltrele(erp.CekSenetBordrolari, gizliBelgeFiltre, b => b.GizliBelge)
                .Where(b => b.SirketKodu == sirket && (b.Durumu == null || b.Durumu == 0)
                            && b.Tarih >= bas && b.Tarih < bitisSinir
                            && b.Turu != null);

            var satirlar = sorgu.Select(b => new
            {
                b.ID,
                b.Turu,
                b.Tarih,
                b.No,
                b.BelgeNo,
                b.Aciklama,
                b.Tutar,
                b.GizliBelge
            }).ToList();

            foreach (var b in satirlar)
            {
                short turu = b.Turu ?? 0;
                decimal tutar = b.Tutar ?? 0m;

                // Types 3, 4, 13 and 14 are internal; 1 and 11 are incoming; every other type is
                // outgoing.
                bool cekSenetCiro = turu == 3 || turu == 4 || turu == 13 || turu == 14;
                bool cekSenetTahsil = turu == 1 || turu == 11;

                // Example: tutar 500 with type 3 gives SirketIci 500 and Borc 500. Type 1 gives
                // SirketeGiren 500 and Borc 500. Type 2 gives SirkettenCikan 500 and Alacak 500.
                decimal giren = 0, cikan = 0, icTutar = 0;
                if (cekSenetCiro)
                    icTutar = tutar;
                else if (cekSenetTahsil)
                    giren = tutar;
                else
                    cikan = tutar;

                // Internal types get EtkiIc, and the rest EtkiCari. The TurAdi key "CekSenet"
                // differs from the display name in Modul.
                ham.Add(new HamSatir
                {
                    ModulSira = 5,
                    Modul = "Çek / Senet",
                    ModulKodu = "CEKSENET",
                    KaynakId = b.ID,
                    Turu = turu,
                    FisTuru = TurAdi("CekSenet", turu),
                    Yon = YonHesapla(cekSenetCiro, giren, cikan),
                    Etki = cekSenetCiro ? EtkiIc : EtkiCari,
                    Tarih = b.Tarih,
                    FisNo = b.No,
                    BelgeNo = b.BelgeNo,
                    Aciklama = b.Aciklama,
                    Borc = giren + (cekSenetCiro ? tutar : 0),
                    Alacak = cikan,
                    SirketeGiren = giren,
                    SirkettenCikan = cikan,
                    SirketIci = icTutar,
                    DovizCinsi = "TRY",
                    DovizTutar = tutar,
                    GizliBelge = b.GizliBelge ?? false
                });
            }
        }

        /// <summary>
        /// Every active dekont becomes one internal row: Borc, Alacak and SirketIci all equal the
        /// amount, and in and out stay zero.
        /// </summary>
        private static void DekontTopla(
            SummarySnapshot erp,
            string sirket,
            DateTime bas,
            DateTime bitisSinir,
            int gizliBelgeFiltre,
            List<HamSatir> ham)
        {
            var sorgu = GizliBelgeFiltrele(erp.DekontFisleri, gizliBelgeFiltre, b => b.GizliBelge)
                .Where(b => b.SirketKodu == sirket && (b.Durumu == null || b.Durumu == 0)
                            && b.Tarih >= bas && b.Tarih < bitisSinir);

            var satirlar = sorgu.Select(b => new
            {
                b.Id,
                b.Turu,
                b.Tarih,
                b.No,
                b.BelgeNo,
                b.Aciklama,
                b.Tutar,
                b.GizliBelge
            }).ToList();

            foreach (var b in satirlar)
            {
                // A missing type is treated as 1, the only type with a fixed name; others show as
                // "Tür n" without going through TurAdi.
                short turu = b.Turu ?? 1;
                decimal tutar = b.Tutar ?? 0m;

                ham.Add(new HamSatir
                {
                    ModulSira = 6,
                    Modul = "Dekont",
                    ModulKodu = "DEKONT",
                    KaynakId = b.Id,
                    Turu = turu,
                    FisTuru = turu == 1 ? "1 - Standart Dekont" : "Tür " + turu,
                    Yon = YonIc,
                    Etki = EtkiIc,
                    Tarih = b.Tarih,
                    FisNo = b.No,
                    BelgeNo = b.BelgeNo,
                    Aciklama = b.Aciklama,
                    Borc = tutar,
                    Alacak = tutar,
                    SirketeGiren = 0,
                    SirkettenCikan = 0,
                    SirketIci = tutar,
                    DovizCinsi = "TRY",
                    DovizTutar = tutar,
                    GizliBelge = b.GizliBelge ?? false
                });
            }
        }

        /// <summary>
        /// Credit-card spending is filtered only by company, date and hidden flag; there is no
        /// status check.
        /// </summary>
        private static void KrediKartiTopla(
            SummarySnapshot erp,
            string sirket,
            DateTime bas,
            DateTime bitisSinir,
            int gizliBelgeFiltre,
            List<HamSatir> ham)
        {
            var sorgu = GizliBelgeFiltrele(erp.KrediKartHarcama, gizliBelgeFiltre, b => b.GizliBelge)
                .Where(b => b.SirketKodu == sirket && b.Tarih >= bas && b.Tarih < bitisSinir);

            var satirlar = sorgu.Select(b => new
            {
                b.HarcamaId,
                b.Tarih,
                b.No,
                b.Aciklama,
                b.Tutar,
                b.GizliBelge
            }).ToList();

            foreach (var b in satirlar)
            {
                // Each spend is outgoing, with Turu 0, Borc equal to the amount, and EtkiCari, so
                // it is left out of the cash totals.
                decimal tutar = b.Tutar ?? 0m;

                ham.Add(new HamSatir
                {
                    ModulSira = 7,
                    Modul = "Kredi Kartı",
                    ModulKodu = "KREDIKARTI",
                    KaynakId = b.HarcamaId,
                    Turu = 0,
                    FisTuru = "Firma Kredi Kartı Harcaması",
                    Yon = YonCikan,
                    Etki = EtkiCari,
                    Tarih = b.Tarih,
                    FisNo = b.No,
                    BelgeNo = "",
                    Aciklama = b.Aciklama,
                    Borc = tutar,
                    Alacak = 0,
                    SirketeGiren = 0,
                    SirkettenCikan = tutar,
                    SirketIci = 0,
                    DovizCinsi = "TRY",
                    DovizTutar = tutar,
                    GizliBelge = b.GizliBelge ?? false
                });
            }
        }

        /// <summary>Döviz işlemlerinde özet yerel kur ile yazılır; işlem toplamına göre borç/alacak oranlanır.</summary>
        private static void TryTutarAyir(int? dovizTuru, decimal? dovizKuru, decimal? toplam, decimal borc, decimal alacak, out decimal borcTry, out decimal alacakTry)
        {
            // A null currency id or an id of 1 or less means the slip is already local. A rate
            // that is null, zero or negative is replaced by 1.
            bool tryHesap = !dovizTuru.HasValue || dovizTuru.Value <= 1;
            decimal kur = dovizKuru ?? 1m;
            if (kur <= 0)
                kur = 1m;

            decimal anaToplam = toplam ?? 0m;

            if (tryHesap)
            {
                borcTry = borc;
                alacakTry = alacak;
                return;
            }

            // With a non-zero Toplam and only one side non-zero, that side takes Toplam directly
            // instead of amount × rate. Example: Borc 100, Alacak 0, Toplam 3200 gives 3200 and 0.
            // A negative single side gives zero on both.
            if (anaToplam != 0)
            {
                if (borc == 0 || alacak == 0)
                {
                    borcTry = borc > 0 ? anaToplam : 0;
                    alacakTry = alacak > 0 ? anaToplam : 0;
                    return;
                }
            }

            // Fallback when both sides are non-zero or Toplam is zero: Borc 10, Alacak 5 and rate
            // 30 give 300 and 150.
            borcTry = borc * kur;
            alacakTry = alacak * kur;
        }

        /// <summary>
        /// Cash types 70, 71 and 91 are internal.
        /// </summary>
        private static void KasaYon(short turu, out string etki, out bool ic)
        {
            ic = (turu == 70 || turu == 71 || turu == 91);
            etki = ic ? EtkiIc : EtkiNakit;
        }

        /// <summary>
        /// Bank types 5, 6, 70, 71 and 91 are internal.
        /// </summary>
        private static void BankaYon(short turu, out string etki, out bool ic)
        {
            ic = (turu == 5 || turu == 6 || turu == 70 || turu == 71 || turu == 91);
            etki = ic ? EtkiIc : EtkiNakit;
        }

        /// <summary>
        /// Current-account types 85, 90 and 91 are internal.
        /// </summary>
        private static void CariYon(short turu, out string etki, out bool ic)
        {
            ic = (turu == 85 || turu == 90 || turu == 91);
            etki = ic ? EtkiIc : EtkiCari;
        }

        /// <summary>
        /// Checks run in order. Internal wins first; both sides positive gives "Karışık"; only
        /// outgoing positive gives "Şirketten Çıkan"; incoming positive gives "Şirkete Giren".
        /// All-zero or negative amounts fall through to "Karışık", so giren 0 and cikan 0 yield
        /// "Karışık".
        /// </summary>
        private static string YonHesapla(bool ic, decimal giren, decimal cikan)
        {
            if (ic)
                return YonIc;
            if (giren > 0 && cikan > 0)
                return YonKarisik;
            if (cikan > 0 && giren == 0)
                return YonCikan;
            if (giren > 0)
                return YonGiren;
            return YonKarisik;
        }

        /// <summary>ERP detay ekranlarıyla uyumlu kodlu tür adı.</summary>
        private static string TurAdi(string modul, short turu)
        {
            // The module string must match one of these keys exactly; any other value leaves the
            // name empty.
            string ad = "";
            if (modul == "Kasa")
                ad = SummaryTypeNames.KasaFisi_Turu_SozelGetir(turu);
            else if (modul == "Banka")
                ad = SummaryTypeNames.BankaFisi_Turu_SozelGetir(turu);
            else if (modul == "Cari")
                ad = SummaryTypeNames.CariHareketleri_Turu_SozelGetir(turu);
            else if (modul == "Fatura")
                ad = SummaryTypeNames.Fatura_Turu_SozelGetir(turu);
            else if (modul == "CekSenet")
                ad = SummaryTypeNames.CekSenetBordro_Turu_SozelGetir(turu);

            // An empty or null name falls back to "Tür n" for positive types and "Belirtilmemiş"
            // otherwise, so turu 0 becomes "0 - Belirtilmemiş".
            if (string.IsNullOrEmpty(ad))
                ad = turu > 0 ? "Tür " + turu : "Belirtilmemiş";

            return turu + " - " + ad;
        }

        private static OnMuhasebeIslemOzetiSonuc SonucOlustur(List<HamSatir> ham)
        {
            // The fis-type and module tables share one builder; modulMu decides whether the type
            // columns exist.
            var fisOzet = TabloOlustur("FisTuruOzet", modulMu: false);
            var modulOzet = TabloOlustur("ModulOzet", modulMu: true);
            var detay = DetayTabloOlustur();
            var dovizOzet = DovizTabloOlustur();

            // Same-type rows with different FisTuru or Etki form separate groups; ties after
            // sorting by ModulSira and Turu keep first-appearance order.
            foreach (var grup in ham
                .GroupBy(x => new { x.ModulSira, x.Modul, x.Turu, x.FisTuru, x.Etki })
                .OrderBy(g => g.Key.ModulSira)
                .ThenBy(g => g.Key.Turu)
                .ToList())
            {
                decimal borc = grup.Sum(x => x.Borc);
                decimal alacak = grup.Sum(x => x.Alacak);
                decimal giren = grup.Sum(x => x.SirketeGiren);
                decimal cikan = grup.Sum(x => x.SirkettenCikan);
                decimal icTutar = grup.Sum(x => x.SirketIci);
                // Direction is recomputed from group sums, so a group holding both incoming and
                // outgoing rows is labelled "Karışık".
                string yon = YonHesapla(grup.Key.Etki == EtkiIc, giren, cikan);

                var row = fisOzet.NewRow();
                row["ModulSira"] = grup.Key.ModulSira;
                row["Modul"] = grup.Key.Modul;
                row["Turu"] = grup.Key.Turu;
                row["FisTuru"] = grup.Key.FisTuru;
                row["Yon"] = yon;
                row["Etki"] = grup.Key.Etki;
                row["BelgeSayisi"] = grup.Count();
                row["Borc"] = borc;
                row["Alacak"] = alacak;
                row["SirketeGiren"] = giren;
                row["SirkettenCikan"] = cikan;
                row["SirketIci"] = icTutar;
                // Net is in minus out; SirketIci never affects it.
                row["Net"] = giren - cikan;
                fisOzet.Rows.Add(row);
            }

            // One row per module, ordered by ModulSira, with the same sums as above.
            foreach (var grup in ham
                .GroupBy(x => new { x.ModulSira, x.Modul })
                .OrderBy(x => x.Key.ModulSira)
                .ToList())
            {
                var row = modulOzet.NewRow();
                row["ModulSira"] = grup.Key.ModulSira;
                row["Modul"] = grup.Key.Modul;
                row["BelgeSayisi"] = grup.Count();
                row["Borc"] = grup.Sum(x => x.Borc);
                row["Alacak"] = grup.Sum(x => x.Alacak);
                row["SirketeGiren"] = grup.Sum(x => x.SirketeGiren);
                row["SirkettenCikan"] = grup.Sum(x => x.SirkettenCikan);
                row["SirketIci"] = grup.Sum(x => x.SirketIci);
                row["Net"] = grup.Sum(x => x.SirketeGiren) - grup.Sum(x => x.SirkettenCikan);
                modulOzet.Rows.Add(row);
            }

            // Rows are sorted by ModulSira, then date, then FisNo. Null dates sort first, and
            // FisNo compares as text, so "10" precedes "9".
            foreach (var h in ham.OrderBy(x => x.ModulSira).ThenBy(x => x.Tarih).ThenBy(x => x.FisNo))
            {
                var row = detay.NewRow();
                row["Modul"] = h.Modul;
                row["ModulKodu"] = h.ModulKodu ?? "";
                row["KaynakId"] = h.KaynakId;
                row["Turu"] = h.Turu;
                row["FisTuru"] = h.FisTuru;
                row["Yon"] = h.Yon;
                row["Etki"] = h.Etki;
                // The column is typed DateTime, so a missing date must be written as DBNull rather
                // than null.
                row["Tarih"] = h.Tarih.HasValue ? (object)h.Tarih.Value : DBNull.Value;
                row["FisNo"] = h.FisNo ?? "";
                row["BelgeNo"] = h.BelgeNo ?? "";
                row["Aciklama"] = h.Aciklama ?? "";
                row["Borc"] = h.Borc;
                row["Alacak"] = h.Alacak;
                row["SirketeGiren"] = h.SirketeGiren;
                row["SirkettenCikan"] = h.SirkettenCikan;
                row["SirketIci"] = h.SirketIci;
                row["Net"] = h.SirketeGiren - h.SirkettenCikan;
                row["DovizCinsi"] = h.DovizCinsi;
                row["DovizTutar"] = h.DovizTutar;
                row["GizliDurum"] = h.GizliBelge ? "Gizli" : "Normal";
                detay.Rows.Add(row);
            }

            // Currency rows are ordered by module display name and currency text, not by
            // ModulSira.
            foreach (var grup in ham
                .GroupBy(x => new { x.Modul, x.DovizCinsi })
                .OrderBy(x => x.Key.Modul)
                .ThenBy(x => x.Key.DovizCinsi))
            {
                var row = dovizOzet.NewRow();
                row["Modul"] = grup.Key.Modul;
                row["DovizCinsi"] = grup.Key.DovizCinsi;
                row["BelgeSayisi"] = grup.Count();
                row["DovizTutar"] = grup.Sum(x => x.DovizTutar);
                row["SirketeGiren"] = grup.Sum(x => x.SirketeGiren);
                row["SirkettenCikan"] = grup.Sum(x => x.SirkettenCikan);
                row["SirketIci"] = grup.Sum(x => x.SirketIci);
                row["Net"] = grup.Sum(x => x.SirketeGiren) - grup.Sum(x => x.SirkettenCikan);
                dovizOzet.Rows.Add(row);
            }

            // The cash totals cover only non-internal cash and bank rows. TumGiren, TumCikan and
            // BelgeSayisi cover every collected row after type skips.
            return new OnMuhasebeIslemOzetiSonuc
            {
                FisTuruOzet = fisOzet,
                ModulOzet = modulOzet,
                Detay = detay,
                DovizOzet = dovizOzet,
                NakitGiren = ham.Where(x => x.Etki == EtkiNakit).Sum(x => x.SirketeGiren),
                NakitCikan = ham.Where(x => x.Etki == EtkiNakit).Sum(x => x.SirkettenCikan),
                NakitNet = ham.Where(x => x.Etki == EtkiNakit).Sum(x => x.SirketeGiren - x.SirkettenCikan),
                TumGiren = ham.Sum(x => x.SirketeGiren),
                TumCikan = ham.Sum(x => x.SirkettenCikan),
                BelgeSayisi = ham.Count
            };
        }

        /// <summary>
        /// Column names must match the keys SonucOlustur writes, because DataRow's string indexer
        /// throws for an unknown column.
        /// </summary>
        private static DataTable TabloOlustur(string ad, bool modulMu)
        {
            var dt = new DataTable(ad);
            dt.Columns.Add("ModulSira", typeof(int));
            dt.Columns.Add("Modul", typeof(string));
            if (!modulMu)
            {
                dt.Columns.Add("Turu", typeof(short));
                dt.Columns.Add("FisTuru", typeof(string));
                dt.Columns.Add("Yon", typeof(string));
                dt.Columns.Add("Etki", typeof(string));
            }
            dt.Columns.Add("BelgeSayisi", typeof(int));
            dt.Columns.Add("Borc", typeof(decimal));
            dt.Columns.Add("Alacak", typeof(decimal));
            dt.Columns.Add("SirketeGiren", typeof(decimal));
            dt.Columns.Add("SirkettenCikan", typeof(decimal));
            dt.Columns.Add("SirketIci", typeof(decimal));
            dt.Columns.Add("Net", typeof(decimal));
            return dt;
        }

        /// <summary>
        /// ModulKodu together with KaynakId identifies the source record behind each detail row.
        /// </summary>
        private static DataTable DetayTabloOlustur()
        {
            var dt = new DataTable("Detay");
            dt.Columns.Add("Modul", typeof(string));
            dt.Columns.Add("ModulKodu", typeof(string));
            dt.Columns.Add("KaynakId", typeof(int));
            dt.Columns.Add("Turu", typeof(short));
            dt.Columns.Add("FisTuru", typeof(string));
            dt.Columns.Add("Yon", typeof(string));
            dt.Columns.Add("Etki", typeof(string));
            dt.Columns.Add("Tarih", typeof(DateTime));
            dt.Columns.Add("FisNo", typeof(string));
            dt.Columns.Add("BelgeNo", typeof(string));
            dt.Columns.Add("Aciklama", typeof(string));
            dt.Columns.Add("Borc", typeof(decimal));
            dt.Columns.Add("Alacak", typeof(decimal));
            dt.Columns.Add("SirketeGiren", typeof(decimal));
            dt.Columns.Add("SirkettenCikan", typeof(decimal));
            dt.Columns.Add("SirketIci", typeof(decimal));
            dt.Columns.Add("Net", typeof(decimal));
            dt.Columns.Add("DovizCinsi", typeof(string));
            dt.Columns.Add("DovizTutar", typeof(decimal));
            dt.Columns.Add("GizliDurum", typeof(string));
            return dt;
        }

        private static DataTable DovizTabloOlustur()
        {
            var dt = new DataTable("DovizOzet");
            dt.Columns.Add("Modul", typeof(string));
            dt.Columns.Add("DovizCinsi", typeof(string));
            dt.Columns.Add("BelgeSayisi", typeof(int));
            dt.Columns.Add("DovizTutar", typeof(decimal));
            dt.Columns.Add("SirketeGiren", typeof(decimal));
            dt.Columns.Add("SirkettenCikan", typeof(decimal));
            dt.Columns.Add("SirketIci", typeof(decimal));
            dt.Columns.Add("Net", typeof(decimal));
            return dt;
        }

        /// <summary>
        /// One collected record, built by a collector and read only by SonucOlustur. Internal rows
        /// carry only SirketIci, and other rows leave it at zero.
        /// </summary>
        private class HamSatir
        {
            /// <summary>
            /// Module order from 1 (Kasa) to 7 (Kredi Kartı), used for all sorting.
            /// </summary>
            public int ModulSira;
            public string Modul;
            public short Turu;
            public string FisTuru;
            public string Yon;
            public string Etki;
            public DateTime? Tarih;
            public string FisNo;
            public string BelgeNo;
            public string Aciklama;
            public decimal Borc;
            public decimal Alacak;
            public decimal SirketeGiren;
            public decimal SirkettenCikan;
            public decimal SirketIci;
            public string DovizCinsi;
            /// <summary>
            /// The amount in the record's own currency for cash and bank; for other modules it
            /// equals the local amount.
            /// </summary>
            public decimal DovizTutar;
            public bool GizliBelge;
            /// <summary>
            /// Meaningful only together with ModulKodu, since a bank row may point to a cash,
            /// current-account or cheque record.
            /// </summary>
            public int KaynakId;
            public string ModulKodu;
        }
    }
}
