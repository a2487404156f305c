/*
 * Immutable record holding an account's Id, Kod, Adi and Exclude flag.
 */
namespace BrivoVel.Application;

public sealed record BalancePlanAccount(int Id, string? Kod, string? Adi, bool Exclude);
