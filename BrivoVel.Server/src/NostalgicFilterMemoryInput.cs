/*
 * Defines the request body for saving per-report filter memory.
 */
namespace BrivoVel.Server;

internal sealed record NostalgicFilterMemoryInput(string Code, System.Text.Json.JsonElement Values);
