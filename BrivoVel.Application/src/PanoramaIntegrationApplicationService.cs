/*
 * Immutable records describe Panorama imports, with every import option flag defaulting to true.
 */
namespace BrivoVel.Application;

public sealed record PanoramaImportOptions(
    bool CreateMaterials = true,
    bool CreateCustomers = true,
    bool CreatePaymentTerms = true,
    bool DefaultPos = true,
    bool CustomerPaymentTerm = true);

public sealed record PanoramaIncomingLine(
    string MaterialCode,
    string MaterialName,
    string Unit,
    int UnitSequence,
    decimal Factor,
    decimal Quantity,
    decimal Price,
    decimal Vat,
    decimal[] Discounts,
    string Depot,
    int PaymentDays,
    string? PaymentCode = null);

/// <summary>
/// Pairs an incoming line with the depot it should go to, keeping the line's own Depot alongside.
/// </summary>
public sealed record PanoramaWarehouseLine(
    PanoramaIncomingLine Line,
    string TargetDepot);
