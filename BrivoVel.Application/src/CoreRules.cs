/*
 * Static rule classes check input for number templates, online reconciliation, operational
 * production and work orders, and derive values from it: table names, column rows, date ranges,
 * status codes and counts. A failed rule throws ArgumentException or CardRuleException with a
 * user-facing message, and the CardRuleException carries a status code. The rule methods keep no
 * state between calls. OperationDefinitions gives field lists and defaults for operation records,
 * and three records carry termin materials, orders and demands.
 */
using BrivoVel.Contracts;namespace BrivoVel.Application;
public static class NumberTemplateRules{
/// <summary>
/// A null or unknown mode falls to the discard arm and throws.
/// </summary>
public static string Table(string mode)=>mode switch{"standard"=>"NumaraSablonu","dynamic"=>"NumaraSablonuDinamik",_=>throw new ArgumentException("Şablon türü geçersiz.")};
/// <summary>
/// Table is called first only to reject a bad mode, and the return value of ErpNumberPattern.Next
/// is not used here. A UserId of 0 is stored as null only in standard mode, and only standard rows
/// get BolumKodu.
/// </summary>
public static Dictionary<string,object?> Values(NumberTemplateSave input,string company){Table(input.Mode);if(input.Id<0||input.Module<=0||input.Operation<=0||input.UserId<0)throw new ArgumentException("Modül, işlem tipi ve kullanıcı seçimini kontrol edin.");ErpNumberPattern.Next(input.Prefix,input.Number,input.Length);var row=new Dictionary<string,object?>{["SirketKodu"]=company,["ModulNo"]=input.Module,["Islemtipi"]=input.Operation,["Aciklama"]=input.Description??"",["Onek"]=input.Prefix??"",["No"]=input.Number,["Uzunluk"]=input.Length,["KullaniciId"]=input.UserId==0&&input.Mode=="standard"?null:input.UserId};if(input.Mode=="standard")row["BolumKodu"]=input.Department??"";return row;}
/// <summary>
/// &amp;&amp; binds tighter than ||, so module 7 accepts operations 1–11 and 13. For example, 7/13
/// gives BankaFisleri, 7/12 throws, and 11/3 gives MuhasebeFisleri.
/// </summary>
public static string RenumberTable(int module,int operation) => module switch {7 when operation>=1&&operation<=11||operation==13=>"BankaFisleri",11 when operation is >=1 and <=4=>"MuhasebeFisleri",_=>throw new ArgumentException("İlgili fişlerde yeniden numaralama desteklenmemektedir.")};
}
public static class OnlineReconciliationRules{
private static readonly System.Globalization.CultureInfo Turkish=System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
/// <summary>
/// The trimmed value is matched against each tr-TR month name with case ignored, giving 1–12. A
/// null or unmatched value throws.
/// </summary>
public static int Month(string? value){for(var i=1;i<=12;i++)if(Turkish.CompareInfo.Compare(Turkish.DateTimeFormat.GetMonthName(i),value?.Trim(),System.Globalization.CompareOptions.IgnoreCase)==0)return i;throw new ArgumentException("Mutabakat kaydının ayı tanınmıyor.");}
/// <summary>
/// Returns 23:59:59.098 on the same day.
/// </summary>
public static DateTime BalanceEnd(DateTime date)=>date.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(98);
/// <summary>
/// The checks run in priority order, so detail "SurveyCompleted" with taskStatus "Failed" still
/// returns 4. Only detail is trimmed. With no match, the result is 2 when a query GUID is present
/// and 1 when it is not.
/// </summary>
public static int SurveyStatus(string? taskStatus,string? detail,string? description,string? queryGuid){var text=(description??"").Trim();if(string.Equals(detail?.Trim(),"SurveyCompleted",StringComparison.OrdinalIgnoreCase)||text.Contains("Anket tamamlandı",StringComparison.OrdinalIgnoreCase))return 4;if(string.Equals(detail?.Trim(),"SurveyIncomplete",StringComparison.OrdinalIgnoreCase)||text.Contains("Anket eksik",StringComparison.OrdinalIgnoreCase))return 5;if(string.Equals(taskStatus,"Failed",StringComparison.OrdinalIgnoreCase)||text.Contains("Başarısız",StringComparison.OrdinalIgnoreCase))return 6;if(string.Equals(taskStatus,"InConversation",StringComparison.OrdinalIgnoreCase)||text.Contains("Görüşmede",StringComparison.OrdinalIgnoreCase))return 3;return string.IsNullOrWhiteSpace(queryGuid)?1:2;}
}
public static class OperationalProductionRules{
/// <summary>
/// (DayOfWeek+6)%7 is the number of days since Monday: Sunday (0) steps back 6 and Wednesday (3)
/// steps back 2. Each range ends at the start of the next period, and "all" gives no bounds.
/// </summary>
public static (DateTime? Start,DateTime? End) Period(string period,DateTime today){today=today.Date;var month=new DateTime(today.Year,today.Month,1);var week=today.AddDays(-((int)today.DayOfWeek+6)%7);
 return period switch{"month"=>(month,month.AddMonths(1)),"previous-month"=>(month.AddMonths(-1),month),"today"=>(today,today.AddDays(1)),"week"=>(week,week.AddDays(7)),"all"=>(null,null),_=>throw new ArgumentException("Üretim tarih filtresi geçersiz.")};
}
public static void DemandDeletable(bool laterProduction){ if(laterProduction)throw new ArgumentException("Sonraki operasyonda üretim işlemi görülmüş! Bu operasyonun üretimi silinemez."); }
}
public static class OperationalWorkOrderRules{
public static void DemandStarted(int state){ if(state!=1)throw new CardRuleException("Ana iş emri üretimi başlatılmamış. Önce üretimi başlatın.",409);}
/// <summary>
/// The work-order state is checked before the operation flag, so an unstarted order is reported
/// first.
/// </summary>
public static void DemandCompletion(int state,bool started){DemandStarted(state);if(!started)throw new CardRuleException("Üretim operasyonu başlatılmamış. Önce operasyonu başlatın.",409);}
/// <summary>
/// Both limits compare quantity plus completed, and a null limit is skipped. For example, 5 plus 8
/// completed against an order of 12 gives 13 &gt; 12, which throws 409.
/// </summary>
public static void DemandQuantity(decimal quantity,decimal completed,decimal? orderQuantity,decimal? previousQuantity){
 if(quantity<=0)throw new CardRuleException("Miktar sıfırdan büyük olmalıdır.",400);
 if(orderQuantity is not null&&quantity+completed>orderQuantity)throw new CardRuleException("İş emri miktarını aşamazsınız.",409);
 if(previousQuantity is not null&&quantity+completed>previousQuantity)throw new CardRuleException("Önceki operasyonda tamamlanan miktarı aşamazsınız.",409);
}
/// <summary>
/// For example, amount 10, produced 3 and order 12 give 10*0.25 = 2.5. An order quantity of 0 or
/// less consumes the full amount.
/// </summary>
public static decimal Consumption(decimal amount,decimal produced,decimal orderQuantity)=>amount*(orderQuantity>0?produced/orderQuantity:1);
public static int SerialCount(decimal quantity,decimal factor){
 // A factor of 0 or less counts as 1. A fraction of 0.000001 or less is dropped and any larger
 // fraction rounds up: 3.0000005 gives 3 and 3.01 gives 4.
 var raw=quantity*(factor>0?factor:1);var whole=decimal.Truncate(raw);var rounded=raw-whole<=0.000001m?whole:decimal.Ceiling(raw);return (int)rounded;
}
}
public static class OperationDefinitions{
public static readonly string[] Types={"Üretim","Montaj","Test","Kalite Kontrol"};
public static readonly string[] Distributions={"Tek Müsait Makine Tezgaha Gönderilsin","Tüm Müsait Makine Tezgaha Gönderilsin","Tüm Makine Tezgahlara Gönder"};
public static readonly ProductionField[] Fields={new("No","No","text"),new("Adi","Adı","text"),new("Aciklama","Açıklama","memo"),new("Aktif","Aktif","checkbox"),new("MakineTezgahIsDagilimTipi","İş Dağılım Tipi","integer"),new("OperasyonTipi","Operasyon Tipi","integer"),new("DkBasiMaliyet","Normal 1 Dk Operasyon Gideri (Maliyeti)","decimal"),new("DkBasiMaliyetHazirlik","Hazırlık 1 Dk Operasyon Gideri (Maliyeti)","decimal"),new("OperasyonGrubu","Operasyon Grubu","text"),new("SonucOperasyonu","Sonuç Operasyonu","checkbox"),new("SecenekliOparasyon","Seçenekli Operasyon","checkbox")};
public static readonly ProductionField[] MachineFields={new("MakineTezgahId","Makine Tezgah","integer"),new("SiraNo","Sıra","integer"),new("HazirlikSuresiDk","Hazırlık Süresi (Dk)","decimal"),new("BirimIslemSuresiDk","Birim İşlem Süresi (Dk)","decimal"),new("DagitimAgirligi","İş Dağıtım Ağırlığı %","decimal")};
public static bool Financial(string field)=>field is "DkBasiMaliyet" or "DkBasiMaliyetHazirlik";
/// <summary>
/// Holds one entry for each name in Fields, with Aktif and SonucOperasyonu starting true.
/// </summary>
public static Dictionary<string,object?> Defaults()=>new(){["No"]="",["Adi"]="",["Aciklama"]="",["Aktif"]=true,["MakineTezgahIsDagilimTipi"]=0,["OperasyonTipi"]=0,["DkBasiMaliyet"]=0m,["DkBasiMaliyetHazirlik"]=0m,["OperasyonGrubu"]="",["SonucOperasyonu"]=true,["SecenekliOparasyon"]=false};
}
public sealed record TerminMaterial(int Id,string Code,string Name,string Unit,string SecondUnit,decimal? Factor,decimal? Stock1,decimal? Stock2);
public sealed record TerminOrder(int Id,string Number,string Customer,DateTime? Due,DateTime Date);
/// <summary>
/// Links an order Id and a material Id with a quantity.
/// </summary>
public sealed record TerminDemand(int OrderId,int MaterialId,decimal Quantity);
