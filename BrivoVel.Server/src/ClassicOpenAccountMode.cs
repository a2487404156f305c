namespace BrivoVel.Server;

/// <summary>ClassicCashFlowFilter.AccountMode (0 or 1): Union lists the open-account items among the statements, Authentic passes them as a flag.</summary>
internal static class ClassicOpenAccountMode
{
    internal const int Union = 0;
    internal const int Authentic = 1;
}
