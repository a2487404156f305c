/*
 * Static checks and conversions for mobile field-sales input: route changes are validated, ban
 * records are limited to a fixed field set and typed, and order lines are turned into volume and
 * weight. Fixed label lists and a kind-to-program-code map serve callers. No state is kept between
 * calls, and validation failures raise ArgumentException.
 */
using System.Globalization;
namespace BrivoVel.Application;
public sealed record MobileSave(int Id,string Scope,string Version,Dictionary<string,string> Values);
public sealed record MobileRoutePoint(string CustomerCode,string BranchCode);
public sealed record MobileRouteChange(string Scope,string Salesperson,int Day,bool[] Weeks,MobileRoutePoint[] Points,int[] Ids,string Version="");
public sealed record MobileOrderMeasure(decimal? Quantity,string Unit,decimal? Volume,decimal? Height,decimal? Width,decimal? Length,decimal? Factor,decimal? GrossWeight1,decimal? GrossWeight2);
public static class MobileFieldSales
{
 public static readonly string[] StockTypes=["Kodu","Grup Kodu","Kategori Kodu","Alt Kategori Kodu","Özel Kod 1","Özel Kod 2","Özel Kod 3"];
 public static readonly string[] CustomerTypes=["Kodu","Özel Kod 1","Özel Kod 2","Özel Kod 3","Özel Kod 4","Özel Kod 5","Grup Kodu","Açıklama 1","Açıklama 2","Açıklama 3","Kullanıcı Saha 1","Kullanıcı Saha 2","Kullanıcı Saha 3","Alt Grup Kodu"];
 public static readonly string[] Days=["Pazartesi","Salı","Çarşamba","Perşembe","Cuma","Cumartesi","Pazar"];
 /// <summary>
 /// "reports" and "queries" share one code; any other kind, including an empty one, throws.
 /// </summary>
 public static string Program(string kind)=>kind switch{"bans"=>"2-1-11","routes"=>"2-1-6","approvals"=>"2-2-5","reports" or "queries"=>"33-001","collections"=>"4-2-9",_=>throw new ArgumentException("Mobil modül geçersiz.")};
 /// <summary>
 /// The name column read by the selection lists unless a list names its own.
 /// </summary>
 public const string ReadName="Adi";
 /// <summary>
 /// Volume and gross kilograms of one order line. Volume is the unit volume, else height x width x length, times the
 /// quantity. Weight is the quantity itself for a KG unit, else the first unit's gross weight times the quantity, else
 /// the second unit's gross weight per factor. A missing value counts as 0.
 /// </summary>
 public static (decimal Volume,decimal Kg) Measure(MobileOrderMeasure m)
 {
  var q=m.Quantity??0m;
  var volume=(m.Volume??0m)>0m?q*m.Volume!.Value:q*(m.Height??0m)*(m.Width??0m)*(m.Length??0m);
  // A KG unit wins even when gross weights are set. Otherwise, for example, quantity 10, no first
  // gross weight, factor 4 and second gross weight 2 give 10 / 4 * 2 = 5 kg.
  var kg=string.Equals(m.Unit?.Trim(),"KG",StringComparison.OrdinalIgnoreCase)?q:(m.GrossWeight1??0m)>0m?q*m.GrossWeight1!.Value:(m.Factor??0m)>0m?q/m.Factor!.Value*(m.GrossWeight2??0m):0m;
  return (volume,kg);
 }
 /// <summary>
 /// Null becomes an empty string, so a missing branch passes the branch length check in
 /// ValidateRoute.
 /// </summary>
 public static string Branch(string? value)=>value?.Trim()??"";
 public static void ValidateRoute(MobileRouteChange input,bool remove=false)
 {
  if(input.Weeks is null||input.Points is null||input.Ids is null)throw new ArgumentException("Rut işlem alanları eksik.");
  if(string.IsNullOrWhiteSpace(input.Salesperson)||input.Salesperson.Length>50)throw new ArgumentException("Satış Tems(Plasiyer) seçin.");
  // In remove mode only the ids are checked after the shared checks; weeks, day and points are
  // ignored.
  if(remove){if(input.Ids.Length==0||input.Ids.Any(i=>i<=0)||input.Ids.Length>500)throw new ArgumentException("Ruttan çıkarılacak kayıtları seçin.");return;}
  // Exactly four week flags are expected, with at least one set.
  if(input.Weeks.Length!=4||!input.Weeks.Any(w=>w))throw new ArgumentException("En az bir hafta seçin.");
  if(input.Day<1||input.Day>7)throw new ArgumentException("Gün seçin.");
  // One to 500 points are allowed, and a blank branch is accepted.
  if(input.Points.Length is >500 or 0||input.Points.Any(p=>string.IsNullOrWhiteSpace(p.CustomerCode)||p.CustomerCode.Length>100||Branch(p.BranchCode).Length>50))throw new ArgumentException("Ruta eklenecek cari veya şube seçin.");
 }
 public static Dictionary<string,object> BanValues(MobileSave input,IReadOnlyDictionary<string,object>? old=null)
 {
  ArgumentNullException.ThrowIfNull(input.Values);
  // The same set also serves as the required keys when a new record is built.
  var allowed=new HashSet<string>(["KOD","ACIKLAMA","STALANTURU","STDEGER","CARIALANTURU","CARIDEGER","TUMCARILER","STKODU"]);
  if(input.Values.Keys.Any(k=>!allowed.Contains(k)))throw new ArgumentException("Yasak kaydında desteklenmeyen alan.");
  var values=new Dictionary<string,object>();
  foreach(var item in input.Values)
  {
   if(item.Key is "STALANTURU" or "CARIALANTURU" or "TUMCARILER")
   {
    if(!byte.TryParse(item.Value,NumberStyles.Integer,CultureInfo.InvariantCulture,out var type))throw new ArgumentException("Tanımlama türü geçersiz.");
    // STALANTURU allows up to 6, CARIALANTURU up to 13 and TUMCARILER up to 1.
    var max=item.Key=="STALANTURU"?(byte)6:item.Key=="CARIALANTURU"?(byte)13:(byte)1;
    // An out-of-range type passes only if its text equals the old stored value, so an edit that
    // keeps "7" succeeds but "07" fails.
    if(type>max&&(old is null||Convert.ToString(old.GetValueOrDefault(item.Key),CultureInfo.InvariantCulture)!=item.Value))throw new ArgumentException("Desteklenen bir tanımlama türü seçin.");
    values[item.Key]=type;
   }
   else values[item.Key]=item.Value;
  }
  // A new record needs all eight keys, while an update may send any subset.
  if(old is null&&allowed.Any(k=>!values.ContainsKey(k)))throw new ArgumentException("Yasak alanları eksik.");
  // TUMCARILER comes from the input, else the old record, else 0. When it is 1, the customer
  // fields are overwritten regardless of what was sent.
  if(Convert.ToInt32(values.GetValueOrDefault("TUMCARILER",old?.GetValueOrDefault("TUMCARILER")) ?? 0)==1)
  {values["CARIYEOZEL"]=(byte)0;values["CARIALANTURU"]=(byte)0;values["CARIDEGER"]="-1";}else values["CARIYEOZEL"]=(byte)1;
  return values;
 }
}
