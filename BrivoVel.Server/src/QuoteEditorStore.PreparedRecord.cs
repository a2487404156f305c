/*
 * Nests an immutable record in QuoteEditorStore that bundles editor input, optional original
 * graph, amounts, and name-value maps.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class QuoteEditorStore
{
    /// <summary>
    /// Details holds a list of name-value maps, while Header is a single map.
    /// </summary>
    internal sealed record Prepared(QuoteEditorInput Input, QuoteEditorGraph? Original, OrderAmounts Amounts, List<Dictionary<string, object>> Details, Dictionary<string, object> Header);
}
