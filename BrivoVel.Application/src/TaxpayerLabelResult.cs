namespace BrivoVel.Application;

/// <summary>
/// The result of a taxpayer lookup: whether it is registered, its cross references and
/// a display label.
/// </summary>
public sealed record TaxpayerLabelResult(
    bool Registered,
    string? Pk,
    string? Gb,
    string? Description);
