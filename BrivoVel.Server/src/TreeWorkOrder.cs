/*
 * Request shapes for tree work orders: a bulk command over selected id-and-version items, and a
 * single-record edit carrying JSON-valued fields.
 */
namespace BrivoVel.Server;

internal sealed record TreeWorkOrderSelection(int Id, string Version);

internal sealed record TreeWorkOrderCommand(
    string Scope, string Action, TreeWorkOrderSelection[] Selected, bool Confirmed = false);

internal sealed record TreeWorkOrderEdit(
    string Scope, int Id, string Version, Dictionary<string, System.Text.Json.JsonElement> Values);
