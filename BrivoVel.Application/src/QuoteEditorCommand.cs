/*
 * Record bundling a quote draft with an action string and its optional, defaulted parameters.
 */
namespace BrivoVel.Application;

public sealed record QuoteEditorCommand(
    QuoteEditorInput Draft,
    string Action,
    int LineIndex = 0,
    decimal[]? Values = null,
    decimal TargetPrice = 0m,
    int DiscountSlot = 0,
    bool TargetVatIncluded = false,
    bool Confirmed = false);
