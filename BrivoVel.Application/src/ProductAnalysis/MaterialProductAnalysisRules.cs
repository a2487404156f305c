/*
 * Builds one analysis page per material from a preloaded data bundle. Each page holds dimension
 * rows, stock per warehouse, recent invoices, orders and quotes with price columns, OEM codes,
 * fixed price lists and a merged supplier list. Calculate drives everything and builds two account
 * lookups once per call. Every material then filters the full document lists again, so the cost
 * grows with materials times documents. Shared helpers format numbers in tr-TR and dates as
 * dd.MM.yyyy. BelgeFiyatYaz resolves each document's currency and rate and fills one price row. No
 * state survives between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrivoVel.Application.ProductAnalysis
{
    public static class MaterialProductAnalysisRules
    {
        public static List<MalzemeDetayliUrunAnalizSayfa> Calculate(MaterialProductAnalysisData data)
        {
            var malzemeler = data.malzemeler;
            var ambarlar = data.ambarlar;
            var resimler = data.resimler;
            var alternatifler = data.alternatifler;
            var musteriKodlari = data.musteriKodlari;
            var tedarikciler = data.tedarikciler;
            var fiyatlar = data.fiyatlar;
            var cariler = data.cariler;
            var faturalar = data.faturalar;
            var irsaliyeler = data.irsaliyeler;
            var siparisler = data.siparisler;
            var teklifler = data.teklifler;
            var dovizler = data.dovizler;
            var guncelKurAlis = data.guncelKurAlis;
            var guncelKurSatis = data.guncelKurSatis;

            // ToDictionary throws if two accounts share a CariId. Duplicate codes in cariByKod are
            // instead grouped case-insensitively, and the first account in input order wins.
            var cariById = cariler.ToDictionary(c => c.CariId);
            var cariByKod = cariler.Where(c => c.Kodu != null)
                .GroupBy(c => c.Kodu!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var sayfalar = new List<MalzemeDetayliUrunAnalizSayfa>();

            // Each material yields exactly one page, and pages keep the input order of malzemeler.
            foreach (var malz in malzemeler)
            {
                // Only the first three sale prices are copied onto the page itself; FiyatS4 and
                // FiyatS5 appear only in FiyatListeleri. IrsaliyeMiktari sums every matching
                // irsaliye row, and a null Miktar counts as 0.
                var sayfa = new MalzemeDetayliUrunAnalizSayfa
                {
                    MalzemeId = malz.MalzemeId,
                    Kodu = malz.Kodu,
                    Adi = malz.Adi,
                    Olculer = OlculerOlustur(malz),
                    FiyatS1 = malz.FiyatS1 ?? 0,
                    FiyatS2 = malz.FiyatS2 ?? 0,
                    FiyatS3 = malz.FiyatS3 ?? 0,
                    FiyatS1D = malz.FiyatS1D ?? 0,
                    FiyatS2D = malz.FiyatS2D ?? 0,
                    FiyatS3D = malz.FiyatS3D ?? 0,
                    IrsaliyeMiktari = irsaliyeler.Where(x => x.MalzemeId == malz.MalzemeId).Sum(x => x.Miktar ?? 0)
                };

                // Only the first image record for the material is used. Its first non-null image
                // among img1, img2 and img3 wins, so Resim is null when all three are null.
                var resim = resimler.FirstOrDefault(r => r.MalzemeId == malz.MalzemeId);
                if (resim != null)
                    sayfa.Resim = resim.img1 ?? resim.img2 ?? resim.img3;

                // Stocks is keyed by material and then by warehouse code. A material missing from
                // it gets an empty map, so every warehouse then shows 0.
                var ambarStok = data.Stocks.GetValueOrDefault(malz.MalzemeId) ?? new Dictionary<string, decimal>();
                sayfa.Ambarlar = new List<MalzemeDetayliUrunAnalizAmbar>();
                // Every warehouse in ambarlar gets a row, in list order, even with a null code or
                // no stock. TryGetValue leaves miktar at 0 when the code is absent.
                foreach (var amb in ambarlar)
                {
                    decimal miktar = 0;
                    if (amb.AmbarKodu != null)
                        ambarStok.TryGetValue(amb.AmbarKodu, out miktar);

                    sayfa.Ambarlar.Add(new MalzemeDetayliUrunAnalizAmbar
                    {
                        AmbarKodu = amb.AmbarKodu,
                        Adi = string.IsNullOrEmpty(amb.Adi) ? amb.AmbarKodu : amb.Adi,
                        Miktar = miktar
                    });
                }
                // The total covers only the listed warehouses, so stock held under a code that is
                // not in ambarlar is not counted.
                sayfa.ToplamStok = sayfa.Ambarlar.Sum(a => a.Miktar);

                var malzFaturalar = faturalar.Where(f => f.MalzemeId == malz.MalzemeId).ToList();
                // Invoices are split by Turu. Values 1, 2 and 4 feed alislar, 7, 8 and 9 feed
                // satislar, 6 feeds alisIade and 3 feeds satisIade. Any other Turu is ignored
                // everywhere on the page.
                var alislar = malzFaturalar.Where(f => f.Turu == 1 || f.Turu == 2 || f.Turu == 4).ToList();
                var satislar = malzFaturalar.Where(f => f.Turu == 7 || f.Turu == 8 || f.Turu == 9).ToList();
                var alisIade = malzFaturalar.Where(f => f.Turu == 6).ToList();
                var satisIade = malzFaturalar.Where(f => f.Turu == 3).ToList();

                // Rows are ranked by net price per main unit, and on a tie the newer one comes
                // first. Example: Net 100 with AnaMiktari 4 gives 25, and Net 90 with AnaMiktari 0
                // and Miktar 3 gives 30, so the 25 row is listed first. Only two rows are kept.
                sayfa.EnUcuzSatis = satislar
                    .OrderBy(f => NetAnaBirimFiyat(f.Net, f.AnaMiktari, f.Miktar, f.BrmFiyati))
                    .ThenByDescending(f => f.Tarih)
                    .Take(2)
                    .Select(f => FaturaSatir(f, cariById, dovizler, malz.Kodu))
                    .ToList();

                // Descending order on a nullable date puts undated documents last. This holds for
                // every newest-first list below.
                sayfa.AlisFaturalari = alislar
                    .OrderByDescending(f => f.Tarih)
                    .Take(10)
                    .Select(f => FaturaSatir(f, cariById, dovizler, malz.Kodu))
                    .ToList();

                sayfa.SatisFaturalari = satislar
                    .OrderByDescending(f => f.Tarih)
                    .Take(10)
                    .Select(f => FaturaSatir(f, cariById, dovizler, malz.Kodu))
                    .ToList();

                sayfa.AlisIadeFaturalari = alisIade
                    .OrderByDescending(f => f.Tarih)
                    .Take(3)
                    .Select(f => FaturaSatir(f, cariById, dovizler, malz.Kodu))
                    .ToList();

                // Location totals use every sale and return of the material, not just the ten rows
                // shown above.
                sayfa.LokasyonSatis = LokasyonSatisOlustur(satislar, satisIade, sayfa.Ambarlar);

                // Orders with Turu 2 become SatisSiparisleri and those with Turu 1 become
                // AlisSiparisleri, keeping the 20 newest of each.
                sayfa.SatisSiparisleri = siparisler
                    .Where(s => s.MalzemeId == malz.MalzemeId && s.Turu == 2)
                    .OrderByDescending(s => s.Tarih)
                    .Take(20)
                    .Select(s => SiparisSatir(s, cariById, dovizler, malz.Kodu))
                    .ToList();

                sayfa.AlisSiparisleri = siparisler
                    .Where(s => s.MalzemeId == malz.MalzemeId && s.Turu == 1)
                    .OrderByDescending(s => s.Tarih)
                    .Take(20)
                    .Select(s => SiparisSatir(s, cariById, dovizler, malz.Kodu))
                    .ToList();

                // Quotes are not filtered by Turu. Unlike invoice rows, they show BelgeNo in No
                // when it is present and carry Aciklama.
                sayfa.AlisTeklifleri = teklifler
                    .Where(t => t.MalzemeId == malz.MalzemeId)
                    .OrderByDescending(t => t.Tarih)
                    .Take(20)
                    .Select(t =>
                    {
                        var cari = CariBul(t.CariId, cariById);
                        var satirT = new MalzemeDetayliUrunAnalizSatir
                        {
                            CariKodu = cari?.Kodu ?? "",
                            CariUnvan = cari?.Adi ?? "",
                            No = string.IsNullOrEmpty(t.BelgeNo) ? t.No : t.BelgeNo,
                            Tarih = TarihYazi(t.Tarih),
                            Miktar = t.Miktar ?? 0,
                            Aciklama = t.Aciklama
                        };
                        BelgeFiyatYaz(satirT, t, dovizler);
                        return satirT;
                    })
                    .ToList();

                sayfa.Oem = OemOlustur(malz, alternatifler);
                sayfa.FiyatListeleri = FiyatListesiOlustur(malz);
                // The supplier list receives every purchase invoice of the material, not only the
                // ten shown, so a supplier's latest price can come from an older document.
                sayfa.TedarikciCapraz = TedarikciCaprazOlustur(
                    malz.MalzemeId, fiyatlar, tedarikciler, musteriKodlari, alislar,
                    cariById, cariByKod, dovizler, guncelKurAlis, guncelKurSatis);

                sayfalar.Add(sayfa);
            }

            return sayfalar;
        }

        /// <summary>
        /// Rows are added in a fixed order: the three dimensions, the unit of measure, units 1 to
        /// 4, then the optional density, conversion and pipe diameter rows. The three dimension
        /// rows are always present; a null value prints as "0,00" plus the unit.
        /// </summary>
        private static List<MalzemeDetayliUrunAnalizSatir> OlculerOlustur(Malzeme malz)
        {
            int sira = 1;
            var liste = new List<MalzemeDetayliUrunAnalizSatir>();
            var brm = malz.OlcuBrm ?? "";

            OlcuSatirEkle(liste, "En (W)", OlcuDeger(malz.En, brm));
            OlcuSatirEkle(liste, "Boy (L)", OlcuDeger(malz.Boy, brm));
            OlcuSatirEkle(liste, "Yükseklik (T)", OlcuDeger(malz.Yukseklik, brm));
            OlcuSatirEkle(liste, "Ölçü Brm", brm);

            // For unit 1 the constant sira (1) is passed as the multiplier and no divisor is
            // given, so its row always ends with "× 1,00".
            OlcuBirimEkle(liste, "1", malz.Brm1, sira, null, malz.Brm1NetKg, malz.Brm1BrutKg, malz.Brm1Hacim);
            OlcuBirimEkle(liste, "2", malz.Brm2, malz.Brm2Carpan, malz.Brm2Bolen, malz.Brm2NetKg, malz.Brm2BrutKg, malz.Brm2Hacim);
            OlcuBirimEkle(liste, "3", malz.Brm3, malz.Brm3Carpan, malz.Brm3Bolen, malz.Brm3NetKg, malz.Brm3BrutKg, malz.Brm3Hacim);
            OlcuBirimEkle(liste, "4", malz.Brm4, malz.Brm4Carpan, malz.Brm4Bolen, malz.Brm4NetKg, malz.Brm4BrutKg, malz.Brm4Hacim);

            // Density and both diameters are shown only when set and non-zero.
            if (malz.OlcuDensity_kg_m3 != null && malz.OlcuDensity_kg_m3 != 0)
                OlcuSatirEkle(liste, "Özgül Ağırlık", N2Olcu(malz.OlcuDensity_kg_m3) + " kg/m³");

            var donusum = OlcuDonusumYazi(malz.OlcuMiktarDonusumTuru);
            if (!string.IsNullOrWhiteSpace(donusum))
                OlcuSatirEkle(liste, "Dönüşüm Türü", donusum);

            if (malz.DisCapBoru != null && malz.DisCapBoru != 0)
                OlcuSatirEkle(liste, "Dış Çap", N2Olcu(malz.DisCapBoru) + (brm != "" ? " " + brm : ""));

            if (malz.IcCapBoru != null && malz.IcCapBoru != 0)
                OlcuSatirEkle(liste, "İç Çap", N2Olcu(malz.IcCapBoru) + (brm != "" ? " " + brm : ""));

            if (liste.Count == 0)
                OlcuSatirEkle(liste, "Ölçü", "");

            return liste;
        }

        /// <summary>
        /// Adds the row for one unit and the weight and volume rows for that unit. Units 2 to 4 are
        /// skipped entirely when their name is blank. Unit 1 always gets a row, plus Net Kg, Brüt
        /// Kg and Hacim rows even when those are zero. Other units add weight and volume rows only
        /// for non-zero values.
        /// </summary>
        private static void OlcuBirimEkle(
            List<MalzemeDetayliUrunAnalizSatir> liste,
            string sira, string? adi,
            decimal? carpan, decimal? bolen,
            decimal? netKg, decimal? brutKg, decimal? hacim)
        {
            if (string.IsNullOrWhiteSpace(adi) && sira != "1")
                return;

            // Parts are joined with four spaces. Example: name "KOLI" with multiplier 12 and no
            // divisor gives "KOLI    × 12,00".
            var parcalar = new List<string>();
            if (!string.IsNullOrWhiteSpace(adi))
                parcalar.Add(adi!.Trim());
            if (carpan != null && carpan != 0)
                parcalar.Add("× " + N2Olcu(carpan));
            if (bolen != null && bolen != 0)
                parcalar.Add("÷ " + N2Olcu(bolen));

            OlcuSatirEkle(liste, "Birim " + sira, string.Join("    ", parcalar));

            if (sira == "1")
            {
                OlcuSatirEkle(liste, "Net Kg", N2Olcu(netKg));
                OlcuSatirEkle(liste, "Brüt Kg", N2Olcu(brutKg));
                OlcuSatirEkle(liste, "Hacim (Lt)", N2Olcu(hacim));
            }
            else
            {
                if (netKg != null && netKg != 0) OlcuSatirEkle(liste, "Net Kg " + sira, N2Olcu(netKg));
                if (brutKg != null && brutKg != 0) OlcuSatirEkle(liste, "Brüt Kg " + sira, N2Olcu(brutKg));
                if (hacim != null && hacim != 0) OlcuSatirEkle(liste, "Hacim " + sira, N2Olcu(hacim));
            }
        }

        /// <summary>
        /// A row with a blank label is dropped silently. The label goes into Aciklama and the value
        /// into Cross.
        /// </summary>
        private static void OlcuSatirEkle(List<MalzemeDetayliUrunAnalizSatir> liste, string ad, string deger)
        {
            if (string.IsNullOrWhiteSpace(ad))
                return;

            liste.Add(new MalzemeDetayliUrunAnalizSatir
            {
                Aciklama = ad,
                Cross = deger ?? ""
            });
        }

        /// <summary>
        /// The unit is appended after a space only when it is non-blank, so with an empty unit the
        /// result is just the formatted number.
        /// </summary>
        private static string OlcuDeger(decimal? deger, string brm)
        {
            var yazi = N2Olcu(deger);
            return !string.IsNullOrWhiteSpace(brm) ? yazi + " " + brm : yazi;
        }

        /// <summary>
        /// The value is used as a zero-based index into the six names, so 0 gives "KG" and 5 gives
        /// "CM3". Null, negative or too-large values give "", which makes the caller skip the row.
        /// </summary>
        private static string OlcuDonusumYazi(int? turu)
        {
            string[] list = new string[] { "KG", "M2", "M3", "GRAM", "CM2", "CM3" };

            return turu == null || turu < 0 || turu >= list.Length
                ? ""
                : list[turu.Value];
        }

        /// <summary>
        /// Null is formatted as zero. Turkish formatting uses '.' to group thousands and ',' for
        /// decimals, so 1234.5 becomes "1.234,50".
        /// </summary>
        private static string N2Olcu(decimal? deger)
        {
            var ic = CultureInfo.GetCultureInfo("tr-TR");
            return (deger ?? 0m).ToString("N2", ic);
        }

        /// <summary>
        /// The net total is divided by the main-unit quantity when it is non-zero, otherwise by the
        /// document quantity. When both are missing or zero, the stored unit price is returned.
        /// Example: Net 300 with AnaMiktari 0 and Miktar 4 gives 75.
        /// </summary>
        private static decimal NetAnaBirimFiyat(decimal? net, decimal? anaMiktar, decimal? miktar, decimal? brmFiyat)
        {
            if (anaMiktar != null && anaMiktar != 0)
                return (net ?? 0) / anaMiktar.Value;
            if (miktar != null && miktar != 0)
                return (net ?? 0) / miktar.Value;
            return brmFiyat ?? 0;
        }

        /// <summary>
        /// A currency type of 1 or less, or null, which defaults to 1, always yields rate 1.
        /// Otherwise the flag chooses which map is tried first, the other map is the fallback,
        /// non-positive rates are skipped, and 1 is returned when neither map has a usable rate.
        /// </summary>
        private static decimal GuncelKurAl(Dictionary<short, decimal> alis, Dictionary<short, decimal> satis, short? turu, bool alisFiyat)
        {
            var dt = turu ?? 1;
            if (dt <= 1)
                return 1m;

            decimal kur;
            if (alisFiyat)
            {
                if (alis != null && alis.TryGetValue(dt, out kur) && kur > 0)
                    return kur;
                if (satis != null && satis.TryGetValue(dt, out kur) && kur > 0)
                    return kur;
            }
            else
            {
                if (satis != null && satis.TryGetValue(dt, out kur) && kur > 0)
                    return kur;
                if (alis != null && alis.TryGetValue(dt, out kur) && kur > 0)
                    return kur;
            }

            return 1m;
        }

        /// <summary>
        /// The line's DovizTuru is used when it is above 1; otherwise the document's type is used,
        /// with a default of 1. The rate prefers DovizKuru above 1, then any positive
        /// BelgeDovizKuru, then a DovizKuru between 0 and 1, and finally 1. Example: DovizKuru 0.5
        /// with BelgeDovizKuru 30 gives 30, and with BelgeDovizKuru 0 it gives 0.5.
        /// </summary>
        private static void BelgeDovizCoz(MalzemeDetayliUrunAnalizBelge b, out short turu, out decimal kur)
        {
            turu = (b.DovizTuru ?? 0) > 1 ? b.DovizTuru!.Value : (b.BelgeDovizTuru ?? 1);
            if (turu <= 1)
            {
                kur = 1m;
                return;
            }

            decimal pk = b.DovizKuru ?? 0m;
            decimal pb = b.BelgeDovizKuru ?? 0m;
            if (pk > 1m)
            {
                kur = pk;
                return;
            }

            if (pb > 0)
            {
                kur = pb;
                return;
            }

            kur = pk > 0 ? pk : 1m;
        }

        /// <summary>
        /// For a foreign currency the TL net is divided by the rate, so 300 TL at rate 30 gives 10.
        /// The stored currency unit price is used only when the rate is not positive.
        /// </summary>
        private static decimal DovizliNetBirim(short turu, decimal kur, decimal? dovizBirimFiyat, decimal netTry)
        {
            if (turu <= 1)
                return netTry;
            if (kur > 0)
                return netTry / kur;
            if (dovizBirimFiyat != null && dovizBirimFiyat != 0)
                return dovizBirimFiyat.Value;
            return netTry;
        }

        /// <summary>
        /// YpbFiyat always holds the TL net per unit, and HpbFiyat holds the same amount in the
        /// document currency. For a TL document both values are equal and Kur is 1.
        /// </summary>
        private static void BelgeFiyatYaz(MalzemeDetayliUrunAnalizSatir satir, MalzemeDetayliUrunAnalizBelge b, Dictionary<short, string> dovizler)
        {
            BelgeDovizCoz(b, out var turu, out var kur);
            var netTry = NetAnaBirimFiyat(b.Net, b.AnaMiktari, b.Miktar, b.BrmFiyati);

            satir.YpbFiyat = netTry;
            satir.Ypb = "TL";
            satir.Kur = kur;
            satir.HpbFiyat = DovizliNetBirim(turu, kur, b.DovizBirimFiyat, netTry);
            satir.Hpb = DovizYazi(turu, dovizler);
        }

        /// <summary>
        /// Types of 1 or less, or a type whose entry in the name map is missing or empty, are
        /// labelled "TL".
        /// </summary>
        private static string DovizYazi(short? turu, Dictionary<short, string> sozluk)
        {
            if (turu == null || turu <= 1)
                return "TL";
            if (sozluk.TryGetValue(turu.Value, out var d) && !string.IsNullOrEmpty(d))
                return d;
            return "TL";
        }

        private static string TarihYazi(DateTime? tarih)
        {
            return tarih == null ? "" : tarih.Value.ToString("dd.MM.yyyy");
        }

        /// <summary>
        /// The text is parsed back with the same dd.MM.yyyy pattern used by TarihYazi. Empty or
        /// unparseable text maps to DateTime.MinValue, so such rows sort last in a newest-first
        /// order.
        /// </summary>
        private static DateTime TarihSirala(string? tarih)
        {
            return DateTime.TryParseExact(tarih, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
                ? t
                : DateTime.MinValue;
        }

        /// <summary>
        /// Returns null for a null or unknown id, and callers then show empty account code and
        /// name.
        /// </summary>
        private static MalzemeDetayliUrunAnalizCari? CariBul(int? cariId, Dictionary<int, MalzemeDetayliUrunAnalizCari> cariById)
        {
            if (cariId == null)
                return null;

            if (cariById.TryGetValue(cariId.Value, out var c))
                return c;

            return null;
        }

        /// <summary>
        /// Builds one invoice row and shows the material code on every row, then fills the price
        /// columns through BelgeFiyatYaz.
        /// </summary>
        private static MalzemeDetayliUrunAnalizSatir FaturaSatir(
            MalzemeDetayliUrunAnalizBelge f,
            Dictionary<int, MalzemeDetayliUrunAnalizCari> cariById,
            Dictionary<short, string> dovizler,
            string malzemeKodu)
        {
            var cari = CariBul(f.CariId, cariById);
            var miktar = f.Miktar ?? 0;
            var satir = new MalzemeDetayliUrunAnalizSatir
            {
                Tarih = TarihYazi(f.Tarih),
                No = f.No,
                BelgeNo = f.BelgeNo,
                Brm = f.Brm,
                AnaMiktar = f.AnaMiktari ?? 0,
                CariKodu = cari?.Kodu ?? "",
                CariUnvan = cari?.Adi ?? "",
                Miktar = miktar,
                DepoKodu = f.AmbarKodu,
                MalzemeKodu = malzemeKodu
            };

            BelgeFiyatYaz(satir, f, dovizler);
            return satir;
        }

        private static MalzemeDetayliUrunAnalizSatir SiparisSatir(
            MalzemeDetayliUrunAnalizBelge s,
            Dictionary<int, MalzemeDetayliUrunAnalizCari> cariById,
            Dictionary<short, string> dovizler,
            string malzemeKodu)
        {
            var cari = CariBul(s.CariId, cariById);
            // Miktar shows the quantity still open, while Satis keeps the ordered quantity.
            // Example: ordered 10 with 4 realised gives 6, and over-delivery gives a negative
            // value.
            var kalan = (s.Miktar ?? 0) - (s.GerceklesenMiktar ?? 0);
            
            var satir = new MalzemeDetayliUrunAnalizSatir
            {
                Tarih = TarihYazi(s.Tarih),
                No = s.No,
                CariKodu = cari?.Kodu ?? "",
                CariUnvan = cari?.Adi ?? "",
                Termin = TarihYazi(s.Termin),
                DepoKodu = s.AmbarKodu,
                Miktar = kalan,
                Satis = s.Miktar ?? 0,
                MalzemeKodu = malzemeKodu
            };

            BelgeFiyatYaz(satir, s, dovizler);
            return satir;
        }

        /// <summary>
        /// Produces one row per warehouse, in the same order as the stock rows. Documents are
        /// matched by warehouse code case-insensitively, and their quantity prefers AnaMiktari over
        /// Miktar. Documents without a warehouse code match no row. Example: sales of 10 and
        /// returns of 3 give a NetSatis of 7.
        /// </summary>
        private static List<MalzemeDetayliUrunAnalizSatir> LokasyonSatisOlustur(
            List<MalzemeDetayliUrunAnalizBelge> satislar,
            List<MalzemeDetayliUrunAnalizBelge> iadeler,
            List<MalzemeDetayliUrunAnalizAmbar> ambarlar)
        {
            var list = new List<MalzemeDetayliUrunAnalizSatir>();
            foreach (var amb in ambarlar)
            {
                var kod = amb.AmbarKodu ?? "";
                var satis = satislar.Where(s => string.Equals(s.AmbarKodu, kod, StringComparison.OrdinalIgnoreCase))
                    .Sum(s => s.AnaMiktari ?? s.Miktar ?? 0);
                var iade = iadeler.Where(s => string.Equals(s.AmbarKodu, kod, StringComparison.OrdinalIgnoreCase))
                    .Sum(s => s.AnaMiktari ?? s.Miktar ?? 0);

                list.Add(new MalzemeDetayliUrunAnalizSatir
                {
                    Aciklama = amb.Adi,
                    Satis = satis,
                    Iade = iade,
                    NetSatis = satis - iade
                });
            }

            return list;
        }

        private static List<MalzemeDetayliUrunAnalizSatir> OemOlustur(
            Malzeme malz,
            List<MalzemeAlternatifKodlari> alternatifler)
        {
            var list = new List<MalzemeDetayliUrunAnalizSatir>();
            // The material's own row is added when any of the three fields has text. Its label is
            // Marka unless Marka is null or empty, in which case Aciklama1 is used. Alternative
            // codes follow in input order.
            if (!string.IsNullOrWhiteSpace(malz.UreticiKodu) || !string.IsNullOrWhiteSpace(malz.Marka) || !string.IsNullOrWhiteSpace(malz.Aciklama1))
            {
                list.Add(new MalzemeDetayliUrunAnalizSatir
                {
                    Aciklama = string.IsNullOrEmpty(malz.Marka) ? malz.Aciklama1 : malz.Marka,
                    OemNo = malz.UreticiKodu
                });
            }

            foreach (var alt in alternatifler.Where(a => a.MalzemeId == malz.MalzemeId))
            {
                list.Add(new MalzemeDetayliUrunAnalizSatir
                {
                    Aciklama = alt.Aciklama,
                    OemNo = alt.AlternatifKod
                });
            }

            return list;
        }

        /// <summary>
        /// Always returns five rows, one per sale price level, with 0 for any missing price.
        /// </summary>
        private static List<MalzemeDetayliUrunAnalizSatir> FiyatListesiOlustur(Malzeme malz)
        {
            return new List<MalzemeDetayliUrunAnalizSatir>
            {
                new() { Aciklama = "Satış Fiyat 1", YpbFiyat = malz.FiyatS1 ?? 0, HpbFiyat = malz.FiyatS1D ?? 0 },
                new() { Aciklama = "Satış Fiyat 2", YpbFiyat = malz.FiyatS2 ?? 0, HpbFiyat = malz.FiyatS2D ?? 0 },
                new() { Aciklama = "Satış Fiyat 3", YpbFiyat = malz.FiyatS3 ?? 0, HpbFiyat = malz.FiyatS3D ?? 0 },
                new() { Aciklama = "Satış Fiyat 4", YpbFiyat = malz.FiyatS4 ?? 0, HpbFiyat = malz.FiyatS4D ?? 0 },
                new() { Aciklama = "Satış Fiyat 5", YpbFiyat = malz.FiyatS5 ?? 0, HpbFiyat = malz.FiyatS5D ?? 0 }
            };
        }

        /// <summary>
        /// Merges three sources in a fixed order: price records, the supplier list, then the latest
        /// purchase invoice per account. The shared eklenen set drops any later row whose key was
        /// already added, compared case-insensitively, so an earlier source wins a tie. The result
        /// is finally re-sorted by date.
        /// </summary>
        private static List<MalzemeDetayliUrunAnalizSatir> TedarikciCaprazOlustur(
            int malzemeId,
            List<Fiyatlar> fiyatlar,
            List<MalzemeTedarikciListesi> tedarikciler,
            List<MalzemeMusteriKodu> musteriKodlari,
            List<MalzemeDetayliUrunAnalizBelge> alisFaturalari,
            Dictionary<int, MalzemeDetayliUrunAnalizCari> cariById,
            Dictionary<string, MalzemeDetayliUrunAnalizCari> cariByKod,
            Dictionary<short, string> dovizler,
            Dictionary<short, decimal> guncelKurAlis,
            Dictionary<short, decimal> guncelKurSatis)
        {
            var liste = new List<MalzemeDetayliUrunAnalizSatir>();
            var eklenen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only price records with Turu 0 or 1 are used, newest start date first, so a
            // duplicate key keeps the newest record.
            foreach (var f in fiyatlar.Where(f => f.MalzemeId == malzemeId && (f.Turu == 1 || f.Turu == 0))
                .OrderByDescending(f => f.BaslangicTarihi))
            {
                var fiyatListesiAdi = "";
                var cariKodu = f.CariKodu ?? "";
                int? cariId = null;
                if (!string.IsNullOrEmpty(cariKodu) && cariByKod.TryGetValue(cariKodu, out var c))
                {
                    fiyatListesiAdi = c.Adi;
                    cariId = c.CariId;
                }

                // The key is account code, No and Aciklama joined with '|'. It always contains two
                // separators, so it can only collide with another price record.
                var anahtar = (cariKodu + "|" + f.No + "|" + f.Aciklama).Trim();
                if (!eklenen.Add(anahtar))
                    continue;

                var capraz = "";
                if (cariId != null)
                {
                    // The cross code is taken from the first matching customer-code record, using
                    // MusteriKodu1 when it is non-empty and MusteriKodu2 otherwise. The two later
                    // loops do the same.
                    var mt = musteriKodlari.FirstOrDefault(m => m.MalzemeId == malzemeId && m.CariHesapId == cariId);
                    if (mt != null)
                        capraz = string.IsNullOrEmpty(mt.MusteriKodu1) ? mt.MusteriKodu2 : mt.MusteriKodu1;
                }

                var birim = f.Fiyat ?? 0;
                var dovizTuru = f.DovizTuru ?? 1;
                // For records with Turu 1 the current rate comes from the buying-rate map first.
                // For Turu 0 the selling-rate map is tried first.
                var satisMi = (f.Turu ?? 0) == 1;
                var kur = GuncelKurAl(guncelKurAlis, guncelKurSatis, dovizTuru, satisMi);
                // A foreign price is converted with the current rate rather than a historical one.
                // Example: a price of 10 at rate 30 gives 300 TL. Kur is reset to 1 for TL prices
                // so the column never shows a leftover rate.
                var ypb = dovizTuru > 1 ? birim * kur : birim;
                if (dovizTuru <= 1)
                    kur = 1m;

                liste.Add(new MalzemeDetayliUrunAnalizSatir
                {
                    Tarih = TarihYazi(f.BaslangicTarihi ?? f.KayıtTarihi),
                    FiyatListesi = !string.IsNullOrEmpty(fiyatListesiAdi) ? fiyatListesiAdi : (f.Aciklama ?? f.No),
                    Cross = capraz,
                    HpbFiyat = birim,
                    Hpb = DovizYazi(dovizTuru, dovizler),
                    Kur = kur,
                    YpbFiyat = ypb,
                    Ypb = "TL"
                });
            }

            foreach (var ted in tedarikciler.Where(t => t.MalzemeId == malzemeId))
            {
                // A free-text supplier name takes precedence over the linked account's name, but
                // the account code is always taken from the account when it is found.
                var firmaAd = ted.TedarikciSerbestAd;
                var cariKodu = "";
                if (ted.TedarikciCariId != null)
                {
                    var c = CariBul(ted.TedarikciCariId, cariById);
                    if (c != null)
                    {
                        firmaAd = string.IsNullOrEmpty(firmaAd) ? c.Adi : firmaAd;
                        cariKodu = c.Kodu;
                    }
                }

                // The key trims the '|' separators at either end, so a supplier with no account
                // code keys on its name alone. Example: "" plus "|ACME" becomes "ACME".
                var anahtar = (cariKodu + "|" + firmaAd).Trim('|');
                if (!eklenen.Add(anahtar))
                    continue;

                var capraz = "";
                if (ted.TedarikciCariId != null)
                {
                    var mt = musteriKodlari.FirstOrDefault(m => m.MalzemeId == malzemeId && m.CariHesapId == ted.TedarikciCariId);
                    if (mt != null)
                        capraz = string.IsNullOrEmpty(mt.MusteriKodu1) ? mt.MusteriKodu2 : mt.MusteriKodu1;
                }

                // The row takes its date and price from the newest purchase invoice of the linked
                // account. Suppliers without a linked account never match an invoice.
                var son = alisFaturalari
                    .Where(a => ted.TedarikciCariId != null && a.CariId == ted.TedarikciCariId)
                    .OrderByDescending(a => a.Tarih)
                    .FirstOrDefault();

                var satir = new MalzemeDetayliUrunAnalizSatir
                {
                    Tarih = son != null ? TarihYazi(son.Tarih) : "",
                    FiyatListesi = firmaAd,
                    Cross = capraz
                };

                // When no invoice is found, the row gets TL labels and rate 1, and its price
                // fields are not set.
                if (son != null)
                    BelgeFiyatYaz(satir, son, dovizler);
                else
                {
                    satir.Hpb = "TL";
                    satir.Ypb = "TL";
                    satir.Kur = 1m;
                }

                liste.Add(satir);
            }

            // Purchase invoices are grouped by account, and only the newest of each group is used.
            // Invoices without an account form one group whose key trims to an empty string.
            foreach (var alis in alisFaturalari.GroupBy(a => a.CariId).Select(g => g.OrderByDescending(x => x.Tarih).First()))
            {
                var cari = CariBul(alis.CariId, cariById);
                var cariKodu = cari?.Kodu ?? "";
                var firmaAd = cari?.Adi ?? "";
                var anahtar = (cariKodu + "|" + firmaAd).Trim('|');
                if (!eklenen.Add(anahtar))
                    continue;

                var capraz = "";
                if (alis.CariId != null)
                {
                    var mt = musteriKodlari.FirstOrDefault(m => m.MalzemeId == malzemeId && m.CariHesapId == alis.CariId);
                    if (mt != null)
                        capraz = string.IsNullOrEmpty(mt.MusteriKodu1) ? mt.MusteriKodu2 : mt.MusteriKodu1;
                }

                var satir = new MalzemeDetayliUrunAnalizSatir
                {
                    Tarih = TarihYazi(alis.Tarih),
                    FiyatListesi = firmaAd,
                    Cross = capraz
                };

                BelgeFiyatYaz(satir, alis, dovizler);
                liste.Add(satir);
            }

            // Rows are sorted newest first using the parsed date text, so rows without a date go
            // last. Rows with the same date are ordered by their FiyatListesi label.
            return liste.OrderByDescending(s => TarihSirala(s.Tarih)).ThenBy(s => s.FiyatListesi).ToList();
        }
    }
}
