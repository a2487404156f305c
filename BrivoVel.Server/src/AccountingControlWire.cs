/*
 * Turns a snapshot row into a name-to-value dictionary for JSON, writing decimals as invariant
 * strings and setting "id", which overwrites only a property named exactly "id".
 */
using System.Globalization;
using System.Reflection;
using BrivoVel.Application.AccountingControl;

namespace BrivoVel.Server;

internal static class AccountingControlWire
{
    // Kaynaktaki decimal metin biçimi korunur; JSON transferi kuruş değiştirmez.
    internal static Dictionary<string, object?> Row(object row, string id)
    {
        var raw = row.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(row) is decimal d
            ? (object?)d.ToString(CultureInfo.InvariantCulture) : p.GetValue(row));
        raw["id"] = id;
        return raw;
    }
}
