/*
 * Serves function calls through files in a per-instance folder under the session directory. The
 * constructor starts a background loop that waits for request.json, reads it as an
 * ExcelWorkbookCall, runs the supplied execute delegate, and replaces response.json with either
 * the result or an error message. The loop ends after 5000 requests or when cancelled.
 * DisposeAsync cancels the loop, waits for it and removes the folder.
 */
using System.Text.Json;
namespace BrivoVel.Server;
internal sealed class ExcelWorkbookQueryBridge : IAsyncDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly CancellationTokenSource stop;
    readonly Task worker;
    readonly string directory;
    internal string Id { get; } = Guid.NewGuid().ToString("N");
    internal ExcelWorkbookQueryBridge(string sessionDirectory, Func<ExcelWorkbookCall,CancellationToken,Task<object>> execute, CancellationToken ct)
    {
        directory = Path.Combine(sessionDirectory,"excel-"+Id);
        Directory.CreateDirectory(directory);
        stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The loop task is not awaited here; DisposeAsync is where its completion and exceptions
        // are observed.
        worker = Listen(execute, stop.Token);
    }
    async Task Listen(Func<ExcelWorkbookCall,CancellationToken,Task<object>> execute, CancellationToken ct)
    {
        var input = Path.Combine(directory,"request.json"); var output = Path.Combine(directory,"response.json"); var temporary = output+".tmp";
        // Each bridge answers at most 5000 requests; after that the task completes and later
        // request files stay unanswered.
        for (var index = 0; index < 5000; index++)
        {
            while (!File.Exists(input)) await Task.Delay(10,ct);
            object? payload;
            try
            {
                // The size is checked before the bytes are read, so files over 1,000,000 bytes are
                // never loaded.
                if (new FileInfo(input).Length > 1000000) throw new ArgumentException("Fonksiyon isteği boyut sınırını aşıyor.");
                var item = JsonSerializer.Deserialize<ExcelWorkbookCall>(await File.ReadAllBytesAsync(input,ct),Json) ?? throw new ArgumentException("Fonksiyon isteği eksik.");
                payload = new { result = await execute(item,ct) };
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                if (error is Microsoft.Data.SqlClient.SqlException) WebAppAudit.RecordFailure(error);
                // Only ArgumentException and CardRuleException messages reach the caller; access
                // denial and every other failure get fixed texts.
                payload = new { error = error is ArgumentException or BrivoVel.Application.CardRuleException ? error.Message : error is ErpAccessDeniedException ? "Fonksiyon erişim yetkisi bulunmuyor." : "ERP fonksiyonu hesaplanamadı." };
            }
            // The request is deleted before the response is written, so the next pass waits for a
            // new request.
            File.Delete(input);
            var encoded = JsonSerializer.SerializeToUtf8Bytes(payload,Json);
            if (encoded.Length > 25000000) encoded = JsonSerializer.SerializeToUtf8Bytes(new { error="Fonksiyon çıktısı 25 MB sınırını aşıyor." });
            // The response goes to a .tmp file first and is then moved over response.json, so a
            // reader never sees a half-written file.
            await File.WriteAllBytesAsync(temporary,encoded,ct); File.Move(temporary,output,true);
        }
    }
    public async ValueTask DisposeAsync() { await stop.CancelAsync();
        try { await worker; } catch (OperationCanceledException) when (stop.IsCancellationRequested) { } catch (IOException) { } finally
        { stop.Dispose(); try { Directory.Delete(directory,true); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
}
