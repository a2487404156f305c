/*
 * Holds fixed metadata for four address record kinds and checks incoming JSON row edits against
 * it. A caller resolves a mode by its kind string with Mode, then passes each GeographyChange to
 * Parse. Parse returns a dictionary of typed values keyed by field name. The save and command
 * records carry a version string with either the changed rows or an optional id.
 */
using System.Globalization;
using System.Text.Json;

namespace BrivoVel.Application;

public sealed record GeographyField(string Field, string Title, string Type = "text");

public sealed record GeographyMode(string Kind, string Title, string Form, string Grid, string Program, string Table,
    string Key, string Code, string Selection, GeographyField[] Fields, bool Company = false);

public sealed record GeographyChange(int Id, Dictionary<string, JsonElement> Values);

public sealed record GeographySave(string Version, GeographyChange[] Rows);
public sealed record GeographyCommand(string Version, int? Id = null);

public static class GeographyRules
{
    public static readonly GeographyMode[] Modes =
    [
        new("countries", "Ülke Ve Şehir Kayıtları", "FormUlkeler", "gridView1", "99-007", "Ulkeler", "UlkeId", "IkiliKod", "IkiliKod", [
            new("IkiliKod", "Ülke Kodu"), new("UlkeAdi", "Adı"), new("UcluKod", "Ülke Uzun Kodu"),
            new("TelKodu", "Telefon Kodu")]),
        new("cities", "Şehir (İl) Kayıtları", "FormSehirler", "gridView2", "99-007", "Sehirler", "SehirId", "PlakaNo", "SehirAdi", [
            new("PlakaNo", "Plaka No", "byte"), new("SehirAdi", "Şehir Adı"),
            new("TelefonKodu", "Telefon Kodu", "integer"), new("RowNumber", "Sıra No", "integer"), new("UlkeKodu", "Ülke Kodu")]),
        new("districts", "İlçe Kayıtları", "FormIlceler", "gridView2", "99-015", "Ilceler", "Id", "IlceKodu", "IlceAdi", [
            new("IlceKodu", "İlçe Kodu"), new("IlceAdi", "İlçe Adı"), new("IlPlakaKodu", "İl Kodu", "plate")]),
        new("neighborhoods", "Mahalle Kayıtları", "FormMahalle", "gridView1", "9-1-10", "ZiraatMahalle", "Id", "No", "No", [
            new("No", "No"), new("Adi", "Adı"), new("Muhtar", "Muhtar"), new("Bucak", "Bucak"),
            new("MuhtarTel1", "Muhtar Tel 1"), new("MuhtarTel2", "Muhtar Tel 2")], true)];

    /// <summary>
    /// An unknown kind raises ArgumentException. SingleOrDefault would also throw if two modes ever
    /// shared a kind.
    /// </summary>
    public static GeographyMode Mode(string kind) => Modes.SingleOrDefault(m => m.Kind == kind)
        ?? throw new ArgumentException("Adres kayıt modu geçersiz.");

    /// <summary>Field names come only from the static card map; values are type-bound.</summary>
    public static Dictionary<string, object> Parse(GeographyMode mode, GeographyChange row)
    {
        // The row's keys must match the mode's fields exactly, with no extras and none missing;
        // otherwise it fails with status 400. An id of zero passes and a negative id does not.
        if (row is null || row.Id < 0 || row.Values is null || row.Values.Keys.Any(k => !mode.Fields.Any(f => f.Field == k)) || mode.Fields.Any(f => !row.Values.ContainsKey(f.Field)))
            throw new CardRuleException("Adres kayıt alanları geçersiz.", 400);
        var parsed = new Dictionary<string, object>();
        foreach (var field in mode.Fields)
        {
            var value = row.Values[field.Field];
            // Objects, arrays and booleans are rejected, so only strings, numbers and null get
            // through.
            if (value.ValueKind is not JsonValueKind.String and not JsonValueKind.Number and not JsonValueKind.Null)
                throw new CardRuleException(field.Title + " geçersiz.", 400);
            // Null becomes empty text, so a numeric field sent as null ends up as 0.
            var text = value.ValueKind == JsonValueKind.Null ? "" : value.ToString();
            if (field.Type is "byte" or "integer" or "plate")
            {
                // Bad numeric input becomes 0 instead of raising an error. For example, PlakaNo
                // "300" exceeds 255 and gives 0, "abc" gives 0, and a JSON number 34.5 gives 0
                // because its raw text is not an integer.
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || field.Type is "byte" or "plate" && (number < 0 || number > 255)) number = 0;
                // A plate is stored as invariant text, so "034" is saved as "34".
                parsed[field.Field] = field.Type == "plate" ? number.ToString(CultureInfo.InvariantCulture) : field.Type == "byte" ? (byte)number : number;
            }
            else parsed[field.Field] = text;
        }
        return parsed;
    }
}

public sealed record GridFilter(string Field, string Operator, string Value);
