/*
 * Suggests the next invoice number from a 16-character template. It keeps the template's first 3
 * characters, then appends the invoice year and a 9-digit sequence. The sequence continues from
 * the last number when its date falls in the same year; otherwise it starts at 1.
 */
using System;
using System.Globalization;

namespace BrivoVel.Application;

public sealed record InvoiceNumberSuggestion(string Number, DateTime Date);

public static class InvoiceNumberSuggestions
{
    public static InvoiceNumberSuggestion Create(string number, DateTime date, string? lastNumber, DateTime? lastDate, DateTime today)
    {
        if (number.Length != 16) throw new ArgumentException("Numara kontrolü için 16 karakter gereklidir.");
        var prefix = number[..3];
        var sequence = 1;
        if (lastNumber is not null && lastDate?.Year == date.Year)
        {
            var series = lastNumber.Length > 9 ? lastNumber[^9..] : lastNumber;
            // An unparsable tail leaves current at 0, so the sequence restarts at 1.
            int.TryParse(series, NumberStyles.Integer, CultureInfo.InvariantCulture, out var current);
            sequence = current + 1;
        }
        // The result is zero-padded by taking the last 9 characters. For example, 42 gives
        // "0000000042", which becomes "000000042".
        var serial = ("00000000" + sequence.ToString(CultureInfo.InvariantCulture))[^9..];
        var year = date.Year.ToString(CultureInfo.InvariantCulture);
        // The returned date is the last date, or January 1 of today's year when there is none.
        return new(prefix + year + serial, lastDate ?? new(today.Year, 1, 1));
    }
}
