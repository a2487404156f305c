/*
 * Defines immutable records that carry a quote's editor data (header, lines, documents, version
 * string) and a versioned latitude/longitude update.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;

sealed record QuoteEditorGraph(Dictionary<string,object?> Header, List<Dictionary<string,object?>> Lines, List<Dictionary<string,object?>> Documents, string Version);
sealed record QuoteLocationInput(string Version, decimal Latitude, decimal Longitude);
