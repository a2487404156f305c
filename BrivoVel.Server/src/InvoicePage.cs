//--------------------------------------------------
// Record: InvoicePage
//--------------------------------------------------
using System.Collections.Generic;

namespace BrivoVel.Server;

/// <summary>
/// Immutable records carry invoice data: one page of rows as string-keyed dictionaries with an
/// integer total, demo flag, untyped totals and capabilities, currency rows, unavailable field
/// names and optional period counts, plus a single record's description, details, HTML and HTML
/// URL.
/// </summary>
internal sealed record InvoicePage(
    IReadOnlyList<Dictionary<string, object?>> Items,
    int Total,
    bool Demo,
    object? Totals,
    IReadOnlyList<Dictionary<string, object?>> Currencies,
    IReadOnlyList<string> UnavailableFields,
    object? Capabilities,
    IReadOnlyList<Dictionary<string, object?>>? PeriodCounts = null);

//--------------------------------------------------
// Record: InvoiceRecordDetail
//--------------------------------------------------
internal sealed record InvoiceRecordDetail(
    string? Description,
    string? Details,
    string? Html,
    string? HtmlUrl);
