/*
 * Pure helpers that read and mutate invoice headers, lines and movements held as string-keyed
 * dictionaries. They compute a weighted average payment date, split VAT out of VAT-inclusive
 * lines, convert an invoice between numeric types, and merge duplicate lines. Values are read
 * through N, which treats a missing or null key as 0, while Required throws ArgumentException for
 * one. Results are written back into the caller's dictionaries, apart from the returned totals,
 * date or absorbed rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

public static class InvoiceMaintenanceRules
{
    /// <summary>
    /// Two lines merge only when every MergeMatch key is equal by object Equals, so boxed values of
    /// different numeric types never match. Each MergeAmounts key is then summed into the surviving
    /// line.
    /// </summary>
    public static readonly string[] MergeMatch = ["MalzemeId", "BrmFiyati", "BrmCarpani", "Brm", "Isk1", "Isk2", "Isk3", "Isk4", "Isk5", "Isk6"];
    public static readonly string[] MergeAmounts = ["Miktar", "AnaMiktari", "Brut", "Net", "Kdv", "GenelTutar", "Masraf", "EkKdv", "DovizGenelTutar"];

    /// <summary>
    /// Any value present is converted with Convert.ToDecimal, which throws for non-numeric content.
    /// </summary>
    private static decimal N(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) == null ? 0 : Convert.ToDecimal(r[k]);
    private static decimal Required(Dictionary<string, object?> r, string k)
        => r.GetValueOrDefault(k) == null
            ? throw new ArgumentException("Fatura kaleminde zorunlu değer eksik: " + k)
            : N(r, k);
    /// <summary>
    /// True for type 8 that is not already planned, with either no due date or a due date on the
    /// same calendar day as the invoice date.
    /// </summary>
    public static bool PaymentCandidate(Dictionary<string, object?> h) => N(h, "Turu") == 8 && h.GetValueOrDefault("OdemePlanlandi") is not true && (h.GetValueOrDefault("Vade") == null || h.GetValueOrDefault("Vade") is DateTime due && h.GetValueOrDefault("Tarih") is DateTime date && due.Date == date.Date);

    /// <summary>
    /// Each line's payment-day offset is weighted by its GenelTutar, and the sum is divided by
    /// header GenelToplam. For example, lines of 100 at 30 days and 300 at 0 days with a total of
    /// 400 give 3000 / 400 = 7.5 days after the invoice date.
    /// </summary>
    public static DateTime RefreshPayment(Dictionary<string, object?> header, List<Dictionary<string, object?>> lines, IReadOnlyDictionary<int, Dictionary<string, object?>> materials, string? customerCode, List<Dictionary<string, object?>> definitions, bool onlyEmpty)
    {
        var invoiceDate = header.GetValueOrDefault("Tarih") is DateTime date ? date : throw new ArgumentException("Fatura tarihi geçersiz.");
        var weighted = 0m;
        foreach (var line in lines)
        {
            if (!materials.TryGetValue((int)N(line, "MalzemeId"), out var material)) throw new ArgumentException("Fatura kaleminin malzemesi bulunamadı.");
            var code = string.IsNullOrEmpty(customerCode) ? Convert.ToString(material.GetValueOrDefault("OdemeKodu")) : customerCode;
            var definition = definitions.FirstOrDefault(d => Convert.ToString(d.GetValueOrDefault("OdemeKodu")) == code);
            // With onlyEmpty, a line that already has an OdemeId keeps it, and its definition is
            // looked up by that ID. Otherwise the definition matched by code writes its ID onto
            // the line. With no definition, the offset stays 0.
            if (onlyEmpty && N(line, "OdemeId") != 0) definition = definitions.FirstOrDefault(d => N(d, "ID") == N(line, "OdemeId"));
            else if (definition != null) line["OdemeId"] = (int)N(definition, "ID");
            var payment = invoiceDate;
            if (definition != null)
            {
                // A fixed SabitGun date overrides the day count. Offsets are measured from
                // midnight of the invoice date, so a time part on the invoice date adds a fraction
                // of a day.
                payment = definition.GetValueOrDefault("SabitGun") is DateTime fixedDay ? fixedDay : invoiceDate.AddDays((double)Required(definition, "Gun"));
            }
            weighted += (decimal)(payment - invoiceDate.Date).TotalDays * Required(line, "GenelTutar");
        }
        var total = N(header, "GenelToplam");
        // A zero total would divide by zero, so the invoice date itself is returned.
        if (total == 0)
        {
            return invoiceDate.Date;
        }
        try
        {
            return invoiceDate.Date.AddDays((double)(weighted / total));
        }
        catch (ArgumentOutOfRangeException)
        {
            return invoiceDate.Date;
        }
    }

    /// <summary>
    /// A line whose Kdv is present but not positive is treated as VAT-inclusive when its material
    /// has a positive rate. At 18%, a GenelTutar of 118 yields Kdv 18 and a Net of 118 becomes 100.
    /// Types 1, 4 and 6 take the AlisKdv rate. Returns summed Net, Brut, Kdv and discount.
    /// </summary>
    public static Dictionary<string, object?> SplitVat(int type, List<Dictionary<string, object?>> lines, IReadOnlyDictionary<int, Dictionary<string, object?>> materials)
    {
        foreach (var line in lines)
        {
            if (materials.TryGetValue((int)N(line, "MalzemeId"), out var material))
            {
                var vat = N(material, type is 1 or 4 or 6 ? "AlisKdv" : "Kdv");
                if (line.GetValueOrDefault("Kdv") != null && N(line, "Kdv") <= 0 && vat > 0)
                {
                    foreach (var key in new[] { "BrmFiyati", "Net", "Brut" }) line[key] = Required(line, key) / (1 + vat / 100);
                    var total = Required(line, "GenelTutar");
                    line["Kdv"] = total - total / (1 + vat / 100);
                    line["KdvOran"] = vat;
                }
            }
            // Runs even when the material is unknown, so every line with both Brut and Net gets a
            // discount amount.
            if (line.GetValueOrDefault("Brut") != null && line.GetValueOrDefault("Net") != null) line["IskTutari"] = N(line, "Brut") - N(line, "Net");
        }

        return new() { ["Net"] = lines.Sum(l => N(l, "Net")), ["Brut"] = lines.Sum(l => N(l, "Brut")), ["Kdv"] = lines.Sum(l => N(l, "Kdv")), ["Isk"] = lines.Sum(l => N(l, "IskTutari")) };
    }

    /// <summary>
    /// Movement rows use the same type codes offset by 20, as ConvertType relies on.
    /// </summary>
    public static (int Source, int Target) Conversion(string action) => action switch
    {
        "convert-purchase" => (3, 1),
        "convert-return" => (1, 3),
        "convert-service" => (4, 9),
        _ => throw new ArgumentException("Bakım dönüşümü geçersiz.")
    };

    public static void ConvertType(string action, Dictionary<string, object?> header, List<Dictionary<string, object?>> lines, List<Dictionary<string, object?>> movements)
    {
        var (source, target) = Conversion(action);
        if (N(header, "Turu") != source) throw new ArgumentException("Fatura kaynak türü dönüşümle uyuşmuyor.");
        header["Turu"] = target;
        foreach (var line in lines.Where(l => N(l, "Turu") == source))
        {
            line["Turu"] = target;
            // Converting to type 9 turns entry code 1 into -1.
            if (target == 9 && N(line, "GirisCikisKodu") == 1) line["GirisCikisKodu"] = -1;
        }
        foreach (var movement in movements.Where(m => N(m, "Turu") == source + 20))
        {
            movement["Turu"] = target + 20;
            // For type 9, debit and credit are swapped, the direction is set to -1, and the open
            // amount becomes the new debit.
            if (target == 9)
            {
                var debit = N(movement, "Borc");
                movement["Borc"] = N(movement, "Alacak");
                movement["Alacak"] = debit;
                movement["GirisCikisKodu"] = -1;
                movement["AcikTutar"] = movement["Borc"];
            }
        }
    }

    /// <summary>
    /// Lines are visited by ascending ID, so the lowest-ID line of each matching group absorbs the
    /// later ones. A null amount on either side makes the merged amount null. The input list keeps
    /// every row; the absorbed rows are returned.
    /// </summary>
    public static List<Dictionary<string, object?>> Merge(List<Dictionary<string, object?>> lines)
    {
        var removed = new List<Dictionary<string, object?>>();
        foreach (var first in lines.OrderBy(l => N(l, "ID")).ToList())
        {
            if (removed.Contains(first)) continue;
            foreach (var second in lines.OrderBy(l => N(l, "ID")).Where(l => l != first && !removed.Contains(l) && MergeMatch.All(k => Equals(first.GetValueOrDefault(k), l.GetValueOrDefault(k)))).ToList())
            {
                foreach (var key in MergeAmounts) first[key] = first.GetValueOrDefault(key) == null || second.GetValueOrDefault(key) == null ? null : N(first, key) + N(second, key);
                removed.Add(second);
            }
        }
        return removed;
    }
}
