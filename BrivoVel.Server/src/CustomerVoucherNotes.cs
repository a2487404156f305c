/*
 * Bundles three lists of string-keyed rows, and record equality compares these lists by reference,
 * not by their contents.
 */
using System.Collections.Generic;

namespace BrivoVel.Server
{
    internal sealed record CustomerVoucherNotes(List<Dictionary<string, object>> Parts, List<Dictionary<string, object>> Movements, List<Dictionary<string, object>> Notes);
}
