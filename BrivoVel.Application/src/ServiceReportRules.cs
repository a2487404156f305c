/*
 * Holds a fixed table of report definitions, each keyed by a code string, and checks report
 * requests against them. Get looks a definition up by its code, and Validate uses it to decide
 * whether the consignment filter is allowed. Validate also checks the date range, the list sizes
 * and the movement filters before a report runs. Purchase and Sales build families of similar
 * definitions, choosing columns and filters from the mode number.
 */
using System;
using System.Linq;

namespace BrivoVel.Application;

public static class ServiceReportRules
{
    private static readonly string[] ServiceRows = ["HizmetKodu", "HizmetAdi"];
    private static readonly string[] ServiceTotals = ["Net", "KdvTutar", "GenelTutar"];
    private static readonly string[] ServiceFilters =
    [
        "Kategori", "AlKategori", "Il", "Ilce", "Yil", "Ay", "CariKodu", "CariAdi", "BelgePlasiyer", "Turu", "FisNo", "Tarih", "MasrafMerkeziKodu", "MasrafMerkeziAdi", "ProjeAdi", "ProjeKodu", "GizliBelge"
    ];
    /// <summary>
    /// Static field initializers run in the order they are written, so ServiceFilters must stay
    /// above this line and all these arrays must stay above Modes, or the spreads and references
    /// would read null.
    /// </summary>
    private static readonly string[] StandardFilters = ["Grup", "MalzemeOzelKodu1", "MalzemeOzelKodu2", "MalzemeOzelKodu3", .. ServiceFilters];
    /// <summary>
    /// Every code in this table is distinct, which Get relies on: SingleOrDefault throws if two
    /// entries share a code.
    /// </summary>
    private static readonly ServiceReportMode[] Modes =
    [
        new("24-3-1", "Hizmet Analizi (Hizmet Analitik Rapor)", 20, [], new[] { "Kategori", "HizmetKodu", "HizmetAdi" }, new[] { "Ay", "BorcAlacak" }, new[] { "NetMutlak", "Net" }, ["Kategori", "AlKategori", "Il", "Ilce", "Yil", "Ay", "CariKodu", "CariAdi", "Turu", "FisNo", "Tarih", "GenelTutar", "ProjeAdi", "ProjeKodu", "GizliBelge"]),
        new("3-3-2", "Satınalma Hareketleri Dökümü", 101, [1, 2, 4, 6, 11, 12, 16], ["Tarih", "FisNo", "CariKodu", "CariAdi", "MalzemeKodu", "MalzemeAdi"], [], ["AnaMiktar", "Brut", "Net", "KdvTutar", "GenelTutar"], ["Kategori", "AlKategori", "BelgePlasiyer", "CariPlasiyer"]),
        Purchase("3-3-5", "Malzeme Detaylı Alım Raporu", 7, ["MalzemeKodu", "MalzemeAdi"]),
        Purchase("3-3-6", "Cari Detaylı Alım Raporu", 8, ["CariKodu", "CariAdi"]),
        Purchase("3-3-7", "Kategori Alt Kategori Alım Raporu", 9, ["Kategori", "AlKategori"]),
        new("2-3-2", "Satış Hareketleri Dökümü", 100, [3, 7, 8, 9, 13, 18], ["Tarih", "FisNo", "CariKodu", "CariAdi", "MalzemeKodu", "MalzemeAdi"], [], ["AnaMiktar", "Brut", "Net", "KdvTutar", "GenelTutar"], ["Kategori", "AlKategori", "BelgePlasiyer", "CariPlasiyer"]),
        new("2-3-14", "Satış Tems(Plasiyer) Özet Raporu", 13, [], new[] { "Kodu", "Adi" }, new[] { "Aktif" }, new[] { "Satis", "Iade", "NetSatis", "HizmetAlim", "Nakit Tahsilat", "Kredi Kartı", "Gelen Havale/Eft", "CekGirisi", "SenetGirisi", "ToplamTahsilat" }, new[] { "Nokta", "Ürün Sayisi" }),
        Sales("2-3-6", "Malzeme Detaylı Satış Raporu", 1, ["MalzemeKodu", "MalzemeAdi"]),
        Sales("2-3-7", "Cari Detaylı Satış Raporu", 2, ["CariKodu", "CariAdi"]),
        Sales("2-3-8", "Kategori Alt Kategori Detaylı Satış Raporu", 3, ["Kategori", "AlKategori"]),
        Sales("2-3-9", "Malzeme Satış İade Raporu", 4, ["MalzemeKodu", "MalzemeAdi"]),
        Sales("2-3-10", "Cari Detaylı Satış İade Raporu", 5, ["CariKodu", "CariAdi"]),
        new("2-3-11", "Cari Satış Hizmet İade Raporu", 6, [3, 4, 7, 8, 9], ["CariKodu", "CariAdi"], ["Turu", "AmbarTuru"], ["NetSatis"], ["Grup", "MalzemeOzelKodu1", "MalzemeOzelKodu2", "MalzemeOzelKodu3", "MalzemeKodu", "MalzemeAdi", "Il", "Ilce", "Yil", "Ay", "Kategori", "AlKategori", "Turu", "AmbarTuru", "BrutKg", "NetKg", "GizliBelge", "CariBolge", "CariAltBolge", "Cari Kullanım Türü", "Cari Sektör"]),
        new("2-3-12", "Verilen Hizmet Raporu", 11, [9], ServiceRows, [], ServiceTotals, StandardFilters),
        new("3-3-8", "Alınan Hizmet Raporu", 10, [4], ServiceRows, [], ServiceTotals, StandardFilters),
        new("3-3-9", "Alınan Ve Verilen Hizmet Mukayese", 12, [4, 9], ["Kategori", .. ServiceRows], ["Turu"], ServiceTotals, ServiceFilters)
    ];
    /// <summary>
    /// The filter list leaves out the fields the rows already group by. Mode 7 (material rows) gets
    /// Kategori/AlKategori and CariKodu/CariAdi. Mode 8 (customer rows) gets Kategori/AlKategori
    /// and MalzemeKodu/MalzemeAdi. Mode 9 (category rows) gets CariKodu/CariAdi and
    /// MalzemeKodu/MalzemeAdi.
    /// </summary>
    private static ServiceReportMode Purchase(string code, string title, int mode, string[] rows) =>
        new(code, title, mode, [1, 2, 4, 6], rows, [], ["AnaMiktar", "Brut", "IskTutar", "Net", "KdvTutar", "GenelTutar", "NetKg", "Litre"], ["Grup", "MalzemeOzelKodu1", "MalzemeOzelKodu2", "MalzemeOzelKodu3", .. mode == 9 ? new[] { "CariKodu", "CariAdi" } : new[] { "Kategori", "AlKategori" }, "Il", "Ilce", "Yil", "Ay", .. mode == 7 ? new[] { "CariKodu", "CariAdi" } : new[] { "MalzemeKodu", "MalzemeAdi" }, "Turu", "BrutKg", "GizliBelge", "BelgePlasiyer", "CariPlasiyer"]);
    /// <summary>
    /// Modes 1 to 3 get the longer integer list [3, 7, 8, 9, 13, 18] and the amount totals. Modes 4
    /// and 5 get [3, 7, 8, 9] and the sale and return quantity totals. In the 4–5 branch, mode 4
    /// adds customer filters and mode 5 adds material filters.
    /// </summary>
    private static ServiceReportMode Sales(string code, string title, int mode, string[] rows) =>
        new(code, title, mode, mode is >= 1 and <= 3 ? [3, 7, 8, 9, 13, 18] : [3, 7, 8, 9],
            rows, [],
            mode is >= 4 and <= 5
                ? ["SatisMiktari", "SatisTutari", "IadeMiktari", "IadeTutari", "SaglamIadeMiktari", "SaglamIadeTutari", "BozukIadeMiktari", "BozukIadeTutari", "AnaMiktar", "NetSatis", "NetKg"]
                : ["AnaMiktar", "Brut", "IskTutar", "Net", "KdvTutar", "GenelTutar", "NetKg", "Litre"],
            mode is >= 4 and <= 5
                ? ["Grup", "MalzemeOzelKodu1", "MalzemeOzelKodu2", "MalzemeOzelKodu3", .. mode == 4 ? new[] { "CariKodu", "CariAdi" } : new[] { "MalzemeKodu", "MalzemeAdi" }, "Il", "Ilce", "Yil", "Ay", "Kategori", "AlKategori", "Turu", "BrutKg", "GizliBelge", "CariBolge", "CariAltBolge", "Cari Kullanım Türü", "Cari Sektör"]
                : [.. mode is >= 1 and <= 2 ? new[] { "Kategori", "AlKategori" } : new[] { "CariKodu", "CariAdi" }, "Grup", "MalzemeOzelKodu1", "MalzemeOzelKodu2", "MalzemeOzelKodu3", "Il", "Ilce", "Yil", "Ay", .. mode == 1 ? new[] { "CariKodu", "CariAdi" } : new[] { "MalzemeKodu", "MalzemeAdi" }, "Turu", "BrutKg", "GizliBelge", "BelgePlasiyer", "CariPlasiyer", "CariBolge", "CariAltBolge", "Cari Kullanım Türü", "Cari Sektör", "CariAdi", "CariKodu"]);
    /// <summary>
    /// An unknown or null code matches nothing and becomes an ArgumentException.
    /// </summary>
    public static ServiceReportMode Get(string code) => Modes.SingleOrDefault(m => m.Code == code) ?? throw new ArgumentException("Hizmet raporu türü geçersiz.");
    public static void Validate(ServiceReportRequest input)
    {
        // Get is reached only when the exclusion flag is set, because && short-circuits. Only then
        // is an unknown code rejected at this step.
        if (input.ExcludeConsignmentShipments && !Get(input.Code).ConsignmentFilter) throw new ArgumentException("Bu raporda emanet sevkiyat filtresi desteklenmiyor.");
        // Dates must fall in years 1753 to 9998, and To may equal From but not precede it. Null
        // Usages or Sectors pass, because a null length compared with 500 is false.
        if (input.To.Year > 9998 || input.From.Year < 1753 || input.To < input.From || input.Usages?.Length > 500 || input.Sectors?.Length > 500)
            throw new ArgumentException("Rapor tarihlerini ve filtrelerini kontrol edin.");
        var movement = input.Movement;
        // Movement filters are accepted only for the two movement-listing codes. Hidden must be 0,
        // 1 or 2, and each text bound must be at most 100 characters. Null strings and a null
        // Groups pass these checks.
        if (movement != null && (input.Code is not ("2-3-2" or "3-3-2") || movement.Hidden is < 0 or > 2 || movement.Groups?.Length > 500 || new[] { movement.MaterialFrom, movement.MaterialTo, movement.Category, movement.CustomerFrom, movement.CustomerTo, movement.CustomerSpecialCode }.Any(s => s?.Length > 100)))
            throw new ArgumentException("Hareket filtreleri geçersiz.");
    }
}
