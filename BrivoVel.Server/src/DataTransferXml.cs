/*
 * Exports one department's invoices and their related records as bytes built by
 * DataTransferXmlExport, inside a single serializable transaction. Export validates the mode,
 * department access and date range first. It then loads invoices through the access-scope filter,
 * then their detail lines, then the customers, materials, salespeople, barcodes and payment types
 * keyed by ids taken from those rows. It writes a business-log entry and commits. One parameter
 * list grows as ids become known, so the query order matters.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;

namespace BrivoVel.Server;

/// <summary>
/// Only the "3-2" mode is accepted by Export. Dates and category are applied only when their Filter
/// flags are set.
/// </summary>
internal sealed record DataTransferXmlExportCommand(
    string? Mode,
    string? Department,
    bool IncludeServices = false,
    bool FilterDates = false,
    DateTime? Start = null,
    DateTime? End = null,
    bool FilterCategory = false,
    string? Category = null);

/// <summary>
/// The connection must already be open, because Export starts a transaction on it. company, user
/// and access decide what rows are visible and who is logged.
/// </summary>
internal sealed class DataTransferXmlExportStore(
    SqlConnection connection,
    int timeout,
    string company,
    ErpIdentity user,
    CustomerAccess access)
{
    internal async Task<byte[]> Export(
        DataTransferXmlExportCommand input,
        CancellationToken ct)
    {
        if (input.Mode != "3-2")
            throw new BrivoVel.Application.CardRuleException(
                "Kaynak ERP'de bu XML dışarı aktarım türünün işlem gövdesi bulunmuyor.",
                409);
        if (string.IsNullOrEmpty(input.Department))
            throw new ArgumentException("Şb/Bölüm seçimi yapılmamıştır.");
        // Unrestricted access skips the department check; otherwise the department must be in the
        // allowed list.
        if (!access.Unrestricted &&
            !access.Departments.Contains(input.Department))
            throw new ErpAccessDeniedException();

        // Dates are compared by day only, so the same start and end day passes. The range check
        // runs only when FilterDates is set.
        if (input.FilterDates &&
            (input.Start is null ||
             input.End is null ||
             input.Start.Value.Date > input.End.Value.Date ||
             input.End.Value.Date == DateTime.MaxValue.Date))
            throw new ArgumentException("Tarih aralığı geçersiz.");

        // Serializable keeps the rows stable across the several reads and the log write. The
        // finally block disposes the transaction, so any exception before the commit leaves it
        // uncommitted.
        SqlTransaction transaction =
            (SqlTransaction)await connection.BeginTransactionAsync(
                IsolationLevel.Serializable,
                ct);
        try
        {
            // With no start, @start falls back to DateTime.MinValue plus 1800 years, which is
            // 1801-01-01. An end date gets 23h 59m 59s 99ms added to its midnight; with no end,
            // @end falls back to DateTime.MaxValue.
            var parameters = new List<(string, object?)>
            {
                ("@company", company),
                ("@department", input.Department),
                ("@codes", SqlXmlList.Serialize(access.Codes)),
                ("@departments",
                 SqlXmlList.Serialize(access.Departments)),
                ("@types",
                 SqlXmlList.Serialize(access.HiddenTypes)),
                ("@services", input.IncludeServices),
                ("@filterDates", input.FilterDates),
                ("@start",
                 input.Start?.Date ?? DateTime.MinValue.AddYears(1800)),
                ("@end",
                 input.End?.Date
                     .AddHours(23)
                     .AddMinutes(59)
                     .AddSeconds(59)
                     .AddMilliseconds(99) ?? DateTime.MaxValue),
                ("@category", input.Category ?? ""),
                ("@filterCategory", input.FilterCategory)
            };

            // The spread copies the list at call time, so each query sees only the parameters
            // added before it.
            Task<List<Dictionary<string, object?>>> Rows(
                string sql) =>
                SqlRowReader.Read(
                    connection,
                    transaction,
                    sql,
                    timeout,
                    ct,
                    [.. parameters]);

            List<Dictionary<string, object?>> branches =
                await Rows(
                    "SELECT ID FROM dbo.Bolumler " +
                    "WHERE SirketKodu=@company AND BolumKodu=@department");

            // Zero or several matching department rows are both rejected.
            if (branches.Count != 1)
                throw new ArgumentException("Şb/Bölüm bulunamadı.");

            var scope = new SqlFinancialReportScope(
                connection,
                transaction,
                access,
                timeout);

            string invoiceWhere =
                await scope.Where("Belgeler", "b", ct);

            // Rewrites the scope's OPENJSON reads of these three parameters into the SqlXmlList
            // row form they were serialized in above. The replace is ordinal, so only exact
            // matches change.
            foreach (string source in
                new[] { "@codes", "@departments", "@types" })
                invoiceWhere = invoiceWhere.Replace(
                    "OPENJSON(" + source + ")",
                    SqlXmlList.Rows(source),
                    StringComparison.Ordinal);

            // Keeps active documents of types 8 and 3, plus type 9 when services are included. The
            // date filter uses inclusive BETWEEN, and the category filter matches any detail line
            // whose company material has that category.
            List<Dictionary<string, object?>> invoices =
                await Rows(
                    "SELECT b.* FROM dbo.Belgeler b " +
                    "WHERE " + invoiceWhere + " " +
                    "AND b.Durumu=0 " +
                    "AND (b.Turu IN(8,3) " +
                    "OR (@services=1 AND b.Turu=9)) " +
                    "AND (@filterDates=0 " +
                    "OR b.Tarih BETWEEN @start AND @end) " +
                    "AND (@filterCategory=0 OR EXISTS(" +
                    "SELECT 1 FROM dbo.BelgeDetaylari d " +
                    "JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId " +
                    "WHERE d.BelgeId=b.BelgeId " +
                    "AND m.SirketKodu=@company " +
                    "AND m.Kategorikodu=@category)) " +
                    "ORDER BY b.BelgeId");

            parameters.Add((
                "@ids",
                SqlXmlList.Serialize(invoices.Select(
                    row => Convert.ToInt32(row["BelgeId"])))));

            List<Dictionary<string, object?>> details =
                await Rows(
                    "SELECT d.* FROM dbo.BelgeDetaylari d " +
                    "WHERE d.BelgeId IN(SELECT value FROM " +
                    SqlXmlList.Rows("@ids") + ") ORDER BY d.ID");

            // Only rows that carry a SirketKodu column are compared; a mismatch aborts with 409
            // before anything else is loaded.
            if (details.Any(
                    row => row.TryGetValue(
                            "SirketKodu",
                            out object? visible) &&
                        Convert.ToString(visible) != company))
                throw new BrivoVel.Application
                    .CardRuleException(
                        "Fatura kalemlerinin şirket kapsamı uyuşmuyor.",
                        409);

            // Null ids become 0 so every row contributes an integer to the key list.
            parameters.Add((
                "@customers",
                SqlXmlList.Serialize(invoices.Select(
                    row => Convert.ToInt32(
                        row["CariId"] ?? 0)))));

            parameters.Add((
                "@materials",
                SqlXmlList.Serialize(details.Select(
                    row => Convert.ToInt32(
                        row["MalzemeId"] ?? 0)))));

            parameters.Add((
                "@salespeople",
                SqlXmlList.Serialize(invoices.Select(
                    row => Convert.ToInt32(
                        row["PlasiyerId"] ?? 0)))));

            parameters.Add((
                "@payments",
                SqlXmlList.Serialize(details.Select(
                    row => Convert.ToInt32(
                        row["OdemeId"] ?? 0)))));

            // Builds a company-scoped select matching CariId against the given id list.
            string Child(string table, string keyParameter) =>
                $"SELECT * FROM {table} WHERE SirketKodu=@company " +
                $"AND CariId IN(SELECT value FROM " +
                $"{SqlXmlList.Rows(keyParameter)})";

            List<Dictionary<string, object?>> customers =
                await Rows(Child(
                    "dbo.Cariler",
                    "@customers"));

            List<Dictionary<string, object?>> materials =
                await Rows(
                    "SELECT * FROM dbo.Malzemeler " +
                    "WHERE SirketKodu=@company " +
                    "AND MalzemeId IN(SELECT value FROM " +
                    SqlXmlList.Rows("@materials") + ")");

            List<Dictionary<string, object?>> salespeople =
                await Rows(
                    "SELECT * FROM dbo.Plasiyer " +
                    "WHERE SirketKodu=@company " +
                    "AND PlasiyerId IN(SELECT value FROM " +
                    SqlXmlList.Rows("@salespeople") + ")");

            // Only barcodes with BirimSira 1 are taken, for the materials found above.
            List<Dictionary<string, object?>> barcodes =
                await Rows(
                    "SELECT b.* FROM dbo.MalzemeBarkodlari b " +
                    "JOIN dbo.Malzemeler m ON m.MalzemeId=b.MalzemeId " +
                    "WHERE m.SirketKodu=@company " +
                    "AND m.MalzemeId IN(SELECT value FROM " +
                    SqlXmlList.Rows("@materials") +
                    ") AND b.BirimSira=1");

            List<Dictionary<string, object?>> payments =
                await Rows(
                    "SELECT * FROM dbo.OdemeTipleri " +
                    "WHERE SirketKodu=@company " +
                    "AND ID IN(SELECT value FROM " +
                    SqlXmlList.Rows("@payments") + ")");

            byte[] bytes =
                BrivoVel.Application
                    .DataTransferXmlExport.Build(
                        invoices,
                        details,
                        customers,
                        materials,
                        salespeople,
                        barcodes,
                        payments);

            // The log entry goes into the same transaction, so it and the export succeed or fail
            // together.
            await ErpBusinessLog.Write(
                connection,
                transaction,
                timeout,
                company,
                user.Id,
                user.DisplayName,
                98,
                13,
                0,
                $"XML dışarı aktarımı: {invoices.Count} fatura.",
                true,
                ct);

            // The commit is reached only after the bytes are built and the log written.
            await transaction.CommitAsync(ct);
            return bytes;
        }
        finally
        {
            transaction.Dispose();
        }
    }
}
