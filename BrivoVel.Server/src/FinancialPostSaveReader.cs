/*
 * Reads back a just-saved cash or bank voucher inside the caller's transaction and turns it into a
 * FinancialSaveReceipt. Cash and Bank adapt their contexts into one Read call. Read locks and
 * loads the header row by id and company, then, unless in quick mode, asks
 * FinancialPostSaveRules.Closing whether to list the voucher's customers with HesapKapatmaTipi=1
 * that the access scope allows. The receipt holds the number, the accounting result from
 * FinancialPostSaveRules.Accounting, a "user:companyId" key and that customer list.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal static class FinancialPostSaveReader
{
    /// <summary>
    /// Cash builds a CustomerAccess from the context and uses an empty list when
    /// HiddenCustomerTypes is null. Bank reuses its existing access and always passes cash=false
    /// and quick=false.
    /// </summary>
    internal static Task<FinancialSaveReceipt> Cash(SqlConnection c, SqlTransaction tx, CashWriteContext context, int id, bool quick, int timeout, CancellationToken ct) => Read(c, tx, context.Company, context.CompanyId, context.UserId, new(context.Admin, context.Codes, context.Departments, context.HiddenCustomerTypes ?? []), id, true, quick, context.AccountingPrompt, context.ClosingPrompt, timeout, ct);
    internal static Task<FinancialSaveReceipt> Bank(SqlConnection c, SqlTransaction tx, BankVoucherContext context, int id, int timeout, CancellationToken ct) => Read(c, tx, context.Bank.Company, context.Bank.CompanyId, context.Bank.UserId, context.Bank.Access, id, false, false, context.AccountingPrompt, context.ClosingPrompt, timeout, ct);

    private static async Task<FinancialSaveReceipt> Read(SqlConnection c, SqlTransaction tx, string company, int companyId, int user, CustomerAccess access, int id, bool cash, bool quick, bool accounting, bool closing, int timeout, CancellationToken ct)
    {
        var table = cash ? "KasaFisleri" : "BankaFisleri";
        // HOLDLOCK keeps the shared lock on the header until the transaction ends, so the row
        // cannot change between this read and the caller's commit.
        var rows = await SqlRowReader.Read(
            c, tx,
            $"SELECT ID,No,Turu,Durumu,GizliBelge,MuhasebeFisId FROM dbo.{table} WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",
            timeout, ct, ("@id", id), ("@company", company));
        // A missing row, such as an id that belongs to another company, is reported as access
        // denied rather than not found; SingleOrDefault would also throw if more than one row
        // matched.
        var header = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var type = Convert.ToInt32(header["Turu"]);
        var customers = new List<FinancialClosingCustomer>();
        if (!quick && FinancialPostSaveRules.Closing(closing, cash, type, false))
        {
            using var query = new SqlCommand { Connection = c, Transaction = tx, CommandTimeout = timeout };
            // The scope fragment filters alias c, which both statements below use for Cariler.
            var scope = SqlAccessScope.Customer(query, access, "c");
            // The cash query takes the single customer linked on the voucher header. The bank
            // query groups the voucher's movements of the header's Turu by customer and orders
            // them by first movement id, so customers come out in the order they first appear.
            query.CommandText = cash
                ? $"SELECT c.CariId id,c.Adi name FROM dbo.KasaFisleri f JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=f.SirketKodu WHERE f.ID=@id AND f.SirketKodu=@company AND c.HesapKapatmaTipi=1 AND {scope}"
                : $"SELECT c.CariId id,c.Adi name,MIN(h.ID) firstId FROM dbo.BankaHareketleri h JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu WHERE h.BankaFisId=@id AND h.HareketBelgeId=@id AND h.SirketKodu=@company AND h.Turu=@type AND c.HesapKapatmaTipi=1 AND {scope} GROUP BY c.CariId,c.Adi ORDER BY MIN(h.ID)";
            query.Parameters.AddWithValue("@id", id);
            query.Parameters.AddWithValue("@company", company);
            // Only the bank statement references @type.
            if (!cash)
                query.Parameters.AddWithValue("@type", type);
            foreach (var row in await SqlRowReader.Read(query, ct))
                customers.Add(new(Convert.ToInt32(row["id"]), Convert.ToString(row["name"]) ?? string.Empty));
        }
        if (quick)
            customers.Clear();
        return new(
            id,
            Convert.ToString(header["No"]) ?? string.Empty,
            FinancialPostSaveRules.Accounting(accounting, header["Durumu"] is null ? null : Convert.ToInt32(header["Durumu"]), header["GizliBelge"] as bool?, header["MuhasebeFisId"] is null ? null : Convert.ToInt32(header["MuhasebeFisId"]), cash, type),
            $"{user}:{companyId}",
            customers);
    }
}
