/*
 * Immutable date-range filter with an optional salesperson and three status flags, where only
 * untransferred is on by default.
 */
using System;

namespace BrivoVel.Server
{
    internal sealed record MobileCollectionFilter(DateTime From, DateTime To, string Salesperson = null, 
                                                  bool Untransferred = true, bool Transferred = false, bool Cancelled = false);
}
