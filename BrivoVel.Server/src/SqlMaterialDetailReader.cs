/*
 * Builds one 100-row page of a material's prices or barcodes for a detail grid. Columns come from
 * the catalog's grid definitions. A count query and a paged query share the same filter and join.
 * Each row gets derived display fields, is projected onto the grid columns plus an id, and is
 * returned in an anonymous result with paging data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class SqlMaterialDetailReader(ErpDatabaseSettings settings, MaterialCatalog catalog)
{
    /// <summary>
    /// Only kind "prices" reads prices; any other value reads barcodes. Page is 1-based: page 3
    /// gives offset 200.
    /// </summary>
    internal async Task<object> Read(SqlConnection c, string company, int id, string kind,int page,bool activeOnly,
        Dictionary<string,object?>material,CancellationToken ct)
    {
        var price=kind=="prices";
        // Fields ending in "Tarihi" are shown as dates, and ID, BirimSira and Oncelik are marked
        // as integers.
        var table=price?"Fiyatlar":"MalzemeBarkodlari";var columns=catalog.Data.RelatedGrids[price?"gridViewFiyatlar":"gridViewBarkod"].Select(x=>x with{
            Format=x.Field.EndsWith("Tarihi")?"date":x.Format,
            Integer=x.Field is "ID"or"BirimSira"or"Oncelik"}).ToArray();
        // activeOnly affects prices only. The inner currency join drops prices with an unknown
        // currency from both count and page.
        var scope="f.MalzemeId=@id AND f.SirketKodu=@company"+(price&&activeOnly?" AND f.Aktif=1":"");var join=price?" JOIN dbo.Dovizturleri d ON d.DovizTuru=f.DovizTuru":"";
        var total=(await SqlRowReader.Read(c,null,$"SELECT COUNT_BIG(*) AS total FROM dbo.[{table}] f{join} WHERE {scope}",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",company)))[0]["total"];
        var rows=await SqlRowReader.Read(c,null,$"SELECT f.*{(price?",d.[MerkezBankasıKodu] AS CurrencyCode":"")} FROM dbo.[{table}] f{join} WHERE {scope} ORDER BY f.ID OFFSET @offset ROWS FETCH NEXT 100 ROWS ONLY",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",company),("@offset",(page-1)*100));
        // A missing VAT rate on the material counts as 0.
        var vat=Convert.ToDecimal(material.GetValueOrDefault("Kdv")??0);var buyingVat=Convert.ToDecimal(material.GetValueOrDefault("AlisKdv")??0);var sent=new List<Dictionary<string,object?>>();
        foreach(var row in rows){
            if(price){
                // A missing Turu becomes -1, which gets an empty label.
                var serial=Convert.ToInt32(row.GetValueOrDefault("Turu")??-1);
                row["Turum"]=serial==0?"Satış (Sales)":serial==1?"Alış(Buying)":serial==2?"Tanımlı Maliyet(Cost)":"";
                // KdvDahil counts only when it is boolean true. A null Fiyat is passed on as null.
                row["FiyatYeni"]=MaterialCardCalculations.Price(row.GetValueOrDefault("Fiyat") is null ? null : Convert.ToDecimal(row.GetValueOrDefault("Fiyat")),object.Equals(row.GetValueOrDefault("KdvDahil"),true),serial,vat,buyingVat);
                // DovizTuru is replaced by the central bank code from the join, and a null
                // warehouse shows as "*".
                row["DovizTuru"]=row.GetValueOrDefault("CurrencyCode");row["AmbarKodu"]=row.GetValueOrDefault("AmbarKodu")??"*";
            }else{
                // A null barcode price counts as 0.
                var price2=Convert.ToDecimal(row.GetValueOrDefault("Fiyat")??0);row["SFiyat"]=price2;row["SFiyatD"]=MaterialCardCalculations.BarcodePriceIncludingVat(price2,vat);
            }
            // Only catalog grid fields are sent, so derived values appear only if the grid lists
            // them.
            var map=columns.ToDictionary(x=>x.Field,x=>row.GetValueOrDefault(x.Field));map["id"]=row["ID"];sent.Add(map);
        }
        return new {tableName=price?"Fiyatlar":"Barkodlar",rows=sent,total,columns,editable=true,page,size=100};
    }
}
