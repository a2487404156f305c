/*
 * Maps HTTP endpoints for plate cameras: a connection test, a single JPEG snapshot, a live preview
 * written by the service, and a POST that streams plate events as newline-delimited JSON. The
 * event stream starts one reader task per active camera. Each reader saves recognized plates
 * through its own DI scope and writes an event into a bounded channel, which the request loop
 * drains to the response. A static set keyed by scope allows only one event stream per scope at a
 * time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Lojistik plaka kameraları — test, canlı önizleme ve plaka olay akışı.</summary>
internal static class PlateCameraEndpoints
{
    /// <summary>
    /// Used as a set of scopes with an open event stream: TryAdd in Stream refuses a second one,
    /// and TryRemove in its finally frees the slot.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Streams = new();

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/logistics-plate/live/camera/{id:int}/test",
            (int id, string scope, PlateService service, CancellationToken ct)
                => PlateEndpoints.Result(() => service.CameraTest(id, scope, ct)));

        // Kameranın tek anlık karesi.
        app.MapGet("/api/logistics-plate/live/camera/{id:int}/snapshot",
            async (int id, string scope, PlateService service, HttpContext context, CancellationToken ct) =>
            {
                context.Response.Headers.CacheControl = "no-store";
                // A client-cancelled request rethrows instead of becoming an error result; other
                // failures, except out-of-memory, become a Failure result.
                try
                {
                    var image = await service.CameraSnapshot(id, scope, ct);
                    return Results.File(image, "image/jpeg");
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { if (ct.IsCancellationRequested) throw; return PlateEndpoints.Failure(ex); }
            });

        // Kameranın canlı önizleme akışı.
        app.MapGet("/api/logistics-plate/live/camera/{id:int}/preview",
            async (int id, string scope, PlateService service, HttpContext context, CancellationToken ct) =>
            {
                try
                {
                    // The service writes the preview straight to the response, so the catch blocks
                    // below must check whether the response has already started.
                    await service.CameraPreview(id, scope, context, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* İstemci bağlantıyı düşürdü */ }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Yanıt henüz başlamadıysa hata döndürülür, başladıysa bağlantı kesilir.
                    if (!context.Response.HasStarted)
                        await PlateEndpoints.Failure(ex).ExecuteAsync(context);
                    else
                        context.Abort();
                }
            });

        app.MapPost("/api/logistics-plate/live/events", Stream);
    }

    private static async Task Stream(HttpContext context, string scope, PlateService service, IServiceScopeFactory scopes,
        CancellationToken ct)
    {
        List<Dictionary<string, object?>> cameras;
        try
        {
            // Permission and camera lookup run before anything is written, so their failures can
            // still become a normal error response.
            await service.Demand("live", "Ekle", ct);
            cameras = await service.Cameras(scope, ct);
            if (cameras.Count == 0) throw new CardRuleException("Aktif kamera tanımı bulunamadı.", 409);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { await PlateEndpoints.Failure(ex).ExecuteAsync(context); return; }

        // TryAdd is atomic, so of two concurrent requests for the same scope only one streams and
        // the other gets 409.
        if (!Streams.TryAdd(scope, 0))
        {
            await Results.Problem(title: "Bu kullanıcı/şirket için plaka dinleme zaten açık. Önce bağlantıyı kesin.",
                statusCode: 409).ExecuteAsync(context);
            return;
        }

        // The linked source lets the finally block stop camera readers even when the client never
        // cancelled, for example after a write fails.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = linked.Token;
        // With a capacity of 128 and Wait mode, camera readers block when the response falls
        // behind instead of dropping events. The loop below is the only reader, and each camera
        // task is a writer.
        var channel = Channel.CreateBounded<object>(new BoundedChannelOptions(128)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });

        context.Response.ContentType = "application/x-ndjson";
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["X-Accel-Buffering"] = "no";
        // Readers start before the response does; until the loop drains the channel they can fill
        // it and then wait.
        var tasks = cameras.Select(camera => ReadCamera(camera)).ToArray();
        // When every reader has ended, the channel completes and the read loop finishes. If any
        // reader faulted, t.Exception carries that fault into the read; if none faulted, it is
        // null and completion is normal.
        var moderator = Task.WhenAll(tasks).ContinueWith(
            t => channel.Writer.TryComplete(t.Exception),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        try
        {
            await context.Response.StartAsync(token);
            // The first line reports the camera count, for example
            // {"eventName":"connected","camera_count":3}.
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { eventName = "connected", camera_count = cameras.Count }) + "\n", token);
            await context.Response.Body.FlushAsync(token);
            await foreach (var item in channel.Reader.ReadAllAsync(token))
            {
                await context.Response.WriteAsync(JsonSerializer.Serialize(item) + "\n", token);
                // Flushing after each line sends every event to the client immediately.
                await context.Response.Body.FlushAsync(token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { /* Tarayıcı/proxy akışı kapattı. */ }
        catch (IOException) { /* Tarayıcı isteği iptal etti veya sekmeyi kapattı. */ }
        finally
        {
            // Cancelling stops readers still listening, and awaiting them disposes their camera
            // clients before the scope slot is freed. Freeing it last keeps a new stream from
            // starting while old readers still run.
            linked.Cancel();
            try { await Task.WhenAll(tasks); } catch (Exception exception) when (exception is not OutOfMemoryException) { /* Bekleyen kamera IO'su iptal edildi veya hata verdi. */ }
            Streams.TryRemove(scope, out _);
        }

        async Task ReadCamera(Dictionary<string, object?> camera)
        {
            var id = Convert.ToInt32(camera["id"]);
            using var client = new PlateCameraClient(camera);
            await foreach (var capture in client.Listen(token))
            {
                // When there is no plate, the event is still sent with air set to null.
                object? airSave = null;
                if (capture.Plate is not null)
                {
                    // Plaka kaydedilemezse akış kapanmaz; hata olay olarak bildirilir.
                    await using (var serviceScope = scopes.CreateAsyncScope())
                    {
                        // Each save resolves its own PlateService, so concurrent camera readers
                        // never share one instance.
                        var plates = serviceScope.ServiceProvider.GetRequiredService<PlateService>();
                        try { airSave = await plates.Capture(id, capture, scope, token); }
                        catch (Exception exception) when (exception is not OutOfMemoryException)
                        { airSave = new { code = "Failed", message = exception.Message }; }
                    }
                }
                // This waits while the channel is full; the linked token ends the wait once the
                // stream closes.
                await channel.Writer.WriteAsync(new
                {
                    eventName = "plate", camera_id = id,
                    camera_name = camera["_name"], plate = capture.Plate, confidence = capture.Confidence,
                    direction = capture.Direction, detected_at = capture.Time,
                    air = airSave
                }, token);
            }
        }
    }
}
