/*
 * Runs a per-scope job queue kept on disk, where each job is one JSON file in the scope's folder
 * and an exclusive lock file serializes access to it. Enqueue validates a job and deduplicates it
 * by request key. For marked queue jobs it also keeps a reservation file that can refuse a second
 * job for the same resource. Poll records the agent machine's heartbeat in memory and hands that
 * machine its claimed job, or claims its oldest queued job under a random claim token. Ack checks
 * that token, applies progress or an outcome, and runs the commit callback before a completed
 * state is saved.
 */
namespace BrivoVel.Server;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using BrivoVel.Application;

internal sealed partial class RetailAgentQueue {
    private readonly string root;
    /// <summary>
    /// Keyed by scope key, a colon and the machine name; held only in memory, so it does not
    /// outlive the process.
    /// </summary>
    private readonly ConcurrentDictionary<string, RetailAgentMachine> machines = new();
    internal RetailAgentQueue(string root) { this.root = Path.GetFullPath(root); Directory.CreateDirectory(this.root); }
    private string Folder(RetailAgentScope scope) => Path.Combine(root, scope.Key);
    /// <summary>
    /// 16 random bytes as 32 hex characters; Ack requires the agent to echo this value back.
    /// </summary>
    private static string NewClaim() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
    private static void CheckMachine(string machine) { if (string.IsNullOrWhiteSpace(machine) || machine.Length > 255 || machine.Any(char.IsControl)) throw new ArgumentException("Kasa bilgisayarı adı geçersiz."); }
    /// <summary>
    /// Opens queue.lock with FileShare.None, so only one holder at a time can have it, across
    /// processes too; the caller releases it by disposing the stream.
    /// </summary>
    private async Task<FileStream> Gate(RetailAgentScope scope, CancellationToken ct) {
        Directory.CreateDirectory(Folder(scope)); var start = DateTime.UtcNow;
        // Retries every 25 ms; once 5 seconds have passed the exception filter no longer matches
        // and the IOException reaches the caller.
        while (true) { ct.ThrowIfCancellationRequested(); try { return new(Path.Combine(Folder(scope), "queue.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException) when (DateTime.UtcNow - start < TimeSpan.FromSeconds(5)) { await Task.Delay(25, ct); } }
    }
    private string FileName(RetailAgentScope scope, Guid id) => Path.Combine(Folder(scope), id.ToString("N") + ".json");
    /// <summary>
    /// Every save stamps UpdatedUtc, so the value tracks the last write.
    /// </summary>
    private async Task Write(RetailAgentJob job, CancellationToken ct) { job.UpdatedUtc = DateTime.UtcNow; await Atomic(FileName(job.Scope, job.Id), JsonSerializer.SerializeToUtf8Bytes(job), ct); }
    private static async Task Atomic(string file, byte[] bytes, CancellationToken ct) {
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Bytes go to a uniquely named temp file and are flushed to disk, then moved over the
        // target, so readers see either the old or the new content in full; the finally removes
        // the temp file if the move never happened.
        try { await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { await stream.WriteAsync(bytes, ct); stream.Flush(true); } File.Move(temporary, file, true); } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private string ReservationFile(RetailAgentJob job) {
        // Reservations live under root rather than in a scope folder, with a separate subfolder
        // for one program code.
        var folder = Path.Combine(root, "Reservations", job.Program == "10-2-13" ? "Restaurant" : "");
        Directory.CreateDirectory(folder);
        var company = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(job.Scope.Company))).Substring(0, 16);
        // Example: CompanyId 7, empty ReservationResource and QueueId 42 give "7-<first 16 hex of
        // company hash>-42.json"; a non-empty resource uses its full SHA-256 hex instead of the
        // queue id.
        var item = job.ReservationResource.Length == 0 ? job.QueueId.ToString(System.Globalization.CultureInfo.InvariantCulture) : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(job.ReservationResource)));
        return Path.Combine(folder, $"{job.Scope.CompanyId}-{company}-{item}.json");
    }
    private async Task<Reservation> Reserved(RetailAgentJob job, CancellationToken ct) { var file = ReservationFile(job); return File.Exists(file) ? JsonSerializer.Deserialize<Reservation>(await File.ReadAllBytesAsync(file, ct)) : null; }
    /// <summary>
    /// The version recorded in the reservation and compared by CheckReservation is SourceVersion
    /// for that program code and QueueVersion otherwise.
    /// </summary>
    private static string ReservationVersion(RetailAgentJob job) => job.Program == "10-2-13" ? job.SourceVersion : job.QueueVersion;
    private async Task Reserve(RetailAgentJob job, CancellationToken ct) => await Atomic(ReservationFile(job), JsonSerializer.SerializeToUtf8Bytes(new Reservation(job.Scope, job.Id, ReservationVersion(job))), ct);
    private async Task CheckReservation(RetailAgentJob job, CancellationToken ct) {
        var owner = await Reserved(job, ct);
        // Passes when there is no reservation or when the reservation already belongs to this same
        // job.
        if (owner is null || (owner.Id == job.Id && owner.Scope == job.Scope)) return;
        var active = await Load(owner.Scope, owner.Id, ct);
        // For that program, an owner that failed or saw its source change counts as ambiguous, so
        // a job with the same version may still go ahead.
        var ambiguous = job.Program == "10-2-13" && (active.Outcome is "failed" or "source-changed");
        // Refuses with 409 while the owner is queued or claimed, when the versions match and the
        // case is not ambiguous, or when the owner's result is uncertain. Example: owner completed
        // at version "v1"; a new "v1" job is refused, while a "v2" job passes and Reserve then
        // overwrites the reservation.
        if (active.State is "queued" or "claimed" || (owner.Version == ReservationVersion(job) && !ambiguous) || active.Outcome == "uncertain") throw new CardRuleException("Bu baskı kaydı başka bir yerel baskı işinde kullanılıyor. Baskı sonucunu kontrol edin; otomatik ikinci baskı oluşturulmadı.", 409);
    }
    private sealed record Reservation(RetailAgentScope Scope, Guid Id, string Version);
    private async Task<RetailAgentJob> Load(RetailAgentScope scope, Guid id, CancellationToken ct) {
        var file = FileName(scope, id); if (!File.Exists(file)) throw new CardRuleException("Yerel servis işi bulunamadı.", 404);
        var job = JsonSerializer.Deserialize<RetailAgentJob>(await File.ReadAllBytesAsync(file, ct)) ?? throw new CardRuleException("Yerel servis işi okunamadı.", 409);
        // Scopes are compared by value, so a job file cannot be read through another scope even
        // when the id is known.
        if (job.Scope != scope) throw new ErpAccessDeniedException();
        return job;
    }
    private async Task<List<RetailAgentJob>> Jobs(RetailAgentScope scope, CancellationToken ct) {
        var result = new List<RetailAgentJob>();
        // Only *.json files match, so .tmp files are skipped; each name must parse as an
        // "N"-format Guid, otherwise ParseExact throws.
        foreach (var file in Directory.EnumerateFiles(Folder(scope), "*.json")) result.Add(await Load(scope, Guid.ParseExact(Path.GetFileNameWithoutExtension(file), "N"), ct));
        // Oldest first, so Poll hands out jobs in creation order.
        return result.OrderBy(x => x.CreatedUtc).ToList();
    }
    internal async Task<RetailAgentJob> Enqueue(RetailAgentJob job, CancellationToken ct) {
        CheckMachine(job.Machine);
        // Id must be set and Kind must be one of four values, and every kind except folder needs
        // files. ncr-read is allowed for only one program code, with at most 367 files named CON
        // plus five digits plus .log. Every file name must be a bare name with no separator or
        // colon, and its format must be raw or xls-table.
        if (job.Id == Guid.Empty || job.Kind != "folder" && job.Files.Length == 0 || job.Kind is not ("files" or "print" or "folder" or "ncr-read") || (job.Kind == "ncr-read" && (job.Program != "10-2-3" || job.Files.Length > 367 || job.Files.Any(f => !System.Text.RegularExpressions.Regex.IsMatch(f.Name, @"^CON\d{5}\.log$")))) || job.Files.Any(f => string.IsNullOrWhiteSpace(f.Name) || Path.GetFileName(f.Name) != f.Name || f.Name.Contains('\\') || f.Name.Contains('/') || f.Name.Contains(':') || (f.Format != "raw" && f.Format != "xls-table"))) throw new ArgumentException("Yerel servis iş paketi geçersiz.");
        using var gate = await Gate(job.Scope, ct);
        if (job.RequestKey.Length > 0) {
            // A repeated RequestKey with the same fingerprint returns the stored job, so a retried
            // request creates no duplicate.
            var existing = (await Jobs(job.Scope, ct)).SingleOrDefault(x => x.RequestKey == job.RequestKey);
            if (existing is not null) {
                if (existing.RequestFingerprint != job.RequestFingerprint) throw new CardRuleException("Bu işlem kimliği farklı bir baskı isteğinde kullanılmış. İş durumunu yenileyin.", 409);
                return existing;
            }
        }
        if (job.MarkQueue && job.QueueId > 0) {
            // The reservation gate is taken while the job's own gate is still held, so the check,
            // the job write and the reservation write all happen under both locks.
            using var reservationGate = await Gate(job.Scope with { UserId = 0 }, ct);
            await CheckReservation(job, ct);
            await Write(job, ct);
            await Reserve(job, ct);
        } else await Write(job, ct);
        return job;
    }
    /// <summary>
    /// Lists only machines of this scope that were seen within the last 45 seconds, sorted by name.
    /// </summary>
    internal IReadOnlyList<RetailAgentMachine> Machines(RetailAgentScope scope) => machines.Where(x => x.Key.StartsWith(scope.Key + ":", StringComparison.Ordinal) && DateTime.UtcNow - x.Value.SeenUtc < TimeSpan.FromSeconds(45)).Select(x => x.Value).OrderBy(x => x.Name).ToArray();
    internal async Task<RetailAgentJob> Poll(RetailAgentScope scope, RetailAgentPoll input, Func<RetailAgentJob, Task> validate, CancellationToken ct) {
        RetailAgentQueue.CheckMachine(input.Machine);
        using var gate = await Gate(scope, ct);
        // The heartbeat is recorded even when no job is waiting.
        machines[scope.Key + ":" + input.Machine] = new RetailAgentMachine(input.Machine, input.Printers, DateTime.UtcNow, input.RestaurantPrinting, input.NcrTransfer);
        // A machine that already holds a claimed job gets that job again, so it is never given a
        // second one while the first is open; machine names match case-insensitively.
        var claimed = (await Jobs(scope, ct)).FirstOrDefault(x => x.Machine.Equals(input.Machine, StringComparison.OrdinalIgnoreCase) && x.State == "claimed");
        if (claimed is not null) return claimed;
        var queued = (await Jobs(scope, ct)).FirstOrDefault(x => x.Machine.Equals(input.Machine, StringComparison.OrdinalIgnoreCase) && x.State == "queued");
        if (queued is null) return null;
        queued.State = "claimed"; queued.Claim = NewClaim();
        // If validation refuses the job (changed data, access or a bad job), the claim is undone and
        // the job is moved to "attention" as failed before rethrowing, so later jobs for the machine
        // are still handed out. Any other error (database, disk) puts it back in the queue for the
        // next poll.
        try { await validate(queued); } catch (Exception e) when (e is CardRuleException or ErpAccessDeniedException or ArgumentException) { queued.State = "attention"; queued.Outcome = "failed"; queued.Claim = ""; await Write(queued, ct); throw; } catch { queued.State = "queued"; queued.Claim = ""; await Write(queued, ct); throw; }
        // The claim is saved only after validation succeeds.
        await Write(queued, ct); return queued;
    }
    internal async Task<RetailAgentJob> Get(RetailAgentScope scope, Guid id, CancellationToken ct) {
        using var gate = await Gate(scope, ct); return await Load(scope, id, ct);
    }
    internal async Task<RetailAgentJob> Ack(RetailAgentScope scope, RetailAgentAck input, Func<RetailAgentJob, Task> commit, CancellationToken ct) {
        using var gate = await Gate(scope, ct); var job = await Load(scope, input.Id, ct);
        // The claim token and the machine must both match; an empty claim, as Poll leaves after a
        // refused validation, always fails here.
        if (job.Claim.Length == 0 || input.Claim != job.Claim || !job.Machine.Equals(input.Machine, StringComparison.OrdinalIgnoreCase)) throw new ErpAccessDeniedException();
        if (job.State == "completed")
            // Returning the finished job (rather than rejecting) makes a retried acknowledgement safe.
            return job;
        // Example with Total 5 and stored Done 3: Done 2 is rejected, and "completed" with Done 4
        // is rejected; the job must still be claimed.
        if (job.State != "claimed" || input.Outcome is not ("progress" or "completed" or "failed" or "uncertain") || input.Done < job.Done || input.Done > job.Total || (input.Outcome == "completed" && input.Done != job.Total) || input.Path?.Length > 32767) throw new ArgumentException("Yerel servis sonucu geçersiz.");
        if (input.Outcome == "completed") {
            if (job.Kind == "ncr-read") {
                var results = input.ReadFiles ?? throw new ArgumentException("NCR okuma sonucu eksik.");
                // Results must match the assigned files one to one and in order by name, use raw
                // format, carry content, and total at most 16777216 content units.
                if (results.Any(f => f is null) || results.Length != job.Files.Length || results.Sum(f => f.Content?.Length ?? 0L) > 16777216L || results.Where((f, i) => f.Name != job.Files[i].Name || f.Format != "raw" || f.Content is null).Any()) throw new ArgumentException("NCR okuma sonucu atanan dosyalarla uyuşmuyor veya 16 MB sınırını aşıyor.");
                for (var i = 0; i < results.Length; i++) job.Files[i] = results[i];
            }
            // Commit runs before the state is written, so if it throws the job stays claimed on
            // disk and the agent can acknowledge again.
            await commit(job);
        }
        // "progress" keeps the job claimed, while "failed" and "uncertain" move it to attention; a
        // folder job's result path is stored only on completion.
        job.Done = input.Done; job.Outcome = input.Outcome; if (job.Kind == "folder" && input.Outcome == "completed") job.ResultPath = input.Path ?? ""; job.State = input.Outcome switch { "completed" => "completed", "failed" or "uncertain" => "attention", _ => "claimed" };
        await Write(job, ct); return job;
    }
    /// <summary>
    /// Builds the status view, which shows Path only for folder jobs.
    /// </summary>
    internal static object Status(RetailAgentJob job) => new { job.Id, job.State, job.Done, job.Total, job.Outcome, job.Machine, job.Printer, Path = job.Kind == "folder" ? job.ResultPath : null, job.CreatedUtc, job.UpdatedUtc };
}
