/*
 * Validates document-library input and enforces folder access. Names and descriptions are checked
 * before they are used. Access is decided by walking a folder's Parent links up to id 0, where any
 * private folder owned by another user denies it. Move checks reuse that walk: they collect the
 * moved folder's descendants to refuse cycles and to require access to each of them. File types
 * come from the extension alone, and a preview type is granted only when the leading bytes match
 * that type.
 */
namespace BrivoVel.Application;

public sealed record ManagedFolder(
    int Id,
    string Name,
    int Parent,
    bool Private,
    int Owner);

public sealed record DocumentManagementCommand(
    string Action,
    int Id = 0,
    int Folder = 0,
    string Version = "",
    string Name = "",
    string Description = "",
    int Target = 0,
    string UploadId = "");

public static class DocumentManagementRules
{
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes.
    /// </summary>
    public const int MaxFileBytes = 20 * 1024 * 1024;

    public static string Name(string value)
    {
        // Null becomes empty and is then rejected. Whitespace is trimmed before the length check,
        // so "  a  " yields "a".
        string result = value?.Trim() ?? "";
        if (result.Length < 1 || result.Length > 255 || result is "." or ".." ||
            result.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0 ||
            result.Any(char.IsControl))
            throw new ArgumentException("Ad 1–255 karakter olmalı; dosya yolu veya geçersiz karakter içermemelidir.");
        return result;
    }

    public static string Description(string value)
    {
        // Null is refused, but an empty string is accepted. The value is returned untrimmed.
        if (value is null || value.Length > 4000)
            throw new ArgumentException("Açıklama en fazla 4.000 karakter olabilir.");
        return value;
    }

    public static bool CanAccess(IEnumerable<ManagedFolder> folders, int id, int user)
    {
        // ToDictionary throws on duplicate ids. The seen set turns a Parent cycle into a denial
        // instead of an endless loop, and an unknown id also denies. Example: folder 5 has parent
        // 3, and folder 3 is private, owned by 7, with parent 0. User 7 passes; user 8 fails at 3.
        Dictionary<int, ManagedFolder> values = folders.ToDictionary(f => f.Id);
        HashSet<int> seen = [];
        while (id != 0)
        {
            if (!seen.Add(id) || !values.TryGetValue(id, out var folder)) return false;
            if (folder.Private && folder.Owner != user) return false;
            id = folder.Parent;
        }
        return true;
    }

    public static void DemandFolder(IEnumerable<ManagedFolder> folders, int id, int user)
    {
        // Id 0 passes, because CanAccess returns true at once for the root.
        if (id < 0 || !CanAccess(folders, id, user))
            throw new ArgumentException("Klasör bulunamadı veya kullanıcıya özel içeriğe erişilemiyor.");
    }

    public static void DemandMove(IReadOnlyList<ManagedFolder> folders, int id, int target, int user)
    {
        DemandFolder(folders, id, user);
        DemandFolder(folders, target, user);
        if (id == 0) throw new ArgumentException("Kütüphane kökü taşınamaz.");
        // The subtree grows to a fixed point, so the order of the list does not matter. Example: 2
        // is under 1 and 4 is under 2, so moving 1 gives {1,2,4}, and target 4 is refused.
        HashSet<int> subtree = [id];
        bool changed;
        do
        {
            changed = false;
            foreach (var folder in folders)
                if (subtree.Contains(folder.Parent))
                    changed |= subtree.Add(folder.Id);
        } while (changed);
        if (subtree.Contains(target))
            throw new ArgumentException("Klasör kendisinin veya alt klasörünün içine taşınamaz.");
        // A private descendant owned by someone else blocks the whole move.
        foreach (int folder in subtree) DemandFolder(folders, folder, user);
    }

    /// <summary>
    /// GetExtension keeps the dot. A missing or unknown extension falls back to octet-stream.
    /// </summary>
    public static string Mime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif", ".txt" => "text/plain", ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".zip" => "application/zip", ".rar" => "application/vnd.rar",
        _ => "application/octet-stream"
    };

    public static string? PreviewMime(string name, byte[] bytes)
    {
        // Only PDF and the three image types can preview. A header that does not match the type,
        // or any other type, yields null.
        string mime = Mime(name);
        if (mime == "application/pdf" && bytes.AsSpan().StartsWith("%PDF-"u8)) return mime;
        if (mime == "image/png" && bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])) return mime;
        if (mime == "image/jpeg" && bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return mime;
        if (mime == "image/gif" && (bytes.AsSpan().StartsWith("GIF89a"u8) || bytes.AsSpan().StartsWith("GIF87a"u8)))
            return mime;
        return null;
    }
}
