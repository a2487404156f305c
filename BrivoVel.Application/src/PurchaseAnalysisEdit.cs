/*
 * Immutable record for one edited purchase analysis line. It holds the line's Id and Version, its
 * quantity, prices, VAT and margin, and optional discounts and unit details.
 */
using System;

namespace BrivoVel.Application;

/// <summary>
/// Record equality compares the Discounts array by reference, so two edits with equal discount
/// values in different arrays are unequal.
/// </summary>
public sealed record PurchaseAnalysisEdit(
    int Id,
    string Version,
    decimal Quantity = 0m,
    decimal Purchase = 0,
    decimal Sales = 0,
    decimal PurchaseVat = 0m,
    decimal SalesVat = 0m,
    decimal Margin = 0m,
    string Changed = "Quantity",
    decimal[] Discounts = null,
    decimal? Vat = default,
    int? UnitSequence = default,
    string UnitName = null);
