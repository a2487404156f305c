/*
 * Builds and runs a parameterized SQL query listing up to 101 serial records with their material
 * code, name and a signed movement balance, for choosing serials on an order. The target selects
 * the filter set: "serials" is limited to one active material, and "production-serials" requires a
 * positive balance. The result rows are read through SqlRowReader.Read.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class OrderSerialReferences
{
    internal static async Task<List<Dictionary<string,object?>>> Read(SqlConnection c,string company,CustomerAccess access,string target,int material,string search,int order,int type,int timeout,CancellationToken ct)
    {
        // Rejects any other target before touching the command, so the text-built filters below
        // only ever see the two known values.
        switch(target)
        {
            case "serials": case "production-serials": break;
            default: throw new ArgumentException("Sipariş seri seçim türü geçersiz.");
        }
        using var cmd=new SqlCommand{Connection=c,CommandTimeout=timeout};
        cmd.Parameters.AddWithValue("@company",company);
        cmd.Parameters.AddWithValue("@material",material);
        cmd.Parameters.AddWithValue("@search",search);
        cmd.Parameters.AddWithValue("@order",order);
        cmd.Parameters.AddWithValue("@type",type);
        var where="s.SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,CONCAT(s.SeriNo,N' ',s.Kodu,N' ',s.Adi,N' ',m.Kodu,N' ',m.Adi))>0)";
        if(target=="serials") where+=" AND s.MalzemeId=@material AND s.Aktif=1";
        // For each of the department and code columns, a material passes if that column is empty
        // or null, or if it matches one of the caller's values, each bound as a numbered parameter
        // such as @department0. An empty value list leaves only the empty-or-null case.
        if(!access.Unrestricted) foreach(var(column,values,prefix)in new[]{("BolumKodu",access.Departments,"department"),("YetkiKodu",access.Codes,"code")}){var names=values.Select((value,i)=>{var name="@"+prefix+i;cmd.Parameters.AddWithValue(name,value);return name;}).ToArray();where+=$" AND (m.[{column}] IS NULL OR m.[{column}]=N''{(names.Length==0?"":$" OR m.[{column}] IN({string.Join(',',names)})")})";}
        // The balance sums the serial's movement codes where both the serial row and its document
        // line are nonzero; COALESCE yields 0 when no such rows exist.
        var availability="(SELECT COALESCE(SUM(CONVERT(decimal(28,0),h.GirisCikisKodu)),0) FROM dbo.BelgeDetaySeriler h JOIN dbo.BelgeDetaylari d ON d.ID=h.BelgeDetayId AND d.SirketKodu=h.SirketKodu WHERE h.MalzemeSeriId=s.Id AND h.SirketKodu=@company AND h.GirisCikisKodu<>0 AND d.GirisCikisKodu<>0)";
        if(target=="production-serials") where+=" AND "+availability+">0";
        else
        {
            // A serial also qualifies if this order already links it with a zero movement code.
            // Otherwise, type 2 accepts a positive balance or a material allowing negative serial
            // levels, and every other type needs a zero balance.
            var link="EXISTS(SELECT 1 FROM dbo.BelgeDetaySeriler os JOIN dbo.SiparisDetaylari od ON od.ID=os.BelgeDetayId AND od.SiparisId=os.BelgeId AND od.Turu=os.Turu AND od.SirketKodu=os.SirketKodu AND od.MalzemeSeriGuid=os.GuidTemp WHERE os.SirketKodu=@company AND os.BelgeId=@order AND os.Turu=@type AND os.GirisCikisKodu=0 AND os.MalzemeSeriId=s.Id)";
            where+=" AND ("+link+" OR "+(type==2?"ISNULL(m.SeriNegatifSeviyeIzinli,0)=1 OR "+availability+">0":availability+"=0")+")";
        }
        cmd.CommandText=$"SELECT TOP(101) s.Id id,s.SeriNo code,CONCAT(s.SeriNo,N' · ',m.Kodu,N' · ',m.Adi) name,{availability} balance FROM dbo.TeknikServisMalzemeler s JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=s.SirketKodu WHERE {where} ORDER BY s.Id";
        return await SqlRowReader.Read(cmd,ct);
    }
}
