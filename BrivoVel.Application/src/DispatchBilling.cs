/*
 * Classifies dispatch type codes into price kinds and stock directions, and computes dispatch
 * amounts by reusing the invoice calculation. Calculate rejects incomplete or already-linked input
 * first. CalculationInput then rewrites the type and kind by direction, so
 * InvoiceCalculations.Calculate runs on the dispatch document unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BrivoVel.Contracts;
namespace BrivoVel.Application;
public sealed record DispatchBillingReference(string Kind, DispatchBillingSource[] Sources, bool Partial = false);
public sealed record DispatchBatchInput(InvoiceEditInput[] Invoices, bool Confirmed = false);
public sealed record DispatchBillingPreviewInput(int[] Ids);
public sealed record DispatchCarrierInput(DispatchBillingReference Dispatches, Dictionary<int, string> Invoices, string Scope, InvoiceTransport Transport, bool Confirmed = false);
public static class DispatchCalculations
{
/// <summary>
/// True for exactly the six types that PriceKind and Direction accept; any other code returns false
/// instead of throwing.
/// </summary>
public static bool Editable(int type) => type == (int)Dispatch.Purchase || type == (int)Dispatch.Sale || type == (int)Dispatch.ConsignmentPurchase || type == (int)Dispatch.ConsignmentSale || type == (int)Dispatch.Return || type == (int)Dispatch.ConsignmentReturn;
public static string PriceKind(int type) => type switch { (int)Dispatch.Purchase or (int)Dispatch.ConsignmentPurchase => "purchases", (int)Dispatch.Sale or (int)Dispatch.ConsignmentSale or (int)Dispatch.Return or (int)Dispatch.ConsignmentReturn => "sales", _ => throw new ArgumentException("İrsaliye fiyat türü geçersiz.") };
/// <summary>
/// Unlisted types throw, so call Editable first when the type is not known to be valid.
/// </summary>
public static int Direction(int type) => type switch { (int)Dispatch.Purchase or (int)Dispatch.Sale => 1, (int)Dispatch.ConsignmentPurchase or (int)Dispatch.ConsignmentSale or (int)Dispatch.Return or (int)Dispatch.ConsignmentReturn => -1, _ => throw new ArgumentException("İrsaliye türünün özel stok akışı henüz desteklenmiyor.") };
/// <summary>
/// The direction, not the price kind, picks the invoice type. ConsignmentPurchase has direction -1,
/// so it is calculated as a SalesInvoice with kind "sales".
/// </summary>
public static InvoiceEditInput CalculationInput(InvoiceEditInput input) { var direction = Direction(input.Type); return input with { Type = direction == 1 ? (int)Invoice.PurchaseInvoice : (int)Invoice.SalesInvoice, Kind = direction == 1 ? "purchases" : "sales" }; }
public static InvoiceAmounts Calculate(DispatchEditInput input)
{
if (input?.Document is null || input.Document.Lines is null || input.Document.Lines.Any(l => l is null)) throw new ArgumentException("İrsaliye ve kalem girdisi eksik.");
// Only a fresh dispatch is calculated. Input is rejected if it has any incoming, change,
// settlement, electronic or billing context, a line with a dispatch source, or a date before 1900.
if (input.DispatchDate.Year < 1900 || input.Document.Incoming is not null || input.Document.DispatchChange is not null || input.Document.Settlement is not null || input.Document.ElectronicInfo is not null || input.Document.DispatchBilling is not null || input.Document.Lines?.Any(l => l.DispatchSourceId != 0) == true) throw new ArgumentException("İrsaliye sevk tarihi veya kayıt bağlamı geçersiz.");
return InvoiceCalculations.Calculate(CalculationInput(input.Document));
}
}
