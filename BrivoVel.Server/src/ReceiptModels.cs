/*
 * Immutable positional records that carry receipt request parameters and the intermediate data
 * used while producing a receipt; they hold values only and define no behavior.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Server
{
    internal sealed record ReceiptInput(int Id, string Version = "", bool Update = false);

    /// <summary>
    /// Record equality compares the dictionaries and byte array by reference, so copies with equal
    /// contents are unequal.
    /// </summary>
    internal sealed record ReceiptWork
    (
        Dictionary<string, object?> Header,
        Dictionary<string, object?> Company,
        Dictionary<string, object?> Customer,
        Dictionary<string, object?> Snapshot,
        string Version,
        string Uuid,
        string Number,
        int DocumentId,
        int AdisyonId,
        byte[] Xml
    );

    /// <summary>
    /// Formats defaults to null, so readers must handle its absence.
    /// </summary>
    internal sealed record ReceiptFileInput(int Id, string Version, string[]? Formats = null);

    internal sealed record ReceiptState(int Id, string Version, string Action);

    internal sealed record ReceiptMarker(int Id, string Version, bool Sent);

    internal sealed record ReceiptCancel(int Id, string Version, string Explanation, DateOnly Date);
}
