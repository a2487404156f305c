namespace BrivoVel.Server;

/// <summary>
/// A gallery or document change on a service form: "add" sends Name, Description and Base64; "delete" sends the Id and Version of the row shown.
/// </summary>
internal sealed record ServiceMaintenanceAsset(string Action, string Scope, int Id = 0, string Version = "", string Name = "", string? Description = null, string Base64 = "");
