/*
 * Serves the production document HTTP endpoints. Each request first passes a permission check
 * against a program code, then a demo-mode gate. It then opens a company database connection and
 * builds a per-user context from system database rows. The actual work is handed to a
 * ProductionDocumentStore or a caller-supplied delegate. The order matters: permissions are
 * checked before the demo gate, so in demo mode a write fails with access denied rather than with
 * the 409 rule error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using ImageMagick;
using BrivoVel.Application;

namespace BrivoVel.Server
{
    internal sealed class ProductionDocumentService
    {
        private FormMenu menu;
        private ErpIdentityService identities;
        private ErpDatabaseSettings settings;
        private IConfiguration config;
        private IWebHostEnvironment env;

        /// <summary>
        /// Default program code for permission checks and customer lists. Panel operations check
        /// against "5-2-6" instead.
        /// </summary>
        internal const string Program = "5-2-2";
        public ProductionDocumentService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, IWebHostEnvironment environment)
        {
            this.menu = menu; this.identities = identities; this.settings = settings; this.config = config; this.env = environment;
        }

        /// <summary>
        /// Demo mode applies when database settings are not configured or when the
        /// Platform:ForceDemo flag is set. It changes both the permission answer and which
        /// responses are built.
        /// </summary>
        private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
        /// <summary>
        /// Colon-joined key of user id, company id and company number. For example, user 7 in
        /// company 3 numbered "01" gives "7:3:01".
        /// </summary>
        private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
        /// <summary>
        /// In demo mode only "Oku" is granted and nothing is loaded or queried. Otherwise the menu
        /// is loaded first, so the active user and company are populated. Then both company access
        /// and the per-program customer permission must hold. Because &amp;&amp; short-circuits,
        /// the customer permission is not queried when company access is denied.
        /// </summary>
        internal async Task<bool> Permission(string op, CancellationToken ct, string program = Program)
        {
            if (Demo) return op == "Oku";
            await menu.YukleAsync(ct);
            return await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct) &&
                   await identities.CustomerPermission(menu.AktifKullanici, op, ct, program);
        }
        /// <summary>
        /// Turns a failed Permission check into ErpAccessDeniedException, always against the
        /// default program code.
        /// </summary>
        private async Task Demand(string op, CancellationToken ct)
        {
            if (!await Permission(op, ct, Program)) throw new ErpAccessDeniedException();
        }
        /// <summary>
        /// Builds the context on a separate system connection, which is disposed when this method
        /// returns and before the store uses the company connection. Single() throws unless exactly
        /// one user row and exactly one company row match. The extra policy keys are added onto the
        /// company row dictionary.
        /// </summary>
        private async Task<ProductionDocumentContext> Context(CancellationToken ct, string program = Program)
        {
            await using SqlConnection control = menu.SistemBaglantisiOlustur();
            await control.OpenAsync(ct);
            var flags = (await SqlRowReader.Read(control, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id))).Single();
            var policy = (await SqlRowReader.Read(control, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
            policy["SirketKodu"] = menu.SirketNo;
            // The "is true" pattern treats null, DBNull or a missing column as false, so only a
            // stored boolean true enables coloured rows.
            policy["ProductionColorRows"] = flags.GetValueOrDefault("RenkliSatirUygulansin") is true;
            policy["OperationalDepartment"] = menu.BolumNo ?? string.Empty;
            var customers = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, program);
            // Cost visibility: admins always; otherwise UretimMaliyetGorebilir must be true and
            // DigerYetkiFiyatTutarsalAlanlarKapali must not be true. Cancel rights: admins, or
            // FaturaIptalYetkisiVar true.
            return new ProductionDocumentContext(menu.SirketNo, menu.AktifSirket.Id, menu.AktifKullanici.Id, menu.AktifKullanici.UserName, menu.AktifKullanici.DisplayName,
                Scope, customers, menu.AktifKullanici.Admin, menu.AktifKullanici.Admin || (flags.GetValueOrDefault("UretimMaliyetGorebilir") is true && flags.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true), menu.AktifKullanici.Admin || flags.GetValueOrDefault("FaturaIptalYetkisiVar") is true, policy);
        }
        /// <summary>
        /// Read permission is always demanded, then the requested operation if it differs. For
        /// example, "Duzenle" needs both "Oku" and "Duzenle". In demo mode reads pass the
        /// permission check and then hit the 409 error, while writes fail earlier with access
        /// denied.
        /// </summary>
        private async Task<object> With(string op, Func<ProductionDocumentStore, Task<object>> work, CancellationToken ct)
        {
            await Demand("Oku", ct);
            if (op != "Oku") await Demand(op, ct);
            if (Demo) throw new CardRuleException("Örnek ortamda üretim kaydı bulunmuyor; kayıt kapalıdır.", 409, null);
            await using SqlConnection connection = menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            // The context is fetched after the company connection opens. Both live only for the
            // duration of the work delegate, because the connection is disposed on return.
            return await work(new ProductionDocumentStore(connection, await Context(ct), settings.CommandTimeoutSeconds, false));
        }
        /// <summary>
        /// Same gate as With, but for an arbitrary program code, and the delegate gets the raw
        /// connection, context and timeout. Since &amp;&amp; binds tighter than ||, access is
        /// denied if read fails, or if a non-read op fails its own check.
        /// </summary>
        internal async Task<object> WithProgram(string program, string op, Func<SqlConnection, ProductionDocumentContext, int, Task<object>> work, CancellationToken ct)
        {
            if (!await Permission("Oku", ct, program) || op != "Oku" && !await Permission(op, ct, program)) throw new ErpAccessDeniedException();
            if (Demo) throw new CardRuleException("Örnek ortamda üretim kaydı bulunmuyor; kayıt kapalıdır.", 409, null);
            await using SqlConnection connection = menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            return await work(connection, await Context(ct, program), settings.CommandTimeoutSeconds);
        }
        /// <summary>
        /// Each of the three Permission calls reloads the menu and queries separately. In demo mode
        /// the response carries the static header and line field definitions with empty lists.
        /// Otherwise departments and field options come from the store.
        /// </summary>
        internal async Task<object> Definition(CancellationToken ct)
        {
            await Demand("Oku", ct);
            bool add = await Permission("Ekle", ct, Program), edit = await Permission("Duzenle", ct, Program), delete = await Permission("Cikar", ct, Program);
            var permissions = new { Add = add, Edit = edit, Delete = delete };
            if (Demo) return new { Demo = true, Scope = "demo", Permissions = permissions, Departments = Array.Empty<object>(), Fields = new { Panel = false, ProductionCost = false, Header = ProductionDocuments.Header, Lines = ProductionDocuments.Lines, Kinds = Array.Empty<object>(), Statuses = Array.Empty<object>() } };
            return await With("Oku", async s => new { Demo = false, Scope, Permissions = permissions, Departments = await s.List(ct), Fields = await s.Options(ct) }, ct);
        }
        /// <summary>
        /// Operation choice: inspect always needs "Oku". An existing id that is not being copied
        /// needs "Duzenle". Anything else needs "Ekle". For example, id 15 with copy set needs
        /// "Ekle", and id 0 needs "Ekle".
        /// </summary>
        internal Task<object> Open(int id, bool component, bool copy, bool inspect, CancellationToken ct) => With(inspect ? "Oku" : id > 0 && !copy ? "Duzenle" : "Ekle", s => s.Copy(id, ct, inspect, component, copy), ct);
        internal async Task<object> Save(ProductionDocumentWrite input, bool apply, CancellationToken ct)
        {
            // Sending panel completion data also requires read access on program "5-2-6", on top
            // of the add or edit check below.
            if (input.PanelCompletion is not null && !await Permission("Oku", ct, "5-2-6")) throw new ErpAccessDeniedException();
            // apply false only calculates and true persists, but both are gated identically.
            return await With(input.Id > 0 ? "Duzenle" : "Ekle", s => s.CalculateOrSave(input, apply, ct), ct);
        }
        /// <summary>
        /// The demo check comes before WithProgram. Demo Permission grants "Oku", so demo callers
        /// get an empty panel shape instead of the 409 error.
        /// </summary>
        internal async Task<object> PanelDefinition(int mode, int machine, CancellationToken ct)
        {
            if (!await Permission("Oku", ct, "5-2-6")) throw new ErpAccessDeniedException();
            if (Demo) return new { Demo = true, Scope = "demo", Open = false, Machines = Array.Empty<object>(), Jobs = Array.Empty<object>() };
            return await WithProgram("5-2-6", "Oku", (connection, context, timeout) => new ProductionDocumentStore(connection, context, timeout, false).PanelList(mode, machine, ct), ct);
        }
        internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
        {
            // Only module 9, type 7 with a positive document id is accepted. The production kind,
            // customer, cash, material, department and project filters must all be unset or empty,
            // and visibility must be "all". Any other combination raises ArgumentException.
            if (input.Module != 9 || input.Type != 7 || input.DocumentId <= 0 || input.ProductionKind is not null || input.CustomerId != 0 ||
                input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Visibility != "all")
                throw new ArgumentException("Üretim baskı filtreleri geçersiz.");
            object? value = await With("Oku", async s => await s.Print(input.DocumentId, ct), ct);
            // The cast relies on the store's Print returning a ReportDataSnapshot. Any other type
            // would throw InvalidCastException here.
            return (ReportDataSnapshot)value!;
        }
        /// <summary>
        /// A fresh MaterialMovementCatalog is built from the hosting environment on every call.
        /// </summary>
        private Task<object> History(string kind, MaterialMovementRequest input, CancellationToken ct) => With("Oku", x => x.History(kind, input, settings, new MaterialMovementCatalog(env), ct), ct);
        /// <summary>
        /// Registers the endpoints, with the service resolved per request and every handler wrapped
        /// by ProductionResults.Run. Delete needs "Cikar", serial deletion and quality saving need
        /// "Duzenle", and lookups, component queries and plans need only "Oku".
        /// </summary>
        internal static void Map(WebApplication app)
        {
            app.MapGet("/api/production/documents", (ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.Definition(ct)));
            // A missing id becomes 0, which Open treats as a new document. Each flag is true only
            // when the query value is exactly true.
            app.MapGet("/api/production/documents/open", (int? id, bool? component, bool? copy, bool? inspect, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.Open(id ?? 0, component == true, copy == true, inspect == true, ct)));
            app.MapGet("/api/production/documents/numbers", (string? department, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Numbers(department ?? "", ct), ct)));
            app.MapGet("/api/production/documents/lookup/{kind}", (string kind, string? search, int? product, int? page, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.RawSelectRows(kind, search ?? "", product ?? 0, page ?? 0, ct), ct)));
            app.MapGet("/api/production/documents/source/{kind}/{id:int}", (string kind, int id, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Source(kind, id, ct), ct)));
            // Calculate and save share one handler path and differ only in the apply flag passed
            // to Save.
            app.MapPost("/api/production/documents/calculate", (ProductionDocumentWrite input, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.Save(input, false, ct)));
            app.MapPost("/api/production/documents/save", (ProductionDocumentWrite input, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.Save(input, true, ct)));
            app.MapPost("/api/production/documents/delete", (ProductionDocumentCommand input, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Cikar", x => x.Delete(input, ct), ct)));
            app.MapGet("/api/production/documents/{id:int}/serials", (int id, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Serials(id, ct), ct)));
            app.MapPost("/api/production/documents/{id:int}/serials/{serial:int}/delete", (int id, int serial, ProductionDocumentCommand input, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Duzenle", x => x.DeleteSerial(id, serial, input, ct), ct)));
            app.MapGet("/api/production/documents/{id:int}/serials/{serial:int}/quality", (int id, int serial, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.SerialQuality(id, serial, ct), ct)));
            app.MapPost("/api/production/documents/{id:int}/serials/{serial:int}/quality", (int id, int serial, ProductionSerialQualityWrite input, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Duzenle", x => x.SaveSerialQuality(id, serial, input, ct), ct)));
            app.MapGet("/api/production/documents/components", (int product, int? component, int? warehouse, DateTime? date, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Components(product, component ?? 0, warehouse ?? 0, ct, date), ct)));
            // Computing component results reads no permission beyond "Oku", even though it is a
            // POST.
            app.MapPost("/api/production/documents/components/results", (ProductionComponentInput input, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.ComponentResults(input.Materials, input.Quantities, input.Factors, ct), ct)));
            app.MapPost("/api/production/documents/components/plan", (ProductionComponentPlan input, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.ComponentPlan(input, ct), ct)));
            // Missing paging values default to page 1, 50 rows, sorted by "Tarih" descending. The
            // remaining movement request fields are fixed here rather than taken from the query.
            app.MapGet("/api/production/documents/price-history", (int materialId, string kind, int? page, int? pageSize, string? sort, bool? descending, string? search, string? filters, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.History(kind, new MaterialMovementRequest(materialId, page ?? 1, pageSize ?? 50, sort ?? "Tarih", descending ?? true, search, filters, null, "all", null, null, 0), ct)));
            app.MapPost("/api/production/documents/price-history/select", (ProductionHistoryChoice input, ProductionDocumentService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.ChooseHistory(input, ct), ct)));
        }
    }
}
