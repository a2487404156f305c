/*
 * Lists which sales program codes are generated and which of them need editing, and holds warning
 * confirmation flags that default to false.
 */
namespace BrivoVel.Application;

public static class GeneratedSalesPrograms
{
    public static bool Contains(string program) => program is "2-2-8" or "2-2-9" or "2-2-16" or "11-2-1" or "11-2-2" or "11-2-4";
    /// <summary>
    /// Every code in Contains except 2-2-16.
    /// </summary>
    public static bool RequiresEdit(string program) => program is "2-2-8" or "2-2-9" or "11-2-1" or "11-2-2" or "11-2-4";
}

public sealed record GeneratedSalesConfirmations(bool BelowCost = false, bool RiskLimit = false, bool StockWarning = false, bool ZeroPrice = false, bool WithholdingBelowLimit = false);
