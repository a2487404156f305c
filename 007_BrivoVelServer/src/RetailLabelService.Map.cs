using Microsoft.AspNetCore.Http;

namespace BrivoVel.Server;

// RetailLabelService's Map, moved out of RetailLabelService.cs: it answers through RetailAgentService.Result
internal sealed partial class RetailLabelService
{
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/retail-labels/{mode}", async (string mode, DateTime? from, DateTime? to, RetailLabelService service, CancellationToken ct) => await RetailAgentService.Result(() => service.Open(mode, from, to, ct)));
        app.MapGet("/api/retail-labels/{mode}/designs", async (string mode, int materialId, RetailLabelService service, CancellationToken ct) => await RetailAgentService.Result(() => service.Designs(mode, materialId, ct)));
        app.MapPost("/api/retail-labels/{mode}/delete", async (string mode, RetailLabelDelete input, RetailLabelService service, CancellationToken ct) => await RetailAgentService.Result(() => service.Delete(mode, input, ct)));
        app.MapPost("/api/retail-labels/{mode}/print", async (string mode, RetailLabelPrint input, RetailLabelService service, CancellationToken ct) => await RetailAgentService.Result(() => service.Print(mode, input, ct)));
        app.MapPost("/api/retail-labels/{mode}/printers", async (string mode, RetailLabelPrinters input, RetailLabelService service, CancellationToken ct) => await RetailAgentService.Result(() => service.RegisterPrinters(mode, input, ct)));
    }
}
