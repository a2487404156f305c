/*
 * Rules for stock counts: Normal splits one counted line into shortage, surplus and a main-unit
 * count, NormalTotals adds such lines in the main unit, Controlled derives a rounded difference
 * and its value from terminal readings, and Validate rejects a malformed count edit with
 * ArgumentException.
 */
namespace BrivoVel.Application;

/// <summary>Sayım fark, kontrollü miktar ve yuvarlama kuralları.</summary>
public static class MaterialCounting
{
    /// <summary>
    /// Shortages and surpluses are totalled in the main unit, each line times its unit factor. A
    /// normal count carries no price, so the three amounts are always zero.
    /// </summary>
    public static MaterialCountTotals NormalTotals(IEnumerable<(MaterialCountDifference Line, decimal Factor)> lines)
    {
        return new(lines.Sum(l => l.Line.Shortage * l.Factor), lines.Sum(l => l.Line.Surplus * l.Factor), 0, 0, 0);
    }

    public static MaterialCountDifference Normal(decimal? count, decimal stock, decimal factor)
    {
        if (factor <= 0) throw new ArgumentException("Malzeme birim çarpanı geçersiz.");
        // A missing count is taken as zero, so with stock 10 a null count gives shortage 10, while
        // the last field still records that nothing was counted.
        decimal d = stock - (count ?? 0);
        // Only one of shortage or surplus is non-zero: stock 10 and count 7 give shortage 3 and
        // surplus 0, while count 12 gives shortage 0 and surplus 2.
        return new(Math.Max(0, d), Math.Max(0, -d), (count ?? 0) * factor, count.HasValue);
    }

    public static MaterialCountControlledAmount Controlled(IEnumerable<MaterialCountTerminal> terminals, bool controlled,
        decimal correction, decimal stock, bool skipZero, decimal price)
    {
        var rows = terminals.Where(t => !controlled || t.Active).ToArray();
        double gross = controlled ? rows.Sum(t => Convert.ToDouble(t.Quantity))
            : Convert.ToDouble(rows.Sum(t => t.Quantity));
        // With skipZero, a zero terminal total gives a zero difference instead of correction minus
        // stock.
        double exact = skipZero && gross == 0 ? 0 : gross + Convert.ToDouble(correction) - Convert.ToDouble(stock);
        // Banker's rounding to a whole number, so 2.5 becomes 2 and 3.5 becomes 4.
        decimal rounded = Convert.ToDecimal(Math.Round(exact, 0, MidpointRounding.ToEven));
        // The fourth value prices the unrounded difference in double arithmetic, and the fifth
        // prices the rounded one in decimal.
        return new(Convert.ToDecimal(gross), Convert.ToDecimal(exact), rounded,
            Convert.ToDecimal(exact * Convert.ToDouble(price)), rounded * price);
    }

    public static void Validate(MaterialCountEdit input)
    {
        if (input.Id < 0 || string.IsNullOrWhiteSpace(input.Scope)) throw new ArgumentException("Sayım oturumu geçersiz.");
        if (input.Number is null || input.Number.Length > 16) throw new ArgumentException("Fiş numarası en fazla 16 karakter olmalıdır.");
        if (input.DocumentNumber is null || input.SpecialCode is null || input.Description is null)
            throw new ArgumentException("Sayım başlık alanları geçersiz.");
        if (input.DocumentNumber.Length > 16) throw new ArgumentException("Belge numarası en fazla 16 karakter olmalıdır.");
        if (input.WarehouseId <= 0) throw new ArgumentException("Ambar seçimi yapılmamıştır.");
        if (string.IsNullOrWhiteSpace(input.Department)) throw new ArgumentException("Şb/Bölüm seçimi yapılmamıştır.");
        if (input.Date == default || input.Lines is null || input.Lines.Length > 100000) throw new ArgumentException("Sayım tarihi veya kalemleri geçersiz.");
        // Lines with RecordId 0 may repeat, but each positive RecordId may appear only once.
        if (input.Lines.Any(l => l.MaterialId <= 0 || l.UnitSequence is < 1 or > 4 || l.RecordId < 0) ||
            input.Lines.Where(l => l.RecordId > 0).GroupBy(l => l.RecordId).Any(g => g.Count() > 1))
            throw new ArgumentException("Malzeme, birim veya sayım kalemi seçimi geçersiz.");
    }
}
