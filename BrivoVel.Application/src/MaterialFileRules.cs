/*
 * Checks uploaded material files. Decode takes a kind and a base64 payload, enforces the size
 * limit for that kind, then checks the content or the name according to the kind, using FileName
 * and ImageMime; StoredMime maps a name to a stored type label.
 */
namespace BrivoVel.Application;

public static class MaterialFileRules
{
    /// <summary>
    /// These limits match the 12 MB and 8 MB messages below; documents and catalog use the first,
    /// and the image kinds use the second.
    /// </summary>
    public const int DocumentLimit = 12582912;
    public const int ImageLimit = 8388608;
    public static readonly string[] Kinds = { "documents", "gallery", "main", "property-image", "catalog" };

    public static byte[] Decode(string kind, string base64, string? name = null)
    {
        if (!Kinds.Contains(kind)) throw new CardRuleException("Dosya türü desteklenmiyor.");
        int limit = kind is "documents" or "catalog" ? DocumentLimit : ImageLimit;
        // The encoded length is checked before decoding. For 8388608 bytes the bound is (8388610 /
        // 3) * 4 = 11184812 characters.
        if (string.IsNullOrEmpty(base64) || base64.Length > (limit + 2L) / 3 * 4)
            throw new CardRuleException(kind is "documents" or "catalog" ? "Belge boş veya 12 MB sınırını aşıyor." : "Görsel boş veya 8 MB sınırını aşıyor.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { throw new CardRuleException("Dosya içeriği geçersiz."); }
        if (bytes.Length == 0 || bytes.Length > limit)
            throw new CardRuleException("Dosya boyutu desteklenmiyor.");
        // Catalog files must begin with the PDF header, documents need only a valid name (a
        // missing one is refused), and image kinds need a recognised signature.
        if (kind == "catalog")
        { if (!bytes.AsSpan().StartsWith("%PDF-"u8)) throw new CardRuleException("Katalog için PDF dosyası seçin."); }
        else if (kind == "documents") FileName(name);
        else if (ImageMime(bytes) is null) throw new CardRuleException("JPEG, PNG, GIF, BMP veya WebP görsel seçin.");
        return bytes;
    }

    public static string FileName(string name)
    {
        // Path separators, reserved characters, control characters, and the names "." and ".." are
        // refused; a valid name is returned unchanged and untrimmed.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 ||
            name.Any(c => char.IsControl(c) || "/\\\"<>:|?*".Contains(c)) || name is "." or "..")
            throw new CardRuleException("Geçerli bir dosya adı girin; klasör yolu kullanmayın.");
        return name;
    }

    /// <summary>
    /// The extension is matched case-insensitively, and an unknown or missing extension gets
    /// application/diger.
    /// </summary>
    public static string StoredMime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf", ".xls" => "application/xls", ".xlsx" => "application/xlsx",
        ".jpg" => "application/jpg", ".png" => "application/png",
        ".doc" => "application/doc", ".docx" => "application/docx",
        ".zip" => "application/zip", ".rar" => "application/rar",
        _ => "application/diger"
    };

    public static string? ImageMime(byte[] bytes)
    {
        // Input shorter than eight bytes is never recognised, even for the two-byte JPEG test.
        // WebP also needs more than 12 bytes, with RIFF at offset 0 and WEBP at offset 8.
        if (bytes.Length < 8) return null;
        if (bytes[0] == 0xFF && bytes[1] == 0xD8) return "image/jpeg";
        if (bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return "image/png";
        if (bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F') return "image/gif";
        if (bytes[0] == 'B' && bytes[1] == 'M') return "image/bmp";
        return bytes.Length > 12 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8)
            ? "image/webp" : null;
    }
}
