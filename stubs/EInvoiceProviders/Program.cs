// Stand-in for the e-invoice providers' SOAP services that QuantumElectronicBridge calls, on 127.0.0.1:
// smart (QueryDocumentWS, InvoiceWS, EArchiveInvoiceWS, QueryDespatchWS; SOAP 1.2), EDM (EFaturaEDMPort; SOAP 1.1),
// Uyumsoft (IIntegration; SOAP 1.1) and GİB (EFaturaPortType; SOAP 1.2). It is not the providers' service: it answers
// only the operations the bridge calls, reads and writes them with the bridge's own proxy types, and keeps in memory what
// is sent. Any path answers; the body's first element names the operation.
// Start: dotnet run --project stubs/EInvoiceProviders -- --urls http://127.0.0.1:5081
using EInvoiceProviders;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5081");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var providers = new ProviderStore();
app.MapPost("/{**path}", (HttpContext http) => Soap.Handle(http, providers));
app.Run();
