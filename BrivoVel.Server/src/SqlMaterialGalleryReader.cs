/*
 * Returns one page of materials for a gallery view plus the total match count. Read collects
 * filters as SQL fragments on one SqlCommand, runs a count query, then reuses the same command and
 * its parameters for the page query from PageSql. The page query copies the page's rows into a
 * temporary table first, then adds balance, price and a picture flag.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed class SqlMaterialGalleryReader(ErpDatabaseSettings settings)
{
    internal const string MaterialKinds="m.Turu BETWEEN 0 AND 10 AND m.Turu NOT IN(4,6)";
    /// <summary>
    /// Reuses the list reader's Bakiye and KdvliSatisFiyati expressions so both views compute them
    /// alike.
    /// </summary>
    private static readonly Dictionary<string,MaterialProjection> Projections=SqlMaterialListReader.Projections(false);
    /// <summary>
    /// tree must be either empty or the classes CTE, because it prefixes the first SELECT;
    /// MAXRECURSION 0 lifts the recursion cap for that CTE. Projections and the OUTER APPLY run
    /// only on the page's rows in #galleryPage. hasPicture is true when the first matching image,
    /// company rows first, holds at least 8 bytes.
    /// </summary>
    internal static string PageSql(string scope,string active,string classification,string tree)=>$$"""
{{tree}}
SELECT m.MalzemeId,m.Kodu,m.Adi,m.Adi2,m.Aciklama1,m.Aciklama2,m.Kategorikodu,
       m.AltKategorikodu,m.Brm1,m.Aktif,m.Kdv,m.SirketKodu
INTO #galleryPage
FROM dbo.Malzemeler m
WHERE m.SirketKodu=@company AND {{scope}} AND {{MaterialKinds}} AND {{active}}
    AND {{classification}} AND {{"(@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),Adi))>0)"}}
ORDER BY m.Kodu,m.MalzemeId OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY
OPTION(MAXRECURSION 0);

SELECT m.MalzemeId AS id,m.Kodu,m.Adi,m.Adi2,m.Aciklama1,m.Aciklama2,m.Kategorikodu,
       m.AltKategorikodu,m.Brm1,m.Aktif,
       {{Projections["Bakiye"].Expression}} AS Bakiye,{{Projections["KdvliSatisFiyati"].Expression}} AS KdvliSatisFiyati,
       CONVERT(bit,CASE WHEN picture.ImageSize>=8 THEN 1 ELSE 0 END) AS hasPicture
FROM #galleryPage m
OUTER APPLY(SELECT TOP(1) DATALENGTH(r.img1) AS ImageSize FROM dbo.MalzemeResimleri r
    WHERE r.MalzemeId=m.MalzemeId AND {{"(r.SirketKodu=@company OR r.SirketKodu IS NULL OR r.SirketKodu=N'')"}}
    ORDER BY {{"CASE WHEN r.SirketKodu=@company THEN 0 ELSE 1 END,r.ID"}}) picture
ORDER BY m.Kodu,m.MalzemeId OPTION(MAXDOP 1);
DROP TABLE #galleryPage;
""";
    internal async Task<object> Read(SqlConnection c,string company,CustomerAccess? access,int page,int size,string? search,string? status,string? category,string? subcategory,int? classId,CancellationToken ct){
        using var q=new SqlCommand(){Connection=c,CommandTimeout=settings.CommandTimeoutSeconds};
        // Any status other than "active" or "inactive", null included, applies no Aktif filter.
        string scope=MaterialService.Scope(q,access,"m"); string active=status=="active" ? "m.Aktif=1" : status=="inactive" ? "m.Aktif=0" : "1=1";
        q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@search",search);
        string classification="1=1"; string tree="";
        // COALESCE lets an empty category or subcategory match rows whose code is NULL.
        if(category!=null){q.Parameters.AddWithValue("@category",category);classification=$"COALESCE(m.Kategorikodu,N'')=@category";if(subcategory!=null){q.Parameters.AddWithValue("@subcategory",subcategory);classification+=" AND COALESCE(m.AltKategorikodu,N'')=@subcategory";}}
        // The recursive CTE starts at the class row (Turu=5) and walks child classes through
        // MalzemeSinifId; path records visited ids so CHARINDEX stops cycles, e.g. path "/7/12/"
        // rejects 7 again. This replaces any category filter with materials in the tree, excluding
        // the root class itself.
        if(classId is {} selected){q.Parameters.AddWithValue("@classId",selected);tree=$$"""
WITH classes AS(
    SELECT m.MalzemeId,CAST('/'+CONVERT(varchar(12),m.MalzemeId)+'/' AS varchar(max)) AS path
    FROM dbo.Malzemeler m WHERE m.MalzemeId=@classId AND m.SirketKodu=@company
        AND m.Turu=5 AND {{scope}} AND {{active}}
    UNION ALL
    SELECT m.MalzemeId,CAST(t.path+CONVERT(varchar(12),m.MalzemeId)+'/' AS varchar(max))
    FROM dbo.Malzemeler m JOIN classes t ON m.MalzemeSinifId=t.MalzemeId
    WHERE m.SirketKodu=@company AND m.Turu=5 AND {{scope}}
        AND CHARINDEX('/'+CONVERT(varchar(12),m.MalzemeId)+'/',t.path)=0
)
""";classification="m.MalzemeId<>@classId AND m.MalzemeSinifId IN(SELECT MalzemeId FROM classes)";}
        q.CommandText=$"{tree} SELECT COUNT_BIG(*) FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND {scope} AND {MaterialKinds} AND {active} AND {classification} AND {"(@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),Adi))>0)"} OPTION(MAXRECURSION 0);";long total=Convert.ToInt64(await q.ExecuteScalarAsync(ct));
        // The page start is computed in long; e.g. total 40, size 20, page 3 gives 40<=40, so an
        // empty page returns without running the page query.
        if(total<=(page-1L)*size)return new{Values=Array.Empty<object>(),Total=total};
        q.Parameters.AddWithValue("@offset",(page-1)*size);q.Parameters.AddWithValue("@size",size);q.Parameters.AddWithValue("@asOf",DateTime.Now);
        // The page query runs on the same command, so the filter parameters added for the count
        // still apply.
        q.CommandText=PageSql(scope,active,classification,tree);var values=await MaterialService.Read(q,ct);return new {Values=values,Total=total};
    }
}
