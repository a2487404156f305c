/*
 * Checks a submitted material voucher edit before it is used and computes the stock figure shown
 * after a movement. Validate runs its checks in a fixed order and throws an ArgumentException with
 * a Turkish message at the first group that fails: header fields, the transfer target warehouse,
 * numbering and text fields, linked-record ids, duplicate line ids, and then each line in turn.
 * StockDisplayAfter only chooses the sign of a movement from its type and adds it to the previous
 * figure.
 */
using System.Linq;
using System.Text.Json;

namespace BrivoVel.Application;

public static class MaterialVoucherEditing
{
    /// <summary>
    /// Lists the only keys a line's Dimensions map may hold; Validate rejects a line whose map has
    /// any other key.
    /// </summary>
    public static readonly string[] DimensionFields =
    [
        "OlcuL", "OlcuW", "OlcuTh", "OlcuOuthDim", "OlcuIInnDim",
        "OlcuRoll", "OlcuPiech", "OlcuCuttToler", "OlcuScrapRate",
    ];

    /// <summary>
    /// Types 1 to 5 and 11 to 13 add the base quantity and every other type subtracts it. For
    /// example, previous 10 and base 3 give 13 for type 2 and 7 for type 6.
    /// </summary>
    public static decimal StockDisplayAfter(decimal previous, decimal baseQuantity, int type)
        => previous + (type is 1 or 2 or 3 or 4 or 5 or 11 or 12 or 13 ? baseQuantity : -baseQuantity);

    public static void Validate(MaterialVoucherEdit input)
    {
        // Dates before year 1753 are rejected, and Status may only be 0 or 1.
        if (input is null || input.Lines is null ||
            input.Lines.Any(static line => line is null) ||
            input.Id < 0 ||
            input.Date.Year < 1753 ||
            input.Status is < 0 or > 1 ||
            input.WarehouseId <= 0 ||
            string.IsNullOrWhiteSpace(input.Department) ||
            input.Department.Length > 100)
            throw new ArgumentException("Fiş tarihi, durumu, bölüm veya ambar seçimi geçersiz.");

        // The target warehouse is required only when the mode returned for the voucher type has
        // Transfer set.
        if (MaterialVoucherRules.Mode(input.Type).Transfer && input.TargetWarehouseId <= 0)
            throw new ArgumentException("Giriş ambarını seçin.");

        if (string.IsNullOrWhiteSpace(input.Number) || input.Number.Length > 16 ||
            input.NumberMode is not ("manual" or "standard" or "dynamic") ||
            input.DocumentNumber is null || input.DocumentNumber.Length > 16
            || input.SpecialCode is null || input.SpecialCode.Length > 100 ||
            input.Description is null ||
            input.PrivateDescription is null)
            throw new ArgumentException("Fiş numarası, belge numarası veya açıklaması geçersiz.");

        // Zero passes these checks, so only negative ids are rejected.
        if (input.CustomerId < 0
            || input.PersonnelId < 0
            || input.MachineId < 0
            || input.BondedTrackingId < 0
            || input.CarrierId < 0 || input.DriverId < 0)
            throw new ArgumentException("Bağlı kayıt seçimi geçersiz.");

        // Lines with Id 0 are left out of the grouping, so any number of new lines may be sent,
        // but an existing line id may appear only once.
        if (input.Lines.Where(static line => line.Id > 0)
                .GroupBy(static line => line.Id)
                .Any(static group => group.Count() > 1))
            throw new ArgumentException("Aynı fiş kalemi iki kez gönderilemez.");

        foreach (var line in input.Lines)
        {
            if (line.Id < 0 || line.MaterialId <= 0 || line.UnitSequence is < 1 or > 4 ||
                line.CurrencyId <= 0 || line.ExchangeRate < 0 ||
                line.PriceBasis is not ("local" or "currency") ||
                line.Description is null || line.ProjectId < 0 || line.LocationId < 0 ||
                line.TargetLocationId < 0 || line.ImportId < 0 || line.LotId < 0 ||
                line.Certificate is null || line.Batch is null || line.SupplierLot is null ||
                line.ExpiryDate is { Year: < 1753 } ||
                line.CertificateDate is { Year: < 1753 })
            {
                throw new ArgumentException("Malzeme fişi kalemi veya bağlı kayıt seçimi geçersiz.");
            }

            // A null SerialIds is skipped. Otherwise every id must be positive and unique, so [5,
            // 5] fails.
            if (line.SerialIds is not null &&
                (line.SerialIds.Any(static id => id <= 0) ||
                 line.SerialIds.Distinct().Count() != line.SerialIds.Length))
            {
                throw new ArgumentException("Seri seçimi geçersiz veya yinelenmiş.");
            }

            if (line.Dimensions is not null && line.Dimensions.Keys.Any(static key => !DimensionFields.Contains(key)))
                throw new ArgumentException("Ölçü alanı geçersiz.");
            // A positive package detail id also needs a non-empty PackageVersion.
            if (line.PackageDetailId < 0 ||
                (line.PackageDetailId > 0 && string.IsNullOrEmpty(line.PackageVersion)))
                throw new ArgumentException("Paket kalemi sürümü geçersiz.");
        }
    }
}
