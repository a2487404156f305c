/*
 * Declares the request shapes for a risk analysis: filters and options, plus optional note edits
 * keyed by CariId.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
/// <summary>
/// Numeric JSON fields may arrive as quoted strings and still bind.
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
internal sealed record RiskAnalysisRequest(string Method, DateTime OrderFrom, decimal Minimum, DateTime? From, DateTime? To, string? NoFrom = null, string? NoTo = null, bool IncludeDispatch = true, bool TaxGroup = false, string? Clipboard = null, string? Token = null, RiskNoteEdit[]? Notes = null);
/// <summary>
/// Id defaults to 0 when it is omitted.
/// </summary>
internal sealed record RiskNoteEdit(int CariId, string? SistemNotu, string? YoneticiNotu, string? KullaniciNotu, int Id = 0);
