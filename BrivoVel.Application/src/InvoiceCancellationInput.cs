using System.Diagnostics.CodeAnalysis;

namespace BrivoVel.Application;

/// <summary>Fatura iptal/geri al isteği.</summary>
[ExcludeFromCodeCoverage(Justification = "Taşıyıcı kayıt; davranışı kural sınıflarında ve yetki testlerinde kapsanır.")]
public sealed record InvoiceCancellationInput(
	string Action,
	string Version,
	string? Reason = null,
	bool StockWarningConfirmed = false,
	bool RiskLimitConfirmed = false,
	int? LegacyPartyProjectId = null,
	int? LegacyRetailStatus = null);
