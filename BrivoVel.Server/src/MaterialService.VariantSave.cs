/*
 * Applies one variant action to a material card inside a single serializable transaction: it
 * generates missing variant combinations, fills empty barcodes, or deletes one variant. The
 * caller's scope and version fingerprints are checked against the card header, variant rows and
 * detail definitions, all re-read under that transaction, so a stale client gets 409 instead of
 * overwriting. Every action writes one log record before commit.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class MaterialService
{
    internal async Task<object> MaterialVariantSave(int id, MaterialVariantSave input, CancellationToken ct)
    {
        // Each fingerprint must be exactly 64 characters and the action one of four names,
        // otherwise 400.
        if (id <= 0 || input.Id < 0 || input.Scope?.Length != 64 || input.Version?.Length != 64 || input.RelatedVersion?.Length != 64 || input.Action is not ("generate" or "barcode-code" or "barcode-source" or "delete")) throw new CardRuleException("Varyant işlem isteği geçersiz.", 400);
        // Only "generate" needs detail ids, capped at 5000 entries.
        if (input.Action == "generate" && (input.Details is null || input.Details.Length > 5000)) throw new CardRuleException("Varyant seçimleri geçersiz.", 400);
        if (Demo) throw new CardRuleException("Örnek ortamda varyant yazımı kapalıdır.", 409);
        CustomerAccess access = await Access(ct);
        if (await CanEdit(ct) is false) throw new ErpAccessDeniedException();
        if (input.Scope != ScopeToken()) throw new CardRuleException("Şirket veya kullanıcı değişti. Varyantları yeniden açın.", 409);
        catalog.RelatedSourceRules.Verify();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation keeps the rows read below stable until commit, so the version
        // check and the variant limit stay valid.
        await using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var header = await Row(connection, transaction, id, access, true, ct);
        var store = new SqlMaterialVariantStore(settings, menu.SirketNo);
        var rows = await store.Read(connection, transaction, id, ct);
        var details = await store.Details(connection, transaction, ct);
        // Both fingerprints are recomputed from the data just read.
        if (input.Version != MaterialCardRules.Fingerprint(Strings(header)) || input.RelatedVersion != VariantVersion(rows, details)) throw new CardRuleException("Kart, varyantlar veya tanımlar değişti. Varyantları yeniden açın.", 409);
        int affected = 0;
        if (input.Action == "generate")
        {
            // Duplicate ids collapse, and one unknown id fails the whole request.
            var visible = input.Details.Distinct().Select(d => details.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == d) ?? throw new CardRuleException("Varyant alanı bu kart için görünür değil.", 400)).ToArray();
            // A null Turu is passed as -1.
            var combinations = MaterialVariantRules.Combinations(visible.Select(d => (Convert.ToInt32(d["Id"]), d["Turu"] is null ? -1 : Convert.ToInt32(d["Turu"]))));
            // Existing rows are keyed by their Fields values, with null as 0, so only absent
            // combinations get inserted.
            var existing = rows.Select(r => MaterialVariantRules.Key(MaterialVariantRules.Fields.Select(f => Convert.ToInt32(r[f] ?? 0)))).ToHashSet();
            var missing = combinations.Where(combination => !existing.Contains(MaterialVariantRules.Key(combination))).ToArray();
            // For example, 4800 existing rows plus 300 missing gives 5100, so nothing is inserted.
            if (rows.Count + missing.Length > 5000) throw new CardRuleException("Kart başına 5.000 varyant sınırı aşılıyor.", 400);
            foreach (var combination in missing) { await store.Insert(connection, transaction, id, combination, ct); affected++; }
        }
        else if (input.Action == "delete")
        {
            // A variant id outside this card is reported as access denied, not as not found.
            if (input.Id <= 0 || rows.Any(r => Convert.ToInt32(r["Id"]) == input.Id) is false) throw new ErpAccessDeniedException();
            await store.Delete(connection, transaction, id, input.Id, ct); affected = 1;
        }
        else foreach (var row in rows.Where(r => string.IsNullOrEmpty(Convert.ToString(r["Barkod"])))) { var current = Convert.ToInt32(row["Id"]); var value = input.Action == "barcode-source" ? MaterialVariantRules.SourceBarcode(id, current) : Convert.ToString(header["Kodu"]) + string.Concat(MaterialVariantRules.Fields.Take(3).Select(f => Convert.ToString(details.SingleOrDefault(d => Convert.ToInt32(d["Id"]) == Convert.ToInt32(row[f] ?? 0))?.GetValueOrDefault("Deger")))); await store.Barcode(connection, transaction, current, value, ct); affected++; }
        var actor = menu.AktifKullanici;
        // The Ekleme, Degistirme and Silme flags record which kind of action ran.
        await SqlRecordWriter.Write(connection, transaction, "Log", "ID", 0, new Dictionary<string, object?> { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · Malzeme varyant işlemi", ["Details"] = $"Web App · Malzeme kimliği: {id} · İşlem: {input.Action} · Etkilenen: {affected}", ["KullaniciId"] = actor.Id, ["KullaniciAdiSoyadi"] = actor.DisplayName + " · Web App", ["SirketKodu"] = menu.SirketNo, ["KayitId"] = id, ["ModuleNo"] = 1, ["ProgramNo"] = 0, ["Ekleme"] = input.Action == "generate", ["Degistirme"] = input.Action.StartsWith("barcode-", StringComparison.Ordinal), ["Silme"] = input.Action == "delete" }, settings.CommandTimeoutSeconds, ct);
        catalog.RelatedSourceRules.Verify();
        await transaction.CommitAsync(ct);
        // The count is the number of rows inserted, deleted or given a barcode.
        return new { saved = true, count = affected };
    }
}
