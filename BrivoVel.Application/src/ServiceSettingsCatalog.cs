/*
 * Records for service setting field descriptions and per-id sets of changed JSON values.
 */
using System.Text.Json;

namespace BrivoVel.Application;

public sealed record ServiceSettingField(string Field, string Title, string Group, string Type = "text");

public sealed record ServiceInterestChange(int Id, Dictionary<string, JsonElement> Values);
