/*
 * Immutable record types that carry a payment plan command, a payment report request and the
 * report's rows, holding data only with no logic.
 */
namespace BrivoVel.Application;

/// <summary>
/// Description is the only optional member and defaults to null.
/// </summary>
public sealed record PaymentPlanCommand(
    int Id,
    string Scope,
    string Version,
    string? Action,
    string? No,
    DateTime Tarih,
    int CariId,
    decimal ToplamLimit,
    int KartHesapKesimGunu,
    int KartOdemeGunFarki,
    IReadOnlyList<PaymentPlanLine> Lines,
    string? Description = null);

/// <summary>
/// Grouped defaults to true when omitted.
/// </summary>
public sealed record PaymentReportRequest(
    DateTime From,
    DateTime To,
    string Mode,
    IReadOnlyList<string> Types,
    bool Grouped = true);

/// <summary>
/// A row built from only the first nine values gets SatirTipi "Detay", KayitSayisi 1, and zero or
/// empty for the other defaulted members.
/// </summary>
public sealed record PaymentReportRow(
    DateTime? Vade,
    string OdemeTuru,
    string Kayit,
    string Aciklama,
    string No,
    decimal TryTutar,
    decimal DovizTutar,
    string DovizTuruYazi,
    decimal? DovizKuru,
    string SatirTipi = "Detay",
    int FisId = 0,
    string CariKodu = "",
    string FisAciklama = "",
    int KayitSayisi = 1,
    int Sira = 0);
