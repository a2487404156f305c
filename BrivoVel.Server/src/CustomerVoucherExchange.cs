/*
 * Immutable positional record of three ids, a date and two flags.
 */
using System;

namespace BrivoVel.Server
{
    internal sealed record CustomerVoucherExchange(int Id, int CustomerId, int CurrencyId, DateTime Date, bool Hidden, bool Buy);
}
