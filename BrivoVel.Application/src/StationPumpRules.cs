/*
 * Holds small pump calculations: meter counters summed at each end, a movement summary with a
 * derived closing figure, and a check on movement input.
 */
namespace BrivoVel.Application;


public sealed record StationPumpCounter(decimal Opening, decimal Closing, decimal Difference);

public sealed record StationPumpMovementSummary(decimal RetailLitres, decimal OtherInput, decimal OtherOutput, decimal Closing);

public sealed record StationServiceAmounts(decimal Total, decimal LineGross);

public static class StationPumpRules
{
    public static StationPumpCounter Counter(decimal? beforeOther, decimal? beforeRetail, decimal? throughOther, decimal? throughRetail)
    {
        var opening = (beforeOther ?? 0M) + (beforeRetail ?? 0M);
        var closing = (throughOther ?? 0M) + (throughRetail ?? 0M);
        // Missing readings count as 0: opening 100+50 and closing 130+70 give a difference of 50.
        return new StationPumpCounter(opening, closing, closing - opening);
    }

    public static StationPumpMovementSummary Movements(decimal? retail, decimal? input, decimal? output)
    {
        var r = retail ?? 0M;
        var i = input ?? 0M;
        var o = output ?? 0M;
        // Closing is output minus input plus retail, so retail 10, input 3 and output 5 give 12.
        return new StationPumpMovementSummary(r, i, o, o - i + r);
    }

    public static void DemandMovement(decimal quantity, int direction)
    {
        // A zero quantity is reported with status 400 before the direction is checked.
        if (quantity == 0M) throw new CardRuleException("Miktar Girilmemiş!", 400, null);
        if (direction != -1 && direction != 1) throw new ArgumentException("Hareket yönü geçersiz.");
    }
}
