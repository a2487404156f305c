/*
 * Declares three immutable request records for a dekont: a full save with header fields and lines,
 * a command naming one by id, version and scope, and a single boolean flag update. Record equality
 * compares Lines by list reference, not contents.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Server
{
    internal sealed record DekontSave(
        int Id,
        string Version,
        string? Scope,
        string? Number,
        string? NumberMode,
        int NumberTemplateId,
        DateTime Date,
        string? Department,
        int Status,
        string? DocumentNumber,
        string? SpecialCode,
        string? Description,
        string? PrivateDescription,
        bool? Hidden,
        bool AccountingMarked,
        bool InvoiceRecord,
        bool WarehouseTransfer,
        int WarehouseTrackingId,
        List<DekontLine> Lines);
    /// <summary>
    /// Callers may pass only Id, Version and Scope, since Confirmed defaults to false and
    /// PostingVersion to an empty string. Version is nullable here, unlike in the other two
    /// records.
    /// </summary>
    internal sealed record DekontCommand(
        int Id,
        string? Version,
        string? Scope,
        bool Confirmed = false,
        string? PostingVersion = "");
    /// <summary>
    /// Field names the flag to set as plain text, and Value is its new state.
    /// </summary>
    internal sealed record DekontFlag(
        int Id,
        string Version,
        string? Scope,
        string Field,
        bool Value);
}
