/*
 * Defines the in-memory shape of the data a balance calculation reads. BalanceSnapshot carries a
 * company code, an int-keyed decimal dictionary, and one IQueryable source per record kind. The
 * other classes are plain property bags for cash, bank and POS records. The service queries these
 * sources directly, for example filtering letters of credit by matching their SirketKodu against
 * Company, so a snapshot must be filled before the service uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cari = BrivoVel.Application.AccountingAudit.Cari;
using CariHareketleri = BrivoVel.Application.AccountingAudit.CariHareketleri;
using Cekler = BrivoVel.Application.AccountingAudit.Cekler;
using CekSenetHareketleri = BrivoVel.Application.AccountingAudit.CekSenetHareketleri;
using BelgeDetaylari = BrivoVel.Application.AccountingAudit.BelgeDetaylari;
using Senetler = BrivoVel.Application.AccountingCodes.Senetler;
using Malzeme = BrivoVel.Application.AccountingCodes.Malzeme;
using MalzemeAmbarlari = BrivoVel.Application.AccountingCodes.MalzemeAmbarlari;
using KrediKartlari = BrivoVel.Application.AccountingCodes.KrediKartlari;
using Demirbaslar = BrivoVel.Application.AccountingCodes.Demirbaslar;
using Akreditifler = BrivoVel.Application.AccountingControl.Akreditifler;
using AkreditifOdemePlani = BrivoVel.Application.AccountingControl.AkreditifOdemePlani;
using Dovizturleri = BrivoVel.Application.TransactionSummary.Dovizturleri;

namespace BrivoVel.Application.PreAccounting;

/// <summary>
/// Holds every input of one balance run for a single company; the service methods take it as their
/// first argument and read from its sources rather than from a database context.
/// </summary>
public sealed class BalanceSnapshot
{
    /// <summary>
    /// Compared for equality with each record's SirketKodu, so only rows whose code matches exactly
    /// are counted; a null here matches only rows whose SirketKodu is also null.
    /// </summary>
    public string Company { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so lookups made before it is filled find no entries instead
    /// of failing on null.
    /// </summary>
    public Dictionary<int, decimal> Rates { get; set; } = new Dictionary<int, decimal>();
    /// <summary>
    /// Every source defaults to an empty queryable, so a source left unset behaves as having no
    /// rows and queries such as Where and Sum run without null checks; a Sum cast to decimal? then
    /// yields null, which the callers turn into zero.
    /// </summary>
    public IQueryable<KasaKarti> KasaKartlari { get; set; } = Enumerable.Empty<KasaKarti>().AsQueryable();
    public IQueryable<KasaFisi> KasaFisleri { get; set; } = Enumerable.Empty<KasaFisi>().AsQueryable();
    public IQueryable<BankaHesaplari> BankaHesaplari { get; set; } = Enumerable.Empty<BankaHesaplari>().AsQueryable();
    public IQueryable<BankaHareketleri> BankaHareketleri { get; set; } = Enumerable.Empty<BankaHareketleri>().AsQueryable();
    public IQueryable<VisaPoslar> VisaPoslar { get; set; } = Enumerable.Empty<VisaPoslar>().AsQueryable();
    public IQueryable<Cari> Cariler { get; set; } = Enumerable.Empty<Cari>().AsQueryable();
    public IQueryable<CariHareketleri> CariHareketleri { get; set; } = Enumerable.Empty<CariHareketleri>().AsQueryable();
    public IQueryable<Cekler> Cekler { get; set; } = Enumerable.Empty<Cekler>().AsQueryable();
    public IQueryable<Senetler> Senetler { get; set; } = Enumerable.Empty<Senetler>().AsQueryable();
    public IQueryable<CekSenetHareketleri> CekSenetHareketleri { get; set; } = Enumerable.Empty<CekSenetHareketleri>().AsQueryable();
    public IQueryable<MalzemeAmbarlari> MalzemeAmbarlari { get; set; } = Enumerable.Empty<MalzemeAmbarlari>().AsQueryable();
    public IQueryable<Malzeme> Malzemeler { get; set; } = Enumerable.Empty<Malzeme>().AsQueryable();
    public IQueryable<BelgeDetaylari> BelgeDetaylari { get; set; } = Enumerable.Empty<BelgeDetaylari>().AsQueryable();
    public IQueryable<Demirbaslar> Demirbaslar { get; set; } = Enumerable.Empty<Demirbaslar>().AsQueryable();
    public IQueryable<KrediKartlari> KrediKartlari { get; set; } = Enumerable.Empty<KrediKartlari>().AsQueryable();
    public IQueryable<KrediKartHarcamaDetay> KrediKartHarcamaDetay { get; set; } = Enumerable.Empty<KrediKartHarcamaDetay>().AsQueryable();
    public IQueryable<Akreditifler> Akreditifler { get; set; } = Enumerable.Empty<Akreditifler>().AsQueryable();
    public IQueryable<AkreditifOdemePlani> AkreditifOdemePlani { get; set; } = Enumerable.Empty<AkreditifOdemePlani>().AsQueryable();
    public IQueryable<Dovizturleri> Dovizturleri { get; set; } = Enumerable.Empty<Dovizturleri>().AsQueryable();
}

/// <summary>
/// Cash card record; its DovizTuru is a nullable short, while cash slips and bank movements store
/// their own DovizTuru values.
/// </summary>
public sealed class KasaKarti
{
    public int ID { get; set; }
    public string KasaKodu { get; set; }
    public string Adi { get; set; }
    public short? DovizTuru { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public bool? Aktif { get; set; }
    public string YetkiKodu { get; set; }
}

/// <summary>
/// Cash slip record; every amount and date is nullable, so code reading Borc, Alacak or DovizKuru
/// must supply a default when a value is missing.
/// </summary>
public sealed class KasaFisi
{
    public int ID { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public int? CariId { get; set; }
    public int? KasaId { get; set; }
    public string No { get; set; }
    public string Aciklama { get; set; }
    public decimal? DovizToplami { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
    public short? Durumu { get; set; }
    /// <summary>
    /// Declared as int? here, unlike the short? DovizTuru on the card and bank classes, so
    /// comparisons across these types need a conversion.
    /// </summary>
    public int? DovizTuru { get; set; }
    public bool? GizliBelge { get; set; }
    public int? KrediKartId { get; set; }
    public decimal? DovizKuru { get; set; }
}

/// <summary>
/// Bank account record keyed by ID, with its own SirketKodu and BolumKodu for filtering.
/// </summary>
public sealed class BankaHesaplari
{
    public int ID { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public int? BankaId { get; set; }
    public short? HesapTuru { get; set; }
    public string HesapKodu { get; set; }
    public string HesapAdi { get; set; }
    public short? DovizTuru { get; set; }
    public bool? Aktif { get; set; }
    public string YetkiKodu { get; set; }
}

/// <summary>
/// Bank movement record; Tarih is nullable, so a date filter has to decide whether undated rows
/// fall inside a period.
/// </summary>
public sealed class BankaHareketleri
{
    public int ID { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public int? BankaId { get; set; }
    public short? Turu { get; set; }
    public short? GirisCikisKodu { get; set; }
    public decimal? Tutar { get; set; }
    public decimal? DovizTutar { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? DovizKuru { get; set; }
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
    public string Aciklama { get; set; }
    public int? CariId { get; set; }
    public int? KasaId { get; set; }
    public decimal? Komisyon { get; set; }
    public DateTime? Tarih { get; set; }
    public string No { get; set; }
    public int? VisaPosId { get; set; }
    public bool? VisaPosCozuldu { get; set; }
    public bool? GizliBelge { get; set; }
}

/// <summary>
/// POS record whose key property is PosId rather than ID, unlike the other classes here.
/// </summary>
public sealed class VisaPoslar
{
    public int PosId { get; set; }
    public string Adi { get; set; }
    public string Aciklama { get; set; }
    public string Kodu { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public bool? Aktif { get; set; }
    public string YetkiKodu { get; set; }
}
