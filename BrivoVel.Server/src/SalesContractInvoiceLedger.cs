/*
 * Reads a contract's invoice movements of type 261 under update locks, picks one debt row through
 * `SalesContractInvoiceRules`, and then checks the caller's department and code access on the
 * chosen row.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SalesContractInvoiceLedger
{
	/// <summary>
	/// `UPDLOCK,HOLDLOCK` keeps the rows and their key range locked until the caller's transaction
	/// ends; rows come back in ID order.
	/// </summary>
	internal static Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, SqlTransaction? transaction, string company, int contract, int customer, int timeout, CancellationToken ct)
		=> SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SozlesmeId=@contract AND SirketKodu=@company AND CariId=@customer AND Turu=261 ORDER BY ID", timeout, ct, ("@contract", contract), ("@company", company), ("@customer", customer));

	internal static Dictionary<string, object?>? Select(IReadOnlyList<Dictionary<string, object?>> rows, CustomerAccess access, bool allowSingleZero = false)
	{
		// A `Borc` value that is not a decimal is passed on as null.
		var id = SalesContractInvoiceRules.SelectDebt(rows.Select(row => new SalesContractInvoiceDebt(Convert.ToInt32(row["ID"]), row.GetValueOrDefault("Borc") as decimal?)), allowSingleZero);
		// `Single` throws when the chosen id matches no row or several rows.
		var row = id is null ? null : rows.Single(row => Convert.ToInt32(row["ID"]) == id);
		if (row is not null) Demand(row, access);
		return row;
	}

	internal static void Demand(Dictionary<string, object?> row, CustomerAccess access)
	{
		var department = Convert.ToString(row.GetValueOrDefault("BolumKodu")) ?? string.Empty;
		var code = Convert.ToString(row.GetValueOrDefault("YetkiKodu")) ?? string.Empty;
		// An empty department or code passes; a non-empty one must appear in the caller's access
		// lists.
		if (!access.Unrestricted && ((department.Length > 0 && !access.Departments.Contains(department)) || (code.Length > 0 && !access.Codes.Contains(code)))) throw new ErpAccessDeniedException();
	}
}
