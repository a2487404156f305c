namespace BrivoVel.Application;

/// <summary>Şirket bazlı fatura giriş kuralları.</summary>
public static class InvoiceCompanyRules
{
	/// <summary>Tevkifat varsa sınır altı onayı olmadan girilmez (409 olarak bildirilir).</summary>
	public static void WithholdingThreshold(InvoiceEditInput input, InvoiceAmounts amounts, decimal limit)
	{
		// Only a strictly lower gross requires confirmation. With limit 1000, a gross of exactly
		// 1000 passes, and zero withholding never asks.
		if (amounts.Withholding > 0 && amounts.Net + amounts.Tax + amounts.Withholding < limit && !input.WithholdingBelowLimitConfirmed)
			throw new CardRuleException("Tevkifat sınırının altındaki işlem için kullanıcı onayı gerekiyor.");
	}
}
