using System;

namespace BrivoVel.Server;

// The request shapes the endpoints accept, declared once and shared
// rather than redeclaring each inline on every endpoint lambda.
internal sealed record IncomingFileInput(int Id, bool Refresh = false);

/// <summary>
/// Nothing here requires From to come before To.
/// </summary>
internal sealed record IncomingSyncInput(DateOnly From, DateOnly To);

internal sealed record IncomingBundleInput(int[] Ids, string? Format);

// `Confirmed` is false unless the caller sends true.
internal sealed record IncomingReconcileInput(
    int Id, string Version, int OperationId, string Response, string VerificationNote,
    bool Confirmed = false);

internal sealed record IncomingResponseInput(
    int Id, string Version, string Response, string Explanation);

/// <summary>
/// Omitted Fingerprint and Note become empty strings, but an explicit null still arrives as null.
/// An omitted CustomerId is 0.
/// </summary>
internal sealed record IncomingReturnInput(
    int Id, string Version, int CustomerId = 0, int[]? MaterialIds = null,
    string? Fingerprint = "", string? Note = "", bool Approve = false);
