namespace BrivoVel.Application;

/// <summary>
/// The six dispatch (MalzemeFisleri.Turu) types the billing flow edits. The codes follow DispatchCalculations:
/// Purchase and Sale are stock entries (11 alım, 13 toptan satış iade), the others stock exits
/// (15 konsinye alım iade, 16 alım iade, 17 konsinye satış, 18 toptan satış).
/// </summary>
public enum Dispatch
{
    Purchase = 11,
    Sale = 13,
    ConsignmentPurchase = 15,
    Return = 16,
    ConsignmentSale = 17,
    ConsignmentReturn = 18
}
