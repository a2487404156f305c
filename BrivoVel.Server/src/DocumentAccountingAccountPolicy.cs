/*
 * Reports whether an account code in a company's accounting plan has sub-accounts, querying
 * through the caller's open connection and transaction.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal static class DocumentAccountingAccountPolicy
{
    /// <summary>
    /// Example: code "600" matches "600.01" but not "6001"; HOLDLOCK keeps the scanned range locked
    /// until the transaction ends.
    /// </summary>
    internal static async Task<bool> HasChildren(SqlConnection c, SqlTransaction t, string company, string code, int timeout, CancellationToken ct)
        => (await SqlRowReader.Read(c, t, "SELECT TOP(1) Id FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND LEFT(Kod,LEN(@code))=@code AND LEN(Kod)>LEN(@code) AND SUBSTRING(Kod,LEN(@code)+1,1) IN(N'.',N',',N'-',N' ',N'(',N')',N'*',N'_')", timeout, ct,
            ("@company", company), ("@code", code.Trim()))).Count > 0;
}
