/*
 * Hands out unique document numbers made of a prefix followed by a zero-padded counter. The
 * constructor fixes the prefix, the pad width and the start value, and it preloads existing
 * numbers that fit the scheme. Next skips occupied values and reserves each number it returns, so
 * one instance never gives out the same number twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

public sealed record OrderBatchNumberingOptions(string Prefix, string Start);

public sealed class OrderBatchNumbering
{
    private readonly string prefix;
    private readonly int width;
    /// <summary>
    /// This is held as a long so that advancing past int.MaxValue cannot overflow; Next then
    /// rejects it.
    /// </summary>
    private long next;
    private readonly HashSet<string> occupied =
        new(StringComparer.OrdinalIgnoreCase);

    public int LastValue { get; private set; }

    public OrderBatchNumbering(
        OrderBatchNumberingOptions options,
        IEnumerable<string> numbers,
        long? nextCandidate = null)
    {
        prefix = (options.Prefix ?? string.Empty).Trim();
        var start = (options.Start ?? string.Empty).Trim();
        // The pad width is the length of the start text, so a start of "0001" gives a width of 4.
        width = start.Length;
        if (!int.TryParse(start, out int first))
            throw new ArgumentException("Başlangıç numarası sadece rakamlardan oluşmalı ve geçerli tam sayı aralığında olmalıdır.");
        next = nextCandidate ?? first;

        foreach (var number in numbers)
        {
            if (string.IsNullOrEmpty(number)) continue;
            // With a prefix, any number that starts with it counts, ignoring case. Without a
            // prefix, only all-digit strings of exactly the pad width count.
            var relevant = prefix.Length > 0
                ? number.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                : number.Length == width && number.All(char.IsDigit);
            if (relevant) occupied.Add(number);
        }
    }

    public string Next()
    {
        if (next > int.MaxValue)
            throw new ArgumentException("Özel numara tam sayı aralığını aşıyor.");
        var value = (int)next;
        for (int i = 0; i < 100000; i++)
        {
            // For example, prefix "SP", width 4 and value 7 give "SP0007". A value with more
            // digits than the width is not cut short.
            var candidate = prefix +
                value.ToString("D" + width.ToString(),
                    System.Globalization.CultureInfo.InvariantCulture);
            if (candidate.Length > 100)
                throw new ArgumentException("Belge numarası alan uzunluğunu aşıyor.");
            // Add tests for a clash and reserves the candidate in the same step.
            if (occupied.Add(candidate))
            {
                LastValue = value;
                next = value + 1L;
                return candidate;
            }
            // At most 100000 consecutive values are tried, stopping early at int.MaxValue.
            if (value == int.MaxValue) break;
            value++;
        }
        throw new ArgumentException("Müsait belge numarası bulunamadı.");
    }
}
