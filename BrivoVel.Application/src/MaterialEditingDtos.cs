/*
 * Two positional records carrying a material voucher's edit data and a version-and-scope command.
 */
namespace BrivoVel.Application;

/// <summary>
/// The trailing confirmation flags default to false and the approval string to null, so callers may
/// omit them.
/// </summary>
public sealed record MaterialVoucherEdit(
    int Id,
    int Type,
    string Version,
    string Scope,
    string Number,
    DateTime Date,
    string Department,
    int WarehouseId,
    int TargetWarehouseId,
    int Status,
    bool? Hidden,
    string DocumentNumber,
    string SpecialCode,
    string Description,
    string PrivateDescription,
    int CustomerId,
    int PersonnelId,
    int MachineId,
    bool BondedTransfer,
    int BondedTrackingId,
    bool Electronic,
    int CarrierId,
    int DriverId,
    bool CreateLots,
    string NumberMode,
    int NumberTemplateId,
    MaterialVoucherLine[] Lines,
    bool StockWarningConfirmed = false,
    bool ProductionConfirmed = false,
    string? ElectronicDispatchNumberApproval = null);

/// <summary>
/// Confirmed defaults to false when omitted.
/// </summary>
public sealed record MaterialVoucherCommand(
    string Version,
    string Scope,
    bool Confirmed = false);
