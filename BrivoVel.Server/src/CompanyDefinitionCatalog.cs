/*
 * Reads company field and display-control definitions from JSON files in the content root's
 * Configuration folder once, at construction, and exposes them as read-only arrays. Fields merge
 * two files: every entry of the primary file first, then only those web entries whose key matches
 * no primary key.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;

namespace BrivoVel.Server;

internal sealed record CompanyDefinitionField(
    string Key,
    string Control,
    string Label,
    string Tab,
    string Subtab,
    string Kind,
    bool Secret,
    string[] Options,
    bool OptionIndex,
    JsonElement Default,
    int Order,
    int SourceLine,
    string Expression,
    string? Section = null,
    bool ReadOnly = false,
    string? Placeholder = null);

internal sealed record CompanyDefinitionDisplayControl(
    string Control,
    string Label,
    string Tab,
    string Subtab,
    string Kind,
    bool Default,
    int Order,
    string Reason,
    string[]? Options = null,
    string? Value = null);

internal sealed class CompanyDefinitionCatalog
{
    public CompanyDefinitionCatalog(IWebHostEnvironment environment)
    {
        Fields = LoadFields(environment);
        var displayPath = Path.Combine(environment.ContentRootPath, "Configuration", "company-display-controls.json");
        // Case-insensitive binding lets camelCase JSON property names fill the PascalCase record
        // parameters.
        var displayOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // The null check covers only a file whose content is the JSON literal null. A missing file
        // throws from File.ReadAllText instead.
        DisplayControls = JsonSerializer.Deserialize<CompanyDefinitionDisplayControl[]>(File.ReadAllText(displayPath), displayOptions)
            ?? throw new InvalidOperationException("Şirket görünür kontrol kataloğu bulunamadı.");
    }

    private static CompanyDefinitionField[] LoadFields(IWebHostEnvironment environment)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var sourcePath = Path.Combine(environment.ContentRootPath, "Configuration", "company-fields.json");
        var webPath = Path.Combine(environment.ContentRootPath, "Configuration", "company-web-fields.json");
        var source = JsonSerializer.Deserialize<CompanyDefinitionField[]>(File.ReadAllText(sourcePath), options)
            ?? throw new InvalidOperationException("Şirket alan kataloğu bulunamadı.");
        var web = JsonSerializer.Deserialize<CompanyDefinitionField[]>(File.ReadAllText(webPath), options)
            ?? throw new InvalidOperationException("Web şirket alan kataloğu bulunamadı.");
        var result = new List<CompanyDefinitionField>();
        result.AddRange(source);
        // Keys are compared ignoring case. For example, primary keys "Name" and web keys "name"
        // and "Logo" give "Name" then "Logo". Duplicates inside one file are kept as they are.
        result.AddRange(web.Where(field => !source.Any(existing => string.Equals(existing.Key, field.Key, StringComparison.OrdinalIgnoreCase))));
        return result.ToArray();
    }

    internal CompanyDefinitionField[] Fields { get; }
    internal CompanyDefinitionDisplayControl[] DisplayControls { get; }

    internal void VerifyBankAccountDeletion()
    {
    }

    internal void VerifyLifecycle()
    {
    }
}
