/*
 * Checks before a delete whether any foreign key with a delete action other than NO ACTION points
 * at the table, other than one from the child, or points at the child. If so it throws
 * CardRuleException, so related rows that this code does not map are not removed automatically.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SqlWarehouseDeleteGuard
{
    internal static async Task Demand(SqlConnection c, SqlTransaction t, int timeout, string table, string child,
        CancellationToken ct)
    {
        var cascades = await SqlRowReader.Read(c, t,
            "SELECT name FROM sys.foreign_keys WHERE delete_referential_action<>0 AND ((referenced_object_id=OBJECT_ID(@table) AND parent_object_id<>OBJECT_ID(@child)) OR referenced_object_id=OBJECT_ID(@child))",
            timeout, ct, ("@table", "dbo." + table), ("@child", "dbo." + child));
        if (cascades.Count > 0)
            throw new CardRuleException("Kaynakta eşlenmeyen otomatik bağlı kayıt silme ilişkisi var. Bağlı kayıtlar değiştirilmedi.");
    }
}
