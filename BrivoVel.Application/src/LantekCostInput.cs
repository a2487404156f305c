/*
 * Carries the decimal weight, sheet, work, scrap, subcontract and bending cost inputs; PerSheet
 * defaults to false.
 */
namespace BrivoVel.Application;

public sealed record LantekCostInput(
    decimal Weight,
    decimal UserWeight,
    decimal Sheets,
    decimal SheetPrice,
    decimal WorkQuantity,
    decimal WorkPrice,
    decimal ScrapQuantity,
    decimal ScrapPrice,
    decimal Subcontract,
    decimal Bending,
    bool PerSheet = false);
