/*
 * Exemption and Withholding are computed from Key by exact, case-sensitive string match.
 */
namespace BrivoVel.Application;

public sealed record TaxCodeMode(string Key, string Program, string Table, string Title, string First, string Second, string Account, string PayableAccount)
{
    public bool Exemption => Key is "exemption";
    public bool Withholding => Key is "withholding";
}
