/*
 * Describes one packing write for an export: package fields plus the quantities given for
 * individual detail lines in Items.
 */
namespace BrivoVel.Server;

internal sealed record ExportPackingWrite(
    string Scope,
    string Version,
    int Id,
    int PackageNumber,
    string PackageWeight,
    string PackageDescription,
    string Container,
    string Batch,
    DateTime? ProductionDate,
    DateTime? ExpiryDate,
    bool Separate,
    ExportPackingItem[] Items)
{
}

/// <summary>
/// Links a quantity to a detail line by DetailId; Quantity is kept as text.
/// </summary>
internal sealed record ExportPackingItem(
    int DetailId,
    string Quantity)
{
}
