/*
 * Immutable record carrying a plan row's Kod, Adi, groups, Aktif flag, period values and
 * DovizTuru.
 */
namespace BrivoVel.Application;

public sealed record BalancePlanChange(int Id, string? Version, string? Kod, string? Adi, string? Grup, string? AltGrup, bool Aktif,
    string? NameEnglish, string? MevcutDonem, string? OncekiDonem, string? MevcutDonemDovizli, string? OncekiDonemDovizli,
    int DovizTuru);
