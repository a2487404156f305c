/*
 * Carries one navigation audit entry with optional seconds and token.
 */
namespace BrivoVel.Server;

internal sealed record NavigationAuditInput(string Scope, string Key, string Title, int Seconds = 0, string Token = "");
