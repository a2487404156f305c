/*
 * Declares immutable records for foreign-trade data: form fields and modes, rows, write batches,
 * commands and standard code/name pairs.
 */
using System.Collections.Generic;

namespace BrivoVel.Application;

/// <summary>
/// Kind defaults to "text" and ReadOnly to false, and Country stays null unless given.
/// </summary>
public sealed record ForeignTradeField(string Key, string Label, string Kind = "text", bool ReadOnly = false, string Country = null);

/// <summary>Standart tablo/ulke sozlugu: Turu ayiran form tipi (yapi), hangi foldersiz tabloya baglandigi ve alanlar.</summary>
public sealed record ForeignTradeMode(string Kind, string Code, string Title, string Form, string Table, ForeignTradeField[] Fields, bool Standards = false, bool Company = false);

/// <summary>
/// Values keeps every cell as a string under a string key.
/// </summary>
public sealed record ForeignTradeRow(int Id, string Version, Dictionary<string, string> Values);

public sealed record ForeignTradeWrite(string Scope, ForeignTradeRow[] Rows);

/// <summary>
/// Id defaults to 0 when omitted.
/// </summary>
public sealed record ForeignTradeCommand(string Scope, string Version, int Id = 0);

public sealed record ForeignTradeStandard(string Code, string Name);
