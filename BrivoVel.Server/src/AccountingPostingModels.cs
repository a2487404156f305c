/*
 * Records describing a posting run: a date range and type filter, the scope and settings version
 * used, and its items.
 */
namespace BrivoVel.Server;
internal sealed record AccountingPostingFilter(DateOnly From,DateOnly To,string[]Types);
internal sealed record AccountingPostingRun(AccountingPostingFilter Filter,string Scope,string SettingsVersion,AccountingPostingItem[]Items);
internal sealed record AccountingPostingItem(string Type,int Id,string Number,string Kind,string Scope,string Version);
