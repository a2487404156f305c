/*
 * Holds the records for an order import request, and reads and rewrites a fixed set of keys in a
 * legacy ERP settings file. OrderImportIni.Load reads the file through ErpLegacySettings.Read and
 * keeps its raw bytes, lines, encoding and values. Save edits those loaded lines, so it must
 * follow Load on the same instance. Before writing, Save checks that the file on disk still has
 * the bytes captured at load.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record OrderImportFile(string Name, string Content)
{
    /// <summary>The file's extension without the dot, lower case ("xlsx", "pdf").</summary>
    internal string Kind => Path.GetExtension(Name ?? "").TrimStart('.').ToLowerInvariant();
}
internal sealed record OrderImportSettingsSave(string Scope, string Version, Dictionary<string, string> Values);
internal sealed class OrderImportIni
{
    internal static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Builds 40 case-insensitive keys of the form "section/key": 12 from the first group, 18
    /// Siparisparam keys, 3 fixed keys and 7 DisProgramsqlLantek keys. Save rejects any key outside
    /// this set.
    /// </summary>
    internal static readonly HashSet<string> Keys = Enumerable.Range(1, 4)
        .SelectMany(n => new[] { $"tanimli_cari{n}", $"tanimli_satici{n}", $"tanimli_vade{n}" })
        .Select(k => "SiparisAktarimdiger_ayar/" + k)
        .Concat(new[] { 1, 2, 4 }.SelectMany(n => new[] { "kalembaslangic", "magaza", "siparisno", "tarih", "kalempar", "haric_kategoriler" }.Select(k => $"Siparisparam{n}/" + k)))
        .Concat(new[] { "SiparisparamPanoYeniDevamli/haric_kategoriler", "TorlanorSyrato/depo", "TorlanorSyrato/proje" })
        .Concat(new[] { "ad", "veritaban", "kulad", "sifre", "stokkodu", "ontanimlikod", "IsFiyatBcm" }.Select(k => "DisProgramsqlLantek/" + k))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    internal required string Path { get; init; }
    internal required byte[] Bytes { get; init; }
    internal required string[] Lines { get; init; }
    internal required System.Text.Encoding Encoding { get; init; }
    internal required Dictionary<string, string> Values { get; init; }
    /// <summary>
    /// Hex SHA-256 of the bytes read at load, so any change to the file on disk changes it.
    /// </summary>
    internal string Version => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Bytes));
    internal string Get(string section, string key) => Values.GetValueOrDefault($"{section}/{key}") ?? "";
    internal static async Task<OrderImportIni> Load(string path, CancellationToken ct, IEnumerable<string>? readKeys = null)
    {
        // Extra readKeys are only read; Save still accepts only Keys.
        var settings = await ErpLegacySettings.Read(path, Keys.Concat(readKeys ?? []), ct);
        return new OrderImportIni { Path = path, Bytes = settings.Bytes, Lines = settings.Lines, Encoding = settings.Encoding, Values = settings.Values };
    }
    internal async Task Save(Dictionary<string, string> changes, CancellationToken ct)
    {
        var values = new Dictionary<string, string>(changes, StringComparer.OrdinalIgnoreCase);
        // Rejects null values, values over 4000 characters, and values containing CR, LF or NUL,
        // which would otherwise break one key into several lines.
        if (values.Keys.Any(k => !Keys.Contains(k)) || values.Values.Any(v => v is null || v.Length > 4000 || v.IndexOfAny(['\r', '\n', '\0']) >= 0))
            throw new ArgumentException("Aktarım ayar anahtarı veya değeri geçersiz.");
        var lines = Lines.ToList();
        var section = "";
        // Tracks the section from the last "[...]" header. A line such as "tarih = x" under
        // [Siparisparam1] matches "Siparisparam1/tarih" and becomes "tarih =" plus the new value.
        // Matched keys are removed from values, so only missing keys remain afterwards.
        for (var i = 0; i < lines.Count; i++)
        {
            var s = lines[i].Trim();
            if (s.StartsWith('[') && s.EndsWith(']')) section = s[1..^1];
            else if (s.IndexOf('=') is var e and > 0 && values.Remove(section + "/" + s[..e].Trim(), out var value))
                lines[i] = s[..(e + 1)] + value;
        }
        // Missing keys are inserted before the next header of their existing section. If the
        // section does not exist, its header is appended and the keys go after it at the end.
        foreach (var group in values.GroupBy(p => p.Key.Split('/')[0], StringComparer.OrdinalIgnoreCase))
        {
            var header = lines.FindIndex(l => l.Trim().Equals("[" + group.Key + "]", StringComparison.OrdinalIgnoreCase));
            if (header < 0) { lines.Add("[" + group.Key + "]"); header = lines.Count; }
            else { header++; while (header < lines.Count && !lines[header].TrimStart().StartsWith('[')) header++; }
            lines.InsertRange(header, group.Select(p => p.Key.Split('/')[1] + "=" + p.Value));
        }
        // Returns 409 when another session changed the file since Load.
        var currentBytes = await File.ReadAllBytesAsync(Path, ct);
        if (!System.Security.Cryptography.SHA256.HashData(currentBytes).SequenceEqual(System.Security.Cryptography.SHA256.HashData(Bytes)))
            throw new CardRuleException("ERP ayarları başka bir oturumda değişti. Yenileyin.", 409, null);
        // Writes to a unique file beside the target, then moves it over the target. The finally
        // block deletes the file only if the move did not happen.
        var temporary = Path + ".web-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, string.Join("\r\n", lines), Encoding, ct);
            File.Move(temporary, Path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
internal sealed record OrderImportEdit(int Row, int MaterialId = 0, string? Quantity = null, string? Price = null,
    string[]? Discounts = null, bool Removed = false, string? Order = null, string? Branch = null, string? SourceDate = null, string? Description = null);
internal sealed record OrderImportCommand(string Scope, OrderImportOptions Options, string Text = "", OrderImportFile[]? Files = null,
    string Version = "", bool Confirmed = false, bool SkipMissing = false, OrderImportEdit[]? Edits = null, int[]? RowOrder = null);
