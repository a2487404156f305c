/*
 * Holds the data for saving one order as a positional record: header fields, the customer,
 * warehouse and salesperson ids, the order lines, and optional settings that take their default
 * values when the caller omits them.
 */
using System;

namespace BrivoVel.Application;

/// <summary>
/// Every parameter up to Lines must be passed. Hidden is nullable but has no default, so callers
/// may pass null explicitly.
/// </summary>
public sealed record OrderSaveInput(
    Guid RequestId,
    string Scope,
    string Kind,
    string Number,
    DateTime Date,
    DateTime DeliveryDate,
    int CustomerId,
    string Department,
    int WarehouseId,
    int SalespersonId,
    string DocumentNumber,
    string SpecialCode,
    string AuthorizationCode,
    string Description,
    string PrivateDescription,
    bool? Hidden,
    OrderLineInput[] Lines,
    bool VatIncluded = false,
    string NumberingMode = "manual",
    int NumberTemplateId = 0,
    int ShippingBranchId = 0,
    bool PaymentPlanned = false,
    DateTime? PlannedPaymentDate = null,
    int Id = 0,
    string Version = "",
    int CopyFromId = 0,
    string CopyVersion = "",
    int[]? RemovedLineIds = null,
    int Status = 0,
    InvoiceCurrency? Currency = null,
    bool MobileApproval = false,
    bool? ForeignTrade = null,
    int? ExportId = null,
    int? ImportId = null,
    DocumentAttachmentInput[]? Attachments = null);
