/*
 * Builds the material card for one id: a negative id is rejected, id 0 yields an empty new card,
 * and demo mode answers from sample rows without the database. Otherwise it opens a company
 * connection, reads the table schema and the row, marks fields read-only unless listed editable,
 * adds some schema columns the catalog lacks, reshapes fields by service type, and loads
 * presentation values plus edit and price rights.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed partial class MaterialService{
    public async Task<object?> Get(int id,CancellationToken ct){
        if(id<0)throw new ArgumentException("Malzeme kimliği geçersiz.");
        if(Demo) {var demoValues=id==0?new Dictionary<string,object?>():DemoRows().SingleOrDefault(row=>Convert.ToInt32(row["id"])==id)??throw new CardRuleException("Örnek kart bulunamadı.",404);return Card(id,demoValues,catalog.Data.Fields,false,true,[],null,false);}
        var access=await Access(ct);using var connection=db.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        var schema=await Schema(connection,null,"Malzemeler",ct);
        var values=id==0?new Dictionary<string,object?>():await Row(connection,null,id,access,false,ct);
        var fields=catalog.Data.Fields.Select(f=>f with{ReadOnly=!MaterialCardRules.Editable.Contains(f.Key)}).ToList();
        // A column is added only when the table has it and no field uses its key; user and
        // timestamp columns go to the "Diğer" group.
        foreach(var key in new[]{"Turu","Aktif","YetkiKodu","BayiClientId","EkleyenKullaniciAdiSoyadi","EklemeZamani","DuzeltenKullaniciAdiSoyadi","DuzeltmeZamani"}){if(schema.TryGetValue(key,out var column)&&!fields.Any(f=>f.Key==key))fields.Add(new(key,key=="Turu"?"Malzeme Türü":key=="BayiClientId"?"Bayi":key,key.Contains("Kullanici")||key.EndsWith("Zamani")?"Diğer":"Genel",Kind(column.Type),!MaterialCardRules.Editable.Contains(key),"text",null,false));}
        var isService=MaterialPresentation.IsService(Convert.ToInt32(values.GetValueOrDefault("Turu")??0));
        // Price permissions are queried only when editing is allowed; otherwise both are false.
        var labels=await new SqlMaterialPresentationReader(db, settings).Labels(ct);fields=[.. MaterialPresentation.Fields(fields.ToArray(), isService, labels)];var presentationValues=await new SqlMaterialCardPresentationReader(settings).Read(connection,db.SirketNo,values,fields,access,ct);bool canEdit=id>0&&await CanEdit(ct);var pricePermissions=canEdit?await PricePermissions(ct):(Product:false,Sales:false);return Card(id,values,fields.ToArray(),canEdit,false,fields.Where(f=>presentationValues.ContainsKey(f.Key)).Select(f=>f.Key).ToArray(),presentationValues,pricePermissions.Product||pricePermissions.Sales);}
}
