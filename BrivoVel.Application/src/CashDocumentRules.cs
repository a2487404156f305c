namespace BrivoVel.Application;

/// <summary>
/// Nakit işlem fişi kayıt kurallarını VB6 TryDispCopy ve cmdSave davranışıyla aynı kurar.
/// </summary>
public static class CashDocumentRules
{
  /// <summary>Mı-Ei-Cı-Eı-Cc-Ec-Si-Pi-Mf-Af-Pf-Mo-Ao kalıcı türleri.</summary>
  public static readonly int[] Types = [1, 2, 30, 31, 32, 34, 35, 70, 71, 72, 80, 90, 91];

  /// <summary>Çek-senet işlem türleri VB6 TradeOp ile aynıdır.</summary>
  public static int ChequeMovement(int type) => type switch
  {
    30 => 13,
    31 => 14,
    32 => 15,
    34 => 16,
    35 => 17,
    _ => throw new ArgumentException("Çek/senet işlemi geçersiz."),
  };

  /// <summary>VB6 cmdSave tutar, döviz ve açılış bakiyesi doğrulamasını yeniden kurar.</summary>
  public static (decimal Debit, decimal Credit, decimal Open, decimal TlOpen) Calculate(int type, decimal amount, decimal debit, decimal credit, decimal rate)
  {
    // Every type must be one of Types, and the rate must be positive. Negative amounts are
    // rejected here.
    if (!Types.Contains(type) || rate <= 0 || amount < 0 || debit < 0 || credit < 0) throw new ArgumentException("İşlem türü, tutar ve kuru kontrol edin.");
    // A type 80 voucher may carry a debit or a credit, not both.
    if (type == 80 && debit > 0 && credit > 0) throw new ArgumentException("Muhtelif fişte borç veya alacaktan yalnız birini girin.");
    // Types 80 and 90 take the opening from debit and credit, so a zero amount passes for them.
    if (type is 80 or 90)
    {
      var (open, tlOpen) = CashRules.Opening(debit, credit, rate);
      return (debit, credit, open, tlOpen);
    }
    if (amount <= 0) throw new ArgumentException("İşlem tutarı sıfırdan büyük olmalıdır.");
    try
    {
      // Types 1, 30, 32, 34 and 70 book to debit. Every other listed type books to credit.
      var debitAmount = type is 1 or 30 or 32 or 34 or 70;
      return debitAmount ? (amount, 0m, amount, checked(amount * rate)) : (0m, amount, amount, checked(amount * rate));
    }
    catch (OverflowException)
    {
      // Overflow in amount times rate comes back as an ArgumentException, like the other input
      // errors.
      throw new ArgumentException("İşlem tutarı hesaplama sınırını aşıyor.");
    }
  }
}

/// <summary>Nakit akış filtresi: periyot, para birimi, ertesi gün çek denetimi ve senet gün sayısı.</summary>
public sealed record CashFlowFilter(string Period = "weekly", string Currency = "TRY", bool CheckNextDay = true, int NoteDays = 3);

/// <summary>Kanal, tarih ve tutarla nakit akış kaydı.</summary>
public sealed record CashFlowEntry(string Channel, DateTime Date, decimal Amount);

/// <summary>Tarih ve türe göre bütçe tahsilat ve ödeme tutarları.</summary>
public sealed record CashFlowBudget(DateTime Date, string Type, decimal Receipt, decimal Payment);

/// <summary>Kredi kartı kimliği, hesap kesim günü ve ödeme gün sayısı.</summary>
public sealed record CashFlowCard(int Id, int ClosingDay, int PaymentDays);
