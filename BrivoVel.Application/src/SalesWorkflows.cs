/*
 * Checks a sales campaign input, then builds either its money totals or a header dictionary from
 * it. Calculate and Header both call Validate first, so bad input throws CardRuleException with
 * status 400 before anything is computed.
 */
namespace BrivoVel.Application;
public sealed record SalesCampaignAlternative(int Line,int MaterialId,string Code);
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)] public sealed record SalesCampaignQuota(string Code,decimal? Quota);
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)] public sealed record SalesCampaignInput(int Id,string Version,string Code,string Name,DateTime From,DateTime To,string Group,decimal General1,decimal General2,bool CampaignPrice,SalesCampaignLine[] Lines,string[] Customers,SalesCampaignAlternative[] Alternatives,SalesCampaignQuota[] Quotas);
public sealed record SalesCampaignTotals(decimal Gross,decimal LineDiscount,decimal GeneralDiscount,decimal Net);
public static class SalesCampaignRules {
 public static void Validate(SalesCampaignInput input){
  if(input.Id<0||input.Code is null||input.Name is null||input.Group is null||input.Lines is null||input.Customers is null||input.Alternatives is null||input.Quotas is null)throw new CardRuleException("Kampanya verisi geçersiz.",400,null);
  // Rejects any date whose year is before 1753, which the message ties to the SQL date range.
  if(input.From.Year<1753 || input.To.Year<1753)throw new CardRuleException("Kampanya tarihleri SQL tarih aralığında olmalıdır.",400,null);
  foreach(var l in input.Lines)if(l is null||l.MaterialId<=0||l.Code is null||l.Unit is null||l.Discounts is null||l.Discounts.Length!=6)throw new CardRuleException("Kampanya kalemi geçersiz; altı iskonto alanı gereklidir.",400,null);
  // Line is a 1-based position in Lines, so it must lie between 1 and Lines.Length.
  foreach(var a in input.Alternatives)if(a is null||a.Line<1||a.Line>input.Lines.Length||a.MaterialId<=0||a.Code is null)throw new CardRuleException("Alternatif malzemenin ana kalemi geçersiz.",400,null);
  if(input.Customers.Any(string.IsNullOrWhiteSpace)||input.Quotas.Any(q=>q is null||string.IsNullOrWhiteSpace(q.Code)))throw new CardRuleException("Cari veya Satış Tems(Plasiyer) kodu geçersiz.",400,null);
 }
 public static SalesCampaignTotals Calculate(SalesCampaignInput input){
  Validate(input);
  decimal gross=0,lineDiscount=0;
  foreach(var l in input.Lines){
   // Each discount is taken from what the previous ones left. For example, a gross of 100 with
   // discounts 10 and 10 gives 90 and then 81, a line discount of 19.
   var g=l.Quantity*l.Price*l.Multiplier;var n=g;foreach(var p in l.Discounts)n-=n/100m*p;
   gross+=g;lineDiscount+=g-n;
  }
  // General2 applies to the amount left after General1. For example, a net of 100 with discounts
  // 10 and 5 gives 10 plus 4.5, a general discount of 14.5.
  var general=(gross-lineDiscount)/100m*input.General1;general+=(gross-lineDiscount-general)/100m*input.General2;
  return new(gross,lineDiscount,general,gross-lineDiscount-general);
 }
 public static Dictionary<string,object?> Header(SalesCampaignInput input){
  Validate(input);
  // The dates keep only their day part, and the flags are stored as bytes. CARIYEOZEL is 1 when
  // any customer code is given.
  return new(){["KOD"]=input.Code,["ADI"]=input.Name,["BASLANGICTARIHI"]=input.From.Date,["BITISTARIHI"]=input.To.Date,["CARIKOD"]="",["CARIIKISKI"]="",["CARIYEOZEL"]=(byte)(input.Customers.Length>0?1:0),["GRUPADI"]=input.Group,["GENELISK1"]=input.General1,["GENELISK2"]=input.General2,["KAMPANYAFIYATI"]=(byte)(input.CampaignPrice?1:0)};
 }
}
