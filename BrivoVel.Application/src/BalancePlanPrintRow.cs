/*
 * One balance line as input to BalancePlanPrint.Create; every field may be null.
 */
namespace BrivoVel.Application;

public sealed record BalancePlanPrintRow(
    string? Kod,
    string? Adi,
    string? Grup,
    string? AltGrup,
    bool? Aktif,
    string? NameEnglish,
    decimal? MevcutDonem,
    decimal? OncekiDonem,
    string? MevcutDonemTarihleri,
    string? OncekiDonemTarihleri);
