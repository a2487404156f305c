/*
 * Recomputes each quote's GerceklesenMiktar in the transaction: stored linked-line quantities come
 * off, incoming quantities for those lines go back on.
 */
using System.Security.Claims;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;
internal sealed partial class OrderSaveStore
{
    async Task ApplyQuote(Microsoft.Data.SqlClient.SqlTransaction t, OrderGraph graph, OrderSaveInput? input, CancellationToken ct)
    { foreach (var quote in graph.Quotes)
        { var linked = graph.Lines.Where(l => N(l, "TeklifDetayId") == N(quote, "ID")).ToArray();
            var before = N(quote, "GerceklesenMiktar");
            var restored = input is null ? 0 : input.Lines.Where(l => linked.Any(previous => N(previous, "ID") == l.Id)).Sum(l => l.Quantity);
            if (before <= 0 && restored == 0) continue;
            // Example: before 10, linked Miktar 4, restored 6 gives max(0, 6) + 6 = 12; a
            // non-positive before is kept as is.
            var accepted = (before > 0 ? Math.Max(0, before - linked.Sum(l => N(l, "Miktar"))) : before) + restored;
            await Write(t, "TeklifDetaylari", "ID", new() { ["GerceklesenMiktar"] = accepted }, ct, false, (int)N(quote, "ID")); } }
}
