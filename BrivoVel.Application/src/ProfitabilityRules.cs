/*
 * Prices the cost of a sale line for profitability by one of six methods chosen at construction:
 * FIFO layers (0), latest matching entry prices with fallback chains (1–4, with method 3 adding an
 * inflation difference), or a card price from a supplied callback (5). Load runs first. It turns
 * entry rows into GirisSatir records, grouped by material id for price searches and, for method 0,
 * by stock code for FIFO. It sorts every group newest first and totals stock balances per stock
 * code and per stock code and warehouse. Calculate then sends each sale line to the chosen method.
 * All state lives in one cache shared by every call: price searches, card prices and FIFO layers
 * are memoised on first use and not rebuilt, and FIFO layers are consumed in place, so each FIFO
 * result depends on the sales priced before it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace BrivoVel.Application
{
    public sealed class ProfitabilityRules
    {
        /// <summary>
        /// Checked against 0–5 on every Calculate call; the same value is copied into cache.Tur,
        /// which is what the method dispatch reads.
        /// </summary>
        private int costMethod;

        /// <summary>
        /// Read only by method 3, as a percentage per 30 days (see EnflasyonFarkGetir).
        /// </summary>
        private decimal inflationRate;

        /// <summary>
        /// Called only by method 5, at most once per material and calendar day because its results
        /// are memoised in KartFiyat.
        /// </summary>
        private Func<int, DateTime, decimal> cardPriceProvider;

        private readonly KarlilikMaliyetOnbellek cache;

        /// <summary>
        /// Result of a price search: the unit price and the date of the entry it came from, or
        /// price 0 with the sale day when no entry matched.
        /// </summary>
        private sealed class DatedPrice
        {
            public decimal Fiyat;

            public DateTime Tarih;
        }

        /// <summary>
        /// One parsed entry row. Miktar is signed by GirisCikisKodu, BrmFiyat is the
        /// expense-inclusive unit price used by methods 1–4, and FifoFiyat is the unit price
        /// carried into FIFO layers.
        /// </summary>
        private sealed class GirisSatir
        {
            public int MalzemeId;

            public string StokKodu;

            public DateTime Tarih;

            public int Id;

            public int Turu;

            public string AmbarKodu;

            public string BolumKodu;

            public decimal BrmFiyat;

            public decimal FifoFiyat;

            public decimal Miktar;
        }

        /// <summary>
        /// A FIFO cost layer built from one entry; Kalan is lowered in place, first when current
        /// stock is reserved and then as sales are priced.
        /// </summary>
        private sealed class FifoKatman
        {
            public DateTime Tarih;

            public int Id;

            public string AmbarKodu;

            public decimal NetFiyat;

            public decimal Kalan;
        }

        private sealed class KarlilikMaliyetOnbellek
        {
            public int Tur;

            public bool DepoBagimsiz;

            public bool IadeMaliyetGorme;

            public string BolumNo;

            /// <summary>
            /// When not null, only entries whose BolumKodu is in this set (empty string when the
            /// row has none) feed FIFO; null means no department filter.
            /// </summary>
            public HashSet<string> BolumYetki;

            public Dictionary<int, string> IdKod;

            public Dictionary<int, List<GirisSatir>> Girisler;

            public Dictionary<string, List<GirisSatir>> FifoGiris;

            /// <summary>
            /// Layers per FifoAnahtar key, built on the first sale of that key and then consumed
            /// across later calls.
            /// </summary>
            public Dictionary<string, List<FifoKatman>> FifoHazir;

            /// <summary>
            /// Balances summed from Load's stock rows, keyed by StokAnahtar here and by stock code
            /// alone in StokToplam.
            /// </summary>
            public Dictionary<string, decimal> StokAmbar;

            public Dictionary<string, decimal> StokToplam;

            /// <summary>
            /// Memoised SonFiyatBul results, misses included; the same DatedPrice instance is
            /// returned for every repeat of a key.
            /// </summary>
            public Dictionary<string, DatedPrice> FiyatOnbellek;

            public Dictionary<string, decimal> KartFiyat;
        }

        /// <summary>
        /// method is not checked here, so an out-of-range value is rejected only when Calculate
        /// runs. The string-keyed maps match stock and warehouse codes ignoring case, while
        /// KartFiyat keys are built from digits.
        /// </summary>
        public ProfitabilityRules(int method, bool independent, bool excludeReturns, string department, HashSet<string> allowedDepartments, decimal inflation, Func<int, DateTime, decimal> cardPrice)
        {
            costMethod = method;
            inflationRate = inflation;
            cardPriceProvider = cardPrice;
            cache = new KarlilikMaliyetOnbellek();
            cache.Tur = costMethod;
            cache.DepoBagimsiz = independent;
            cache.IadeMaliyetGorme = excludeReturns;
            cache.BolumNo = department;
            cache.BolumYetki = allowedDepartments;
            cache.IdKod = new Dictionary<int, string>();
            cache.Girisler = new Dictionary<int, List<GirisSatir>>();
            cache.FifoGiris = new Dictionary<string, List<GirisSatir>>(StringComparer.OrdinalIgnoreCase);
            cache.FifoHazir = new Dictionary<string, List<FifoKatman>>(StringComparer.OrdinalIgnoreCase);
            cache.StokAmbar = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            cache.StokToplam = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            cache.FiyatOnbellek = new Dictionary<string, DatedPrice>(StringComparer.OrdinalIgnoreCase);
            cache.KartFiyat = new Dictionary<string, decimal>();
        }

        /// <summary>
        /// Runs before Calculate: the layer and price caches that Calculate fills are built from
        /// whatever Load has stored by then.
        /// </summary>
        public void Load(DataTable entries, DataTable stocks)
        {
            foreach (DataRow entry in entries.Rows)
            {
                GirisSatiriEkle(cache, entry);
            }

            // Newest-first order is what lets SonFiyatBul stop at the first entry on or before the
            // sale day.
            foreach (List<GirisSatir> entryList in cache.Girisler.Values)
            {
                entryList.Sort(GirisTarihSirala);
            }

            foreach (List<GirisSatir> fifoList in cache.FifoGiris.Values)
            {
                fifoList.Sort(GirisTarihSirala);
            }

            // Rows for the same stock code and warehouse are added together, so duplicate rows
            // accumulate. Bakiye goes straight through Convert.ToDecimal, so it must hold a
            // convertible number, unlike entry columns read through SatirDecimal.
            foreach (DataRow stock in stocks.Rows)
            {
                string CodeOfMaterialId = Convert.ToString(stock["StokKodu"]);
                decimal balance = Convert.ToDecimal(stock["Bakiye"]);
                string warehouseCode = Convert.ToString(stock["AmbarKodu"]);
                string key = StokAnahtar(CodeOfMaterialId, warehouseCode);
                cache.StokAmbar[key] = cache.StokAmbar.GetValueOrDefault(key) + balance;
                cache.StokToplam[CodeOfMaterialId] = cache.StokToplam.GetValueOrDefault(CodeOfMaterialId) + balance;
            }
        }

        /// <summary>
        /// Returns the cost for the whole quantity and a Turkish report naming the price source.
        /// material is the id used for price searches, code is the stock code used for FIFO and
        /// balances, and net becomes the cost when FIFO covers none of the quantity.
        /// </summary>
        public (decimal maliyet, string rapor) Calculate(int material, string code, string warehouse, DateTime date, decimal quantity, decimal net)
        {
            // Checked on each call, so a bad method passes the constructor and Load and only fails
            // here with ArgumentException.
            if (costMethod < 0 || costMethod > 5)
            {
                throw new ArgumentException("Maliyet türü geçersiz.");
            }

            KarlilikSatirMaliyeti(cache, material, code, warehouse, date, quantity, net, out var maliyet, out var rapor);
            return (maliyet, rapor);
        }

        /// <summary>
        /// Descending comparer: later dates first, and higher Id first on equal dates. For example,
        /// (1 Mar, Id 5), (1 Mar, Id 9) and (2 Mar, Id 1) sort as Id 1, Id 9, Id 5.
        /// </summary>
        private static int GirisTarihSirala(GirisSatir a, GirisSatir b)
        {
            int sonuc = b.Tarih.CompareTo(a.Tarih);
            if (sonuc != 0)
            {
                return sonuc;
            }

            return b.Id.CompareTo(a.Id);
        }

        private void GirisSatiriEkle(KarlilikMaliyetOnbellek onbellek, DataRow row)
        {
            // Rows with no date are dropped entirely, from price searches as well as from FIFO.
            if (Convert.IsDBNull(row["Tarih"]))
            {
                return;
            }

            GirisSatir item = new GirisSatir();
            item.MalzemeId = Convert.ToInt32(row["MalzemeId"]);
            item.Id = Convert.ToInt32(row["ID"]);
            item.Tarih = Convert.ToDateTime(row["Tarih"]);
            item.Turu = 0;
            // A missing or unconvertible Turu leaves type 0. FIFO ignores type 0, and among the
            // type filters only the catch-all one (such as 4) accepts it.
            try
            {
                item.Turu = Convert.ToInt32(row["Turu"]);
            }
            catch
            {
            }

            item.AmbarKodu = (Convert.IsDBNull(row["AmbarKodu"]) ? "" : row["AmbarKodu"].ToString());
            item.BolumKodu = (Convert.IsDBNull(row["BolumKodu"]) ? "" : row["BolumKodu"].ToString());
            item.StokKodu = (Convert.IsDBNull(row["StokKodu"]) ? "" : row["StokKodu"].ToString());
            decimal anaMiktar = SatirDecimal(row, "AnaMiktari");
            decimal girisCikis = SatirDecimal(row, "GirisCikisKodu");
            // GirisCikisKodu sets the sign: AnaMiktari 10 with code 1 gives 10, with -1 gives -10,
            // and a missing code gives 0.
            item.Miktar = anaMiktar * girisCikis;
            // BrmFiyat divides by the unsigned AnaMiktari while FifoFiyat divides by the signed
            // Miktar. The two prices therefore have opposite signs when the code is -1, and
            // FifoFiyat is 0 when the code is 0 or missing.
            item.BrmFiyat = MasrafDahilBrmFiyat(row, anaMiktar);
            item.FifoFiyat = FifoBrmFiyat(row, item.Miktar);
            // Every dated entry, whatever its type, joins the per-material list used by price
            // searches.
            if (!onbellek.Girisler.TryGetValue(item.MalzemeId, out var liste))
            {
                liste = new List<GirisSatir>();
                onbellek.Girisler[item.MalzemeId] = liste;
            }

            liste.Add(item);
            // Only method 0 builds FIFO inputs, and only from the entry types that FifoTuru
            // accepts.
            if (onbellek.Tur != 0 || !FifoTuru(item.Turu, onbellek.IadeMaliyetGorme))
            {
                return;
            }

            if (onbellek.BolumYetki != null)
            {
                string bolum = item.BolumKodu ?? "";
                if (!onbellek.BolumYetki.Contains(bolum))
                {
                    return;
                }
            }

            // FIFO lists are keyed by stock code alone; warehouse filtering happens later, when
            // the layers are built.
            string key = ((item.StokKodu != null) ? item.StokKodu : "");
            if (!onbellek.FifoGiris.TryGetValue(key, out var fifoListe))
            {
                fifoListe = new List<GirisSatir>();
                onbellek.FifoGiris[key] = fifoListe;
            }

            fifoListe.Add(item);
        }

        /// <summary>
        /// Type 3 counts as a FIFO entry only when returns are not excluded from cost.
        /// </summary>
        private static bool FifoTuru(int turu, bool iadeMaliyetGorme)
        {
            if (turu == 1 || turu == 2 || turu == 11 || turu == 13 || turu == 21 || turu == 26 || turu == 90 || turu == 20)
            {
                return true;
            }

            if (!iadeMaliyetGorme && turu == 3)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The newline keeps the two parts apart, so different code and warehouse pairs give
        /// different keys unless a code itself contains a newline.
        /// </summary>
        private static string StokAnahtar(string stokKodu, string ambar)
        {
            return stokKodu + "\n" + ambar;
        }

        /// <summary>
        /// The K and A prefixes keep warehouse-independent keys apart from per-warehouse ones. With
        /// DepoBagimsiz the warehouse is ignored, and all warehouses share one layer set.
        /// </summary>
        private static string FifoAnahtar(bool depoBagimsiz, string stokKodu, string ambar)
        {
            if (depoBagimsiz)
            {
                return "K|" + stokKodu;
            }

            return "A|" + stokKodu + "|" + ambar;
        }

        private void KarlilikSatirMaliyeti(KarlilikMaliyetOnbellek onbellek, int malzemeId, string stokKodu, string ambarKodu, DateTime tarih, decimal miktar, decimal net, out decimal maliyet, out string rapor)
        {
            maliyet = 0m;
            rapor = "";
            // End of the sale day (23:59:59 plus 99 ms). It is used as the card price date and as
            // the inflation end point for a production-entry price in method 3; the other lookups
            // use tarih.Date or tarih itself.
            DateTime gunSonu = tarih.Date.AddHours(23.0).AddMinutes(59.0).AddSeconds(59.0)
                .AddMilliseconds(99.0);
            if (onbellek.Tur == 0)
            {
                FifoMaliyetHesapla(onbellek, stokKodu, ambarKodu, miktar, net, out maliyet, out rapor);
                return;
            }

            // Method 1: the latest purchase price (types 1 or 11) on or before the sale day. The
            // search keeps to the sale's warehouse unless depot-independent and to the configured
            // department, and the cost is 0 when nothing matches.
            if (onbellek.Tur == 1)
            {
                decimal fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 0, ambarKodu, !onbellek.DepoBagimsiz, bolumFiltre: true).Fiyat;
                maliyet = miktar * fiyat;
                rapor = "Son Alış Fiyatına Göre Hesaplandı.";
                return;
            }

            // Method 2 falls back in this order: filtered purchase, production entry (26),
            // warehouse entry (20, 21), carry-over entry (90), then any type. The report names the
            // last source tried, so when all of them give 0 it names the last-entry fallback with
            // zero cost.
            if (onbellek.Tur == 2)
            {
                decimal fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 0, ambarKodu, !onbellek.DepoBagimsiz, bolumFiltre: true).Fiyat;
                rapor = "Son Alış Fiyatına Göre Hesaplandı.";
                if (fiyat == 0m)
                {
                    fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 1).Fiyat;
                    rapor = "Üretimden Giriş Fiyatına Göre Hesaplandı.";
                }

                if (fiyat == 0m)
                {
                    fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 2).Fiyat;
                    rapor = "Depo Giriş Fiyatına Göre Hesaplandı.";
                }

                if (fiyat == 0m)
                {
                    fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 3).Fiyat;
                    rapor = "Devir Giriş Fiyatına Göre Hesaplandı.";
                }

                if (fiyat == 0m)
                {
                    fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 4).Fiyat;
                    rapor = "Son Giriş Fiyatına Göre Hesaplandı.";
                }

                maliyet = miktar * fiyat;
                return;
            }

            // Method 3 follows the same order, but its purchase search has no warehouse or
            // department filter, and the first positive price gets the inflation difference added.
            // If every search returns 0, the cost stays 0 and the report stays empty.
            if (onbellek.Tur == 3)
            {
                decimal brmmaliyet = 0m;
                DatedPrice son = SonFiyatBul(onbellek, malzemeId, tarih.Date, 0);
                if (son.Fiyat > 0m)
                {
                    EnflasyonluFiyat(son, tarih, "Son Alış Fiyatına Göre Hesaplandı.", ref brmmaliyet, ref rapor);
                }

                if (son.Fiyat == 0m)
                {
                    son = SonFiyatBul(onbellek, malzemeId, tarih.Date, 1);
                    if (son.Fiyat > 0m)
                    {
                        // This is the only step that measures the inflation span to the end of the
                        // sale day instead of to tarih.
                        EnflasyonluFiyat(son, gunSonu, "Üretimden Giriş Fiyatına Göre Hesaplandı.", ref brmmaliyet, ref rapor);
                    }
                }

                if (son.Fiyat == 0m)
                {
                    son = SonFiyatBul(onbellek, malzemeId, tarih.Date, 2);
                    if (son.Fiyat > 0m)
                    {
                        EnflasyonluFiyat(son, tarih, "Depo Giriş Fiyatına Göre Hesaplandı.", ref brmmaliyet, ref rapor);
                    }
                }

                if (son.Fiyat == 0m)
                {
                    son = SonFiyatBul(onbellek, malzemeId, tarih.Date, 3);
                    if (son.Fiyat > 0m)
                    {
                        EnflasyonluFiyat(son, tarih, "Devir Giriş Fiyatına Göre Hesaplandı.", ref brmmaliyet, ref rapor);
                    }
                }

                if (son.Fiyat == 0m)
                {
                    son = SonFiyatBul(onbellek, malzemeId, tarih.Date, 4);
                    if (son.Fiyat > 0m)
                    {
                        EnflasyonluFiyat(son, tarih, "Son Giriş Giriş Fiyatına Göre Hesaplandı.", ref brmmaliyet, ref rapor);
                    }
                }

                maliyet = miktar * brmmaliyet;
                return;
            }

            // Method 4 tries the production-entry price before the filtered purchase price, then
            // continues like method 2.
            if (onbellek.Tur == 4)
            {
                decimal fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 1).Fiyat;
                rapor = "Üretimden Giriş Fiyatına Göre Hesaplandı.";
                if (fiyat == 0m)
                {
                    fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 0, ambarKodu, !onbellek.DepoBagimsiz, bolumFiltre: true).Fiyat;
                    rapor = "Son Alış Fiyatına Göre Hesaplandı.";
                }

                if (fiyat == 0m)
                {
                    fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 2).Fiyat;
                    rapor = "Depo Giriş Fiyatına Göre Hesaplandı.";
                }

                if (fiyat == 0m)
                {
                    fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 3).Fiyat;
                    rapor = "Devir Giriş Fiyatına Göre Hesaplandı.";
                }

                if (fiyat == 0m)
                {
                    fiyat = SonFiyatBul(onbellek, malzemeId, tarih.Date, 4).Fiyat;
                    rapor = "Son Giriş Fiyatına Göre Hesaplandı.";
                }

                maliyet = miktar * fiyat;
                return;
            }

            // Method 5 ignores entries and asks the card-price callback for the end-of-day date;
            // any other method value has already been rejected by Calculate.
            if (onbellek.Tur == 5)
            {
                decimal kartFiyat = KartAlisFiyati(onbellek, malzemeId, gunSonu);
                maliyet = miktar * kartFiyat;
                rapor = "Malzeme Kartı Tanımlı Alış Fiyatına Göre Hesaplandı.";
            }
        }

        /// <summary>
        /// Sets the unit cost to the price plus the inflation difference. For example, price 200
        /// dated 60 days before the sale at rate 3 gives a difference of 12 and a unit cost of 212.
        /// A zero or negative difference is still added but is left out of the report.
        /// </summary>
        private void EnflasyonluFiyat(DatedPrice son, DateTime satis, string temelRapor, ref decimal brmmaliyet, ref string rapor)
        {
            decimal fark = EnflasyonFarkGetir(son.Tarih, satis, son.Fiyat);
            if (fark > 0m)
            {
                rapor = temelRapor + " Enflasyon Farkı Brm Başı : " + fark.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
            }
            else
            {
                rapor = temelRapor;
            }

            brmmaliyet = son.Fiyat + fark;
        }

        /// <summary>
        /// Returns the newest entry on or before the sale day that passes the type filter and, when
        /// requested and non-empty, the warehouse and department filters. Results are memoised per
        /// filter combination, so repeating the same search costs one dictionary lookup.
        /// </summary>
        private DatedPrice SonFiyatBul(KarlilikMaliyetOnbellek onbellek, int malzemeId, DateTime satisGunu, int turFiltre, string ambar = "", bool ambarFiltre = false, bool bolumFiltre = false)
        {
            bool bolumVar = bolumFiltre && !string.IsNullOrEmpty(onbellek.BolumNo);
            bool ambarVar = ambarFiltre && !string.IsNullOrEmpty(ambar);
            // Unused filters become * in the key, so an empty warehouse with ambarFiltre true
            // shares a key with a search that never filtered on warehouse; both behave the same.
            string key = malzemeId + "|" + satisGunu.ToString("yyyyMMdd") + "|" + turFiltre + "|" + (ambarVar ? ("A" + ambar) : "*") + "|" + (bolumVar ? ("B" + onbellek.BolumNo) : "*");
            if (onbellek.FiyatOnbellek.TryGetValue(key, out var kayitli))
            {
                return kayitli;
            }

            DatedPrice datedPrice = new DatedPrice();
            datedPrice.Fiyat = 0m;
            datedPrice.Tarih = satisGunu;
            if (onbellek.Girisler.TryGetValue(malzemeId, out var girisler))
            {
                for (int i = 0; i < girisler.Count; i++)
                {
                    GirisSatir girisSatir = girisler[i];
                    // Only the date part is compared, so an entry at any time on the sale day
                    // qualifies.
                    if (girisSatir.Tarih.Date > satisGunu.Date)
                    {
                        continue;
                    }

                    if (!TurFiltresi(girisSatir.Turu, turFiltre))
                    {
                        continue;
                    }

                    if (ambarVar)
                    {
                        string girisAmbar = girisSatir.AmbarKodu ?? "";
                        if (!string.Equals(girisAmbar, ambar, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }

                    if (bolumVar)
                    {
                        string girisBolum = girisSatir.BolumKodu ?? "";
                        if (!string.Equals(girisBolum, onbellek.BolumNo, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }

                    // Because the list is newest first, the first match is the latest price and
                    // the loop stops there.
                    datedPrice.Fiyat = girisSatir.BrmFiyat;
                    datedPrice.Tarih = girisSatir.Tarih;
                    break;
                }
            }

            onbellek.FiyatOnbellek[key] = datedPrice;
            return datedPrice;
        }

        /// <summary>
        /// Filter 0 accepts types 1 and 11, filter 1 accepts 26, filter 2 accepts 20 and 21, and
        /// filter 3 accepts 90. Any other filter value, such as 4, accepts every type.
        /// </summary>
        private static bool TurFiltresi(int turu, int turFiltre)
        {
            if (turFiltre == 0)
            {
                return turu == 1 || turu == 11;
            }

            if (turFiltre == 1)
            {
                return turu == 26;
            }

            if (turFiltre == 2)
            {
                return turu == 20 || turu == 21;
            }

            if (turFiltre != 3)
            {
                return true;
            }

            return turu == 90;
        }

        /// <summary>
        /// The cache key uses the calendar day, so all sales of a material on one day share one
        /// callback result even though the callback receives the full timestamp.
        /// </summary>
        private decimal KartAlisFiyati(KarlilikMaliyetOnbellek onbellek, int malzemeId, DateTime tarih)
        {
            string key = malzemeId + "|" + tarih.ToString("yyyyMMdd");
            if (onbellek.KartFiyat.TryGetValue(key, out var fiyat))
            {
                return fiyat;
            }

            fiyat = cardPriceProvider(malzemeId, tarih);
            onbellek.KartFiyat[key] = fiyat;
            return fiyat;
        }

        /// <summary>
        /// Consumes layers newest first up to the sale quantity and sums quantity times layer
        /// price. The layers are changed in place, so a second sale of the same stock draws from
        /// what the first one left.
        /// </summary>
        private void FifoMaliyetHesapla(KarlilikMaliyetOnbellek onbellek, string stokKodu, string ambarKodu, decimal miktar, decimal net, out decimal maliyet, out string rapor)
        {
            string key = FifoAnahtar(onbellek.DepoBagimsiz, stokKodu, ambarKodu);
            if (!onbellek.FifoHazir.TryGetValue(key, out var katmanlar))
            {
                katmanlar = FifoKatmanHazirla(onbellek, stokKodu, ambarKodu);
                onbellek.FifoHazir[key] = katmanlar;
            }

            decimal miktari = miktar;
            decimal karsilanan = 0m;
            maliyet = 0m;
            for (int i = 0; i < katmanlar.Count; i++)
            {
                if (miktari <= 0m)
                {
                    break;
                }

                FifoKatman fifo = katmanlar[i];
                if (!onbellek.DepoBagimsiz)
                {
                    string katmanAmbar = fifo.AmbarKodu ?? "";
                    string arananAmbar = ambarKodu ?? "";
                    if (!string.Equals(katmanAmbar, arananAmbar, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                FifoDus(fifo, ref miktari, ref maliyet, ref karsilanan);
            }

            // Partial coverage extends the average covered price to the shortfall. For example, 6
            // of 10 units covered for 60 gives 60 + 60 / 6 × 4 = 100.
            if (karsilanan < miktar)
            {
                if (karsilanan > 0m)
                {
                    try
                    {
                        maliyet += maliyet / karsilanan * (miktar - karsilanan);
                    }
                    catch
                    {
                    }

                    rapor = "Ağırlıklı Fifo Hesaplaması Gerçekleşti.(Fifo:" + karsilanan.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " , Toplam: " + miktar.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + ")  ";
                }
                else
                {
                    // With no covered quantity at all, the cost becomes the net amount passed in.
                    rapor = "Giriş Bulunamadı! Karlılık Hesaplanmayacak! ";
                    maliyet = net;
                }

                return;
            }

            rapor = "Tam Fifo Hesaplaması Gerçekleşti. ";
        }

        /// <summary>
        /// Builds layers for one stock code, and for one warehouse unless depot-independent, from
        /// its FIFO entries, then reserves the current stock balance against them.
        /// </summary>
        private List<FifoKatman> FifoKatmanHazirla(KarlilikMaliyetOnbellek onbellek, string stokKodu, string ambarKodu)
        {
            List<FifoKatman> list = new List<FifoKatman>();
            string key = ((stokKodu != null) ? stokKodu : "");
            if (onbellek.FifoGiris.TryGetValue(key, out var girisler))
            {
                for (int i = 0; i < girisler.Count; i++)
                {
                    GirisSatir girisSatir = girisler[i];
                    if (!onbellek.DepoBagimsiz)
                    {
                        string girisAmbar = girisSatir.AmbarKodu ?? "";
                        string arananAmbar = ambarKodu ?? "";
                        if (!string.Equals(girisAmbar, arananAmbar, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }

                    FifoKatman item = new FifoKatman();
                    item.Tarih = girisSatir.Tarih;
                    item.Id = girisSatir.Id;
                    item.AmbarKodu = girisSatir.AmbarKodu;
                    item.NetFiyat = girisSatir.FifoFiyat;
                    item.Kalan = girisSatir.Miktar;
                    list.Add(item);
                }
            }

            list.Sort(delegate (FifoKatman a, FifoKatman b)
            {
                int sonuc = b.Tarih.CompareTo(a.Tarih);
                return (sonuc != 0) ? sonuc : b.Id.CompareTo(a.Id);
            });
            // The current balance is taken from the newest layers first, so those quantities count
            // as still on hand and sales are priced from older layers. For example, with layers 5
            // then 10 and stock 7, the first drops to 0 and the second to 8; a sale of 3 then
            // draws from the second.
            decimal stok = 0m;
            if (onbellek.DepoBagimsiz)
            {
                onbellek.StokToplam.TryGetValue(stokKodu ?? "", out stok);
            }
            else
            {
                onbellek.StokAmbar.TryGetValue(StokAnahtar(stokKodu, ambarKodu), out stok);
            }

            // Zero or negative stock reserves nothing, so sales start from the newest layer.
            if (stok > 0m)
            {
                for (int j = 0; j < list.Count; j++)
                {
                    if (stok <= 0m)
                    {
                        break;
                    }

                    FifoKatman fifoKatman = list[j];
                    if (!onbellek.DepoBagimsiz)
                    {
                        string katmanAmbar = fifoKatman.AmbarKodu ?? "";
                        string arananAmbar = ambarKodu ?? "";
                        if (!string.Equals(katmanAmbar, arananAmbar, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }

                    if (fifoKatman.Kalan > stok)
                    {
                        fifoKatman.Kalan -= stok;
                        stok = 0m;
                    }
                    else
                    {
                        stok -= fifoKatman.Kalan;
                        fifoKatman.Kalan = 0m;
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Takes as much as the layer holds, up to the remaining sale quantity. A layer of 8 at 10
        /// against 3 leaves 5 in the layer, adds 30 to the cost and leaves 0 to cover; against 12
        /// it empties the layer, adds 80 and leaves 4.
        /// </summary>
        private static void FifoDus(FifoKatman fifo, ref decimal fifomiktari, ref decimal maliyet, ref decimal karsilanan)
        {
            if (fifo.Kalan > fifomiktari)
            {
                fifo.Kalan -= fifomiktari;
                maliyet += fifomiktari * fifo.NetFiyat;
                karsilanan += fifomiktari;
                fifomiktari = 0m;
            }
            else
            {
                fifomiktari -= fifo.Kalan;
                maliyet += fifo.Kalan * fifo.NetFiyat;
                karsilanan += fifo.Kalan;
                fifo.Kalan = 0m;
            }
        }

        /// <summary>
        /// Returns 0 when the column is absent, null, DBNull or not convertible.
        /// </summary>
        private static decimal SatirDecimal(DataRow row, string kolon)
        {
            try
            {
                if (row[kolon] == null || Convert.IsDBNull(row[kolon]))
                {
                    return 0m;
                }

                return Convert.ToDecimal(row[kolon]);
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Unlike SatirDecimal, this tells an absent or null column apart from a stored 0. A
        /// present 0 returns true, which keeps the caller from trying its fallback column.
        /// </summary>
        private static bool SatirDolu(DataRow row, string kolon, out decimal deger)
        {
            deger = 0m;
            try
            {
                if (row[kolon] == null || Convert.IsDBNull(row[kolon]))
                {
                    return false;
                }

                deger = Convert.ToDecimal(row[kolon]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unit price is Net over quantity plus each expense, taken from its per-unit column when
        /// present and otherwise as its total divided by quantity; price-difference and service
        /// income is subtracted the same way. For example, Net 1000 over 10 with
        /// YansiyanGiderlerNet 50 and no per-unit column gives 100 + 5 = 105.
        /// </summary>
        private static decimal MasrafDahilBrmFiyat(DataRow har, decimal miktar)
        {
            // Zero quantity yields price 0, which also keeps the divisions below from seeing zero.
            if (miktar == 0m)
            {
                return 0m;
            }

            decimal fiyat = 0m;
            try
            {
                fiyat = SatirDecimal(har, "Net") / miktar;
            }
            catch
            {
            }

            decimal deger;
            try
            {
                if (SatirDolu(har, "YansiyanAntrepoMasraflariFiyat", out deger))
                {
                    fiyat += deger;
                }
                else if (SatirDolu(har, "YansiyanAntrepoMasraflariNet", out deger))
                {
                    fiyat += deger / miktar;
                }
            }
            catch
            {
            }

            try
            {
                if (SatirDolu(har, "YansiyanGiderlerNetFiyat", out deger))
                {
                    fiyat += deger;
                }
                else if (SatirDolu(har, "YansiyanGiderlerNet", out deger))
                {
                    fiyat += deger / miktar;
                }
            }
            catch
            {
            }

            try
            {
                if (SatirDolu(har, "YansiyanDisTicaretMasraflariFiyat", out deger))
                {
                    fiyat += deger;
                }
                else if (SatirDolu(har, "YansiyanDisTicaretMasraflari", out deger))
                {
                    fiyat += deger / miktar;
                }
            }
            catch
            {
            }

            try
            {
                if (SatirDolu(har, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat", out deger))
                {
                    fiyat -= deger;
                }
                else if (SatirDolu(har, "YansiyanFiyatFarkiHizmetBedeliGelirleri", out deger))
                {
                    fiyat -= deger / miktar;
                }
            }
            catch
            {
            }

            return fiyat;
        }

        /// <summary>
        /// The FIFO unit price always uses total columns divided by the signed quantity and adds no
        /// YansiyanAntrepoMasraflari columns, so it can differ from BrmFiyat for the same row.
        /// </summary>
        private static decimal FifoBrmFiyat(DataRow har, decimal miktar)
        {
            if (miktar == 0m)
            {
                return 0m;
            }

            decimal fiyat = 0m;
            try
            {
                fiyat = SatirDecimal(har, "Net") / miktar;
            }
            catch
            {
            }

            try
            {
                fiyat += SatirDecimal(har, "YansiyanGiderlerNet") / miktar;
            }
            catch
            {
            }

            try
            {
                fiyat += SatirDecimal(har, "YansiyanDisTicaretMasraflari") / miktar;
            }
            catch
            {
            }

            try
            {
                fiyat -= SatirDecimal(har, "YansiyanFiyatFarkiHizmetBedeliGelirleri") / miktar;
            }
            catch
            {
            }

            return fiyat;
        }

        /// <summary>
        /// Difference = amount / 100 × rate / 30 × days, which treats the rate as a percent per 30
        /// days. For example, 200 over 60 days at rate 3 gives 2 × 6 = 12. Fractional days count,
        /// and a sale time earlier than the entry time gives a negative result.
        /// </summary>
        private decimal EnflasyonFarkGetir(DateTime Tarih, DateTime SatisTarihi, decimal Tutar)
        {
            decimal fark = 0m;
            try
            {
                TimeSpan timeSpan = SatisTarihi - Tarih;
                decimal oran = 0m;
                try
                {
                    oran = inflationRate;
                }
                catch
                {
                }

                fark = Tutar / 100m * (oran / 30m * Convert.ToDecimal(timeSpan.TotalDays));
            }
            catch
            {
            }

            return fark;
        }
    }
}
