/*
 * Returns the active company's map web key, or empty when the ERP is not configured, the column
 * does not exist, or the value is null or whitespace. The first overload loads the menu and opens
 * the system connection. The second overload checks with COL_LENGTH that the column exists before
 * selecting it.
 */
namespace BrivoVel.Server;

internal static class ErpMapCompanySettings
{
    internal static async System.Threading.Tasks.Task<string> Read(
        FormMenu menu,
        ErpDatabaseSettings settings,
        System.Threading.CancellationToken ct)
    {
        if(!settings.Configured)return string.Empty;
        // Loading must come first because AktifSirket and SirketNo are read below.
        await menu.YukleAsync(ct);
        using var c=menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Read(
            c,
            menu.AktifSirket.Id,
            menu.SirketNo,
            settings.CommandTimeoutSeconds,
            ct);
    }

    internal static async System.Threading.Tasks.Task<string> Read(
        Microsoft.Data.SqlClient.SqlConnection c,
        int companyId,
        string company,
        int timeout,
        System.Threading.CancellationToken ct)
    {
        using var q=new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT COL_LENGTH(N'dbo.Sirketler',N'GoogleHaritaWebAnahtari')",
            c)
        {
            CommandTimeout=timeout
        };
        var column=await q.ExecuteScalarAsync(ct);
        // COL_LENGTH returns NULL when the table or column is absent, so such schemas return empty
        // instead of failing.
        if(column==null||column is System.DBNull)
            return string.Empty;
        q.CommandText=
            "SELECT GoogleHaritaWebAnahtari FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company";
        q.Parameters.AddWithValue("@id",companyId);
        q.Parameters.AddWithValue("@company",company);
        // No matching company row gives null and access denied; a row with a NULL key gives DBNull
        // and then empty.
        var value=await q.ExecuteScalarAsync(ct)??
            throw new ErpAccessDeniedException();
        var key=value is System.DBNull?
            string.Empty:
            System.Convert.ToString(value)??string.Empty;
        return string.IsNullOrWhiteSpace(key)?string.Empty:key;
    }
}
