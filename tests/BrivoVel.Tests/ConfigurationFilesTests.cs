using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace BrivoVel.Tests;

// The files under BrivoVel.Server/Configuration/ that the server's routes read.
public sealed class ConfigurationFilesTests(ServerStartTests.Server server) : IClassFixture<ServerStartTests.Server>
{
    // The server as ServerStartTests starts it (no SystemDb, so the demo branch): three catalogs read per request.
    [Fact]
    public async Task Three_catalogs_are_read_without_a_database()
    {
        // With cookie handling on, whatever the login sets is sent back on the three reads that
        // follow.
        using var client = server.CreateClient(new() { HandleCookies = true });
        client.DefaultRequestHeaders.Add("X-Quantum-Client", "local-web");
        // The login answers 204 with no body; anything else stops the test before any catalog is
        // read.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-access-key" })).StatusCode);
        var log = await client.GetFromJsonAsync<JsonElement>("/api/log-workspace/errors/options");
        // These expected values come straight from the JSON files, so editing a title, program or
        // module list there means editing them here too.
        Assert.Equal("99-012", log.GetProperty("module").GetProperty("program").GetString());
        var plate = await client.GetFromJsonAsync<JsonElement>("/api/logistics-plate/cameras/options");
        Assert.Equal("Plaka Kamera Tanımları", plate.GetProperty("source").GetProperty("title").GetString());
        var numbers = await client.GetFromJsonAsync<JsonElement>("/api/number-templates?mode=standard");
        Assert.Contains(numbers.GetProperty("modules").EnumerateArray(), m => m.GetProperty("module").GetInt32() == 11);
    }

    // Per file, the paths its reader looks up: a name is a property, "*" each array element (or property value), "k=v" the one array element
    // whose k is v (or, on an object, that property's value).
    static readonly Dictionary<string, string[]> Required = new()
    {
        ["accounting-posting"] = ["types/*/key", "types/*/module", "types/*/title", "groups", "descriptionOptions"],
        ["accounting-report-schema"] = ["tables/name=MuhasebeFisi/columns/*/type"],
        ["books-report-schema"] = ["tables/name=MuhasebeYevmiyeDefteri/columns/*/type", "tables/name=MuhasebeKebirDefteri/columns/*/type"],
        ["cheque-receipt-rules"] = ["sourceDefaults/totalScale"],
        ["company-display-controls"] = ["*/control"],
        ["company-fields"] = ["*/key", "*/control", "*/options"],
        ["company-web-fields"] = ["*"],
        ["crm-catalog"] = ["catalog/kind=meetings", "catalog/kind=support", "catalog/kind=actions", "catalog/kind=calls", "catalog/kind=payment-links", "catalog/code=26-2-3", "catalog/*/code"],
        ["customer-delete-rules"] = ["version=1", "rules/*/label", "rules/*/table", "rules/*/columns"],
        ["customer-guide-reports"] = ["paymentInvoice", "paymentDispatch"],
        ["dealer-catalog"] = [.. new[] { "stocks", "detail", "sales", "customers", "branch", "customer", "material", "sale" }.SelectMany(m => new[] { m + "/columns", m + "/formKey", m + "/sql" }), "defaults/customer", "defaults/branch", "defaults/material", "defaults/balance", "defaults/movement"],
        ["dispatch-ubl"] = ["tables/*/table"],
        ["dynamic-purchases"] = ["mode=purchases", "fields/*/field", "chartTypes", "sectors", "uses", "invoiceSelect", "dispatchSelect"],
        ["dynamic-sales"] = ["fields/*/field", "chartTypes", "sectors", "uses", "invoiceSelect", "dispatchSelect"],
        ["export-voucher-columns"] = [],
        ["export-reports"] = ["type=1/sql", "type=2/sql", "type=3/sql", "type=4/sql"],
        ["fixed-assets"] = ["columns/FormDemirbaslar", "fields/key=Turu/options", "standards"],
        ["foreign-trade-operations"] = ["catalog/kind=warehouse", "catalog/kind=warehouse-costs", "catalog/kind=transit", "catalog/kind=import-costs", "catalog/kind=imports/columns", "packages/*/code", "packages/*/name"],
        ["foreign-trade-standards"] = ["delivery/*/code", "transport/*/code"],
        ["geography-defaults"] = ["countries/*/IkiliKod", "cities/*/PlakaNo", "districts"],
        ["interest-rate-defaults"] = ["*"],
        ["log-workspace"] = [.. new[] { "users", "errors", "security", "commerce", "navigation", "records", "passages" }.Select(m => "modes/mode=" + m)],
        ["logistics-plate"] = [.. new[] { "vehicles", "cameras", "settings", "live", "manual", "readings", "reports", "statistics" }.Select(m => "modes/mode=" + m)],
        ["material-catalog"] = ["columns/*/field", "fields/*/key", "tabs/*/id", "relatedGrids/gridViewFiyatlar/*/field", "relatedGrids/gridViewBarkod/*/field"],
        ["material-creation"] = ["values"],
        ["material-delete-rules"] = ["version=1", "owned", "blockers/table=BelgeDetaylari/column"],
        ["material-fifo"] = ["columns/*/field"],
        ["material-movement-catalog"] = ["columns/*/field", "direct", "types", "summaryTypes", "restricted"],
        ["material-voucher-rules"] = ["sourceDefaults/totalScale"],
        ["number-templates"] = ["modules", "dynamicModules", "defaults/*/module", "defaults/*/operation", "defaults/*/description", "defaults/*/prefix", "defaults/*/number", "defaults/*/length"],
        ["online-reconciliation"] = [],
        ["online-report-schemas"] = ["online-customer/Name=CariMutabakat/Columns/*/Type", "online-babs/Name=DataTableBaBs/Columns/*/Type"],
        ["online-soap-schema"] = ["*"],
        ["outgoing-ubl"] = ["tables/table=Bolumler"],
        ["personnel-extra-earnings"] = ["*"],
        ["personnel-fields"] = ["fields/*/key", "fields/*/label", "columns/*/field"],
        ["personnel-holidays"] = ["fixed/*/month", "fixed/*/day", "religious/*/ramadan", "religious/*/sacrifice"],
        ["personnel-related"] = ["movements/*/field", "assets/*/field", "work/*/field", "attendance/*/field"],
        ["personnel-six"] = ["*"],
        ["personnel-workspace"] = ["program=7-1-10/table", "*/fields", "*/columns", "*/standards"],
        ["producer-receipt-rules"] = ["sourceDefaults/totalScale"],
        ["production-report-schema"] = [.. new[] { "UretimRecetesi", "UretimReceteDetayi", "UretimReceteGiderleri", "UretimReceteAmbalajlari" }.Select(t => "tables/name=" + t + "/columns/*/type")],
        ["professional-receipt-rules"] = ["sourceDefaults/totalScale"],
        ["profitability"] = [.. new[] { "detail", "customer", "material", "document", "category", "expenses", "income", "returns" }.Select(m => "modes/key=" + m + "/fields/*/field"), "gridColumns", "mainSql", "expensesSql", "incomeSql", "returnsSql", "details/*/numeric", "details/*/format"],
        ["purchase-analysis"] = ["columns"],
        ["report-data-schemas"] = [.. new[] { "CariHesapAyrintiliTahsilEdilecekler", "CariHesapMutabakat", "CariHesapBaBsMutabakat" }.Select(t => "name=DataSetFinans/tables/name=" + t + "/columns/*/type")],
        ["risk-analysis"] = ["columns", "listColumns", "listMenu", "editorMenu"],
        ["sales-contracts"] = [],
        ["service-maintenance"] = ["modes/contract/fields/field=SozlesmePeriyoduTipi/options", "modes/service/fields/field=DurumKodu", "modes/electric/fields/field=ServisTipiKodu", "modes/serial/fields/field=ServisTakipDurumu", "modes/*/table"],
        ["supplier-ui"] = ["meetings", "actions"],
        ["user-fields"] = ["fields/key=KullaniciAdi", "fields/*/kind"],
    };

    [Fact]
    public void Each_json_file_holds_what_its_reader_looks_up()
    {
        // Climbs from the test's output folder until a folder holds BrivoVel.Server. If none does,
        // Parent becomes null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "BrivoVel.Server"))) dir = dir.Parent!;
        var files = Directory.GetFiles(Path.Combine(dir.FullName, "BrivoVel.Server", "Configuration"), "*.json").ToDictionary(f => Path.GetFileNameWithoutExtension(f));
        // The key sets must be equal. A new file with no entry here fails, and so does an entry
        // with no file. An empty path list only requires the file to exist and parse.
        Assert.Equal(Required.Keys.Order(), files.Keys.Order());
        foreach (var (name, paths) in Required)
        {
            // Parse throws on malformed JSON, so every file is checked for syntax even when it has
            // no paths.
            using var document = JsonDocument.Parse(File.ReadAllText(files[name]));
            foreach (var path in paths) Has(document.RootElement, path.Split('/'), name + ": " + path);
        }
        // ProfitabilityStore.BuildSql adds the original quantity columns only after this exact text.
        using var mode = JsonDocument.Parse(File.ReadAllText(files["profitability"]));
        // Contains is ordinal and case-sensitive, so the two spaces and the brackets must stay
        // exactly as written.
        Assert.Contains("Select  [CARIKODU]", mode.RootElement.GetProperty("mainSql").GetString());
    }

    /// <summary>
    /// Walks one path segment per call. An empty remainder means the path was found.
    /// </summary>
    static void Has(JsonElement e, string[] path, string where)
    {
        if (path.Length == 0) return;
        var (segment, rest) = (path[0], path[1..]);
        // On an empty array or object, "*" checks nothing beneath it and passes.
        if (segment == "*") { Assert.True(e.ValueKind is JsonValueKind.Array or JsonValueKind.Object, where); foreach (var item in e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : e.EnumerateObject().Select(p => p.Value)) Has(item, rest, where); return; }
        // A segment that starts with '=' has eq 0 and is looked up as a plain property name.
        var eq = segment.IndexOf('=');
        if (eq > 0 && e.ValueKind == JsonValueKind.Array)
        {
            // Values are compared as text through ToString, so "type=1" matches the number 1 but
            // not 1.0. Two matching elements fail just like none.
            var matches = e.EnumerateArray().Where(x => x.TryGetProperty(segment[..eq], out var v) && v.ToString() == segment[(eq + 1)..]).ToArray();
            Assert.True(matches.Length == 1, where);
            Has(matches[0], rest, where);
            return;
        }
        // On a non-array, "k=v" only compares that property and ends the walk, so any segments
        // after it are not checked.
        if (eq > 0) { Assert.True(e.TryGetProperty(segment[..eq], out var value) && value.ToString() == segment[(eq + 1)..], where); return; }
        // A plain name needs an object, so it fails on an array or a scalar.
        Assert.True(e.ValueKind == JsonValueKind.Object, where);
        Assert.True(e.TryGetProperty(segment, out var child), where);
        Has(child, rest, where);
    }
}
