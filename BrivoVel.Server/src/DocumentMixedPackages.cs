/*
 * Expands mixed package definitions from material cards into flat component lists and checks that
 * document rows keep those packages intact. Definition walks the definition rows depth first and
 * multiplies quantities down each nesting level. Components turns that list into per-child records
 * through caller-supplied read and view callbacks. Validate compares posted rows with saved rows
 * and with either the saved proportions or the card definition.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed record MixedPackageComponent(int Id, int UnitSequence, string Quantity, object? Material);

internal static class DocumentMixedPackageStore
{
    private static int I(IReadOnlyDictionary<string, object?> r, string k)
        => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0, CultureInfo.InvariantCulture);

    private static decimal N(IReadOnlyDictionary<string, object?> r, string k)
        => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0, CultureInfo.InvariantCulture);

    internal static MixedPackageRow Row(Dictionary<string, object?> r)
    {
        int id = I(r, "ID"), mat = I(r, "MalzemeId"), seq = I(r, "BrmSira");
        decimal q = N(r, "Miktar"), price = N(r, "BrmFiyati");
        var package = r.GetValueOrDefault("KarmaKoliKalemi");
        var pkgId = I(r, "KarmaKoliId");
        // Discounts come from the six columns Isk1 to Isk6, in that order.
        var discounts = Enumerable.Range(1, 6).Select(i => N(r, "Isk" + i)).ToArray();
        return new(id, mat, q, seq, price, new(package is true, pkgId), discounts);
    }

    internal static void Write(Dictionary<string, object?> values, MixedPackageLink? link)
    {
        values["KarmaKoliKalemi"] = link?.Item == true;
        // KarmaKoliId is cleared whenever the row is not a package item, so no stale link
        // survives.
        values["KarmaKoliId"] = link?.Item == true ? link.MaterialId : null;
    }

    internal static async Task<List<Dictionary<string, object?>>> Definition(SqlConnection c, SqlTransaction? t, string company, int id, int timeout, CancellationToken ct)
    {
        var result = new List<Dictionary<string, object?>>();
        // path holds only the materials on the current branch, so a material may appear under two
        // siblings but never inside itself.
        var path = new HashSet<int>();
        async Task Walk(int material, decimal quantity)
        {
            if (!path.Add(material))
                throw new CardRuleException("Karma koli tanımında döngü var. Malzeme kartındaki içeriği kontrol edin.", 409, null);
            var rows = await SqlRowReader.Read(c, t, "SELECT d.*,child.Turu WebChildType FROM dbo.MalzemeKarmaKoliDetaylari d"
                + (t == null ? "" : " WITH(HOLDLOCK)")
                + " JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId LEFT JOIN dbo.Malzemeler child ON child.MalzemeId=d.KarmaKoliMalzemeId AND child.SirketKodu=@company"
                + " WHERE m.SirketKodu=@company AND m.MalzemeId=@id ORDER BY d.Id",
                timeout, ct, ("@company", company), ("@id", material));
            foreach (var r in rows)
            {
                // Expansion stops with an error once 99999 rows have been collected.
                if (result.Count >= 99999)
                    throw new ArgumentException("Karma koli açılımı belge kalem sınırını aşıyor.");
                // Quantities are scaled to one unit of the top material: if the top row has Miktar
                // 2 and points to a nested package whose row has Miktar 3, that grandchild is
                // stored as 6.
                r["Miktar"] = N(r, "Miktar") * quantity;
                result.Add(r);
                // A nested package row is kept in the result, and its contents follow it directly.
                if (I(r, "WebChildType") == 11)
                    await Walk(I(r, "KarmaKoliMalzemeId"), N(r, "Miktar"));
            }
            path.Remove(material);
        }
        await Walk(id, 1);
        return result;
    }

    internal static async Task<MixedPackageComponent[]> Components(SqlConnection c, SqlTransaction? t, string company,
        Dictionary<string, object?> parent, int timeout,
        Func<int, Task<Dictionary<string, object?>>> read,
        Func<Dictionary<string, object?>, object?> view,
        CancellationToken ct)
    {
        // Only a parent with Turu 11 has components; any other card yields an empty array.
        if (I(parent, "Turu") != 11)
            return [];
        var result = new List<MixedPackageComponent>();
        foreach (var d in await Definition(c, t, company, I(parent, "MalzemeId"), timeout, ct))
        {
            var child = await read(I(d, "KarmaKoliMalzemeId"));
            // Only an explicit false Aktif rejects a child; a missing or non-boolean value passes.
            if (child.GetValueOrDefault("Aktif") is bool active && !active)
                throw new CardRuleException("Karma koli içinde pasif malzeme bulunuyor.", 409, null);
            var unit = InvoiceUnits.Read(child).SingleOrDefault(u => u.Sequence == I(d, "BrmSira"))
                ?? throw new CardRuleException("Karma koli alt malzemesinin tanımlı birimi bulunamadı.", 409, null);
            if (N(d, "Miktar") <= 0)
                throw new CardRuleException("Karma koli tanımındaki miktarı kontrol edin.", 409, null);
            result.Add(new(I(child, "MalzemeId"), unit.Sequence, N(d, "Miktar").ToString(CultureInfo.InvariantCulture), view(child)));
        }
        return [.. result];
    }

    internal static async Task Validate(SqlConnection c, SqlTransaction? t, string company, IReadOnlyList<MixedPackageRow> rows,
        IReadOnlyDictionary<int, Dictionary<string, object?>> cards,
        IReadOnlyList<Dictionary<string, object?>> old, int timeout, CancellationToken ct)
    {
        // Only saved rows with a positive ID take part, keyed by that ID.
        var savedAll = old.Where(saved => I(saved, "ID") > 0).ToDictionary(saved => I(saved, "ID"));
        foreach (var row in rows)
        {
            // A saved package item must keep its material, its item flag and its package id.
            if (row.Id > 0 && savedAll.TryGetValue(row.Id, out var saved)
                && saved.GetValueOrDefault("KarmaKoliKalemi") is true
                && (row.MaterialId != I(saved, "MalzemeId")
                    || row.Package is not { Item: true }
                    || row.Package.MaterialId != I(saved, "KarmaKoliId")))
                throw new CardRuleException("Kayıtlı karma koli bağlantısı değiştirilemez. Koliyi birlikte yeniden seçin veya kaldırın.", 409, null);
        }
        var groups = DocumentMixedPackages.Groups(rows);
        // A row whose card has Turu 11 but is not a package item is allowed only as a saved row
        // with the same material that was not a package item before.
        foreach (var row in rows)
            if (I(cards[row.MaterialId], "Turu") == 11 && row.Package is not { Item: true }
                && !(row.Id > 0 && savedAll.TryGetValue(row.Id, out var saved)
                    && I(saved, "MalzemeId") == row.MaterialId
                    && saved.GetValueOrDefault("KarmaKoliKalemi") is not true))
                throw new ArgumentException("Karma koli malzemesini alt kalemleriyle birlikte yeniden seçin.");
        var oldGroups = DocumentMixedPackages.Groups([.. old.Select(Row)]);
        foreach (var (parent, children) in groups)
        {
            // The saved group matches only when the parent keeps both its ID and its material.
            var prior = oldGroups.FirstOrDefault(g => parent.Id > 0 && g.Main.Id == parent.Id && g.Main.MaterialId == parent.MaterialId);
            if (prior.Main == null && I(cards[parent.MaterialId], "Turu") != 11)
                throw new ArgumentException("Ana malzeme karma koli türünde değil.");
            (int material, int seq, decimal unit)[] expected;
            // Saved proportions take precedence over the card definition: a saved parent of 2 with
            // a component of 6 gives 3 per unit, so a new parent quantity of 5 expects 15.
            if (prior.Main is { Quantity: > 0 })
                expected = [.. prior.Components.Select(r => (r.MaterialId, r.UnitSequence, r.Quantity / prior.Main.Quantity))];
            else
            {
                // The card definition is already per one parent unit, since Definition starts its
                // walk at quantity 1.
                var defaults = await Definition(c, t, company, parent.MaterialId, timeout, ct);
                expected = [.. defaults.Select(d => (I(d, "KarmaKoliMalzemeId"), I(d, "BrmSira"), N(d, "Miktar")))];
            }
            if (children.Length != expected.Length)
                throw new CardRuleException("Karma koli içeriği eksik veya değişmiş. Koliyi yeniden seçin.", 409, null);
            // Children are compared by position, so order matters, and quantities may differ by at
            // most 0.00000001.
            if (children.Where((child, i) => child.MaterialId != expected[i].material
                    || child.UnitSequence != expected[i].seq || Math.Abs(child.Quantity - parent.Quantity * expected[i].unit) > 0.00000001m).Any())
                throw new CardRuleException("Karma koli alt malzeme, birim veya miktar bağlantısı değişmiş.", 409, null);
        }
    }
}
