/*
 * Immutable records describe an invoice import plan: source rows resolved against customer,
 * material and other identifiers, gathered into dated invoice groups, plus diagnostics and a
 * stamp.
 */
using System;
using System.Collections.Generic;
namespace BrivoVel.Server;
/// <summary>
/// SerialLabels defaults to null when omitted, so readers must check it before enumerating.
/// </summary>
internal sealed record FileInvoiceResolved( BrivoVel.Application.FileInvoiceRow Source, Dictionary<string,object> Customer, int BranchId, Dictionary<string,object> Material, int SalespersonId, int WarehouseId, string Status, string[] SerialLabels=null, string LotLabel="" );
internal sealed record FileInvoiceGroup( FileInvoiceResolved[] Lines, string Number, string Document, DateTime Date, DateTime Due, int CustomerId, int BranchId, int SalespersonId, bool Existing );
internal sealed record FileInvoicePlan( FileInvoiceResolved[] Lines, FileInvoiceGroup[] Groups, string[] Diagnostics, string Stamp );
