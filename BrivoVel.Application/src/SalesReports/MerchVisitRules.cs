/*
 * Builds a filtered, sorted list of merchandising visit rows for one company, and formats
 * checklist answers for display. Calculate narrows the visits by company, an optional date range
 * and an optional merch id, materializes them, then loads checklist counts and customer and branch
 * coordinates in batches keyed by the collected ids. Each row gets its own position, a reference
 * position from the matching branch or else the customer, and a deviation distance that is either
 * stored or computed by haversine. Rows are then dropped by the status and deviation filters and
 * sorted newest first, and KonumAl with DegeriOku does all coordinate reading.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.SalesReports
{
    public static class MerchVisitRules
    {
        /// <summary>
        /// bas is inclusive and bit exclusive, and both are ignored when tumTarih is true; a
        /// merchId of 0 or less keeps every merch; an empty or "Tümü" filter keeps every row.
        /// </summary>
        public static List<ZiyaretSatir> Calculate(VisitSnapshot erp, string company, System.DateTime bas,
            System.DateTime bit, bool tumTarih, int merchId, string durumFiltre, string sapmaFiltre)
        {
            IQueryable<MerchZiyaret> ana = erp.MerchZiyaret.Where(z => z.SirketKodu == company);
            if (!tumTarih)
                ana = ana.Where(z => z.BaslangicTarihi >= bas && z.BaslangicTarihi < bit);
            if (merchId > 0)
                ana = ana.Where(z => z.MerchPlasiyerId == merchId);

            // The projection keeps only whether each photo is present, not the photo value, and
            // ToList ends the composed query here.
            var kod = ana.Select(z => new
            {
                z.MerchZiyaretId, z.MerchPlanlamaId, z.MerchPlasiyerId, z.PlasiyerKodu, z.PlasiyerAdi,
                z.CariId, z.CariKodu, z.CariAdi, z.CariSevkAdresiKodu,
                z.BaslangicTarihi, z.BitisTarihi, z.BaslangicEnlem, z.BaslangicBoylam, z.BitisEnlem, z.BitisBoylam,
                z.MesafeSapmaMetre, z.Durum, z.SiraDisiZiyaret, z.PlasiyerNotu, z.EklemeTarihi,
                FotoOncesiVar = z.FotoOncesi != null, FotoSonrasiVar = z.FotoSonrasi != null
            }).ToList();

            var ziyaretIdler = kod.Select(z => z.MerchZiyaretId).ToList();

            var clSayac = new Dictionary<int, int>();
            // With no visits the checklist query is skipped and the dictionary stays empty, so
            // every row's count becomes 0.
            if (ziyaretIdler.Count > 0)
            {
                // Counts checklist rows per visit id; rows without a visit id are excluded, and
                // visits with no checklist get no key.
                clSayac = (from c in erp.MerchChecklist
                           where c.MerchZiyaretId != null && ziyaretIdler.Contains(c.MerchZiyaretId.Value)
                           group c by c.MerchZiyaretId.Value into g
                           select new { Id = g.Key, Adet = g.Count() }).ToList()
                          .ToDictionary(x => x.Id, x => x.Adet);
            }

            var cariIdler = kod.Where(z => z.CariId != null).Select(z => z.CariId.Value).Distinct().ToList();

            var cariKonum = new Dictionary<int, CariKonum>();
            var subeKonum = new Dictionary<string, SubeKonumAd>();
            if (cariIdler.Count > 0)
            {
                // Customers with no valid coordinate pair get no entry in cariKonum.
                var carRows = erp.Cariler.Where(c => cariIdler.Contains(c.CariId))
                    .Select(c => new { c.CariId, c.KonumLatitude, c.KonumLongitude, c.Latide, c.Longutude }).ToList();
                foreach (var r in carRows)
                {
                    double lat, lng;
                    // KonumLatitude/KonumLongitude are preferred; Latide/Longutude are read only
                    // when KonumAl rejects the first pair as both zero, out of range or
                    // unparseable.
                    if (KonumAl(r.KonumLatitude, r.KonumLongitude, out lat, out lng) || KonumAl(r.Latide, r.Longutude, out lat, out lng))
                    {
                        cariKonum[r.CariId] = new CariKonum { Enlem = lat, Boylam = lng };
                    }
                }

                // Company and non-null CariId are filtered in the query, while membership in
                // cariIdler is checked in memory after ToList.
                var subeRows = erp.CariSube.Where(s => s.SirketKodu == company && s.CariId != null)
                    .Select(s => new { s.CariSubeId, s.CariId, s.Kodu, s.Adi, s.Latide, s.Longutude, s.KonumLatitude, s.KonumLongitude })
                    .ToList()
                    .Where(s => s.CariId.HasValue && cariIdler.Contains(s.CariId.Value)).ToList();
                foreach (var s in subeRows)
                {
                    // The key is "CariId|code" with the code trimmed, replaced by CariSubeId when
                    // blank and cut to 50 characters; for example CariId 12 with Kodu " S01 "
                    // gives "12|S01". A later branch with the same key overwrites the earlier one.
                    var kt = (s.Kodu ?? "").Trim();
                    if (kt == "") kt = s.CariSubeId.ToString();
                    if (kt.Length > 50) kt = kt.Substring(0, 50);
                    var anahtar = s.CariId.Value + "|" + kt;
                    // Adi falls back to the key code, and the coordinates stay null when neither
                    // pair is valid, so an entry can supply a name without a position.
                    var ad = new SubeKonumAd { Adi = string.IsNullOrWhiteSpace(s.Adi) ? kt : s.Adi };
                    double elat, elng;
                    if (KonumAl(s.KonumLatitude, s.KonumLongitude, out elat, out elng) || KonumAl(s.Latide, s.Longutude, out elat, out elng))
                    {
                        ad.Enlem = elat;
                        ad.Boylam = elng;
                    }
                    subeKonum[anahtar] = ad;
                }
            }

            var liste = new List<ZiyaretSatir>();

            foreach (var r in kod)
            {
                double enlem, boylam;
                // The visit position comes from the start coordinates, else the end coordinates;
                // when both fail konum is false and enlem and boylam stay 0.
                bool konum = KonumAl(r.BaslangicEnlem, r.BaslangicBoylam, out enlem, out boylam);
                if (!konum)
                {
                    konum = KonumAl(r.BitisEnlem, r.BitisBoylam, out enlem, out boylam);
                }

                double? cEnlem = null, cBoylam = null;
                string sevk = (r.CariSevkAdresiKodu ?? "").Trim();
                // An empty ship code means the head record, labelled "Merkez Ana Kayıt" with Tur
                // "Merkez"; otherwise the label defaults to the code itself until a branch name is
                // found.
                string sevkAdres = sevk == "" ? "Merkez Ana Kayıt" : sevk;
                string tur = sevk == "" ? "Merkez" : "Şube";
                if (r.CariId != null && sevk != "")
                {
                    SubeKonumAd ad;
                    // A matching branch always supplies its name, but only supplies coordinates
                    // when both are set.
                    if (subeKonum.TryGetValue(r.CariId.Value + "|" + sevk, out ad))
                    {
                        sevkAdres = ad.Adi;
                        if (ad.Enlem != null && ad.Boylam != null) { cEnlem = ad.Enlem; cBoylam = ad.Boylam; }
                    }
                }
                // Customer coordinates fill in when there is no ship code, no matching branch, or
                // a branch without coordinates.
                if (cEnlem == null && r.CariId != null && cariKonum.ContainsKey(r.CariId.Value))
                {
                    cEnlem = cariKonum[r.CariId.Value].Enlem;
                    cBoylam = cariKonum[r.CariId.Value].Boylam;
                }

                // A stored deviation wins; one is computed only when none is stored and both
                // positions are known. For example, a visit at (41.0, 29.0) against a customer at
                // (41.0, 29.001) gives about 84 m.
                decimal? mesafe = r.MesafeSapmaMetre.HasValue ? (decimal)r.MesafeSapmaMetre.Value : (decimal?)null;
                if (mesafe == null && konum && cEnlem != null && cBoylam != null)
                {
                    mesafe = (decimal)MesafeMetre(enlem, boylam, cEnlem.Value, cBoylam.Value);
                }

                int cl = 0;
                // TryGetValue leaves cl at 0 when the visit has no checklist rows.
                clSayac.TryGetValue(r.MerchZiyaretId, out cl);

                var satir = new ZiyaretSatir
                {
                    MerchZiyaretId = r.MerchZiyaretId,
                    MerchPlanlamaId = r.MerchPlanlamaId,
                    PlasiyerKodu = r.PlasiyerKodu,
                    PlasiyerAdi = r.PlasiyerAdi,
                    CariId = r.CariId,
                    CariKodu = r.CariKodu,
                    CariAdi = r.CariAdi,
                    CariSevkAdresiKodu = sevk == "" ? null : sevk,
                    Tur = tur,
                    SevkAdresi = sevkAdres,
                    BaslangicTarihi = r.BaslangicTarihi,
                    BitisTarihi = r.BitisTarihi,
                    Sure = SureYaz(r.BaslangicTarihi, r.BitisTarihi),
                    Enlem = konum ? enlem : 0,
                    Boylam = konum ? boylam : 0,
                    CariEnlem = cEnlem,
                    CariBoylam = cBoylam,
                    KonumVar = konum,
                    MesafeSapmaMetre = mesafe,
                    Durum = string.IsNullOrWhiteSpace(r.Durum) ? "" : r.Durum,
                    SiraDisi = r.SiraDisiZiyaret.GetValueOrDefault(),
                    FotoOncesiVar = r.FotoOncesiVar,
                    FotoSonrasiVar = r.FotoSonrasiVar,
                    ChecklistAdet = cl,
                    PlasiyerNotu = r.PlasiyerNotu,
                    EklemeTarihi = r.EklemeTarihi
                };

                // The filters run on the built row, so they see the normalized Durum and any
                // computed deviation; a visit with no stored distance can still match "30 m+".
                if (!DurumUygun(satir, durumFiltre)) continue;
                if (!SapmaUygun(satir, sapmaFiltre)) continue;
                liste.Add(satir);
            }

            // Nulls compare below any date, so visits without a start date sort last.
            return liste.OrderByDescending(x => x.BaslangicTarihi).ThenBy(x => x.PlasiyerAdi).ToList();
        }

        /// <summary>
        /// "Sıra Dışı" checks the flag, "Tamamlandı" and "Devam" use the substring test, where an
        /// empty status counts as "Devam", and any other value must equal Durum ignoring case.
        /// </summary>
        private static bool DurumUygun(ZiyaretSatir satir, string filtre)
        {
            if (string.IsNullOrEmpty(filtre) || filtre == "Tümü") return true;
            if (filtre == "Sıra Dışı") return satir.SiraDisi;
            if (filtre == "Tamamlandı") return DurumTamamlandi(satir.Durum);
            if (filtre == "Devam") return !DurumTamamlandi(satir.Durum);
            return string.Equals(satir.Durum, filtre, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Substring match after invariant lowercasing: "Tamamlandı" contains "tamam", and
        /// "KAPANDI" lowercases to "kapandi", while "kapandı" covers the dotless spelling.
        /// </summary>
        private static bool DurumTamamlandi(string durum)
        {
            if (string.IsNullOrEmpty(durum)) return false;
            var d = durum.ToLowerInvariant();
            return d.Contains("tamam") || d.Contains("bitti") || d.Contains("kapandi") || d.Contains("kapandı");
        }

        /// <summary>
        /// A missing deviation counts as "Sapmasız", thresholds are inclusive so exactly 30 passes
        /// "30 m+", and an unknown filter keeps the row.
        /// </summary>
        private static bool SapmaUygun(ZiyaretSatir satir, string filtre)
        {
            if (string.IsNullOrEmpty(filtre) || filtre == "Tümü") return true;
            if (filtre == "Sapmalı") return satir.MesafeSapmaMetre.HasValue && satir.MesafeSapmaMetre.Value > 0;
            if (filtre == "Sapmasız") return !satir.MesafeSapmaMetre.HasValue || satir.MesafeSapmaMetre.Value <= 0;
            if (filtre == "30 m+") return satir.MesafeSapmaMetre.HasValue && satir.MesafeSapmaMetre.Value >= 30;
            if (filtre == "100 m+") return satir.MesafeSapmaMetre.HasValue && satir.MesafeSapmaMetre.Value >= 100;
            return true;
        }

        /// <summary>
        /// Hours are not wrapped at 24, so 26 h 5 min 3 s gives "26:05:03"; a missing date or an
        /// end before the start gives an empty string.
        /// </summary>
        private static string SureYaz(System.DateTime? bas, System.DateTime? bit)
        {
            if (!bas.HasValue || !bit.HasValue || bit.Value < bas.Value) return "";
            var d = bit.Value - bas.Value;
            return string.Format("{0:00}:{1:00}:{2:00}", (int)d.TotalHours, d.Minutes, d.Seconds);
        }

        /// <summary>
        /// Known aliases map to display labels ignoring case; an unknown type comes back trimmed,
        /// and a blank one as an empty string.
        /// </summary>
        public static string SoruTipiAdi(string tip)
        {
            if (string.IsNullOrWhiteSpace(tip)) return "";
            var t = tip.Trim();
            if (t.Equals("EvetHayir", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("Evet/Hayır", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("EVET_HAYIR", System.StringComparison.OrdinalIgnoreCase))
                return "Evet / Hayır";
            if (t.Equals("Metin", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("Text", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("METIN", System.StringComparison.OrdinalIgnoreCase))
                return "Metin";
            if (t.Equals("Sayi", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("Sayı", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("Number", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("SAYI", System.StringComparison.OrdinalIgnoreCase))
                return "Sayı";
            return t;
        }

        /// <summary>
        /// Yes/no types take CevapBool first and then interpret CevapMetni; number types format
        /// CevapSayi, else CevapMetni; other types try text, then bool, then number. "—" is
        /// returned when nothing is filled.
        /// </summary>
        public static string CevapYaz(MerchChecklist c)
        {
            var tip = (c.SoruTipi ?? "").Trim();
            if (tip.Equals("EvetHayir", System.StringComparison.OrdinalIgnoreCase)
                || tip.Equals("Evet/Hayır", System.StringComparison.OrdinalIgnoreCase)
                || tip.Equals("EVET_HAYIR", System.StringComparison.OrdinalIgnoreCase)
                || tip.Equals("Bool", System.StringComparison.OrdinalIgnoreCase))
            {
                if (c.CevapBool == true) return "Evet";
                if (c.CevapBool == false) return "Hayır";
                if (!string.IsNullOrWhiteSpace(c.CevapMetni)) return CevapMetindenEvetHayir(c.CevapMetni);
                return "—";
            }
            if (tip.Equals("Sayi", System.StringComparison.OrdinalIgnoreCase)
                || tip.Equals("Sayı", System.StringComparison.OrdinalIgnoreCase)
                || tip.Equals("Number", System.StringComparison.OrdinalIgnoreCase)
                || tip.Equals("SAYI", System.StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(c.CevapSayi)) return SayiGoster(c.CevapSayi);
                if (!string.IsNullOrWhiteSpace(c.CevapMetni)) return SayiGoster(c.CevapMetni);
                return "—";
            }
            if (!string.IsNullOrWhiteSpace(c.CevapMetni)) return c.CevapMetni;
            if (c.CevapBool != null) return c.CevapBool.Value ? "Evet" : "Hayır";
            if (!string.IsNullOrWhiteSpace(c.CevapSayi)) return SayiGoster(c.CevapSayi);
            return "—";
        }

        /// <summary>
        /// Tokens are compared after trimming and lowercasing; unrecognized text comes back
        /// unchanged, untrimmed. Callers pass only non-blank text.
        /// </summary>
        public static string CevapMetindenEvetHayir(string metin)
        {
            var d = metin.Trim().ToLowerInvariant();
            if (d == "1" || d == "true" || d == "evet" || d == "e") return "Evet";
            if (d == "0" || d == "false" || d == "hayir" || d == "hayır" || d == "h") return "Hayır";
            return metin;
        }

        /// <summary>
        /// The invariant parse without thousands separators runs first, so "1.5" reads as 1.5
        /// rather than 15; "1,5" fails there and parses in tr-TR. Output uses tr-TR N2, so "1234.5"
        /// becomes "1.234,50". Unparseable input is returned as is.
        /// </summary>
        public static string SayiGoster(string deger)
        {
            decimal sayi;
            if (decimal.TryParse(deger, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out sayi)
                || decimal.TryParse(deger, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out sayi))
                return sayi.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
            return deger;
        }

        /// <summary>
        /// Both values zero counts as missing, and a latitude above 90 or longitude above 180 in
        /// magnitude is rejected; on failure the out values stay 0.
        /// </summary>
        private static bool KonumAl(object latDeger, object lngDeger, out double lat, out double lng)
        {
            lat = 0; lng = 0;
            decimal la = DegeriOku(latDeger);
            decimal ln = DegeriOku(lngDeger);
            if (la == 0 && ln == 0) return false;
            if (System.Math.Abs(la) > 90 || System.Math.Abs(ln) > 180) return false;
            lat = (double)la;
            lng = (double)ln;
            return true;
        }

        /// <summary>
        /// Null and DBNull read as 0, boxed numeric types convert directly, and anything else is
        /// parsed from its string form.
        /// </summary>
        private static decimal DegeriOku(object deger)
        {
            if (deger == null || deger == System.DBNull.Value) return 0;
            if (deger is decimal) return (decimal)deger;
            if (deger is double) return (decimal)(double)deger;
            if (deger is float) return (decimal)(float)deger;
            if (deger is int) return (decimal)(int)deger;
            string s = System.Convert.ToString(deger);
            return ParseCoordinate(s);
        }

        /// <summary>
        /// Haversine great-circle distance in metres on a sphere of radius 6,371,000 m, with
        /// degrees converted to radians.
        /// </summary>
        private static double MesafeMetre(double lat1, double lng1, double lat2, double lng2)
        {
            const double pi = 3.141592653589793;
            double dLat = (lat2 - lat1) * pi / 180.0;
            double dLng = (lng2 - lng1) * pi / 180.0;
            double a = System.Math.Sin(dLat / 2) * System.Math.Sin(dLat / 2) +
                       System.Math.Cos(lat1 * pi / 180.0) * System.Math.Cos(lat2 * pi / 180.0) *
                       System.Math.Sin(dLng / 2) * System.Math.Sin(dLng / 2);
            double c = 2 * System.Math.Atan2(System.Math.Sqrt(a), System.Math.Sqrt(1 - a));
            const double r = 6371000;
            return r * c;
        }

        /// <summary>
        /// Null, DBNull or text that does not parse as an int yield 0.
        /// </summary>
        private static int IntAl(object deger)
        {
            if (deger == null || deger == System.DBNull.Value) return 0;
            int v;
            int.TryParse(deger.ToString(), out v);
            return v;
        }

        /// <summary>
        /// Created only after KonumAl accepts a pair, so both values are always set.
        /// </summary>
        public class CariKonum
        {
            public double Enlem { get; set; }
            public double Boylam { get; set; }
        }

        /// <summary>
        /// Adi is always filled, while Enlem and Boylam stay null when the branch has no valid
        /// pair.
        /// </summary>
        public class SubeKonumAd
        {
            public string Adi { get; set; }
            public double? Enlem { get; set; }
            public double? Boylam { get; set; }
        }

        /// <summary>
        /// One output row per visit; Enlem and Boylam are 0 when KonumVar is false, and
        /// CariSevkAdresiKodu is null for the head record.
        /// </summary>
        public class ZiyaretSatir
        {
            public int MerchZiyaretId { get; set; }
            public int? MerchPlanlamaId { get; set; }
            public string PlasiyerKodu { get; set; }
            public string PlasiyerAdi { get; set; }
            public int? CariId { get; set; }
            public string CariKodu { get; set; }
            public string CariAdi { get; set; }
            public string CariSevkAdresiKodu { get; set; }
            public string Tur { get; set; }
            public string SevkAdresi { get; set; }
            public System.DateTime? BaslangicTarihi { get; set; }
            public System.DateTime? BitisTarihi { get; set; }
            public string Sure { get; set; }
            public double Enlem { get; set; }
            public double Boylam { get; set; }
            public double? CariEnlem { get; set; }
            public double? CariBoylam { get; set; }
            public bool KonumVar { get; set; }
            public decimal? MesafeSapmaMetre { get; set; }
            public string Durum { get; set; }
            public bool SiraDisi { get; set; }
            public bool FotoOncesiVar { get; set; }
            public bool FotoSonrasiVar { get; set; }
            public int ChecklistAdet { get; set; }
            public string PlasiyerNotu { get; set; }
            public System.DateTime? EklemeTarihi { get; set; }
        }

        /// <summary>
        /// Same two-step parse as SayiGoster: "41,0082" fails the invariant parse and reads as
        /// 41.0082 in tr-TR. Failure returns 0, which KonumAl treats as missing only when the other
        /// value is also 0.
        /// </summary>
        private static decimal ParseCoordinate(string value)
        {
            decimal sayi;
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out sayi)) return sayi;
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out sayi)) return sayi;
            return 0;
        }

        /// <summary>
        /// Exposes the same substring test that the "Tamamlandı" and "Devam" filters use.
        /// </summary>
        public static bool Completed(string value)
        {
            return DurumTamamlandi(value);
        }
    }
}
