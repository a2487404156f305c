using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>
/// Transfer masraf dağıtımına giren bir giriş alt satırı: brüt tutar ve miktar bilgisi.
/// </summary>
public sealed record WarehouseCostLine(int Id, decimal? Gross, decimal? BaseQuantity, decimal? Quantity);

/// <summary>
/// Bir giriş alt satırı için hesaplanan masraf payı (<see cref="WarehouseCostRules.Allocate"/>).
/// </summary>
public sealed record WarehouseCostShare(int Id, decimal Net, decimal Price);

public static class WarehouseCostRules
{
    /// <summary>Giriş satırlarını brüt tutar ağırlığıyla orantılar; son satır kuruş toplama farkını taşır.</summary>
    public static WarehouseCostShare[] Allocate(decimal expense, IReadOnlyList<WarehouseCostLine> lines)
    {
        if (lines.Count == 0)
            throw new ArgumentException("Transfer fişlerinde giriş (alt) satır bulunamadı.");

        // Every gross must be positive, which keeps totalGross above zero for the division below.
        if (lines.Any(l => l.Gross is null || l.Gross.Value <= decimal.Zero))
            throw new ArgumentException("Brüt tutarı atanmamış giriş satırı var; önce maliyetlendirme yapılmalı.");

        var totalGross = lines.Sum(l => l.Gross!.Value);
        var assigned = decimal.Zero;
        var shares = new WarehouseCostShare[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            decimal net;
            // The last line takes expense minus what earlier lines got, so the shares always sum
            // exactly to expense. For example, 10 over three equal grosses gives 3.33333, 3.33333
            // and 3.33334.
            if (i == lines.Count - 1)
                net = Round(expense - assigned);
            else
                net = Round(expense * line.Gross!.Value / totalGross);
            assigned += net;
            // BaseQuantity wins over Quantity. With neither set, the price is zero rather than a
            // division by zero.
            var quantity = line.BaseQuantity ?? line.Quantity ?? decimal.Zero;
            shares[i] = new WarehouseCostShare(
                line.Id,
                net,
                quantity == decimal.Zero ? decimal.Zero
                                         : Round(net / quantity));
        }
        return shares;
    }

    private static decimal Round(decimal value) =>
        decimal.Round(value, 5, MidpointRounding.AwayFromZero);
}
