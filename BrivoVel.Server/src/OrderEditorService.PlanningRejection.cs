using System.Text.Json;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class OrderEditorService {
    /// <summary>
    /// Rejects an order waiting for approval: a cancel that also clears Onaylandi. Without input
    /// it previews the cancel; with input it applies it against the previewed version. The
    /// approval rights themselves are checked by the store's Apply.
    /// </summary>
    internal async Task<object> PlanningRejection(string kind, int id, OrderActionInput? input, CancellationToken ct, string program) {
        if (id <= 0) throw new ArgumentException("Sipariş seçin."); DemandLive();
        var access = await Authorize(kind, ct, "Oku", true, program);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new OrderSaveStore(c, await WriteContext(access, ct), settings.CommandTimeoutSeconds, rules.Verify);
        if (input is null) return await store.Preview(kind, id, "cancel", ct, true);
        return await store.Apply(kind, id, "cancel", input, ct, async () => {
            var latest = await Authorize(kind, ct, "Oku", true, program);
            if (CardRecordValues.Version(access.User) != CardRecordValues.Version(latest.User)
                || CardRecordValues.Version(access.Company) != CardRecordValues.Version(latest.Company)
                || JsonSerializer.Serialize(access.Access) != JsonSerializer.Serialize(latest.Access))
                throw new CardRuleException("İşlem sırasında yetki veya şirket kapsamı değişti.", 409);
        }, true);
    }
}
