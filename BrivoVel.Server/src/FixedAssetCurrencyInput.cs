/*
 * Record carrying a program, scope, date, currency, line fields and operation.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record FixedAssetCurrencyInput(string Program, string Scope, DateTime Date, int Currency, Dictionary<string, string> Line, string Operation);
