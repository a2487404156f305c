/*
 * Immutable records: a cancellation posting groups movement and plan arrays with an optional
 * settlement and party posting.
 */
namespace BrivoVel.Server;

internal sealed record CancellationPosting(
    CancellationMovement[] Movements,
    CancellationPlan[] Plans,
    BrivoVel.Application.InvoiceSettlementInput? Settlement = null,
    BrivoVel.Server.CancellationPartyPosting? Party = null);

/// <summary>
/// Cross-company invoice transfer request; every flag defaults to false and must be passed
/// explicitly to be set.
/// </summary>
internal sealed record InvoiceCompanyTransfer(int TargetCompanyId, bool Cross, string Version = "",
    bool Confirmed = false, bool AllowMissingCustomer = false, bool AllowMissingMaterials = false,
    bool SameCompanyConfirmed = false, bool AllowWithoutLots = false);
