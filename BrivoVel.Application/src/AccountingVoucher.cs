/*
 * Checks and totals accounting voucher lines, balances a chosen line, and enforces e-ledger
 * document fields. DemandSave validates the type against Types and then relies on Calculate for
 * line checks and totals. BalanceLine takes totals that include the selected line, typically from
 * Calculate.
 */
using System.Text.Json.Serialization;
using BrivoVel.Application;

namespace BrivoVel.Application;

/// <summary>Bir muhasebe fiş satırının tutar ve döviz alanları.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record AccountingVoucherAmount(decimal Debit, decimal Credit, decimal Rate, decimal ForeignAmount, int CurrencyId);

/// <summary>Borç, alacak ve fark toplamlarını birlikte taşır.</summary>
public sealed record AccountingVoucherTotals(decimal Debit, decimal Credit, decimal Difference);

/// <summary>Muhasebe fiş kural ve yardımcı işlemlerini saf, test edilebilir biçimde sunar.</summary>
public static class AccountingVoucherRules
{
    /// <summary>Muhasebe fiş türleri.</summary>
    public static readonly IReadOnlyDictionary<int,string> Types=new Dictionary<int,string>{[1]="Mahsup Fişi",[2]="Tahsil Fişi",[3]="Tediye Fişi",[4]="Özel Fiş",[90]="Açılış Fişi",[99]="Kapanış Fişi"}.AsReadOnly();

    /// <summary>Satırları doğrular ve toplamları üretir.</summary>
    public static AccountingVoucherTotals Calculate(IEnumerable<AccountingVoucherAmount> lines)
    {
        // An empty sequence yields zero debit, credit and difference.
        decimal debit=0,credit=0;
        foreach(var line in lines)
        {
            // A single bad line rejects the whole voucher, including any line whose currency id is
            // below 1.
            if(line.Debit<0||line.Credit<0||line.Rate<0||line.ForeignAmount<0||line.CurrencyId<1)throw new ArgumentException("Borç, alacak, döviz tutarı ve kur negatif olamaz; döviz seçilmelidir.");
            debit+=line.Debit;credit+=line.Credit;
        }
        return new AccountingVoucherTotals(debit,credit,debit-credit);
    }

    /// <summary>90/99 türleri hariç fiş kaydını borç-alacak eşitliğiyle talep eder.</summary>
    public static AccountingVoucherTotals DemandSave(int type,IEnumerable<AccountingVoucherAmount> lines)
    {
        if(!Types.ContainsKey(type))throw new ArgumentException("Muhasebe fişi türü geçersiz.");
        var totals=Calculate(lines);
        // Only types 1–4 must balance; opening (90) and closing (99) vouchers may carry a
        // difference.
        if(type<90&&totals.Difference!=0)throw new ArgumentException("Fark veren fiş kaydedilemez; borç ve alacak toplamları eşit değil.");
        return totals;
    }

    /// <summary>Seçili satıra, diğer satırların farkını kapatan tutarı yazar.</summary>
    public static AccountingVoucherAmount BalanceLine(AccountingVoucherAmount selected,AccountingVoucherTotals totals)
    {
        // Removing the selected line's own amounts leaves the other lines' net difference.
        // Example: Debit 100, Credit 60, Difference 40, selected line Credit 60 gives 40 − 0 + 60
        // = 100.
        var difference=totals.Difference-selected.Debit+selected.Credit;
        // A positive net becomes a credit and a negative one a debit, so the example line gets
        // Credit 100; rate, foreign amount and currency are kept.
        return selected with{Debit=difference<0?-difference:0,Credit=difference>0?difference:0};
    }

    /// <summary>E-defter için gerekli belge bilgilerini talep eder.</summary>
    public static void DemandELedger(bool enabled,DateTime? start,DateTime date,int type,string documentNumber,bool noDocument,int? documentType,string ledgerNumber,DateTime? documentDate,bool notPayment,int? paymentType)
    {
        // Checks are skipped when e-ledger is off or the voucher date is on or before start; a
        // null start means every date is checked.
        if(!enabled||start!=null&&date<=start)return;
        // Type 1 vouchers are exempt from the document number.
        if(type!=1&&string.IsNullOrWhiteSpace(documentNumber))throw new ArgumentException("Belge No boş; E-defter için gereklidir.");
        // Unless noDocument is set, the document type must be 0–7 and the ledger number and a date
        // from 1753 on are required; the payment type must be 1–8 unless notPayment is set.
        if(!noDocument&&(documentType is null or<0 or>7||string.IsNullOrWhiteSpace(ledgerNumber)||documentDate is null||documentDate<new DateTime(1753,1,1)||!notPayment&&(paymentType is null or<1 or>8))) throw new ArgumentException("E-defter belge türü, numarası, tarihi ve ödeme türünü tamamlayın.");
    }
}
