/*
 * Immutable records that carry request data for writing a production document, issuing a command
 * on one, and choosing a history entry. They hold values only.
 */
namespace BrivoVel.Server;

using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;

/// <summary>
/// Only Scope through Quality are required. Omitted options take defaults, such as NumberMode
/// "manual", PriceMode "current", CreateLot true, and PriceRows and PanelCompletion null.
/// </summary>
internal sealed record ProductionDocumentWrite(string Scope, int Id, string Version, Dictionary<string, JsonElement> Header, ProductionDocumentLine[] Lines, ProductionDocumentQuality[] Quality, bool Component = false, string NumberMode = "manual", int NumberTemplateId = 0, bool OutputAtVoucherDate = true, bool CreateLot = true, bool StockWarningConfirmed = false, string? CalculationVersion = null, string PriceMode = "current", int[]? PriceRows = null, int CopySourceId = 0, string? CopySourceVersion = null, ProductionPanelCompletion? PanelCompletion = null);

internal sealed record ProductionDocumentCommand(string Scope, int Id, string Version, bool Confirmed = false);

internal sealed record ProductionHistoryChoice(int MaterialId, int Sequence, decimal Factor, int DetailId, bool Gross, string Version, string Kind);
