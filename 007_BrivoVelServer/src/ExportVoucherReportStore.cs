using System.Text.Json;
using System.Text.Json.Nodes;
using ExcelDataReader;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Caching.Memory;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed class ExportVoucherReportStore(SqlConnection connection, string company, int timeout, string definitions)
{
    /// <summary>
    /// Names follow XML Schema type names and match exact types only. Nullable types such as int?
    /// and unlisted types map to "string".
    /// </summary>
    internal static string TypeName(Type t) =>
        t == typeof(decimal) ? "decimal"
        : t == typeof(int) ? "int"
        : t == typeof(short) ? "short"
        : t == typeof(long) ? "long"
        : t == typeof(DateTime) ? "dateTime"
        : t == typeof(bool) ? "boolean"
        : t == typeof(byte[]) ? "base64Binary"
        : t == typeof(double) ? "double"
        : t == typeof(float) ? "float"
        : "string";
}
