/*
 * Holds a user's ERP preferences as an immutable record. It has positional flags with defaults,
 * plus init-only settings for menus, reminders, production, the inflation period, report filters
 * and dealer integration.
 */
using System.Text.Json;
using BrivoVel.Application.PreAccounting;

namespace BrivoVel.Application;

/// <summary>ERP user preferences.</summary>
public sealed record ErpPreferences(
    bool SaveGridLayout = true,
    bool ShowClock = false,
    bool Discount1 = true,
    bool Discount2 = true,
    bool Discount3 = true,
    bool Discount4 = true,
    bool Discount5 = true,
    bool Discount6 = true,
    bool MaterialTreeVisible = true,
    BalanceOptions? Balance = null,
    bool SalesPriceVatIncluded = false,
    bool PurchasePriceVatIncluded = false,
    RapidEntryPreferences? RapidEntry = null)
{
    /// <summary>
    /// Discount numbers outside 1 to 6 count as visible.
    /// </summary>
    public bool DiscountVisible(int number) => number switch
    {
        1 => Discount1,
        2 => Discount2,
        3 => Discount3,
        4 => Discount4,
        5 => Discount5,
        6 => Discount6,
        _ => true
    };

    /// <summary>
    /// This property and the other collection and object properties below have no initializer. They
    /// stay null unless an object initializer or a with expression sets them.
    /// </summary>
    public IReadOnlyList<BandMenuPreference> BandMenu { get; init; }

    public bool InvoiceSplitPayments { get; init; }

    public IReadOnlyDictionary<string, ReminderPreference> ReminderStates { get; init; }

    public bool? ProductionAdvancedRecipes { get; init; }

    public bool ProductionDocumentPreview { get; init; }

    /// <summary>
    /// The inflation period and category strings default to empty rather than null.
    /// </summary>
    public string InflationYear { get; init; } = "";

    public string InflationMonth { get; init; } = "";

    public string BrasarelCategory { get; init; } = "";

    public IReadOnlyDictionary<string, JsonElement> ReportFilterMemory { get; init; }

    public DealerIntegrationPreferences DealerIntegration { get; init; }
}

/// <summary>
/// Rapid entry defaults to preview on, right-side preview off, search not reset and an empty
/// warehouse.
/// </summary>
public sealed record RapidEntryPreferences(
    bool Preview = true,
    bool PreviewRight = false,
    bool ResetSearch = false,
    string Warehouse = "");

/// <summary>One reminder window remembered by the user ("don't show until" or
/// "closed").</summary>
public sealed record ReminderPreference(DateTime? Until = null, bool Closed = false);
