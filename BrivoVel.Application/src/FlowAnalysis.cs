/*
 * Immutable positional records for flow analysis output; FlowConsoleResult returns the document
 * and edge lists together with the findings, chains and stages.
 */
namespace BrivoVel.Application;

public sealed record FlowFinding(string Document, string Code, string Severity, string Message);

/// <summary>
/// Chain findings reuse FlowFinding, so each keeps the Document it names.
/// </summary>
public sealed record FlowChain(
    string Id,
    string Customer,
    string CustomerCode,
    DateTime? Date,
    string Status,
    int DocumentCount,
    decimal InvoiceTotal,
    decimal Settled,
    decimal Unverified,
    IReadOnlyList<string> Documents,
    IReadOnlyList<FlowFinding> Findings);

/// <summary>
/// Cancelled and Returns counts sit beside Count and Amount for each stage Key.
/// </summary>
public sealed record FlowStage(string Key, int Count, decimal Amount, int Cancelled, int Returns);

public sealed record FlowConsoleResult(
    IReadOnlyList<FlowDocument> Documents,
    IReadOnlyList<FlowEdge> Edges,
    IReadOnlyList<FlowFinding> Findings,
    IReadOnlyList<FlowChain> Chains,
    IReadOnlyList<FlowStage> Stages);
