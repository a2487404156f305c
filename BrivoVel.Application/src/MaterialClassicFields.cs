/*
 * Holds fixed column-name lists for the QIS stock-list Excel templates: the material card, the
 * per-material stock status report and the per-category summary. Numeric marks which of these
 * names hold numbers. It draws from several of the lists, for example Kdv from the card and
 * NetFifoTotal from the reports, so a single set serves all of them.
 */
namespace BrivoVel.Application;

/// QIS Stok Listesi Excel şablonlarının belirlenimli veri alanları.
public static class MaterialClassicFields
{
    public static readonly string[] MalzemeKart = ["Kodu", "Adi", "MalzemeId", "Turu", "Kategorikodu", "AltKategorikodu", "GrupKodu", "Ozelkod1", "Ozelkod2", "Ozelkod3", "Ozelkod4", "Ozelkod5", "Kdv", "AlisKdv", "StokDurmaGunSayisi", "Brm1", "Brm1Barkodu", "Brm1NetKg", "Brm2", "Brm2Barkodu", "Brm2Carpan", "Brm2NetKg", "Brm2Hacim", "Brm3", "Brm3Barkodu", "Brm3Carpan", "Brm3NetKg", "SatisFiyati", "SatisFiyatiDahil", "Resim1", "Resim2", "UretimYeri", "Etiketbolen", "EtiketCarpan", "TamBirimFiyati", "TamBirimi", "MalzemeDilEn", "MalzemeDilCh", "MalzemeDilRu", "MalzemeDilAr", "MalzemeDilDe", "MalzemeDilFr", "MalzemeDilInd", "MalzemeDilSp", "MalzemeDilAz", "MalzemeDilAl", "MalzemeDilBd", "MalzemeDilJp"];
    public static readonly string[] DataTableStokDurumuRapor = ["MalzemeKodu", "MalzemeAdı", "Kategori", "AltKategori", "Grup", "Birim1Mik", "Birim2Mik", "Birim3Mik", "Brm1", "Brm2", "Brm3", "AlisFiyat", "SatisFiyat", "BrutSatis", "BrutAlim", "NetOrtDeger", "NetFifoDeger", "NetOrtTotal", "NetFifoTotal", "Kg", "BrutKg", "Hacim", "Barkod1", "Barkod2", "Resim1", "Resim2", "MalzemeDilEn", "MalzemeDilCh", "MalzemeDilRu", "MalzemeDilAr", "MalzemeDilDe", "MalzemeDilFr", "MalzemeDilInd", "MalzemeDilSp", "MalzemeDilAz", "MalzemeDilAl", "MalzemeDilBd", "MalzemeDilJp"];
    public static readonly string[] DataTableStokDurumuRaporKategori = ["Kategori", "KategoriAdi", "Birim1Mik", "Birim2Mik", "Birim3Mik", "BrutSatis", "BrutAlim", "NetOrtTotal", "NetFifoTotal", "Kg", "BrutKg", "Hacim"];
    /// <summary>
    /// Uses the default ordinal, case-sensitive comparer, so a name matches only if spelled exactly
    /// as listed.
    /// </summary>
    public static readonly HashSet<string> Numeric = ["Birim1Mik", "Birim2Mik", "Birim3Mik", "AlisFiyat", "SatisFiyat", "BrutSatis", "BrutAlim", "NetOrtDeger", "NetFifoDeger", "NetOrtTotal", "NetFifoTotal", "Kg", "BrutKg", "Hacim", "Kdv", "AlisKdv", "StokDurmaGunSayisi", "Brm1NetKg", "Brm2Carpan", "Brm2NetKg", "Brm2Hacim", "Brm3Carpan", "Brm3NetKg", "SatisFiyati", "SatisFiyatiDahil", "Etiketbolen", "EtiketCarpan", "TamBirimFiyati"];
}
