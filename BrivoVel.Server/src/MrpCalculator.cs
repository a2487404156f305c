/*
 * Builds material-requirement rows from an in-memory snapshot using LINQ over collections.
 * MrpHesapla is the main path. Bulk helpers each return a dictionary keyed by material id for
 * stock, period consumption, entry price, safety stock and pending orders. Two explosion routines
 * turn open production and product-tree work orders into component demand. The results are
 * combined into MrpSatir rows, matching MrpKaynakSatir source lines are emitted, and ABC classes
 * are assigned. V1 is a lighter single-warehouse listing that reuses the stock, consumption and
 * order helpers. The company code and reference time given to the constructor are shared by every
 * calculation.
 */
using System.Runtime.CompilerServices;
using BrivoVel.Server.MrpDomain;
using static BrivoVel.Server.MrpRules;
namespace BrivoVel.Server;

/// <summary>
/// MRP.Domain hesapları (servis katmanında SQL yok; snapshot üzerinden LINQ).
/// </summary>
internal sealed class MrpCalculator
{
    /// <summary>
    /// Company code set once by the constructor. The bulk helpers and both explosion routines
    /// filter snapshot rows by it, so one instance answers for one company.
    /// </summary>
    readonly string sirketKodu;
    /// <summary>
    /// Reference time set once by the constructor. The stock cutoff, the end-of-day bound (date + 1
    /// day − 1 second) and the order windows are all derived from it, so repeated calls on the same
    /// snapshot give the same result.
    /// </summary>
    readonly DateTime simdi;

    /// <summary>
    /// Lists active materials for one warehouse as anonymous rows sorted by code. It combines
    /// stock, period consumption, last purchase cost, last outgoing price, pending orders and tree
    /// work-order detail quantities. A filter keyword can drop rows. A category of "##ALL##"
    /// disables the category check; any other value must match the material's category code
    /// exactly, with null treated as "".
    /// </summary>
    internal object[] V1(MrpSnapshot erp, string warehouse, string category, DateTime from, DateTime to, string filter)
    {
        // Stock is cut at the exact reference time, not at the end of its day, so movements dated
        // later the same day are excluded.
        var stokDict = MrpStokBakiyeToplu(erp, [warehouse], simdi);
        // Consumption covers from..to inclusive and only the outgoing document types listed in
        // MrpSatisTuketimBelgeTurleri.
        var satisDict = MrpDonemSatisTuketimToplu(erp, [warehouse], from, to);
        // For each material, takes the newest incoming line of type 1 or 11 in this warehouse up
        // to the end of today; ties on date go to the higher ID. Lines with zero quantity are
        // dropped after the newest line is chosen, so such a material has no cost rather than
        // falling back to an older line. The cost is net plus reflected expenses and foreign-trade
        // costs, minus price-difference income, divided by quantity.
        var sonAlisMaliyet = erp.BelgeDetaylari
            .Where(h => h.GirisCikisKodu == 1
                && (h.Turu == 1 || h.Turu == 11)
                && h.Tarih <= simdi.Date.AddDays(1).AddSeconds(-1)
                && h.AmbarKodu == warehouse
                && h.MalzemeId.HasValue)
            .GroupBy(h => h.MalzemeId!.Value)
            .Select(g => g.OrderByDescending(h => h.Tarih).ThenByDescending(h => h.ID).First())
            .Where(h => h.AnaMiktari.GetValueOrDefault() != 0)
            .ToDictionary(
                h => h.MalzemeId!.Value,
                h => SqlPrice((h.Net.GetValueOrDefault() + h.YansiyanGiderlerNet.GetValueOrDefault()
                    + h.YansiyanDisTicaretMasraflari.GetValueOrDefault()
                    - h.YansiyanFiyatFarkiHizmetBedeliGelirleri.GetValueOrDefault()), h.AnaMiktari!.Value));
        // Same newest-line rule as above, for outgoing lines of types 7, 8, 9, 17 and 18. This
        // query has no warehouse, company or date condition, and its price uses only the Net
        // amount.
        var sonCikisFiyat = erp.BelgeDetaylari
            .Where(h => h.GirisCikisKodu == -1
                && (h.Turu == 7 || h.Turu == 8 || h.Turu == 9 || h.Turu == 17 || h.Turu == 18)
                && h.MalzemeId.HasValue)
            .GroupBy(h => h.MalzemeId!.Value)
            .Select(g => g.OrderByDescending(h => h.Tarih).ThenByDescending(h => h.ID).First())
            .Where(h => h.AnaMiktari.GetValueOrDefault() != 0)
            .ToDictionary(
                h => h.MalzemeId!.Value,
                h => SqlPrice(h.Net.GetValueOrDefault(), h.AnaMiktari!.Value));
        // Type-2 order balances dated from 30 days before today through the end of today. In the
        // row they are reported as openPurchase.
        var alinanSiparis = MrpBekleyenSiparisToplu(
            erp,
            [warehouse],
            simdi.Date.AddDays(-30),
            simdi.Date.AddDays(1).AddSeconds(-1),
            2);
        // Type-1 order balances over the same 30-day window. In the row they are reported as
        // openWorkOrder.
        var verilenSiparis = MrpBekleyenSiparisToplu(
            erp,
            [warehouse],
            simdi.Date.AddDays(-30),
            simdi.Date.AddDays(1).AddSeconds(-1),
            1);
        // Sums tree work-order detail lines whose header status is below 2 and whose own warehouse
        // code is this warehouse. Each line contributes AnaMiktari, or Miktar when AnaMiktari is
        // null.
        var uaIsEmri = erp.UrunAgacIsemirDetaylari
            .Join(erp.UrunAgacIsemirleri, d => d.UrunAgaciIsEmriId, e => (int?)e.Id, (d, e) => new { d, e })
            .Where(a => a.e.Durumu.GetValueOrDefault() < 2
                && a.d.MalzemeId.HasValue
                && a.d.AmbarKodu == warehouse)
            .Select(a => a.d)
            .GroupBy(d => d.MalzemeId!.Value)
            .Select(g => new
            {
                id = g.Key,
                quantity = g.Sum(d => d.AnaMiktari ?? d.Miktar.GetValueOrDefault())
            })
            .ToDictionary(r => r.id, r => r.quantity);
        var satirlar = new List<object>();
        // Types 4, 5 and 6 are excluded here and in MrpHesapla. Ordering by code happens before
        // filtering, so the output keeps code order.
        foreach (var m in erp.Malzemeler
            .Where(m => m.Aktif.GetValueOrDefault() && m.Turu is not (4 or 5 or 6)
                && (category == "##ALL##" || (m.Kategorikodu ?? "") == category))
            .OrderBy(m => m.Kodu))
        {
            var mid = m.MalzemeId;
            var stock = stokDict.GetValueOrDefault(mid);
            var sales = satisDict.GetValueOrDefault(mid);
            // Stock days are computed before filtering because the critical filters test them.
            var days = MrpStokGunuHesapla(stock, sales, from, to);
            // Each recognised filter keyword skips rows that fail its test. An unrecognised
            // keyword, or an empty one, keeps every row.
            if (filter == "stock" && stock == 0) continue;
            if (filter == "sales" && sales <= 0) continue;
            // Example: stock 20 and 60 units sold over a 30-day period give 2 per day, so 10 days.
            // That row passes both critical15 and critical30. Zero stock or zero days fails both.
            if (filter == "critical15" && !(days > 0 && days < 15 && stock > 0)) continue;
            if (filter == "critical30" && !(days > 0 && days < 30 && stock > 0)) continue;
            // Keeps materials that sold in the period but now have zero or negative stock.
            if (filter == "zero-sales" && !(stock <= 0 && sales > 0)) continue;
            // avgMonthlySales divides by calendar months touched by the period. The suggestion
            // instead receives sales scaled to 30 days: 45 units over 15 days becomes 45 / 15 × 30
            // = 90. openSales is always 0 here.
            satirlar.Add(new
            {
                malzemeId = mid,
                kodu = m.Kodu,
                adi = m.Adi,
                brm = m.Brm1 ?? "",
                stock,
                lastCost = sonAlisMaliyet.GetValueOrDefault(mid),
                newCost = sonCikisFiyat.GetValueOrDefault(mid),
                avgMonthlySales = sales / (decimal)MrpAySayisi(from, to),
                stockDays = days,
                openPurchase = alinanSiparis.GetValueOrDefault(mid),
                openWorkOrder = verilenSiparis.GetValueOrDefault(mid),
                draftAssembly = uaIsEmri.GetValueOrDefault(mid),
                suggestion = MrpRules.V1Suggestion(stock, verilenSiparis.GetValueOrDefault(mid), alinanSiparis.GetValueOrDefault(mid), sales / (decimal)Math.Max(1, (to - from).TotalDays + 1) * 30, uaIsEmri.GetValueOrDefault(mid)),
                openSales = 0m
            });
        }
        return satirlar.ToArray();
    }

    /// <summary>
    /// Captures the company code and reference time used by every later calculation on this
    /// instance.
    /// </summary>
    public MrpCalculator(string company, DateTime now)
    {
        sirketKodu = company;
        simdi = now;
    }

    /// <summary>
    /// Maps known material type codes to display labels. Any other code becomes "Tür " followed by
    /// the number, for example 7 gives "Tür 7".
    /// </summary>
    static string MrpTurAdi(short turu) => turu switch
    {
        0 => "Ticari Malzeme",
        1 => "Hammadde",
        2 => "Yarı Mamül",
        3 => "Mamül",
        9 => "Ticari / Diğer",
        10 => "Mamül / Set",
        _ => "Tür " + turu
    };

    /// <summary>
    /// A selected warehouse. Id matches safety-stock parameters, while AmbarKodu matches document
    /// and order lines; Adi is not read in this class.
    /// </summary>
    internal sealed class MrpAmbarSecim
    {
        public int Id { get; set; }
        public string AmbarKodu { get; set; }
        public string Adi { get; set; }
    }

    /// <summary>
    /// Working material card. TurAdi and KategoriAdi are filled after projection, from MrpTurAdi
    /// and the company's category names.
    /// </summary>
    internal sealed class MrpMalzemeKart
    {
        public int MalzemeId { get; set; }
        public string Kodu { get; set; }
        public string Adi { get; set; }
        public string? Brm { get; set; }
        public string? KategoriKodu { get; set; }
        public string KategoriAdi { get; set; }
        public short Turu { get; set; }
        public string TurAdi { get; set; }
    }

    /// <summary>
    /// One output row of MrpHesapla, holding demand components, totals and classifications for one
    /// material.
    /// </summary>
    internal sealed class MrpSatir
    {
        public int MalzemeId { get; set; }
        public string Kodu { get; set; }
        public string Adi { get; set; }
        public string Brm { get; set; }
        public string KategoriKodu { get; set; }
        public string KategoriAdi { get; set; }
        public short Turu { get; set; }
        public string TurAdi { get; set; }
        /// <summary>
        /// Signed balance across the selected warehouses up to the reference time; it can be
        /// negative.
        /// </summary>
        public decimal Stok { get; set; }
        public decimal SonAlisFiyati { get; set; }
        public string FiyatKaynak { get; set; }
        public decimal StokDegeri { get; set; }
        public decimal OrtAylikSatis { get; set; }
        /// <summary>
        /// Stock divided by average daily consumption over the sales period; 0 when there was no
        /// consumption.
        /// </summary>
        public decimal StokGunu { get; set; }
        public decimal SatisIhtiyaci { get; set; }
        public decimal GuvenliStok { get; set; }
        public decimal GuvenliStokIhtiyaci { get; set; }
        public decimal ReceteIhtiyaci { get; set; }
        public decimal UaIhtiyaci { get; set; }
        public decimal AlinanSiparis { get; set; }
        public decimal VerilenSiparis { get; set; }
        /// <summary>
        /// Received minus given order balance, floored at 0. It is informational and does not enter
        /// BrutIhtiyac or NetIhtiyac.
        /// </summary>
        public decimal SiparisNet { get; set; }
        /// <summary>
        /// Sum of the sales need, recipe and tree demand, received orders and the full safety-stock
        /// parameter.
        /// </summary>
        public decimal BrutIhtiyac { get; set; }
        /// <summary>
        /// BrutIhtiyac minus stock and given orders, floored at 0.
        /// </summary>
        public decimal NetIhtiyac { get; set; }
        /// <summary>
        /// NetIhtiyac times unit price. It alone decides the ABC class.
        /// </summary>
        public decimal TahminiButce { get; set; }
        /// <summary>
        /// Latest due date among exploded demand lines for this material; null when none exists.
        /// </summary>
        public DateTime? SonIsEmriTarihi { get; set; }
        /// <summary>
        /// Earliest due date among exploded demand lines; null when none exists.
        /// </summary>
        public DateTime? EnYakinIsEmriTarihi { get; set; }
        /// <summary>
        /// "A", "B" or "C" by cumulative budget share, or "N" when the budget is not positive.
        /// </summary>
        public string AbcSinif { get; set; }
        /// <summary>
        /// "N" without consumption, otherwise "X", "Y" or "Z" by stock days.
        /// </summary>
        public string StokGunSinif { get; set; }
        public decimal PlanlananAlim { get; set; }
        /// <summary>
        /// Flags for which demand sources are positive. A row is kept only if at least one is true.
        /// </summary>
        public bool HasSatis { get; set; }
        public bool HasGuvenli { get; set; }
        public bool HasRecete { get; set; }
        public bool HasUa { get; set; }
        public bool HasSiparis { get; set; }
    }

    /// <summary>
    /// Explains one contribution to a material's demand. Dal is one of "RECETE", "URUNAGACI",
    /// "SATIS", "GUVENLI" or "SIPARIS".
    /// </summary>
    internal sealed class MrpKaynakSatir
    {
        public int MalzemeId { get; set; }
        public string Dal { get; set; }
        public string KaynakTip { get; set; }
        public string? BelgeNo { get; set; }
        public DateTime? Tarih { get; set; }
        public string? UstMalzeme { get; set; }
        public decimal Miktar { get; set; }
        public string Aciklama { get; set; }
    }

    /// <summary>
    /// Chosen unit price for a material. Turu is the source document type, which MrpFiyatKaynakAdi
    /// turns into a label.
    /// </summary>
    internal sealed class MrpFiyatRow
    {
        public int MalzemeId { get; set; }
        public decimal BirimFiyat { get; set; }
        public int Turu { get; set; }
    }

    /// <summary>
    /// BazMiktar is the quantity the recipe is defined for: AnaMiktari, else Miktar, else 1. Order
    /// quantities are divided by it.
    /// </summary>
    internal sealed class MrpReceteOzet
    {
        public int ReceteId { get; set; }
        public int? MalzemeId { get; set; }
        public decimal BazMiktar { get; set; }
    }

    /// <summary>
    /// FireOran is a percentage added on top of the scaled component quantity.
    /// </summary>
    internal sealed class MrpReceteKalem
    {
        public int ReceteId { get; set; }
        public int MalzemeId { get; set; }
        public decimal AnaMiktari { get; set; }
        public decimal FireOran { get; set; }
    }

    /// <summary>
    /// BazMiktar is the quantity the tree is defined for, with the same fallback order as recipes.
    /// </summary>
    internal sealed class MrpAgacOzet
    {
        public int Id { get; set; }
        public int? AnaMalzemeId { get; set; }
        public decimal BazMiktar { get; set; }
    }

    /// <summary>
    /// Katsayi is the component quantity per BazMiktar of the parent: BrutMiktar, else NetMiktar,
    /// else 0.
    /// </summary>
    internal sealed class MrpAgacKalem
    {
        public int AgacId { get; set; }
        public int MalzemeId { get; set; }
        public decimal Katsayi { get; set; }
    }

    /// <summary>
    /// Counts calendar months touched, inclusive of both ends. Example: 15 Jan to 2 Mar gives 0 ×
    /// 12 + 3 − 1 + 1 = 3. An end before the start is clamped to 1, so callers can divide safely.
    /// </summary>
    static int MrpAySayisi(DateTime bas, DateTime bit)
    {
        var n = (bit.Year - bas.Year) * 12 + bit.Month - bas.Month + 1;
        return n >= 1 ? n : 1;
    }

    /// <summary>
    /// Example: 1 Jan to 30 Jan is 29 + 1 = 30 days. With 60 units consumed that is 2 per day, and
    /// stock 100 gives 50 days. The day count is never below 1. Zero or negative consumption
    /// returns 0 rather than dividing.
    /// </summary>
    static decimal MrpStokGunuHesapla(decimal stok, decimal donemCikis, DateTime bas, DateTime bit)
    {
        var gun = Math.Max(1, (bit - bas).TotalDays + 1);
        var gunlukCikis = donemCikis / (decimal)gun;
        if (gunlukCikis <= 0) return 0;
        return stok / gunlukCikis;
    }

    /// <summary>
    /// Materials without consumption are "N" regardless of stock days. Otherwise below 15 days is
    /// "X", 15 up to 45 is "Y", and 45 or more is "Z".
    /// </summary>
    static string MrpStokGunSinif(decimal stokGunu, decimal donemCikis)
    {
        if (donemCikis <= 0) return "N";
        if (stokGunu < 15) return "X";
        if (stokGunu < 45) return "Y";
        return "Z";
    }

    /// <summary>
    /// Sorts rows with a positive budget in descending order and classes them by cumulative share.
    /// Example with budgets 70, 20 and 10: the shares are 0.70, 0.90 and 1.00, giving A, B and C.
    /// </summary>
    static void MrpAbcAta(List<MrpSatir> satirlar)
    {
        var siralanmis = satirlar
            .Where(s => s.TahminiButce > 0)
            .OrderByDescending(s => s.TahminiButce)
            .ToList();
        var toplam = siralanmis.Sum(s => s.TahminiButce);
        decimal kumulatif = 0;
        foreach (var s in siralanmis)
        {
            kumulatif += s.TahminiButce;
            var oran = toplam <= 0 ? 1m : kumulatif / toplam;
            if (oran <= 0.80m) s.AbcSinif = "A";
            else if (oran <= 0.95m) s.AbcSinif = "B";
            else s.AbcSinif = "C";
        }
        // Rows left unclassed, those with a budget of 0 or less, become "N".
        foreach (var s in satirlar)
            if (string.IsNullOrEmpty(s.AbcSinif)) s.AbcSinif = "N";
    }

    /// <summary>
    /// Accumulates a quantity per material. Non-positive ids and zero quantities are ignored, so
    /// they never create a key.
    /// </summary>
    static void MrpMiktarEkle(Dictionary<int, decimal> dict, int malzemeId, decimal miktar)
    {
        if (malzemeId <= 0 || miktar == 0) return;
        if (dict.ContainsKey(malzemeId)) dict[malzemeId] += miktar;
        else dict[malzemeId] = miktar;
    }

    /// <summary>
    /// Tracks the latest and earliest date per material. Null dates and non-positive ids are
    /// ignored.
    /// </summary>
    static void MrpTarihEkle(
        Dictionary<int, DateTime> maxDict,
        Dictionary<int, DateTime> minDict,
        int malzemeId,
        DateTime? tarih)
    {
        if (malzemeId <= 0 || tarih == null) return;
        var t = tarih.Value;
        if (!maxDict.ContainsKey(malzemeId) || t > maxDict[malzemeId]) maxDict[malzemeId] = t;
        if (!minDict.ContainsKey(malzemeId) || t < minDict[malzemeId]) minDict[malzemeId] = t;
    }

    /// <summary>
    /// Net balance per material: each line adds AnaMiktari × GirisCikisKodu. Example: in 10 at +1
    /// and out 4 at −1 gives 6. Lines with a null direction contribute 0.
    /// </summary>
    Dictionary<int, decimal> MrpStokBakiyeToplu(
        MrpSnapshot erp,
        List<string> ambarKodlari,
        DateTime sonTarih) =>
        erp.BelgeDetaylari
            .Where(h => h.SirketKodu == sirketKodu && h.Tarih <= sonTarih && h.MalzemeId.HasValue
                && ambarKodlari.Contains(h.AmbarKodu))
            .GroupBy(h => h.MalzemeId!.Value)
            .Select(g => new
            {
                Mid = g.Key,
                B = g.Sum(h => h.AnaMiktari.GetValueOrDefault() * h.GirisCikisKodu.GetValueOrDefault())
            })
            .ToDictionary(x => x.Mid, x => x.B);

    /// <summary>
    /// Outgoing document types counted as consumption by MrpDonemSatisTuketimToplu.
    /// </summary>
    static readonly short[] MrpSatisTuketimBelgeTurleri = [8, 18, 25, 27];

    /// <summary>
    /// Sums AnaMiktari of outgoing lines of the listed types dated within bas..bit inclusive. The
    /// quantity is not multiplied by the direction code.
    /// </summary>
    Dictionary<int, decimal> MrpDonemSatisTuketimToplu(
        MrpSnapshot erp,
        List<string> ambarKodlari,
        DateTime bas,
        DateTime bit) =>
        erp.BelgeDetaylari
            .Where(h => h.SirketKodu == sirketKodu && h.MalzemeId.HasValue
                && ambarKodlari.Contains(h.AmbarKodu)
                && h.Tarih >= bas && h.Tarih <= bit
                && (h.GirisCikisKodu ?? 0) < 0
                && h.Turu != null && MrpSatisTuketimBelgeTurleri.Contains(h.Turu.Value))
            .GroupBy(h => h.MalzemeId!.Value)
            .Select(g => new
            {
                Mid = g.Key,
                T = g.Sum(h => h.AnaMiktari.GetValueOrDefault())
            })
            .ToDictionary(x => x.Mid, x => x.T);

    /// <summary>
    /// Labels for the price source type. Any type other than 1, 11, 26 or 90 is shown as "Son
    /// giriş".
    /// </summary>
    static string MrpFiyatKaynakAdi(int turu) => turu switch
    {
        1 => "Son alış",
        11 => "Alış irsaliye",
        26 => "Üretim giriş",
        90 => "Devir / fiş",
        _ => "Son giriş"
    };

    /// <summary>
    /// Picks one entry line per material, dated up to end, in the given warehouses, with non-zero
    /// quantity and non-zero Cost. The unit price is Cost divided by quantity.
    /// </summary>
    Dictionary<int, MrpFiyatRow> MrpSonAlisFiyatiToplu(
        MrpSnapshot erp,
        List<string> ambarKodlari,
        DateTime end) =>
        erp.BelgeDetaylari
            .Where(h => h.GirisCikisKodu == 1 && h.Tarih <= end
                && ambarKodlari.Contains(h.AmbarKodu)
                && h.MalzemeId.HasValue
                && h.AnaMiktari.GetValueOrDefault() != 0
                && Cost(h) != 0)
            .GroupBy(h => h.MalzemeId!.Value)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // Source rank comes before recency. A type 1 or 11 line of any date beats a
                    // newer type 26 or 90 line, which beats all other types. Within a rank the
                    // newest date wins, then the higher ID.
                    var secilen = g.OrderBy(h => h.Turu is 1 or 11 ? 0 : h.Turu is 26 or 90 ? 1 : 2)
                        .ThenByDescending(h => h.Tarih)
                        .ThenByDescending(h => h.ID).First();
                    return new MrpFiyatRow
                    {
                        MalzemeId = g.Key,
                        BirimFiyat = SqlPrice(Cost(secilen), secilen.AnaMiktari!.Value),
                        Turu = secilen.Turu ?? 0
                    };
                });

    /// <summary>
    /// Line cost: net amount plus the reflected warehouse, general and foreign-trade amounts, minus
    /// price-difference income; nulls count as 0.
    /// </summary>
    internal static decimal Cost(BelgeDetaylari h) =>
        h.Net.GetValueOrDefault() + h.YansiyanAntrepoMasraflariNet.GetValueOrDefault()
        + h.YansiyanGiderlerNet.GetValueOrDefault() + h.YansiyanDisTicaretMasraflari.GetValueOrDefault()
        - h.YansiyanFiyatFarkiHizmetBedeliGelirleri.GetValueOrDefault();

    /// <summary>
    /// Pending quantity per material for one order type: ordered minus realised, summed over lines
    /// dated bas..bit with a non-zero direction code in the given warehouses.
    /// </summary>
    Dictionary<int, decimal> MrpBekleyenSiparisToplu(
        MrpSnapshot erp,
        List<string> ambarKodlari,
        DateTime bas,
        DateTime bit,
        short siparisDetayTuru)
    {
        var liste = erp.SiparisDetaylari
            .Where(d => d.SirketKodu == sirketKodu && d.MalzemeId.HasValue
                && ambarKodlari.Contains(d.AmbarKodu)
                && d.Tarih >= bas && d.Tarih <= bit
                && d.Turu == siparisDetayTuru
                && (d.GirisCikisKodu ?? 0) != 0)
            .GroupBy(d => d.MalzemeId!.Value)
            .Select(g => new
            {
                Mid = g.Key,
                B = g.Sum(x => x.AnaMiktari.GetValueOrDefault() - x.GerceklesenAnaMiktar.GetValueOrDefault())
            })
            .ToList();
        // The filter runs after summing, so an over-realised line reduces other lines of the same
        // material. Materials whose total is 0 or less are absent from the result.
        return liste.Where(x => x.B > 0).ToDictionary(x => x.Mid, x => x.B);
    }

    /// <summary>
    /// Adds up positive safety-stock parameters of each material across the selected warehouse ids.
    /// </summary>
    Dictionary<int, decimal> MrpGuvenliStokToplu(
        MrpSnapshot erp,
        List<int> ambarIdler) =>
        erp.MalzemeAmbarParametreleri
            .Where(p => p.MalzemeId.HasValue && p.AmbarId.HasValue
                && ambarIdler.Contains(p.AmbarId.Value)
                && p.GuvenliStok.GetValueOrDefault() > 0)
            .GroupBy(p => p.MalzemeId!.Value)
            .Select(g => new
            {
                Mid = g.Key,
                G = g.Sum(x => x.GuvenliStok.GetValueOrDefault())
            })
            .ToDictionary(x => x.Mid, x => x.G);

    /// <summary>
    /// Explodes open production orders into component demand, adding into receteDict, the shared
    /// date dictionaries and kaynaklar. Orders whose recipe yields no lines fall back to the
    /// order's own detail lines.
    /// </summary>
    void MrpRecetePatlat(
        MrpSnapshot erp,
        HashSet<int>? kaynakMalzemeFiltre,
        Dictionary<int, decimal> receteDict,
        Dictionary<int, DateTime> maxTarih,
        Dictionary<int, DateTime> minTarih,
        List<MrpKaynakSatir> kaynaklar)
    {
        // Open means status 0, not closed and a positive quantity. The due date is the planned end
        // date, else the order date.
        var isler = erp.UretimIsEmirleri
            .Where(e => e.SirketKodu == sirketKodu && e.Durumu.GetValueOrDefault() == 0
                && e.Kapatildi is null or false
                && e.MalzemeId.HasValue
                && (e.AnaMiktari ?? e.Miktar.GetValueOrDefault()) > 0)
            .Select(e => new
            {
                e.IsEmriId,
                e.MalzemeId,
                e.ReceteId,
                Mik = e.AnaMiktari ?? e.Miktar.GetValueOrDefault(),
                No = e.No,
                BelgeNo = e.BelgeNo,
                Tarih = e.PlanlananBitisTarihi ?? e.Tarih
            })
            .ToList();
        // With a category filter, only orders for finished materials in that category are
        // exploded.
        if (kaynakMalzemeFiltre != null)
            isler = isler.Where(x => x.MalzemeId.HasValue && kaynakMalzemeFiltre.Contains(x.MalzemeId.Value)).ToList();
        if (isler.Count == 0) return;
        // Both ids are collected so recipes can be loaded either by the order's own recipe or by
        // its finished material.
        var receteIdler = isler.Where(x => x.ReceteId.HasValue).Select(x => x.ReceteId!.Value).Distinct().ToList();
        var mamulIdler = isler.Select(x => x.MalzemeId!.Value).Distinct().ToList();
        var receteler = erp.UretimReceteleri
            .Where(r => r.SirketKodu == sirketKodu && r.Aktif.GetValueOrDefault()
                && (receteIdler.Contains(r.ReceteId) || (r.MalzemeId.HasValue && mamulIdler.Contains(r.MalzemeId.Value))))
            .Select(r => new MrpReceteOzet
            {
                ReceteId = r.ReceteId,
                MalzemeId = r.MalzemeId,
                BazMiktar = r.AnaMiktari ?? r.Miktar.GetValueOrDefault(1)
            })
            .ToList();
        // Lookup by recipe id, used when the order names a recipe that is among the loaded active
        // recipes.
        var receteById = receteler.ToDictionary(r => r.ReceteId);
        // When the order's recipe id is missing or not loaded, the finished material's recipe with
        // the highest ReceteId is used.
        var byMalzeme = receteler.Where(r => r.MalzemeId.HasValue)
            .GroupBy(r => r.MalzemeId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.ReceteId).First());
        var tumReceteId = receteler.Select(r => r.ReceteId).Distinct().ToList();
        var detay = erp.UretimReceteDetaylari
            .Where(d => d.MalzemeId.HasValue && d.ReceteId.HasValue && tumReceteId.Contains(d.ReceteId.Value))
            .Select(d => new MrpReceteKalem
            {
                ReceteId = d.ReceteId!.Value,
                MalzemeId = d.MalzemeId!.Value,
                AnaMiktari = d.AnaMiktari ?? d.Miktar.GetValueOrDefault(),
                FireOran = d.FireOran ?? 0
            })
            .ToList();
        var detayByRecete = detay.GroupBy(k => k.ReceteId).ToDictionary(g => g.Key, g => g.ToList());
        var mamulAd = erp.Malzemeler.Where(m => mamulIdler.Contains(m.MalzemeId))
            .ToDictionary(m => m.MalzemeId, m => m.Kodu + " " + m.Adi);
        // Orders that got recipe lines. Every other order is handled by the detail-line pass
        // below.
        var detayDusenIsEmri = new HashSet<int>();
        foreach (var isEmri in isler)
        {
            int receteId = 0;
            if (isEmri.ReceteId.HasValue && receteById.ContainsKey(isEmri.ReceteId.Value))
                receteId = isEmri.ReceteId.Value;
            else if (isEmri.MalzemeId.HasValue && byMalzeme.ContainsKey(isEmri.MalzemeId.Value))
                receteId = byMalzeme[isEmri.MalzemeId.Value].ReceteId;
            // No usable recipe, or a recipe without detail lines, leaves the order for the
            // fallback pass.
            if (receteId == 0 || !detayByRecete.ContainsKey(receteId)) continue;
            detayDusenIsEmri.Add(isEmri.IsEmriId);
            // Example: base 10 and order 50 give a factor of 5, so a line of 2 becomes 10. A base
            // of 0 or less is treated as 1.
            decimal baz = receteById.ContainsKey(receteId) ? receteById[receteId].BazMiktar : 1;
            if (baz <= 0) baz = 1;
            decimal katsayi = isEmri.Mik / baz;
            string ust = isEmri.MalzemeId.HasValue && mamulAd.ContainsKey(isEmri.MalzemeId.Value)
                ? mamulAd[isEmri.MalzemeId.Value]
                : "";
            string belgeNo = isEmri.No ?? isEmri.BelgeNo ?? "";
            foreach (var kalem in detayByRecete[receteId])
            {
                decimal miktar = kalem.AnaMiktari * katsayi;
                // Example: 10 with FireOran 5 becomes 10 × 1.05 = 10.5.
                if (kalem.FireOran > 0) miktar *= 1 + kalem.FireOran / 100;
                if (miktar <= 0) continue;
                MrpMiktarEkle(receteDict, kalem.MalzemeId, miktar);
                MrpTarihEkle(maxTarih, minTarih, kalem.MalzemeId, isEmri.Tarih);
                kaynaklar.Add(new MrpKaynakSatir
                {
                    MalzemeId = kalem.MalzemeId,
                    Dal = "RECETE",
                    KaynakTip = "Reçete iş emri",
                    BelgeNo = belgeNo,
                    Tarih = isEmri.Tarih,
                    UstMalzeme = ust,
                    Miktar = miktar,
                    Aciklama = "Reçete patlatma"
                });
            }
        }
        // Orders not exploded through a recipe contribute their own detail quantities unscaled.
        var kalanIs = isler.Where(x => !detayDusenIsEmri.Contains(x.IsEmriId)).Select(x => x.IsEmriId).ToList();
        if (kalanIs.Count == 0) return;
        var kalanDetay = erp.UretimIsEmriDetaylari
            .Where(d => kalanIs.Contains(d.IsEmriId) && d.MalzemeId.HasValue)
            .Select(d => new { d.IsEmriId, d.MalzemeId, Miktar = d.AnaMiktari ?? d.Miktar.GetValueOrDefault() })
            .ToList();
        var isByIsEmri = isler.ToDictionary(x => x.IsEmriId);
        foreach (var d in kalanDetay)
        {
            if (d.Miktar <= 0 || !d.MalzemeId.HasValue) continue;
            var isl = isByIsEmri[d.IsEmriId];
            MrpMiktarEkle(receteDict, d.MalzemeId.Value, d.Miktar);
            MrpTarihEkle(maxTarih, minTarih, d.MalzemeId.Value, isl.Tarih);
            var ustMal = isl.MalzemeId.HasValue && mamulAd.ContainsKey(isl.MalzemeId.Value) ? mamulAd[isl.MalzemeId.Value] : "";
            kaynaklar.Add(new MrpKaynakSatir
            {
                MalzemeId = d.MalzemeId.Value,
                Dal = "RECETE",
                KaynakTip = "İş emri detay",
                BelgeNo = isl.No ?? isl.BelgeNo ?? "",
                Tarih = isl.Tarih,
                UstMalzeme = ustMal,
                Miktar = d.Miktar,
                Aciklama = "Reçete satırı yok, iş emri kalemi"
            });
        }
    }

    /// <summary>
    /// Explodes tree work orders and open production orders through product trees, level by level,
    /// into uaDict, the shared date dictionaries and kaynaklar. Only if nothing was exploded does
    /// it fall back to tree work-order detail lines.
    /// </summary>
    void MrpUrunAgaciPatlat(
        MrpSnapshot erp,
        HashSet<int>? kaynakMalzemeFiltre,
        Dictionary<int, decimal> uaDict,
        Dictionary<int, DateTime> maxTarih,
        Dictionary<int, DateTime> minTarih,
        List<MrpKaynakSatir> kaynaklar)
    {
        // Active, non-draft trees; the base quantity falls back as for recipes.
        var agaclar = erp.UrunAgaclari
            .Where(a => a.SirketKodu == sirketKodu && a.Aktif.GetValueOrDefault() && a.Taslak != true)
            .Select(a => new MrpAgacOzet
            {
                Id = a.Id,
                AnaMalzemeId = a.AnaMalzemeId,
                BazMiktar = a.AnaMiktar ?? a.Miktar.GetValueOrDefault(1)
            })
            .ToList();
        var agacById = agaclar.ToDictionary(a => a.Id);
        // When a material has several trees, the one with the lowest Id is used, both for
        // top-level lookup and for deeper levels.
        var agacByMalzeme = agaclar.Where(a => a.AnaMalzemeId.HasValue)
            .GroupBy(a => a.AnaMalzemeId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.Id).First());
        // Service items are excluded, and lines without a material or tree id are dropped.
        var kalemler = erp.UrunAgaciDetaylari
            .Where(d => d.MalzemeId.HasValue && d.AgacId.HasValue && d.HizmetKalemi != true)
            .Select(d => new MrpAgacKalem
            {
                AgacId = d.AgacId!.Value,
                MalzemeId = d.MalzemeId!.Value,
                Katsayi = d.BrutMiktar ?? d.NetMiktar.GetValueOrDefault()
            })
            .ToList();
        var kalemByAgac = kalemler.GroupBy(k => k.AgacId).ToDictionary(g => g.Key, g => g.ToList());
        // Tree work orders with status below 2 and a positive quantity; the due date is the termin
        // date, else the order date.
        var urunAgacIsler = erp.UrunAgacIsemirleri
            .Where(e => e.SirketKodu == sirketKodu && e.Durumu.GetValueOrDefault() < 2
                && e.MalzemeId.HasValue
                && (e.AnaMiktari ?? e.Miktar.GetValueOrDefault()) > 0)
            .Select(e => new
            {
                Id = e.Id,
                MalzemeId = e.MalzemeId,
                UrunAgaciId = e.UrunAgaciId,
                Miktar = e.AnaMiktari ?? e.Miktar.GetValueOrDefault(),
                No = e.No,
                Tarih = e.TerminTarihi ?? e.Tarih
            })
            .ToList();
        if (kaynakMalzemeFiltre != null)
            urunAgacIsler = urunAgacIsler
                .Where(x => x.MalzemeId.HasValue && kaynakMalzemeFiltre.Contains(x.MalzemeId.Value))
                .ToList();
        // Same open-order rule as MrpRecetePatlat. These orders are therefore also exploded there,
        // with recipe demand going to receteDict and tree demand to uaDict.
        var uretimIsler = erp.UretimIsEmirleri
            .Where(e => e.SirketKodu == sirketKodu && e.Durumu.GetValueOrDefault() == 0
                && e.Kapatildi is null or false
                && e.MalzemeId.HasValue
                && (e.AnaMiktari ?? e.Miktar.GetValueOrDefault()) > 0)
            .Select(e => new
            {
                MalzemeId = e.MalzemeId,
                Mik = e.AnaMiktari ?? e.Miktar.GetValueOrDefault(),
                No = e.No,
                BelgeNo = e.BelgeNo,
                Tarih = e.PlanlananBitisTarihi ?? e.Tarih
            })
            .ToList();
        if (kaynakMalzemeFiltre != null)
            uretimIsler = uretimIsler
                .Where(x => x.MalzemeId.HasValue && kaynakMalzemeFiltre.Contains(x.MalzemeId.Value))
                .ToList();
        var mamulIdler = urunAgacIsler.Select(x => x.MalzemeId!.Value)
            .Concat(uretimIsler.Select(x => x.MalzemeId!.Value))
            .Distinct()
            .ToList();
        var mamulAd = new Dictionary<int, string>();
        if (mamulIdler.Count > 0)
            mamulAd = erp.Malzemeler.Where(m => mamulIdler.Contains(m.MalzemeId))
                .ToDictionary(m => m.MalzemeId, m => m.Kodu + " " + m.Adi);
        // Recursive explosion of one tree. Each component gets parent quantity × coefficient,
        // which is added and logged with the current level. If the component has its own tree,
        // that tree is exploded next. The base-quantity division happens only in the top-level
        // caller. ustAd stays the top-level product name at every level.
        void Patlat(int agacId, decimal ustMiktar, int seviye, HashSet<int> yol, string belgeNo,
            DateTime? tarih, string ustAd)
        {
            if (!kalemByAgac.TryGetValue(agacId, out var kalemler)) return;
            foreach (var kalem in kalemler)
            {
                decimal miktar = ustMiktar * kalem.Katsayi;
                if (miktar <= 0) continue;
                MrpMiktarEkle(uaDict, kalem.MalzemeId, miktar);
                MrpTarihEkle(maxTarih, minTarih, kalem.MalzemeId, tarih);
                kaynaklar.Add(new MrpKaynakSatir
                {
                    MalzemeId = kalem.MalzemeId,
                    Dal = "URUNAGACI",
                    KaynakTip = "Ürün ağacı seviye " + seviye,
                    BelgeNo = belgeNo,
                    Tarih = tarih,
                    UstMalzeme = ustAd,
                    Miktar = miktar,
                    Aciklama = "Çok seviyeli patlatma"
                });
                // yol holds the tree ids on the current path, so a tree reached again through its
                // own components is not exploded a second time.
                if (agacByMalzeme.TryGetValue(kalem.MalzemeId, out var alt))
                {
                    var altId = alt.Id;
                    if (!yol.Contains(altId))
                    {
                        // A fresh copy per branch keeps sibling branches from blocking each other.
                        var yol2 = new HashSet<int>(yol) { altId };
                        Patlat(altId, miktar, seviye + 1, yol2, belgeNo, tarih, ustAd);
                    }
                }
            }
        }
        // An explicit tree id is used when it names a loaded tree; otherwise the material's tree
        // is used, and orders with neither are skipped.
        foreach (var ua in urunAgacIsler)
        {
            int agacId = 0;
            if (ua.UrunAgaciId.HasValue && agacById.ContainsKey(ua.UrunAgaciId.Value))
                agacId = ua.UrunAgaciId.Value;
            else if (ua.MalzemeId.HasValue && agacByMalzeme.ContainsKey(ua.MalzemeId.Value))
                agacId = agacByMalzeme[ua.MalzemeId.Value].Id;
            if (agacId == 0) continue;
            decimal baz = agacById.ContainsKey(agacId) ? agacById[agacId].BazMiktar : 1;
            if (baz <= 0) baz = 1;
            decimal katsayi = ua.Miktar / baz;
            string ust = ua.MalzemeId.HasValue && mamulAd.ContainsKey(ua.MalzemeId.Value)
                ? mamulAd[ua.MalzemeId.Value]
                : "";
            // Level 1 starts with the path already holding the top tree.
            Patlat(agacId, katsayi, 1, [agacId], ua.No ?? "", ua.Tarih, ust);
        }
        // Production orders have no tree id, so only the finished material's tree is used.
        foreach (var ui in uretimIsler)
        {
            if (ui.MalzemeId.HasValue && agacByMalzeme.ContainsKey(ui.MalzemeId.Value))
            {
                var agac = agacByMalzeme[ui.MalzemeId.Value];
                decimal baz = agacById.ContainsKey(agac.Id) ? agacById[agac.Id].BazMiktar : 1;
                if (baz <= 0) baz = 1;
                decimal katsayi = ui.Mik / baz;
                string ust = mamulAd.GetValueOrDefault(ui.MalzemeId.Value, "");
                Patlat(agac.Id, katsayi, 1, [agac.Id], ui.No ?? ui.BelgeNo ?? "", ui.Tarih, ust);
            }
        }
        // The fallback runs only when the explosions above produced no tree demand at all.
        if (uaDict.Count > 0) return;
        var detaylar = erp.UrunAgacIsemirDetaylari
            .Join(erp.UrunAgacIsemirleri, d => d.UrunAgaciIsEmriId, e => (int?)e.Id, (d, e) => new { d, e })
            .Where(a => a.e.SirketKodu == sirketKodu && a.d.MalzemeId.HasValue && a.e.Durumu.GetValueOrDefault() < 2)
            .Select(a => new
            {
                MalzemeId = a.d.MalzemeId,
                Mik = a.d.AnaMiktari ?? a.d.Miktar.GetValueOrDefault(),
                No = a.e.No,
                Tarih = a.e.TerminTarihi ?? a.e.Tarih,
                UstId = a.e.MalzemeId
            })
            .ToList();
        foreach (var det in detaylar)
        {
            if (det.Mik <= 0 || !det.MalzemeId.HasValue) continue;
            // Under a category filter, lines whose parent material is outside it are skipped.
            // Lines with a null parent material pass.
            if (kaynakMalzemeFiltre != null && det.UstId.HasValue && !kaynakMalzemeFiltre.Contains(det.UstId.Value))
                continue;
            MrpMiktarEkle(uaDict, det.MalzemeId.Value, det.Mik);
            MrpTarihEkle(maxTarih, minTarih, det.MalzemeId.Value, det.Tarih);
            kaynaklar.Add(new MrpKaynakSatir
            {
                MalzemeId = det.MalzemeId.Value,
                Dal = "URUNAGACI",
                KaynakTip = "ÜA iş emri detay",
                BelgeNo = det.No ?? "",
                Tarih = det.Tarih,
                UstMalzeme = "",
                Miktar = det.Mik,
                Aciklama = "Ağaç bulunamadı, detay satırı"
            });
        }
    }

    /// <summary>
    /// Main calculation. It gathers per-material inputs, explodes recipes and trees, builds rows
    /// for materials with any positive demand source, adds source lines, assigns ABC classes and
    /// returns the rows sorted by code. kaynaklar receives the explosion lines first, then one line
    /// per sales, safety-stock and order component.
    /// </summary>
    internal List<MrpSatir> MrpHesapla(
        MrpSnapshot erp,
        List<MrpAmbarSecim> ambarlar,
        string kategoriKodu,
        DateTime satisBas,
        DateTime satisBit,
        int satisKriterGun,
        int siparisKriterGun,
        out List<MrpKaynakSatir> kaynaklar)
    {
        kaynaklar = [];
        // Warehouse codes drive document and order queries, while ids drive safety-stock
        // parameters; empty codes are dropped.
        var ambarKodlari = ambarlar.Select(a => a.AmbarKodu).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList();
        var ambarIdler = ambarlar.Select(a => a.Id).Distinct().ToList();
        var an = simdi;
        // The end of today, as the last second, bounds the order window.
        var sonTarih = an.Date.AddDays(1).AddSeconds(-1);
        // The window starts at least one day back; a setting of 0 or less is treated as 1.
        var siparisBas = an.Date.AddDays(-Math.Max(1, siparisKriterGun));
        var kategoriAd = erp.MalzemeKategorileri.Where(k => k.SirketKodu == sirketKodu)
            .ToDictionary(k => k.Kategorikodu ?? "", k => k.Adi ?? "");
        var malzemeler = erp.Malzemeler
            .Where(m => m.SirketKodu == sirketKodu && m.Aktif.GetValueOrDefault()
                && m.Turu is not (4 or 5 or 6))
            .Select(m => new MrpMalzemeKart
            {
                MalzemeId = m.MalzemeId,
                Kodu = m.Kodu,
                Adi = m.Adi,
                Brm = m.Brm1,
                KategoriKodu = m.Kategorikodu,
                Turu = m.Turu
            })
            .ToList();
        foreach (var m in malzemeler)
        {
            m.TurAdi = MrpTurAdi(m.Turu);
            var kat = m.KategoriKodu ?? "";
            m.KategoriAdi = kategoriAd.ContainsKey(kat) ? kategoriAd[kat] : "";
        }
        // The filter limits which finished materials' orders are exploded and which materials keep
        // rows without exploded demand.
        HashSet<int>? kaynakMalzemeFiltre = null;
        if (!string.IsNullOrEmpty(kategoriKodu) && kategoriKodu != "##ALL##")
        {
            kaynakMalzemeFiltre = new HashSet<int>(
                malzemeler.Where(m => (m.KategoriKodu ?? "") == kategoriKodu).Select(m => m.MalzemeId));
        }

        // Stock and price are both cut at the exact reference time.
        var stokDict = MrpStokBakiyeToplu(erp, ambarKodlari, an);
        var satisDict = MrpDonemSatisTuketimToplu(erp, ambarKodlari, satisBas, satisBit);
        var fiyatDict = MrpSonAlisFiyatiToplu(erp, ambarKodlari, an);
        var guvenliDict = MrpGuvenliStokToplu(erp, ambarIdler);
        var alinanDict = MrpBekleyenSiparisToplu(erp, ambarKodlari, siparisBas, sonTarih, 2);
        var verilenDict = MrpBekleyenSiparisToplu(erp, ambarKodlari, siparisBas, sonTarih, 1);
        var receteDict = new Dictionary<int, decimal>();
        var uaDict = new Dictionary<int, decimal>();
        var maxTarih = new Dictionary<int, DateTime>();
        var minTarih = new Dictionary<int, DateTime>();
        // Recipe explosion runs before tree explosion. Both share the date dictionaries and the
        // source list, so a material's dates span both kinds of demand.
        MrpRecetePatlat(erp, kaynakMalzemeFiltre, receteDict, maxTarih, minTarih, kaynaklar);
        MrpUrunAgaciPatlat(erp, kaynakMalzemeFiltre, uaDict, maxTarih, minTarih, kaynaklar);

        var aySayisi = MrpAySayisi(satisBas, satisBit);
        // Example: 45 days becomes 1.5 months of coverage.
        decimal satisAylikKriter = (decimal)satisKriterGun / 30m;
        var kartById = malzemeler.ToDictionary(m => m.MalzemeId, m => m);
        // Components reached only by explosion are added so they get rows too.
        var tumIdler = new HashSet<int>(malzemeler.Select(m => m.MalzemeId));
        foreach (var id in receteDict.Keys.Concat(uaDict.Keys)) tumIdler.Add(id);
        // Cards for those components are loaded without the active, type or company conditions.
        // Ids with no material record are later skipped.
        if (tumIdler.Any(id => !kartById.ContainsKey(id)))
        {
            var eksik = tumIdler.Where(id => !kartById.ContainsKey(id)).ToList();
            var ek = erp.Malzemeler
                .Where(m => eksik.Contains(m.MalzemeId))
                .Select(m => new MrpMalzemeKart
                {
                    MalzemeId = m.MalzemeId,
                    Kodu = m.Kodu,
                    Adi = m.Adi,
                    Brm = m.Brm1,
                    KategoriKodu = m.Kategorikodu,
                    Turu = m.Turu
                })
                .ToList();
            foreach (var m in ek)
            {
                m.TurAdi = MrpTurAdi(m.Turu);
                var kat = m.KategoriKodu ?? "";
                m.KategoriAdi = kategoriAd.ContainsKey(kat) ? kategoriAd[kat] : "";
                kartById[m.MalzemeId] = m;
            }
        }
        var satirlar = new List<MrpSatir>();
        // HashSet order is not meaningful here; the result is sorted by code at the end.
        foreach (var mid in tumIdler)
        {
            if (!kartById.ContainsKey(mid)) continue;
            var m = kartById[mid];
            stokDict.TryGetValue(mid, out var stok);
            satisDict.TryGetValue(mid, out var cikis);
            fiyatDict.TryGetValue(mid, out var fiyat);
            decimal birimFiyat = fiyat?.BirimFiyat ?? 0;
            string fiyatKaynak = fiyat != null ? MrpFiyatKaynakAdi(fiyat.Turu) : "";
            guvenliDict.TryGetValue(mid, out var guvenliStok);
            alinanDict.TryGetValue(mid, out var alinanSiparis);
            verilenDict.TryGetValue(mid, out var verilenSiparis);
            receteDict.TryGetValue(mid, out var recete);
            uaDict.TryGetValue(mid, out var ua);
            // Example: 90 units over 3 months gives 30 per month. With 45 days that becomes a
            // sales need of 45.
            decimal aylikSatis = cikis / aySayisi;
            decimal satisIhtiyac = aylikSatis * satisAylikKriter;
            decimal guvenliIhtiyac = guvenliStok > 0 ? Math.Max(0, guvenliStok - stok) : 0;
            decimal siparisNet = Math.Max(0, alinanSiparis - verilenSiparis);
            // Example: sales 45 + recipe 20 + received 10 + safety 15 gives a gross of 90. With
            // stock 30 and given orders 25 the net is 35.
            decimal brut = satisIhtiyac + recete + ua + alinanSiparis + guvenliStok;
            decimal net = brut - stok - verilenSiparis;
            if (net < 0) net = 0;
            bool isSatis = satisIhtiyac > 0, isGuvenli = guvenliStok > 0,
                isRecete = recete > 0, isUa = ua > 0, isSip = alinanSiparis > 0 || verilenSiparis > 0;
            // Materials outside the category stay only when they carry recipe or tree demand.
            if (kaynakMalzemeFiltre != null && !kaynakMalzemeFiltre.Contains(mid)
                && recete == 0 && ua == 0)
                continue;
            // Rows with no positive demand source are dropped.
            if (!isSatis && !isGuvenli && !isRecete && !isUa && !isSip)
                continue;
            // A missing key leaves default(DateTime), which the row stores as null.
            maxTarih.TryGetValue(mid, out var son);
            minTarih.TryGetValue(mid, out var eyakin);
            satirlar.Add(new MrpSatir
            {
                MalzemeId = mid,
                Kodu = m.Kodu ?? "",
                Adi = m.Adi ?? "",
                Brm = m.Brm ?? "",
                KategoriKodu = m.KategoriKodu ?? "",
                KategoriAdi = m.KategoriAdi ?? "",
                Turu = m.Turu,
                TurAdi = m.TurAdi,
                Stok = stok,
                SonAlisFiyati = birimFiyat,
                FiyatKaynak = fiyatKaynak,
                StokDegeri = stok * birimFiyat,
                OrtAylikSatis = aylikSatis,
                StokGunu = MrpStokGunuHesapla(stok, cikis, satisBas, satisBit),
                SatisIhtiyaci = satisIhtiyac,
                GuvenliStok = guvenliStok,
                GuvenliStokIhtiyaci = guvenliIhtiyac,
                ReceteIhtiyaci = recete,
                UaIhtiyaci = ua,
                AlinanSiparis = alinanSiparis,
                VerilenSiparis = verilenSiparis,
                SiparisNet = siparisNet,
                BrutIhtiyac = brut,
                NetIhtiyac = net,
                TahminiButce = net * birimFiyat,
                SonIsEmriTarihi = son == default ? null : son,
                EnYakinIsEmriTarihi = eyakin == default ? null : eyakin,
                StokGunSinif = MrpStokGunSinif(MrpStokGunuHesapla(stok, cikis, satisBas, satisBit), cikis),
                HasSatis = isSatis,
                HasGuvenli = isGuvenli,
                HasRecete = isRecete,
                HasUa = isUa,
                HasSiparis = isSip
            });
        }
        // Sales, safety and order source lines are added only for rows that were kept.
        foreach (var r in satirlar)
        {
            if (r.SatisIhtiyaci > 0)
                kaynaklar.Add(new MrpKaynakSatir
                {
                    MalzemeId = r.MalzemeId,
                    Dal = "SATIS",
                    KaynakTip = "Ortalama satış",
                    BelgeNo = "",
                    Tarih = satisBit,
                    UstMalzeme = "",
                    Miktar = r.SatisIhtiyaci,
                    Aciklama = "Ort. aylık " + r.OrtAylikSatis.ToString("N2") + " × " + satisKriterGun + " gün / 30"
                });
            // This line is written whenever the parameter is positive, even when stock covers it
            // and the shortfall shown is 0.
            if (r.GuvenliStok > 0)
                kaynaklar.Add(new MrpKaynakSatir
                {
                    MalzemeId = r.MalzemeId,
                    Dal = "GUVENLI",
                    KaynakTip = "Güvenli stok",
                    BelgeNo = "",
                    Tarih = null,
                    UstMalzeme = "",
                    Miktar = r.GuvenliStokIhtiyaci,
                    Aciklama = "Parametre " + r.GuvenliStok.ToString("N2") + " − stok " + r.Stok.ToString("N2")
                });
            if (r.AlinanSiparis > 0)
                kaynaklar.Add(new MrpKaynakSatir
                {
                    MalzemeId = r.MalzemeId,
                    Dal = "SIPARIS",
                    KaynakTip = "Alınan sipariş",
                    BelgeNo = "",
                    Tarih = sonTarih,
                    UstMalzeme = "",
                    Miktar = r.AlinanSiparis,
                    Aciklama = "Son " + siparisKriterGun + " gün bekleyen alınan"
                });
            if (r.VerilenSiparis > 0)
                kaynaklar.Add(new MrpKaynakSatir
                {
                    MalzemeId = r.MalzemeId,
                    Dal = "SIPARIS",
                    KaynakTip = "Verilen sipariş",
                    BelgeNo = "",
                    Tarih = sonTarih,
                    UstMalzeme = "",
                    Miktar = r.VerilenSiparis,
                    Aciklama = "Son " + siparisKriterGun + " gün bekleyen verilen (arz)"
                });
        }
        // ABC needs the full row set with budgets, so it runs before the final sort by code.
        MrpAbcAta(satirlar);
        return satirlar.OrderBy(s => s.Kodu).ToList();
    }
}
