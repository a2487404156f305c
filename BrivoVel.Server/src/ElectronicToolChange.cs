/*
 * Names an item by Id and Version; its changed values stay as raw JSON elements.
 */
using System.Text.Json;

namespace BrivoVel.Server;

sealed record ElectronicToolChange(int Id, string Version, Dictionary<string, JsonElement> Values);
