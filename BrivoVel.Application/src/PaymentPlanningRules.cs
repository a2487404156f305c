/*
 * Static rules for payment planning. They cover week and cut-off date arithmetic, normalizing and
 * validating plan commands and report requests, resolving currency amounts, and turning rows into
 * a report. Render sorts the rows it is given according to the request mode. In report mode with
 * Grouped set, it adds day, week and month subtotal rows, then appends overall and per-currency
 * totals and numbers every row. Render does not check the mode itself, so any mode other than
 * daily or report just returns the sorted rows.
 */
using System.Globalization;
namespace BrivoVel.Application;

public static class PaymentPlanningRules
{
    public const string Program="4-2-28";
    public static readonly string[] Types={"Borç Çekleri","Kredi Kartı Harcamaları","Kredi Kartı Kesinleşen Ödemeler","Borç Senetleri","Krediler","Ödemesi Planlanan Faturalar","Ödeme Planlama Kayıtları","Serbest Ödemeler"};
    /// <summary>
    /// Computes days since Monday: Sunday (0) gives 6 and Monday (1) gives 0, so a Wednesday steps
    /// back 2 days.
    /// </summary>
    public static DateTime WeekStart(DateTime date)=>date.Date.AddDays(-((7+(int)date.DayOfWeek-1)%7));
    /// <summary>
    /// Weeks start on Monday, and week 1 is the first week with at least four days in the year.
    /// </summary>
    public static int Week(DateTime date)=>CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(date,CalendarWeekRule.FirstFourDayWeek,DayOfWeek.Monday);
    /// <summary>
    /// Year times 100 plus week number, so week 5 of 2024 gives 202405, which sorts and groups by
    /// year and then week.
    /// </summary>
    public static int WeekOrder(DateTime date)=>date.Year*100+Week(date);
    /// <summary>
    /// The day is clamped to at least 1 and to the month length, and a date already past rolls to
    /// next month. For example, day 15 on 20 May gives 15 June, and day 31 in February 2024 gives
    /// 29 February.
    /// </summary>
    public static DateTime NextCut(int day,DateTime today){day=Math.Max(1,day);var d=new DateTime(today.Year,today.Month,Math.Min(day,DateTime.DaysInMonth(today.Year,today.Month)));if(d<today.Date){var n=today.AddMonths(1);d=new(n.Year,n.Month,Math.Min(day,DateTime.DaysInMonth(n.Year,n.Month)));}return d; }
    /// <summary>
    /// A non-positive rate becomes 1, and a non-positive Tutar is rebuilt as DovizTutar times that
    /// rate, so DovizTutar 100 with rate 0 gives Tutar 100.
    /// </summary>
    public static PaymentPlanLine Normalize(PaymentPlanLine line)=>line with{DovizKuru=line.DovizKuru<=0?1:line.DovizKuru,Tutar=line.Tutar<=0?line.DovizTutar*(line.DovizKuru<=0?1:line.DovizKuru):line.Tutar};
    /// <summary>
    /// Delete needs a positive Id and skips all field checks. Save needs No, CariId, dates from
    /// year 1753 to 9998, and at least one line with a positive amount.
    /// </summary>
    public static void Validate(PaymentPlanCommand input){if(input.Id<0||input.Action is not("save" or "delete")||(input.Action=="delete"&&input.Id==0))throw new ArgumentException("Fiş işlemi geçersiz.");if(input.Action=="delete")return;if(string.IsNullOrWhiteSpace(input.No))throw new ArgumentException("Fiş no alanı boş geçilemez.");if(input.CariId<=0)throw new ArgumentException("Cari seçiniz.");if(input.Tarih.Year<1753||input.Tarih.Year>=9999)throw new ArgumentException("Fiş tarihi geçersiz.");if(input.Lines==null||input.Lines.Count==0||!input.Lines.Any(l=>l.Tutar>0||l.DovizTutar>0))throw new ArgumentException("Geçerli detay satırı bulunamadı.");if(input.Lines.Any(l=>l.Vade.Year<1753||l.Vade.Year>=9999))throw new ArgumentException("Vade tarihi geçersiz.");}
    /// <summary>
    /// Report mode also requires a non-empty Types list whose entries all match the Types array
    /// exactly.
    /// </summary>
    public static void Validate(PaymentReportRequest r){if(r.From.Year<1753||r.To.Year>=9999||r.From.Date>r.To.Date)throw new ArgumentException("Vade başlangıç tarihi bitiş tarihinden büyük olamaz.");if(r.Mode is not("detail"or"grouped"or"daily"or"report"))throw new ArgumentException("Görünüm türü geçersiz.");if(r.Mode=="report"&&(r.Types==null||r.Types.Count==0||r.Types.Any(t=>!Types.Contains(t))))throw new ArgumentException("En az bir geçerli ödeme türü seçmelisiniz.");}
    /// <summary>
    /// Type 1 or below uses local, or a positive foreign amount if local is zero, at rate 1.
    /// Otherwise a missing foreign amount is derived from local: local 300 at rate 30 gives (300,
    /// 10, 30).
    /// </summary>
    public static(decimal,decimal,decimal)Currency(int type,decimal local,decimal?foreign,decimal rate){if(type<=1){var amount=local!=0?local:foreign is>0?foreign.Value:0;return(amount,amount,1);}var f=foreign??0;if(f==0&&rate>0)f=local/rate;var t=f*rate;if(t==0&&local>0)t=local;return(t,f,rate);}
    public static List<PaymentReportRow> Render(IEnumerable<PaymentReportRow> source,PaymentReportRequest request)
    {
        // Report mode breaks ties by type and No using Turkish culture comparison.
        var detail=(request.Mode=="report"
            ?source.OrderBy(r=>r.Vade).ThenBy(r=>r.OdemeTuru,StringComparer.Create(new CultureInfo("tr-TR"),false)).ThenBy(r=>r.No,StringComparer.Create(new CultureInfo("tr-TR"),false))
            :source.OrderBy(r=>r.Vade).ThenBy(r=>r.FisId)).ToList();
        // The foreign sum is kept only when a group has a single currency text, because mixed
        // currencies cannot be added; otherwise it is 0.
        if(request.Mode=="daily")return detail.GroupBy(r=>r.Vade).Select(g=>new PaymentReportRow(g.Key,"","",g.Count()+" ödeme kalemi","",g.Sum(r=>r.TryTutar),g.Select(r=>r.DovizTuruYazi).Distinct().Count()==1?g.Sum(r=>r.DovizTutar):0,string.Join(", ",g.Select(r=>r.DovizTuruYazi).Distinct()),null,"Detay",0,"","",g.Count(),0)).ToList();
        if(request.Mode!="report") return detail;

        var rows=new List<PaymentReportRow>();
        // Every row must have a Vade here. Because detail is already sorted, the groups appear in
        // chronological order.
        if(request.Grouped)foreach(var month in detail.GroupBy(r=>r.Vade!.Value.Year*100+r.Vade!.Value.Month))
        {
            foreach(var week in month.GroupBy(r=>WeekOrder(r.Vade!.Value)))
            {
                foreach(var day in week.GroupBy(r=>r.Vade!.Value.Date))
                {
                    rows.AddRange(day);
                    rows.Add(Total(day,"GunToplam","Gün Toplamı",day.Key.ToString("dd.MM.yyyy dddd",new CultureInfo("tr-TR"))+" - "+day.Count()+" kalem"));
                }
                var first=week.First().Vade!.Value;
                // The week number and Monday start come from the first row, and the end date comes
                // from the latest Vade.
                rows.Add(Total(week,"HaftaToplam","Hafta Toplamı",$"Hafta {Week(first)} ({WeekStart(first):dd.MM} - {week.Max(r=>r.Vade):dd.MM.yyyy}) - {week.Count()} kalem"));
            }
            var monthDate=month.First().Vade!.Value;
            rows.Add(Total(month,"AyToplam","Ay Toplamı",monthDate.ToString("MMMM yyyy",new CultureInfo("tr-TR"))+" - "+month.Count()+" kalem"));
        }
        else rows.AddRange(detail);
        if(detail.Count>0)
        {
            var grand=detail.Sum(r=>r.TryTutar);
            rows.Add(new(null,"GENEL TOPLAM (TRY)","",detail.Count+" kalem - tüm dövizlerin TRY karşılığı","",grand,grand,"TRY",1,"GenelToplam",0,"","",1,0));
            foreach(var currency in detail.GroupBy(r=>r.DovizTuruYazi).OrderBy(g=>g.Key=="TRY"?"0":g.Key))
            {
                var tl=currency.Sum(r=>r.TryTutar);
                var amount=currency.Sum(r=>r.DovizTutar);
                // The implied rate is tl divided by amount, fixed at 1 for TRY and null when the
                // amount is zero.
                rows.Add(new(null,"Genel Toplam ("+currency.Key+")",currency.Key,"TRY karşılığı: "+tl.ToString("N2",new CultureInfo("tr-TR")),"",tl,amount,currency.Key,currency.Key=="TRY"?1:amount==0?null:tl/amount,"GenelToplamDoviz",0,"","",1,0));
            }
        }
        // Sira is renumbered from 1 across all rows, including the total rows.
        return rows.Select((r,i)=>r with{Sira=i+1}).ToList();
    }
    private static PaymentReportRow Total(IEnumerable<PaymentReportRow> source,string kind,string title,string description)
    {
        // Mapping TRY to "0" sorts it ahead of the other currency keys.
        var list=source.ToList(); var currencies=list.GroupBy(r=>r.DovizTuruYazi).OrderBy(g=>g.Key=="TRY"?"0":g.Key).ToList();
        var c=new CultureInfo("tr-TR");
        // For example, USD 10 (TRY 300) and TRY 50 give "TRY: 50,00 | USD: 10,00 (TRY: 300,00)".
        var label=string.Join(" | ",currencies.Select(g=>g.Key+": "+g.Sum(r=>r.DovizTutar).ToString("N2",c)+(g.Key=="TRY"?"":" (TRY: "+g.Sum(r=>r.TryTutar).ToString("N2",c)+")")));
        return new(null,title,label,description,"",list.Sum(r=>r.TryTutar),currencies.Count==1?list.Sum(r=>r.DovizTutar):0,currencies.Count==1?currencies[0].Key:"",null,kind,0,"","",list.Count,0);
    }
}
