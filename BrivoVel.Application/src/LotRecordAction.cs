/*
 * Carries version and scope for a lot record action, unconfirmed unless stated.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Application
{
    public sealed record LotRecordAction(
        string Version,
        string Scope,
        bool Confirmed = false);
}
