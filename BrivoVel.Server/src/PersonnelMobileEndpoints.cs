/*
 * Maps the personnel-mobile HTTP routes onto PersonnelMobileService, each wrapped by
 * PersonnelVoucherEndpoints.Result. An in-memory session store holds per-listing snapshots under
 * random keys. Later calls must send back the key and a matching scope. A session expires after 30
 * minutes without access.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal static class PersonnelMobileEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/personnel-mobile/options", (PersonnelMobileService s, CancellationToken ct) => PersonnelVoucherEndpoints.Result(() => s.Options(ct)));
        // mode, from and to are bound from the query string; from and to may be absent.
        app.MapGet("/api/personnel-mobile", (int mode, DateOnly? from, DateOnly? to, PersonnelMobileService s, CancellationToken ct) => PersonnelVoucherEndpoints.Result(() => s.List(mode, from, to, ct)));
        // The frame is passed as a factory, so ForRequest runs only if the service calls it.
        app.MapGet("/api/personnel-mobile/map", (HttpRequest request, WebMapFrameHost frame, PersonnelMobileService s, CancellationToken ct) => PersonnelVoucherEndpoints.Result(() => s.Map(ct, () => frame.ForRequest(request))));
        app.MapPost("/api/personnel-mobile/step", (PersonnelMobileStep input, PersonnelMobileService s, CancellationToken ct) => PersonnelVoucherEndpoints.Result(() => s.Step(input, ct)));
        app.MapPost("/api/personnel-mobile/date", (PersonnelMobileDate input, PersonnelMobileService s, CancellationToken ct) => PersonnelVoucherEndpoints.Result(() => s.ChangeDate(input, ct)));
        // The async lambda lets Result wrap the awaited document task.
        app.MapGet("/api/personnel-mobile/document", (string session, string scope, int index, PersonnelMobileService s, CancellationToken ct) => PersonnelVoucherEndpoints.Result(async () => await s.Document(session, scope, index, ct)));
    }
}

/// <summary>
/// Per-session state kept between list, step and date calls; Gate has a count of one, so only one
/// holder at a time.
/// </summary>
internal sealed class PersonnelMobileSnapshot
{
    internal int Mode { get; init; }
    internal PersonnelMobileConnection? Remote { get; init; }
    internal string Scope { get; init; } = "";
    internal object[] Rows { get; init; } = Array.Empty<object>();
    internal BrivoVel.Application.PersonnelMobile.PersonelViewModel[] People { get; init; } = Array.Empty<BrivoVel.Application.PersonnelMobile.PersonelViewModel>();
    internal BrivoVel.Application.PersonnelMobile.PersonelVardiyaViewModel[] Shifts { get; set; } = Array.Empty<BrivoVel.Application.PersonnelMobile.PersonelVardiyaViewModel>();
    internal object[] RemoteRows { get; init; } = Array.Empty<object>();
    internal string ConnectionVersion { get; init; } = "";
    internal HashSet<int> DateChanged { get; } = new();
    internal string LocalVersion { get; set; } = "";
    /// <summary>
    /// Starts at creation time, so a new snapshot counts as freshly accessed.
    /// </summary>
    internal DateTime LastAccess { get; set; } = DateTime.UtcNow;
    internal SemaphoreSlim Gate { get; } = new(1);
    internal Dictionary<int, object> Results { get; } = new();
}

internal sealed class PersonnelMobileSessions
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PersonnelMobileSnapshot> items = new();

    internal string Add(PersonnelMobileSnapshot snapshot)
    {
        // Expired sessions are pruned only when a new one is added; removing during
        // ConcurrentDictionary enumeration does not throw.
        foreach (var item in items) if (DateTime.UtcNow - item.Value.LastAccess > TimeSpan.FromMinutes(30)) items.TryRemove(item.Key, out _);
        // The "N" format gives 32 hex digits with no hyphens.
        var key = Guid.NewGuid().ToString("N");
        items[key] = snapshot;
        return key;
    }

    internal PersonnelMobileSnapshot Get(string key, string scope)
    {
        // A missing key, a different scope, or 30 idle minutes (last access 10:00, lookup at
        // 10:30) all give a 409.
        if (!items.TryGetValue(key, out var value) || value.Scope != scope || DateTime.UtcNow - value.LastAccess >= TimeSpan.FromMinutes(30)) throw new CardRuleException("Mobil listesi veya kullanıcı/şirket oturumu değişti. Yeniden listeleyin.", 409, null);
        // Each successful lookup restarts the 30-minute window.
        value.LastAccess = DateTime.UtcNow;
        return value;
    }
}
