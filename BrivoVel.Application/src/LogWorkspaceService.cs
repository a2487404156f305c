/*
 * Static rules for log-viewing screens: a fixed table of record sources with their column names, a
 * mapping from screen mode to a program code, and helpers that validate date ranges, format
 * durations, classify changes, measure backdating and normalise plates. Period calls Program
 * first, so an unknown mode is rejected before any date checks.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
namespace BrivoVel.Application;
public sealed record LogRecordSource(string Name, string Table, string Key, string Amount, string Customer="CariId", string Document="BelgeNo", string Created="EklemeZamani", string Modified="DuzeltmeZamani", string CreatedId="EkleyenKullaniciId", string ModifiedId="DuzeltenKullaniciId", string CreatedName="EkleyenKullaniciAdiSoyadi", string ModifiedName="DuzeltenKullaniciAdiSoyadi");
public static class LogWorkspaceRules
{
 /// <summary>
 /// Positional arguments replace the record's defaults in order, so a null entry clears that column
 /// name for the source instead of keeping its default.
 /// </summary>
 public static readonly LogRecordSource[] Sources=[new("Belgeler","Belgeler","BelgeId","GenelToplam"),new("Siparişler","Siparisler","SiparisId","GenelToplam"),new("Teklifler","Teklifler","TeklifId","GenelToplam"),new("Çek Senet Bordroları","CekSenetBordrolari","ID","Tutar"),new("Cari Hareketleri","CariHareketleri","ID","Tutar","CariId","BelgeNo","KayitTarihi","DegistirmeTarihi",null,null,"KaydedenKullanici","DegistirenKullanici"),new("Cari Hareket Fişleri","CariHareketFisleri","ID","Tutar"),new("Banka Hareketleri","BankaHareketleri","ID","Tutar","CariId",null,"KayitTarihi","DuzenlemeTarihi",null,null,null,null),new("Banka Fişleri","BankaFisleri","ID","Tutar",null,"BelgeNo"),new("Kasa Fişleri","KasaFisleri","ID","Toplam"),new("Malzeme Fişleri","MalzemeFisleri","Id","GenelToplam")];
 /// <summary>
 /// Unknown modes throw, which makes this the mode validator for the other rules.
 /// </summary>
 public static string Program(string mode)=>mode switch{"users"=>"99-009","errors" or "security"=>"99-012","commerce"=>"99-016","navigation"=>"99-018","records"=>"99-019","passages"=>"50-01-003-003",_=>throw new ArgumentException("Geçersiz log ekranı.")};
 /// <summary>
 /// Rejecting a 'to' on the last representable day keeps AddDays(1) from overflowing; for example,
 /// a records-mode from of day 5 at 14:00 with a to of day 3 yields day 5 midnight to day 6
 /// midnight, while modes other than records, navigation and passages keep exact times and throw
 /// when reversed.
 /// </summary>
 public static(DateTime,DateTime) Period(string mode,DateTime from,DateTime to){Program(mode);if(from.Year<1753||to.Year<1753||to.Date>=DateTime.MaxValue.Date)throw new ArgumentException("Tarih aralığını kontrol edin.");if(mode=="passages" && to<from)(from,to)=(to,from);return mode is "records" or "navigation"?(from.Date,(to.Date<from.Date?from.Date:to.Date).AddDays(1)):mode=="passages"?(from.Date,to.Date.AddDays(1)):to<from?throw new ArgumentException("Bitiş tarihi başlangıçtan önce olamaz."):(from,to);}
 /// <summary>
 /// Negative input is clamped to zero, and only the two largest units are shown, e.g. 3725 gives "1
 /// sa 2 dk" and 90000 gives "1 gün 1 sa".
 /// </summary>
 public static string Duration(long seconds){seconds=Math.Max(0,seconds);return seconds<86400?seconds<3600?seconds<60?$"{seconds} sn":$"{seconds/60} dk {seconds%60} sn":$"{seconds/3600} sa {(seconds%3600)/60} dk":$"{seconds/86400} gün {(seconds%86400)/3600} sa";}
 /// <summary>
 /// With neither flag set both count; a null timestamp compares false, so it never matches the
 /// half-open window [from, until).
 /// </summary>
 public static string Operation(DateTime? created,DateTime? modified,DateTime from,DateTime until,bool add,bool edit){if(!add && !edit){add=edit=true;}var a=add&&created>=from&&created<until;var e=edit&&modified>=from&&modified<until;return a&&e?"Ekleme + Düzeltme":e?"Düzeltme":a?"Ekleme":"";}
 /// <summary>
 /// Only calendar days are compared, so created on day 10 for a record dated day 7 gives 3, and a
 /// negative count marks a forward-dated record.
 /// </summary>
 public static(int? Days,string Description) Backdated(DateTime? created,DateTime? date){if(created is null||date is null)return((int?)null,"");var d=(created.Value.Date-date.Value.Date).Days;return(d,d<0?$"{Math.Abs(d)} gün ileri tarihli kayıt":$"{d} gün önceye kayıt eklendi");}
 /// <summary>
 /// Null becomes empty; all spaces are removed before invariant upper-casing.
 /// </summary>
 public static string Plate(string plate)=>(plate??"").Replace(" ","").ToUpperInvariant();
}
