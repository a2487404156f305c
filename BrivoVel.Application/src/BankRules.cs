
/*
 * Holds bank arithmetic and lookups: splitting foreign debit and credit, checking a balance
 * against a live one within 0.05, and choosing an exchange rate from recent quotes. It also names
 * movement types, applies commission to balance changes, and allocates a payment over instalments
 * in order. Balance wraps ApplyBalance, so a caller can get one row's change or add into running
 * totals by ref.
 */
namespace BrivoVel.Application;

public sealed record BankPaymentDue(int Id, decimal Total, decimal Paid);
public sealed record BankPaymentAllocation(int Id, decimal Amount);

public static class BankRules
{
    public static readonly string[] AccountTypes = ["Ticari Hesap", "Kredi Hesabı", "Kredi Kartına Bağlı Hesabı", "Visa Blokaj Hesabı", "Çek Tahsil Hesabı", "Senet Tahsil Hesabı", "Vadeli Hesap"];
    /// <summary>
    /// For currency codes above 1, the given amount fills whichever side is positive; otherwise the
    /// local debit or credit is copied. A side that is not positive gets 0.
    /// </summary>
    public static (decimal Foreign, decimal ForeignCredit) ForeignAmounts(decimal debit,decimal credit,int currency,decimal amount)=>(debit>0?currency>1?amount:debit:0,credit>0?currency>1?amount:credit:0);
    public static string BalanceCheck(decimal foreign, decimal live) => Math.Abs(foreign - live) <= .05m ? "Sorunsuz. Canlı ve Ticari Bakiye Eşit" : "Sorun Var. Canlı ve Ticari Bakiye Eşit Değil.";
    public static decimal CurrentRate(DateTime day,int currency,bool fixedRate,IEnumerable<BankRateQuote> quotes,bool selling=false)
    {
        // Currency codes of 1 or below and fixed-rate accounts use a rate of 1.
        if(currency<=1||fixedRate)return 1;
        // The time of day is dropped, so a quote must be dated at midnight to match. Only quotes
        // from five days back up to the day itself are kept, newest first.
        day=day.Date;var rows=quotes.Where(q=>q.Currency==currency&&q.Date>=day.AddDays(-5)&&q.Date<=day).OrderByDescending(q=>q.Date).ToList();
        var quote=rows.FirstOrDefault(q=>q.Date==day);
        // With no same-day quote, Saturday and Sunday both look only for the Friday quote, one or
        // two days back, and get 1 if it is missing. Other days take the newest quote in the
        // window.
        if(quote is null){int offset=day.DayOfWeek==DayOfWeek.Saturday?1:day.DayOfWeek==DayOfWeek.Sunday?2:0;quote=offset>0?rows.FirstOrDefault(q=>q.Date==day.AddDays(-offset)):rows.FirstOrDefault();}
        if(quote is null)return 1;
        var first=selling?quote.Selling:quote.Buying;var second=selling?quote.Buying:quote.Selling;
        // The requested side is used when positive, else the other side, else 1.
        return first>0?first:second>0?second:1;
    }
    public static string TypeName(int type)=>
        type switch {1=>"Gelen Havale",2=>"Gelen Eft",3=>"Gönderilen Havale",4=>"Gönderilen Eft",5=>"Hesaplar Arası Havale",6=>"Hesaplar Arası Eft",7=>"Kredi Kartı Visa Blokaj Çözülmesi",8=>"Kredi Kartından Nakit Avans",9=>"Kredi Girişi",10=>"Hesaptan Kredi Taksidi Ödeme",11=>"İşlem Fişi",13=>"Hesaptan Kredi Kartı Ödeme",14=>"Kredi Kartı İşlemi",22=>"Kredi Kartı Cari Pos Tahsilatı",38=>"Dekont Fişi",44=>"Akreditif Açılışı",47=>"Akreditif Ödemesi",51=>"Dbs Hesaba Geçme",52=>"Dbs Fatura Ödemesi",54=>"Bankadan Alınan Hizmet Faturası",58=>"Bankaya Toptan Satış Faturası",59=>"Bankaya Verilen Hizmet Faturası",61=>"Müşteri Çek Tahsili",62=>"Borç Çeki Ödeme",63=>"Müşteri Seneti Tahsili",64=>"Borç Senedi Ödeme",70=>"Banka Hesabtan Çekme",71=>"Banka Hesaba Yatırma",72=>"Personele Yapılan Ödemeler",73=>"Personelden Gelen Ödeme İadeleri",74=>"Personele Gönderilen Havale Eft",75=>"Personelden Gelen Havale Eft",85=>"Kur Farkı Fişi",90=>"Banka Devir Girişi",91=>"Hesaplar Arası Virman Fişi",_=>type>0?"Tür "+type:""};
    public static (decimal Local, decimal Foreign) Balance(decimal debit,decimal credit,decimal commission,int type,decimal foreignDebit,decimal foreignCredit,decimal rate)
    {decimal local=0,foreign=0;ApplyBalance(debit,credit,commission,type,foreignDebit,foreignCredit,rate,ref local,ref foreign);return(local,foreign);}
    public static void ApplyBalance(decimal debit,decimal credit,decimal commission,int type,decimal foreignDebit,decimal foreignCredit,decimal rate,ref decimal local,ref decimal foreign)
    {
        local += debit-credit;foreign += foreignDebit-foreignCredit;
        // Commission lowers balances only for types 1–4. The foreign side divides it by the rate,
        // so 30 at rate 30 removes 1, and a rate of zero or less removes it unconverted.
        if(type is >=1 and <=4){local -= commission;foreign -= rate>0 ? commission/rate : commission;}
    }
}
public sealed record BankRateQuote(int Currency,DateTime Date,decimal Buying,decimal Selling);

public static class BankPaymentRules
{
    public static BankPaymentAllocation[] Allocate(decimal amount, IEnumerable<BankPaymentDue> plans)
    {
        if(amount<=0)throw new ArgumentException("Ödeme tutarı pozitif olmalıdır.");
        var result=new List<BankPaymentAllocation>();var rest=amount;
        foreach(var plan in plans)
        {
            // Once the payment is used up, the remaining plans are not checked.
            if(rest==0)break;
            if(plan.Total<=0||plan.Paid<0||plan.Paid>plan.Total)throw new ArgumentException("Ödeme planı tutarları tutarsız.");
            if(plan.Paid==plan.Total)continue;
            // Fully paid instalments are skipped, but a partly paid one stops the whole
            // allocation.
            if(plan.Paid>0)throw new ArgumentException("Önceden kısmen ödenmiş taksitin çoklu ödeme dağılımı doğrulanamıyor; İşlem bu e-belge türü için henüz desteklenmiyor.");
            // Each open instalment takes up to its total in sequence, so 150 over totals of 100
            // and 80 gives 100 and 50.
            var value=Math.Min(rest,plan.Total);result.Add(new(plan.Id,value));rest-=value;
        }
        // Any leftover amount is rejected, so the payment cannot exceed the open instalments.
        if(rest>0)throw new ArgumentException("Ödeme tutarı seçilen açık taksitlerin toplamını aşıyor.");
        return result.ToArray();
    }
}
