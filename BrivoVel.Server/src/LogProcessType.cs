namespace BrivoVel.Server;

/// <summary>
/// dbo.Log ProgramNo of the dealer transfer: DealerTransferStore's rows are written by program 51-3, the
/// dealer branch/customer/material/sale lists the transfer takes (DealerCatalog.Program).
/// </summary>
internal static class LogProcessType
{
    internal const int List = 3;
}
