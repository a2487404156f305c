/*
 * Immutable records for dispatch requests: a send input with optional settings, which the status,
 * print and designer inputs each wrap as Document.
 */
using System;

namespace BrivoVel.Server
{
    /// <summary>
    /// Left at defaults, a send goes out immediately as one copy, with no retry.
    /// </summary>
    internal sealed record DispatchSendOptions(bool DispatchNow = true, bool ProducerCode = false, int Copies = 1, bool Retry = false);

    internal sealed record DispatchSendInput(int Id, string Version = "", DispatchSendOptions? Options = null, int CompanyId = 0);

    internal sealed record DispatchStatusInput(DispatchSendInput Document, bool Sent);

    internal sealed record DispatchPrintInput(DispatchSendInput Document, Guid Token, bool Matbu = false);

    internal sealed record DispatchDesignerInput(DispatchSendInput Document);
}
