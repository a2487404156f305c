/*
 * Import payload of code-quantity lines plus one Barcode flag that covers the whole set.
 */
namespace BrivoVel.Application;

public sealed record MaterialCountImportLine(
    string Code,
    decimal Quantity);

public sealed record MaterialCountMobileImport(
    bool Barcode,
    MaterialCountImportLine[] Lines);
