/*
 * Loads a JSON catalog of material movement columns once from the content root and derives column
 * lists from it, dropping price-sensitive fields when asked and retitling the salesperson columns.
 * The request record carries paging, sorting, search, warehouse, visibility, date-range and
 * customer parameters.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;
using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class MaterialMovementCatalog
{
    public MaterialMovementCatalog(IWebHostEnvironment environment)
    {
        // Property names match case-insensitively; a null result throws, while a missing file or
        // malformed JSON fails in the read or deserialize call.
        Data = JsonSerializer.Deserialize<MaterialMovementData>(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "material-movement-catalog.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("Malzeme hareket kaynak kataloğu eksik.");
    }

    internal MaterialMovementData Data { get; }
    /// <summary>
    /// Each column is a `with` copy, so the catalog is not changed; with all=true the Bakiye column
    /// stays listed but is hidden by default.
    /// </summary>
    internal MaterialColumn[] Columns(bool hidePrices, bool all = false) => Data.Columns.Where(c => !hidePrices || !Sensitive(c.Field)).Select(c => c with { Title = c.Field == nameof(Hareket.PKodu) ? "Satış Tems(Plasiyer) Kodu" : c.Field == nameof(Hareket.PAdi) ? "Satış Tems(Plasiyer) Adı" : c.Field == nameof(Hareket.PlasiyerId) ? "Satış Tems(Plasiyer)" : c.Title, DefaultVisible = (!all || c.Field != nameof(Hareket.Bakiye)) && c.DefaultVisible }).ToArray();
    /// <summary>
    /// Isk7 and EkKdv count as sensitive even when the Restricted list omits them.
    /// </summary>
    internal bool Sensitive(string field) => Data.Restricted.Contains(field, StringComparer.OrdinalIgnoreCase) || field is nameof(Hareket.Isk7) or nameof(Hareket.EkKdv);
}

internal sealed record MaterialMovementRequest(int MaterialId, int Page = 1, int PageSize = 50, string Sort = nameof(Hareket.Tarih), bool Descending = false, string? Search = null, string? Filters = null, string? Warehouse = null, string Visibility = "all", DateOnly? From = null, DateOnly? To = null, int CustomerId = 0);
