using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// Accounting vouchers of a month whose e-ledger (dbo.Edefterler) has been created are protected. The highest such
/// voucher id of the company is returned, 0 when there is none; records at or below it may no longer be undone.
/// </summary>
internal static class LockProtection
{
    internal static async Task<int> HighestProgramRecord(SqlConnection connection, SqlTransaction? transaction, int timeout, string company, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(connection, transaction, "SELECT MAX(f.Id) Id FROM dbo.MuhasebeFisleri f WHERE f.SirketKodu=@company AND EXISTS(SELECT 1 FROM dbo.Edefterler e WITH(HOLDLOCK) WHERE e.SirketKodu=f.SirketKodu AND e.Yil=YEAR(f.Tarih) AND e.Ay=MONTH(f.Tarih))", timeout, ct, ("@company", company));
        return Convert.ToInt32(rows.SingleOrDefault()?.GetValueOrDefault("Id") ?? 0);
    }
}
