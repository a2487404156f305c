/*
 * In-memory source tables for the invoice flow diagram. InvoiceFlowData exposes one IQueryable per
 * entity type, and the sealed classes below are the row shapes those queries return. Every set
 * starts as an empty array wrapped with AsQueryable, so a query over a set the caller never filled
 * returns no rows instead of failing on null. Almost every column is nullable, so joins and label
 * lookups must handle missing values. Dispose releases nothing; the type implements IDisposable so
 * it can sit in a using block.
 */
using System;
using System.Linq;

namespace BrivoVel.Application.InvoiceFlow;

/// <summary>
/// Snapshot copy for Fatura Akış Şeması: belge kök + alt nodlar + fiş/kasa/banka/muhasebe alanları.
/// </summary>
public sealed class InvoiceFlowData : IDisposable
{
    /// <summary>
    /// Assigning a new query replaces the empty default; the setter also accepts null, which would
    /// bring back null failures for queries on that set.
    /// </summary>
    public IQueryable<Belgeler> Belgeler { get; set; } = Array.Empty<Belgeler>().AsQueryable();
    public IQueryable<Cari> Cariler { get; set; } = Array.Empty<Cari>().AsQueryable();
    public IQueryable<BelgeDetaylari> BelgeDetaylari { get; set; } = Array.Empty<BelgeDetaylari>().AsQueryable();
    public IQueryable<Siparisler> Siparisler { get; set; } = Array.Empty<Siparisler>().AsQueryable();
    public IQueryable<SiparisDetaylari> SiparisDetaylari { get; set; } = Array.Empty<SiparisDetaylari>().AsQueryable();
    public IQueryable<TeklifDetaylari> TeklifDetaylari { get; set; } = Array.Empty<TeklifDetaylari>().AsQueryable();
    public IQueryable<Teklifler> Teklifler { get; set; } = Array.Empty<Teklifler>().AsQueryable();
    public IQueryable<MalzemeFisleri> MalzemeFisleri { get; set; } = Array.Empty<MalzemeFisleri>().AsQueryable();
    public IQueryable<CariHareketleri> CariHareketleri { get; set; } = Array.Empty<CariHareketleri>().AsQueryable();
    public IQueryable<CariOzelHesap> CariOzelHesap { get; set; } = Array.Empty<CariOzelHesap>().AsQueryable();
    public IQueryable<KasaFisi> KasaFisleri { get; set; } = Array.Empty<KasaFisi>().AsQueryable();
    public IQueryable<BankaFisleri> BankaFisleri { get; set; } = Array.Empty<BankaFisleri>().AsQueryable();
    public IQueryable<MuhasebeFisDetaylari> MuhasebeFisDetaylari { get; set; } = Array.Empty<MuhasebeFisDetaylari>().AsQueryable();
    public IQueryable<MuhasebeFisleri> MuhasebeFisleri { get; set; } = Array.Empty<MuhasebeFisleri>().AsQueryable();
    public IQueryable<Malzeme> Malzemeler { get; set; } = Array.Empty<Malzeme>().AsQueryable();
    public void Dispose()
    {
    }
}
public sealed class Belgeler
{
    public int BelgeId { get; set; }
    /// <summary>
    /// Turu is short? while Fatura_Turu_SozelGetir takes short, so a caller has to supply a value
    /// (for example Turu ?? 0) before the lookup.
    /// </summary>
    public short? Turu { get; set; }
    public string? SirketKodu { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    /// <summary>
    /// Nullable here, while Cari.CariId is a plain int, so a row with a null CariId cannot equal
    /// any Cari key in a join.
    /// </summary>
    public int? CariId { get; set; }
    public decimal? GenelToplam { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
    public short? Durumu { get; set; }
    public bool? Pesin { get; set; }
    public bool? Banka { get; set; }
    public bool? IrsaliyeYerineGecer { get; set; }
    /// <summary>
    /// These three ids are nullable ints, while KasaFisi.ID, BankaFisleri.ID and MuhasebeFisleri.Id
    /// are plain ints, so any comparison with those keys needs the null case handled.
    /// </summary>
    public int? KasaHareketId { get; set; }
    public int? BankaFisId { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? Muhasebelesti { get; set; }
    public string? IadeFaturaNo { get; set; }
    public DateTime? IadeFaturaTarihi { get; set; }
}
public sealed class Cari
{
    public int CariId { get; set; }
    public string? Kodu { get; set; }
    public string? Adi { get; set; }
}
/// <summary>
/// A different class with this same name is declared in BrivoVel.Application.SalesReports, with
/// other columns; which one a file gets depends on its namespace and using directives.
/// </summary>
public sealed class BelgeDetaylari
{
    /// <summary>
    /// Besides BelgeId, each row carries three more nullable ids (IrsaliyeId, SiparisId, TeklifId),
    /// and any or all of them can be null.
    /// </summary>
    public int ID { get; set; }
    public int? BelgeId { get; set; }
    public int? IrsaliyeId { get; set; }
    public int? SiparisId { get; set; }
    public int? TeklifId { get; set; }
    public decimal? GenelTutar { get; set; }
    public int? MalzemeId { get; set; }
    public string? Aciklama { get; set; }
    public string? DetayAciklama { get; set; }
    public decimal? Miktar { get; set; }
    public decimal? AnaMiktari { get; set; }
    public string? Brm { get; set; }
}
public sealed class Siparisler
{
    public int SiparisId { get; set; }
    public int? TeklifId { get; set; }
    public string? No { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public decimal? GenelToplam { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
}
public sealed class SiparisDetaylari
{
    public int ID { get; set; }
    public int? SiparisId { get; set; }
    /// <summary>
    /// Nullable, so an order line with no value here cannot be matched against the plain int
    /// TeklifDetaylari.ID.
    /// </summary>
    public int? TeklifDetayId { get; set; }
}
public sealed class TeklifDetaylari
{
    public int ID { get; set; }
    public int? TeklifId { get; set; }
}
public sealed class Teklifler
{
    public int TeklifId { get; set; }
    public string? No { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public decimal? GenelToplam { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
}
public sealed class MalzemeFisleri
{
    /// <summary>
    /// MalzemeFisleri and MuhasebeFisleri name their key Id, while most other classes here use ID,
    /// so queries must use the exact casing.
    /// </summary>
    public int Id { get; set; }
    public int? FaturaId { get; set; }
    public string? No { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public decimal? GenelToplam { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
}
public sealed class CariHareketleri
{
    public int ID { get; set; }
    public int? CariId { get; set; }
    public int? HareketBelgeId { get; set; }
    public short? HareketModul { get; set; }
    /// <summary>
    /// Turu is short?, which CariHareketleri_Turu_SozelGetir accepts directly and maps null to "".
    /// </summary>
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    public DateTime? KayitTarihi { get; set; }
    public string? Aciklama { get; set; }
    public decimal? Tutar { get; set; }
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
    public short? GirisCikisKodu { get; set; }
    /// <summary>
    /// Two separate open amounts, AcikTutarOzelHesap and AcikTutar, are kept, both nullable; code
    /// reading them must pick the right one and treat null explicitly, for example with ?? 0.
    /// </summary>
    public decimal? AcikTutarOzelHesap { get; set; }
    public decimal? AcikTutar { get; set; }
    public bool? OzelHesapKapatildi { get; set; }
}
/// <summary>
/// Each row pairs two nullable int ids, CariHareketBorcId and CariHareketAlacakId, with a nullable
/// Tutar, and any of the three may be missing.
/// </summary>
public sealed class CariOzelHesap
{
    public int Id { get; set; }
    public int? CariHareketBorcId { get; set; }
    public int? CariHareketAlacakId { get; set; }
    public decimal? Tutar { get; set; }
}
public sealed class KasaFisi
{
    public int ID { get; set; }
    public int? KasaId { get; set; }
    public string? No { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public decimal? Toplam { get; set; }
    public string? Aciklama { get; set; }
}
public sealed class BankaFisleri
{
    public int ID { get; set; }
    public string? No { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
}
/// <summary>
/// This class has no key of its own; its rows are told apart only by FisId, KaynakBelgeReferans and
/// KaynakBelgeTuru, all of them nullable.
/// </summary>
public sealed class MuhasebeFisDetaylari
{
    public int? FisId { get; set; }
    public int? KaynakBelgeReferans { get; set; }
    public int? KaynakBelgeTuru { get; set; }
}
public sealed class MuhasebeFisleri
{
    public int Id { get; set; }
    public string? No { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public DateTime? KayitTarihi { get; set; }
    public decimal? Tutar { get; set; }
    public int? YevmiyeNo { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
}
public sealed class Malzeme
{
    public int MalzemeId { get; set; }
    public string? Kodu { get; set; }
    public string? Adi { get; set; }
}
