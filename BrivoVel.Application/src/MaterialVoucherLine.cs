using System;
using System.Collections.Generic;

namespace BrivoVel.Application
{
	/// <summary>
	/// Represents a line of a material voucher.
	/// </summary>
	public sealed record MaterialVoucherLine(
		int Id,
		int MaterialId,
		decimal Quantity,
		int UnitSequence = 1,
		decimal UnitPrice = 0,
		int CurrencyId = 1,
		decimal ExchangeRate = 1,
		decimal CurrencyPrice = 0,
		string PriceBasis = "local",
		string Description = "",
		int ProjectId = 0,
		int LocationId = 0,
		int TargetLocationId = 0,
		int ImportId = 0,
		int LotId = 0,
		string Certificate = "",
		DateTime? CertificateDate = null,
		string Batch = "",
		DateTime? ExpiryDate = null,
		string SupplierLot = "",
		int[]? SerialIds = null,
		Dictionary<string, decimal>? Dimensions = null,
		int PackageDetailId = 0,
		string PackageVersion = "",
		decimal? UnitFactor = null,
		int SourceDetailId = 0,
		int CopySourceVoucherId = 0,
		string CopySourceVersion = "",
		int CopySourceDetailId = 0,
		bool CalculateFromMeasurements = false
	);
}
