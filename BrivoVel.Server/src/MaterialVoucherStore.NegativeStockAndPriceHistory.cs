/*
 * Two store operations for material vouchers. ValidateWarehouseNegativeLevelsAsync runs inside the
 * caller's transaction t. For each material it locks that material's warehouse parameter row and
 * movement rows, adds back the quantities saved in the earlier snapshot, and throws
 * CardRuleException when InvoiceStockRules reports issues. ChooseHistory turns a chosen
 * price-history movement row into a price text for a voucher line, after checking access, movement
 * type and version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrivoVel.Application;

namespace BrivoVel.Server
{
    internal sealed partial class MaterialVoucherStore
    {
        public async Task ValidateWarehouseNegativeLevelsAsync(Microsoft.Data.SqlClient.SqlTransaction t, MaterialVoucherEdit input, string? warehouse, Dictionary<int, Dictionary<string, object?>> materials, List<(MaterialVoucherLine line, InvoiceUnit unit, MaterialVoucherAmount amount)> lines, MaterialVoucherSnapshot? before, System.Threading.CancellationToken ct)
        {
            // Only types 20, 22, 25 and 27 are checked; any other type returns before querying
            // anything.
            if (input.Type is not (20 or 22 or 25 or 27)) return;
            var issues = new List<InvoiceStockIssue>();
            // Groups are sorted by material id, so the rows are locked in ascending material
            // order.
            foreach (var group in lines.GroupBy(l => l.line.MaterialId).OrderBy(g => g.Key))
            {
                // The materials indexer throws KeyNotFoundException if a line's material was not
                // loaded.
                if (Flag(materials[group.Key], "SeriNegatifSeviyeIzinli")) continue;
                var p = await Rows(t, "SELECT * FROM dbo.MalzemeAmbarParametreleri WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND AmbarId=@warehouse", ct, ("@id", group.Key), ("@warehouse", input.WarehouseId));
                // With no parameter row the material has no limits to check here; more than one
                // row is an error.
                if (p.Count == 0) continue;
                if (p.Count != 1) throw new global::BrivoVel.Application.CardRuleException("Malzeme/ambar stok parametresi yinelenmiş.");
                // COALESCE makes the sum 0 when nothing matches, so the Single call below always
                // finds exactly one row.
                var balanceRows = await Rows(t, "SELECT COALESCE(SUM(AnaMiktari*GirisCikisKodu),0) Available FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id AND AmbarKodu=@warehouse", ct, ("@company", erpContext.Company), ("@id", group.Key), ("@warehouse", warehouse!));
                var balance = Number(balanceRows.Single(), "Available");
                // For example, balance 5, saved quantity 3 and new lines totalling 4 pass 8 and 4
                // to Check.
                var saved = before?.Lines.Where(l => IntMaybe(l, "MalzemeId") == group.Key && TextMaybe(l, "AmbarKodu") == warehouse).Sum(l => Number(l, "AnaMiktari"))
                    ?? 0m;
                issues.AddRange(InvoiceStockRules.Check(balance + saved, group.Sum(l => l.amount.BaseQuantity), 0m, Int(p[0], "NegatifSeviyeDurumu"),
                    Int(p[0], "GuvenliStokDurum"), Number(p[0], "GuvenliStok")).Select(w => w with { Message = "Ambar: " + w.Message }));
            }
            // A blocking issue always throws. Non-blocking issues throw only while
            // StockWarningConfirmed is false.
            if (issues.Any(w => w.Blocking) || (issues.Count > 0 && !input.StockWarningConfirmed))
                throw new global::BrivoVel.Application.CardRuleException("Stok kontrolü: " + (issues.Any(w => w.Blocking) ? "Stok seviyesi nedeniyle kayıt durduruldu." : "Stok seviyesi için onay gerekiyor.") +
                    "\n" + string.Join("\n", issues.Select(w => w.Message)) + (issues.Any(w => w.Blocking) ? "" : "\nDevam etmek için stok uyarısını onaylayın."));
        }

        public async Task<object?> ChooseHistory(MaterialVoucherHistorySelection? input, CancellationToken ct)
        {
            if (input?.Price?.Line is null) throw new ArgumentException("Fiyat satırı geçersiz.");
            if (Flag(policy, "HidePrices")) throw new ErpAccessDeniedException();
            var price = input.Price; var line = price.Line;
            var types = MaterialPriceHistory.Types(price.Kind);
            var material = await Material(line.MaterialId, null, ct);
            // A snapshot exists only for a stored document, and it supplies the saved line used to
            // resolve the unit.
            MaterialVoucherSnapshot? before = price.DocumentId > 0 ? await Snapshot(price.DocumentId, null, ct) : null;
            var unit = await ResolveUnit(line, material, before?.Lines.SingleOrDefault(l => IntMaybe(l, "ID") == line.Id), null, ct);
            var rows = await Rows(null, "SELECT h.* FROM dbo.BelgeDetaylari h JOIN dbo.Bolumler b ON b.SirketKodu=h.SirketKodu AND b.BolumKodu=h.BolumKodu WHERE h.ID=@id AND h.SirketKodu=@company AND h.MalzemeId=@material AND " + MovementScope("h"),
                ct, ("@id", input.DetailId), ("@company", erpContext.Company), ("@material", line.MaterialId));
            // A row that is missing or out of scope raises access denied, the same as a wrong
            // movement type.
            var d = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!types.Contains((short)Int(d, "Turu"))) throw new ErpAccessDeniedException();
            // The client's version must equal one recomputed from the current row, so a row
            // changed since it was listed is rejected.
            if (input.Version != MaterialPriceHistoryVersion.Create(d, line.MaterialId)) throw new global::BrivoVel.Application.CardRuleException("Seçilen fiyat hareketi değişmiş; fiyat geçmişini yenileyin.");
            var value = BrivoVel.Application.MaterialPriceHistory.Selected(NullableNumber(d, input.Gross ? "Brut" : "Net"), NullableNumber(d, "AnaMiktari"), unit.Factor);
            var text = value is null ? null : DecimalText(value.Value);
            // A null value gives a null text, and valid is true only for values above zero.
            return new { value = text, valid = value is > 0m };
        }
    }
}
