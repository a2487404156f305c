/*
 * Builds a dispatch's supplement view (attachment files, scale weighings, freight figures) and
 * saves changes to it. Both methods load children through DispatchChildren and hash them with
 * DispatchChildrenVersion, so the version sent with the preview must match the one recomputed
 * inside the save transaction. DispatchSave checks the version, then adds and removes attachments,
 * then creates, updates or deletes the single freight weighing marked as made from the dispatch.
 * It writes a log entry only when attachments changed.
 */
using System.Threading;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Reads children without a transaction. Freight fields and per-weighing unit prices are nulled
    /// when prices is false, so callers without price rights still get the version token and lists.
    /// </summary>
    private async Task<object> DispatchSupplementPreview(
        SqlConnection c, int id, Dictionary<string, object> h, bool prices, CancellationToken ct)
    {
        var (files, weighings) = await DispatchChildren(c, null, id, ct);
        // The free flag is true unless NakliyeBedelsiz holds a bool false, so a missing or null
        // header value counts as free freight.
        var freight = new DispatchFreightInput(
            h.GetValueOrDefault("NakliyeBedelsiz") is not bool free || free,
            N(h, "NakliyeMiktari"), N(h, "NakliyeBrmFiyati"),
            N(h, "NakliyeTutari"), "price");
        return new
        {
            version = DispatchChildrenVersion(files, weighings),
            freight = prices ? freight : null,
            admin = context.AktifKullanici.Admin,
            files = files.Select(static w => new
            {
                id = (int)N(w, "Id"), name = Str(w, "DosyaAdi"), extension = Str(w, "Uzanti"), size = N(w, "BoyutBayt")
            }),
            weighings = weighings.Select(w => new
            {
                id = (int)N(w, "Id"), time = w.GetValueOrDefault("TartimSaat"), quantity = N(w, "TartimMiktari"), total = N(w, "ToplamTartim"), difference = N(w, "KantarFarki"),
                fromDispatch = Present(w.GetValueOrDefault("IrsaliyedenOlustu")),
                description = Str(w, "Aciklama"), plate = Str(w, "Plaka"), trailerPlate = Str(w, "DorsePlaka"),
                companyCode = Key(w, "FirmaCariKodu", "FirmaKodu"), carrierCode = Key(w, "TasiyiciCariKodu", "TasiyiciKodu"),
                companyName = Text(w, "FirmaUnvani"), carrierName = Text(w, "TasiyiciUnvani"), carrierPerson = Text(w, "TasiyiciAdSoyad"), driverName = Text(w, "SurucuAdSoyad"),
                freightInvoiceId = w.GetValueOrDefault("NakliyeFaturaId"), freightUnitPrice = prices ? N(w, "NakliyeBrmFiyati") : default(decimal?)
            }),
        };
    }

    private async Task DispatchSave(SqlConnection c, SqlTransaction t, int id, DispatchSupplementInput supplement, InvoiceEditInput input, CancellationToken ct)
    {
        var (files, weighings) = await DispatchChildren(c, t, id, ct);
        // Optimistic concurrency check. If any attachment or weighing changed since the preview,
        // the save stops with 409 before anything is written.
        if (supplement.Version != DispatchChildrenVersion(files, weighings)) throw new CardRuleException("İrsaliyenin belge eki veya kantar kaydı değişmiş. Formu yeniden açın.", 409);
        // Checks the attachment count after the change, not per request. For example, 98 existing
        // plus 5 added minus 2 removed gives 101, which is rejected. Removed ids must be distinct
        // and at least 1.
        if (supplement.Added == null || supplement.Removed == null || supplement.Added.Length + files.Count - supplement.Removed.Length > 100 || supplement.Removed.Distinct().Count() != supplement.Removed.Length || supplement.Removed.Any(value => value < 1)) throw new ArgumentException("Belge eki değişiklikleri geçersiz.");
        // Only admins may delete attachments; adding is open to any caller who reaches this
        // method.
        if (supplement.Removed.Length > 0 && !context.AktifKullanici.Admin) throw new ErpAccessDeniedException();
        long total = 0;
        foreach (var file in supplement.Added)
        {
            // The name must be a bare file name of 1 to 200 characters with no path or line-break
            // characters. The 28,000,000-character base64 limit is a cheap pre-filter, since that
            // much text can still decode to more than the 20,971,520-byte limit below.
            if (file?.Name == null || file.Description?.Length > 2000 || file.Name.Length is < 1 or > 200 || file.Name != Path.GetFileName(file.Name) || file.Name.IndexOfAny(['/', '\\', ':', '\r', '\n']) >= 0 || file.Content == null || file.Content.Length > 28_000_000) throw new ArgumentException("Belge eki adı/açıklaması veya boyutu geçersiz.");
            byte[] bytes; try { bytes = Convert.FromBase64String(file.Content); } catch (FormatException) { throw new ArgumentException("Belge eki içeriği geçersiz."); }
            // The limit applies to each file and to the running total. Two 12 MB files pass one by
            // one, but the second pushes the total to 24 MB and is rejected.
            total += bytes.Length; if (bytes.Length is < 1 or > 20_971_520 || total > 20_971_520) throw new ArgumentException("Belge başına20 MB, işlem başına20 MB sınırı vardır.");
            // Passes 0 as the key for every added file and stores a fresh session code for each
            // one.
            await Write(c, t, "MalzemeFisiDokuman", "Id", 0, new() { ["FisId"] = id, ["DosyaAdi"] = file.Name, ["Aciklama"] = file.Description ?? "", ["Belge"] = bytes, ["DosyaTuru"] = "application/octet-stream", ["Uzanti"] = Path.GetExtension(file.Name), ["KullaniciId"] = context.AktifKullanici.Id, ["SessionCode"] = Guid.NewGuid().ToString("N"), ["YuklemeKonumu"] = "Web App", ["BelgeTuru"] = 0, ["BelgeTuruYazi"] = "" }, ct);
        }
        foreach (var removedId in supplement.Removed)
        {
            // Checks with an empty reference-column list before deleting.
            await SqlRecordReferenceGuard.DemandNone(c, t, settings.CommandTimeoutSeconds, "MalzemeFisiDokuman", "Id", removedId, [], (_, _, _) => false, ct);
            // The FisId filter keeps an id that belongs to another dispatch from being deleted.
            // The row-count check below turns that case, or an id already gone, into a 409.
            using var d = Command(c, t, "DELETE dbo.MalzemeFisiDokuman WHERE Id=@id AND FisId=@parent");
            d.Parameters.AddWithValue("@id", removedId); d.Parameters.AddWithValue("@parent", id);
            if (await d.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Belge eki değişmiş.", 409);
        }
        if (supplement.Freight is not { } freightInput) throw new ArgumentException("Nakliye girdisi eksik.");
        var freight = BrivoVel.Application.DispatchFreightRules.Calculate(freightInput);
        // Only weighings flagged as made from the dispatch are freight rows. More than one is
        // treated as a conflict rather than picking one.
        var freightRows = weighings.Where(w => Present(w.GetValueOrDefault("IrsaliyedenOlustu"))).ToList();
        if (freightRows.Count > 1) throw new CardRuleException("İrsaliyeden oluşmuş birden fazla nakliye tartımı var.", 409);
        var existing = freightRows.SingleOrDefault();
        if (existing is not null)
        {
            // An existing freight row that is invoiced, approved, transferred, closed or paired
            // with a counter weighing is never changed or deleted here.
            if (Present(existing.GetValueOrDefault("NakliyeFaturalandi")) || N(existing, "NakliyeFaturaId") > 0 || Present(existing.GetValueOrDefault("Onaylandı")) || Present(existing.GetValueOrDefault("SirketAktarildi")) || N(existing, "KarsiKantarTartimi") > 0 || Present(existing.GetValueOrDefault("Kapandi"))) throw new CardRuleException("Nakliye tartımı onaylı/faturalanmış/kapalı veya aktarılmış; kayıt ilişkileri doğrulanmadan işlem yapılamaz.", 409);
        }
        // Switching to free freight removes the dispatch-made weighing. Its row count is not
        // checked, unlike attachment deletes.
        if (freight.Free && existing is not null)
        {
            await SqlRecordReferenceGuard.DemandNone(c, t, settings.CommandTimeoutSeconds, "KantarTartim", "Id", (int)N(existing, "Id"), ["KantarTartimId"], (_, _, _) => false, ct);
            using var d = Command(c, t, "DELETE dbo.KantarTartim WHERE Id=@id AND IrsaliyeId=@parent AND IrsaliyedenOlustu=1"); d.Parameters.AddWithValue("@id", (int)N(existing, "Id")); d.Parameters.AddWithValue("@parent", id); await d.ExecuteNonQueryAsync(ct);
        }
        if (!freight.Free)
        {
            // These fields are refreshed on both update and create. Quantity goes to the final
            // weight, and price and total come from DispatchFreightRules.Calculate.
            var values = new Dictionary<string, object> { ["SirketKodu"] = context.SirketNo, ["IrsaliyeId"] = id, ["IrsaliyeTuru"] = input.Type, ["IrsaliyedenOlustu"] = true, ["NakliyeBedelsiz"] = false, ["NakliyeFiyati"] = freight.Price, ["NakliyeTutari"] = freight.Total, ["SonTartimKg"] = freight.Quantity, ["Duzenleyen"] = $"{context.AktifKullanici.DisplayName} · Web App", ["DuzenlemeTarihi"] = DateTime.Now };
            // A new row also gets the date, customer and transport ids from the invoice input,
            // with zero or false defaults for the weight, material, invoice, approval and closing
            // fields.
            if (existing == null)
            {
                values["Tarih"] = input.Date;
                values["CariId"] = input.CustomerId;
                values["IlkTartimKg"] = 0;
                values["TasiyiciId"] = input.Transport?.DriverId ?? 0;
                values["TasiyiciFirma"] = input.Transport?.CarrierId ?? 0;
                values["MalzemeId"] = 0;
                values["KarsiKantarTartimi"] = 0;
                values["Kapandi"] = false;
                values["NakliyeFaturalandi"] = false;
                values["NakliyeFaturaId"] = 0;
                values["Onaylandı"] = false;
                values["SirketAktarildi"] = false;
                values["Aciklama"] = "İrsaliyeden Kayıt";
                values["TartimYapan"] = $"{context.AktifKullanici.DisplayName} · Web App";
                values["Kaydeden"] = $"{context.AktifKullanici.DisplayName} · Web App";
                values["KayitTarihi"] = DateTime.Now;
            }
            await Write(c, t, "KantarTartim", "Id", existing == null ? 0 : (int)N(existing, "Id"), values, ct);
        }
        // The log records only attachment counts, so a save that changes only freight writes no
        // log entry here.
        if (supplement.Added.Length > 0 || supplement.Removed.Length > 0) await DispatchLog(c, t, id, $"belge eklerini değiştirdi · Eklenen: {supplement.Added.Length} · Kaldırılan: {supplement.Removed.Length}", new() { ["No"] = input.Number }, [], ct);
    }
}
