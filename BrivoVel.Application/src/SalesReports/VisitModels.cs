/*
 * Plain data shapes for visit reporting. A snapshot class holds four queryable sources: visit
 * rows, checklist answers, customers and branches. The other four classes are the row types of
 * those sources. None of the types has logic; every property is a public settable auto-property,
 * most of them nullable, so readers must handle missing values.
 */
using System;
using System.Linq;

namespace BrivoVel.Application.SalesReports;

/// <summary>All visit entities the service reads, supplied by the caller as queryables.</summary>
public sealed class VisitSnapshot
{
    /// <summary>
    /// Each default wraps an empty array, so a snapshot whose sources are never assigned yields
    /// zero rows from every query rather than throwing on null; the public setters still allow a
    /// caller to assign null explicitly.
    /// </summary>
    public IQueryable<MerchZiyaret>     MerchZiyaret    { get; set; } = Array.Empty<MerchZiyaret>().AsQueryable();
    public IQueryable<MerchChecklist>   MerchChecklist  { get; set; } = Array.Empty<MerchChecklist>().AsQueryable();
    public IQueryable<VisitCustomer>    Cariler         { get; set; } = Array.Empty<VisitCustomer>().AsQueryable();
    public IQueryable<VisitBranch>      CariSube        { get; set; } = Array.Empty<VisitBranch>().AsQueryable();
}

/// <summary>Projection of MerchZiyaret — visit row with start/end GPS.</summary>
public sealed class MerchZiyaret
{
    public int      MerchZiyaretId         { get; set; }
    public int?     MerchPlanlamaId        { get; set; }
    public int?     MerchPlasiyerId        { get; set; }
    public string?  PlasiyerKodu           { get; set; }
    public string?  PlasiyerAdi            { get; set; }
    public int?     CariId                 { get; set; }
    public string?  CariKodu               { get; set; }
    public string?  CariAdi                { get; set; }
    public string?  CariSevkAdresiKodu     { get; set; }
    public DateTime? BaslangicTarihi       { get; set; }
    public DateTime? BitisTarihi           { get; set; }
    /// <summary>
    /// Start and end coordinates are kept as strings, not numbers, so any distance or position
    /// comparison must parse them first and cope with null or unparsable text.
    /// </summary>
    public string?  BaslangicEnlem         { get; set; }
    public string?  BaslangicBoylam        { get; set; }
    public string?  BitisEnlem             { get; set; }
    public string?  BitisBoylam            { get; set; }
    public int?     MesafeSapmaMetre       { get; set; }
    public string?  Durum                  { get; set; }
    public bool?    SiraDisiZiyaret        { get; set; }
    public string?  PlasiyerNotu           { get; set; }
    public DateTime? EklemeTarihi          { get; set; }
    public byte[]?  FotoOncesi             { get; set; }
    public byte[]?  FotoSonrasi            { get; set; }
    public string?  SirketKodu             { get; set; }
}

/// <summary>Projection of MerchChecklist — one checklist question and its answer.</summary>
public sealed class MerchChecklist
{
    public int      MerchChecklistId       { get; set; }
    /// <summary>
    /// Nullable, unlike the visit's own int id, so a checklist row may carry no visit id at all.
    /// </summary>
    public int?     MerchZiyaretId         { get; set; }
    public string?  SablonAdi              { get; set; }
    public string?  SoruMetni              { get; set; }
    public string?  SoruDetay              { get; set; }
    public string?  SoruTipi               { get; set; }
    public bool?    CevapBool              { get; set; }
    public string?  CevapMetni             { get; set; }
    /// <summary>
    /// The numeric answer is held as text, so numeric checks on it need parsing.
    /// </summary>
    public string?  CevapSayi              { get; set; }
    public bool?    Zorunlu                { get; set; }
    public bool?    FotoZorunlu            { get; set; }
    public byte[]?  FotoData               { get; set; }
    public string?  PlasiyerAciklama       { get; set; }
    public string?  CariKodu               { get; set; }
    public DateTime? Tarih                 { get; set; }
}

/// <summary>Minimal Cariler projection — id plus lat/lng.</summary>
public sealed class VisitCustomer
{
    public int      CariId                 { get; set; }
    /// <summary>
    /// Each customer carries its location twice, as decimal KonumLatitude/KonumLongitude and as the
    /// strings Latide/Longutude; nothing here keeps the two pairs in step, so a reader must choose
    /// which pair to use.
    /// </summary>
    public decimal? KonumLatitude          { get; set; }
    public decimal? KonumLongitude         { get; set; }
    public string?  Latide                 { get; set; }
    public string?  Longutude              { get; set; }
}

/// <summary>Minimal CariSube projection — code, name and lat/lng.</summary>
public sealed class VisitBranch
{
    public int      CariSubeId             { get; set; }
    /// <summary>
    /// Nullable, whereas VisitCustomer.CariId is not, so a branch may have no customer id.
    /// </summary>
    public int?     CariId                 { get; set; }
    public string?  Kodu                   { get; set; }
    public string?  Adi                    { get; set; }
    public string?  Latide                 { get; set; }
    public string?  Longutude              { get; set; }
    public decimal? KonumLatitude          { get; set; }
    public decimal? KonumLongitude         { get; set; }
    public string?  SirketKodu             { get; set; }
}
