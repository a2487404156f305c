/*
 * Immutable records describing service maintenance billing and issuing requests, the line
 * selections both share, and a billing plan.
 */
using System.Security.Claims;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Only LineId is required; a selection without serials, lot or project leaves them null or zero.
/// </summary>
internal sealed record ServiceMaintenanceSelection(int LineId, int[] SerialIds = null, int LotId = 0, int ProjectId = 0);

internal sealed record ServiceMaintenanceBill(int Id, string Version, string Scope, DateTime? Date = null, int ServiceId = 0, int[] PeriodIds = null, bool RepeatConfirmed = false, GeneratedSalesConfirmations Confirmations = null, ServiceMaintenanceSelection[] Selections = null);

/// <summary>
/// Unlike the bill, Date, Department and WarehouseId have no defaults and must be supplied.
/// </summary>
internal sealed record ServiceMaintenanceIssue(int Id, string Version, string Scope, DateTime? Date, string Department, int WarehouseId, string Number = null, bool StockWarningConfirmed = false, GeneratedSalesConfirmations Confirmations = null, ServiceMaintenanceSelection[] Selections = null);

/// <summary>
/// Lines, LineIds and PeriodIds are separate arrays; nothing here ties their lengths together.
/// </summary>
internal sealed record ServiceMaintenanceBillingPlan(int Customer, string Number, string Description, InvoiceLineInput[] Lines, int[] LineIds, int[] PeriodIds, Dictionary<string, object> Header);
