/*
 * Loads the distinct labels stored for one tax number and label type from a table chosen by kind
 * and type, and refuses lists longer than 5000 with a 409 rule error.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class ElectronicLabelStore
{
    internal static async Task<object> Read(SqlConnection c, string tax, string kind, string type, int timeout, CancellationToken ct)
    {
        var table = CustomerElectronicRules.Table(kind, type);
        // Asking for 5001 rows lets the count check tell an exact 5000 apart from an overflow.
        var rows = await SqlRowReader.Read(c, null, "SELECT DISTINCT TOP(5001) Etiket label FROM dbo.[" + table + "] WHERE VknoTckNO=@tax AND Tip=@type ORDER BY Etiket", timeout, ct,
            ("@tax", tax), ("@type", type));
        if (rows.Count > 5000) throw new CardRuleException("Etiket listesi sınırı aşıldı.", 409);
        return new { rows, truncated = false };
    }
}
