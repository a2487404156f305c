/*
 * Reads typed values out of a row held as a string-keyed dictionary of nullable objects, and
 * declares small records for report parameters, report grants and stock-analysis requests; each
 * reader treats a missing key or null value as empty text or zero.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using System.Xml.Serialization;
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Net.Http.Headers;
using ImageMagick;
using Newtonsoft.Json;
using System.Text.Encodings.Web;

namespace BrivoVel.Server;

#region 모바일 웹 로우 매퍼

/// <summary>모바일 웹용 로우 값 매퍼.</summary>
internal static class MobileOrderValues
{
    /// <summary>
    /// A missing key or null value comes back as "", so callers never receive null.
    /// </summary>
    internal static string Text(IReadOnlyDictionary<string, object?> row, string key)
        => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
    /// <summary>
    /// A missing key or null falls back to 0; a string that does not parse as a number makes
    /// Convert.ToDecimal throw.
    /// </summary>
    internal static decimal Number(IReadOnlyDictionary<string, object?> row, string key)
        => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);
    /// <summary>
    /// Convert.ToInt32 rounds fractional values to the nearest even integer (2.5 gives 2, 3.5 gives
    /// 4), and values outside int range throw OverflowException.
    /// </summary>
    internal static int Integer(IReadOnlyDictionary<string, object?> row, string key)
        => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
}

#endregion

#region 모바일 웹 DTO

/// <summary>모바일 웹용 보고서 파라미터.</summary>
internal sealed record MobileReportParameter(string Name, string Caption, string Type, string Value);
/// <summary>모바일 웹용 보고서 권한.</summary>
internal sealed record MobileReportGrant(string Code, bool Allowed);

/// <summary>모바일 웹용 재고 분석 요청 DTO.</summary>
internal sealed record MobileStockAnalysis(DateTime From, DateTime To, string[] Warehouses, int MaterialType = 0);

#endregion
