/*
 * Computes recipe cost, weight and per-unit figures from material lines and charge rates, in a
 * simple or an advanced mode chosen by a flag, and returns them as a RecipeTotals. Calculate first
 * builds per-line amounts, sums them, and stacks percentage charges onto a running total. It then
 * derives per-kg, per-output and currency figures. Every division goes through Divide, so a zero
 * denominator yields 0 instead of throwing. Packaging separately keeps packaging quantity, per-kg
 * usage and its inverse ratio consistent, starting from whichever one was edited.
 */
using System;
using System.Linq;

namespace BrivoVel.Application
{
    public static class ProductionRecipeMath
    {
        /// <summary>
        /// Returns 0 for a zero denominator, so Divide(5, 0) is 0; missing quantities, weights or
        /// rates give zero results rather than a DivideByZeroException.
        /// </summary>
        public static decimal Divide(decimal numerator, decimal denominator)
        {
            return denominator == 0 ? 0 : numerator / denominator;
        }

        public static RecipeTotals Calculate(
            bool advanced,
            decimal outputQuantity,
            decimal outputFactor,
            RecipeMaterialAmount[] materials,
            RecipeChargeRates rates,
            decimal packagingAmount = 0,
            decimal expenseAmount = 0,
            decimal packagingWeight = 0,
            decimal currencyRate = 1,
            decimal unit1NetWeight = 0,
            decimal unit2Factor = 0,
            decimal unit3Factor = 0)
        {
            // In simple mode the output quantity times its factor is added to the material sum.
            // For example, output 10×1 plus one material 5×2 gives 20, and that material's
            // percentage below is Divide(5, 20) × 100 = 25.
            var denominator = (advanced ? 0 : outputQuantity * outputFactor)
            + materials.Sum(m => m.Quantity * m.Factor);

            var lines = materials.Select(m =>
            {
                var amount = m.Quantity * m.Factor;
                // Waste is a percentage of the line amount, so amount 10 at 5% gives 0.5; in
                // advanced mode non-positive amounts get no waste. Simple mode prices quantity
                // plus waste, while advanced mode prices quantity alone.
                var waste = advanced && amount <= 0 ? 0 : amount / 100 * m.WastePercent;
                return new RecipeLineAmount(
                    amount,
                    Divide(advanced ? amount : m.Quantity, denominator) * 100,
                    waste,
                    (advanced ? m.Quantity : m.Quantity + waste) * m.Price);
            }).ToArray();

            var materialAmount = lines.Sum(l => l.Amount);
            var wasteAmount = advanced
                ? materials.Select((m, i) => Divide(lines[i].Amount, m.Quantity) * lines[i].WasteQuantity).Sum()
                : 0;
            var grossWeight = materials.Sum(m => m.GrossWeight * m.Quantity);
            var netWeight = materials.Select((m, i) => m.NetWeight * (m.Quantity - (advanced ? lines[i].WasteQuantity : 0))).Sum()
                + packagingWeight;
            var volume = materials.Sum(m => m.Volume * m.Quantity);

            // Packaging and expense enter the total only in advanced mode. There, other1, other2
            // and profit each compound on the running total: 100 at 10% and then 10% gives 10,
            // then 11, for 121. In simple mode all three are taken from the material total and
            // added together at the end.
            var total = materialAmount + (advanced ? packagingAmount + expenseAmount : 0);
            var other1 = total / 100 * rates.Other1;
            if (advanced) total += other1;
            var other2 = total / 100 * rates.Other2;
            if (advanced) total += other2;
            var profit = total / 100 * rates.Profit;
            if (advanced) total += profit;
            else total += other1 + other2 + profit;

            // Takes a percentage of the current total and raises it by a further percentage looked
            // up from the combined customs, FOB and commission rate. Only whole sums from 1 to 20
            // match the table; any other sum gives no increase.
            decimal Extra(decimal rate)
            {
                var raw = total / 100 * rate;

                decimal adjustment;
                {
                    var rawRate = rates.Customs + rates.Fob + rates.Commission;
                    adjustment = rawRate switch
                    {
                        1m => 1.01m,
                        2m => 2.04m,
                        3m => 3.093m,
                        4m => 4.16666m,
                        5m => 5.263m,
                        6m => 6.38m,
                        7m => 7.527m,
                        8m => 8.7m,
                        9m => 9.89m,
                        10m => 11.111m,
                        11m => 12.3595m,
                        12m => 13.6365m,
                        13m => 14.9425m,
                        14m => 16.279m,
                        15m => 17.647m,
                        16m => 19.0475m,
                        17m => 20.482m,
                        18m => 21.9512m,
                        19m => 23.4568m,
                        20m => 25m,
                        _ => 0m
                    };
                }

                return raw + (raw / 100 * adjustment);

            }

            // All three charges are computed on the same total before any is added, so their order
            // does not change the result.
            var customs = advanced ? Extra(rates.Customs) : 0;
            var fob = advanced ? Extra(rates.Fob) : 0;
            var commission = advanced ? Extra(rates.Commission) : 0;
            if (advanced) total += customs + fob + commission;

            // Per-output figures divide the total by output quantity and scale it by each unit's
            // weight or factor. Currency values divide again by the currency rate, so a zero
            // quantity or rate yields 0.
            return new RecipeTotals(
                lines, materialAmount, packagingAmount, expenseAmount, wasteAmount,
                grossWeight, netWeight, volume, other1, other2, profit, customs, fob, commission,
                total, total + wasteAmount, Divide(total, netWeight), Divide(Divide(total, outputQuantity), currencyRate), Divide(total, currencyRate),
                Divide(total, outputQuantity) * unit1NetWeight,
                Divide(total, outputQuantity) * unit2Factor){
                    Unit3Cost = Divide(total, outputQuantity) * unit3Factor,
                    Unit1CurrencyCost = Divide(Divide(total, outputQuantity) * unit1NetWeight, currencyRate),
                    Unit2CurrencyCost = Divide(Divide(total, outputQuantity) * unit2Factor, currencyRate),
                    Unit3CurrencyCost = Divide(Divide(total, outputQuantity) * unit3Factor, currencyRate)
            };
        }

        public static (decimal Quantity, decimal KgRatio, decimal KgUsage, decimal Amount) Packaging(
            decimal outputQuantity,
            decimal price,
            decimal quantity,
            decimal kgRatio,
            decimal kgUsage,
            string changed)
        {
            // The changed field names which of quantity, usage or ratio was edited, and the other
            // two are recomputed from it and output quantity. For example, output 100 with
            // quantity 5 gives usage 0.05 and ratio 20. Any other value, including null, throws
            // ArgumentException.
            if (changed == "quantity")
            {
                kgUsage = Divide(quantity, outputQuantity);
                kgRatio = Divide(1, kgUsage);
            }
            else if (changed == "usage")
            {
                quantity = outputQuantity * kgUsage;
                kgRatio = Divide(1, kgUsage);
            }
            else if (changed == "ratio")
            {
                quantity = Divide(outputQuantity, kgRatio);
                kgUsage = Divide(1, kgRatio);
            }
            else throw new ArgumentException("Ambalaj hesaplama alanı geçersiz.");

            // Amount is quantity times price, using the quantity as recomputed above.
            return (quantity, kgRatio, kgUsage, quantity * price);
        }
    }
}
