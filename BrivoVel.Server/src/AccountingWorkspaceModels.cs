/*
 * Request records for opening an accounting report and for choosing, deleting or saving legacy
 * pivot layouts with Version checks.
 */
namespace BrivoVel.Server;
using BrivoVel.Application;

internal sealed record AccountingWorkspaceOpen(AccountingReportFilter Filter,int LegacyLayoutId=0,PivotLayout? WebLayout=null);
internal sealed record AccountingLegacyDefault(int Id,string Version,string Scope,bool Confirmed);
internal sealed record AccountingLegacySave(Guid SessionId,int Id,string Version,string Scope,bool Confirmed,string Name);
