using System;

namespace BrivoVel.Application;

/// <summary>
/// Represents a Torvafen document.
/// </summary>
/// <param name="Id">The document identifier.</param>
/// <param name="Collection">True if this is a collection-related document.</param>
/// <param name="Number">The document number.</param>
/// <param name="DocumentNumber">The full document number.</param>
/// <param name="Reference">External reference.</param>
/// <param name="Date">The document date and time.</param>
/// <param name="Due">The due date for payment.</param>
/// <param name="Customer">The customer code.</param>
/// <param name="CustomerName">The customer name.</param>
/// <param name="Salesperson">The salesperson code.</param>
/// <param name="SalespersonName">The salesperson name.</param>
/// <param name="Description">The document description.</param>
/// <param name="Total">The total amount.</param>
/// <param name="Type">The document type.</param>
/// <param name="Status">The document status.</param>
/// <param name="TransactionType">The transaction type.</param>
/// <param name="Currency">The currency code.</param>
/// <param name="Bank">The bank code.</param>
/// <param name="Account">The account code.</param>
/// <param name="Check">The check/payment reference.</param>
/// <param name="Order">The linked order number.</param>
/// <param name="InvoiceType">The invoice type.</param>
/// <param name="Modified">When the document was last modified.</param>
/// <param name="Lines">The document line items.</param>
public sealed record TorvafenDocument(
    string Id,
    bool Collection,
    string Number,
    string DocumentNumber,
    string Reference,
    DateTime Date,
    DateTime Due,
    string Customer,
    string CustomerName,
    string Salesperson,
    string SalespersonName,
    string Description,
    decimal Total,
    int Type,
    string Status,
    string TransactionType,
    string Currency,
    string Bank,
    string Account,
    string Check,
    string Order,
    string InvoiceType,
    DateTime Modified,
    TorvafenLine[] Lines);
