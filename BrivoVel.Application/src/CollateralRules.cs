/*
 * Provides fixed label lists and rules for collaterals and credit records: currency conversion,
 * commission splits, payment-plan totals, validity dates, payment status and state changes,
 * rejecting bad input with ArgumentException.
 */
using System.Text.Json.Serialization;
namespace BrivoVel.Application;
public static class CollateralRules
{
    public static readonly string[] Types=["Teminat Mektubu","Taşınmaz İpotek","Nakit Rehni","Hisse Senedi Rehni","Yatırım Fonu Rehni","Bono Çek Senet","Değerli Emtia Rehni","Dbs Tanımı"];
    public static readonly string[] States=["Bekliyor Geçerli","İade Edildi","Tahsil Edildi","Süresi Doldu"];
    public static readonly string[] CreditStates=["Bekliyor","Onaylandı","Beyanname Bağlandı","İptal Edildi"];
    /// <summary>
    /// Currency codes up to 1 ignore the rate, so 100 at rate 30 stays 100 for code 1 and becomes
    /// 3000 for code 2.
    /// </summary>
    public static decimal LocalAmount(decimal foreign,decimal rate,int currency)=>foreign*(currency<=1?1:rate);
    /// <summary>
    /// For example, 1000 at 5 percent over 4 installments gives 50 and 12.5.
    /// </summary>
    public static (decimal Total,decimal Installment)Commission(decimal amount,decimal percent,int count)
    { if(count<=0)throw new ArgumentException("Komisyon taksit sayısı sıfırdan büyük olmalıdır."); decimal t=amount/100*percent; return (t,t/count); }
    /// <summary>
    /// A complete plan must be non-empty and match the amount exactly.
    /// </summary>
    public static void Plans(decimal amount,IEnumerable<CollateralPlan> plans,bool complete)
    { var items=plans.ToArray(); if(complete&&items.Length==0)throw new ArgumentException("Ödeme planı oluşturulmadan kayıt edilemez."); decimal total=items.Sum(p=>p.Amount); if(total>amount)throw new ArgumentException("Ödeme planı toplamı akreditif toplamını aşamaz."); if(complete&&total!=amount)throw new ArgumentException("Akreditif toplamı ile ödeme planı toplamı uyuşmuyor."); }
    /// <summary>
    /// With no date, expiry is measured from today; a null expiry passes.
    /// </summary>
    public static void Validity(DateTime? date,DateTime? expiry){if(expiry!=null&&expiry.Value.Date<(date??DateTime.Today).Date.AddDays(1))throw new ArgumentException("Geçerlilik tarihi en az bir gün sonrası olmalıdır.");}
    public static string PaymentState(decimal amount,decimal paid)=>paid>0&&paid>=amount&&amount>0?"Ödendi":paid>0?"Kısmi Ödendi":"Bekliyor";
    /// <summary>
    /// State 2 blocks every action.
    /// </summary>
    public static int ChangeState(int current,string action)=>current==2?throw new ArgumentException("Beyanname bağlıyken bu işlem yapılamaz."):action switch{"approve"=>1,"unapprove"=>0,"cancel"=>3,_=>throw new ArgumentException("Akreditif durum komutu geçersiz.")};
}
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record CollateralPlan(int Id,DateTime? Date,decimal Amount,string? Description,bool Received=false,bool Reflected=false);
