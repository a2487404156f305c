namespace BrivoVel.Server;

/// <summary>
/// The option answers of a service serial: one item per question of the material's option set; Clear removes all answers.
/// </summary>
internal sealed record ServiceMaintenanceOptionsSave(string Version, string Scope, bool Clear = false, ServiceMaintenanceOptionsSave.Item[]? Items = null)
{
    internal sealed record Item(int SetId, string Selection, decimal ExtraPrice = 0, int? Currency = null, decimal PurchasePrice = 0, int? PurchaseCurrency = null);
}
