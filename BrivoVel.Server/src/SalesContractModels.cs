/*
 * Declares immutable records with value equality that carry sales contract inputs, and the last
 * two pair a SalesContractCommand with a payload.
 */
using System;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record SalesContractCashCalculation(int Id, string Scope, decimal Amount, decimal Rate, int Currency, string Origin = "list", int Parent = 0, string Lease = null);
internal sealed record SalesContractCashDate(int Id, string Scope, DateTime Date, string Department, string Origin = "list", int Parent = 0, string Lease = null);
/// <summary>
/// Every parameter is optional, so new SalesContractContext() gives Origin "list", Parent 0, Id 0
/// and Lease null, the same trailing defaults the two records above use.
/// </summary>
internal sealed record SalesContractContext(string Origin = "list", int Parent = 0, int Id = 0, string Lease = null);
internal sealed record SalesContractInvoiceSave(SalesContractCommand Source, InvoiceEditInput Document);
internal sealed record SalesContractInvoiceDraft(SalesContractCommand Source, SalesContractInvoiceOptions Options);
