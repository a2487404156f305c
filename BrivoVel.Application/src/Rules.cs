/*
 * Computes half-open dashboard periods with an equal-length preceding range, and a date's next
 * anniversary.
 */
namespace BrivoVel.Application;

public sealed record DashboardPeriod(DateTime Start,DateTime End,DateTime PreviousStart,DateTime PreviousEnd);
public static class DashboardRules
{
 public static DateTime Today => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Turkey Standard Time").Date;
 public static DashboardPeriod Period(int index,DateTime today)
 {
  if(index is<0 or>6)throw new ArgumentException("Dönem geçersiz.");
  today=today.Date;
  var start=today; var end=today.AddDays(1);
  // Days back to Monday: Sunday (0) gives 6.
  if(index==1){var monday=((int)today.DayOfWeek+6)%7; start=today.AddDays(-monday); end=start.AddDays(7);}
  if(index==2){start=new(today.Year,today.Month,1); end=start.AddMonths(1);}
  if(index==3){end=new(today.Year,today.Month,1); start=end.AddMonths(-1);}
  // August gives q 2, so the quarter starts July 1.
  if(index==4){var q=(today.Month-1)/3; start=new(today.Year,q*3+1,1); end=start.AddMonths(3);}
  if(index==5){start=new(today.Year,1,1); end=start.AddYears(1);}
  if(index==6)return new(new(2000,1,1),new(2050,1,1),new(2000,1,1),new(2000,1,1));
  // The previous range has equal length and ends at start; for index 0 it is yesterday.
  return new(start,end,start-(end-start),start);
 }
 /// <summary>
 /// Feb 29 maps to Feb 28 in non-leap years; a date already passed rolls to next year.
 /// </summary>
 public static DateTime Anniversary(DateTime birth,DateTime today)
 {var anniversary=new DateTime(today.Year,birth.Month,Math.Min(birth.Day,DateTime.DaysInMonth(today.Year,birth.Month)));if(anniversary<today)anniversary=new(today.Year+1,birth.Month,Math.Min(birth.Day,DateTime.DaysInMonth(today.Year+1,birth.Month)));return anniversary;}
}
