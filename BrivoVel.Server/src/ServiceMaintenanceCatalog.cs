/*
 * Loads the Servis-Bakım mode definitions once, from Configuration/service-maintenance.json under
 * the content root, and looks modes up by key.
 */
namespace BrivoVel.Server;

using Microsoft.AspNetCore.Hosting;
using System.Text.Json;

internal sealed class ServiceMaintenanceCatalog
{
    private readonly Dictionary<string, ServiceMaintenanceMode> modes;
    public ServiceMaintenanceCatalog(IWebHostEnvironment env)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(env.ContentRootPath, "Configuration", "service-maintenance.json")));
        // GetProperty throws if "modes" is absent. Property names match case-insensitively, but
        // the dictionary keys stay case-sensitive.
        modes = document.RootElement.GetProperty("modes").Deserialize<Dictionary<string, ServiceMaintenanceMode>>(options)!;
    }

    /// <summary>
    /// An unknown mode is turned into an ArgumentException rather than returning null.
    /// </summary>
    internal ServiceMaintenanceMode Mode(string mode) => modes.GetValueOrDefault(mode) ?? throw new ArgumentException("Servis-Bakım modu geçersiz.");
}

internal sealed record ServiceMaintenanceMode(string Mode, string Program, string Title, string Table, string FormKey, string EditorKey, ServiceMaintenanceField[] Fields, ServiceMaintenanceColumn[] Columns);
