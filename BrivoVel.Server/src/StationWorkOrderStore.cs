/*
 * Builds, for one company, the station screen data: open work-order operations, a station list
 * with per-station counts, and a timeline. The endpoint maps a GET request onto Stations, filling
 * in defaults for omitted query values and running the call through the service under a fixed
 * program code. Stations reads every candidate operation inside one serializable transaction. Each
 * linked record is resolved through Reference, which loads the row and enforces the caller's
 * access scope, and any operation with an out-of-scope link is dropped. Surviving rows are
 * filtered by station, optionally narrowed to one work order, and passed to
 * StationTimelineRules.Build before commit.
 */
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using BrivoVel.Application;
namespace BrivoVel.Server;

/// <summary>
/// Works on one caller-owned connection, so Stations opens and ends its own transaction on it and
/// every query joins that transaction.
/// </summary>
internal sealed class StationWorkOrderStore
{
    private readonly SqlConnection cn;
    /// <summary>
    /// Supplies the company code, the access settings used by Allowed and Reference, and the policy
    /// and scope values returned to the client.
    /// </summary>
    private readonly ProductionDocumentContext s;
    private readonly int timeout;

    public StationWorkOrderStore(SqlConnection connection, ProductionDocumentContext context, int timeout)
    {
        cn = connection; s = context; this.timeout = timeout;
    }

    private static int I(IReadOnlyDictionary<string, object?> r, string key) =>
        ProductionRecipeStore.I(r, key);

    private static decimal N(IReadOnlyDictionary<string, object?> r, string key) =>
        ProductionRecipeStore.N(r, key);

    private static string S(IReadOnlyDictionary<string, object?> r, string key) =>
        ProductionRecipeStore.S(r, key);

    /// <summary>
    /// Every query goes through here, so all reads share the connection, the current transaction
    /// and the store's timeout.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction t, string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(cn, t, sql, timeout, ct, args);

    /// <summary>
    /// Checks the row's YetkiKodu and BolumKodu against the caller's unrestricted flag, codes and
    /// departments.
    /// </summary>
    private bool Allowed(IReadOnlyDictionary<string, object?> row) =>
        MaterialCardRules.InScope(s.Access.Unrestricted, s.Access.Codes, s.Access.Departments,
            S(row, "YetkiKodu"), S(row, "BolumKodu"));

    private async Task<Dictionary<string, object?>> Reference(string table, string key, int id, SqlTransaction t, CancellationToken ct)
    {
        // HOLDLOCK keeps the read range locked until the transaction ends, and the company filter
        // means another company's id behaves like a missing one.
        var rows = await Rows(t, $"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@c", ct, ("@id", id), ("@c", s.Company));
        // A missing row raises the same access-denied error as an out-of-scope row, so callers
        // cannot tell the two apart; more than one row makes SingleOrDefault throw
        // InvalidOperationException instead.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Because && binds tighter than ||, the hidden-type test on Turu applies only to Cariler
        // rows, on top of the scope check every table gets.
        if (!Allowed(row)
            || table == "Cariler"
            && s.Access.HiddenTypes.Contains((short)I(row, "Turu")))
        {
            throw new ErpAccessDeniedException();
        }
        return row;
    }

    /// <summary>İKE-16: gerçek, kurum kapsamlı İK-15 iş emri operasyonu; plan
    /// yalnız mevcut kayıt üzerinde okunur.</summary>
    internal async Task<object> Stations(int station, string mode, int order, CancellationToken ct)
    {
        // Station -1 means all stations and 0 means unassigned, order 0 means no selected work
        // order, and only the two timeline modes are accepted.
        if (station < -1 || order < 0 || mode is not ("operations" or "machines"))
        {
            throw new ArgumentException("İstasyon / Gantt seçimini kontrol edin.");
        }

        // Serializable isolation plus HOLDLOCK keeps the list, counts and timeline consistent with
        // one another for the whole read.
        var tx = (SqlTransaction)
            await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var streams = await Rows(tx, "SELECT * FROM dbo.IsIstasyonlari WHERE SirketKodu=@c AND Aktif=1 ORDER BY Adi,Id", ct, ("@c", s.Company));

            // Out-of-scope stations are left out of the list returned to the client.
            IReadOnlyList<(int id, string name)> stations = streams
                .Where(Allowed)
                .Select(r => (I(r, "Id"), S(r, "Adi")))
                .ToArray();

            // Headers with Durumu 0, 1 or 3 are the waiting, producing and paused states labelled
            // below; the planned-start-then-Id order carries through to items and inputs.
            var candidates = await Rows(tx, "SELECT o.Id FROM dbo.UrunAgacIsemirleriOperasyonlari o JOIN dbo.UrunAgacIsemirleri h ON h.Id=o.UrunAgaciIsEmriId WHERE o.SirketKodu=@c AND h.SirketKodu=@c AND h.Durumu IN(0,1,3) ORDER BY o.PlanlananBaslamaZamani,o.Id", ct, ("@c", s.Company));

            var items = new List<Dictionary<string, object?>>();
            var inputs = new List<StationTimelineInput>();
            foreach (var candidate in candidates)
            {
                // Any access-denied error from a Reference lookup lands in the empty catch below
                // and silently skips this candidate.
                try
                {
                    var o = await Reference(
                        "UrunAgacIsemirleriOperasyonlari", "Id", I(candidate, "Id"), tx, ct);
                    var h = await Reference(
                        "UrunAgacIsemirleri", "Id", I(o, "UrunAgaciIsEmriId"), tx, ct);
                    // If the operation names its own tree, it must match the header's tree or the
                    // operation is skipped.
                    if (I(o, "UrunAgaciId") > 0 && I(o, "UrunAgaciId") != I(h, "UrunAgaciId"))
                    {
                        continue;
                    }
                    var productions = await Rows(tx, "SELECT * FROM dbo.UrunAgacIsemirleriOperasyonlariUretimleri WHERE UrunAgacIsemirleriOperasyonId=@id AND SirketKodu=@c", ct, ("@id", I(o, "Id")), ("@c", s.Company));
                    // A single production record outside the caller's scope hides the whole
                    // operation.
                    if (productions.Any(p => !Allowed(p)))
                    {
                        continue;
                    }
                    var material = await Reference(
                        "Malzemeler", "MalzemeId", I(h, "MalzemeId"), tx, ct);
                    var tree = I(h, "UrunAgaciId") > 0
                        ? await Reference("UrunAgaclari", "Id", I(h, "UrunAgaciId"), tx, ct)
                        : [];
                    var operation = await Reference(
                        "UretimOperasyonlari", "Id", I(o, "OperasyonId"), tx, ct);
                    // A missing machine id gets a fixed label, but a machine that exists and is
                    // out of scope drops the operation through Reference.
                    var machine = I(o, "PlanlananMakineId") > 0
                        ? S(await Reference("Makineler", "Id", I(o, "PlanlananMakineId"), tx, ct), "Adi")
                        : "Makine Tanımsız";
                    var stationName = I(o, "PlanlananIstasyonId") > 0
                        ? S(await Reference("IsIstasyonlari", "Id", I(o, "PlanlananIstasyonId"), tx, ct), "Adi")
                        : "İstasyon Tanımsız";
                    var customer = I(h, "CariId") > 0
                        ? await Reference("Cariler", "CariId", I(h, "CariId"), tx, ct)
                        : [];
                    var sale = I(h, "SiparisId") > 0
                        ? await Reference("Siparisler", "SiparisId", I(h, "SiparisId"), tx, ct)
                        : [];
                    // Looks up the tree definition for this operation, using the operation's own
                    // tree id or else the header's, and ranks rows whose SiraNo matches the
                    // operation first.
                    var defs = await Rows(tx, "SELECT * FROM dbo.UrunAgacOperasyonlari WHERE [Agacıd]=@tree AND OperasyonId=@op ORDER BY CASE WHEN SiraNo=@seq THEN 0 ELSE 1 END,SiraNo,Id",
                        ct, ("@tree", I(o, "UrunAgaciId") > 0 ? I(o, "UrunAgaciId") : I(h, "UrunAgaciId")),
                   ("@op", I(o, "OperasyonId")),
                   ("@seq", I(o, "SiraNo")));
                    // With no matching definition, fallbacks are read from an empty row.
                    var def = defs.FirstOrDefault() ?? [];
                    // Example: own -5 with fallback 10 gives -5 when order is 0 but 10 when order
                    // > 0; own 0 with fallback -3 gives -3 when order is 0 but 0 when order > 0.
                    decimal definition(string field, string fallback)
                    {
                        var own = N(o, field);
                        var fallbackValue = N(def, fallback);
                        return order <= 0 ? own != 0 ? own : fallbackValue :
                            own > 0 ? own : fallbackValue > 0 ? fallbackValue : 0;
                    }

                    var row = new Dictionary<string, object?>();
                    foreach (var f in new[] { "Tarih", "No", "Miktar", "Brm", "TerminTarihi", "Aciklama" })
                    {
                        row[f] = h.GetValueOrDefault(f);
                    }
                    foreach (var f in new[]
                    {
                        "Id", "PlanlananIstasyonId", "PlanlananMakineId",
                        "PlanlananBaslamaZamani", "PlanlamaZamani", "Planlayan"
                    })
                    {
                        row[f] = o.GetValueOrDefault(f);
                    }
                    row["UrunAgaciIsEmriId"] = I(h, "Id");
                    row["MKodu"] = S(material, "Kodu");
                    row["MAdi"] = S(material, "Adi");
                    row["OperasyonAdi"] = S(operation, "Adi");
                    row["PlanlananMakine"] = machine;
                    row["PlanlananIstasyon"] = stationName;
                    row["CariAdi"] = S(customer, "Adi");
                    row["SiparisNo"] = S(sale, "No");
                    row["UrunAgaciAdi"] = S(tree, "Adi");
                    row["DurumKodu"] = I(h, "Durumu");
                    row["DurumuYazi"] = I(h, "Durumu") switch
                    {
                        0 => "Bekliyor(İş Emri).", 1 => "Üretiliyor.",
                        3 => "Duraklatıldı.", _ => ""
                    };
                    // Completed quantity is the sum over all production records of the operation.
                    row["TamamlananMiktar"] = productions.Sum(p => N(p, "TamamlananMiktar"));
                    items.Add(row);

                    inputs.Add(new StationTimelineInput(
                        I(o, "Id"), I(h, "Id"), I(o, "SiraNo"),
                        I(o, "PlanlananMakineId"), machine,
                        S(operation, "No") + " - " + S(operation, "Adi"),
                        S(material, "Adi"), N(h, "Miktar"),
                        definition("HazirlikSuresiDk", "HazirlikSuresiDk"),
                        definition("IslemSuresiDk", "BirimIslemSuresiDk"),
                        o.GetValueOrDefault("PlanlananBaslamaZamani") as DateTime?,
                        o.GetValueOrDefault("PlanlamaZamani") as DateTime?));
                }
                catch (ErpAccessDeniedException)
                {
                }
            }

            // Station -1 keeps every row; any other value, including 0, keeps only rows planned on
            // that station.
            var visible = items.Where(r => station == -1 || I(r, "PlanlananIstasyonId") == station).ToArray();
            // A selected work order with no visible operation is reported as access denied, which
            // ends the request and rolls back the transaction.
            if (order > 0 && !visible.Any(r => I(r, "UrunAgaciIsEmriId") == order))
            {
                throw new ErpAccessDeniedException();
            }
            var visibleIds = visible.Select(r => I(r, "Id")).ToHashSet();
            // YE-14: seçili İş Emri varsa aynı filtreli liste yalnız onun operasyon
            // adımları olur. Aktif genel akış, önceki istasyon/tezgâh genel Gantt'ına düşmez.
            IEnumerable<StationTimelineInput> selected = order > 0
                ? inputs.Where(r => r.OrderId == order && visibleIds.Contains(r.Id))
                : inputs.Where(r => visibleIds.Contains(r.Id));
            IEnumerable<StationTimelineInput> materialized = selected;
            // The current time is passed as Istanbul wall-clock time without offset, so the
            // timeline compares it against the stored planned times.
            var timeline = StationTimelineRules.Build(
                materialized, mode, order > 0,
                TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").DateTime);
            await tx.CommitAsync(ct);
            // Station counts use items before the station filter, so each count ignores the
            // currently selected station; -1 counts every item.
            return new
            {
                s.Scope,
                Colored = s.Policy.GetValueOrDefault("ProductionColorRows") is true,
                stations = new[] { (id: -1, name: "Tüm İstasyonlar"), (id: 0, name: "İstasyon Tanımsız") }
                    .Concat(stations)
                    .Select(s => new
                    {
                        s.id, s.name,
                        Count = items.Count(r => s.id == -1 || I(r, "PlanlananIstasyonId") == s.id)
                    }),
                items = visible, timeline
            };
        }
        finally
        {
            // Disposing an uncommitted transaction rolls it back, so every exit path before
            // CommitAsync releases the held locks.
            tx.Dispose();
        }
    }
}

internal static class StationWorkOrderEndpoints
{
    /// <summary>
    /// Sent with the "Oku" action to WithProgram for every request.
    /// </summary>
    internal const string Program = "5-2-16";

    internal static void Map(WebApplication app)
    {
        // Omitted query values default to all stations, machine mode and no selected order.
        app.MapGet("/api/production/station-work-orders",
        (int? station, string? mode, int? order,
            ProductionDocumentService service, CancellationToken ct) =>
        ProductionResults.Run(() => service.WithProgram(
            Program, "Oku", (c, context, timeout) =>
                new StationWorkOrderStore(c, context, timeout)
                    .Stations(station ?? -1, mode ?? "machines", order ?? 0, ct), ct)));
    }
}
