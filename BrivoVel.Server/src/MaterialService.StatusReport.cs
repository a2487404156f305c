/*
 * Builds a status report for one material in one of four modes. Snapshot validates the request,
 * checks mode-specific permissions and loads the material row. It then works out price masking and
 * a day-end cutoff, and has SqlMaterialContextStatusStore produce the tables. For "locations",
 * material code and name columns are added before an anonymous result is returned.
 */
using BrivoVel.Contracts; using Microsoft.Data.SqlClient;using BrivoVel.Application; using System.Globalization;using System.Security.Cryptography; using System.Text;
namespace BrivoVel.Server;
internal sealed partial class MaterialService{public async Task<object> Snapshot(int id,string mode,int? year,CancellationToken ct){if(id<=0||mode is not("status" or "variants" or "locations" or "warehouses")||year is<1753 or>9998)throw new ArgumentException("Malzeme durum raporu seçimi geçersiz.");if(Demo)throw new CardRuleException("Malzeme durum raporları gerçek şirket bağlantısı gerektirir.",409);var access=await Access(ct);
if(mode=="warehouses"&&!await CanEditRelated("warehouses",ct))throw new ErpAccessDeniedException();
if(mode=="variants"&&!await identities.CustomerPermission(erp.AktifKullanici,"Oku",ct))throw new ErpAccessDeniedException();
using var ctx=erp.SirketBaglantisiOlustur();await ctx.OpenAsync(ct);var row=await Row(ctx,null,id,access,false,ct);
var materialLevel=false;
// Admins are never masked. For anyone else, the flag comes from exactly one user row in the system
// database; zero or several rows deny access, and a non-bool value counts as unmasked.
if(!erp.AktifKullanici.Admin){using var connection=erp.SistemBaglantisiOlustur();await connection.OpenAsync(ct);var rows=await SqlRowReader.Read(connection,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user",options.CommandTimeoutSeconds,ct,("@user",(object)erp.AktifKullanici.Id));if(rows.Count!=1)throw new ErpAccessDeniedException();materialLevel=rows[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool b&&b;}
// Cutoff is the last second of today in Turkey time; e.g. 22:30 UTC on 1 March becomes 2 March
// 23:59:59.
var asOf=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time").Date.AddHours(23).AddMinutes(59).AddSeconds(59);
// Year falls back to the active period, then the cutoff's year. An overflow becomes a 409 rather
// than partial tables.
var selectedYear=year??erp.AktifDonem??asOf.Year;MaterialStatusTable[] tables;try{tables=await new SqlMaterialContextStatusStore(options).Read(ctx,erp.SirketNo,access,id,erp.BolumNo,mode,selectedYear,asOf,materialLevel,ct);}catch(OverflowException){throw new CardRuleException("Malzeme durum hesabı sayısal sınırları aşıyor; kısmi sonuç üretilmedi.",409);}
if(mode=="locations")
{foreach(var item in tables[0].Items){item["MalzemeKodu"]=row["Kodu"];item["Malzeme"]=row["Adi"];}
// The two material columns are placed ahead of the store's own columns.
tables[0]=tables[0] with{Columns=[new MaterialColumn("MalzemeKodu","Malzeme Kodu",170,true,"text",false),new MaterialColumn("Malzeme","Malzeme",240,true,"text",false),..tables[0].Columns]};}
// "variants" and "locations" share the final warning text.
return new{Material=new{Id=id,Kodu=row["Kodu"],Adi=row["Adi"]},Fingerprint=MaterialCardRules.Fingerprint(Strings(row)),Mode=mode,Year=selectedYear,AsOf=DateOnly.FromDateTime(asOf),Tables=tables,MaterialPriceMasked=materialLevel,Warning=mode=="status"?"Ambar değerleri bugünün sonu ve aktif bölüm için hesaplanır. Aylık toplamlar seçili yıla aittir.":mode=="warehouses"?"Ambar seçerek parametrelerini düzenleyin. Henüz parametresi olmayan ambarlar sıfır varsayılanlarıyla gösterilir.":"Şirket ve yetkili bölüm kapsamındaki tüm hareketler.",Demo=false};}

}
