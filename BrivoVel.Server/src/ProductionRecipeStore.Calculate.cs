/*
 * Builds a calculated view of a production recipe from the submitted input. It checks the scope,
 * loads any stored version, and then either hands off to the common-recipe path or prepares a
 * draft. When the input is a copy made for a change request, the source version must still match,
 * and the draft is marked against it. The result bundles the header, the line groups, totals,
 * formulas and a per-unit material summary, with prices hidden when the context disallows them.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    public async Task<object> Calculate(string kind, RecipeWrite input, CancellationToken ct)
    {
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        // An Id of zero or below is treated as a new recipe, so no stored row is loaded.
        var previous = input.Id <= 0 ? null : await Raw(kind, input.Id, null, ct);
        // An existing recipe flagged OrtakRecete stays on the common path even when Mode is not
        // "common".
        if (input.Mode == "common" || previous?.Header.GetValueOrDefault("OrtakRecete") is true) return await CalculateCommon(kind, input, previous, ct);
        var draft = await Prepare(kind, input, previous, null, false, ct);
        if (input.CopyFrom?.ChangeRequest == true)
        {
            if (input.CopyFrom.Kind != kind) throw new ErpAccessDeniedException();
            var source = await Raw(kind, input.CopyFrom.Id, null, ct);
            // A changed source version gives a 409 conflict, so the user reopens the recipe before
            // continuing.
            if (SectoralDefinitionStore.Version(source) != input.CopyFrom.Version) throw new CardRuleException("Kaynak reçete değişti. Yeniden açın.", 409);
            MarkInitialChanges(draft, source);
        }
        if (!context.CanPrices)
        {
            HidePrices(draft.Header); foreach (var r in draft.Lines.Concat(draft.Packaging).Concat(draft.Expenses).Concat(draft.Byproducts)) HidePrices(r.Values);
            // Totals here expose only weights and volume. The materialSummary sums Miktar per Brm,
            // so lines of 2 kg and 3 kg give one entry of kg with 5.
            return new { header = draft.Header, components = draft.Lines.Select(r => r.Values), packaging = draft.Packaging.Select(r => r.Values), expenses = draft.Expenses.Select(r => r.Values), byproducts = draft.Byproducts.Select(r => r.Values), totals = new { grossWeight = draft.Totals.GrossWeight, netWeight = draft.Totals.NetWeight, volume = draft.Totals.Volume }, formulas = await Components(kind, draft, ct), materialSummary = draft.Lines.GroupBy(r => S(r.Values, "Brm")).Select(g => new { unit = g.Key, quantity = g.Sum(r => N(r.Values, "Miktar")) }) };
        }
        // With price rights, the full Totals object is returned unchanged.
        return new { header = draft.Header, components = draft.Lines.Select(r => r.Values), packaging = draft.Packaging.Select(r => r.Values), expenses = draft.Expenses.Select(r => r.Values), byproducts = draft.Byproducts.Select(r => r.Values), totals = draft.Totals, formulas = await Components(kind, draft, ct), materialSummary = draft.Lines.GroupBy(r => S(r.Values, "Brm")).Select(g => new { unit = g.Key, quantity = g.Sum(r => N(r.Values, "Miktar")) }) };
    }
}
