using System;

namespace BrivoVel.Application;

/// <summary>
/// Fatura vergi raporunun ana grid satırı.
/// </summary>
public sealed record InvoiceTaxDocument(
    string Source,
    int Id,
    int Type,
    DateTime Date,
    string Number,
    string Customer,
    string TaxNumber,
    decimal? Net,
    decimal? Vat,
    decimal? Withholding,
    decimal? Total,
    string Material,
    decimal? Quantity,
    string Unit,
    string Description);

/// <summary>
/// Fatura vergi alt grid satırı.
/// </summary>
public sealed record InvoiceTaxLine(
    int Type,
    decimal? Net,
    decimal? Vat,
    decimal? Rate,
    bool Hidden,
    int? Direction,
    bool PassengerExpense);

/// <summary>
/// Grid sütun tanımı.
/// </summary>
public sealed record InvoiceTaxColumn(
    string Field,
    string Title,
    bool Numeric = false,
    int Width = 170);
