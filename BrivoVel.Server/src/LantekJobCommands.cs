/*
 * Immutable records carrying the inputs of batch and layout commands; a batch command may nest an
 * optional job edit, and a layout command carries optional cost input.
 */
namespace BrivoVel.Server;

/// <summary>
/// Every member has a default, so callers set only what they need; the nullable totals, the return
/// date and Changed stay null unless given.
/// </summary>
internal sealed record LantekJobEdit(
    decimal Price = 0,
    decimal MonthlyRate = 0,
    int Days = 0,
    decimal? DeferredPrice = null,
    bool Bending = false,
    decimal BendingPrice = 0,
    decimal? BendingTotal = null,
    string BendingDescription = "",
    bool Subcontract = false,
    decimal SubcontractWeight = 0,
    decimal SubcontractPrice = 0,
    decimal? SubcontractTotal = null,
    DateTime? SubcontractReturn = null,
    string[]? Changed = null);

internal sealed record LantekBatchCommand(
    string Scope,
    ImportPoolSelection[] Records,
    bool Confirmed = false,
    int CustomerId = 0,
    int LotId = 0,
    int JobId = 0,
    int MaterialId = 0,
    int WarehouseId = 0,
    string Department = "",
    int ProjectId = 0,
    LantekJobEdit? Edit = null);

/// <summary>
/// Only SubcontractOwnSheet has a default, so every other member, including the nullable Costs,
/// must be supplied.
/// </summary>
internal sealed record LantekLayoutCommand(
    string Scope,
    string Version,
    int MaterialId,
    int ServiceId,
    int ScrapMaterialId,
    int LotId,
    BrivoVel.Application.LantekCostInput? Costs,
    bool SubcontractOwnSheet = false);
