/*
 * Holds a mutable, in-memory set of row collections passed as one unit, with one list per record
 * type plus an int-keyed map of int sets. The record classes below are plain property bags with no
 * behaviour. Every collection starts empty instead of null, so a reader given only some tables can
 * still iterate the others, as long as no caller assigns null through the public setters. Almost
 * every column is nullable, so consumers must treat a missing value apart from zero, false or an
 * empty string. Nothing here enforces keys, links or uniqueness within or between the lists.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Application.AccountingControl;

/// <summary>
/// Denetim motoruna verilen tablo/alan kopyasıdır.
/// </summary>
public sealed class AccountingControlSnapshot
{
    /// <summary>
    /// The values are HashSet&lt;int&gt;, so adding the same number twice under one key keeps a
    /// single entry. An absent key must be checked with TryGetValue or ContainsKey, because the
    /// indexer throws KeyNotFoundException for a missing key.
    /// </summary>
    public Dictionary<int, HashSet<int>> ExistingSources { get; set; }=new();
    /// <summary>
    /// Each list starts as an empty collection expression, so a fresh snapshot reports Count 0 for
    /// every table. The lists hold references to mutable record objects, so a change made through
    /// one reference is seen through every other.
    /// </summary>
    public List<AkreditifOdemePlani> AkreditifOdemePlani { get; set; }=[];
    public List<Akreditifler> Akreditifler { get; set; }=[];
    public List<BankaFisleri> BankaFisleri { get; set; }=[];
    public List<BankaHareketleri> BankaHareketleri { get; set; }=[];
    public List<Belgeler> Belgeler { get; set; }=[];
    public List<CariHareketFisleri> CariHareketFisleri { get; set; }=[];
    public List<CekSenetBordrolari> CekSenetBordrolari { get; set; }=[];
    public List<DekontFisleri> DekontFisleri { get; set; }=[];
    public List<DemirbasAmortisman> DemirbasAmortisman { get; set; }=[];
    public List<DemirbasBelgeleri> DemirbasBelgeleri { get; set; }=[];
    /// <summary>
    /// The property is named KasaFisleri while its element type is KasaFisi, unlike most lists here
    /// whose property and type names match; code that finds the list by name must use the property
    /// name.
    /// </summary>
    public List<KasaFisi> KasaFisleri { get; set; }=[];
    public List<KrediKartHarcama> KrediKartHarcama { get; set; }=[];
    public List<MalzemeFisleri> MalzemeFisleri { get; set; }=[];
    public List<MuhasebeFisDetaylari> MuhasebeFisDetaylari { get; set; }=[];
    public List<MuhasebeFisleri> MuhasebeFisleri { get; set; }=[];
    /// <summary>
    /// Cari is the only record type here whose Turu is not nullable; see its class below.
    /// </summary>
    public List<Cari> Cariler { get; set; }=[];
}

/// <summary>
/// These are classes, not records, so two instances with equal values are not Equal by default and
/// compare by reference in sets, dictionaries and Distinct.
/// </summary>
public sealed class AkreditifOdemePlani
{
    public int Id { get; set; }
    public int? AkreditifId { get; set; }
    public string? Aciklama { get; set; }
    public string? SirketKodu { get; set; }
    /// <summary>
    /// OdenenTutar and TaksitTutari are decimal?, so lifted arithmetic yields null when either side
    /// is null: TaksitTutari 100 minus OdenenTutar null gives null, not 100. LINQ Sum over decimal?
    /// skips nulls instead, so the two ways of totalling can disagree.
    /// </summary>
    public decimal? OdenenTutar { get; set; }
    public int? OdemeBankaHareketId { get; set; }
    public int? DovizTuru { get; set; }
    /// <summary>
    /// A bool? flag has three states. Testing it with == true treats null as false, while reading
    /// .Value on a null flag throws InvalidOperationException.
    /// </summary>
    public bool? OdemeMuhasebelesti { get; set; }
    public int? OdemeMuhasebeFisId { get; set; }
    /// <summary>
    /// Relational operators on DateTime? return false when either side is null, so a row with no
    /// Vade drops out of any range filter written with &lt;, &gt;, &lt;= or &gt;=.
    /// </summary>
    public DateTime? Vade { get; set; }
    public decimal? TaksitTutari { get; set; }
}

public sealed class Akreditifler
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public decimal? Tutar { get; set; }
    public int? DovizTuru { get; set; }
    public string? Aciklama { get; set; }
    public short? Durumu { get; set; }
    public int? CariId { get; set; }
    public DateTime? BeyannameTarihi { get; set; }
    public bool? CariyeAktarildi { get; set; }
    /// <summary>
    /// Muhasebelesti with MuhasebeFisId is one of three flag/id pairs on this type, next to the
    /// IlkAcilis and Kesinlesme pairs. Each pair is set independently, so one can hold values while
    /// the others stay null.
    /// </summary>
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? MuhasebelestiIlkAcilis { get; set; }
    public int? MuhasebeFisIdIlkAcilis { get; set; }
    public bool? MuhasebelestiKesinlesme { get; set; }
    public int? MuhasebeFisIdKesinlesme { get; set; }
    public decimal? DovizTutari { get; set; }
    public decimal? OnayDovizKuru { get; set; }
    public decimal? CariHesapYansKuru { get; set; }
}

public sealed class BankaFisleri
{
    /// <summary>
    /// The key is ID here and on BankaHareketleri, CariHareketFisleri, CekSenetBordrolari and
    /// KasaFisi. It is Id on the other seven types, BelgeId on Belgeler and DemirbasBelgeleri,
    /// HarcamaId on KrediKartHarcama and CariId on Cari, so generic code cannot assume one key
    /// property name.
    /// </summary>
    public int ID { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public short? Turu { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public string? BelgeNo { get; set; }
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
    public short? Durumu { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? GizliBelge { get; set; }
}

public sealed class BankaHareketleri
{
    public int ID { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public short? Turu { get; set; }
    public decimal? Tutar { get; set; }
    /// <summary>
    /// DovizTuru is short? here and on Belgeler, DemirbasBelgeleri and MalzemeFisleri, but int? on
    /// the other six types that have it. A short? compares with an int? through implicit widening.
    /// Assigning an int? into a short? needs an explicit cast, which wraps or throws outside
    /// -32768..32767 depending on the checked context.
    /// </summary>
    public short? DovizTuru { get; set; }
    public decimal? DovizKuru { get; set; }
    /// <summary>
    /// Borc and Alacak sit beside Tutar with no rule in this type tying the three together; both
    /// can be set, both can be null, and Tutar need not equal either.
    /// </summary>
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
    public string? Aciklama { get; set; }
    public int? CariId { get; set; }
    public int? KasaId { get; set; }
    public int? BankaFisId { get; set; }
    public decimal? Komisyon { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    public bool? VirmanSatirHareketi { get; set; }
    public bool? GizliBelge { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
}

public sealed class Belgeler
{
    public int BelgeId { get; set; }
    public short? Turu { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public short? Durumu { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    public string? BelgeNo { get; set; }
    public int? CariId { get; set; }
    public decimal? GenelToplam { get; set; }
    public string? Aciklama { get; set; }
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public int? BankaFisId { get; set; }
    public bool? GizliBelge { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public string? YetkiKodu { get; set; }
}

public sealed class CariHareketFisleri
{
    public int ID { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public short? Turu { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public string? BelgeNo { get; set; }
    public int? CariId { get; set; }
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
    public short? Durumu { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? GizliBelge { get; set; }
}

public sealed class CekSenetBordrolari
{
    public int ID { get; set; }
    public int? CariId { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    public string? BelgeNo { get; set; }
    public string? Aciklama { get; set; }
    public decimal? Tutar { get; set; }
    public short? Durumu { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? GizliBelge { get; set; }
}

public sealed class DekontFisleri
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public short? Turu { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public string? BelgeNo { get; set; }
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
    public short? Durumu { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? GizliBelge { get; set; }
}

public sealed class DemirbasAmortisman
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    public decimal? Tutar { get; set; }
    public DateTime? Tarih { get; set; }
    public string? Aciklama { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
}

public sealed class DemirbasBelgeleri
{
    public int BelgeId { get; set; }
    public short? Turu { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public short? Durumu { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    public string? BelgeNo { get; set; }
    public int? CariId { get; set; }
    public decimal? GenelToplam { get; set; }
    public string? Aciklama { get; set; }
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? GizliBelge { get; set; }
}

public sealed class KasaFisi
{
    public int ID { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public int? CariId { get; set; }
    public int? KasaId { get; set; }
    public string? No { get; set; }
    public string? Aciklama { get; set; }
    public decimal? Toplam { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
    public string? BelgeNo { get; set; }
    public short? Durumu { get; set; }
    public int? DovizTuru { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? GizliBelge { get; set; }
    public decimal? DovizKuru { get; set; }
    public int? DekontId { get; set; }
    public string? DenetimNotu { get; set; }
    public int? BankaHesapId { get; set; }
}

public sealed class KrediKartHarcama
{
    /// <summary>
    /// The key is named HarcamaId, so a key lookup must use this name and not Id or ID.
    /// </summary>
    public int HarcamaId { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
    public int? CariId { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? GizliBelge { get; set; }
    public int? DovizTuru { get; set; }
    public decimal? DovizKuru { get; set; }
}

public sealed class MalzemeFisleri
{
    public int Id { get; set; }
    public short? Turu { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public short? Durumu { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    public string? BelgeNo { get; set; }
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
    public int? CariId { get; set; }
    public decimal? GenelToplam { get; set; }
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? GizliBelge { get; set; }
    public string? YetkiKodu { get; set; }
}

public sealed class MuhasebeFisDetaylari
{
    public int Id { get; set; }
    public DateTime? Tarih { get; set; }
    /// <summary>
    /// FisId is nullable, so a GroupBy on it collects every row without a value into one group
    /// whose Key is null.
    /// </summary>
    public int? FisId { get; set; }
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
    /// <summary>
    /// Turu and Durumu are int? on this type but short? on the other types, so values copied from
    /// here into those types need a cast.
    /// </summary>
    public int? Turu { get; set; }
    /// <summary>
    /// KaynakBelgeTuru and KaynakBelgeReferans are separate nullable ints. A tuple key (int?, int?)
    /// built from them treats two rows with (null, 5) as equal, so rows missing either part still
    /// group together.
    /// </summary>
    public int? KaynakBelgeTuru { get; set; }
    public int? KaynakBelgeReferans { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public string? Aciklama3 { get; set; }
    public string? Aciklama4 { get; set; }
    public int? Durumu { get; set; }
    public decimal? DovizKuru { get; set; }
    public int? DovizTuru { get; set; }
    public bool? GizliBelge { get; set; }
}

public sealed class MuhasebeFisleri
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public short? Turu { get; set; }
    public short? Durumu { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public string? BelgeNo { get; set; }
    public string? Aciklama { get; set; }
    public decimal? Tutar { get; set; }
    /// <summary>
    /// KaynakTuru is int?, the same type as KaynakBelgeTuru on the detail rows, so the two compare
    /// without a cast.
    /// </summary>
    public int? KaynakTuru { get; set; }
    public string? Aciklama3 { get; set; }
    public string? Aciklama4 { get; set; }
    public bool? GizliBelge { get; set; }
}

public sealed class Cari
{
    public int CariId { get; set; }
    public string? SirketKodu { get; set; }
    /// <summary>
    /// Turu is a plain short, so a Cari built without setting it reports 0 rather than null, and an
    /// unset value cannot be told apart from a real 0.
    /// </summary>
    public short Turu { get; set; }
    public string? Adi { get; set; }
    public int? DovizTuru { get; set; }
    public string? YetkiKodu { get; set; }
    public string? BolumKodu { get; set; }
}
