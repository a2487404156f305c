/*
 * Keeps two in-memory stores: per-key leases, each with a one-slot semaphore, expiry, owner and
 * flag, and owner-bound proposal batches reachable by a random token for twenty minutes. Save
 * purges expired batches before adding one, and Find rejects unknown, foreign or expired tokens
 * with a 409 CardRuleException.
 */
using System.Collections.Concurrent;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ETransformationSessions
{
    internal sealed class Lease
    {
        internal readonly SemaphoreSlim Gate = new(1);
        internal DateTimeOffset Until;
        internal string Owner = "";
        internal bool Captcha;
    }

    internal sealed record Proposal(string Owner, DateTimeOffset Until, Dictionary<int, TaxpayerProposal> Items);

    private readonly ConcurrentDictionary<string, Lease> leases = new();
    private readonly ConcurrentDictionary<string, Proposal> proposals = new();

    /// <summary>
    /// GetOrAdd creates a lease on first use and nothing here removes leases, so every caller with
    /// the same key shares one Gate.
    /// </summary>
    internal Lease Get(string key) => leases.GetOrAdd(key, static _ => new());

    internal string Save(string owner, Dictionary<int, TaxpayerProposal> items)
    {
        // Expired batches are purged only here, when a new batch is saved.
        foreach (var old in proposals.Where(p => p.Value.Until < DateTimeOffset.UtcNow).ToArray()) proposals.TryRemove(old.Key, out _);
        var token = Guid.NewGuid().ToString("N");
        proposals[token] = new(owner, DateTimeOffset.UtcNow.AddMinutes(20), items);
        return token;
    }

    internal Proposal Find(string token, string owner)
    {
        // Find uses <= while the purge uses <, so a batch expiring exactly now is rejected though
        // not yet purged.
        if (!proposals.TryGetValue(token, out var x) || x.Owner != owner || x.Until <= DateTimeOffset.UtcNow)
            throw new CardRuleException("Kontrol sonucu bulunamadı veya süresi doldu. Cari hesapları yeniden kontrol edin.", 409, null);
        return x;
    }

    internal void Remove(string token) => proposals.TryRemove(token, out _);
}
