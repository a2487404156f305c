/*
 * Immutable records carry bank live data: a refresh scope with int-keyed versions, a stored
 * account balance row, and its match.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Server;

internal sealed record BankLiveRefresh(string Scope, Dictionary<int, string> Versions);

/// <summary>
/// When omitted, MappingCopies, BankMappingCopies and CurrencyId default to 1.
/// </summary>
internal sealed record BankLiveBalanceRow(int Id, string Code, string Name, string Version, string IntegrationId, string BankId, string Currency, decimal Stored, DateTime? StoredDate, int MappingCopies = 1, int BankMappingCopies = 1, int CurrencyId = 1);

/// <summary>
/// Balance and BankDate are nullable, so a match can carry no bank value.
/// </summary>
internal sealed record BankLiveMatch(BankLiveBalanceRow Account, decimal? Balance, DateTime? BankDate, string State);
