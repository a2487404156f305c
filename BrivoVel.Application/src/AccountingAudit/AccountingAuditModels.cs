/*
 * Holds plain data types for an accounting audit. DenetimFiltre selects the year, months and
 * company to audit. DenetimSonuc holds overall totals, a tree of group summaries, and a flat list
 * of DenetimBulgu findings; each group summary nests type summaries, which nest per-check
 * summaries. AccountingAuditSnapshot gathers in-memory lists of table rows, together with an
 * optional per-table allow-list of ids that Visible consults. No type here computes or checks its
 * own totals, so keeping parent counts consistent with their children is the job of whatever fills
 * them.
 */
using System;
using System.Collections.Generic;
using BrivoVel.Application.AccountingCodes;
using KasaFisi = BrivoVel.Application.AccountingControl.KasaFisi;

namespace BrivoVel.Application.AccountingAudit;

#region Temel Denetim Modelleri

/// <summary>
/// Selection criteria for one audit run. Unlike the result types, it has no constructor, so Aylar
/// stays null until it is assigned; readers must handle null as well as an empty list.
/// </summary>
public sealed class DenetimFiltre
{
    public int Yil { get; set; }
    public List<int> Aylar { get; set; }
    public string SirketKodu { get; set; }
    public bool IptalKayitlariniDaKontrolEt { get; set; }
    public bool SadeceSorunlular { get; set; }
}

/// <summary>
/// Top-level result of an audit run. The constructor creates empty Gruplar, Bulgular and Aylar
/// lists, so a new result can be appended to without null checks. The public setters still let
/// those lists be replaced, including with null.
/// </summary>
public sealed class DenetimSonuc
{
    public DenetimSonuc()
    {
        Gruplar = new List<DenetimGrupOzet>();
        Bulgular = new List<DenetimBulgu>();
        Aylar = new List<int>();
    }

    /// <summary>
    /// Baslangic, Bitis and Sure are separately settable; Sure is not derived from the two times. A
    /// start and end five seconds apart yield a five-second Sure only if the filler sets it.
    /// </summary>
    public DateTime Baslangic { get; set; }
    public DateTime Bitis { get; set; }
    public int Yil { get; set; }
    public List<int> Aylar { get; set; }
    /// <summary>
    /// The record counters are independent integers. Nothing here makes BasariliKayit + HataliKayit
    /// + UyariliKayit equal ToplamKayit, or ties DenetlenmisKayit to them.
    /// </summary>
    public int ToplamKayit { get; set; }
    public int BasariliKayit { get; set; }
    public int HataliKayit { get; set; }
    public int UyariliKayit { get; set; }
    public int DenetlenmisKayit { get; set; }
    public decimal ToplamTutar { get; set; }
    public TimeSpan Sure { get; set; }
    public List<DenetimGrupOzet> Gruplar { get; set; }
    public List<DenetimBulgu> Bulgular { get; set; }
}

/// <summary>
/// Summary for one group, keyed by GrupKodu. It carries the same counter set as the overall result,
/// plus a Turler breakdown that the constructor starts empty.
/// </summary>
public sealed class DenetimGrupOzet
{
    public DenetimGrupOzet()
    {
        Turler = new List<DenetimTurOzet>();
    }

    public string GrupKodu { get; set; }
    public string GrupAdi { get; set; }
    public int KayitSayisi { get; set; }
    public int Basarili { get; set; }
    public int Hata { get; set; }
    public int Uyari { get; set; }
    public int Denetlenmis { get; set; }
    public decimal Tutar { get; set; }
    public List<DenetimTurOzet> Turler { get; set; }
}

/// <summary>
/// Summary for one type within a group. GrupKodu repeats the parent's code, so a type summary taken
/// out of its list can still be matched to its group.
/// </summary>
public sealed class DenetimTurOzet
{
    public DenetimTurOzet()
    {
        Kontroller = new List<DenetimKontrolOzet>();
    }

    public string GrupKodu { get; set; }
    public string TurKodu { get; set; }
    public string TurAdi { get; set; }
    /// <summary>
    /// Turu is int? while the row classes store type codes as short?, so a short code widens
    /// without loss; null means no numeric type was recorded.
    /// </summary>
    public int? Turu { get; set; }
    public int KayitSayisi { get; set; }
    public int Basarili { get; set; }
    public int Hata { get; set; }
    public int Uyari { get; set; }
    public int Denetlenmis { get; set; }
    public decimal Tutar { get; set; }
    /// <summary>
    /// The five Bagli/Sorun pairs are plain independent counters. Nothing here keeps a Sorun value
    /// at or below its matching Bagli value.
    /// </summary>
    public int CariBagli { get; set; }
    public int CariSorun { get; set; }
    public int BankaBagli { get; set; }
    public int BankaSorun { get; set; }
    public int KasaBagli { get; set; }
    public int KasaSorun { get; set; }
    public int PersonelBagli { get; set; }
    public int PersonelSorun { get; set; }
    public int DetayBagli { get; set; }
    public int DetaySorun { get; set; }
    public int IhracKayitliSayisi { get; set; }
    public int TevkifatSayisi { get; set; }
    /// <summary>
    /// Initialised empty by the constructor, so per-check tallies can be added straight away.
    /// </summary>
    public List<DenetimKontrolOzet> Kontroller { get; set; }
}

/// <summary>
/// Per-check tally inside a type summary, keyed by KontrolKodu. It has no constructor, so a new
/// instance starts with null strings and all counts at zero.
/// </summary>
public sealed class DenetimKontrolOzet
{
    public string KontrolKodu { get; set; }
    public string KontrolAdi { get; set; }
    public int IlgiliKayit { get; set; }
    public int Tamam { get; set; }
    public int Hata { get; set; }
    public int Uyari { get; set; }
    public int Denetlenmis { get; set; }
}

/// <summary>
/// One finding, flattened so it can be listed without walking the summary tree. It repeats group,
/// type and check codes and copies document fields such as date, numbers, counterparty name and
/// amounts.
/// </summary>
public sealed class DenetimBulgu
{
    public string GrupKodu { get; set; }
    public string GrupAdi { get; set; }
    public string TurKodu { get; set; }
    public string BelgeTuru { get; set; }
    public string KontrolKodu { get; set; }
    public string KontrolAdi { get; set; }
    /// <summary>
    /// SeviyeYazi is stored separately from Seviye and is not derived from it here, so the two can
    /// disagree if only one is set.
    /// </summary>
    public DenetimSeviye Seviye { get; set; }
    public string SeviyeYazi { get; set; }
    public DateTime? Tarih { get; set; }
    public string FisNo { get; set; }
    public string BelgeNo { get; set; }
    public string CariAdi { get; set; }
    /// <summary>
    /// BelgeTutar and HareketTutar are non-nullable, so an amount that was never set reads as 0.
    /// The row classes instead use decimal?, which keeps a missing value distinct from zero.
    /// </summary>
    public decimal BelgeTutar { get; set; }
    public decimal HareketTutar { get; set; }
    public string Aciklama { get; set; }
    public string DenetimNotu { get; set; }
    /// <summary>
    /// KaynakId and KaynakId2 are plain ints, so a finding with no source id carries 0.
    /// </summary>
    public int KaynakId { get; set; }
    public int KaynakId2 { get; set; }
    public int? Turu { get; set; }
    public string ModulKodu { get; set; }
    public int ModulNo { get; set; }
    public bool Iptal { get; set; }
    public bool IhracKayitli { get; set; }
    public bool Tevkifatli { get; set; }
}

#endregion Temel Denetim Modelleri

#region Ana Tablolar

/// <summary>
/// Rows loaded for one audit, one list per table. Each list starts empty, so a table with no rows
/// reads as an empty list rather than null. Allowed has only a getter: its entries are edited in
/// place, and the dictionary itself is never swapped.
/// </summary>
public sealed class AccountingAuditSnapshot
{
    public System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<int>> Allowed { get; } = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<int>>();

    /// <summary>
    /// Returns true when the table name has no entry in Allowed (no restriction applies), and
    /// otherwise only when the id is in that table's set. With "Belgeler" -&gt; {5, 7},
    /// Visible("Belgeler", 7) is true, Visible("Belgeler", 6) is false, and Visible("Cariler", 6)
    /// is true. An entry with an empty set hides every id of that table. Lookup uses the default
    /// comparer, so names are case-sensitive, and a null table name throws ArgumentNullException.
    /// </summary>
    public bool Visible(string table, int id)
    {
        return !Allowed.TryGetValue(table, out var ids) || ids.Contains(id);
    }

    public List<BankaFisleri> BankaFisleri { get; set; } = new List<BankaFisleri>();
    public List<BankaHareketleri> BankaHareketleri { get; set; } = new List<BankaHareketleri>();
    public List<BelgeDetaylari> BelgeDetaylari { get; set; } = new List<BelgeDetaylari>();
    public List<Belgeler> Belgeler { get; set; } = new List<Belgeler>();
    public List<CariHareketFisleri> CariHareketFisleri { get; set; } = new List<CariHareketFisleri>();
    public List<CariHareketleri> CariHareketleri { get; set; } = new List<CariHareketleri>();
    public List<Cari> Cariler { get; set; } = new List<Cari>();
    public List<CekSenetBordrolari> CekSenetBordrolari { get; set; } = new List<CekSenetBordrolari>();
    public List<CekSenetHareketleri> CekSenetHareketleri { get; set; } = new List<CekSenetHareketleri>();
    public List<Cekler> Cekler { get; set; } = new List<Cekler>();
    public List<DekontFisleri> DekontFisleri { get; set; } = new List<DekontFisleri>();
    public List<DekontHareketleri> DekontHareketleri { get; set; } = new List<DekontHareketleri>();
    /// <summary>
    /// The only list here whose row type comes through the KasaFisi alias from the
    /// AccountingControl namespace, not from a class declared in this file.
    /// </summary>
    public List<KasaFisi> KasaFisleri { get; set; } = new List<KasaFisi>();
    public List<PersonelHareketleri> PersonelHareketleri { get; set; } = new List<PersonelHareketleri>();
    public List<Senetler> Senetler { get; set; } = new List<Senetler>();
}
#endregion Ana Tablolar
#region Ana Tablo Sınıfları - Table

/// <summary>
/// Row classes follow. They carry no behaviour, and their identifying property is named differently
/// per class: ID, Id, BelgeId or CariId. Code matching rows across tables must pick the right one.
/// </summary>
public sealed class BankaFisleri
{
    public int ID { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public short? Turu { get; set; }
    public string No { get; set; }
    public DateTime? Tarih { get; set; }
    public string BelgeNo { get; set; }
    public int? BankaId { get; set; }
    public decimal? Tutar { get; set; }
    public short? Durumu { get; set; }
    public bool? GizliBelge { get; set; }
    public bool? FaturaModulu { get; set; }
    public string DenetimNotu { get; set; }
}

public sealed class BankaHareketleri
{
    public int ID { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public int? BankaId { get; set; }
    public short? Turu { get; set; }
    public short? HareketModul { get; set; }
    public int? HareketBelgeId { get; set; }
    public decimal? Tutar { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? DovizKuru { get; set; }
    /// <summary>
    /// Tutar, Borc and Alacak are stored independently; nothing here derives one from the others or
    /// checks that they agree.
    /// </summary>
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
    public int? CariId { get; set; }
    public int? KasaId { get; set; }
    public int? BankaFisId { get; set; }
    public decimal? Komisyon { get; set; }
    public DateTime? Tarih { get; set; }
    public string No { get; set; }
    public bool? VirmanSatirHareketi { get; set; }
    public bool? GizliBelge { get; set; }
}

public sealed class BelgeDetaylari
{
    public int ID { get; set; }
    /// <summary>
    /// BelgeId is nullable here, unlike the non-nullable BelgeId key of Belgeler, so a detail row
    /// can exist without a value in it.
    /// </summary>
    public int? BelgeId { get; set; }
    public short? Turu { get; set; }
    public int? MalzemeId { get; set; }
    public decimal? Net { get; set; }
    public decimal? Kdv { get; set; }
    public decimal? GenelTutar { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public bool? AmbarFisAltSatiri { get; set; }
    public DateTime? Tarih { get; set; }
    public string No { get; set; }
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? TevfikatTutar { get; set; }
    public int? PersonelId { get; set; }
    public bool? GizliBelge { get; set; }
    public decimal? IhracKayitliKdv { get; set; }
    public decimal? EkVergiTutari { get; set; }
    public decimal? GvStopajTutari { get; set; }
    public decimal? MeraFonuTutari { get; set; }
    public decimal? SgkPrimKesintisiTutari { get; set; }
    public decimal? BorsaTescilUcretTutari { get; set; }
    public int? DekontId { get; set; }
    public string AmbarKodu { get; set; }
    public decimal? AnaMiktari { get; set; }
    public short? GirisCikisKodu { get; set; }
}

public sealed class Belgeler
{
    /// <summary>
    /// Belgeler is keyed by BelgeId rather than ID or Id, so a Visible check for this table must
    /// pass BelgeId.
    /// </summary>
    public int BelgeId { get; set; }
    public short? Turu { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public short? Durumu { get; set; }
    public DateTime? Tarih { get; set; }
    public string No { get; set; }
    public string BelgeNo { get; set; }
    public int? CariId { get; set; }
    public decimal? Net { get; set; }
    public decimal? Kdv { get; set; }
    public decimal? GenelToplam { get; set; }
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public bool? Pesin { get; set; }
    public int? PesinKasaId { get; set; }
    public int? KasaHareketId { get; set; }
    public decimal? TevfikatTutar { get; set; }
    public int? BankaId { get; set; }
    public int? BankaFisId { get; set; }
    public int? BankaHareketId { get; set; }
    public int? PersonelId { get; set; }
    public bool? Banka { get; set; }
    public bool? Personel { get; set; }
    public int? PersonelHareketId { get; set; }
    public bool? GizliBelge { get; set; }
    public string EfaturaTipiText { get; set; }
    public string EfaturaSenaryoText { get; set; }
    public decimal? IhracKayitliKdv { get; set; }
    public bool? IhracKayitli { get; set; }
    public bool? PesinKart { get; set; }
    public int? PesinKartHarcamaId { get; set; }
    public decimal? EkVergiTutari { get; set; }
    public decimal? GvStopajTutari { get; set; }
    public decimal? MeraFonuTutari { get; set; }
    public decimal? SgkPrimKesintisiTutari { get; set; }
    public decimal? BorsaTescilUcretTutari { get; set; }
    public bool? TuccarPlasiyerFaturasiCariEtkisiz { get; set; }
    public decimal? YuvarlamaTutari { get; set; }
    public string YetkiKodu { get; set; }
    public bool? PesinVisaPos { get; set; }
    public int? PesinPosFisId { get; set; }
    public decimal? YatirimTesvikKdvsi { get; set; }
    public string DenetimNotu { get; set; }
}

public sealed class CariHareketFisleri
{
    public int ID { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public short? Turu { get; set; }
    public string No { get; set; }
    public DateTime? Tarih { get; set; }
    public string BelgeNo { get; set; }
    public int? CariId { get; set; }
    public decimal? Tutar { get; set; }
    public short? Durumu { get; set; }
    public bool? GizliBelge { get; set; }
    public string DenetimNotu { get; set; }
}

public sealed class CariHareketleri
{
    public int ID { get; set; }
    public int? CariId { get; set; }
    public short? Turu { get; set; }
    public short? HareketModul { get; set; }
    public int? HareketBelgeId { get; set; }
    public decimal? Tutar { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? DovizKuru { get; set; }
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public DateTime? Tarih { get; set; }
    public string No { get; set; }
    public string BelgeNo { get; set; }
    public bool? GizliBelge { get; set; }
    public decimal? YuvarlamaTutari { get; set; }
    public decimal? DovizTutar { get; set; }
}

public sealed class Cari
{
    public int CariId { get; set; }
    public string SirketKodu { get; set; }
    /// <summary>
    /// Turu is a non-nullable short here, unlike the short? Turu of the other rows, so every Cari
    /// has a type code, defaulting to 0.
    /// </summary>
    public short Turu { get; set; }
    public string Adi { get; set; }
    public string GrupKodu { get; set; }
    public string EfaturaSenaryoText { get; set; }
    public int? DovizTuru { get; set; }
    public string YetkiKodu { get; set; }
    public string BolumKodu { get; set; }
    public bool? OnMuhasebeBilancoHesabindanMuaf { get; set; }
    public string Kodu { get; set; }
}

public sealed class CekSenetBordrolari
{
    public int ID { get; set; }
    public int? CariId { get; set; }
    public int? BankaId { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public string No { get; set; }
    public string BelgeNo { get; set; }
    public decimal? Tutar { get; set; }
    public short? Durumu { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public bool? GizliBelge { get; set; }
    public bool? Teminat { get; set; }
    public string DenetimNotu { get; set; }
}

public sealed class CekSenetHareketleri
{
    public int Id { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public int? CekSenetId { get; set; }
    public string Banka { get; set; }
    public int? BankaId { get; set; }
    public int? BordroId { get; set; }
    public bool? Cek { get; set; }
    public bool? Senet { get; set; }
    public int? CariId { get; set; }
    public DateTime? Tarih { get; set; }
    public decimal? Tutar { get; set; }
    public decimal? DovizTutari { get; set; }
    public int? DovizTuru { get; set; }
    public short? SonrakiDurumu { get; set; }
}

public sealed class Cekler
{
    public string No { get; set; }
    public decimal? Tutar { get; set; }
    public decimal? DovizTutari { get; set; }
    public int? DovizTuru { get; set; }
    public string Banka { get; set; }
    public int? BankaId { get; set; }
    public int Id { get; set; }
    public short? Durumu { get; set; }
    public string SirketKodu { get; set; }
    public decimal? DovizKuru { get; set; }
    public bool? GizliBelge { get; set; }
    public string BorcluAdi { get; set; }
    public DateTime? SabitGirisTarihi { get; set; }
    public DateTime? SabitCikisTarihi { get; set; }
    /// <summary>
    /// This class names its type code Tur rather than Turu.
    /// </summary>
    public short? Tur { get; set; }
}

public sealed class DekontFisleri
{
    public int Id { get; set; }
    public string SirketKodu { get; set; }
    public string BolumKodu { get; set; }
    public short? Turu { get; set; }
    public string No { get; set; }
    public DateTime? Tarih { get; set; }
    public string BelgeNo { get; set; }
    public decimal? Tutar { get; set; }
    public short? Durumu { get; set; }
    public bool? GizliBelge { get; set; }
    public string DenetimNotu { get; set; }
}

public sealed class DekontHareketleri
{
    public int Id { get; set; }
    public string SirketKodu { get; set; }
    public short? Turu { get; set; }
    public int? DekontId { get; set; }
    public string BolumKodu { get; set; }
    public DateTime? Tarih { get; set; }
    public string No { get; set; }
    public int? KalemTuru { get; set; }
    public int? BankaId { get; set; }
    public int? CariId { get; set; }
    public int? KasaId { get; set; }
    public int? MalzemeId { get; set; }
    public short? HareketModul { get; set; }
    public int? HareketBelgeId { get; set; }
    public decimal? Tutar { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? DovizKuru { get; set; }
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
    public string TurAdi { get; set; }
    public bool? GizliBelge { get; set; }
    public int? PersonelId { get; set; }
    public decimal? TryTutar { get; set; }
}

#endregion Ana Tablo Sınıfları - Table
