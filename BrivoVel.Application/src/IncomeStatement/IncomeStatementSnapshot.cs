/*
 * Defines the in-memory data the income statement reads. It holds a company code plus sequences of
 * document lines, materials, voucher movements, cost centres, projects, ledger lines and
 * chart-of-accounts entries, with plain row classes mirroring their columns. Most columns are
 * nullable, so consumers must pick a default for missing values rather than assume presence.
 */
namespace BrivoVel.Application.IncomeStatement;
/// <summary>Rapor hesabinin ihtiyac duydugu salt sozlesme; Contracts Model/EntityFramework bagimliligi tasimaz.</summary>
public sealed class IncomeSnapshot
{
    /// <summary>
    /// Null until assigned, and compared against each row's SirketKodu when the stock helpers
    /// filter materials and document lines.
    /// </summary>
    public string Company { get; set; }
    /// <summary>
    /// This and the following collections default to an empty array exposed as a queryable, so an
    /// unset snapshot enumerates zero rows. A setter can still store null.
    /// </summary>
    public IEnumerable<BelgeDetaylari> BelgeDetaylari { get; set; } = Array.Empty<BelgeDetaylari>().AsQueryable();
    public IEnumerable<Malzemeler> Malzemeler { get; set; } = Array.Empty<Malzemeler>().AsQueryable();
    public IEnumerable<DekontHareketleri> DekontHareketleri { get; set; } = Array.Empty<DekontHareketleri>().AsQueryable();
    public IEnumerable<MasrafMerkezleri> MasrafMerkezleri { get; set; } = Array.Empty<MasrafMerkezleri>().AsQueryable();
    public IEnumerable<ProjeKodlari> ProjeKodlari { get; set; } = Array.Empty<ProjeKodlari>().AsQueryable();
    public IEnumerable<MuhasebeFisDetaylari> MuhasebeFisDetaylari { get; set; } = Array.Empty<MuhasebeFisDetaylari>().AsQueryable();
    public IEnumerable<MuhasebeHesapPlani> MuhasebeHesapPlani { get; set; } = Array.Empty<MuhasebeHesapPlani>().AsQueryable();
}

/// <summary>
/// Document line consumed by the stock helpers: Tarih, AmbarKodu, Turu, GirisCikisKodu, AnaMiktari
/// and Net feed valuation, and the Yansiyan amount and price pairs feed the FIFO cost.
/// </summary>
public sealed class BelgeDetaylari
{
    public int ID { get; set; }
    /// <summary>
    /// Cast to int for costing, with null becoming 0.
    /// </summary>
    public short? Turu { get; set; }
    public int? MalzemeId { get; set; }
    public short? GirisCikisKodu { get; set; }
    public decimal? AnaMiktari { get; set; }
    public decimal? Brut { get; set; }
    public decimal? IskTutari { get; set; }
    public decimal? Net { get; set; }
    /// <summary>
    /// Must match an entry of the filter's warehouse list for the line to count in last-purchase
    /// valuation.
    /// </summary>
    public string AmbarKodu { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    /// <summary>
    /// Rows with no date are left out of last-purchase valuation, but they enter FIFO costing as
    /// DateTime.MinValue.
    /// </summary>
    public DateTime? Tarih { get; set; }
    public int? MasrafMerkeziId { get; set; }
    public int? ProjeId { get; set; }
    public decimal? EkVergiOrani { get; set; }
    public string EkVergiKodu { get; set; }
    public decimal? YansiyanDisTicaretMasraflari { get; set; }
    public decimal? YansiyanDisTicaretMasraflariFiyat { get; set; }
    public decimal? YansiyanFiyatFarkiHizmetBedeliGelirleri { get; set; }
    public decimal? YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat { get; set; }
    public decimal? YansiyanGiderlerNet { get; set; }
    public decimal? YansiyanGiderlerNetFiyat { get; set; }
    public string GtipKodu { get; set; }
    public string Aciklama2 { get; set; }
    public decimal? YansiyanAntrepoMasraflariNet { get; set; }
    public decimal? YansiyanAntrepoMasraflariFiyat { get; set; }
}

/// <summary>
/// Material card. Unlike on document lines, Turu here is not nullable.
/// </summary>
public sealed class Malzemeler
{
    public int MalzemeId { get; set; }
    public short Turu { get; set; }
    public string Kodu { get; set; }
    public string Adi { get; set; }
    /// <summary>
    /// Materials count in last-purchase valuation only when this code is in the category set.
    /// </summary>
    public string Kategorikodu { get; set; }
    public string GrupKodu { get; set; }
    public decimal? AlisKdv { get; set; }
    public string Aciklama1 { get; set; }
    public string Aciklama2 { get; set; }
    public decimal? Brm1NetKg { get; set; }
    public decimal? Brm1BrutKg { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public decimal? En { get; set; }
    public decimal? Boy { get; set; }
    public decimal? Yukseklik { get; set; }
    public string OlcuBrm { get; set; }
    public string GtipKodu { get; set; }
    public decimal? EkVergiOrani { get; set; }
    public string EkVergiKodu { get; set; }
    public string UretimYeriUlke { get; set; }
    public decimal? EtiketCarpan { get; set; }
    public decimal? EtiketBolen { get; set; }
    public int? ProjeId { get; set; }
    /// <summary>
    /// FiyatM1, FiyatDovizliMaliyet1 and its currency type go into StockValuationCard together with
    /// MalzemeId and Turu.
    /// </summary>
    public decimal? FiyatM1 { get; set; }
    public string YetkiKodu { get; set; }
    public decimal? FiyatDovizliMaliyet1 { get; set; }
    public int? FiyatDovizliMaliyet1DovizTuru { get; set; }
    public string GiderTuru { get; set; }
    public string GiderKategorisi { get; set; }
}

/// <summary>
/// Voucher movement row with an amount per item code, linked optionally to a material, project and
/// cost centre.
/// </summary>
public sealed class DekontHareketleri
{
    public int Id { get; set; }
    public string SirketKodu { get; set; }
    public short? Turu { get; set; }
    public string BolumKodu { get; set; }
    public DateTime? Tarih { get; set; }
    public int? MalzemeId { get; set; }
    public string KalemKodu { get; set; }
    public decimal? Tutar { get; set; }
    public string TurAdi { get; set; }
    public int? ProjeId { get; set; }
    public int? MasrafMerkeziId { get; set; }
}

public sealed class MasrafMerkezleri
{
    public int Id { get; set; }
    public string Kodu { get; set; }
    public string Adi { get; set; }
    public string GrupKodu { get; set; }
    public string SirketKodu { get; set; }
}

public sealed class ProjeKodlari
{
    public int Id { get; set; }
    public string Kodu { get; set; }
    public string Adi { get; set; }
    public string Ozelkod { get; set; }
    public int? Turu { get; set; }
    public string TurAdi { get; set; }
    public string BolumKodu { get; set; }
    public string SirketKodu { get; set; }
}

/// <summary>
/// Ledger line row; its project link is named ProjeKoduId, not ProjeId as on the other rows.
/// </summary>
public sealed class MuhasebeFisDetaylari
{
    public int Id { get; set; }
    public DateTime? Tarih { get; set; }
    public int? HesapId { get; set; }
    public decimal? Tutar { get; set; }
    public int? Turu { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public string Aciklama2 { get; set; }
    public int? GirisCikisKodu { get; set; }
    public int? MasrafMerkeziId { get; set; }
    public int? ProjeKoduId { get; set; }
    public string AmbarKodu { get; set; }
}

public sealed class MuhasebeHesapPlani
{
    public int Id { get; set; }
    public string Kod { get; set; }
    public string Adi { get; set; }
    public string SirketKodu { get; set; }
}
