/*
 * Checks images for the central stock store. Barcode returns its input unchanged if it passes the
 * character, length and dot rules. Fit scales a size into 600×800 while keeping the aspect ratio.
 * Upload decodes base64 and checks the JPEG start and end markers. It then walks marker segments
 * until the first SOF0–SOF2 frame header and accepts the bytes only if that frame fits the limits.
 */
using System.Buffers.Binary;

namespace BrivoVel.Application;

/// Merkez stok görselleri için ERP barkod ve boyut eşlemesi belirlidir.
public static class MaterialCentralImageRules
{
    public const int Width = 600, Height = 800;

    /// QIS kuralı: 128 karakterle sınırlıdır.
    public static string Barcode(string value) => string.IsNullOrWhiteSpace(value) || value.Length > 128 || value.Contains("..", StringComparison.Ordinal) || value.EndsWith('.') || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_'))
        ? throw new CardRuleException("Merkez resmi için barkod yalnız harf, rakam, nokta, alt çizgi ve tire içerebilir; en fazla 128 karakter olmalıdır.", 400)
        : value;

    /// QIS'in 600x800 üst sınırına oranı koruyarak sığdırır.
    public static (int Width, int Height) Fit(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new CardRuleException("Görsel boyutları geçersiz.", 400);
        // Small images are scaled up too. For example, 1200×1200 gives min(0.5, 0.667) = 0.5, so
        // 600×600, and 300×400 gives a scale of 2, so 600×800.
        var scale = Math.Min(600d / width, 800d / height);
        // The casts truncate, and Max(1) stops an extreme ratio collapsing to zero. For example,
        // 10000×1 gives 600×0.06, which becomes 600×1.
        return ((int)Math.Max(1, width * scale), (int)Math.Max(1, height * scale));
    }

    /// JPEG gövdesini doğrular ve boyutunu 600x800 sınırına göre denetler.
    public static byte[] Upload(string base64)
    {
        var data = MaterialFileRules.Decode("main", base64);
        if (data.Length < 12 || data[0] != 0xFF || data[1] != 0xD8 || data[^2] != 0xFF || data[^1] != 0xD9) throw new CardRuleException("Merkeze JPEG görsel gönderilmelidir.", 400);
        for (var i = 2; i + 4 < data.Length;)
        {
            // If a segment does not start with 0xFF, the walk stops and falls through to the
            // unreadable-structure error.
            if (data[i++] != 0xFF) break;
            while (i < data.Length && data[i] == 0xFF) i++;
            if (i >= data.Length) break;
            var marker = data[i++];
            // Restart markers and TEM have no length field, so the next marker follows at once.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01) continue;
            if (marker is 0xD9 or 0xDA) break;
            if (i + 2 > data.Length) break;
            // The length counts its own two bytes, so the segment ends at i + length.
            var length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i, 2));
            if (length < 2 || i + length > data.Length) break;
            if (marker is >= 0xC0 and <= 0xC2)
            {
                if (length < 8) break;
                // The frame header holds length(2), precision(1), height(2) and width(2), which
                // puts height at i+3 and width at i+5.
                var h = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 3, 2));
                var w = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 5, 2));
                if (w is < 1 or > Width || h is < 1 or > Height) throw new CardRuleException("Merkez görseli en fazla 600 × 800 piksel olabilir.", 400);
                return data;
            }
            i += length;
        }
        throw new CardRuleException("JPEG görsel yapısı okunamadı.", 400);
    }
}
