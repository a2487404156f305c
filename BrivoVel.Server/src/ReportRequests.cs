/*
 * Immutable request records that each carry a ReportPrintFilter plus the extra inputs for one
 * report operation, with value equality from being records.
 */
using System;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record ReportBatchOutputRequest(ReportPrintFilter Filter, int[] DocumentIds);

internal sealed record ReportDesignRequest(ReportPrintFilter Filter, string? Name = null, bool New = false);

internal sealed record ReportRenameRequest(ReportPrintFilter Filter, string Name, string CurrentName);

/// <summary>
/// When no format is given, Format defaults to "pdf".
/// </summary>
internal sealed record ReportMailRequest(
    ReportPrintFilter Filter,
    Guid RequestId,
    string Recipients,
    string Subject,
    string Body,
    string Format = "pdf");
