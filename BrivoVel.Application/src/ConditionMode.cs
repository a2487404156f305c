/*
 * Two fixed instances, Sales and Purchasing, exist because the constructor is private; every other
 * property switches on Purchase to pick the purchasing or sales table, approval field, title and
 * program numbers.
 */
namespace BrivoVel.Application;

public sealed class ConditionMode
{
    public static ConditionMode Sales { get; } = new(false);
    public static ConditionMode Purchasing { get; } = new(true);

    private ConditionMode(bool purchase)
    {
        Purchase = purchase;
    }

    public bool Purchase { get; }
    public string Program => Purchase ? "3-1-2" : "2-1-9";
    public string Table => Purchase ? "ST_TABLO_ALIMKOSUL" : "ST_TABLO_SATISKOSUL";
    public string ApprovalField => Purchase ? "YetkiSatinalmaOnay" : "YetkiSatisOnay";
    public string Title => Purchase ? "Alım Koşulu" : "Satış Koşulu";
    public int ModuleNo => Purchase ? 3 : 2;
    public int ProgramNo => Purchase ? 2 : 9;
}
