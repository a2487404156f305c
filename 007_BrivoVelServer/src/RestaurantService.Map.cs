using Microsoft.AspNetCore.Builder;

namespace BrivoVel.Server;

// RestaurantService's Map, moved out of RestaurantService.cs: it answers through RetailAgentService.Result
internal sealed partial class RestaurantService
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/restaurant/{mode}", async (string mode, RestaurantService s, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Open(mode, ct)));
        app.MapPost("/api/restaurant/{mode}/batch", async (string mode, RestaurantBatch input, RestaurantService s, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Save(mode, input, ct)));
        app.MapPost("/api/restaurant/{mode}/delete", async (string mode, RestaurantDelete input, RestaurantService s, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Delete(mode, input, ct)));
        app.MapPost("/api/restaurant/jobs/print", async (RestaurantPrintRequest input, RestaurantService s, ReportOutputService reports, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Print(input, reports, ct)));
        app.MapPost("/api/restaurant/production/preview", async (RestaurantProductionRequest input, RestaurantService s, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Production(input, false, ct)));
        app.MapPost("/api/restaurant/production/apply", async (RestaurantProductionRequest input, RestaurantService s, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Production(input, true, ct)));
    }
}
