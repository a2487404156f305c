/*
 * Builds an expense dashboard for a chosen year and optional month, where month 0 means the whole
 * year. Calculate validates the filter and keeps lines matching the category and type lists,
 * treating a null or empty list as no filter. It splits the kept lines into the year up to a
 * cutoff and the matching span of the prior year. From these it derives a summary, twelve month
 * rows, three groupings and two detail lists. Validate rejects years before 1754 or after today's
 * year, months outside 0–12, future months of the current year, and filter arrays over 500 entries
 * or holding null or over-200-character strings.
 */
namespace BrivoVel.Application;public static class ExpenseConsoleRules{public static void Validate(ExpenseConsoleFilter f,DateOnly today){if(f.Year<1754||f.Year>today.Year||f.Month<0||f.Month>12||(f.Year==today.Year&&f.Month>today.Month))throw new ArgumentException("Geçerli bir geçmiş yıl/ay veya içinde bulunulan dönemi seçin.");
if(new[]{f.Categories,f.Types}.Any(a=>a!=null&&(a.Length>500||a.Any(s=>s==null||s.Length>200))))throw new ArgumentException("Gider filtreleri geçersiz.");}
/// <summary>
/// Percent change measured against the absolute base, and null when the base is zero; v=150 with
/// b=-100 gives 250.
/// </summary>
public static decimal? Change(decimal v,decimal b)=>b==0?null:(v-b)/Math.Abs(b)*100;
static DateOnly Cutoff(int y,DateOnly t)=>y==t.Year?t:new DateOnly(y,12,31);
/// <summary>
/// The prior-year cutoff clamps the day to that month's length, so a cutoff of 29 Feb 2024 becomes
/// 28 Feb 2023.
/// </summary>
public static ExpenseConsoleResult Calculate(IEnumerable<ExpenseConsoleLine> input,ExpenseConsoleFilter f,DateOnly today){Validate(f,today);var end=Cutoff(f.Year,today);var lastYearEnd=new DateOnly(f.Year-1,end.Month,Math.Min(end.Day,DateTime.DaysInMonth(f.Year-1,end.Month)));
var rows=input.Where(r=>(f.Categories==null||f.Categories.Length==0||f.Categories.Contains(r.Category,StringComparer.Ordinal))&&(f.Types==null||f.Types.Length==0||f.Types.Contains(r.Type,StringComparer.Ordinal))).ToArray();
var current=rows.Where(r=>r.Date.Year==f.Year&&DateOnly.FromDateTime(r.Date)<=end).ToArray();
var lastYear=rows.Where(r=>r.Date.Year==f.Year-1&&DateOnly.FromDateTime(r.Date)<=lastYearEnd).ToArray();
// With month 0 the reference month is today's month in the current year, otherwise December.
int selectedMonth=f.Month==0?(f.Year==today.Year?today.Month:12):f.Month;
var selectedCurrent=current.Where(r=>r.Date.Month==selectedMonth).ToArray();var detail=f.Month==0?current:selectedCurrent;
var selectedLast=rows.Where(r=>r.Date.Year==f.Year-1&&r.Date.Month==selectedMonth&&(f.Year!=today.Year||selectedMonth!=today.Month||r.Date.Day<=Math.Min(today.Day,DateTime.DaysInMonth(f.Year-1,selectedMonth)))).ToArray();
var months=Enumerable.Range(1,12).Select(m=>{var c=SC(current.Where(r=>r.Date.Month==m));var l=SC(rows.Where(r=>r.Date.Year==f.Year-1&&r.Date.Month==m&&(f.Year!=today.Year||m!=today.Month||r.Date.Day<=Math.Min(today.Day,DateTime.DaysInMonth(f.Year-1,m)))));bool fut=f.Year==today.Year&&m>today.Month;return new ExpenseConsoleMonth(m,c,l,fut?null:Change(c,l),fut);}).ToArray();
// Average net per earlier month of the year; for month 4 it is the January–March total divided by
// 3.
var prev=selectedMonth==1?0m:SC(current.Where(r=>r.Date.Month<selectedMonth))/(selectedMonth-1);
decimal dt=SC(selectedCurrent), detailTotal=SC(detail), cy=SC(current), ly=SC(lastYear);
var sum=new ExpenseConsoleSummary(cy,ly,Change(cy,ly),dt,SC(selectedLast),Change(dt,SC(selectedLast)),selectedMonth==1?null:(decimal?)prev,selectedMonth==1?null:Change(dt,prev),selectedMonth-1);
ExpenseConsoleGroup[] grp(Func<ExpenseConsoleLine,(string,string)> key)=>detail.GroupBy(key).Select(g=>new ExpenseConsoleGroup(g.Key.Item1,g.Key.Item2,SC(g),g.Sum(r=>r.Tax),g.Sum(r=>r.Gross),g.Count(),detailTotal==0?null:SC(g)/detailTotal*100)).OrderByDescending(g=>g.Net).ThenBy(g=>g.Name,StringComparer.Ordinal).ToArray();
return new ExpenseConsoleResult(sum,months,grp(r=>(r.Category,"")),grp(r=>(r.Service,r.ServiceCode)),grp(r=>(r.Type,"")),detail.OrderByDescending(r=>r.Date).ThenByDescending(r=>r.Id).ToArray(),detail.OrderByDescending(r=>r.Net).ThenBy(r=>r.Id).Take(100).ToArray());}
internal static decimal SC(IEnumerable<ExpenseConsoleLine> items)=>items.Sum(r=>r.Net);}
