/*
 * Turns grid filter JSON into a SQL WHERE fragment and adds a typed parameter to the given command
 * for each value. Build parses the filters against a field-type map, names each filter's
 * parameters from @gridN, and joins the clauses with AND. DateColumns rewrites such SQL so that
 * the listed fields are compared as dates.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class GridSqlFilters
{
    /// <summary>
    /// The empty-string test is reduced to IS NULL first, because the second Replace wraps every
    /// "[field]" and the first pattern would no longer match afterwards. Example: "([d] IS NULL OR
    /// [d]=N'')" becomes "(CONVERT(date,[d]) IS NULL)".
    /// </summary>
    internal static string DateColumns(string sql, IEnumerable<string> fields)
    {
        foreach (string field in fields)
        {
            string col = "[" + field + "]";
            sql = sql.Replace("(" + col + " IS NULL OR " + col + "=N'')", "(" + col + " IS NULL)")
                .Replace(col, "CONVERT(date," + col + ")");
        }

        return sql;
    }
    internal static string Build(string? json, SqlCommand command,
        IReadOnlyDictionary<string, string>? fields = null)
    {
        fields ??= GridFilters.Fields;
        List<string> clauses = [];
        int n = 0;
        foreach (GridFilter filter in GridFilters.Parse(json, fields))
        {
            // "active" is compared through its displayed text (N'Evet', N'Hayır' or empty), so
            // text filters match what the grid shows.
            string expr = filter.Field == "active"
                ? "CASE WHEN [active]=1 THEN N'Evet' WHEN [active]=0 THEN N'Hayır' ELSE N'' END" : "[" + filter.Field + "]";
            // n grows once per filter and sub-parameters append a letter and index, so the second
            // filter's first text value is @grid1v0 and no names clash.
            string name = $"@grid{n++}";
            bool numeric = fields[filter.Field] == "number";
            if (filter.Operator == "textValues")
            {
                string[] raw = GridFilters.TextValues(filter.Value);
                List<string> names = [];
                // Non-empty values go into an IN list of NVARCHAR(100) parameters, and an empty
                // string in the list adds a null-or-empty test, ORed with it.
                foreach (string value in raw.Where(v => v.Length > 0))
                {
                    string parameter = name + "v" + (names.Count);
                    command.Parameters.Add(parameter, SqlDbType.NVarChar, 100).Value = value;
                    names.Add(parameter);
                }
                List<string> parts = [];
                if (names.Count > 0)
                {
                    parts.Add(expr + " IN (" + string.Join(",", names) + ")");
                }
                if (raw.Contains(""))
                {
                    parts.Add(expr + " IS NULL OR " + expr + "=N''");
                }
                clauses.Add("(" + string.Join(" OR ", parts) + ")");
                continue;
            }
            if (filter.Operator == "dateRanges")
            {
                string[][] ranges = GridFilters.DateRanges(filter.Value);
                List<string> parts = [];
                for (int i = 0; i < ranges.Length; i++)
                {
                    string s = name + "s" + i, e = name + "e" + i;
                    // Dates must be exactly yyyy-MM-dd or ParseExact throws; each range is
                    // inclusive on the date part, and the ranges are ORed.
                    command.Parameters.Add(s, SqlDbType.Date).Value = DateTime.ParseExact(ranges[i][0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    command.Parameters.Add(e, SqlDbType.Date).Value = DateTime.ParseExact(ranges[i][1], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    parts.Add($"CONVERT(date,{expr}) BETWEEN {s} AND {e}");
                }
                clauses.Add("(" + string.Join(" OR ", parts) + ")");
                continue;
            }
            if (filter.Operator == "checkState")
            {
                // "true" and "false" match the text forms listed; any other value selects null or
                // empty.
                clauses.Add(filter.Value switch
                {
                    "true" => "CONVERT(nvarchar(10)," + expr + ") IN (N'Evet',N'True',N'true',N'1')",
                    "false" => "CONVERT(nvarchar(10)," + expr + ") IN (N'Hayır',N'False',N'false',N'0')",
                    _ => $"({expr} IS NULL OR CONVERT(nvarchar(10),{expr})=N'')"
                });
                continue;
            }
            if (filter.Operator is "empty" or "notEmpty")
            {
                // Numeric fields test only NULL, while text fields treat NULL and N'' alike.
                clauses.Add(numeric
                    ? expr + " IS " + (filter.Operator == "notEmpty" ? "NOT " : "") + "NULL"
                    : $"{(filter.Operator == "notEmpty" ? "NOT " : "")}({expr} IS NULL OR {expr}=N'')");
                continue;
            }
            if (numeric)
            {
                SqlParameter p = command.Parameters.Add(name, SqlDbType.Decimal);
                p.Precision = 28;
                p.Scale = 6;
                // Parsed with the invariant culture, so "1.5" must use a dot; it is sent as
                // decimal(28,6).
                p.Value = decimal.Parse(filter.Value!, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                command.Parameters.Add(name, SqlDbType.NVarChar, 100).Value = filter.Value;
            }
            clauses.Add(filter.Operator switch
            {
                "contains" => $"CHARINDEX({name},{expr})>0",
                "startsWith" => $"LEFT({expr},LEN({name}))={name}",
                "endsWith" => $"RIGHT({expr},LEN({name}))={name}",
                "eq" => $"{expr}={name}",
                "neq" => $"{expr}<>{name}",
                "gt" => $"{expr}>{name}",
                "gte" => $"{expr}>={name}",
                "lt" => $"{expr}<{name}",
                "lte" => $"{expr}<={name}",
                _ => throw new ArgumentException("Filtre işlemi desteklenmiyor.")
            });
        }

        // "1=1" keeps the fragment valid when there are no filters, so callers can always put it
        // after WHERE.
        return clauses.Count == 0 ? "1=1" : string.Join(" AND ", clauses);
    }
}

internal sealed record HksCommand(string Scope);
