/*
 * Builds a per-line profitability report for detail lines of types 8 or 18 in a date range and set
 * of material categories, pricing each line's cost from an in-memory snapshot. Calculate joins
 * those lines to their materials and builds lookups for currency names, customers and sales reps.
 * For each line it picks a cost source: the latest entry of the same serial, the latest entry of
 * type 1 or 90, or the latest entry of a wider set of types backed by a caller-supplied unit cost.
 * DetaydanMaliyet scales the chosen entry's unit cost to the sale's base quantity, and Calculate
 * derives local, currency and converted profit from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrivoVel.Application.SalesReports
{
    /// <summary>
    /// Seri maliyet (Alım 1/90, son giriş) kullanan satırlar için aynı hesapların saf C# hesabı.
    /// </summary>
    public sealed class SerialSalesRules
    {
        /// <summary>
        /// Snapshot read by every query; each detail, customer and personnel query is filtered by
        /// _company, while materials and currency types are not.
        /// </summary>
        private SerialSnapshot _data;
        private string _company;
        /// <summary>
        /// Used only by MaliyetSonGiris when no entry exists; it is called with the material id and
        /// the end of the sale day, and its result is a unit cost that is multiplied by the base
        /// quantity.
        /// </summary>
        private Func<int, DateTime, decimal> _fallback;

        public SerialSalesRules(SerialSnapshot data, string company, Func<int, DateTime, decimal> fallback)
        {
            _data = data;
            _company = company;
            _fallback = fallback;
        }

        /// <summary>
        /// Both date bounds are inclusive. kategoriler must not be null because Contains is called
        /// on it. sonGirisSeriYoksa picks which lookup replaces a missing serial entry.
        /// </summary>
        public List<KarlilikSeriSatir> Calculate(DateTime tarihBas, DateTime tarihBit, string[] kategoriler, bool sonGirisSeriYoksa)
        {
            var data = _data;
            var sonuc = new List<KarlilikSeriSatir>();
            // Grouping by code stops ToDictionary from throwing on repeated currency codes; the
            // first row wins, and the name falls back from MerkezBankasıKodu to Aciklama to the
            // numeric code.
            var dovizMap = data.Dovizturleri.AsEnumerable().GroupBy(d => d.DovizTuru).ToDictionary(g => g.Key, g => g.First().MerkezBankasıKodu ?? g.First().Aciklama ?? g.Key.ToString());

            // The inner join drops lines whose material is absent from Malzemeler. ToList
            // materializes once because the result is walked three times.
            var satisSatirlari = (
                from d in data.BelgeDetaylari
                join m in data.Malzemeler on d.MalzemeId equals m.MalzemeId
                where d.SirketKodu == _company
                    && (d.Turu == 8 || d.Turu == 18)
                    && d.GirisCikisKodu != null && d.GirisCikisKodu != 0
                    && d.Tarih >= tarihBas && d.Tarih <= tarihBit
                    && kategoriler.Contains(m.Kategorikodu)
                select new { Detay = d, Malzeme = m }
            ).ToList();

            // Only customers referenced by the selected lines are loaded; a repeated CariId within
            // the company would make ToDictionary throw.
            var cariIdler = satisSatirlari.Where(s => s.Detay.CariHesapId.HasValue).Select(s => s.Detay.CariHesapId!.Value).Distinct().ToList();
            var cariMap = data.Cariler.Where(c => c.SirketKodu == _company && cariIdler.Contains(c.CariId)).Select(c => new { c.CariId, Adi = c.Adi }).ToList().ToDictionary(c => c.CariId, c => c.Adi ?? "");

            var plasiyerIdler = satisSatirlari.Where(s => s.Detay.PlasiyerId.HasValue).Select(s => s.Detay.PlasiyerId!.Value).Distinct().ToList();
            var plasiyerMap = data.Personel.Where(p => p.SirketKodu == _company && plasiyerIdler.Contains(p.PersonelId)).Select(p => new { p.PersonelId, p.Kodu, p.Adi }).ToList().ToDictionary(p => p.PersonelId, p => new { p.Kodu, p.Adi });

            foreach (var satir in satisSatirlari)
            {
                var belge = satir.Detay;
                var malzeme = satir.Malzeme;
                // After this check Miktar is non-null and non-zero, so the product below is never
                // null and .Value cannot throw.
                if (belge.MalzemeId == null || belge.Miktar == null || belge.Miktar == 0) continue;

                // Base quantity is AnaMiktari if set, else Miktar × BrmCarpani (default 1); e.g.
                // Miktar 3, BrmCarpani 12 gives 36. A zero result becomes 1 so the cost scaling
                // below does not collapse to zero.
                var anaSatisOrt = (belge.AnaMiktari ?? belge.Miktar * (belge.BrmCarpani ?? 1m)).Value;
                if (anaSatisOrt == 0) anaSatisOrt = 1m;

                var netYerel = belge.Net ?? 0;
                var miktar = belge.Miktar ?? 0;
                // Unit price is net over quantity, e.g. Net 1200 and Miktar 3 give 400.
                var birimFiyat = miktar == 0 ? (belge.BrmFiyati ?? 0m) : netYerel / miktar;

                var dovizAdi = DovizYazi(dovizMap, belge.DovizTuru);

                // A missing or zero rate becomes 1 so the divisions below never divide by zero.
                var kur = belge.DovizKuru ?? 1m;
                if (kur == 0) kur = 1m;
                // Only currency codes above 1 are converted: Net 3000 at rate 30 gives 100. Other
                // codes report the local net unchanged.
                decimal? dovizTutari = (belge.DovizTuru.HasValue && belge.DovizTuru > 1) ? (netYerel / kur) : netYerel;

                MaliyetSonuc maliyet;
                // Serial lookup applies only when the material is flagged and the line carries a
                // positive serial id. The last-entry lookup always reports Bulundu as true, while
                // the type 1/90 lookup yields zero cost when nothing matches, so the profit then
                // equals the full net.
                if (malzeme.TeknikServisTakipli == true && belge.TeknikServisMalzemeId > 0)
                {
                    maliyet = MaliyetSeriGiris(data, belge, anaSatisOrt, tarihBit);
                    if (!maliyet.Bulundu && sonGirisSeriYoksa)
                    {
                        maliyet = MaliyetSonGiris(data, belge.MalzemeId!.Value, belge.Tarih ?? tarihBit, anaSatisOrt);
                    }
                    else if (!maliyet.Bulundu)
                    {
                        maliyet = MaliyetAlim1veya90(data, belge.MalzemeId!.Value, belge.Tarih ?? tarihBit, anaSatisOrt);
                    }
                }
                else
                {
                    maliyet = MaliyetAlim1veya90(data, belge.MalzemeId!.Value, belge.Tarih ?? tarihBit, anaSatisOrt);
                }

                var maliyetNet = maliyet.MaliyetNetToplam;
                // Local profit; when no cost is found it equals netYerel.
                var netTryKar = netYerel - maliyetNet;

                decimal? dovizKar = null;
                // Currency profit is set only when the cost entry used the same currency code as
                // the sale; since MaliyetDovizToplam is set only for codes above 1, local sales
                // never get a value.
                if (dovizTutari != null && maliyet.MaliyetDovizToplam.HasValue && belge.DovizTuru == maliyet.MaliyetDovizTuruKodu)
                {
                    dovizKar = dovizTutari.Value - maliyet.MaliyetDovizToplam.Value;
                }

                decimal? netDovizdenDovizeKar = null;
                // Foreign sales convert local profit at the sale's own rate (600 at rate 30 gives
                // 20). Code 1 or null copies local profit, and codes of 0 or below leave it null.
                if (belge.DovizTuru != null && belge.DovizTuru > 1)
                {
                    netDovizdenDovizeKar = netTryKar / kur;
                }
                else if (belge.DovizTuru == 1 || belge.DovizTuru == null)
                {
                    netDovizdenDovizeKar = netTryKar;
                }

                string cariAdi = "";
                // Unknown or missing customers and sales reps produce empty strings rather than
                // null.
                if (belge.CariHesapId != null && cariMap.TryGetValue(belge.CariHesapId.Value, out var adi)) cariAdi = adi;

                string plKodu = "", plAdi = "";
                if (belge.PlasiyerId != null && plasiyerMap.TryGetValue(belge.PlasiyerId.Value, out var pl))
                {
                    plKodu = pl.Kodu ?? "";
                    plAdi = pl.Adi ?? "";
                }

                sonuc.Add(new KarlilikSeriSatir
                {
                    Tarih = belge.Tarih,
                    FaturaNumarasi = belge.No,
                    CariAdi = cariAdi,
                    TemsilciPlasiyerKodu = plKodu,
                    TemsilciPlasiyerAdi = plAdi,
                    MalzemeKodu = malzeme.Kodu,
                    MalzemeAdi = malzeme.Adi,
                    SatisMiktari = belge.Miktar,
                    Birimi = belge.Brm ?? string.Empty,
                    NetBirimFiyat = birimFiyat,
                    NetYerelTutar = netYerel,
                    DovizTutari = dovizTutari,
                    DovizTuru = dovizAdi,
                    MaliyetNet = maliyetNet,
                    MaliyetDovizTutar = maliyet.MaliyetDovizToplam,
                    MaliyetDovizTuru = maliyet.MaliyetDovizTuruYazi,
                    NetTryKar = netTryKar,
                    DovizKar = dovizKar,
                    KarDovizTuru = dovizAdi,
                    NetDovizdenDovizeKar = netDovizdenDovizeKar,
                    MaliyetTuru = maliyet.Aciklama
                });
            }
            return sonuc;
        }

        /// <summary>
        /// Bulundu false marks that no cost source matched. The currency total and text are filled
        /// only for foreign entries, and Aciklama becomes the row's MaliyetTuru.
        /// </summary>
        private struct MaliyetSonuc
        {
            public bool Bulundu;
            public decimal MaliyetNetToplam;
            public decimal? MaliyetDovizToplam;
            public short? MaliyetDovizTuruKodu;
            public string MaliyetDovizTuruYazi;
            public string Aciklama;
        }

        /// <summary>
        /// A null code gives an empty string, and a code missing from the map gives its numeric
        /// text.
        /// </summary>
        private static string DovizYazi(Dictionary<short, string> dic, short? turu) => !turu.HasValue ? "" : dic.TryGetValue(turu.Value, out var s) ? s : turu.ToString();

        /// <summary>
        /// Returns the cost per base unit. A non-zero FIFO cost wins. Otherwise each term is
        /// divided by base quantity (null or zero treated as 1): net plus reflected expenses and
        /// foreign trade costs minus price difference income. Example: Net 1000, AnaMiktari 10,
        /// YansiyanGiderlerNet 50 gives 100 + 5 = 105.
        /// </summary>
        private static decimal BirimMaliyetAnaFromDetay(BelgeDetaylari belge)
        {
            var anaMiktar = belge.AnaMiktari ?? 1m;
            if (anaMiktar == 0) anaMiktar = 1m;

            if (belge.FifoMaliyeti.HasValue && belge.FifoMaliyeti != 0)
                return belge.FifoMaliyeti.Value / anaMiktar;

            var yerelToplam = (belge.Net ?? 0) / anaMiktar;
            try { yerelToplam += (belge.YansiyanGiderlerNet ?? 0) / anaMiktar; } catch { }
            try { yerelToplam += (belge.YansiyanDisTicaretMasraflari ?? 0) / anaMiktar; } catch { }
            try { yerelToplam -= (belge.YansiyanFiyatFarkiHizmetBedeliGelirleri ?? 0) / anaMiktar; } catch { }
            return yerelToplam;
        }

        /// <summary>
        /// Takes the latest incoming line of any type for the same serial id, dated no later than
        /// the sale (or maxTarih when the sale has no date). Lines with a null date fail the
        /// comparison and are excluded.
        /// </summary>
        private MaliyetSonuc MaliyetSeriGiris(SerialSnapshot erp, BelgeDetaylari satis, decimal anaMiktarSatis, DateTime maxTarih)
        {
            var seriId = satis.TeknikServisMalzemeId ?? 0;
            var gir = erp.BelgeDetaylari
                .Where(d => d.SirketKodu == _company && d.TeknikServisMalzemeId == seriId && d.GirisCikisKodu == 1 && d.Tarih <= (satis.Tarih ?? maxTarih))
                .OrderByDescending(d => d.Tarih)
                .FirstOrDefault();

            if (gir == null) return new MaliyetSonuc { Bulundu = false, Aciklama = "Seri giriş bulunamadı" };
            return DetaydanMaliyet(erp, gir, anaMiktarSatis, "Seri giriş maliyeti");
        }

        /// <summary>
        /// Same search by material, limited to types 1 and 90. The cutoff is the exact sale
        /// timestamp, so entries later on the sale day are not seen.
        /// </summary>
        private MaliyetSonuc MaliyetAlim1veya90(SerialSnapshot erp, int malzemeId, DateTime satisTarihi, decimal anaMiktarSatis)
        {
            var gir = erp.BelgeDetaylari
                .Where(d => d.SirketKodu == _company && d.MalzemeId == malzemeId && d.GirisCikisKodu == 1 && (d.Turu == 1 || d.Turu == 90) && d.Tarih <= satisTarihi)
                .OrderByDescending(d => d.Tarih)
                .FirstOrDefault();

            if (gir == null) return new MaliyetSonuc { Bulundu = false, MaliyetNetToplam = 0, Aciklama = "Alım (1/90) yok" };
            return DetaydanMaliyet(erp, gir, anaMiktarSatis, "Alım (Tür 1 / 90)");
        }

        private MaliyetSonuc MaliyetSonGiris(SerialSnapshot erp, int malzemeId, DateTime satisTarihi, decimal anaMiktarSatis)
        {
            // Moves the cutoff to 23:59:59 of the sale day, so a sale at 10:00 can use an entry
            // made at 15:00 the same day.
            var son = satisTarihi.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
            var gir = erp.BelgeDetaylari
                .Where(d => d.SirketKodu == _company && d.MalzemeId == malzemeId && d.GirisCikisKodu == 1 && (d.Turu == 1 || d.Turu == 90 || d.Turu == 26 || d.Turu == 2) && d.Tarih <= son)
                .OrderByDescending(d => d.Tarih)
                .FirstOrDefault();

            // With no entry, the fallback unit cost times base quantity is reported as found, with
            // no currency figures.
            if (gir == null)
            {
                return new MaliyetSonuc
                {
                    Bulundu = true,
                    MaliyetNetToplam = _fallback(malzemeId, son) * anaMiktarSatis,
                    MaliyetDovizToplam = null,
                    MaliyetDovizTuruKodu = null,
                    MaliyetDovizTuruYazi = "",
                    Aciklama = "Son giriş (Erp birim)"
                };
            }
            return DetaydanMaliyet(erp, gir, anaMiktarSatis, "Son giriş");
        }

        /// <summary>
        /// Multiplies the entry's unit cost by the sale's base quantity: unit 105 × 2 gives 210. A
        /// foreign entry converts at the entry's own rate, not the sale's, so at rate 21 the total
        /// is 10. dovizKodu is kept even for local entries because Calculate compares it with the
        /// sale's code.
        /// </summary>
        private MaliyetSonuc DetaydanMaliyet(SerialSnapshot erp, BelgeDetaylari gir, decimal anaMiktarSatis, string aciklama)
        {
            var birimYerel = BirimMaliyetAnaFromDetay(gir);
            var toplamYerel = birimYerel * anaMiktarSatis;

            decimal? dovizToplam = null;
            var dovizKodu = gir.DovizTuru;
            string dovizYazi = "";

            if (gir.DovizTuru != null && gir.DovizTuru > 1)
            {
                var kur = gir.DovizKuru ?? 1m;
                if (kur == 0) kur = 1m;
                dovizToplam = toplamYerel / kur;

                var dvz = erp.Dovizturleri.FirstOrDefault(t => t.DovizTuru == gir.DovizTuru);
                dovizYazi = dvz == null ? gir.DovizTuru.ToString() : dvz.MerkezBankasıKodu ?? dvz.Aciklama;
            }

            return new MaliyetSonuc
            {
                Bulundu = true,
                MaliyetNetToplam = toplamYerel,
                MaliyetDovizToplam = dovizToplam,
                MaliyetDovizTuruKodu = dovizKodu,
                MaliyetDovizTuruYazi = dovizYazi ?? "",
                Aciklama = aciklama
            };
        }

        /// <summary>
        /// One output row per selected detail line. The currency fields hold display names, and
        /// MaliyetTuru records which cost source was used.
        /// </summary>
        public class KarlilikSeriSatir
        {
            public DateTime? Tarih { get; set; }
            public string? FaturaNumarasi { get; set; }
            public string? CariAdi { get; set; }
            public string? TemsilciPlasiyerKodu { get; set; }
            public string? TemsilciPlasiyerAdi { get; set; }
            public string? MalzemeKodu { get; set; }
            public string? MalzemeAdi { get; set; }
            /// <summary>
            /// WriteAsString makes System.Text.Json emit this decimal, and every other decimal
            /// marked the same way, as a quoted JSON string.
            /// </summary>
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal? SatisMiktari { get; set; }
            public string? Birimi { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal? NetBirimFiyat { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal? NetYerelTutar { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal? DovizTutari { get; set; }
            public string? DovizTuru { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal? MaliyetNet { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal? MaliyetDovizTutar { get; set; }
            public string? MaliyetDovizTuru { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal? NetTryKar { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal? DovizKar { get; set; }
            public string? KarDovizTuru { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal? NetDovizdenDovizeKar { get; set; }
            public string? MaliyetTuru { get; set; }
        }
    }
}
