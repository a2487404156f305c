/*
 * Runs a caller-supplied SQL query for an Excel function inside a read-committed transaction and
 * returns its columns and buffered rows. Each named parameter is checked, then either spliced into
 * the SQL text or bound as a typed parameter. The SQL then passes through
 * MobileReportQueryScope.Rewrite, and @__mobileCompany is bound to the company before execution.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record ExcelWorkbookCall(int Id, bool List, string[] Args);
internal sealed record ExcelQueryColumn(string Field, string Title, string Kind, string? DataType = null);
internal sealed record ExcelQueryResult(ExcelQueryColumn[] Columns, List<object?[]> Rows);

internal static partial class ExcelFunctionQuery
{
    /// <summary>
    /// Allows an optional # or @ prefix, then a letter or underscore followed by up to 126 letters,
    /// digits or underscores.
    /// </summary>
    [GeneratedRegex(@"^[#@]?[\p{L}_][\p{L}\p{N}_]{0,126}$")]
    private static partial Regex ParameterName();

    internal static async Task<ExcelQueryResult> Run(SqlConnection connection, string company, CustomerAccess? access, int timeout, string sql, ExcelFunctionParameter[] parameters, bool substitute, bool canReadHidden, CancellationToken ct, int? maxRows = 50000)
    {
        if (string.IsNullOrWhiteSpace(sql))
            throw new ArgumentException("Veri sorgusu boş.");
        if (parameters.Length > 500 || parameters.Any(p => p is null))
            throw new ArgumentException("Fonksiyon parametreleri geçersiz.");
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        using SqlCommand command = new("", connection, transaction) { CommandTimeout = timeout };
        // Duplicates are found after the leading @ is stripped, ignoring case, so "@Tarih" and
        // "tarih" collide.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (ExcelFunctionParameter parameter in parameters)
        {
            // Unnamed parameters are neither substituted nor bound.
            if (string.IsNullOrEmpty(parameter.Name)) continue;
            string field = parameter.Name.TrimStart('@');
            // The __mobile prefix is refused for callers because the code binds @__mobileCompany
            // itself.
            if (!ParameterName().IsMatch(parameter.Name) || field.StartsWith("__mobile", StringComparison.OrdinalIgnoreCase) || !names.Add(field))
                throw new ArgumentException("Fonksiyon parametre adı geçersiz veya yinelenmiş.");
            if (substitute && parameter.SqlIcParametre == true)
            {
                // The lookahead keeps "@Id" from matching inside "@IdList". The evaluator inserts
                // the value as literal text, so a "$" is not read as a group reference, and a null
                // value becomes empty.
                sql = Regex.Replace(sql, Regex.Escape(parameter.Name) + @"(?![\p{L}\p{N}_])", _ => parameter.Deger ?? "");
                continue;
            }
            // Any unrecognised type name is bound as VarChar.
            SqlDbType type = parameter.Type switch
            {
                "System.DateTime" => SqlDbType.DateTime,
                "System.Int32" => SqlDbType.Int,
                "System.Decimal" => SqlDbType.Decimal,
                "System.Double" => SqlDbType.Float,
                _ => SqlDbType.VarChar
            };
            SqlParameter value = command.Parameters.Add("@" + field, type);
            // A size of -1 makes the parameter varchar(max).
            if (type == SqlDbType.VarChar) value.Size = -1;
            value.Value = ExcelFunctionRules.Value(parameter.Type, parameter.Deger, DateTime.Today);
        }
        command.CommandText = await new MobileReportQueryScope(connection, transaction, company, access, timeout, null, null, canReadHidden).Rewrite(sql, ct);
        command.Parameters.AddWithValue("@__mobileCompany", company);
        List<object?[]> rows = [];
        ExcelQueryColumn[] columns;
        using (DbDataReader reader = await command.ExecuteReaderAsync(ct))
        {
            columns = Enumerable.Range(0, reader.FieldCount).Select(i =>
            {
                // Fields are positional (c0, c1, …), so empty or repeated column names cannot
                // clash.
                string field = "c" + i.ToString(CultureInfo.InvariantCulture);
                string title = string.IsNullOrWhiteSpace(reader.GetName(i)) ? "Sütun " + (i + 1).ToString(CultureInfo.CurrentCulture) : reader.GetName(i);
                // TypeCodes SByte through Decimal cover the integer and floating types and
                // decimal, so int gives "number" and Guid gives "text".
                string kind = reader.GetFieldType(i) == typeof(DateTime) ? "date" : reader.GetFieldType(i) == typeof(bool) ? "bool" : Type.GetTypeCode(reader.GetFieldType(i)) is >= TypeCode.SByte and <= TypeCode.Decimal ? "number" : "text";
                return new ExcelQueryColumn(field, title, kind, CustomerGuideReportStore.SqlType(reader.GetFieldType(i)));
            }).ToArray();
            while (await reader.ReadAsync(ct))
            {
                // The check runs before adding, so exactly limit rows pass and reading row limit+1
                // throws with status 409. A null maxRows means no limit.
                if (maxRows is { } limit && rows.Count == limit)
                    throw new CardRuleException("Sorgu " + limit.ToString("N0", CultureInfo.GetCultureInfo("tr-TR")) + " satır sınırını aşıyor.", 409);
                rows.Add(Enumerable.Range(0, reader.FieldCount).Select<int, object?>(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
            }
        }
        // The commit is reached only after the reader is closed and every row has been read.
        await transaction.CommitAsync(ct);
        return new ExcelQueryResult(columns, rows);
    }
}
