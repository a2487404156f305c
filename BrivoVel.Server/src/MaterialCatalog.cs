/*
 * Loads the material catalog at construction from JSON under the content root's Configuration
 * folder: column, field, tab and related-grid definitions, plus creation default values. The
 * records below are the deserialization targets, and the related-source rules get the same folder
 * path. A missing file or malformed JSON throws from the constructor.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;

namespace BrivoVel.Server;

internal sealed record MaterialColumn(string Field, string Title, int Width, bool DefaultVisible, string Format, bool Integer = false, string? Lookup = null);
internal sealed record MaterialOption(string Value, string Label);
internal sealed record MaterialField(string Key, string Label, string Tab, string Kind, bool ReadOnly, string Editor = "text", MaterialOption[] Options = null, bool AllowCustom = false);
internal sealed record MaterialTab(string Id, string Title);
internal sealed record MaterialCatalogData(MaterialColumn[] Columns, MaterialField[] Fields, MaterialTab[] Tabs, Dictionary<string, MaterialColumn[]> RelatedGrids = null);

internal sealed class MaterialCatalog
{
    internal MaterialCatalogData Data { get; }

    internal static readonly string[] Types = new string[] {
        "Ticari Malzeme",
        "Hammadde",
        "Yarı Mamül",
        "Mamül",
        "Hizmet Kartı",
        "Malzeme Sınıfı",
        "Malzeme Sınıfı Hizmet",
        "Depozitolu Malzeme",
        "Hurda Ürün",
        "Sarf Malzemesi",
        "Taslak Malzeme",
        "Karma Koli"
    };

    internal Dictionary<string, string> CreationDefaults { get; }
    internal MaterialRelatedSourceRules RelatedSourceRules { get; }

    public MaterialCatalog(IWebHostEnvironment environment)
    {
        RelatedSourceRules = new MaterialRelatedSourceRules(Path.Combine(environment.ContentRootPath, "Configuration"));
        var source = File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "material-catalog.json"));
        // Names match case-insensitively, so camelCase JSON binds; a literal JSON null yields null
        // and raises this exception.
        Data = JsonSerializer.Deserialize<MaterialCatalogData>(source, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Malzeme kaynak kataloğu eksik.");
        // The document is disposed when the constructor ends, so values are copied out as strings
        // first.
        using var creation = JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "material-creation.json")));
        // Requires a root "values" object, or GetProperty throws; a number or boolean value makes
        // GetString throw.
        CreationDefaults = creation.RootElement.GetProperty("values").EnumerateObject().ToDictionary(
            p => p.Name,
            p => p.Value.ValueKind == JsonValueKind.Null ? null : p.Value.GetString());
    }
}
