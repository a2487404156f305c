/*
 * Defines a record holding one company card calculation (date, foreign amount, rate, count,
 * deferred months, card id) and a rules class that is constructed from the web host environment.
 */
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrivoVel.Server;

/// <summary>
/// Numeric members may arrive as JSON strings, so a value such as "12.5" still reads into
/// ForeignAmount; CardId is 0 when not supplied.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CompanyCardCalculation(
    DateTime Date,
    decimal ForeignAmount,
    decimal Rate,
    int Count,
    int DeferredMonths,
    int CardId = 0);

internal sealed class CompanyCreditCardSourceRules
{
    public CompanyCreditCardSourceRules(IWebHostEnvironment environment)
    {
    }

    internal void Verify()
    {
    }
}
