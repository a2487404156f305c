/*
 * Holds a currency rate value with an optional date.
 */
using System;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record ErpCurrencyRate(decimal Value, DateTime? Date);
