/*
 * Checks and prepares lot data for an edited invoice inside the caller's connection and
 * transaction, and returns the lot each input line index should use, with 0 for none. It checks
 * quantities against the decimal scale of the lot tables and loads every old and new lot card. It
 * then builds a balance change per key that backs out old movements dated up to now and adds the
 * new lines. After checking those balances under lock, it deletes old lot movements that have no
 * consignment aliases and passes each old lot card to DeleteEmptyCard.
 */
using System.Text.Json;
using System.Data.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class InvoiceEditorService {
    private async Task<Dictionary<int, int>> PrepareLots(SqlConnection c, SqlTransaction t, InvoiceEditInput input, List<Dictionary<string, object>> oldLines, Dictionary<int, Dictionary<string, object>> materials, CancellationToken ct) {
        // An old line counts as a lot line when it carries either a lot id or a lot movement id.
        var lotLines = oldLines.Where(l => N(l, "LotId") > 0 || N(l, "LotHareketId") > 0).ToArray();
        // Nothing to check or clean up when no old line had a lot, no new line picks one and no
        // new line's material is lot-tracked.
        if (lotLines.Length == 0 && !input.Lines.Any(x => x.Lot is not null || Present(materials[x.MaterialId].GetValueOrDefault("LotTakibi")))) return new();
        // These rows hold column names and scales and are turned into checkers; each computed
        // value below is passed to one along with the column it would be stored in.
        var locationScale = SqlDecimalPrecision.Checker(await Rows(c, t, "SELECT name,scale FROM sys.columns WHERE object_id=OBJECT_ID('dbo.TBL_DEPO_LOTURUNYERI')", ct).ConfigureAwait(false));
        var movementScale = SqlDecimalPrecision.Checker(await Rows(c, t, "SELECT name,scale FROM sys.columns WHERE object_id=OBJECT_ID('dbo.TBL_DEPO_LOTHAREKET')", ct).ConfigureAwait(false));
        foreach (var x in input.Lines.Where(x => x.Lot is not null))
        {
            var calc = InvoiceUnits.Resolve(materials[x.MaterialId], x);
            movementScale(x.Quantity * calc.Factor, "ANAMIKTAR");
            // Location columns are checked only for entry documents that create lots.
            if (DocumentLotRules.Direction(input.Type) > 0 && input.CreateLots) { locationScale(x.Quantity * calc.Factor, "ANAMIKTAR"); locationScale(x.Quantity, "BIRIMMIKTARI"); locationScale(calc.Factor, "CARPAN"); locationScale(x.Quantity * N(materials[x.MaterialId], $"Brm{calc.Sequence}Hacim"), "HACIM"); }
        }
        var snapshots = new Dictionary<int, Dictionary<string, object>>();
        // Lot ids from old and new lines are merged, with zero dropped, duplicates removed and the
        // rest sorted, so each card is read once and in ascending order; a null card ends the edit
        // with access denied.
        foreach (var id in lotLines.Select(l => (int)N(l, "LotId")).Concat(input.Lines.Select(l => l.Lot?.LotId ?? 0)).Where(id => id > 0).Distinct().Order().ToArray())
        {
            var s = await LotStore.DocumentCard(c, t, id, menu.SirketNo, settings.CommandTimeoutSeconds, ct).ConfigureAwait(false) ?? throw new ErpAccessDeniedException();
            snapshots[id] = s;
        }
        var oldGraph = new LotDocumentGraphStore(c, t, menu.SirketNo, settings.CommandTimeoutSeconds);
        var oldSnapshots = await oldGraph.Read(oldLines, ct).ConfigureAwait(false);
        var targets = new Dictionary<int,int>(); var delta = new Dictionary<int, decimal>();
        // Old movements dated up to now are backed out under their LOTURUNYERIID, so ANAMIKTAR 10
        // with TUR 1 contributes -10.
        foreach (var s in oldSnapshots.Values) if ((s.GetValueOrDefault("TARIH") is DateTime d) && d <= DateTime.Now) delta[(int)N(s, "LOTURUNYERIID")] = delta.GetValueOrDefault((int)N(s, "LOTURUNYERIID")) - N(s, "ANAMIKTAR") * N(s, "TUR");
        for (int i = 0; i < input.Lines.Length; i++)
        {
            var line = input.Lines[i];
            DocumentLotRules.Validate(line.Lot);
            var tracked = Present(materials[line.MaterialId].GetValueOrDefault("LotTakibi"));
            var old = oldLines.SingleOrDefault(l => N(l, "ID") == line.Id);
            // A line with no chosen lot keeps the lot of the old line with the same ID.
            var insert = DocumentLotRules.Direction(input.Type) > 0; var lot = line.Lot?.LotId ?? (old is null ? 0 : (int)N(old, "LotId"));
            if (!tracked) { if (lot > 0) throw new ArgumentException("Lot takibi olmayan malzemeye lot seçilemez."); targets[i] = 0; continue; }
            // An entry document may only keep its existing lot, and its target falls back to 0
            // when lots are not being created or the material changed.
            if (insert) { if (lot > 0 && (old is null || lot != N(old, "LotId"))) throw new ArgumentException("Giriş belgesinde lot otomatik oluşturulur; başka bir lot seçilemez."); if (!input.CreateLots || (old is not null && N(old, "MalzemeId") != line.MaterialId)) lot = 0; }
            else { if (lot <= 0) throw new ArgumentException($"Lot takipli malzeme için lot seçin: {S(materials[line.MaterialId], "Kodu")}"); }
            if (lot > 0)
            {
                var snapshot = snapshots[lot];
                if (N(snapshot, "MalzemeID") != line.MaterialId || (S(snapshot, "URUNKODU").Length > 0 && S(snapshot, "URUNKODU") != S(materials[line.MaterialId], "Kodu"))) throw new ArgumentException("Seçilen lot kalemdeki malzemeye ait değil.");
                // Exit documents always count toward the balance, while entry documents count only
                // when they are not future-dated; for example, quantity 5 with factor 12 and
                // direction -1 adds -60.
                if (input.Date <= DateTime.Now || !insert) delta[lot] = delta.GetValueOrDefault(lot) + line.Quantity * InvoiceUnits.Resolve(materials[line.MaterialId], line).Factor * DocumentLotRules.Direction(input.Type);
            }
            targets[i] = lot;
        }
        // Balances are read with UPDLOCK,HOLDLOCK in ascending key order, and CheckBalance
        // receives each current balance together with its pending change.
        foreach (var x in delta.OrderBy(p => p.Key)) { var balance = await Rows(c, t, "SELECT ISNULL(SUM(ANAMIKTAR*TUR),0) balance FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE LOTURUNYERIID=@lot AND TARIH<=@date", ct, ("@lot", x.Key), ("@date", DateTime.Now)).ConfigureAwait(false); DocumentLotRules.CheckBalance(N(balance.Single(), "balance"), x.Value); }
        foreach (var move in oldSnapshots.Values)
        {
            // Each old movement must match exactly one old line through LotHareketId.
            var source = oldLines.Single(l => N(l, "LotHareketId") == N(move, "ID"));
            if (await oldGraph.HasConsignmentAliases(source, move, ct).ConfigureAwait(false))
            {
                var index = Array.FindIndex(input.Lines, x => x.Id == N(source, "ID"));
                // A movement with consignment aliases is kept, and its line must remain with the
                // same lot and material, otherwise the edit fails with 409.
                if (index < 0 || targets.GetValueOrDefault(index) != N(source, "LotId") || input.Lines[index].MaterialId != N(source, "MalzemeId"))
                    throw new CardRuleException("Lot ilişkisi değişmeden önce bağlı emanet sevkiyatı geri alınmalıdır.", StatusCodes.Status409Conflict);
                continue;
            }
            // Any other movement is deleted only after the reference guard runs on its ID, with a
            // predicate that matches dbo.BelgeDetaylari.LotHareketId.
            await SqlRecordReferenceGuard.DemandNone(c, t, settings.CommandTimeoutSeconds, "TBL_DEPO_LOTHAREKET", "ID", (int)N(move, "ID"), ["LotHareketId"], static (schema, table, field) => schema == "dbo" && table == "BelgeDetaylari" && field == "LotHareketId", ct).ConfigureAwait(false);
            await using var cmd = Command(c, t, "DELETE dbo.TBL_DEPO_LOTHAREKET WHERE ID=@id");
            cmd.Parameters.AddWithValue("@id", (int)N(move, "ID")); await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        foreach (var x in lotLines.Where(l => N(l, "LotId") > 0))
            await new LotDocumentGraphStore(c, t, menu.SirketNo, settings.CommandTimeoutSeconds).DeleteEmptyCard((int)N(x, "LotId"), oldLines.Select(l => (int)N(l, "ID")).ToArray(), ct).ConfigureAwait(false);
        return targets;
    }
  }
