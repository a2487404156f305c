namespace BrivoVel.Application;

using System;
using System.Collections.Generic;

/// <summary>
/// Cari kart zorunlu ayar/kural reddi. HTTP durumu Status'tan gelir (varsayılan 400);
/// Warnings ek uyarı listesini taşır.
/// </summary>
public sealed class CardRuleException : Exception
{
    /// <summary>
    /// Warnings is never null, because a null argument becomes an empty list. Status defaults to
    /// 400.
    /// </summary>
    public CardRuleException(string message, int status = 400, IReadOnlyList<string>? warnings = null) : base(message)
    {
        Status = status;
        Warnings = warnings ?? [];
    }
    public int Status { get; }
    public IReadOnlyList<string> Warnings { get; }
}
