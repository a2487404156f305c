/*
 * Builds the SQL filter fragment for customer movement queries, appended to a query that must
 * alias movements as h and customers as c. Rows are kept only when their department exists.
 * Restricted callers also see only customers whose code is blank or among their own codes, each
 * bound as a parameter.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class CustomerMovementScope
{
    internal static string AllCustomers(SqlCommand command, CustomerAccess access)
    {
        var stockScope = " AND EXISTS(SELECT 1 FROM dbo.Bolumler b WHERE b.SirketKodu=h.SirketKodu AND b.BolumKodu=h.BolumKodu)";
        if (access.Unrestricted) return stockScope;
        // More than 500 codes is refused rather than bound.
        if (access.Codes.Count > 500) throw new ErpAccessDeniedException();
        var codes = access.Codes.Select((code, i) =>
        {
            var name = "@movementCode" + i;
            command.Parameters.Add(name, SqlDbType.NVarChar, 200).Value = code;
            return name;
        }).ToArray();
        // With zero codes the IN list is left out, since an empty IN () is invalid SQL.
        return stockScope + " AND (c.YetkiKodu IS NULL OR c.YetkiKodu=N''" +
               (codes.Length == 0 ? "" : " OR c.YetkiKodu IN (" + string.Join(',', codes) + ")") + ")";
    }
}

internal sealed class CompanySelectionRequiredException : Exception;
