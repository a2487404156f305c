/*
 * Groups package rows into a main row and its components, in list order. A flagged row naming its
 * own material starts a group. A flagged row naming another material joins the latest group, but
 * only if that material is on the current chain. Unflagged rows break the chain, and malformed
 * links throw.
 */
namespace BrivoVel.Application;

public sealed record MixedPackageLink(bool Item = false, int MaterialId = 0);

public sealed record MixedPackageRow(
    int Id, int MaterialId, decimal Quantity, int UnitSequence, decimal Price,
    MixedPackageLink? Package = null, decimal[]? Discounts = null);

public static class DocumentMixedPackages
{
    /// <summary>
    /// A row is a child when it links to a different positive material.
    /// </summary>
    public static bool IsChild(MixedPackageRow row) =>
        row.Package is { Item: true, MaterialId: > 0 } link && link.MaterialId != row.MaterialId;

    public static IReadOnlyList<(MixedPackageRow Main, MixedPackageRow[] Components)> Groups(
        IReadOnlyList<MixedPackageRow> rows)
    {
        List<(MixedPackageRow Main, List<MixedPackageRow> Components)> result = [];
        List<int> chain = [];
        foreach (MixedPackageRow row in rows)
        {
            MixedPackageLink? package = row.Package;
            if (package is not { Item: true })
            {
                if (package?.MaterialId > 0)
                    throw new ArgumentException("Karma koli bağlantısı geçersiz.");
                // Resetting here stops later components from attaching across a plain row.
                chain.Clear(); continue;
            }
            if (package.MaterialId <= 0)
                throw new ArgumentException("Karma koli bağlantısı geçersiz.");
            if (package.MaterialId == row.MaterialId)
            {
                result.Add((row, []));
                chain.Clear(); chain.Add(row.MaterialId);
            }
            else
            {
                // The chain runs from the main material down to the latest component. Linking to
                // an earlier entry drops the deeper ones. Example: with chain [10,20,30], row 40
                // linking to 20 leaves [10,20,40].
                int depth = chain.LastIndexOf(package.MaterialId);
                if (depth < 0 || result.Count == 0)
                    throw new ArgumentException("Karma koli alt kaleminin ana satırı bulunamadı.");
                chain.RemoveRange(depth + 1, chain.Count - depth - 1);
                chain.Add(row.MaterialId);
                // Given discounts need exactly six rates, each from 0 to 100. A nonzero price
                // needs a 100 rate among them.
                if (row.Discounts is { } discount &&
                    (discount.Length != 6 ||
                     discount.Any(rate => rate < 0m || rate > 100m)) ||
                    row.Price != 0m && (row.Discounts is null || !row.Discounts.Contains(100m)))
                    throw new ArgumentException("Karma koli alt kaleminin net bedeli sıfır olmalıdır.");
                result[^1].Components.Add(row);
            }
        }
        return result.Select(group => (group.Main, group.Components.ToArray())).ToArray();
    }
}
