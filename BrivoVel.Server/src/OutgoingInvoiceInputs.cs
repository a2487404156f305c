/*
 * Immutable records that carry the inputs for listing, sending, reconciling and designer
 * operations on outgoing invoices, with defaults filling any omitted optional values.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using BrivoVel.Server;
using BrivoVel.Shared;

namespace BrivoVel.Server;

/// <summary>
/// Omitted values give the first page of 50 rows, sorted ascending by "Tarih", with sent invoices
/// excluded.
/// </summary>
internal sealed record OutgoingInvoiceRequest(int Page = 1, int PageSize = 50, string Sort = "Tarih", bool Descending = false, string? Search = null, string? Filters = null, bool IncludeSent = false);

/// <summary>
/// Options may be null, and all three flags default to false.
/// </summary>
internal sealed record OutgoingSendInput(int Id, bool Asset, string Version, OutgoingOptions? Options = null, bool Sign = false, bool SignOnly = false, bool Automatic = false);

/// <summary>
/// Confirmed stays false unless set.
/// </summary>
internal sealed record OutgoingReconcileInput(int Id, bool Asset, string State, string Reference, bool Confirmed = false);

internal sealed record OutgoingDesignerOpenInput(OutgoingDocumentInput Document);

internal sealed record OutgoingDesignerSaveInput(Guid SessionId);
