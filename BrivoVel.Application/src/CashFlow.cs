/*
 * Builds a twelve-period cash-flow and budget forecast and provides helpers for cash documents.
 * Calculate validates the filter, buckets snapshot entries and budget lines into week or month
 * windows from Period, divides every amount by the snapshot rate and appends rows in a fixed
 * section order. Row keys period0..period11 match the column ids that Columns produces. The other
 * classes are stateless checks and conversions for cash limits, receipt currency amounts, opening
 * balances and document type names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>
/// Static rules behind the cash-flow report; they share no mutable state.
/// </summary>
public static class CashFlowRules
{
    public static void Validate(CashFlowFilter f)
    {
        // && binds tighter than ||, so each clause is checked on its own: period, currency, and
        // then NoteDays must lie in 1..10.
        if (f.Period != "weekly" && f.Period != "monthly" ||
            f.Currency != "TRY" && f.Currency != "USD" && f.Currency != "EUR" ||
            f.NoteDays < 1 || f.NoteDays > 10)
            throw new ArgumentException("Nakit akış filtreleri geçersiz.");
    }

    /// <summary>
    /// (DayOfWeek + 6) % 7 is the number of days since Monday, so a Sunday goes back six days to
    /// the Monday before it.
    /// </summary>
    public static DateTime Monday(DateTime date) => date.Date.AddDays(-(((int)date.DayOfWeek) + 6) % 7);
    /// <summary>
    /// A Sunday (0) moves forward one day to the next Monday, while other days go back to their
    /// week's Monday.
    /// </summary>
    public static DateTime LegacyMonday(DateTime date) => date.Date.AddDays(-(int)date.DayOfWeek + 1);
    /// <summary>
    /// Returns a date-only settlement day that is the given number of weekdays after the date.
    /// </summary>
    public static DateTime Settle(DateTime date, int days, bool checkNext)
    {
        var d = date.Date;
        // For one day with checkNext, the offset depends only on the weekday: Saturday +2, Sunday
        // +1, Monday or Tuesday −3, and any other day −1.
        if (checkNext && days == 1) return d.AddDays(d.DayOfWeek switch { DayOfWeek.Saturday => 2, DayOfWeek.Sunday => 1, DayOfWeek.Monday or DayOfWeek.Tuesday => -3, _ => -1 });
        // A weekend start is first moved to Monday, so with days 0 the result is that Monday.
        if (d.DayOfWeek == DayOfWeek.Saturday) d = d.AddDays(2); else if (d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(1);
        // A weekend step undoes its i++ with i--, so only weekdays are counted; from a Friday with
        // days 2 this yields Saturday, Sunday, Monday and then Tuesday.
        for (var i = 0; i < days; i++) { d = d.AddDays(1); if (d.DayOfWeek is not DayOfWeek.Sunday and not DayOfWeek.Saturday) continue; i--; }
        return d;
    }
    /// <summary>
    /// Window index counts months or weeks from today's period; budgetDetail bases it on
    /// LegacyMonday instead of Monday.
    /// </summary>
    public static (DateTime S, DateTime F) Period(DateTime today,string period,int index,bool fullEnd=false,bool budgetDetail=false)
    {var s=period=="monthly"?new DateTime((budgetDetail?LegacyMonday(today):today).Year,(budgetDetail?LegacyMonday(today):today).Month,1).AddMonths(index):(budgetDetail?LegacyMonday(today):Monday(today)).AddDays(index*7);
      // The end is the next start minus one second, plus 999 ms with fullEnd or 99 ms otherwise,
      // so the last second is only fully covered with fullEnd.
      var f=(period=="monthly"?s.AddMonths(1):s.AddDays(7)).AddSeconds(-1);return (s,f.AddMilliseconds(fullEnd?999:99));}
    /// <summary>
    /// Lists up to twelve monthly card payments per card, each holding the positive charge total
    /// since the previous cutoff.
    /// </summary>
    public static List<CashFlowEntry> CardPayments(DateTime today,IEnumerable<CashFlowCard> cards,IReadOnlyList<CashFlowCharge> charges,bool monthStart=false)
    {var o=new List<CashFlowEntry>();foreach(var card in cards){ if(card.ClosingDay < 1 || card.ClosingDay > 31 || card.PaymentDays < 0 || card.PaymentDays > 365) throw new ArgumentException("Kredi kartının hesap kesim/ödeme günü doğrulanamadı."); var previous=today.Date.AddMonths(-1);
        // The cutoff is the base date plus k months plus ClosingDay−1 days at 23:59:59, and the
        // first window starts one month before today. A window that sums to zero or less adds
        // nothing; without monthStart the payment date keeps only the date part.
        for(int k=0;k<12;k++){var close=(monthStart?new DateTime(today.Year,today.Month,1):today.Date).AddMonths(k).AddDays(card.ClosingDay-1).AddHours(23).AddMinutes(59).AddSeconds(59);var total=charges.Where(c=>c.Card==card.Id && c.Date>=previous && c.Date<=close).Sum(c=>c.Amount);if(total>0)o.Add(new("card",monthStart?close.AddDays(card.PaymentDays):close.AddDays(card.PaymentDays).Date,total));previous=close;}}
        return o;}
    /// <summary>
    /// Week headers are built from LegacyMonday as "dd.MM/dd.MM" spans of seven days; month headers
    /// use Turkish month abbreviations.
    /// </summary>
    public static object[] Columns(DateTime today,string period)=>Enumerable.Range(0,12).Select(i=>new{id="period"+i,text=period=="monthly"?today.AddMonths(i).ToString("MMM yyyy",System.Globalization.CultureInfo.GetCultureInfo("tr-TR")):LegacyMonday(today).AddDays(i*7).ToString("dd.MM")+"/"+LegacyMonday(today).AddDays(i*7+6).ToString("dd.MM")}).Cast<object>().ToArray();
    /// <summary>
    /// Index i pairs with IncomeNames[i], so both arrays must keep the same order and length.
    /// </summary>
    public static readonly string[] Income=["check-in","note-in","pos","other-in","invoice-in","dbs-in","action-in"];

    /// <summary>
    /// Returns the report rows in display order with ids numbered from 1 in the order they are
    /// added.
    /// </summary>
    public static List<Dictionary<string,object?>> Calculate(CashFlowFilter f,CashFlowSnapshot snapshot)
    {Validate(f);if(snapshot.Rate<=0)throw new ArgumentException("Seçili döviz için geçerli alış kuru bulunamadı; kısmi rapor üretilmedi.");var today=snapshot.Today.Date;
        // Mer converts into the report currency by dividing by Rate, which was already checked to
        // be positive.
        var rows=new List<Dictionary<string,object?>>();int serial=0;decimal Mer(decimal value)=>value/snapshot.Rate;
        // Adds a row. A zero total becomes null unless zeros is set, and zeros also keeps zero
        // period cells that would otherwise be null.
        Dictionary<string,object?> Mes(string title,int group,string type,decimal[]? values=null,decimal? opening=null,decimal? total=null,bool zeros=false)
        {var d=new Dictionary<string,object?>{["id"]=++serial,["description"]=title,["group"]=group,["rowType"]=type,["opening"]=opening,["total"]=zeros||total!=0?total:null};
            for(var i=0;i<12;i++)d["period"+i]=values==null||(!zeros&&values[i]==0)?null:values[i];
            rows.Add(d);return d;}
        // Sums one channel per window; only "payment-plan" uses the full-second end of each
        // window.
        decimal[] Met(string channel)=>Enumerable.Range(0,12).Select(i=>{var r=Period(today,f.Period,i,channel=="payment-plan");
            return Mer(snapshot.Entries.Where(e=>e.Channel==channel&&e.Date>=r.S&&e.Date<=r.F).Sum(e=>e.Amount));}).ToArray();
        // Adds the channel arrays index by index into one array of twelve totals.
        static decimal[] Cyz(IEnumerable<decimal[]> values)=>Enumerable.Range(0,12).Select(i=>values.Sum(v=>v[i])).ToArray();
        // A negative period removes the date filter, giving the all-time total. A non-null type
        // switches weeks to LegacyMonday; amounts stay unconverted.
        decimal Meu(int period,bool receipt,string? type=null)
        {var r=period<0?((DateTime S,DateTime F)?)null:Period(today,f.Period,period,true,type!=null);
            return snapshot.Budget.Where(b=>(type==null||b.Type==type)&&(receipt?b.Receipt:b.Payment)>0&&(r==null||(b.Date>=r.Value.S&&b.Date<=r.Value.F))).Sum(b=>receipt?b.Receipt:b.Payment);}
        decimal Mev(int i)=>Mer(Meu(i,true));decimal Mew(int i)=>Mer(Meu(i,false));
        // income and expense are the per-period sums over all channels; incomeTotal and
        // expenseTotal hold one array per channel.
        var income=Cyz(Income.Select(Met).ToArray());var expense=Cyz(Expense.Select(Met).ToArray());var incomeTotal=Income.Select(Met).ToArray();var expenseTotal=Expense.Select(Met).ToArray();
        Mes("1. FİNANSAL GERÇEKLEŞECEK GELİRLER",1,"header");for(int i=0;i<Income.Length;i++)Mes(IncomeNames[i],1,"detail",incomeTotal[i],null,incomeTotal[i].Sum());
        Mes("TOPLAM GERÇEKLEŞECEK GELİRLER",1,"subtotal",income,null,income.Sum());
        Mes("2. FİNANSAL GERÇEKLEŞECEK ÖDEMELER",2,"header");for(int i=0;i<Expense.Length;i++)Mes(ExpenseNames[i],2,"detail",expenseTotal[i],null,expenseTotal[i].Sum());
        Mes("TOPLAM GERÇEKLEŞECEK ÖDEMELER",2,"subtotal",expense,null,expense.Sum());
        Mes("3. MEVCUT VARLIKLAR",3,"header");Mes("Nakit Kasa Varlıkları",3,"asset",null,Mer(snapshot.Cash));Mes("Banka Varlıkları",3,"asset",null,Mer(snapshot.Bank));
        // Opening assets start the running balance; for example opening 100, income 30 and expense
        // 50 give 80 in period0.
        var opening=Mer(snapshot.Cash+snapshot.Bank);Mes("TOPLAM MEVCUT VARLIKLAR",3,"subtotal",null,opening);var balance=new decimal[12];var r=opening;
        for(int i=0;i<12;i++){r+=income[i]-expense[i];balance[i]=r;}
        Mes("4. TOPLAM FİNANSAL DENGE",4,"header");Mes("Finansal Yürüyen Bakiye",4,"balance",balance,opening,r,true);
        // These subtotals pass no type, so they use Monday-based windows and include budget lines
        // of any type.
        var budgetIncome=Enumerable.Range(0,12).Select(Mev).ToArray();var budgetExpense=Enumerable.Range(0,12).Select(Mew).ToArray();
        foreach(var receipt in new[]{true,false}){Mes(receipt?"5. (BÜTÇE) TAHMİNLEME TAHSİLAT GELİRLERİ":"6. (BÜTÇE) TAHMİNLEME ÖDEME GİDERLERİ",receipt?5:6,"header");
            // Detail rows pass a type, so their windows use LegacyMonday; types without a mapped
            // name, such as "Dbs", keep their raw name.
            foreach(var type in BudgetTypes){var values=Enumerable.Range(0,12).Select(i=>Mer(Meu(i,receipt,type))).ToArray();
                var name=type=="Genel"?"Genel İşlemler":type=="Çek"?"Çek İşlemleri":type=="Senet"?"Senet İşlemleri":type=="Nakit"?"Nakit İşlemler":type=="Kredi kartı"?"Kredi Kartı İşlemleri":type=="Banka Havale Eft"?"Banka Havale/EFT":type=="Teminat"?"Teminat İşlemleri":type=="Yatırım"?"Yatırım İşlemleri":type=="Kredi"?"Kredi İşlemleri":type;
                // The row total is the all-time sum for the type, not the sum of the twelve cells.
                Mes(name+(receipt?" Gelirleri":" Giderleri"),receipt?5:6,"detail",values,null,Mer(Meu(-1,receipt,type)));}
            Mes(receipt?"TOPLAM BÜTÇE GELİRLERİ":"TOPLAM BÜTÇE GİDERLERİ",receipt?5:6,"subtotal",receipt?budgetIncome:budgetExpense,null,Mer(Meu(-1,receipt)));}
        // The budget balance starts from zero; unlike the actual balance it has no opening assets.
        var budgetBalance=new decimal[12];decimal budgetTotal=default;
        for(int i=0;i<12;i++){budgetTotal+=budgetIncome[i]-budgetExpense[i];budgetBalance[i]=budgetTotal;}
        Mes("7. BÜTÇE FİNANSAL DENGESİ",7,"header");Mes("Bütçe Yürüyen Bakiye",7,"balance",budgetBalance,null,budgetTotal,true);
        // Each difference is budget minus actual. The total compares all-time budget receipts with
        // only the twelve-period actual sum.
        Mes("8. BÜTÇE VE GERÇEK GELİRLER FARKI",8,"header");var incomeDifference=Enumerable.Range(0,12).Select(i=>budgetIncome[i]-income[i]).ToArray();
        Mes("Toplam Gelir Farkı",8,"difference",incomeDifference,null,Mer(Meu(-1,true))-income.Sum());
        // Letter-of-credit payments are left out of the actual expenses that are compared with the
        // budget.
        var differenceExpense=Cyz(Expense.Where((_,i)=>Expense[i]!="letter-credit").Select(Met));
        Mes("9. BÜTÇE VE GERÇEK GİDERLER FARKI",9,"header");var expenseDifference=Enumerable.Range(0,12).Select(i=>budgetExpense[i]-differenceExpense[i]).ToArray();
        Mes("Toplam Gider Farkı",9,"difference",expenseDifference,null,Mer(Meu(-1,false))-differenceExpense.Sum());
        return rows;}
    /// <summary>
    /// Expense pairs with ExpenseNames by index in the same way as Income.
    /// </summary>
    public static readonly string[] Expense=["check-out","note-out","loan","letter-credit","card","other-out","invoice-out","dbs-out","action-out","payment-plan"];public static readonly string[] BudgetTypes=["Genel","Çek","Senet","Nakit","Kredi kartı","Banka Havale Eft","Dbs","Teminat","Yatırım","Kredi"];private static readonly string[] IncomeNames=["Çek Tahsilatları","Senet Tahsilatları","Hesaba Geçecek Visa Poslar","Planlanan Diğer Gelirler","Planlı Fatura Tahsilatları","Dbs Tahsilatları","Finansal Tahsilat Planları"];
    private static readonly string[] ExpenseNames=["Borç Çeki","Borç Senedi","Kredi Ödemesi","Akreditif Ödemesi","Kredi Kartı Ödemesi","Planlanan Diğer Ödemeler","Planlı Fatura Ödemesi","Dbs Ödemesi","Finansal Ödeme Planları","Ödeme Planlama Kayıtları"];
}
/// <summary>
/// Cash limit check.
/// </summary>
public static class CashLimitRules
{
    /// <summary>
    /// True only for types 1 and 2 when hidden is not true and the limit is positive; a zero limit
    /// disables the check, and an amount equal to the limit passes.
    /// </summary>
    public static bool Exceeded(int type, bool? hidden, decimal amountTl, decimal limit)
        => type is 1 or 2 && hidden != true && limit > 0 && amountTl > limit;
}
/// <summary>
/// Splits a receipt amount into main and foreign currency figures.
/// </summary>
public static class CashReceiptRules
{
    /// <summary>
    /// Currency 1 is the main currency; for it the applied rate is null and TryAmount equals the
    /// input amount.
    /// </summary>
    public static (decimal MainAmount, decimal SecondaryAmount, decimal SecondaryDebit, decimal MainDebit, decimal TryAmount, decimal? AppliedRate)
        Calculate(decimal amount, decimal rate, int currency)
    {
        if (currency < 1)
            throw new ArgumentException("Geçerli işlem dövizi seçin.");
        try
        {
            // The zero-rate fallback of 1 applies only to converted; the TryAmount branch
            // multiplies by rate directly.
            var multiplier = rate == 0 ? 1 : rate;
            var converted = amount * multiplier;
            var isMain = currency == 1;
            return (
                isMain ? converted : amount,
                0,
                amount,
                converted,
                isMain ? amount : amount * rate,
                isMain ? null : rate);
        }
        catch (OverflowException) { throw new ArgumentException("İşlem tutarı hesaplama sınırını aşıyor."); }
    }
}
/// <summary>
/// Opening balance, local amount and type name rules for cash documents.
/// </summary>
public static class CashRules
{
    /// <summary>
    /// Returns the side amount and its value at the rate; for example credit 50 at rate 2 gives
    /// (50, 100).
    /// </summary>
    public static (decimal Amount, decimal Total) Opening(decimal debit, decimal credit, decimal rate)
    {
        if (debit < 0 || credit < 0 || (debit == 0 && credit == 0) || rate <= 0)
            throw new ArgumentException("Borç/alacak negatif olamaz; tutar ve pozitif kur girin.");
        // When both sides are positive, debit is used.
        var amount = debit > 0 ? debit : credit;
        try { return (amount, amount * rate); }
        catch (OverflowException) { throw new ArgumentException("Devir tutarı hesaplama sınırını aşıyor."); }
    }
    /// <summary>
    /// Works out the signed local amount of a cash line.
    /// </summary>
    public static decimal TryAmount(decimal debit, decimal credit, decimal total, decimal rate,
        int currency, int? type, bool converted)
    {
        // Type 85 and lines already converted return total unchanged.
        if (type is 85 || converted) return total;
        if (currency <= 1) return debit - credit;
        var net = debit - credit;
        // With both sides filled, or with no total, the net is multiplied by the rate, or by 1
        // when the rate is not positive.
        if (debit > 0 && credit > 0) return net * (rate > 0 ? rate : 1);
        if (total == 0) return net * (rate > 0 ? rate : 1);
        // Otherwise the stored total's size gets the sign of the net; debit 0, credit 10 and total
        // 300 give −300.
        return net >= 0 ? Math.Abs(total) : -Math.Abs(total);
    }
    /// <summary>
    /// Codes without a mapped name fall back to "İşlem #" followed by the code.
    /// </summary>
    public static string TypeName(int type)
    => type switch
    {
        1 => "Nakit Cari Tahsilat",
        2 => "Nakit Cari Ödeme",
        5 => "Muhtelif Giriş",
        20 => "Perakende Tahsilat Girişi",
        30 => "Çek Tahsilatı",
        31 => "Çek Ödeme",
        32 => "Senet Tahsilatı",
        34 => "Parçalı Senet Tahsilatı",
        35 => "Senet Ödeme",
        38 => "Dekont Fişi",
        70 => "Banka Hesabtan Çekme",
        71 => "Banka Hesaba Yatırma",
        72 => "Kredi Kartı Borç Ödemesi",
        73 => "Kredi Kartından Nakit Avans",
        74 => "Kredi Girişi",
        80 => "Muhtelif Fiş",
        85 => "Kur Farkı Fişi",
        90 => "Kasa Devir Girişi",
        91 => "Virman Fişi",
        _ => "İşlem #" + type
    };
}
