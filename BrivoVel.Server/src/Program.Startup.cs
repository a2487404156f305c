/*
 * Either runs a one-shot automatic-update job and exits, or builds and runs the web host. In web
 * mode it registers named HTTP clients, cookie authentication, session, data protection and the
 * application services. It then runs startup checks: database settings, update recovery, the
 * access key and the first-install setup. After that it builds a middleware chain that every
 * request passes through in order: response headers, update maintenance, a per-request log scope
 * with an audit record for API calls, an authentication gate, and license and seat checks. Last it
 * maps the authentication and customer routes inline, lets each service map its own routes, and
 * runs the host.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Contracts;
using BrivoVel.Server;

// The updater starts `dotnet Server.dll --contentRoot <site> --automatic-update-migrate <run> --update-host <file>` (or --automatic-update-tick).
if (args.Contains("--automatic-update-migrate") || args.Contains("--automatic-update-tick"))
{
    // In update mode the configuration comes only from the command-line arguments, not from the
    // web builder's configuration sources.
    var jobConfiguration = AutomaticUpdateConfiguration.Load(args);
    // The job's result becomes the process exit code for the updater to read. The return ends the
    // program before a web builder exists, so none of the registrations or middleware below apply
    // to update runs.
    Environment.ExitCode = await AutomaticUpdateCommand.Run(args, jobConfiguration, new ErpDatabaseSettings(jobConfiguration));
    return;
}

var builder = WebApplication.CreateBuilder(args);

// Scopes are included so the dictionary opened per request further down (user, company, trace id)
// is attached to every JSON log entry written while that request runs.
builder.Logging.AddJsonConsole(options => options.IncludeScopes = true);
// Automatic redirects are off, so a 3xx answer comes back to the caller as a response instead of
// being followed. A buffered response larger than 32768 bytes makes the call fail instead of
// growing memory.
builder.Services.AddHttpClient(WebLoginSecurity.HttpName, client =>
{
    client.Timeout = TimeSpan.FromSeconds(30);
    client.MaxResponseContentBufferSize = 32768;
}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
// Same shape as the login security client but with a shorter 12 second timeout and a 1 MiB buffer
// cap, for responses that can be larger.
builder.Services.AddHttpClient(IWebSessionAccess.HttpName, client =>
{
    client.Timeout = TimeSpan.FromSeconds(12);
    client.MaxResponseContentBufferSize = 1_048_576;
}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
// The interface resolves to the WebLoginSecurity singleton registered further down, so both
// service types share one instance and its state. The factory runs at resolve time, so the
// registration order does not matter.
builder.Services.AddSingleton<IWebSessionAccess>(sp => sp.GetRequiredService<WebLoginSecurity>());
// The license clients bypass any system proxy and allow only 5 seconds. The 8192 and 128 byte caps
// limit these calls to short answers.
builder.Services.AddHttpClient(WebLicenseSoapClient.HttpName, c =>
{
    c.Timeout = TimeSpan.FromSeconds(5);
    c.MaxResponseContentBufferSize = 8192;
}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false });
builder.Services.AddHttpClient(WebServerLicense.HttpName, c =>
{
    c.Timeout = TimeSpan.FromSeconds(5);
    c.MaxResponseContentBufferSize = 128;
}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false });
builder.Services.AddHttpClient(CustomerFormConfiguration.HttpName, c =>
{
    c.Timeout = TimeSpan.FromSeconds(30);
    c.MaxResponseContentBufferSize = 32768;
}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
// Registered under a string literal rather than a HttpName constant, so any code creating this
// client must use exactly the same literal.
builder.Services.AddHttpClient("ErpLookup", client =>
{
    client.Timeout = TimeSpan.FromSeconds(8);
    client.MaxResponseContentBufferSize = 32768;
}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
// Built once here from the builder configuration. The update job builds its own instance from the
// job configuration instead.
builder.Services.AddSingleton(new ErpDatabaseSettings(builder.Configuration));
// The factory runs on first resolve and points the rules at the Configuration folder under the
// content root.
builder.Services.AddSingleton(sp => new OrderSourceRules(Path.Combine(sp.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "Configuration")));
// Only a timeout is set here, so this client keeps the default response buffer limit, and its 90
// seconds is the longest timeout in this file.
builder.Services.AddHttpClient(CustomerCardService.HttpName, http => http.Timeout = TimeSpan.FromSeconds(90));
builder.Services.AddHttpClient(ErpTaxpayerClient.HttpName, client =>
{
    client.Timeout = TimeSpan.FromSeconds(20);
    client.MaxResponseContentBufferSize = 2_000_000;
});
builder.Services.AddSingleton<IHksRemote>(_ => new HksSoapClient(null));
// Queue files live under App_Data/RetailAgent in the content root. Because this is a singleton,
// every request shares one queue instance.
builder.Services.AddSingleton(sp => new RetailAgentQueue(Path.Combine(sp.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "App_Data", "RetailAgent")));
builder.Services.AddHttpClient(HksSoapClient.HttpName, client =>
{
    client.Timeout = TimeSpan.FromSeconds(20);
}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
// One instance is both the hosted background service and the object whose Apply runs in the header
// middleware, so state it builds in the background is visible per request.
builder.Services.AddSingleton<WebMapFrameHost>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<WebMapFrameHost>());
// Resolving IErpEditionLicense yields the same ErpWidgetLicense singleton that is registered by
// its class type further down.
builder.Services.AddSingleton<IErpEditionLicense>(sp => sp.GetRequiredService<ErpWidgetLicense>());
// Besides the timeout and buffer cap, every request from this client carries a fixed User-Agent
// header.
builder.Services.AddHttpClient(EDortRemote.HttpName, client =>
{
    client.Timeout = TimeSpan.FromSeconds(20);
    client.MaxResponseContentBufferSize = 2_000_000;
    client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; QuantumERP-WebApp)");
});
// "Cookies" is both the default scheme and the one used by every SignInAsync and SignOutAsync call
// in this file.
builder.Services.AddAuthentication("Cookies")
    .AddCookie("Cookies", options =>
    {
        options.Cookie.Name = "BrivoVel.Auth";
        options.Cookie.HttpOnly = true;
        options.Cookie.SameSite = SameSiteMode.Strict;
        // With sliding expiration off, the lifetime is absolute: a cookie issued at minute 0
        // expires at minute 240 even if the user was active at minute 239.
        options.ExpireTimeSpan = TimeSpan.FromMinutes(240);
        options.SlidingExpiration = false;
        // Unauthenticated challenges get a bare 401 instead of a redirect to a login page, which
        // suits the JSON API clients.
        options.Events.OnRedirectToLogin = context =>
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        };
    });
builder.Services.AddAuthorization();
// The session cookie is separate from the auth cookie. Its 240 minute idle timeout restarts on
// each use. It holds CompanyId and LocalAccessGranted for the handlers below.
builder.Services.AddSession(options =>
{
    options.Cookie.Name = "BrivoVel.Company";
    options.Cookie.HttpOnly = true;
    options.Cookie.SameSite = SameSiteMode.Strict;
    options.IdleTimeout = TimeSpan.FromMinutes(240);
});
builder.Services.AddSingleton<WebLicenseSessionStore>();
builder.Services.AddSingleton<AutomaticUpdateMaintenance>();
builder.Services.AddAntiforgery();
builder.Services.AddProblemDetails();
// The policies are defined by WebAppPerformance.ConfigureRateLimiting. They only take effect
// because UseRateLimiter is added to the pipeline after build.
builder.Services.AddRateLimiter(WebAppPerformance.ConfigureRateLimiting);
builder.Services.AddResponseCompression();
// The session registered above stores its data in this in-process cache, so session values are
// lost when the process restarts.
builder.Services.AddDistributedMemoryCache();
builder.Services.AddMemoryCache();
builder.Services.AddHttpContextAccessor();
// Keys are written under App_Data/DataProtectionKeys with a fixed application name. This lets auth
// and session cookies issued before a restart still be read afterwards.
builder.Services.AddDataProtection().SetApplicationName("BrivoVel.WebApp")
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(builder.Environment.ContentRootPath, "App_Data", "DataProtectionKeys")));
// Runs in the background for the whole host lifetime, independent of requests.
builder.Services.AddHostedService<WebLicenseRefreshWorker>();
builder.Services.AddSingleton<WebAppAudit>();
builder.Services.AddSingleton<WebDatabaseErrors>();
builder.Services.AddSingleton<ErpWidgetLicense>();
builder.Services.AddSingleton<CustomerDeleteRules>();
builder.Services.AddSingleton<LegacyPasswordVerifier>();
builder.Services.AddSingleton<ErpElectronicModuleLicense>();
builder.Services.AddSingleton<IBulkMessageTransport, BulkMessageTransport>();
builder.Services.AddSingleton<IWebLoginCodeTransport, WebLoginCodeTransport>();
builder.Services.AddSingleton<IWebLoginNetwork, WebLoginNetwork>();
builder.Services.AddSingleton<ErpIdentityService>();
builder.Services.AddSingleton<SqlCompanyCatalog>();
// Scoped, so within one request the middleware and the endpoint handler share the same FormMenu.
// Calling OturumuTemizle in the seat check therefore affects the instance the handler would have
// used.
builder.Services.AddScoped<FormMenu>();
builder.Services.AddSingleton<WebLoginSecurityStore>();
// Shared singleton, also exposed as IWebSessionAccess through the factory registered earlier.
builder.Services.AddSingleton<WebLoginSecurity>();
// Scoped per request. It is used by the seat-check middleware and by the login, verify-code and
// logout handlers.
builder.Services.AddScoped<WebLicenseSessions>();
builder.Services.AddScoped<WebLicenseServerInfo>();
builder.Services.AddScoped<WebServerLicenseStore>();
builder.Services.AddScoped<WebSoapLicenseStore>();
builder.Services.AddScoped<WebLicenseSoapClient>();
builder.Services.AddScoped<WebServerLicense>();
builder.Services.AddScoped<WebPublicIpProof>();
builder.Services.AddScoped<SqlCustomerReader>();
// Within one request scope, ICustomerReader and SqlCustomerReader resolve to the same object.
builder.Services.AddScoped<ICustomerReader>(sp => sp.GetRequiredService<SqlCustomerReader>());
builder.Services.AddScoped<CustomerQuery>();
builder.Services.AddScoped<SqlCustomerMovementReader>();
builder.Services.AddScoped<CustomerCardService>();
builder.Services.AddSingleton<WebLoginAttemptStore>();
builder.Services.AddSingleton<WebLicenseAgreementCatalog>();
builder.Services.AddSingleton<WebLicenseRegistrationTickets>();
builder.Services.AddScoped<WebLicenseActivation>();
builder.Services.AddScoped<WebLicenseManagement>();
builder.Services.AddScoped<WebLicenseRegistrationStore>();
builder.Services.AddScoped<WebLicenseRegistrationService>();
// Services the parts' handlers take, one a line.
builder.Services.AddScoped<AccountingControlService>();
builder.Services.AddScoped<BusinessHoursService>();
builder.Services.AddScoped<CrmAccess>();
builder.Services.AddScoped<CrmMeetingCompanyService>();
builder.Services.AddScoped<JournalNumberingService>();
builder.Services.AddScoped<PalletCardService>();
builder.Services.AddScoped<PalletVoucherService>();
builder.Services.AddScoped<PasswordChangeService>();
builder.Services.AddScoped<PasswordChangeStore>();
builder.Services.AddScoped<RetailWorkspaceService>();
builder.Services.AddScoped<SalesCampaignService>();
builder.Services.AddScoped<SalesComparisonService>();
builder.Services.AddScoped<SalespersonService>();
builder.Services.AddScoped<ShippingPlanningService>();
builder.Services.AddScoped<TransportDirectoryService>();
builder.Services.AddScoped<UserAccountService>();
builder.Services.AddScoped<UserAccountStore>();
builder.Services.AddScoped<UserManagementStore>();
builder.Services.AddScoped<WebGridLayoutStore>();
builder.Services.AddScoped<WebWidgetLayoutStore>();
builder.Services.AddScoped<BalancePlanService>();
builder.Services.AddScoped<CashFlowService>();
builder.Services.AddScoped<CashFlowStore>();
builder.Services.AddScoped<CollateralService>();
builder.Services.AddScoped<ConstructionManufacturingService>();
builder.Services.AddScoped<ConstructionQuickCreateService>();
builder.Services.AddScoped<CurrencyTypeService>();
builder.Services.AddScoped<CustomerExchangeDifferenceService>();
builder.Services.AddScoped<CustomerTransferService>();
builder.Services.AddScoped<DataTransferService>();
builder.Services.AddScoped<DocumentManagementService>();
builder.Services.AddScoped<ForeignTradeAccess>();
builder.Services.AddScoped<ForeignTradeService>();
builder.Services.AddScoped<GeographyService>();
builder.Services.AddScoped<MaterialTransferService>();
builder.Services.AddScoped<PaymentPlanningService>();
builder.Services.AddScoped<PlateService>();
builder.Services.AddScoped<PostedRecordService>();
builder.Services.AddScoped<AccountingVoucherService>();
builder.Services.AddScoped<DashboardFeeds>();
builder.Services.AddScoped<BudgetReportService>();
builder.Services.AddScoped<BudgetService>();
builder.Services.AddScoped<DashboardService>();
builder.Services.AddScoped<ExcelEngineService>();
builder.Services.AddScoped<ServiceReportService>();
builder.Services.AddSingleton<ETransformationSessions>();
builder.Services.AddSingleton<FirstInstallCatalog>();
builder.Services.AddScoped<MaterialProductAnalysisRenderer>();
builder.Services.AddScoped<BankSourceRules>();
builder.Services.AddScoped<ClassicCashFlowStore>();
builder.Services.AddScoped<CompanyCreditCardSourceRules>();
builder.Services.AddScoped<CrmPaymentClient>();
builder.Services.AddScoped<CustomerAgingAnalysisStore>();
builder.Services.AddScoped<CustomerCurrencyTotalsStore>();
builder.Services.AddScoped<CustomerHealthStore>();
builder.Services.AddScoped<CustomerVoucherSourceRules>();
builder.Services.AddScoped<DailyCashFlowStore>();
builder.Services.AddScoped<DekontSourceRules>();
builder.Services.AddSingleton<FirstInstallStore>();
builder.Services.AddScoped<IErpElectronicTransport, ErpElectronicBridge>();
builder.Services.AddScoped<IncomeStatementStore>();
builder.Services.AddScoped<MaterialFixedCostStore>();
builder.Services.AddScoped<MaterialProductAnalysisStore>();
builder.Services.AddScoped<NostalgicReportStore>();
builder.Services.AddScoped<ReportDataCatalog>();
builder.Services.AddScoped<StockConsoleStore>();
builder.Services.AddScoped<StockExpiryStore>();
builder.Services.AddScoped<BalanceTrendService>();
builder.Services.AddScoped<BankService>();
builder.Services.AddScoped<CashService>();
builder.Services.AddScoped<CashSourceRules>();
builder.Services.AddScoped<ClassicCashFlowService>();
builder.Services.AddScoped<CompanyCreditCardService>();
builder.Services.AddScoped<CompanyDefinitionCatalog>();
builder.Services.AddScoped<CooperativeService>();
builder.Services.AddScoped<CrmLocalService>();
builder.Services.AddScoped<CrmOpportunityService>();
builder.Services.AddScoped<CrmPaymentService>();
builder.Services.AddScoped<CustomerAgingAnalysisService>();
builder.Services.AddScoped<CustomerBankService>();
builder.Services.AddScoped<CustomerBranchService>();
builder.Services.AddScoped<CustomerChildAccess>();
builder.Services.AddScoped<CustomerConsoleService>();
builder.Services.AddScoped<CustomerContactService>();
builder.Services.AddScoped<CustomerCurrencyTotalsService>();
builder.Services.AddScoped<CustomerGuideReportService>();
builder.Services.AddScoped<CustomerHealthService>();
builder.Services.AddScoped<CustomerInspectionService>();
builder.Services.AddScoped<CustomerOpenAccountsService>();
builder.Services.AddScoped<CustomerStatementService>();
builder.Services.AddScoped<CustomerVisitMapService>();
builder.Services.AddScoped<CustomerVoucherService>();
builder.Services.AddScoped<DailyCashFlowService>();
builder.Services.AddScoped<DashboardUsageService>();
builder.Services.AddScoped<DekontService>();
builder.Services.AddScoped<DocumentAccountingCodeService>();
builder.Services.AddScoped<ETransformationService>();
builder.Services.AddScoped<ExpenseVoucherReader>();
builder.Services.AddScoped<ExportVoucherService>();
builder.Services.AddScoped<FirstInstallService>();
builder.Services.AddScoped<FlowConsoleService>();
builder.Services.AddScoped<ImportCostService>();
builder.Services.AddScoped<IncomeStatementService>();
builder.Services.AddScoped<InvoiceTaxReportService>();
builder.Services.AddScoped<LotService>();
builder.Services.AddScoped<MaterialClassificationService>();
builder.Services.AddScoped<MaterialFixedCostService>();
builder.Services.AddScoped<MaterialProductAnalysisService>();
builder.Services.AddScoped<MrpService>();
builder.Services.AddScoped<NostalgicReportService>();
builder.Services.AddScoped<PackingCountService>();
builder.Services.AddScoped<PersonnelService>();
builder.Services.AddScoped<PriceRecordService>();
builder.Services.AddScoped<ProducerReceiptService>();
builder.Services.AddScoped<ProductionRecipeService>();
builder.Services.AddScoped<ProfitabilityService>();
builder.Services.AddScoped<SlaughterReportService>();
builder.Services.AddScoped<SlaughterWaitingService>();
builder.Services.AddScoped<StockAgingService>();
builder.Services.AddScoped<StockConsoleService>();
builder.Services.AddScoped<StockExpiryService>();
builder.Services.AddScoped<WarehouseOperationsService>();
builder.Services.AddScoped<WorkOrderService>();
builder.Services.AddScoped<AccountingVoucherSourceRules>();
builder.Services.AddScoped<SectoralDefinitionService>();
builder.Services.AddScoped<ServiceInterestService>();
builder.Services.AddScoped<WorkPlanningService>();
builder.Services.AddScoped<WorkTypeService>();
// The singleton catalog is loaded lazily on first resolve. The /api/navigation route uses a
// separate copy loaded directly at startup.
builder.Services.AddSingleton(sp => NavigationCatalog.Load(sp.GetRequiredService<IWebHostEnvironment>().ContentRootPath));
builder.Services.AddScoped<AccountingAuditService>();
builder.Services.AddScoped<AccountingStatementService>();
builder.Services.AddScoped<AccountingVatService>();
builder.Services.AddScoped<AutomaticUpdateService>();
builder.Services.AddScoped<AutomaticUpdateStore>();
builder.Services.AddScoped<BulkMessagingService>();
builder.Services.AddScoped<ErpWorkingDate>();
builder.Services.AddScoped<FinanceExchangeDifferenceService>();
builder.Services.AddScoped<LantekNewService>();
builder.Services.AddScoped<MenuFavoritesService>();
builder.Services.AddScoped<OrderAnalysisService>();
builder.Services.AddScoped<PreAccountingBalanceService>();
builder.Services.AddScoped<PreAccountingSummaryService>();
builder.Services.AddScoped<PreAccountingSummaryStore>();
builder.Services.AddScoped<PriceContractService>();
builder.Services.AddScoped<SalesConditionService>();
builder.Services.AddScoped<SalesDispatchConsoleService>();
builder.Services.AddScoped<SalesDispatchConsoleStore>();
builder.Services.AddScoped<SalesReportsService>();
builder.Services.AddScoped<SupplierService>();
builder.Services.AddScoped<SystemOperatorService>();
builder.Services.AddScoped<TransitProductService>();
builder.Services.AddScoped<UserFieldCatalog>();
builder.Services.AddScoped<UserManagementService>();
builder.Services.AddScoped<UserTrackingService>();
builder.Services.AddScoped<VisualPriceListService>();
builder.Services.AddScoped<WarehouseDefinitionService>();
builder.Services.AddScoped<WarehouseTradeService>();
builder.Services.AddScoped<WebPreferencesStore>();
builder.Services.AddScoped<YiUfeService>();
builder.Services.AddScoped<WebLicenseCenterAccount>();
builder.Services.AddScoped<WebLicenseCenterActivation>();
builder.Services.AddScoped<DashboardCatalogService>();
builder.Services.AddSingleton<WebReportDesignerHost>();
builder.Services.AddScoped<ErpCalendarService>();
builder.Services.AddScoped<LogWorkspaceService>();
builder.Services.AddScoped<NumberTemplateService>();
builder.Services.AddScoped<PostalCodeService>();
builder.Services.AddScoped<PropertyTypeService>();
builder.Services.AddScoped<PurchaseConsoleService>();
builder.Services.AddScoped<SalesConsoleService>();
builder.Services.AddScoped<StationPumpService>();
builder.Services.AddScoped<StationShiftCompanyService>();
builder.Services.AddScoped<DynamicSalesService>();
builder.Services.AddScoped<MapSalesConsoleService>();
builder.Services.AddScoped<MaterialStockMenuService>();
builder.Services.AddScoped<MaterialStockMenuStore>();
builder.Services.AddScoped<MaterialClassicMenuStore>();
builder.Services.AddScoped<StockStatusService>();
builder.Services.AddScoped<StockStatusStore>();
builder.Services.AddScoped<PurchaseConsoleStore>();
builder.Services.AddScoped<SalesConsoleStore>();
builder.Services.AddSingleton<IReportRenderer, ReportRenderer>();
builder.Services.AddScoped<FinanceApprovalService>();
builder.Services.AddScoped<CrmFinanceService>();
builder.Services.AddScoped<CustomerMapService>();
builder.Services.AddScoped<ProjectService>();
builder.Services.AddScoped<CashConsoleService>();
builder.Services.AddScoped<PalletReportService>();
builder.Services.AddScoped<StockCostService>();
builder.Services.AddScoped<StockCostStore>();
builder.Services.AddSingleton<MaterialMovementCatalog>();
builder.Services.AddScoped<FreeReportService>();
builder.Services.AddScoped<FixedAssetService>();
builder.Services.AddScoped<PanoramaService>();
builder.Services.AddScoped<CompanyDefinitionStore>();
builder.Services.AddScoped<CompanyDefinitionService>();
builder.Services.AddScoped<ChequeWorkspaceService>();
builder.Services.AddScoped<OutgoingInvoiceService>();
builder.Services.AddScoped<ImportVoucherService>();
builder.Services.AddScoped<ExpenseConsoleService>();
builder.Services.AddScoped<ExpenseConsoleStore>();
builder.Services.AddScoped<PersonnelWorkspaceService>();
builder.Services.AddSingleton<PersonnelWorkspaceCatalog>();
builder.Services.AddScoped<FinanceFiveService>();
builder.Services.AddScoped<TcmbRateClient>();
builder.Services.AddScoped<ExchangeRateSourceRules>();
builder.Services.AddScoped<ExchangeRateService>();
builder.Services.AddScoped<ChequeReceiptService>();
builder.Services.AddScoped<ElectronicToolsService>();
builder.Services.AddScoped<IReportMailTransport, ReportMailTransport>();
builder.Services.AddSingleton<MaterialCatalog>();
builder.Services.AddScoped<SqlMaterialListReader>();
builder.Services.AddScoped<MaterialService>();
builder.Services.AddScoped<MaterialOptionSetService>();
builder.Services.AddScoped<MaterialVariantDefinitionService>();
builder.Services.AddScoped<MaterialDeleteRules>();
builder.Services.AddScoped<IMaterialCentralImageClient, MaterialCentralImageClient>();
builder.Services.AddScoped<MaterialCountService>();
builder.Services.AddScoped<ReportLayoutStore>();
builder.Services.AddScoped<MaterialVoucherEditorService>();
builder.Services.AddScoped<SqlInvoiceReader>();
builder.Services.AddScoped<InvoiceEditorService>();
builder.Services.AddScoped<OrderEditorService>();
builder.Services.AddScoped<MobileFieldService>();
builder.Services.AddScoped<IntegrationService>();
builder.Services.AddScoped<OrderImportService>();
builder.Services.AddScoped<ReportSnapshotReader>();
builder.Services.AddScoped<SqlDispatchReader>();
builder.Services.AddScoped<IncomingInvoiceService>();
builder.Services.AddScoped<SentElectronicInvoiceService>();
builder.Services.AddScoped<NationalUnitService>();
builder.Services.AddScoped<InvoiceListingService>();
builder.Services.AddScoped<WeighbridgeService>();
builder.Services.AddScoped<OrderReadStore>();
builder.Services.AddScoped<QuoteContractService>();
builder.Services.AddScoped<RequestService>();
builder.Services.AddScoped<SalesContractService>();
builder.Services.AddScoped<ConsignmentService>();
builder.Services.AddScoped<LoadingOrderService>();
builder.Services.AddScoped<RetailPosService>();
builder.Services.AddScoped<PurchaseAdjustmentService>();
builder.Services.AddScoped<PurchaseDisputeService>();
builder.Services.AddScoped<PurchaseAnalysisService>();
builder.Services.AddScoped<PurchasingPivotWorkspace>();
builder.Services.AddScoped<StationShiftService>();
builder.Services.AddScoped<ProductionDocumentService>();
builder.Services.AddScoped<ProductionDefinitionService>();
builder.Services.AddScoped<ProductTreeProductionService>();
builder.Services.AddSingleton<ServiceMaintenanceCatalog>();
builder.Services.AddScoped<ServiceMaintenanceService>();
builder.Services.AddScoped<RestaurantService>();
builder.Services.AddScoped<RiskAnalysisService>();
builder.Services.AddScoped<PersonnelVoucherService>();
// A typed client: each resolution of PersonnelMobileClient gets a new instance with its own
// HttpClient from the factory.
builder.Services.AddHttpClient<PersonnelMobileClient>();
builder.Services.AddSingleton<PersonnelMobileSessions>();
builder.Services.AddScoped<PersonnelMobileService>();
builder.Services.AddScoped<ReportLayoutService>();
builder.Services.AddScoped<ReportOutputStore>();
builder.Services.AddScoped<ReportOutputService>();
builder.Services.AddSingleton<IReportMailTransport, ReportMailTransport>();
builder.Services.AddScoped<RetailLabelService>();
builder.Services.AddScoped<RetailTransferService>();
builder.Services.AddScoped<NcrPosService>();
builder.Services.AddScoped<RetailAgentService>();
builder.Services.AddScoped<RetailIncomingService>();
builder.Services.AddScoped<TaxCodeService>();
builder.Services.AddScoped<TaxOfficeService>();
builder.Services.AddScoped<OnlineReconciliationService>();
builder.Services.AddSingleton<DealerCatalog>();
builder.Services.AddScoped<DealerService>();
builder.Services.AddScoped<AccountingPostingService>();

// After Build the service collection is fixed. Everything below resolves from the built provider.
var app = builder.Build();
// The audit file name and trace id are logged once at startup, so the log shows where audit
// records go.
app.Logger.LogInformation("Web App audit enabled. FileName {FileName}, TraceId {TraceId}", WebAppAudit.FileName, WebAppAudit.TraceId);
var databaseSettings = app.Services.GetRequiredService<ErpDatabaseSettings>();
// The "" fallback lets a missing system connection string parse to builder defaults instead of
// throwing, so the logged connect timeout is then the SqlClient default.
app.Logger.LogInformation("ERP connection timeout {Seconds}s; command timeout {Seconds}s.", new SqlConnectionStringBuilder(databaseSettings.SystemConnectionString ?? "").ConnectTimeout, databaseSettings.CommandTimeoutSeconds);
// Started once before any request is served. Its static Invoke is added to the middleware chain
// further down.
app.Services.GetRequiredService<WebDatabaseErrors>().Start();
var automaticUpdate = app.Services.GetRequiredService<AutomaticUpdateMaintenance>();
// Recovery runs before the pipeline exists, so no request can be served while a half-finished
// update state is being repaired.
automaticUpdate.Recover();
// A missing or unparseable setting gives false. Only a value that parses to true enables demo
// mode.
var demoMode = bool.TryParse(builder.Configuration["Platform:DemoMode"], out var demo) && demo;
// Direct ERP login is possible only in the Development environment, whatever the configuration
// says elsewhere.
var directErpLogin = builder.Environment.IsDevelopment() && builder.Configuration.GetValue<bool>("Platform:DirectErpLogin");

var accessKeyPath = AccessKeyStore.FilePath(builder.Configuration, app.Environment.ContentRootPath);
// A null hash means no access key is available. The platform login then answers 503, and
// /api/auth/status reports accessKeyConfigured as false.
var accessKeyHash = AccessKeyBootstrap.Ensure(app.Services, builder.Configuration, app.Environment.ContentRootPath,
    accessKeyPath, app.Logger, builder.Environment.IsDevelopment(), demoMode);
// First start: prepares SystemDb (first-install marker and administrator on an empty database) and sets whether setup is required.
if (!demoMode && databaseSettings.Configured) { using var installScope = app.Services.CreateScope(); await installScope.ServiceProvider.GetRequiredService<FirstInstallService>().Initialize(CancellationToken.None); }

// Middleware runs in registration order, so compression wraps everything and session state is
// loaded before any later middleware or handler reads context.Session.
app.UseResponseCompression();
app.UseSession();
// Rate limiting runs before the database-error handler, the audit and the auth gates, so rejected
// requests never reach them.
app.UseRateLimiter();
app.Use(BrivoVel.Server.WebDatabaseErrors.Invoke);
// A second load of the catalog, captured by the /api/navigation handler for the life of the
// process.
var navigation = NavigationCatalog.Load(app.Environment.ContentRootPath);
app.Use((context, next) => WebPublicIpProof.Preserve(context, next));
// Headers are set before next() so they are already in place on every response, including non-API
// and error responses. no-store keeps browsers from caching any of them.
app.Use(async (context, next) =>
{
    context.Response.Headers.CacheControl = "no-store";
    context.Response.Headers.XContentTypeOptions = "nosniff";
    context.Response.Headers.ContentSecurityPolicy = "default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data: blob:; media-src 'self' blob:; frame-src 'self' blob:; frame-ancestors 'none'";
    // WebPublicIpProof is scoped, so this is the same instance Preserve used earlier in the same
    // request.
    var proof = context.RequestServices.GetRequiredService<WebPublicIpProof>();
    // GetLeftPart(UriPartial.Authority) keeps only scheme, host and port, so the browser may
    // connect to that remote origin without the path. With no Authority, connect-src falls back to
    // default-src 'self'.
    if (proof.Authority is { } remote)
        context.Response.Headers.ContentSecurityPolicy += "; connect-src 'self' " + remote.GetLeftPart(UriPartial.Authority);
    // Apply runs after this middleware has set CSP and the other headers, and before the rest of
    // the pipeline.
    app.Services.GetRequiredService<WebMapFrameHost>().Apply(context);
    await next();
});
// Resolved from the root provider on each request. Because it runs before the audit and auth
// gates, it can answer a request before either of them runs.
app.Use((context, next) => app.Services.GetRequiredService<AutomaticUpdateMaintenance>().Invoke(context, next));
// One structured scope for the whole request lifetime — includes exceptions
// and every log emitted by downstream handlers.
app.Use(async (context, next) =>
{
    // These values are read before next(), so on a login request they are still empty at this
    // point. The finally block refreshes them for the audit record.
    var userId = context.User.FindFirst("erpUserId")?.Value;
    var userName = context.User.FindFirst(ClaimTypes.Name)?.Value;
    var company = context.Session.GetString("CompanyId");
    using var scope = app.Logger.BeginScope(new Dictionary<string, object?>
    {
        ["Source"] = "Web App",
        ["UserId"] = userId,
        ["UserName"] = userName,
        ["CompanyId"] = company,
        ["TraceId"] = context.TraceIdentifier
    });
    // Non-API requests keep the log scope but get no timing or audit record.
    if (!context.Request.Path.StartsWithSegments("/api"))
    {
        await next();
        return;
    }
    // Only mint our own activity when tracing has no current one.
    using var auditActivity = Activity.Current == null ? new Activity("Web App audit").Start() : null;
    var watch = Stopwatch.StartNew();
    // The status starts as 500 and is replaced only after next() returns normally. A request that
    // throws is therefore audited as 500.
    var status = StatusCodes.Status500InternalServerError;
    Exception failure = null;
    try
    {
        try
        {
            await next();
            status = context.Response.StatusCode;
        }
        catch (Exception exception)
        {
            // The exception is kept for the audit record and rethrown unchanged, so outer error
            // handling still sees the original.
            failure = exception;
            throw;
        }
    }
    finally
    {
        // Claims and the session company are re-read because login, logout and company-selection
        // handlers change them during the request. The ?? keeps the start-of-request value when
        // the new one is missing.
        userId = context.User.FindFirst("erpUserId")?.Value ?? userId;
        userName = context.User.FindFirst(ClaimTypes.Name)?.Value ?? userName;
        company = context.Session.GetString("CompanyId") ?? company;
        try
        {
            // The audit writer is resolved from the request scope and receives the final status,
            // elapsed time, identity and any exception.
            await context.RequestServices.GetRequiredService<WebAppAudit>().Write(context, status, watch.Elapsed,
                userId, userName, company, failure);
        }
        catch (Exception auditError)
        {
            // Audit failures are logged and swallowed, so they never replace the response or the
            // original exception.
            app.Logger.LogError(auditError, "Web App audit file could not be written. TraceId {TraceId}", context.TraceIdentifier);
        }
    }
});
app.Use(async (context, next) =>
{
    // Outside demo mode, an unauthenticated request to any /api path is rejected. The exceptions
    // are paths under /api/auth and the license bootstrap routes. For example, GET /api/customers
    // without a cookie gets 401, while POST /api/auth/login passes.
    if (!demoMode &&
        context.Request.Path.StartsWithSegments("/api") &&
        !context.Request.Path.StartsWithSegments("/api/auth") &&
        !WebLicenseActivation.BootstrapRoute(context.Request.Method, context.Request.Path) &&
        context.User.Identity?.IsAuthenticated != true)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    // The client request guard runs only after the authentication check. If it writes its own
    // rejection, the pipeline stops here.
    if (await WebClientRequestGuard.RejectInvalid(context))
        return;
    await next();
});
app.Use(async (context, next) =>
{
    // License checks are skipped when no database is configured, for non-API paths, for an exact
    // /api/auth/logout and for bootstrap routes, so logout and activation still work without a
    // valid license.
    if (!databaseSettings.Configured ||
        !context.Request.Path.StartsWithSegments("/api") ||
        context.Request.Path == "/api/auth/logout" ||
        WebLicenseActivation.BootstrapRoute(context.Request.Method, context.Request.Path))
    {
        await next();
        return;
    }
    // The policy decides from the method, the path and whether the user is an ERP user. Only
    // requests it selects pay for the detailed validation.
    if (WebLicenseRequestPolicy.RequiresValidation(context.Request.Method, context.Request.Path.Value ?? "", context.User.HasClaim(c => c.Type == "erpUserId")))
    {
        var licenseValidation = await context.RequestServices.GetRequiredService<WebServerLicense>().ValidateDetailed(context.RequestAborted);
        var decision = licenseValidation.Decision;
        // A null decision blocks the request with 503. The status is "license_required" when
        // validation gave no unavailable message, and "license_validation_unavailable" otherwise.
        // The message falls back from that text to a configuration problem and then to a fixed
        // text.
        if (decision == null)
        {
            context.Response.StatusCode = 503;
            await context.Response.WriteAsJsonAsync(new {
                status = licenseValidation.UnavailableMessage == null ? "license_required" : "license_validation_unavailable",
                message = licenseValidation.UnavailableMessage ?? WebServerLicense.ConfigurationProblem(builder.Configuration, "installation-pending")
                          ?? "Sunucu lisansı doğrulanamadı. Modül ve lisans aktivasyonu ekranından bu sunucunun lisansını etkinleştirin."
            });
            return;
        }
        // Downstream handlers can read the license decision for this request from context.Items.
        context.Items["webLicenseDecision"] = decision;
    }
    // Every API request from an ERP user, except the three login and company routes, re-checks the
    // user's license seat.
    if (context.User.HasClaim(c => c.Type == "erpUserId") &&
        context.Request.Path != "/api/auth/erp-login" &&
        context.Request.Path != "/api/auth/login" &&
        context.Request.Path != "/api/auth/network")
    {
        try
        {
            if (!await context.RequestServices.GetRequiredService<WebLicenseSessions>().Check(context, context.RequestAborted))
            {
                // The scoped FormMenu state is cleared before Reject writes the response, so
                // nothing later in this request uses it.
                context.RequestServices.GetRequiredService<FormMenu>().OturumuTemizle();
                await WebLicenseSessions.Reject(context);
                return;
            }
        }
        catch (SqlException exception)
        {
            // A database outage during the seat check answers 503 instead of rejecting the seat,
            // so users are not signed out by a temporary SQL failure.
            app.Logger.LogWarning("Web App license session SQL check unavailable. SqlNumber {SqlNumber}", exception.Number);
            context.Response.StatusCode = 503;
            await context.Response.WriteAsJsonAsync(new {
                status = "license_sessions_unavailable",
                message = "Yerel kullanıcı oturumu veritabanına erişilemiyor. Lütfen tekrar deneyin."
            });
            return;
        }
    }

    await next();
});
// WebSessionLock is the last middleware before the endpoints, so it sees only requests that passed
// every gate above.
app.Use((context, next) => WebSessionLock.Enforce(context, next));

// One delegate serves both routes. Because they are outside /api, neither the authentication nor
// the license gate applies. Version falls back to "unknown" when the assembly has no informational
// version attribute.
Func<IResult> readiness = () => Results.Ok(new
{
    name = "Web App",
    status = "ready",
    release = app.Services.GetRequiredService<AutomaticUpdateMaintenance>().Release(),
    version = typeof(WebAppAudit).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown"
});
app.MapGet("/", readiness);
app.MapGet("/health/ready", readiness);

// Under /api/auth, so callers reach it before signing in. localAccess is true for a signed-in
// cookie or for the session flag set by the platform login. licenseSeat is null unless something
// earlier in the request stored a LicenseSeat under "webLicenseSeat".
app.MapGet("/api/auth/status", (HttpContext context) => new
{
    demoMode,
    directErpLogin,
    authenticated = context.User.Identity?.IsAuthenticated ?? false,
    erpUser = context.User.HasClaim(c => c.Type == "erpUserId"),
    userName = context.User.FindFirst(ClaimTypes.Name)?.Value,
    localAccess = (context.User.Identity?.IsAuthenticated ?? false) || context.Session.GetString("LocalAccessGranted") == "true",
    accessKeyConfigured = accessKeyHash != null,
    licenseSeat = context.Items["webLicenseSeat"] as LicenseSeat
});

// Platform login with the access key. It issues a local administrator cookie, not an ERP user.
app.MapPost("/api/auth/login", async (PlatformLogin input, HttpContext context, WebLicenseSessions sessions) =>
{
    if (accessKeyHash == null)
        return Results.Problem(title: "Platformu Start-Platform.cmd ile başlatın.", statusCode: StatusCodes.Status503ServiceUnavailable);
    // The key is capped at 256 characters, then its UTF-8 SHA-256 hash is compared in fixed time.
    // FixedTimeEquals also returns false when the lengths differ.
    if (input.AccessKey == null || input.AccessKey.Length > 256 || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(accessKeyHash,
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input.AccessKey))))
        return Results.Unauthorized();
    try
    {
        // Any seat held by this browser is released first. If that fails with SqlException, the
        // login stops with 503 and no cookie is issued.
        await sessions.Release(context, context.RequestAborted);
    }
    catch (SqlException)
    {
        return Results.Problem(title: "Önceki istemci lisans oturumu kapatılamadı. Lütfen tekrar deneyin.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    // Clearing the session drops any earlier company selection before local access is recorded.
    context.Session.Clear();
    context.Session.SetString("LocalAccessGranted", "true");
    // The identity has no erpUserId claim, so routes that require an ERP user, such as
    // /api/auth/networks, still refuse it.
    var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "local-development-admin"), new Claim(ClaimTypes.Role, "LocalDevelopmentAdmin") }, "Cookies");
    await context.SignInAsync("Cookies", new ClaimsPrincipal(identity));
    return Results.NoContent();
});

// ERP user login. Unless directErpLogin is on, it needs an earlier platform login or the local
// access flag.
app.MapPost("/api/auth/erp-login", async (ErpLogin input, HttpContext context, ErpIdentityService identities, FormMenu formMenu, WebLicenseSessions sessions, WebLoginSecurity loginSecurity, CancellationToken ct) =>
{
    if (demoMode)
        return Results.Problem(title: "ERP kullanıcı girişi için canlı SistemDB bağlantısı gerekir.", statusCode: StatusCodes.Status409Conflict);
    if (!directErpLogin && context.User.Identity?.IsAuthenticated != true && context.Session.GetString("LocalAccessGranted") != "true")
        return Results.Unauthorized();
    // Only "tr" is accepted as the language, and CompanyId 0 means "no company yet". A negative id
    // or missing credentials give 400.
    if (input.UserName == null || input.Password == null || input.CompanyId < 0 || input.Language != "tr")
        return Results.BadRequest();
    try
    {
        // The previous seat and menu state are dropped before the password is checked, so a failed
        // attempt leaves the browser without an ERP session.
        await sessions.Release(context, ct);
        formMenu.OturumuTemizle();
        // Direct ERP login drops the local access flag and the cookie. Otherwise the flag is kept
        // and the local administrator cookie is issued again.
        if (directErpLogin)
        {
            context.Session.Remove("LocalAccessGranted");
            await context.SignOutAsync();
        }
        else
        {
            context.Session.SetString("LocalAccessGranted", "true");
        }
        var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "local-development-admin"), new Claim(ClaimTypes.Role, "LocalDevelopmentAdmin") }, "Cookies");
        if (!directErpLogin)
            await context.SignInAsync("Cookies", new ClaimsPrincipal(identity));
        // A null user means wrong credentials and gives 401. Nothing after this point runs for
        // that attempt.
        var user = await identities.AuthenticateAsync(input.UserName, input.Password, ct);
        if (user == null)
            return Results.Problem(title: "Kullanıcı adı veya parola hatalı.", statusCode: StatusCodes.Status401Unauthorized);
        // Set before Begin so code running later in this same request can tell that the password
        // step succeeded.
        context.Items["WebLoginPasswordAccepted"] = true;
        // A non-null result means a second factor is required. The challenge is returned with 200,
        // and no company or seat is taken until /api/auth/verify-code succeeds.
        if (await loginSecurity.Begin(context, user, input.CompanyId, input.Language, ct) is { } secondFactorRequired)
            return Results.Ok(secondFactorRequired);
        CompanyChoice selected = null;
        // A positive CompanyId prepares that company through GirisHazirlaAsync. With 0, the menu
        // state is cleared and the seat is taken without a company.
        if (input.CompanyId > 0) selected = await formMenu.GirisHazirlaAsync(user, input.CompanyId, input.Language, ct);
        else formMenu.OturumuTemizle();
        var seat = await sessions.SignIn(context, user, selected?.Id, ct);
        // A full license refuses the seat and clears the menu. For example, Used 5 and Limit 5
        // give 409 with used 5 and capacity 5 in the body.
        if (!seat.Allowed)
        {
            formMenu.OturumuTemizle();
            return Results.Json(new { status = "license_full", message = $"Kullanıcı lisansı dolu. Aktif istemci: {seat.Used}, lisans kapasitesi: {seat.Limit}. Başka bir istemciden çıkış yapıldıktan sonra tekrar deneyin.", used = seat.Used, capacity = seat.Limit }, statusCode: StatusCodes.Status409Conflict);
        }
        return Results.Ok(new { company = selected, userName = user.DisplayName });
    }
    catch (CardRuleException exception)
    {
        return Results.Problem(title: exception.Message, statusCode: exception.Status);
    }
    catch (Exception exception) when (exception is System.Net.Mail.SmtpException or System.Net.Http.HttpRequestException
        or TaskCanceledException or FormatException or ArgumentException or System.Text.Json.JsonException)
    {
        // Exception filters are checked in order after CardRuleException. Any of these types
        // raised anywhere in the try, including an ArgumentException from a step other than
        // sending the code, produces this 503.
        return Results.Problem(title: "Giriş kodu gönderilemedi. ERP e-posta/Netgsm bağlantı tanımlarını kontrol edin.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.Problem(title: "Bu şirkete giriş yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden);
    }
    catch (SqlException exception)
    {
        return Results.Problem(title: $"ERP giriş sorgusu başarısız (SQL {exception.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    catch (Exception exception) when (exception is System.Reflection.TargetInvocationException
        or System.IO.FileNotFoundException or TypeLoadException or System.IO.FileLoadException or InvalidOperationException)
    {
        // The last group maps failures in loading the password component or the company connection
        // to 503. InvalidOperationException is caught only here.
        return Results.Problem(title: "ERP parola doğrulama bileşeni veya şirket bağlantısı kullanılamıyor.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

// The second step of a login that Begin answered with a code: the code is checked on this session's
// challenge, then the company and the seat are taken as erp-login does.
app.MapPost("/api/auth/verify-code", async (WebLoginCodeInput input, HttpContext context, FormMenu formMenu, WebLicenseSessions sessions, WebLoginSecurity loginSecurity, CancellationToken ct) =>
{
    try
    {
        // Verify supplies the user, the company and the language kept from the first step.
        // Failures it raises map through the same catches as the company and seat steps.
        var (user, requestedCompany, language) = await loginSecurity.Verify(context, input, ct);
        CompanyChoice selected = null;
        if (requestedCompany > 0) selected = await formMenu.GirisHazirlaAsync(user, requestedCompany, language, ct);
        else formMenu.OturumuTemizle();
        var seat = await sessions.SignIn(context, user, selected?.Id, ct);
        if (!seat.Allowed)
        {
            formMenu.OturumuTemizle();
            return Results.Json(new { status = "license_full", message = $"Kullanıcı lisansı dolu. Aktif istemci: {seat.Used}, lisans kapasitesi: {seat.Limit}. Başka bir istemciden çıkış yapıldıktan sonra tekrar deneyin.", used = seat.Used, capacity = seat.Limit }, statusCode: StatusCodes.Status409Conflict);
        }
        return Results.Ok(new { company = selected, userName = user.DisplayName });
    }
    catch (CardRuleException exception)
    {
        return Results.Problem(title: exception.Message, statusCode: exception.Status);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.Problem(title: "Bu şirkete giriş yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden);
    }
    catch (SqlException exception)
    {
        return Results.Problem(title: $"ERP giriş sorgusu başarısız (SQL {exception.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

// Sends the pending login code again by SMS instead of e-mail.
app.MapPost("/api/auth/send-sms-code", async (WebLoginSmsInput input, HttpContext context, WebLoginSecurity loginSecurity, CancellationToken ct) =>
{
    try
    {
        // The result of SendSms is returned as 200. Transport, timeout and format failures map to
        // 503.
        return Results.Ok(await loginSecurity.SendSms(context, input, ct));
    }
    catch (CardRuleException exception)
    {
        return Results.Problem(title: exception.Message, statusCode: exception.Status);
    }
    catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or TaskCanceledException or FormatException or System.Text.Json.JsonException)
    {
        return Results.Problem(title: "Giriş kodu gönderilemedi. ERP Netgsm bağlantı tanımlarını kontrol edin.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    catch (SqlException exception)
    {
        return Results.Problem(title: $"ERP giriş sorgusu başarısız (SQL {exception.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapPost("/api/auth/logout", async (HttpContext context, FormMenu formMenu, WebLicenseSessions sessions) =>
{
    // Computed before the seat release and sign-out change the session and identity, so it
    // reflects the state at the start of the request.
    bool localAccess = context.User.Identity?.IsAuthenticated == true || context.Session.GetString("LocalAccessGranted") == "true";
    // A SQL failure only logs a warning. The seat is then left to expire, and logout continues.
    try { await sessions.Release(context, context.RequestAborted); }
    catch (SqlException) { app.Logger.LogWarning("Web App logout seat release unavailable; session will expire."); }
    formMenu.OturumuTemizle();
    // The local access flag is restored after the menu is cleared, so the browser can log into ERP
    // again without re-entering the access key.
    if (localAccess)
        context.Session.SetString("LocalAccessGranted", "true");
    // Signs out of the default "Cookies" scheme. The session cookie, and with it the restored
    // flag, survives.
    await context.SignOutAsync();
    return Results.NoContent();
});

// Reports whether the system database is reachable, by listing companies once. In demo mode or
// without database settings, connected stays false.
app.MapGet("/api/auth/session", async (SqlCompanyCatalog catalog, CancellationToken ct) =>
{
    var connected = false;
    if (!demoMode && databaseSettings.Configured)
    {
        try
        {
            // Only SqlException is treated as "not connected". Any other exception propagates.
            await catalog.ListAsync(ct);
            connected = true;
        }
        catch (SqlException)
        {
        }
    }
    return Results.Ok(new
    {
        product = "BrivoVel",
        demoMode,
        connected,
        databaseConfigured = databaseSettings.Configured,
        userName = "local-development-admin"
    });
});

app.MapGet("/api/auth/networks", async (FormMenu formMenu, HttpContext context, CancellationToken ct) =>
{
    if (demoMode)
        return Results.Ok(new { demonstration = true, companies = Array.Empty<CompanyChoice>(), selected = (int?)null });
    // Requires an ERP user. The local administrator cookie alone gets 401.
    if (!context.User.HasClaim(c => c.Type == "erpUserId"))
        return Results.Unauthorized();
    try
    {
        var companies = await formMenu.YetkiliSirketlerAsync(ct);
        // A missing or non-numeric CompanyId in the session gives a null selection.
        var selectedId = int.TryParse(context.Session.GetString("CompanyId"), out var companyId) ? companyId : (int?)null;
        return Results.Ok(new { demonstration = false, companies, selected = selectedId });
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (SqlException exception)
    {
        return Results.Problem(title: $"SistemDB şirket sorgusu başarısız (SQL {exception.Number}). Sunucu JSON ayarını kontrol edin.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

// Selecting a company runs on an exact path that the seat-check middleware skips.
app.MapPost("/api/auth/network", async (CompanySelection input, FormMenu formMenu, CancellationToken ct) =>
{
    if (demoMode)
        return Results.BadRequest();
    try
    {
        var selected = await formMenu.SirketSecAsync(input.CompanyId, ct);
        return Results.Ok(selected);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (SqlException exception)
    {
        return Results.Problem(title: $"Şirket bağlantısı başarısız (SQL {exception.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    catch (InvalidOperationException)
    {
        return Results.Problem(title: "Şirket veritabanı ayarı eksik veya geçersiz.", statusCode: StatusCodes.Status409Conflict);
    }
});

app.MapGet("/api/auth/context", async (FormMenu formMenu, CancellationToken ct) =>
{
    if (demoMode)
        return Results.Ok(new { enabled = true });
    try
    {
        // YukleAsync must run before the AktifSirket, AktifKullanici and related properties are
        // read.
        await formMenu.YukleAsync(ct);
        return Results.Ok(new
        {
            enabled = false,
            company = formMenu.AktifSirket,
            user = formMenu.AktifKullanici is { } user ? new { user.Id, user.DisplayName, user.UserName, user.Admin } : null,
            networkNo = formMenu.SirketNo,
            financialPeriod = formMenu.AktifDonem,
            language = formMenu.Dil,
            localDevelopmentAdministrator = formMenu.YerelYonetici
        });
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (SqlException exception)
    {
        return Results.Problem(title: $"Oturum bağlamı yüklenemedi (SQL {exception.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapGet("/api/navigation", async (FormMenu menu, CancellationToken ct) =>
{
    var admin = false;
    // Access-denied and missing-company errors are swallowed, so the menu is still returned,
    // filtered as for a non-admin user.
    try { await menu.YukleAsync(ct); admin = menu.AktifKullanici?.Admin ?? false; }
    catch (ErpAccessDeniedException) { }
    catch (CompanySelectionRequiredException) { }
    return new { source = "ErisimAgaci.GetMenuListesi", tenantAware = true, sourceNodes = navigation.SourceNodeCount, modules = BusinessHoursNavigation.Visible(navigation.Modules, admin) };
});

// The drain route lives under /health, outside /api, so neither the authentication nor the license
// gates apply to it.
app.MapGet("/health/update-drain", (HttpContext context, AutomaticUpdateMaintenance gate) => gate.Drain(context));

app.MapGet("/api/screens/customers", () => CustomerScreen.Definition);

// Both ids carry int route constraints, so a non-numeric segment does not match this route at all.
app.MapGet("/api/customer-movements/{customerId:int}/{movementId:int}/preview", async (int customerId, int movementId, SqlCustomerMovementReader reader, CancellationToken ct) =>
{
    try
    {
        var preview = await reader.Preview(customerId, movementId, ct);
        return Results.Ok(preview);
    }
    catch (ArgumentException exception)
    {
        return Results.BadRequest(new { message = exception.Message });
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.StatusCode(StatusCodes.Status409Conflict);
    }
    catch (SqlException exception)
    {
        return Results.Problem(title: $"Belge önizlemesi okunamadı (SQL {exception.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapGet("/api/screens/customer-movements", () => CustomerMovementScreen.Definition);

// [AsParameters] binds the MovementRequest members from the request. An ArgumentException from the
// reader becomes 400 with its message.
app.MapGet("/api/customer-movements", async ([AsParameters] MovementRequest request, SqlCustomerMovementReader reader, CancellationToken ct) =>
{
    try
    {
        var movements = await reader.Read(request, ct);
        return Results.Ok(movements);
    }
    catch (ArgumentException exception)
    {
        return Results.BadRequest(new { message = exception.Message });
    }
    catch (CardRuleException exception)
    {
        return Results.Json(new { message = exception.Message }, statusCode: exception.Status);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
    }
    catch (SqlException exception)
    {
        return Results.Problem(title: $"Cari hareketleri okunamadı (SQL {exception.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapGet("/api/customer-filter-options", async (FormMenu menu, CancellationToken ct) =>
{
    try
    {
        // In demo mode no types are hidden and the menu is not loaded.
        short[] hidden = Array.Empty<short>();
        if (!demoMode)
        {
            await menu.YukleAsync(ct);
            var access = await menu.CariYetkileriniYukleAsync(ct);
            // An unrestricted user keeps the empty hidden list. Otherwise the hidden customer
            // types are passed to VisibleTypes.
            if (!access.Unrestricted) hidden = access.HiddenTypes.ToArray();
        }
        // Prepend followed by Distinct keeps "Tanımsız" first and only once, even if the options
        // already contain it. Single requires exactly one field with the key "KullanimTuru".
        return Results.Ok(new
        {
            sectors = CustomerSectorOptions.All.Select(o => o.Label).Prepend("Tanımsız").Distinct().ToArray(),
            uses = CustomerCardFields.All.Single(f => f.Key == "KullanimTuru").Options.Select(o => o.Label).Prepend("Tanımsız").Distinct().ToArray(),
            types = CustomerListFilters.VisibleTypes(hidden)
        });
    }
    catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
    catch (CompanySelectionRequiredException) { return Results.StatusCode(409); }
    catch (SqlException) { return Results.Problem(title: "Cari filtre yetkileri okunamadı.", statusCode: StatusCodes.Status503ServiceUnavailable); }
});

app.MapGet("/api/customers", async (
    [AsParameters] CustomerListRequest request, CustomerQuery query, CancellationToken ct) =>
{
    try
    {
        // ArgumentException from the query becomes 400. A missing schema or connection setting
        // (InvalidOperationException) becomes 409.
        var page = await query.ExecuteAsync(request, ct);
        return Results.Ok(page);
    }
    catch (ArgumentException exception)
    {
        return Results.BadRequest(new { message = exception.Message });
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.Problem(title: "Önce şirket ve dönem seçin.", statusCode: StatusCodes.Status409Conflict);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.Problem(title: "Cari hesapları görme veya şirket kapsamı yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden);
    }
    catch (SqlException exception)
    {
        return Results.Problem(title: $"Cari sorgusu başarısız (SQL {exception.Number}). Bağlantı ve şemayı kontrol edin.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    catch (InvalidOperationException)
    {
        return Results.Problem(title: "Şirket cari şeması veya bağlantı ayarları eksik.", statusCode: StatusCodes.Status409Conflict);
    }
});

// The DELETE verb returns only the DeletePreview result. Removal itself happens through POST
// /api/customer-cards/delete.
app.MapDelete("/api/customer-cards/{id:int}", async (int id, CustomerCardService cards, CustomerDeleteRules rules, CancellationToken ct) =>
{
    try
    {
        var result = await cards.DeletePreview(id, rules, ct);
        return Results.Ok(result);
    }
    catch (CardRuleException exception)
    {
        return Results.Json(new { message = exception.Message }, statusCode: exception.Status);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.StatusCode(StatusCodes.Status409Conflict);
    }
    catch (SqlException)
    {
        return Results.Problem(title: "Silme kontrolü okunamadı. Şemayı kontrol edin.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapPost("/api/customer-cards/delete", async (DeleteCustomerCard input, CustomerCardService cards, CustomerDeleteRules rules, CancellationToken ct) =>
{
    try
    {
        await cards.Delete(input, rules, ct);
        return Results.NoContent();
    }
    catch (CardRuleException exception)
    {
        return Results.Json(new { message = exception.Message }, statusCode: exception.Status);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.StatusCode(StatusCodes.Status409Conflict);
    }
    catch (SqlException)
    {
        // Here a SqlException gives 409, not 503, with a message saying the deletion was rolled
        // back.
        return Results.Problem(title: "Cari silinemedi. Bağlantılar, şema veya silme kaydı nedeniyle işlem geri alındı.",
            statusCode: StatusCodes.Status409Conflict);
    }
});

app.MapGet("/api/customer-cards/{id:int}/record-info", async (int id, int? page, string search, CustomerCardService cards, CancellationToken ct) =>
{
    try
    {
        // The page defaults to 1 when absent. The search text is passed through as given.
        var info = await cards.RecordInfo(id, page ?? 1, search, ct);
        return Results.Ok(info);
    }
    catch (CardRuleException exception)
    {
        return Results.Json(new { message = exception.Message }, statusCode: exception.Status);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
    }
    catch (SqlException)
    {
        return Results.Problem(title: "Kayıt geçmişi okunamadı. Log tablosu ve bağlantıyı kontrol edin.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapGet("/api/customer-cards/me/permissions", async (CustomerCardService cards, CancellationToken ct) =>
{
    try
    {
        var result = await cards.Permissions(ct);
        return Results.Ok(result);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (SqlException)
    {
        return Results.Problem(title: "Cari işlem yetkileri okunamadı.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapGet("/api/customer-cards/{mode}/{id:int}", async (string mode, int id, CustomerCardService cards, CancellationToken ct) =>
{
    try
    {
        var card = await cards.Load(mode, id, ct);
        return Results.Ok(card);
    }
    catch (CardRuleException exception)
    {
        // Rule failures on load also return the exception's warnings next to the message.
        return Results.Json(new { message = exception.Message, warnings = exception.Warnings }, statusCode: exception.Status);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
    }
    catch (SqlException exception)
    {
        return Results.Problem(title: $"Cari formu okunamadı (SQL {exception.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

// Account totals for the customer movements screen; the year is optional.
app.MapGet("/api/customer-cards/{mode}/{id:int}/totals", async (string mode, int id, int? year, CustomerCardService cards, CancellationToken ct) =>
{
    try
    {
        // A missing year is passed through as null.
        var totals = await cards.Totals(mode, id, year, ct);
        return Results.Ok(totals);
    }
    catch (CardRuleException exception)
    {
        return Results.Json(new { message = exception.Message }, statusCode: exception.Status);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.Json(new { message = "Hesap toplamları için cari kartı ve cari hareketleri okuma yetkisi gerekiyor." }, statusCode: StatusCodes.Status403Forbidden);
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
    }
    catch (SqlException)
    {
        return Results.Problem(title: "Hesap toplamları okunamadı. Bağlantıyı kontrol edip yeniden deneyin.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

// Saved electronic labels from ERP.
app.MapPost("/api/customer-cards/electronic-labels", async (CustomerElectronicLabelQuery input, CustomerCardService cards, CancellationToken ct) =>
{
    try
    {
        var result = await cards.ElectronicLabels(input, ct);
        return Results.Ok(result);
    }
    catch (CardRuleException exception)
    {
        return Results.Json(new { message = exception.Message }, statusCode: exception.Status);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
    }
    catch (SqlException)
    {
        return Results.Problem(title: "ERP kayıtlı etiket listesi okunamadı. Bağlantı ve tabloyu kontrol edin.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapPost("/api/customer-cards/taxpayer-queries", async (CustomerTaxpayerQuery input, CustomerCardService cards, CancellationToken ct) =>
{
    try
    {
        var result = await cards.QueryTaxpayer(input, ct);
        return Results.Ok(result);
    }
    catch (CardRuleException exception)
    {
        return Results.Json(new { message = exception.Message }, statusCode: exception.Status);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
    }
    catch (SqlException)
    {
        return Results.Problem(title: "Mükellef sorgu ayarları okunamadı.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapPost("/api/customer-cards", async (SaveCustomerCard input, CustomerCardService cards, CancellationToken ct) =>
{
    try
    {
        // The saved result is returned as 200. Rule failures return their warnings next to the
        // message.
        return Results.Ok(await cards.Save(input, ct));
    }
    catch (CardRuleException exception)
    {
        return Results.Json(new { message = exception.Message, warnings = exception.Warnings }, statusCode: exception.Status);
    }
    catch (ErpAccessDeniedException)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    catch (CompanySelectionRequiredException)
    {
        return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
    }
    catch (SqlException exception)
    {
        // A SQL error while saving gives 409 rather than 503.
        return Results.Problem(title: $"Cari kaydedilemedi (SQL {exception.Number}); verileri kontrol edin.", statusCode: StatusCodes.Status409Conflict);
    }
});

// The parts' routes, one call a line.
AccountingControlService.Map(app);
// Each call adds its own routes to app. All of them run behind the middleware chain above, so
// every /api route among them goes through the authentication and license gates.
ApplicationBuildInfo.Map(app);
BusinessHoursService.Map(app);
CrmMeetingCompanyService.Map(app);
ErpFlowEndpoints.Map(app);
JournalNumberingService.Map(app);
PalletCardEndpoints.Map(app);
PalletVoucherEndpoints.Map(app);
PasswordChangeEndpoints.Map(app);
RetailWorkspaceService.Map(app);
SalesCampaignEndpoints.Map(app);
SalesComparisonEndpoints.Map(app);
SalespersonEndpoints.Map(app);
ShippingPlanningEndpoints.Map(app);
TransportEndpoints.Map(app);
UserAccountEndpoints.Map(app);
WebGridLayoutStore.Map(app);
WebLicenseActivation.Map(app);
WebLicenseRegistrationService.Map(app);
GeographyEndpoints.Map(app);
CollateralEndpoints.Map(app);
PaymentPlanningEndpoints.Map(app);
WorkPlanningEndpoints.Map(app);
ServiceInterestEndpoints.Map(app);
DataTransferEndpoints.Map(app);
DocumentManagementEndpoints.Map(app);
WorkTypeService.Map(app);
CustomerExchangeDifferenceEndpoints.Map(app);
PlateEndpoints.Map(app);
BalancePlanService.Map(app);
ConstructionManufacturingService.Map(app);
ConstructionQuickCreateService.Map(app);
CurrencyTypeEndpoints.Map(app);
CustomerTransferEndpoints.Map(app);
MaterialTransferEndpoints.Map(app);
ForeignTradeDocumentEndpoints.Map(app);
ForeignTradeEndpoints.Map(app);
CashFlowEndpoints.Map(app);
SectoralDefinitionEndpoints.Map(app);
WarehouseDefinitionEndpoints.Map(app);
NavigationAudit.Map(app);
UserTrackingService.Map(app);
YiUfeService.Map(app);
VisualPriceListEndpoints.Map(app);
ErpWorkingDate.Map(app);
UserManagementEndpoints.Map(app);
WarehouseTradeEndpoints.Map(app);
TransitProductEndpoints.Map(app);
SupplierService.Map(app);
AccountingVatService.Map(app);
SalesDispatchConsoleEndpoints.Map(app);
AccountingStatementService.Map(app);
MenuFavoritesService.Map(app);
BulkMessagingEndpoints.Map(app);
LantekNewEndpoints.Map(app);
AutomaticUpdateService.Map(app);
PreAccountingBalanceService.Map(app);
SalesConditionEndpoints.Map(app);
SystemOperatorEndpoints.Map(app);
FinanceExchangeDifferenceEndpoints.Map(app);
AccountingAuditService.Map(app);
PreAccountingSummaryService.Map(app);
WebWidgetLayoutStore.Map(app);
DynamicSalesEndpoints.Map(app);
ErpCalendarService.Map(app);
LogWorkspaceEndpoints.Map(app);
MessagingEndpoints.Map(app);
NumberTemplateEndpoints.Map(app);
PostalCodeEndpoints.Map(app);
PostedRecordEndpoints.Map(app);
OrderAnalysisEndpoints.Map(app);
PriceContractEndpoints.Map(app);
PurchaseConsoleEndpoints.Map(app);
SalesConsoleEndpoints.Map(app);
SalesReportsService.Map(app);
StationPumpService.Map(app);
PropertyTypeService.Map(app);
StationShiftCompanyService.Map(app);
WebPreferencesStore.Map(app);
WebLicenseCenterAccount.Map(app);
WebLicenseCenterActivation.Map(app);
WebLicenseManagement.Map(app);
WebTrustedLoginIps.Map(app);
WebSessionLock.Map(app);
DashboardCatalogService.Map(app);
MapSalesConsoleEndpoints.Map(app);
MaterialStockMenuService.Map(app);
ETransformationEndpoints.Map(app);
SlaughterReportService.Map(app);
PriceRecordEndpoints.Map(app);
CrmLocalService.Map(app);
StockStatusEndpoints.Map(app);
StockConsoleEndpoints.Map(app);
CustomerInspectionEndpoints.Map(app);
StockAgingEndpoints.Map(app);
ClassicCashFlowService.Map(app);
SlaughterWaitingService.Map(app);
WarehouseOperationsEndpoints.Map(app);
CustomerGuideReportEndpoints.Map(app);
AccountingTransferEndpoints.Map(app);
AccountingTransferWorkspaceEndpoints.Map(app);
ExpenseVoucherReader.Map(app);
MaterialFixedCostEndpoints.Map(app);
MrpEndpoints.Map(app);
MaterialProductAnalysisEndpoints.Map(app);
CustomerOpenAccountsEndpoints.Map(app);
CooperativeEndpoints.Map(app);
IncomeStatementEndpoints.Map(app);
CustomerVisitMapEndpoints.Map(app);
InvoiceTaxReportService.Map(app);
DekontEndpoints.Map(app);
ExportVoucherEndpoints.Map(app);
BankEndpoints.Map(app);
PackingCountEndpoints.Map(app);
CashEndpoints.Map(app);
ProducerReceiptEndpoints.Map(app);
CustomerContactEndpoints.Map(app);
ProductionRecipeService.Map(app);
BalanceTrendService.Map(app);
// The first-install routes also receive demoMode, the same flag that skips the first-install
// initialization at startup.
FirstInstallEndpoints.Map(app, demoMode);
CompanyCreditCardEndpoints.Map(app);
ImportCostEndpoints.Map(app);
DocumentAccountingCodeEndpoints.Map(app);
CustomerCurrencyTotalsEndpoints.Map(app);
CustomerConsoleService.Map(app);
LotEndpoints.Map(app);
DashboardUsageService.Map(app);
DailyCashFlowService.Map(app);
CustomerAgingAnalysisEndpoints.Map(app);
// This mapping is an extension method on app rather than a static Map call.
app.MapCustomerStatements();
ProfitabilityEndpoints.Map(app);
WorkOrderService.Map(app);
FlowConsoleEndpoints.Map(app);
CrmPaymentEndpoints.Map(app);
CustomerBranchEndpoints.Map(app);
PersonnelEndpoints.Map(app);
CustomerVoucherEndpoints.Map(app);
StockExpiryEndpoints.Map(app);
CustomerBankEndpoints.Map(app);
AccountingVoucherEndpoints.Map(app);
CustomerHealthEndpoints.Map(app);
CrmOpportunityService.Map(app);
CustomerQuickTransactionEndpoints.Map(app);
NostalgicReportEndpoints.Map(app);
BudgetReportService.Map(app);
BudgetService.Map(app);
DashboardService.Map(app);
ExcelEngineEndpoints.Map(app);
ServiceReportService.Map(app);
FinanceApprovalEndpoints.Map(app);
CrmEndpoints.Map(app);
CustomerMapEndpoints.Map(app);
ProjectEndpoints.Map(app);
CashConsoleService.Map(app);
PalletReportEndpoints.Map(app);
StockCostEndpoints.Map(app);
FreeReportService.Map(app);
FixedAssetEndpoints.Map(app);
PanoramaEndpoints.Map(app);
CompanyDefinitionEndpoints.Map(app);
ChequeWorkspaceEndpoints.Map(app);
OutgoingInvoiceEndpoints.Map(app);
ImportVoucherEndpoints.Map(app);
ExpenseConsoleService.Map(app);
PersonnelWorkspaceEndpoints.Map(app);
// AccountingVoucherService maps its adjustment routes through MapAdjustments, separately from
// AccountingVoucherEndpoints.Map above.
AccountingVoucherService.MapAdjustments(app);
FinanceFiveService.Map(app);
ExchangeRateEndpoints.Map(app);
ChequeReceiptEndpoints.Map(app);
ElectronicToolsEndpoints.Map(app);
MaterialEndpoints.Map(app);
MobileFieldEndpoints.Map(app);
WorkApprovalEndpoints.Map(app);
IntegrationEndpoints.Map(app);
OrderImportEndpoints.Map(app);
RetailLabelService.Map(app);
RestaurantService.Map(app);
RetailTransferService.Map(app);
NcrPosService.Map(app);
RetailAgentService.Map(app);
RetailIncomingService.Map(app);
TaxCodeEndpoints.Map(app);
TaxOfficeEndpoints.Map(app);
ProductionSeriesEndpoints.Map(app);
ConsignmentEndpoints.Map(app);
DispatchEndpoints.Map(app);
DocumentLinePrices.Map(app);
GanttPlanningEndpoints.Map(app);
IncomingInvoiceEndpoints.Map(app);
InvoiceEndpoints.Map(app);
InvoiceListingEndpoints.Map(app);
LoadingOrderEndpoints.Map(app);
OperationalWorkOrderEndpoints.Map(app);
OrderEndpoints.Map(app);
PersonnelMobileEndpoints.Map(app);
PersonnelVoucherEndpoints.Map(app);
ProductTreeProductionService.Map(app);
ProductionDefinitionService.Map(app);
ProductionDocumentService.Map(app);
ProductionPanelEndpoints.Map(app);
RetailPosService.Map(app);
PurchaseAdjustmentEndpoints.Map(app);
PurchaseDisputeEndpoints.Map(app);
PurchaseAnalysisService.Map(app);
PurchasingPivotWorkspace.Map(app);
QuoteContractEndpoints.Map(app);
ReportLayoutEndpoints.Map(app);
ReportOutputEndpoints.Map(app);
RequestEndpoints.Map(app);
SalesContractService.Map(app);
SentElectronicEndpoints.Map(app);
ServiceMaintenanceEndpoints.Map(app);
StationShiftService.Map(app);
StationWorkOrderEndpoints.Map(app);
WeighbridgeEndpoints.Map(app);
OnlineReconciliationEndpoints.Map(app);
OperationalProductionEndpoints.Map(app);
DealerEndpoints.Map(app);
AccountingPostingService.Map(app);
RiskAnalysisEndpoints.Map(app);

// Starts the hosted services and serves requests until the host shuts down.
await app.RunAsync();
