/*
 * Checks lot-card input sent as JSON against a fixed list of allowed fields and turns each value
 * into a typed value. It also maps screen kinds to type and program codes, and splits a movement
 * into an amount and a sign. Normalize converts each value according to the kind Fields gives for
 * its key. It then requires a lot number, a TURU of 1 or 2, and a MalzemeID that is not negative.
 */
using System.Text.Json;

namespace BrivoVel.Application;

public static class LotCardRules
{
    /// <summary>
    /// Lists the only keys Normalize accepts; each value names the conversion used: "text",
    /// "integer", "number" or "date".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Fields = new Dictionary<string, string>
    {
        ["LOTNO"] = "text", ["ACIKLAMA"] = "text", ["KAYNAKLOTNO"] = "text", ["TURU"] = "integer", ["MalzemeID"] = "integer",
        ["BELGETARIHI"] = "date", ["SKTDATE"] = "date", ["SertifikaTarihi"] = "date", ["SertifikaNo"] = "text", ["URETIMPARTINO"] = "text",
        ["Agirlik"] = "number", ["En"] = "number", ["Boy"] = "number", ["Yukseklik"] = "number", ["OlcuOuthDim"] = "number",
        ["OlcuIInnDim"] = "number", ["ParcaAdeti"] = "number", ["ToplamKg"] = "number"
    };

    /// <summary>
    /// Gives 1 for "products" and 2 for "raw", the only TURU values Normalize accepts.
    /// </summary>
    public static int Type(string kind) => kind switch { "products" => 1, "raw" => 2, _ => throw new ArgumentException("Lot rehber türü geçersiz.") };
    public static string Program(string kind) => kind switch { "products" => "19-1-1", "raw" => "19-1-2", "movements" => "19-2-4", _ => throw new ArgumentException("Lot ekranı geçersiz.") };

    public static Dictionary<string, object?> Normalize(Dictionary<string, JsonElement>? input)
    {
        // A null input, or even one unknown key, rejects the whole card.
        if (input is null || input.Any(p => !Fields.ContainsKey(p.Key))) throw new ArgumentException("Lot kartında tanınmayan alan var.");
        var data = new Dictionary<string, object?>();
        foreach (var item in input)
        {
            // A JSON null becomes "" for text fields and null for every other kind.
            if (item.Value.ValueKind == JsonValueKind.Null) { data[item.Key] = Fields[item.Key] == "text" ? "" : null; continue; }
            // Numbers sent as strings allow only a sign and a decimal point in the invariant
            // culture, so "-2.5" gives -2.5m while "1,5" fails; dates keep only their date part.
            try { data[item.Key] = Fields[item.Key] switch { "integer" => item.Value.GetInt32(), "number" => item.Value.ValueKind == JsonValueKind.String ? decimal.Parse(item.Value.GetString()!, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture) : item.Value.GetDecimal(), "date" => item.Value.GetDateTime().Date, _ => item.Value.GetString() ?? "" }; }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or OverflowException) { throw new ArgumentException("Lot kartı alan biçimi geçersiz: " + item.Key); }
            if (data[item.Key] is string text && text.Length > 2000) throw new ArgumentException("Lot kartı metni çok uzun.");
            if (data[item.Key] is DateTime d && d.Year < 1753) throw new ArgumentException("Lot tarihi SQL tarih aralığının dışında.");
        }
        // The check is on the converted value, so a null LOTNO, already turned into "", is
        // rejected here too.
        if (!data.TryGetValue("LOTNO", out object? lot) || string.IsNullOrWhiteSpace(Convert.ToString(lot))) throw new ArgumentException("Lot numarası boş olamaz.");
        // A missing TURU counts as 0 and is rejected.
        int tur = Convert.ToInt32(data.GetValueOrDefault("TURU") ?? 0); if (tur is not (1 or 2)) throw new ArgumentException("Lot tipini seçin.");
        // A missing MalzemeID counts as 0 and is allowed.
        if (Convert.ToInt32(data.GetValueOrDefault("MalzemeID") ?? 0) < 0) throw new ArgumentException("Malzeme seçimi geçersiz.");
        return data;
    }

    public static (decimal Amount, int Sign) Movement(decimal incoming, decimal outgoing)
    {
        // For example, incoming 3 and outgoing 5 give (2, -1); equal values give (0, -1).
        try { return incoming > outgoing ? (incoming - outgoing, 1) : (outgoing - incoming, -1); }
        catch (OverflowException) { throw new ArgumentException("Lot hareket miktarı decimal sınırını aşıyor."); }
    }
}
