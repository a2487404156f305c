/*
 * Holds one user's voucher settings with access checks against the bank context's access lists,
 * plus a record for a CRM payment settlement. The checks pass everything when access is
 * unrestricted and otherwise look the converted value up in the allowed codes or departments.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Net.Http.Headers;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.Win32;
using ExcelDataReader;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Threading.RateLimiting;
using System.Text.Encodings.Web;

namespace BrivoVel.Server;

/// <summary>
/// Only the bank context and the flags up to LossCode are required; rounding, archive and copy
/// options default to off, with a rounding tolerance of 0.10.
/// </summary>
internal sealed record CustomerVoucherContext(
    BankContext Bank,
    bool CanHidden,
    bool HiddenDefault,
    bool TriState,
    bool ProjectRequired,
    bool SalespersonRequired,
    bool AutoDescription,
    bool ClosingPrompt,
    bool AccountingPrompt,
    string ProfitCode,
    string LossCode,
    bool AccountingRound = false,
    int RoundMethod = 0,
    string RoundDebitCode = "",
    string RoundCreditCode = "",
    decimal RoundTolerance = 0.10m,
    bool CanHistoryArchive = false,
    bool CopyDynamicDisabled = false,
    bool HiddenAccounting = false)
{
    /// <summary>
    /// Joins user, company name and company id with colons, so user 7, company "A", id 3 gives
    /// "7:A:3".
    /// </summary>
    internal string Scope => $"{Bank.UserId}:{Bank.Company}:{Bank.CompanyId}";

    /// <summary>
    /// A null or empty value converts to an empty string and passes, so an unset code is always
    /// allowed.
    /// </summary>
    internal bool Code(object value)
    {
        return Bank.Access.Unrestricted || string.IsNullOrEmpty(Convert.ToString(value)) || Bank.Access.Codes.Contains(Convert.ToString(value));
    }

    /// <summary>
    /// Unlike Code, an empty value is not let through on its own; it passes only if unrestricted or
    /// listed.
    /// </summary>
    internal bool Department(object value)
    {
        return Bank.Access.Unrestricted || Bank.Access.Departments.Contains(Convert.ToString(value));
    }
}

/// <summary>
/// Amount is kept as text.
/// </summary>
internal sealed record CrmPaymentSettlement(
    int Id,
    string Version,
    string Scope,
    int CustomerId,
    int PosId,
    string Amount,
    DateTime Date,
    string Description,
    string Number,
    string NumberMode,
    int NumberTemplateId);
