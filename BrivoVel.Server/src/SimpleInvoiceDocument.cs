/*
 * Carries an invoice's header values and its resolved lines as one immutable value; record
 * equality compares Lines by array reference, not by contents.
 */
using System;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace BrivoVel.Server;

/// <summary>
/// Optional members default to zero ids, Type 8, both numbering flags off and the duplicate-number
/// check on.
/// </summary>
internal sealed record SimpleInvoiceDocument(
    string Number,
    string Reference,
    DateTime Date,
    DateTime Due,
    string Description,
    int Currency,
    decimal Rate,
    SimpleInvoiceResolvedLine[] Lines,
    string AuditTitle,
    short Type = 8,
    int PaymentId = 0,
    int SalespersonId = 0,
    int ProjectId = 0,
    bool NumberPerCustomer = false,
    int CustomerBranchId = 0,
    bool NumberPerDate = false,
    bool CheckDuplicateNumber = true);
