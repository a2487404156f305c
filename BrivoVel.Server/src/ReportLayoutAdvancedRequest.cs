using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// An advanced layout action ("copy-company", "mail-default" or "all-default") on the selected
/// layout; CompanyId is the target of a copy. Nothing runs unless Confirmed is set.
/// </summary>
internal sealed record ReportLayoutAdvancedRequest(ReportPrintFilter Filter, string Action, bool Confirmed, int CompanyId = 0);
