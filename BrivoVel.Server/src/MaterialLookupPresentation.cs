/*
 * Builds SQL select-list fragments for a material table alias, exposing unit, type, category,
 * subcategory and brand under fixed column names.
 */
namespace BrivoVel.Server;

internal static class MaterialLookupPresentation
{
    /// <summary>
    /// Category and subcategory show the alphabetically first matching name for the same company,
    /// or fall back to the raw code when no name row exists.
    /// </summary>
    internal static string Classification(string alias) =>
        $"{alias}.Turu materialType,COALESCE((SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k " +
        $"WHERE k.SirketKodu={alias}.SirketKodu AND k.Kategorikodu={alias}.Kategorikodu " +
        $"ORDER BY k.Adi),{alias}.Kategorikodu) category,COALESCE((SELECT TOP(1) k.Adi " +
        $"FROM dbo.MalzemeAltKategoriler k WHERE k.SirketKodu={alias}.SirketKodu " +
        $"AND k.AltKategorikodu={alias}.AltKategorikodu ORDER BY k.Adi),{alias}.AltKategorikodu) " +
        $"subcategory,{alias}.Marka brand";

    internal static string Columns(string alias) => $"{alias}.Brm1 unit,{Classification(alias)}";
}
