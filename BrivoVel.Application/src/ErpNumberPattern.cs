/*
 * Produces the next document number by incrementing a counter and zero-padding it after a prefix,
 * up to a fixed total length.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>ERP automatic number increment.</summary>
public static class ErpNumberPattern
{
    public static string Next(string prefix, int last, int length)
    {
        prefix ??= "";
        if (last < 0 || last == int.MaxValue || length is < 1 or > 50 || prefix.Length >= length)
            throw new ArgumentException("Numara şablonunun ön eki, sayacı veya uzunluğu geçersiz.");
        var digits = checked(last + 1).ToString(CultureInfo.InvariantCulture);
        // For example, prefix "FT", last 41 and length 6 give "FT0042". A counter too wide for the
        // remaining digits throws instead of being truncated.
        if (digits.Length > length - prefix.Length)
            throw new ArgumentException("Numara şablonunun sayısal alanı doldu. Şablonu ERP'de güncelleyin.");
        return prefix + digits.PadLeft(length - prefix.Length, '0');
    }
}
