/*
 * Adjusts material grid columns and form fields according to whether the material type counts as a
 * service, as IsService decides from the type number. Columns keeps every column but retitles it
 * and sets its default visibility. Fields drops the fields that do not apply to the current kind
 * of material, relabels the rest and sets the manual editor on the marketplace reference keys that
 * ManualReference lists.
 */
namespace BrivoVel.Server;

//Service material types never use physical stock options (4=Giderler, 6=Harcanan Hizmetler).
internal static class MaterialPresentation
{
    internal static readonly string[] ServiceColumns = ["HizmetTutari", "HizmetTutariKdvli", "GiderTuru", "GiderKategorisi"];
    internal static bool IsService(int type) => type is 4 or 6;
    internal static MaterialColumn[] Columns(MaterialColumn[] columns, bool services, IReadOnlyDictionary<string, string> labels) =>
        [.. columns.Select(c =>
        {
            // A label from the dictionary wins over the column's built-in title, and a missing key
            // falls back to it.
            var title = labels.GetValueOrDefault(c.Field) ?? c.Title;
            // These two amount titles ignore the label dictionary and depend only on the services
            // flag.
            if (c.Field == "HizmetTutari") title = services ? "Hizmet Tutarı" : "Tutar";
            if (c.Field == "HizmetTutariKdvli") title = services ? "Hizmet Tutarı Kdv Dahil" : "Tutar Kdv Dahil";
            // The four ServiceColumns are shown by default only for services, and every other
            // column keeps its own default.
            return c with
            {
                Title = title,
                DefaultVisible = ServiceColumns.Contains(c.Field) ? services : c.DefaultVisible
            };
        })];
    /// <summary>
    /// Goods lose GiderTuru and GiderKategorisi, while services lose the three MuhasebeHesap
    /// fields; for example, services=false keeps MuhasebeHesapSarf but removes GiderTuru.
    /// </summary>
    internal static MaterialField[] Fields(MaterialField[] fields, bool services, IReadOnlyDictionary<string, string> labels) =>
        [.. fields
            .Where(f => !((!services && f.Key is "GiderTuru" or "GiderKategorisi") || (services && f.Key is "MuhasebeHesapSarf" or "MuhasebeHesapUretimdenGiris" or "MuhasebeHesapFire")))
            .Select(f => f with
            {
                Label = labels.GetValueOrDefault(f.Key) ?? f.Label,
                Editor = ManualReference(f.Key) ? "manual" : f.Editor
            })];

    //These fields reference linked card tables; manual rows must retain the user's explicit identifier.
    internal static bool ManualReference(string key) => key is "PazarYeriKargoFirmasiTrendyol" or "PazarYeriKategoriIdTrendyol" or "PazarYeriMarkaiIdTrendyol" or "PazarYeriHepsiBuradaSku" or "PazarYeriKargoFirmasiHepsiburada" or "PazarYeriKargoFirmasiCicekSepeti";
}
