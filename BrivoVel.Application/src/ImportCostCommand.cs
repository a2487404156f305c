namespace BrivoVel.Application;

/// <summary>
/// Applying an import voucher's costs: the write scope, the version Preview returned and the distribution key (Miktar or NetTutar).
/// </summary>
public sealed record ImportCostCommand(string Scope, string Version, string Key);
