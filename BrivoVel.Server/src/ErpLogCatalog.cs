namespace BrivoVel.Server;

/// <summary>
/// Module and program numbers of dbo.Log rows (ModuleNo, ProgramNo) for the station screens; the station module is 41.
/// </summary>
internal static class ErpLogCatalog
{
    internal const int StationPump = 41;
    internal const int Update = 1;
}
