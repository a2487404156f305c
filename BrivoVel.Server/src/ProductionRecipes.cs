/*
 * Saves a production recipe inside a transaction the caller supplies. It first checks scope, price
 * permission and any copy source, then checks the stored version and the archive and in-use flags.
 * Common recipes go to SaveCommon; the rest are planned by Prepare and written as header, child
 * tables and stages, followed by an audit entry. Two records carry scope, version and either bulk
 * price changes or selected cost centers.
 */
namespace BrivoVel.Server;

using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed partial class ProductionRecipeStore {
    internal async Task<object> SaveTransaction(string kind, RecipeWrite input, SqlTransaction tx, CancellationToken ct, Func<RecipeCopySource, SqlTransaction, CancellationToken, Task<RecipeSnapshot>>? authorizeCopy = null) {
        if (input.Scope != context.Scope || !context.CanPrices || input.Id < 0) throw new ErpAccessDeniedException();
        RecipeSnapshot? copied = null;
        var copy = input.CopyFrom;
        if (copy is not null) {
            // A copy source is accepted only when Id is 0, so an existing recipe can never be
            // overwritten from another one.
            if (input.Id != 0) throw new CardRuleException("Kopyalama yalnız yeni reçetede yapılabilir.");
            // The source is loaded or authorized before the kind check below, so authorizeCopy
            // runs even when a change request later fails on a kind mismatch.
            copied = authorizeCopy is null ? await CopySource(copy, tx, ct) : await authorizeCopy(copy, tx, ct);
            if (copy.ChangeRequest && copy.Kind != kind) throw new CardRuleException("Değişiklik talebi aynı reçete türünden oluşturulur.");
            // A common source may only be copied in common mode and never into a cost kind.
            if (copied.Header.GetValueOrDefault("OrtakRecete") is true && (Cost(kind) || input.Mode != "common")) throw new CardRuleException("Ortak reçete maliyet reçetesine dönüştürülemez.");
        }
        var old = input.Id > 0 ? await Raw(kind, input.Id, tx, ct) : null;
        if (old is not null) {
            // A stale version means another transaction saved first, so the save is refused with
            // 409.
            if (SectoralDefinitionStore.Version(old) != input.Version) throw new CardRuleException("Reçete başka bir işlemde değişmiş. Yeniden açın.", 409);
            if (old.Header.GetValueOrDefault("Arsivlendi") is true) throw new CardRuleException("Arşivlenen reçeteler değiştirilemez.", 409);
            // Only admins may edit recipes that are in use.
            if (old.Header.GetValueOrDefault("Kullanimda") is true && !context.Admin) throw new CardRuleException("Kullanımda olan reçeteler değiştirilemez.", 409);
        }
        // This path returns early, so none of the numbering, child or audit steps below apply to
        // common recipes.
        if (input.Mode == "common" || old?.Header.GetValueOrDefault("OrtakRecete") is true) return await SaveCommon(kind, input, old, tx, ct, copied);
        var plan = await Prepare(kind, input, old, tx, true, ct);
        // The id is passed to Write on its own, so it is taken out of the header columns.
        var h = plan.Header; h.Remove("ReceteId");
        if (input.CopyFrom?.ChangeRequest is true && copied is not null) MarkInitialChanges(plan, copied);
        var number = S(h, "No");
        // UPDLOCK and HOLDLOCK keep the number range locked until commit, so a concurrent save
        // cannot take the same number between this check and the write. The query excludes the
        // recipe's own id.
        if ((await Rows(tx, "SELECT TOP(1) ReceteId FROM dbo.UretimReceteleri WITH(UPDLOCK,HOLDLOCK) WHERE No=@no AND SirketKodu=@company AND ReceteId<>@id", ct, ("@no", number), ("@company", context.Company), ("@id", input.Id))).Count > 0) throw new CardRuleException("Bu numaralı reçete zaten kayıtlı. Numarasını değiştirin.", 409);
        if (plan.Advanced && input.PricesUpdated) h["GuncellemeTarihi"] = DateTime.Now;
        if (input.CopyFrom?.ChangeRequest is true) h["EskiReceteId"] = input.CopyFrom.Id;
        if (old is null) {
            // New recipes start as non-common, unused and unarchived. ReceteTuru is 2 for cost
            // kinds and 1 otherwise.
            h["SirketKodu"] = context.Company; h["ReceteTuru"] = Cost(kind) ? 2 : 1; h["OrtakRecete"] = false;
            h["Kullanimda"] = false; h["Arsivlendi"] = false;
            h["Ekleyen"] = context.Login + " · Web App"; h["EkleyenAdiSoyadi"] = context.Name + " · Web App";
            h["EklemeTarihi"] = DateTime.Now;
        } else {
            h["Degistiren"] = context.Login + " · Web App"; h["DegistirenAdiSoyadi"] = context.Name + " · Web App";
            h["DegistirmeTarihi"] = DateTime.Now;
        }
        // The number is consumed only for new recipes, after the uniqueness check has passed.
        if (input.Id == 0) await ErpNumbering.Consume(connection, tx, new ErpNumberScope(context.Company, context.UserId, S(h, "BolumKodu"), 9, 1), input.NumberMode, input.NumberTemplateId, number, ct);
        var id = await Write(tx, "UretimReceteleri", "ReceteId", input.Id, h, ct);
        await Children(tx, "UretimReceteDetaylari", "ID", id, plan.Lines, old?.Lines ?? [], h, !plan.Advanced, ct);
        // Packaging and expense rows are written only for advanced plans.
        if (plan.Advanced) {
            await Children(tx, "UretimReceteAmbalaj", "ID", id, plan.Packaging, old?.Packaging ?? [], h, false, ct);
            await Children(tx, "UretimReceteGiderleri", "ID", id, plan.Expenses, old?.Expenses ?? [], h, false, ct);
        }
        await Children(tx, "UretimReceteCikanYanUrunler", "ID", id, plan.Byproducts, old?.Byproducts ?? [], h, !plan.Advanced, ct);
        // When no stages are sent, the stored stages stay unchanged and their ids are returned.
        // For a new recipe this gives an empty array.
        var stageIds = input.Stages is not null
            ? await Children(tx, "UretimReceteAsamalari", "Id", id, plan.Stages, old?.Stages ?? [], h, false, ct)
            : [.. (old?.Stages ?? []).Select(r => I(r, "Id"))];
        // Stage copying needs the ids just written, so it runs after the stage rows exist.
        if (copied is not null) await CopyStages(tx, plan.Stages, stageIds, copied, ct);
        await Audit(tx, kind, id, h, old is null ? "Ekle" : "Düzenle", ct);
        return new RecipeSaved(id, stageIds);
    }
}
internal sealed record RecipeBulkPrices(string Scope, string Version, PriceRecordChange[] Changes, Dictionary<string, string> Rates);
internal sealed record RecipeCostCenters(string Scope, string Version, int[] Selected);
