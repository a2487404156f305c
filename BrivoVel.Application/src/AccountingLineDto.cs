namespace BrivoVel.Application;

/// <summary>
/// One customer's pre-accounting totals in the customer control report: movements of the period,
/// debit and credit of the visible documents, and the balances of visible and hidden documents apart.
/// </summary>
public sealed class AccountingLineDto
{
    public AccountingInventoryProjection.Cari Cari { get; set; } = null!;
    public int HareketSayisi { get; set; }
    public decimal? ToplamBorc { get; set; }
    public decimal? ToplamAlacak { get; set; }
    public decimal? BakiyeGizliOlmayan { get; set; }
    public decimal? BakiyeGizli { get; set; }
}
