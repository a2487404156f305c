/*
 * Maps a cancel or restore action to a target status of 0 or 1, validates the request against
 * document type, status, version and reason, and gives the stock sign for a document.
 */
using System;

namespace BrivoVel.Application;

/// <summary>Fatura iptali/geri alma kuralları.</summary>
public static class InvoiceCancellationRules
{
	const int StatusActive = 0;
	const int StatusCanceled = 1;

	/// <summary>İşlem geçerliyse hedef durumunu döndürür; geçersiz isteği reddeder.</summary>
	public static int Target(string action) => action switch
	{
		"cancel" => StatusCanceled,
		"restore" => StatusActive,
		_ => throw new ArgumentException("Fatura iptal işlemi geçersiz.")
	};

	/// <summary>İptal/geri alma isteğini belge türü, durum, sürüm ve neden açısından doğrular.</summary>
	public static void Validate(int type, int status, InvoiceCancellationInput input)
	{
		// Resolving the target first makes an unknown action fail with ArgumentException before
		// any other check; malformed input raises ArgumentException, while document type and state
		// rules raise CardRuleException.
		var target = Target(input.Action);
		if (input.LegacyRetailStatus is not (null or 0 or 1))
			throw new ArgumentException("Eski perakende durumu geçersiz.");
		if (input.LegacyPartyProjectId < 0)
			throw new ArgumentException("Proje eşlemesi geçersiz.");
		if (type is not (1 or 3 or 4 or 6 or 7 or 8 or 9))
			throw new CardRuleException("Bu belge türü için ilgili belge ekranından işlem yapın.");
		// Status must be 0 or 1 and differ from the target, so cancelling a cancelled invoice or
		// restoring an active one is refused.
		if (status is not (StatusActive or StatusCanceled) || status == target)
			throw new CardRuleException(target == StatusCanceled ? "Fatura zaten iptal edilmiş veya geçersiz durumda." : "Yalnız iptal edilmiş fatura geri alınabilir.");
		if (string.IsNullOrEmpty(input.Version) || input.Version.Length > 128) throw new ArgumentException("Güncel fatura sürümü gerekir.");
		if (target == StatusCanceled && string.IsNullOrWhiteSpace(input.Reason)) throw new ArgumentException("İptal nedeni boş bırakılamaz.");
		// The reason is required only for cancel, but the 2000-character cap applies to restore
		// too.
		if (input.Reason?.Length > 2000) throw new ArgumentException("İptal nedeni en fazla 2000 karakter olabilir.");
	}

	/// <summary>İptal edilmiş belgede 0; diğerlerinde satış belgesi için -1, öteki belgeler için 1.</summary>
	public static int StockDirection(int type, int status) => status == StatusCanceled ? 0 : InvoiceDocumentTypes.Sales(type) ? -1 : 1;
}
