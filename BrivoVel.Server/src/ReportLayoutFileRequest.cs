using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// A layout file loaded into the report's layout list: the report filter, the new layout's name
/// and the design XML as text.
/// </summary>
internal sealed record ReportLayoutFileRequest(ReportPrintFilter Filter, string Name, string? Xml);
