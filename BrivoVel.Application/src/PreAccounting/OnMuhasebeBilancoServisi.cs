/*
 * Builds a pre-accounting balance sheet from a BalanceSnapshot as of a given day. One
 * KalemDovizToplayici is created per balance line and handed to a collector method together with
 * the end bound and rates; most collectors also receive a shared DovizDetaySatir list. The filled
 * accumulators are then laid out as rows in two summary DataTables (assets and liabilities), whose
 * SatirTipi column uses the Ozet constants, plus a sorted currency detail table. Current TRY and
 * movement-time TRY ("Hareket") amounts travel side by side through every total. USD equivalents
 * are appended to all three tables last.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dovizturleri = BrivoVel.Application.TransactionSummary.Dovizturleri;

namespace BrivoVel.Application.PreAccounting
{
    public static partial class OnMuhasebeBilancoServisi
    {
        /// <summary>
        /// Codes written to the SatirTipi column: OzetAnaGrupEkle writes OzetAnaGrup, item and
        /// group header rows use OzetKalem, DovizKirilimSatirlariniEkle writes OzetDovizKirilim,
        /// OzetToplamEkle receives OzetAltToplam or OzetGenelToplam, and indented sub-item rows use
        /// OzetAltKalem.
        /// </summary>
        private const int OzetAnaGrup = 0;
        private const int OzetKalem = 1;
        private const int OzetDovizKirilim = 2;
        private const int OzetAltToplam = 3;
        private const int OzetGenelToplam = 4;
        private const int OzetAltKalem = 5;

        /// <summary>
        /// Drops the time of day and moves to midnight at the start of the following day, so any
        /// moment on the requested day maps to the same bound.
        /// </summary>
        private static DateTime GunSonrasi(DateTime tarih)
        {
            return tarih.Date.AddDays(1);
        }

        /// <summary>
        /// The time part of tarih is discarded for both the start and the end bound, so two calls
        /// with different times on the same day get identical bounds.
        /// </summary>
        public static OnMuhasebeBilancoSonuc Hesapla(BalanceSnapshot erp, DateTime tarih, OnMuhasebeBilancoKurlar kurlar, int gizliBelgeFiltre, OnMuhasebeBilancoSecenekler secenekler = null)
        {
            return HesaplaKesin(erp, tarih.Date, GunSonrasi(tarih), kurlar, gizliBelgeFiltre, secenekler);
        }

        private static OnMuhasebeBilancoSonuc HesaplaKesin(BalanceSnapshot erp, DateTime tarihBas, DateTime bitis, OnMuhasebeBilancoKurlar kurlar, int gizliBelgeFiltre, OnMuhasebeBilancoSecenekler secenekler = null)
        {
            // A null options object is replaced with a default instance, so the StoklarDahil and
            // DemirbasDahil checks below never dereference null.
            if (secenekler == null) secenekler = new OnMuhasebeBilancoSecenekler();
            List<DovizDetaySatir> dovizDetay = new List<DovizDetaySatir>();

            // Each accumulator holds one balance line's per-currency rows; all are created up
            // front because collectors fill them and later Birlestir calls and AltKalem rows read
            // the same instances.
            KalemDovizToplayici kasaToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici bankaToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici visaBlokajToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici cariBorcToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici cariAlacakToplamlari = new KalemDovizToplayici();

            KalemDovizToplayici tahsildekiCekToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici tahsildekiSenetToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici musteriCekToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici musteriSenetToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici teminatliCekToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici teminatliSenetToplamlari = new KalemDovizToplayici();

            KalemDovizToplayici demirbasToplamlari = new KalemDovizToplayici();

            KalemDovizToplayici krediToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici kkToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici akreditifToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici verilenCekToplamlari = new KalemDovizToplayici();
            KalemDovizToplayici verilenSenetToplamlari = new KalemDovizToplayici();

            // Every collector gets the same end bound; those given dovizDetay append to one shared
            // list, which DovizDetayTablo later sorts, so call order only matters among rows with
            // equal Modul and Aciklama.
            KasaTopla(erp, bitis, kurlar, kasaToplamlari, dovizDetay, gizliBelgeFiltre);
            BankaTicariTopla(erp, bitis, kurlar, bankaToplamlari, dovizDetay, gizliBelgeFiltre);
            VisaBlokajTopla(erp, bitis, kurlar, visaBlokajToplamlari, dovizDetay, gizliBelgeFiltre);
            // The receivable accumulator is passed before the payable one, in the reverse order of
            // their declarations.
            CariBorcAlacakTopla(erp, bitis, kurlar, cariAlacakToplamlari, cariBorcToplamlari, dovizDetay, gizliBelgeFiltre);
            // The flag selects cheques (true) or notes (false); each call fills three
            // accumulators: customer, in-collection and collateral items.
            MusteriCekSenetTopla(erp, bitis, kurlar, musteriCekToplamlari, tahsildekiCekToplamlari, teminatliCekToplamlari, dovizDetay, true, gizliBelgeFiltre);
            MusteriCekSenetTopla(erp, bitis, kurlar, musteriSenetToplamlari, tahsildekiSenetToplamlari, teminatliSenetToplamlari, dovizDetay, false, gizliBelgeFiltre);
            // Without StoklarDahil the list stays empty, so stokGrubu is built from no
            // accumulators; null sub-items and null Veri are filtered out before Birlestir.
            List<AltKalem> stokAltKalemleri = secenekler.StoklarDahil ? StokAmbarlaraGoreTopla(erp, bitis, dovizDetay, gizliBelgeFiltre) : new List<AltKalem>();
            KalemDovizToplayici stokGrubu = KalemDovizToplayici.Birlestir(stokAltKalemleri.Where(k => k != null && k.Veri != null).Select(k => k.Veri).ToArray());
            // DemirbasTopla and KrediKartiBorcTopla receive neither rates nor the detail list, so
            // they add no rows to the currency detail table.
            if (secenekler.DemirbasDahil) DemirbasTopla(erp, bitis, demirbasToplamlari);
            KrediBorcTopla(erp, bitis, kurlar, krediToplamlari, dovizDetay, gizliBelgeFiltre);
            KrediKartiBorcTopla(erp, bitis, kkToplamlari);
            AkreditifBorcTopla(erp, bitis, kurlar, akreditifToplamlari, dovizDetay);
            // Same collector twice with the second flag choosing cheques (true) or notes (false);
            // the first flag is false in both calls.
            CekSenetTopla(erp, bitis, kurlar, verilenCekToplamlari, dovizDetay, false, true, gizliBelgeFiltre);
            CekSenetTopla(erp, bitis, kurlar, verilenSenetToplamlari, dovizDetay, false, false, gizliBelgeFiltre);

            DataTable alacakOzet = OlusturOzetTablo("AlacaklarOzet");
            DataTable borcOzet = OlusturOzetTablo("BorclarOzet");
            OzetAnaGrupEkle(alacakOzet, "I. DÖNEN VARLIKLAR");
            // This combined accumulator only feeds the current-assets total below; the group row
            // itself is summed from the AltKalem entries.
            KalemDovizToplayici donenHazirDegerler = KalemDovizToplayici.Birlestir(kasaToplamlari, bankaToplamlari, tahsildekiCekToplamlari, tahsildekiSenetToplamlari, teminatliCekToplamlari, teminatliSenetToplamlari, visaBlokajToplamlari);
            OzetGrupKalemEkle(alacakOzet, "A. Hazır Değerler",
                new AltKalem("Kasa", kasaToplamlari),
                new AltKalem("Banka", bankaToplamlari),
                new AltKalem("Tahsildeki Çekler", tahsildekiCekToplamlari),
                new AltKalem("Tahsildeki Senetler", tahsildekiSenetToplamlari),
                new AltKalem("Teminattaki Çekler", teminatliCekToplamlari),
                new AltKalem("Teminattaki Senetler", teminatliSenetToplamlari),
                new AltKalem("Visa / POS Blokaj", visaBlokajToplamlari));
            // Placeholder lines with a fresh accumulator; OzetKalemEkle writes a row only when a
            // total is non-zero.
            OzetKalemEkle(alacakOzet, "B. Menkul Kıymetler", new KalemDovizToplayici());
            KalemDovizToplayici donenTicariAlacaklar = KalemDovizToplayici.Birlestir(cariAlacakToplamlari, musteriCekToplamlari, musteriSenetToplamlari);
            OzetGrupKalemEkle(alacakOzet, "C. Ticari Alacaklar",
                new AltKalem("Cari Alacaklar", cariAlacakToplamlari),
                new AltKalem("Müşteri Çekleri", musteriCekToplamlari),
                new AltKalem("Müşteri Senetleri", musteriSenetToplamlari));
            OzetKalemEkle(alacakOzet, "D. Diğer Alacaklar", new KalemDovizToplayici());
            if (secenekler.StoklarDahil)
            {
                OzetGrupKalemEkle(alacakOzet, "E. Stoklar", stokAltKalemleri.ToArray());
            }
            OzetKalemEkle(alacakOzet, "F. Gelecek Aylara Ait Giderler ve Gelir Tahakkukları", new KalemDovizToplayici());
            OzetKalemEkle(alacakOzet, "G. Diğer Dönen Varlıklar", new KalemDovizToplayici());

            // Stocks are counted only when StoklarDahil; e.g. ready values 1000, trade receivables
            // 500, stocks 200 with the flag off give 1500.
            decimal donenVarliklarTry = donenHazirDegerler.ToplamTry + donenTicariAlacaklar.ToplamTry + (secenekler.StoklarDahil ? stokGrubu.ToplamTry : 0m);
            decimal donenVarliklarHareketTry = donenHazirDegerler.ToplamHareketTry + donenTicariAlacaklar.ToplamHareketTry + (secenekler.StoklarDahil ? stokGrubu.ToplamHareketTry : 0m);
            OzetToplamEkle(alacakOzet, "DÖNEN VARLIKLAR TOPLAMI", donenVarliklarTry, donenVarliklarHareketTry, OzetAltToplam);
            // Both stay zero unless DemirbasDahil, in which case the asset total equals current
            // assets alone.
            decimal duranVarliklarTry = 0m; decimal duranVarliklarHareketTry = 0m;
            if (secenekler.DemirbasDahil)
            {
                OzetAnaGrupEkle(alacakOzet, "II. DURAN VARLIKLAR"); OzetGrupKalemEkle(alacakOzet, "E. Maddi Duran Varlıklar", new AltKalem("Demirbaş Net Değeri", demirbasToplamlari));
                duranVarliklarTry = demirbasToplamlari.ToplamTry; duranVarliklarHareketTry = demirbasToplamlari.ToplamHareketTry; OzetToplamEkle(alacakOzet, "DURAN VARLIKLAR TOPLAMI", duranVarliklarTry, duranVarliklarHareketTry, OzetAltToplam);
            }
            // Example: current assets 1500 plus fixed assets 800 gives 2300 written as the general
            // total row.
            decimal genelAktifTry = donenVarliklarTry + duranVarliklarTry;
            decimal genelAktifHareketTry = donenVarliklarHareketTry + duranVarliklarHareketTry;
            OzetToplamEkle(alacakOzet, "AKTİF TOPLAMI", genelAktifTry, genelAktifHareketTry, OzetGenelToplam);

            OzetAnaGrupEkle(borcOzet, "III. KISA VADELİ YABANCI KAYNAKLAR");
            KalemDovizToplayici kisaVadeliMaliBorclar = KalemDovizToplayici.Birlestir(krediToplamlari, kkToplamlari, akreditifToplamlari);
            OzetGrupKalemEkle(borcOzet, "A. Mali Borçlar",
                new AltKalem("Banka Kredileri", krediToplamlari),
                new AltKalem("Kredi Kartı Borçları", kkToplamlari),
                new AltKalem("Akreditifler", akreditifToplamlari));
            KalemDovizToplayici kisaVadeliTicariBorclar = KalemDovizToplayici.Birlestir(cariBorcToplamlari, verilenCekToplamlari, verilenSenetToplamlari);
            OzetGrupKalemEkle(borcOzet, "B. Ticari Borçlar",
                new AltKalem("Cari Borçlar", cariBorcToplamlari),
                new AltKalem("Borç Çekleri", verilenCekToplamlari),
                new AltKalem("Borç Senetleri", verilenSenetToplamlari));
            OzetKalemEkle(borcOzet, "C. Alınan Avanslar", new KalemDovizToplayici());
            OzetKalemEkle(borcOzet, "D. Ödenecek Vergi ve Diğer Yükümlülükler", new KalemDovizToplayici());
            OzetKalemEkle(borcOzet, "E. Borç ve Gider Karşılıkları", new KalemDovizToplayici());
            OzetKalemEkle(borcOzet, "F. Gelecek Aylara Ait Gelirler ve Gider Tahakkukları", new KalemDovizToplayici());
            OzetKalemEkle(borcOzet, "G. Diğer Kısa Vadeli Yabancı Kaynaklar", new KalemDovizToplayici());

            // The short-term total adds both the financial-debt group and the trade-debt group.
            decimal kvMaliBorclarTry = kisaVadeliMaliBorclar.ToplamTry + kisaVadeliTicariBorclar.ToplamTry;
            decimal kvMaliBorclarHareketTry = kisaVadeliMaliBorclar.ToplamHareketTry + kisaVadeliTicariBorclar.ToplamHareketTry;
            OzetToplamEkle(borcOzet, "KISA VADELİ YABANCI KAYNAKLAR TOPLAMI", kvMaliBorclarTry, kvMaliBorclarHareketTry, OzetAltToplam);
            // The liability total is exactly the short-term total, since no other liability group
            // is summed.
            decimal pasifToplamTry = kvMaliBorclarTry; decimal pasifToplamHareketTry = kvMaliBorclarHareketTry;
            OzetToplamEkle(borcOzet, "PASİF TOPLAMI (Ön Muhasebe)", pasifToplamTry, pasifToplamHareketTry, OzetGenelToplam);
            // Example: assets 2300 minus liabilities 1800 gives 500; the movement-time difference
            // is computed the same way from the Hareket totals.
            decimal fark = genelAktifTry - pasifToplamTry; decimal farkHareket = genelAktifHareketTry - pasifToplamHareketTry;
            OzetToplamEkle(borcOzet, "AKTİF - PASİF FARKI", fark, farkHareket, OzetGenelToplam);

            // The detail table is built before the USD step so it gets USD columns too; its
            // current TRY column is named TryTutar, unlike TutarTRY in the summaries, hence the
            // different column argument below.
            DataTable dovizDetayTablo = DovizDetayTablo(dovizDetay);

            UsdKarsiliklariniEkle(alacakOzet, kurlar.UsdKur, "TutarTRY");
            UsdKarsiliklariniEkle(borcOzet, kurlar.UsdKur, "TutarTRY");
            UsdKarsiliklariniEkle(dovizDetayTablo, kurlar.UsdKur, "TryTutar");

            return new OnMuhasebeBilancoSonuc
            {
                AlacaklarOzet = alacakOzet,
                BorclarOzet = borcOzet,
                DovizDetay = dovizDetayTablo
            };
        }

        /// <summary>
        /// Column order here must match the positional values in every Rows.Add call on these
        /// tables; KalemAdi and DovizCinsi have no explicit type.
        /// </summary>
        private static DataTable OlusturOzetTablo(string tabloAdi)
        {
            DataTable tablo = new DataTable(tabloAdi);
            tablo.Columns.Add("KalemAdi");
            tablo.Columns.Add("DovizTutar", typeof(decimal));
            tablo.Columns.Add("DovizCinsi");
            tablo.Columns.Add("Kur", typeof(decimal));
            tablo.Columns.Add("TutarHareketTRY", typeof(decimal));
            tablo.Columns.Add("TutarTRY", typeof(decimal));
            tablo.Columns.Add("SatirTipi", typeof(int));
            return tablo;
        }

        private static void OzetAnaGrupEkle(DataTable tablo, string baslik)
        {
            // Heading rows leave every amount DBNull, so the USD step also leaves their USD
            // columns null.
            tablo.Rows.Add(baslik, DBNull.Value, "", DBNull.Value, DBNull.Value, DBNull.Value, OzetAnaGrup);
        }

        private static void OzetKalemEkle(DataTable tablo, string kalemAdi, KalemDovizToplayici veri)
        {
            // A row is skipped only when both totals are zero, so a line with zero current value
            // but a non-zero movement-time value still appears.
            if (veri == null || (veri.ToplamTry == decimal.Zero && veri.ToplamHareketTry == decimal.Zero)) return;
            tablo.Rows.Add(kalemAdi, DBNull.Value, "", DBNull.Value, veri.ToplamHareketTry, veri.ToplamTry, OzetKalem);
            DovizKirilimSatirlariniEkle(tablo, veri, "   ");
        }

        /// <summary>
        /// Sums the non-null sub-items for a header row, omitting the whole group when both sums
        /// are zero; each non-zero sub-item then follows indented three spaces, with its currency
        /// rows indented six.
        /// </summary>
        private static void OzetGrupKalemEkle(DataTable tablo, string kalemAdi, params AltKalem[] altKalemler)
        {
            if (altKalemler == null || altKalemler.Length == 0) return;
            decimal toplamTry = 0; decimal toplamHareketTry = 0;
            foreach (AltKalem altKalem in altKalemler)
            {
                if (altKalem != null && altKalem.Veri != null)
                {
                    toplamTry += altKalem.Veri.ToplamTry; toplamHareketTry += altKalem.Veri.ToplamHareketTry;
                }
            }
            if (toplamTry == decimal.Zero && toplamHareketTry == decimal.Zero) return;
            tablo.Rows.Add(kalemAdi, DBNull.Value, "", DBNull.Value, toplamHareketTry, toplamTry, OzetKalem);
            foreach (AltKalem altKalem in altKalemler)
            {
                if (altKalem == null || altKalem.Veri == null || (altKalem.Veri.ToplamTry == decimal.Zero && altKalem.Veri.ToplamHareketTry == decimal.Zero)) continue;
                tablo.Rows.Add("   " + altKalem.Ad, DBNull.Value, "", DBNull.Value, altKalem.Veri.ToplamHareketTry, altKalem.Veri.ToplamTry, OzetAltKalem);
                DovizKirilimSatirlariniEkle(tablo, altKalem.Veri, "      ");
            }
        }

        private static void DovizKirilimSatirlariniEkle(DataTable tablo, KalemDovizToplayici veri, string girinti)
        {
            if (veri == null) return;
            // Only currency rows with a non-zero current or movement-time TRY amount are shown.
            foreach (DovizBirikim satir in veri.Satirlar.Where(s => s.TryTutar != decimal.Zero || s.HareketTryTutar != decimal.Zero))
            {
                // Types 1 and below are labelled TRY whatever DovizCinsi holds; other types use
                // their currency code after the indent.
                string dovizAdi = satir.DovizTuru <= 1 ? girinti + "TRY" : girinti + satir.DovizCinsi;
                tablo.Rows.Add(dovizAdi, satir.DovizTutar, satir.DovizCinsi, satir.Kur, satir.HareketTryTutar, satir.TryTutar, OzetDovizKirilim);
            }
        }

        /// <summary>
        /// Totals carry no currency amount or rate, only the two TRY amounts and the caller's row
        /// type.
        /// </summary>
        private static void OzetToplamEkle(DataTable tablo, string baslik, decimal tutar, decimal hareketTutar, int satirTipi)
        {
            tablo.Rows.Add(baslik, DBNull.Value, "", DBNull.Value, hareketTutar, tutar, satirTipi);
        }

        private static DataTable DovizDetayTablo(List<DovizDetaySatir> satirlar)
        {
            DataTable tablo = new DataTable("OnMuhasebeBilancoDoviz");
            tablo.Columns.Add("Modul");
            tablo.Columns.Add("Aciklama");
            tablo.Columns.Add("DovizCinsi");
            tablo.Columns.Add("DovizTuru", typeof(int));
            tablo.Columns.Add("DovizTutar", typeof(decimal));
            tablo.Columns.Add("Kur", typeof(decimal));
            tablo.Columns.Add("TutarHareketTRY", typeof(decimal));
            tablo.Columns.Add("TryTutar", typeof(decimal));

            // OrderBy and ThenBy are stable, so rows with the same Modul and Aciklama keep the
            // order the collectors added them.
            foreach (DovizDetaySatir s in satirlar.OrderBy(x => x.Modul).ThenBy(x => x.Aciklama))
            {
                tablo.Rows.Add(s.Modul, s.Aciklama, s.DovizCinsi, s.DovizTuru, s.DovizTutar, s.Kur, s.HareketTryTutar, s.TryTutar);
            }

            return tablo;
        }

        // Snapshot'taki Rates/Dovizturleri üzerinden kurları çözer.
        private static decimal KurGetir(BalanceSnapshot erp, int? dovizTuru, DateTime tarih, OnMuhasebeBilancoKurlar kurlar)
        {
            // Null or types 1 and below are treated as TRY and get a rate of 1.
            if (dovizTuru == null || dovizTuru.Value <= 1) return 1m;

            int kurTuru = dovizTuru.Value;
            try
            {
                // KurDovizTuru tanımlıysa kur onun üzerinden alınır.
                Dovizturleri dt = erp.Dovizturleri.FirstOrDefault(d => (int)d.DovizTuru == dovizTuru.Value);
                // Only a redirect to a type above 1 is applied; if the lookup throws or finds
                // nothing, kurTuru stays the original type.
                if (dt != null && dt.KurDovizTuru != null && (int)dt.KurDovizTuru > 1)
                    kurTuru = (int)dt.KurDovizTuru;
            }
            catch { }

            // Types 2 to 5 read the rates passed in kurlar; any other type indexes erp.Rates by
            // its number. Example: a type whose KurDovizTuru is 2 is priced with UsdKur.
            switch (kurTuru)
            {
                case 2:
                    return kurlar.UsdKur;
                case 3:
                    return kurlar.EurKur;
                case 4:
                    return kurlar.SarKur;
                case 5:
                    return kurlar.GbpKur;
                default:
                    return erp.Rates[kurTuru];
            }
        }

        private static string DovizCinsiGetir(BalanceSnapshot erp, int? dovizTuru)
        {
            // Returns the MerkezBankasıKodu of the first matching type, falling back to "TRY" for
            // null or low types, no match, a null code or any exception.
            if (dovizTuru == null || dovizTuru.Value <= 1) return "TRY";
            try
            {
                return erp.Dovizturleri.Where(d => (int)d.DovizTuru == dovizTuru.Value).Select(d => d.MerkezBankasıKodu).FirstOrDefault() ?? "TRY";
            }
            catch { return "TRY"; }
        }

        private static decimal TryCevir(decimal dovizTutar, decimal kur, int? dovizTuru)
        {
            // TRY amounts pass through unchanged, ignoring kur; for other types, e.g. 100 at a
            // rate of 30 gives 3000.
            if (dovizTuru == null || dovizTuru.Value <= 1) return dovizTutar;
            return dovizTutar * kur;
        }

        private static decimal UsdCevir(decimal tryTutar, decimal usdKur)
        {
            // A zero or negative rate yields zero instead of dividing; otherwise e.g. 3400 at a
            // rate of 34 gives 100.
            if (usdKur <= decimal.Zero) return decimal.Zero;
            return tryTutar / usdKur;
        }

        private static void UsdKarsiliklariniEkle(DataTable tablo, decimal usdKur, string guncelTryKolon)
        {
            if (tablo == null) return;
            // The USD columns are added only if missing, so the method can run on any of the three
            // tables.
            if (!tablo.Columns.Contains("TutarHareketUSD")) tablo.Columns.Add("TutarHareketUSD", typeof(decimal));
            if (!tablo.Columns.Contains("TutarUSD")) tablo.Columns.Add("TutarUSD", typeof(decimal));

            foreach (DataRow row in tablo.Rows)
            {
                try
                {
                    // DBNull amounts, such as on heading rows, stay DBNull in USD; a conversion
                    // exception also leaves DBNull instead of stopping the loop.
                    if (tablo.Columns.Contains("TutarHareketTRY") && row["TutarHareketTRY"] != DBNull.Value && row["TutarHareketTRY"] != null)
                        row["TutarHareketUSD"] = UsdCevir(Convert.ToDecimal(row["TutarHareketTRY"]), usdKur);
                    else
                        row["TutarHareketUSD"] = DBNull.Value;
                }
                catch { row["TutarHareketUSD"] = DBNull.Value; }

                try
                {
                    // The current TRY column name comes from the caller because the detail table
                    // names it differently from the summaries.
                    if (tablo.Columns.Contains(guncelTryKolon) && row[guncelTryKolon] != DBNull.Value && row[guncelTryKolon] != null)
                        row["TutarUSD"] = UsdCevir(Convert.ToDecimal(row[guncelTryKolon]), usdKur);
                    else
                        row["TutarUSD"] = DBNull.Value;
                }
                catch { row["TutarUSD"] = DBNull.Value; }
            }
        }

        /// <summary>
        /// Derives the movement-time TRY value. A recorded TRY within 0.01 of the non-zero foreign
        /// amount is treated as unconverted: e.g. 100 units recorded as 100 with rate 30 give 3000.
        /// A recorded 3000 is used as is. With no recorded TRY, the recorded rate times the amount
        /// is used; without that, the current value.
        /// </summary>
        private static decimal HareketTryHesapla(int? dovizTuru, decimal dovizTutar, decimal? kayitTry, decimal? kayitKuru, decimal guncelTry)
        {
            // TRY and untyped amounts have no separate movement-time value, so the current TRY
            // amount is returned.
            if (dovizTuru == null || dovizTuru.Value <= 1) return guncelTry;
            if (kayitTry != null && kayitTry.Value != decimal.Zero)
            {
                if (dovizTutar != decimal.Zero && Math.Abs(kayitTry.Value - dovizTutar) < 0.01m)
                {
                    if (kayitKuru != null && kayitKuru.Value > 0)
                        return dovizTutar * kayitKuru.Value;
                    return guncelTry;
                }
                // Also reached when dovizTutar is zero, since the near-equality check requires a
                // non-zero foreign amount.
                return kayitTry.Value;
            }
            if (kayitKuru != null && kayitKuru.Value > 0)
                return dovizTutar * kayitKuru.Value;
            return guncelTry;
        }

        private static void TutarEkle(KalemDovizToplayici hedef, int? dovizTuru, string dovizCinsi, decimal dovizTutar, decimal kur, decimal tryTutar, decimal hareketTryTutar)
        {
            // Delegates straight to the accumulator, which must not be null.
            hedef.Ekle(dovizTuru, dovizCinsi, dovizTutar, kur, tryTutar, hareketTryTutar);
        }

        private static void DovizDetayKaydet(List<DovizDetaySatir> liste, string modul, string aciklama, int? dovizTuru, string dovizCinsi, decimal dovizTutar, decimal kur, decimal tryTutar, decimal hareketTryTutar)
        {
            // Rows with both TRY amounts zero are not recorded; a null currency type is stored as
            // 1.
            if (tryTutar == decimal.Zero && hareketTryTutar == decimal.Zero) return;
            liste.Add(new DovizDetaySatir
            {
                Modul = modul,
                Aciklama = aciklama,
                DovizTuru = dovizTuru ?? 1,
                DovizCinsi = dovizCinsi,
                DovizTutar = dovizTutar,
                Kur = kur,
                TryTutar = tryTutar,
                HareketTryTutar = hareketTryTutar
            });
        }

        /// <summary>
        /// Filter 2 keeps rows whose flag is true or null, filter 1 keeps false or null, and any
        /// other value returns the source unfiltered.
        /// </summary>
        private static IQueryable<T> GizliBelgeFiltrele<T>(IQueryable<T> kaynak, int filtre, System.Linq.Expressions.Expression<Func<T, bool?>> gizliSecici)
        {
            if (filtre != 1 && filtre != 2)
            {
                return kaynak;
            }

            // The condition is assembled as an expression tree that reuses the selector's own
            // parameter, so the new body stays bound to it and the query provider can translate
            // it.
            System.Linq.Expressions.ParameterExpression parametre = gizliSecici.Parameters[0];
            System.Linq.Expressions.Expression govde = gizliSecici.Body;
            System.Linq.Expressions.Expression hedefDeger = System.Linq.Expressions.Expression.Constant(filtre == 2 ? (bool?)true : false, typeof(bool?));
            System.Linq.Expressions.Expression nullKontrol = System.Linq.Expressions.Expression.Equal(govde, System.Linq.Expressions.Expression.Constant(null, typeof(bool?)));
            System.Linq.Expressions.Expression degerKontrol = System.Linq.Expressions.Expression.Equal(govde, hedefDeger);
            System.Linq.Expressions.Expression kosul = System.Linq.Expressions.Expression.OrElse(degerKontrol, nullKontrol);
            return kaynak.Where(System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(kosul, parametre));
        }
    }
}
