namespace BrivoVel.Server;

/// <summary>
/// Module numbers (dbo.Log ModuleNo, numbering module) of the request cards; LantekNewStore logs its dbo.Talepler rows under 14.
/// </summary>
internal enum BusinessProgram : short
{
    RequestCard = 14,
}
