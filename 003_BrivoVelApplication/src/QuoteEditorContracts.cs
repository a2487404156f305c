namespace BrivoVel.Application;

public sealed record QuoteMode(string Kind, short Type, string Program, string Name)
{
    /// <summary>
    /// "sales" uses program 2-2-4, the same as QuoteContractRules.Program. Any other kind throws.
    /// </summary>
    public static QuoteMode Get(string kind) => kind switch
    {
        "sales" => new(kind, 2, "2-2-4", "Verilen Teklif"),
        "purchases" => new(kind, 1, "3-2-4", "Alınan Teklif"),
        _ => throw new ArgumentException("Teklif modu geçersiz.")
    };
}
/// <summary>
/// Only Value is required. The rest default to zero, empty or false.
/// </summary>
public sealed record QuoteEditorLine(OrderLineInput Value, int WarehouseId = 0, int SerialId = 0, int VariantId = 0,
    string VariantBarcode = "", int WorkId = 0, int PackageDetailId = 0, string PackageVersion = "", bool SerialMissingConfirmed = false,
    bool PreserveStoredCurrency = false, bool CalculateFromMeasurements = false, string AmountEntry = "", decimal EnteredAmount = 0, int CopyLineId = 0);
