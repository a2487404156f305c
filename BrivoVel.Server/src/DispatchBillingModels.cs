/*
 * Immutable records and one exception type that carry dispatch billing data between steps: header
 * and line rows held as string-keyed dictionaries, a billing plan that ties a reference to its
 * source dispatch snapshots, a carrier graph pairing dispatches with invoices, and a mutation
 * record holding a change with its row and details.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using BrivoVel.Application;
using System.Threading.RateLimiting;
using Microsoft.SqlServer.TransactSql.ScriptDom;


namespace BrivoVel.Server;


/// <summary>
/// Passing only Version leaves all three flags false.
/// </summary>
internal sealed record InvoiceDeleteInput(string Version, bool Confirmed = false, bool StockWarningConfirmed = false, bool DeleteDispatches = false);
internal sealed class DispatchBatchFailure : Exception {
    internal int Group { get; }
};
/// <summary>
/// Version defaults to an empty string and HasPreviousInvoices to false.
/// </summary>
internal sealed record DispatchBillingSnapshot(Dictionary<string,object?> Header, List<Dictionary<string,object?>> Lines, string Version = "", bool HasPreviousInvoices = false);
/// <summary>
/// Selections may be null. ExemptCode scans every source's lines in order and uses the first whose
/// ID matches; a row with no ID counts as 0, so DispatchSourceId 0 matches it.
/// </summary>
internal sealed record DispatchBillingPlan(DispatchBillingReference Reference, List<DispatchBillingSnapshot> Sources, InvoiceLineInput[]? Selections = null)
{
    /// <summary>
    /// The VAT exemption code of the dispatch line a billed line comes from; empty when none.
    /// </summary>
    internal string ExemptCode(InvoiceLineInput line) => Convert.ToString(Sources.SelectMany(s => s.Lines).FirstOrDefault(l => Convert.ToInt32(l.GetValueOrDefault("ID") ?? 0) == line.DispatchSourceId)?.GetValueOrDefault("KdvMuafiyetKodu")) ?? "";
}
internal sealed record DispatchCarrierInvoice(string Kind, Dictionary<string,object?> Header, List<Dictionary<string,object?>> Lines, List<Dictionary<string,object?>> Dispatches);
internal sealed record DispatchCarrierGraph(List<DispatchBillingSnapshot> Dispatches, List<DispatchCarrierInvoice> Invoices);
/// <summary>
/// PreviousHtml is null unless supplied.
/// </summary>
internal sealed record DispatchMutation(InvoiceDispatchChange Change, Dictionary<string,object?> Row, List<Dictionary<string,object?>> Details, byte[]? PreviousHtml = null);
