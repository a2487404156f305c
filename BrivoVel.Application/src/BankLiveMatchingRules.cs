
/*
 * Normalizes IBAN and tax numbers for comparison, picks one customer from the IBAN and tax match
 * lists, and checks whether a signed bank amount matches a debit/credit entry.
 */
namespace BrivoVel.Application;

public sealed record BankLivePosting(int MovementId, string Version);

public static class BankLiveMatchingRules
{
    public static string NormalizeIban(string? value)=>(value??"").Replace(" ","").Replace("-","").Trim().ToUpperInvariant();
    public static string NormalizeTax(string? value)=>(value??"").Trim().Replace(" ","");
    public static int SuggestCustomer(IEnumerable<int> ibanMatches,IEnumerable<int> taxMatches)
    {
        var iban=ibanMatches.Distinct().ToArray();var tax=taxMatches.Distinct().ToArray();
        var both=iban.Intersect(tax).ToArray();
        // A single customer found by both lists wins, then a unique IBAN match, then a unique tax
        // match. For example, IBAN {4,7} and tax {7} give 7, and 0 means nothing unambiguous.
        return both.Length==1?both[0]:iban.Length==1?iban[0]:tax.Length==1?tax[0]:0;
    }
    public static bool SameAmount(decimal signedBankAmount,decimal debit,decimal credit,decimal foreignAmount,bool foreign,decimal commission)
    {
        if(signedBankAmount==0||debit<0||credit<0||debit>0&&credit>0||debit==0&&credit==0||commission!=0)return false;
        // Foreign entries take their sign from the debit side and their size from foreignAmount.
        var amount = foreign ? debit>0 ? Math.Abs(foreignAmount) : -Math.Abs(foreignAmount) : debit-credit;
        return Math.Sign(amount)==Math.Sign(signedBankAmount)&&decimal.Round(Math.Abs(amount),2)==decimal.Round(Math.Abs(signedBankAmount),2);
    }
}
