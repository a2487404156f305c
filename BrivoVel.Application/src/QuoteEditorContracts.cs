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
    bool PreserveStoredCurrency = false, bool CalculateFromMeasurements = false, string AmountEntry = "", decimal EnteredAmount = 0, int CopyLineId = 0)
{
    /// <summary>The stored line of the quote being edited that this line stands for (0 for a new line).</summary>
    public int Key => Value.Id;
    /// <summary>The stored line this line comes from: its own, else the line of the copied quote.</summary>
    public int LineId => Value.Id > 0 ? Value.Id : CopyLineId;
}
