/*
 * Validates a cash-flow filter's due-date range and account mode, and computes planned amounts via
 * ErpCalendarRules.PlannedAmount, treating a null amount as 0 and passing receipts as 1.
 */
namespace BrivoVel.Application;
/// <summary>Klasik risk/nakit akış tarih ve hesap ölçüt kuralları.</summary>
public static class ClassicCashFlowRules
{
    public static readonly string[] Fields = ["Tip","Vade","Borc","Ay","Yil","Odeme","Tahsilat","Banka","CariHesap","CariHesapKodu","ProjeKodu","ProjeAciklamasi","DovizliOdeme","DovizliTahsilat","DovizTuruYazi","Aciklama"];
    /// <summary>
    /// Rejects default or reversed dates, years before 1753 or from 9999, and account modes other
    /// than 0 or 1.
    /// </summary>
    public static void Validate(ClassicCashFlowFilter f)
    { if(f.From==default||f.To==default||f.From>f.To||f.From.Year<1753||f.To.Year>=9999||f.AccountMode is<0 or>1)throw new ArgumentException("Geçerli vade aralığı ve açık hesap türü seçin."); }
    public static decimal Planned(decimal? open,decimal? amount,decimal balance,bool receipt)
        => ErpCalendarRules.PlannedAmount(amount ?? 0,open,receipt?1:0,balance);
}
