/*
 * Maps personnel link modes, movement type codes and module codes to program codes and display
 * names, and builds a dated account statement with a running balance. Statement takes raw movement
 * rows keyed by column name; it computes an opening balance from rows before the start date, then
 * adds Borc minus Alacak row by row within the range.
 */
namespace BrivoVel.Application;

public static class PersonnelRelatedRules
{
    /// <summary>
    /// The match is exact and case-sensitive; any other string throws.
    /// </summary>
    public static string Program(string mode) =>
        mode switch
        {
            "movements" => "7-2-2",
            "statement" => "7-3-1",
            "work" => "7-2-7",
            "attendance" => "7-4-4",
            "assets" => "12-2-3",
            _ => throw new ArgumentException("Personel bağlantısı geçersiz.")
        };

    /// <summary>
    /// Module 3 uses its own table and every other module shares the second one; the two tables
    /// disagree on types 1 and 8, and only module 3 knows types 4 and 9. Unknown types return an
    /// empty string rather than throwing.
    /// </summary>
    public static string MovementType(int module, int type) =>
        module == 3 ? type switch
        {
            1  => "Personelden Mal Alım Faturası",
            4  => "Personelden Alınan Hizmet Faturası",
            5  => "Personel Hakedişi Puantajlı Genel (Alacak)",
            6  => "Personel Maaş Hakedişi (Alacak)",
            7  => "Personel Prim Hakedişi (Alacak)",
            8  => "Personele Satış Faturası",
            9  => "Personele Verilen Hizmet Faturası",
            10 => "Personel Nakit Maaş Ödemesi",
            11 => "Personel Nakit Avans Ödemesi",
            12 => "Personel Banka Hesaba Maaş Yatırma",
            13 => "Personel Banka Hesaba Avans Yatırma",
            21 => "Personele Gönderilen Havale Eft",
            22 => "Personelden Gelen Havale Eft",
            16 => "Personel Muhtelif Borç Fişi",
            19 => "Personel Diğer Fiş",
            58 => "Personele Satış Faturası",
            59 => "Personele Verilen Hizmet Faturası",
            51 => "Personelden Mal Alım Faturası",
            54 => "Personelden Alınan Hizmet Faturası",
            90 => "Devirden Fişi",
            91 => "Virman Fişi",
            _  => ""
        } : type switch
        {
            1  => "Nakit Fazla Ödeme Tahsilatı",
            5  => "Personel Hakedişi Puantajlı Genel (Alacak)",
            6  => "Personel Maaş Hakedişi (Alacak)",
            7  => "Personel Prim Hakedişi (Alacak)",
            8  => "Personel EkÖdeme Hakedişi (Alacak)",
            10 => "Personel Nakit Maaş Ödemesi",
            11 => "Personel Nakit Avans Ödemesi",
            12 => "Personel Banka Hesaba Maaş Yatırma",
            13 => "Personel Banka Hesaba Avans Yatırma",
            21 => "Personele Gönderilen Havale Eft",
            22 => "Personelden Gelen Havale Eft",
            16 => "Personel Muhtelif Borç Fişi",
            19 => "Personel Diğer Fiş",
            58 => "Personele Satış Faturası",
            59 => "Personele Verilen Hizmet Faturası",
            51 => "Personelden Mal Alım Faturası",
            54 => "Personelden Alınan Hizmet Faturası",
            90 => "Devirden Fişi",
            91 => "Virman Fişi",
            _  => ""
        };

    /// <summary>
    /// Unknown module codes return an empty string.
    /// </summary>
    public static string ModuleName(int module) => module switch
    {
        1  => "Malzemeler",
        2  => "Cariler",
        3  => "Faturalar",
        4  => "Kasa",
        5  => "Sipariş",
        6  => "Çek Senet",
        7  => "Banka",
        8  => "Kredi Kartı",
        9  => "Üretim",
        15 => "Mobil Satış",
        16 => "Web Satış",
        17 => "Muhtelif",
        18 => "Personel",
        38 => "Dekont",
        _  => ""
    };

    /// <summary>
    /// A reversed date range throws; a null from or to leaves that side open, and both bounds are
    /// inclusive.
    /// </summary>
    public static (
        Dictionary<string, object?>[] Rows,
        decimal Opening,
        decimal Closing,
        decimal Debit,
        decimal Credit
    ) Statement(
        IEnumerable<Dictionary<string, object?>> movements,
        DateOnly? from,
        DateOnly? to)
    {
        if (from is not null && to is not null && from > to)
            throw new ArgumentException(
                "Başlangıç tarihi bitiş tarihinden sonra olamaz.");

        // A missing or null column counts as zero; any other value goes through Convert.ToDecimal
        // and throws if it cannot be converted.
        static decimal Value(Dictionary<string, object?> row, string key) =>
            Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0m);

        // Rows without a DateTime in Tarih are dropped entirely, so they affect neither balance;
        // ties on date are ordered by ID to keep the running balance stable.
        var ordered = movements
            .Where(r => r.GetValueOrDefault("Tarih") is DateTime)
            .OrderBy(r => (DateTime)r["Tarih"]!)
            .ThenBy(r => Value(r, "ID"))
            .ToArray();

        // Only rows dated strictly before from build the opening balance, which is zero when from
        // is null.
        var opening = ordered
            .Where(r => from is not null &&
                DateOnly.FromDateTime((DateTime)r["Tarih"]!) < from)
            .Sum(r => Value(r, "Borc") - Value(r, "Alacak"));

        // Dates are compared as DateOnly, so the time of day is ignored; each kept row is copied
        // into a new dictionary so adding Bakiye leaves the caller's rows unchanged.
        var rows = ordered
            .Where(r =>
                (from is null ||
                    DateOnly.FromDateTime(
                        (DateTime)r["Tarih"]!) >= from) &&
                (to is null ||
                    DateOnly.FromDateTime(
                        (DateTime)r["Tarih"]!) <= to))
            .Select(r => new Dictionary<string, object?>(r))
            .ToArray();

        var running = opening;

        // Worked example: opening 100, then Borc 50 with Alacak 20 gives Bakiye 130 on that row.
        foreach (var row in rows)
        {
            running +=
                Value(row, "Borc") - Value(row, "Alacak");

            row["Bakiye"] = running;
        }

        // The closing balance is the last running value, equal to the opening balance when no rows
        // fall in range; the debit and credit totals cover only the in-range rows.
        return (
            rows,
            opening,
            running,
            rows.Sum(r => Value(r, "Borc")),
            rows.Sum(r => Value(r, "Alacak")));
    }
}
