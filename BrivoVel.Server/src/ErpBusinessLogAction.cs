namespace BrivoVel.Server;

/// <summary>
/// Program numbers of dbo.Log rows (ProgramNo) that name no screen of their own.
/// </summary>
internal static class ErpBusinessLogAction
{
    internal const int Generic = 1;
}
