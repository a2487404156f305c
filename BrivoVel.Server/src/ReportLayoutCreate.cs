namespace BrivoVel.Server;

/// <summary>
/// ErpId defaults to 0 and Xml to null when the body omits them. Copies defaults to 1.
/// </summary>
internal sealed record ReportLayoutCreate(int Module,int Type,string Name,int Copies=1,int ErpId=0,string? Xml=null);
