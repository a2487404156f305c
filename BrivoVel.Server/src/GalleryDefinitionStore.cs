using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// The material gallery page's definition for one company: the gallery group names, the material whose picture the page
/// shows and the video it links. No table names the definition itself; dbo.MalzemeGaleriTanimi and its columns
/// (ResimMalzemeId, ResimGoster, VideoId, VideoGoster) are written from the callers. Without a row nothing is shown.
/// </summary>
internal sealed class GalleryDefinitionStore(ErpDatabaseSettings settings, string company)
{
    internal async Task<(string[] groups, (int Id, bool Show) picture, (int Id, bool Show) video)> Read(SqlConnection c, SqlTransaction t, CancellationToken ct)
    {
        // NULLIF drops both null and empty group names, as SqlMaterialFileStore.Groups does for one material.
        var groups = (await SqlRowReader.Read(c, t, "SELECT DISTINCT GrupAdi FROM dbo.MalzemeResimleriGaleri WHERE SirketKodu=@company AND NULLIF(GrupAdi,N'') IS NOT NULL ORDER BY GrupAdi", settings.CommandTimeoutSeconds, ct, ("@company", company))).Select(r => Convert.ToString(r["GrupAdi"])!).ToArray();
        var row = (await SqlRowReader.Read(c, t, "SELECT TOP(1) ResimMalzemeId,ResimGoster,VideoId,VideoGoster FROM dbo.MalzemeGaleriTanimi WHERE SirketKodu=@company ORDER BY ID", settings.CommandTimeoutSeconds, ct, ("@company", company))).FirstOrDefault();
        if (row is null) return (groups, (0, false), (0, false));
        return (groups, (Convert.ToInt32(row["ResimMalzemeId"] ?? 0), row["ResimGoster"] is true), (Convert.ToInt32(row["VideoId"] ?? 0), row["VideoGoster"] is true));
    }
}
