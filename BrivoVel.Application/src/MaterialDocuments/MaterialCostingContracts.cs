
/*
 * Defines the input, the summary counters, the progress messages and the result records of a
 * material costing update. It also defines a data class that bundles the documents, materials and
 * warehouses the update needs, along with delegates for loading and reading more data. Every data
 * member is required, so it must be set when the object is created.
 */
namespace BrivoVel.Application.MaterialDocuments;

/// <summary>Maliyet guncelleme girdisi.</summary>
public sealed record MaterialCostingInput(
    DateTime From,
    DateTime To,
    int Method = 0,
    bool SkipPosted = true
);

/// <summary>Maliyet guncelleme ozeti.</summary>
public sealed record MaterialCostingSummary(
    int Total,
    int Updated,
    int SkippedPosted,
    int SkippedCancelled,
    int SkippedBonded,
    int UpdatedProduction,
    int UncostedProduction,
    int Errors
);

/// <summary>Maliyet guncelleme progress mesaji.</summary>
public sealed record MaterialCostingProgress(
    int Percent,
    string Message,
    string Kind,
    bool LogOnly,
    bool Bold
);

/// <summary>Maliyet guncelleme sonucu.</summary>
public sealed record MaterialCostingResult(
    MaterialCostingSummary Summary,
    string? Message,
    IReadOnlyList<MalzemeFisleri> Headers,
    IReadOnlyList<BelgeDetaylari> Lines,
    IReadOnlyList<MaterialCostingProgress> Progress
);

public sealed record MaterialCostingWarehouse(int ID, string AmbarKodu, string SirketKodu);

/// <summary>Maliyet guncelleme icin gereken veri girdileri.</summary>
public sealed class MaterialCostingData
{
    public required List<MalzemeFisleri> MalzemeFisleri { get; init; }
    public required List<Malzeme> Malzemeler { get; init; }
    public required List<MaterialCostingWarehouse> MalzemeAmbarlari { get; init; }
    public required HashSet<int> InitialIds { get; init; }
    /// <summary>
    /// Keyed by an int id, with a list of detail lines as each value, so a missing key is distinct
    /// from a key holding an empty list.
    /// </summary>
    public required Dictionary<int, List<BelgeDetaylari>> InitialDetails { get; init; }
    public required Func<int, List<BelgeDetaylari>> LoadDetails { get; init; }
    /// <summary>
    /// Takes a whole collection of ids and a date in one call, unlike LoadDetails, which takes a
    /// single id, and returns a list of detail lines.
    /// </summary>
    public required Func<IReadOnlyCollection<int>, DateTime, List<BelgeDetaylari>> LoadMovements { get; init; }
    /// <summary>
    /// Returns a decimal cost computed from an int, a date and two strings, all supplied by the
    /// caller.
    /// </summary>
    public required Func<int, DateTime, string, string, decimal> ReadCost { get; init; }
    /// <summary>
    /// Takes only an int and returns nothing, so any effect happens inside the supplied delegate.
    /// </summary>
    public required Action<int> DemandHeader { get; init; }
}
