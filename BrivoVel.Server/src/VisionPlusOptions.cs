/*
 * Settings record: callers must supply Department and WarehouseId, and the other fields default to
 * false, null or an empty Number.
 */
namespace BrivoVel.Server;

internal sealed record VisionPlusOptions (
    string? Department,
    int WarehouseId,
    bool CreateCustomers = false,
    bool CreateMaterials = false,
    Application.GeneratedSalesConfirmations? Confirmations = null,
    string Number = "");
