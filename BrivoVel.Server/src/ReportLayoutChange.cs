namespace BrivoVel.Server;

/// <summary>
/// Name is optional, and Copies defaults to 1 when the body omits it.
/// </summary>
internal sealed record ReportLayoutChange(string Version,string? Name=null,int Copies=1);
