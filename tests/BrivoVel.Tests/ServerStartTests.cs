using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrivoVel.Tests;

// The server's start (Program.Startup.cs) as appsettings.json sets it: no SystemDb, an access key given in Platform:AccessKey.
public sealed class ServerStartTests(ServerStartTests.Server server) : IClassFixture<ServerStartTests.Server>
{
    public sealed class Server : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("Platform:AccessKey", "test-access-key");
            builder.UseSetting("Platform:AccessKeyFile", Path.Combine(Path.GetTempPath(), "brivovel-" + Guid.NewGuid().ToString("N"), "key.sha256"));
        }
    }

    HttpClient Client()
    {
        var client = server.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        client.DefaultRequestHeaders.Add("X-Quantum-Client", "local-web");
        return client;
    }

    [Fact]
    public async Task Status_and_auth_status_answer()
    {
        using var client = Client();
        var status = await client.GetFromJsonAsync<JsonElement>("/");
        Assert.Equal("ready", status.GetProperty("status").GetString());
        var auth = await client.GetFromJsonAsync<JsonElement>("/api/auth/status");
        Assert.False(auth.GetProperty("authenticated").GetBoolean());
        Assert.True(auth.GetProperty("accessKeyConfigured").GetBoolean());
    }

    [Fact]
    public async Task Access_key_login_refuses_a_wrong_key_and_an_empty_body()
    {
        using var client = Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "wrong" })).StatusCode);
        var empty = await client.PostAsync("/api/auth/login", new StringContent("", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(4, (int)empty.StatusCode / 100);
    }

    [Fact]
    public async Task Erp_login_needs_the_access_key_then_the_database()
    {
        using var client = Client();
        var login = new { userName = "admin", password = "x", companyId = 0, language = "tr" };
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/erp-login", login)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-access-key" })).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.PostAsJsonAsync("/api/auth/erp-login", login)).StatusCode);
    }

    [Fact]
    public async Task Licence_activation_answers_as_its_code_says()
    {
        using var client = Client();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/licensing/activate", new { })).StatusCode);
        var legacy = await client.PostAsJsonAsync("/api/licensing/activate", new { licenseId = "L-1", userName = "admin", password = "x" });
        Assert.Equal(HttpStatusCode.Conflict, legacy.StatusCode);
        Assert.False((await legacy.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("activated").GetBoolean());
    }

    [Fact]
    public async Task Routes_that_require_authorization_answer_after_sign_in()
    {
        using var client = Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/reminders")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-access-key" })).StatusCode);
        var reminders = await client.GetAsync("/api/reminders");
        Assert.True((int)reminders.StatusCode < 500 || reminders.StatusCode == HttpStatusCode.ServiceUnavailable, reminders.StatusCode + " " + await reminders.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Installation_status_and_licence_agreements_answer_without_the_database()
    {
        using var client = Client();
        var status = await client.GetFromJsonAsync<JsonElement>("/api/installation/status");
        Assert.False(status.GetProperty("required").GetBoolean());
        var agreements = await client.GetFromJsonAsync<JsonElement>("/api/licensing/agreements");
        Assert.Equal(["Gizlilik", "KVKK", "Lisans"], agreements.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("type").GetString()).Order());
    }

    [Fact]
    public async Task Sample_material_card_opens_and_an_unknown_one_is_not_found()
    {
        using var client = Client();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-access-key" })).StatusCode);
        var card = await client.GetAsync("/api/materials/2");
        Assert.Equal(HttpStatusCode.OK, card.StatusCode);
        Assert.Contains("ÖRNEK-002", await card.Content.ReadAsStringAsync());
        var missing = await client.GetAsync("/api/materials/99");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("Örnek kart bulunamadı.", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sample_material_stock_report_leaves_its_columns_unfrozen()
    {
        using var client = Client();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-access-key" })).StatusCode);
        var options = await client.GetFromJsonAsync<JsonElement>("/api/material-stock-menus/1-3-2/options");
        var fields = options.GetProperty("fields").EnumerateArray().ToArray();
        Assert.NotEmpty(fields);
        Assert.All(fields, field => Assert.False(field.GetProperty("frozen").GetBoolean()));
    }

    [Fact]
    public async Task Supplier_customer_lookup_answers_without_a_search()
    {
        using var client = Client();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-access-key" })).StatusCode);
        var lookup = await client.GetAsync("/api/suppliers/customers?purpose=meeting");
        Assert.Equal(HttpStatusCode.OK, lookup.StatusCode);
        Assert.Equal(JsonValueKind.Array, (await lookup.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("customers").ValueKind);
    }

    [Fact]
    public async Task Series_transfer_needs_the_edit_right_not_only_read()
    {
        using var client = Client();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-access-key" })).StatusCode);
        // Without the database a session holds the read right only.
        var transfer = await client.PostAsJsonAsync("/api/production/series/transfer", new { scope = "demo", id = 1, version = "v", orderId = 2 });
        Assert.Equal(HttpStatusCode.Forbidden, transfer.StatusCode);
    }

    [Fact]
    public async Task Widget_layout_without_the_database_answers_as_demo()
    {
        using var client = Client();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-access-key" })).StatusCode);
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/widget-layout?form=FormMenu&grid=home")).GetProperty("isDemo").GetBoolean());
        var layout = new { items = BrivoVel.Server.WebWidgetLayoutStore.WidgetIds.Select(id => new { id, visible = true, width = 1, height = 350 }) };
        var save = await client.PostAsJsonAsync("/api/widget-layout", new { form = "FormMenu", grid = "home", layout });
        Assert.True((await save.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("isDemo").GetBoolean());
    }

    [Fact]
    public void Every_part_is_mapped()
    {
        var routes = server.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>().Select(e => "/" + e.RoutePattern.RawText?.TrimStart('/')).ToHashSet();
        foreach (var route in new[]
        {
            "/api/auth/verify-code", "/api/auth/send-sms-code", "/health/update-drain", "/api/customers",
            "/api/accounting-control", "/health/application-build", "/api/business-hours", "/api/crm/meeting-company",
            "/api/erp-flow/open", "/api/journal-numbering", "/api/pallet-cards", "/api/pallet-vouchers",
            "/api/account/password", "/api/retail/{kind}", "/api/sales-campaigns", "/api/sales-comparison/options",
            "/api/salespersons/delete", "/api/shipping-planning", "/api/transport/{kind}", "/api/account/photo",
            "/api/grid-layout", "/api/widget-layout", "/api/licensing/status", "/api/licensing/agreements",
            "/api/geography/{kind}", "/api/collateral/{mode}", "/api/payment-planning", "/api/work-planning/machines/{id:int}/image",
            "/api/service-interest/{mode}", "/api/data-transfer/companies", "/api/document-management", "/api/workflow/types",
            "/api/customer-exchange-difference/options", "/api/logistics-plate/{mode}/options", "/api/balance-plan",
            "/api/sectoral/construction/manufacturing", "/api/sectoral/construction/quick-create", "/api/currency-types",
            "/api/customer-transfer/preview", "/api/material-transfer/preview", "/api/foreign-trade/document-modes/{kind}",
            "/api/foreign-trade/{kind}", "/api/cash-flow/report", "/api/sectoral/definitions/{kind}",
            "/api/bank/mappings", "/api/cash/limit-cancel", "/api/document-accounting-codes/Cash/{id:int}/posting", "/api/e-transformation/ledger-archive",
            "/api/mrp/{mode}", "/api/lots/{kind}/definition", "/api/accounting/vouchers", "/api/installation/status",
            "/api/cooperative/company-transfer/companies", "/api/customer-statements/options",
            "/api/finance-approvals/{mode}", "/api/crm/finance", "/api/customer-map", "/api/projects",
            "/api/cash-console/report", "/api/pallet-reports/{kind}",
            "/api/stock-cost/options", "/api/free-reports/options",
            "/api/fixed-assets", "/api/integrations/panorama/context", "/api/company-definitions", "/api/cheque-workspace/{mode}",
            "/api/cheque-tracking/{mode}",
            "/api/outgoing-invoices/{kind}/{id:int}/status",
            "/api/accounting-adjustments/inflation/execute",
            "/api/import-vouchers", "/api/expense-console", "/api/personnel-workspace", "/api/finance-five/options",
            "/api/exchange-rates", "/api/cheque-receipts/save",
            "/api/electronic-tools/{kind}/send",
            "/api/material-gallery/definition", "/api/material-vouchers/definition", "/api/material-counts",
            "/api/mobile/approvals/{id:int}/reject", "/api/work-approvals/{kind}/{id:int}/reject", "/api/integrations/melrolia/execute",
            "/api/order-imports/{mode}/context",
            "/api/retail-labels/{mode}", "/api/restaurant/{mode}", "/api/retail-transfer/{mode}", "/api/ncr-pos", "/api/retail-agent/machines", "/api/retail-incoming/list",
            "/api/tax-codes/{mode}", "/api/tax-offices",
            "/api/production/series", "/api/consignment/money", "/api/dispatches/{kind}", "/api/document-line-prices/{family}",
            "/api/production/gantt-planning", "/api/incoming-invoices", "/api/invoices/{kind}", "/api/invoice-listing/read",
            "/api/loading-orders", "/api/material-vouchers", "/api/production/operational-work-orders", "/api/orders/{kind}",
            "/api/personnel-mobile", "/api/personnel-vouchers", "/api/production/tree-productions", "/api/production/operations",
            "/api/production/documents", "/api/production/panel", "/api/retail-pos", "/api/purchase-adjustments/{mode}",
            "/api/purchase-analysis/report", "/api/purchasing-pivot/{code}/workspace", "/api/quote-contracts", "/api/report-layouts",
            "/api/report-output/pdf", "/api/requests", "/api/sales-contracts/card", "/api/sent-electronic/{kind}",
            "/api/service-maintenance/{mode}", "/api/sectoral/station/shifts/{id:int}/editor", "/api/production/station-work-orders",
            "/api/weighbridge/{mode}",
            "/api/online-reconciliation/{mode}/call", "/api/production/operational-productions", "/api/dealers/transfer",
            "/api/accounting-posting/execute", "/api/risk-analysis/analyze", "/api/purchase-disputes",
        })
            Assert.Contains(route, routes);
    }
}
