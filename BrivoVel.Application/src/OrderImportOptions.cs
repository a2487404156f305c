/*
 * Carries the settings of an order import as one immutable record.
 */
using System;

namespace BrivoVel.Application;

/// <summary>
/// Every parameter has a default: zero IDs, empty strings, default dates, AutoNumber on and
/// LineLimit 25; the nullable strings start empty, not null.
/// </summary>
public sealed record OrderImportOptions(
    int CustomerId = 0,
    int SalespersonId = 0,
    int WarehouseId = 0,
    string Department = "",
    DateTime Date = default,
    DateTime DeliveryDate = default,
    string? DocumentNumber = "",
    string? Description = "",
    string Payment = "",
    bool MaterialPayment = false,
    bool AutoNumber = true,
    bool ErpPrice = false,
    bool Conditions = false,
    bool Approval = false,
    string? ExcludedCategories = "",
    int LineLimit = 25,
    bool Pool = false,
    int PoolType = 0,
    int ProjectId = 0);
