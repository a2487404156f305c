/*
 * Reads material navigation data and pictures from the ERP database over a connection the caller
 * supplies. Tree returns category pairs and class groups for a company. Picture and GalleryPicture
 * return one image blob with its MIME type, and GalleryVideo returns one video link. Every command
 * takes its timeout from the injected settings. Tree and GalleryPicture both narrow rows by the
 * customer's access through MaterialService.Scope. Picture and GalleryVideo apply no such scope.
 */
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Threading.RateLimiting;
using BrivoVel.Server;
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Buffers;
using System.Buffers.Text;
using System.Data;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.StaticFiles;
using System.IO.Compression;
using System.Net.Http.Headers;
using Microsoft.Extensions.FileProviders;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;
using System.Runtime.Serialization.Json;
#nullable disable
#pragma warning disable CA1416
namespace BrivoVel.Server;
internal sealed class SqlMaterialNavigationReader
{
    /// <summary>
    /// Only CommandTimeoutSeconds is read from these settings, and it is applied to every command
    /// built here.
    /// </summary>
    readonly ErpDatabaseSettings Settings;
    /// <summary>
    /// Lets a picture row match the requested company or a row with no company (NULL or empty), so
    /// shared images also qualify.
    /// </summary>
    internal const string PictureCompany = "(r.SirketKodu=@company OR r.SirketKodu IS NULL OR r.SirketKodu=N'')";
    /// <summary>
    /// Puts the company's own picture rows before shared ones, with ties broken by lowest ID;
    /// TOP(1) therefore picks the company-specific image when one exists.
    /// </summary>
    internal const string PictureOrder = "CASE WHEN r.SirketKodu=@company THEN 0 ELSE 1 END,r.ID";
    public SqlMaterialNavigationReader(ErpDatabaseSettings settings) => Settings=settings;
    internal async Task<object> Tree(SqlConnection c, string company, CustomerAccess access, string status, CancellationToken ct, bool services=false,bool gallery=false)
    { using var q=new SqlCommand{Connection=c,CommandTimeout=Settings.CommandTimeoutSeconds};
        // The scope fragment and the @company and @classType parameters stay on this one command,
        // so both queries below reuse them; @classType is 6 for services and 5 otherwise.
        var scope=MaterialService.Scope(q,access,"m");q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@classType",services?6:5);
        // Gallery wins over services when both flags are set. Any status other than "active" or
        // "inactive" applies no Aktif filter.
        var type=gallery?"m.Turu BETWEEN 0 AND 10 AND m.Turu NOT IN(4,6)":services?"m.Turu=4":"1=1";var active=status=="active"?"m.Aktif=1":status=="inactive"?"m.Aktif=0":"1=1";
        // Category and subcategory names come from the lowest-ID name row of the same company, and
        // are NULL when no name row exists.
        q.CommandText=$"SELECT DISTINCT m.Kategorikodu AS category,m.AltKategorikodu AS subcategory,(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=m.SirketKodu AND k.Kategorikodu=m.Kategorikodu ORDER BY k.ID) AS categoryName,(SELECT TOP(1) k.Adi FROM dbo.MalzemeAltKategoriler k WHERE k.SirketKodu=m.SirketKodu AND k.AltKategorikodu=m.AltKategorikodu ORDER BY k.ID) AS subcategoryName FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND {scope} AND {active} AND {type} ORDER BY categoryName,subcategoryName";
        var categories=await MaterialService.Read(q,ct);
        // Groups are filtered by @classType rather than by the type filter above, so the gallery
        // flag does not change which groups come back.
        q.CommandText=$"SELECT m.MalzemeId AS id,m.MalzemeSinifId AS parentId,m.Kodu AS code,m.Adi AS name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND {scope} AND {active} AND m.Turu=@classType ORDER BY m.Adi,m.MalzemeId";
        var groups=await MaterialService.Read(q,ct);return new{categories,groups};}
    internal async Task<(byte[] Bytes,string Mime)?> Picture(SqlConnection c,string company,int id,CancellationToken ct)
    { using var q=new SqlCommand("SELECT TOP(1) r.img1 FROM dbo.MalzemeResimleri r WHERE r.MalzemeId=@id AND (r.SirketKodu=@company OR r.SirketKodu IS NULL OR r.SirketKodu=N'') ORDER BY CASE WHEN r.SirketKodu=@company THEN 0 ELSE 1 END,r.ID",c){CommandTimeout=Settings.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@company",company);
        return DecodePicture(await q.ExecuteScalarAsync(ct));}
    internal async Task<(byte[] Bytes,string Mime)?> GalleryPicture(SqlConnection c,SqlTransaction t,string company,int id,CustomerAccess access,CancellationToken ct)
    { using var q=new SqlCommand{Connection=c,Transaction=t,CommandTimeout=Settings.CommandTimeoutSeconds};
        var scope=MaterialService.Scope(q,access,"m");q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@company",company);
        // OUTER APPLY keeps the material row even when it has no picture, so the access check
        // below still runs and a missing picture yields null.
        q.CommandText=$"SELECT m.YetkiKodu,m.BolumKodu,picture.img1 FROM dbo.Malzemeler m\r\nOUTER APPLY(SELECT TOP(1) r.img1 FROM dbo.MalzemeResimleri r\r\n    WHERE r.MalzemeId=m.MalzemeId AND {PictureCompany} ORDER BY {PictureOrder}) picture\r\nWHERE m.MalzemeId=@id AND m.SirketKodu=@company AND {scope} AND {"m.Turu BETWEEN 0 AND 10 AND m.Turu NOT IN(4,6)"}";
        // With SequentialAccess, columns must be read in order 0, 1, 2, which the code below does.
        using var reader=await q.ExecuteReaderAsync(CommandBehavior.SequentialAccess,ct);
        // A missing material row and an out-of-scope row both throw the same access-denied
        // exception, not null.
        if(!await reader.ReadAsync(ct)||!MaterialCardRules.InScope(access.Unrestricted,access.Codes,access.Departments,
            reader.IsDBNull(0)?null:reader.GetString(0),reader.IsDBNull(1)?null:reader.GetString(1)))throw new ErpAccessDeniedException();
        return DecodePicture(await reader.IsDBNullAsync(2,ct)?null:await reader.GetFieldValueAsync<byte[]>(2,ct));}
    /// <summary>
    /// The gallery page's video link, by its ID within the company; no material scope applies. Null when there is no row or
    /// the link is empty. dbo.MalzemeGaleriVideolari and its Link column are named nowhere else and written from the caller.
    /// </summary>
    internal async Task<string> GalleryVideo(SqlConnection c,SqlTransaction t,string company,int id,CancellationToken ct)
    { var rows=await SqlRowReader.Read(c,t,"SELECT TOP(1) Link FROM dbo.MalzemeGaleriVideolari WHERE ID=@id AND SirketKodu=@company",Settings.CommandTimeoutSeconds,ct,("@id",id),("@company",company));
        // Convert.ToString turns a DBNull link into an empty string, so a NULL column also yields
        // null here.
        return rows.Count==0||string.IsNullOrWhiteSpace(Convert.ToString(rows[0]["Link"]))?null:Convert.ToString(rows[0]["Link"]);}
    static (byte[] Bytes,string Mime)? DecodePicture(object value)
    { if(value is not byte[] bytes||bytes.LongLength<8)return null;
        var mime=MaterialFileRules.ImageMime(bytes);return mime is null?null:(bytes,mime);
    }
}
