namespace BrivoVel.Server;

/// <summary>
/// Module numbers (dbo.Log ModuleNo, numbering module) of the request cards; LantekNewStore logs its dbo.Talepler rows under 14.
/// The dealer ERP integration's programs are 51-1 to 51-4 (DealerCatalog.Program), so DealerTransferStore logs under 51.
/// </summary>
internal enum BusinessProgram : short
{
    RequestCard = 14,
    OutsideConnection = 51,
}
