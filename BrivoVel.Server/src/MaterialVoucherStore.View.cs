/*
 * Builds the read model that opens a material voucher for a new entry, an edit, an inspection or a
 * copy. All database reads happen inside one serializable transaction. These include the stored
 * snapshot, the departments, the warehouses, numbering, lookup labels, serials and currencies, and
 * the transaction is also stored on the instance for the label lookups. After commit, price fields
 * can be stripped and the header is cut to a fixed column list before the anonymous result is
 * returned.
 */
using System.Data;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
sealed partial class MaterialVoucherStore
{
 /// <summary>
 /// Grid column fields removed from the returned column list when the HidePrices policy is on.
 /// </summary>
 static readonly HashSet<string> HiddenPriceColumns=["BrmFiyati","Brut","DovizBirimFiyat","DovizGenelTutar"];
 /// <summary>
 /// Id 0 means a new voucher. Copy and inspect both need an existing id, and a copy returns id 0
 /// with empty versions so that saving creates a new document.
 /// </summary>
 internal async Task<object> View(int id,int type,bool inspect,bool copy,CancellationToken ct)
 { MaterialVoucherRules.Mode(type);
  if(id<0||(copy&&id==0)||(inspect&&id==0))throw new ArgumentException("Fiş açılış modu geçersiz.");
  using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // A new voucher gets a blank number and status 0. Its date is the working date, or now if none
  // is set. Its hidden-document default is enabled for admins or when the GizliBelgeKullanimi
  // policy allows it.
  var item=id>0?await Snapshot(id,transaction,ct):null;var header=item?.Header??new(){{"Turu",type},{"No",""},{"Tarih",workingDate??DateTime.Now},{"Durumu",0},{"GizliBelge",DocumentVisibilityRules.Default(context.Admin||B(policy,"GizliBelgeKullanimi"),B(policy,"GizliBelgeYapisiFiiliGercekSeklindeOlsun"),B(policy,"GizliBelgeOndeger"))}};
   // For a stored voucher the stored type wins over the requested one.
   if(item is not null)type=I(header,"Turu");
   // The editability check runs only when an existing voucher is opened for editing. Inspect and
   // copy skip it.
   if(!inspect&&!copy&&item is not null)MaterialVoucherRules.DemandEditable(context.Admin,B(header,"MaliyetHesaplandıKapandi"),I(header,"YemDusumId"));
   var departments=await Rows(transaction,"SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",ct,("@company",context.Company));
   // Restricted users see only departments in their access list. The new-voucher default below
   // therefore comes from this filtered list.
   if(!context.Access.Unrestricted)departments=departments.Where(d=>context.Access.Departments.Contains(S(d,"id"))).ToList();
   var warehouses=await Rows(transaction,"SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",ct,("@company",context.Company));
   // The source warehouse prefers the policy's DefaultWarehouseId and falls back to the first
   // warehouse. The target warehouse is always the first one.
   if(item is null){header["BolumKodu"]=departments.FirstOrDefault()?.GetValueOrDefault("id");header["AmbarId"]=(warehouses.FirstOrDefault(w=>w.GetValueOrDefault("id").Equals(policy.GetValueOrDefault("DefaultWarehouseId")))??warehouses.FirstOrDefault())?.GetValueOrDefault("id");header["HedefAmbarId"]=warehouses.FirstOrDefault()?.GetValueOrDefault("id");}
   ErpNumberOption? number=null;
   // The copy works on a new dictionary so the snapshot header stays unchanged. The number and
   // template are cleared and only set again if a template preview succeeds.
   if(copy){header=new Dictionary<string,object?>(header);header["No"]="";int template=I(header,"DinamikNumaraSablonuId");header["DinamikNumaraSablonuId"]=0;
    if(template>0&&!B(policy,"DinamikNumaraSablonuKopyalamaliArttirimDevreDisi"))
    {
        // E-waybill vouchers read numbering as kind 16 with subtype 10. Others use kind 1 with the
        // voucher type.
        var options=await ErpNumbering.Read(this.connection,transaction,new(context.Company, context.UserId, S(header,"BolumKodu"),B(header,"Eirsaliye")?16:1,B(header,"Eirsaliye")?10:type),ct,false);
        // If the source template is not among the user's options, the copy is refused rather than
        // left unnumbered.
        number=options.SingleOrDefault(o=>o.Id==template)??throw new ErpAccessDeniedException();
        header["No"]=number.Preview;header["DinamikNumaraSablonuId"]=number.Id;
   }
   }
   // Label reads the transaction from this field, so it must be set before the lookups below.
   var lines=new List<object>();this.transaction=transaction;
   var fields=new List<object>();
   // Customer, carrier and driver fields are visible only for transfer-mode types.
   foreach(var (key,accessor,table,field) in MaterialVoucherLookups.Header){var value=I(header,accessor);string? raw=await Label(table,value,ct);fields.Add(new{key,field,table,value,label=raw,visible=MaterialVoucherRules.Mode(type).Transfer||key is not("CustomerId"or"CarrierId"or"DriverId")});}
   // Sub-rows marked AmbarFisAltSatiri are not returned as lines.
   foreach(var row in item?.Lines.Where(l=>!B(l,"AmbarFisAltSatiri"))??[])
   { var material=await this.Material(I(row,"MalzemeId"),transaction,ct);var lot=item!.Lots.SingleOrDefault(l=>I(l,"ID")==I(row,"LotId"));string serial="";
 // Each serial is shown as code and serial number joined by " · ", with empty parts dropped.
 // Serials are joined by ", ". For example, code A1 with an empty serial gives "A1". Copies carry
 // no serials.
 if(!copy&&item.Serials.Any(s=>I(s,"BelgeDetayId")==I(row,"ID")))serial=string.Join(", ",(await Rows(transaction,"SELECT s.Kodu,s.SeriNo FROM dbo.TeknikServisMalzemeler s WHERE s.SirketKodu=@company AND s.MalzemeId=@material AND EXISTS(SELECT 1 FROM dbo.BelgeDetaySeriler b WHERE b.BelgeDetayId=@detail AND b.BelgeId=@document AND b.Turu=@type AND b.MalzemeSeriId=s.Id AND b.SirketKodu=@company) ORDER BY s.Id",ct,("@company",context.Company),("@material",I(row,"MalzemeId")),("@detail",I(row,"ID")),("@document",id),("@type",I(row,"Turu")))).Select(s=>string.Join(" · ",new[]{S(s,"Kodu"),S(s,"SeriNo")}.Where(v=>v!=""))));
   var dimensions=new Dictionary<string,string?>{{"ProjeId",await Label("projects",I(row,"ProjeId"),ct)},{"IthalatFisiId",await Label("imports",I(row,"IthalatFisiId"),ct)},{"DepoAdresUrunYeriId",await Label("locations",I(row,"DepoAdresUrunYeriId"),ct)},{"DepoAdresUrunYeriIdKarsi",await Label("locations",I(row,"DepoAdresUrunYeriIdKarsi"),ct)}};
 // Copies of types 21, 26 and 90 drop the lot, matching lotId 0 below. Certificate and batch still
 // come from the lot.
 dimensions.Add("LotId",lot==null||(copy&&type is 21 or 26 or 90)?"":S(lot,"LOTNO"));
        dimensions.Add("TeknikServisMalzemeId",serial);
        // The selected serial ids are distinct per line and empty on copy.
        int[] dimensionValues=copy?[]:[.. item.Serials.Where(s=>I(s,"BelgeDetayId")==I(row,"ID")).Select(s=>I(s,"MalzemeSeriId")).Distinct()];
        var dimensionSlot=MaterialVoucherEditing.DimensionFields.Where(row.ContainsKey).ToDictionary(k=>k,k=>S(row,k));
        var units=InvoiceUnits.Read(material);

        // On copy, the line id is 0, and matched, version and sourceId point back to the source
        // voucher and row. A currency type of 0 is returned as 1.
        lines.Add(new{
dimensions=dimensions,
id=copy?0:I(row,"ID"),
materialId=I(row,"MalzemeId"),
code=S(material,"Kodu"),
name=S(material,"Adi"),
quantity=DecimalText(N(row,"Miktar")),
primaryQuantity=DecimalText(N(row,"AnaMiktari")),
gross=DecimalText(N(row,"Brut")),
currencyTotal=DecimalText(N(row,"DovizGenelTutar")),
unitSequence=I(row,"BrmSira"),
unitMultiplier=DecimalText(N(row,"BrmCarpani")),
unit=S(row,"Brm"),
matched=copy?id:0,
version=copy?item.Version:"",
sourceId=copy?I(row,"ID"):0,
unitPrice=DecimalText(N(row,"BrmFiyati")),
currencyId=I(row,"DovizTuru")==0?1:I(row,"DovizTuru"),
currencyRate=DecimalText(N(row,"DovizKuru")),
currencyPrice=DecimalText(N(row,"DovizBirimFiyat")),
source="local",
description=S(row,"Aciklama"),
projectId=I(row,"ProjeId"),
locationId=I(row,"DepoAdresUrunYeriId"),
counterLocationId=I(row,"DepoAdresUrunYeriIdKarsi"),
importId=I(row,"IthalatFisiId"),
lotId=copy&&type is 21 or 26 or 90?0:I(row,"LotId"),
certificate=lot==null?"":S(lot,"SertifikaNo"),
certificateDate=lot==null?null:lot.GetValueOrDefault("SertifikaTarihi"),
batch=lot==null?"":S(lot,"URETIMPARTINO"),
expiry=row.GetValueOrDefault("SktTarihi"),
supplierLot=S(row,"TedarikciLotNo"),
dimensionValues=dimensionValues,
dimensionSlot=dimensionSlot,
units=units
});
   }
   // Only these header keys reach the result. Other snapshot columns are dropped at the return.
   var headerFields="Id,Turu,Tarih,No,BelgeNo,Ozelkod,Aciklama,GizliAciklama,BolumKodu,AmbarId,HedefAmbarId,Durumu,GizliBelge,CariId,PersonelId,MakineId,AntrepoTransferi,AntrepoTransferTakipId,Eirsaliye,TasiyiciFirmaId,TasiciPersonelId,DinamikNumaraSablonuId,UretimId,MaliyetHesaplandıKapandi,YemDusumId,Muhasebelesti,MuhasebeFisId,Tutar,MiktarBrutKg,MiktarNetKg,MiktarHacimDs".Split(',');
   // Currency defaults use the purchases setting at the header date, so a copy uses the source
   // voucher's date.
   var currency=await DocumentCurrencyDefaults.Read(this.connection,transaction,context.Company,policy,"purchases",Convert.ToDateTime(header["Tarih"]),timeout,ct,null);
   var currencies=await Rows(transaction,"SELECT DovizTuru id,MerkezBankasıKodu name FROM dbo.Dovizturleri ORDER BY DovizTuru",ct);
   object serializedHeader;
   // The commit comes after the last query. The remaining work only reshapes data in memory.
   await transaction.CommitAsync(ct);
   // When prices are hidden, each line is serialized to JSON and rebuilt without its four price
   // properties.
   var hidden=B(policy,"HidePrices");serializedHeader=hidden?lines.Select(l=>JsonSerializer.SerializeToElement(l).EnumerateObject().Where(p=>p.Name is not("unitPrice"or"currencyPrice"or"gross"or"currencyTotal")).ToDictionary(p=>p.Name,p=>(object?)p.Value)).ToArray():lines;
   // Decimal header values are formatted with DecimalText. The production flag is set only for a
   // non-copy linked to a production id.
   return new{id=copy?0:id,type,scope=context.Scope,number=item==null?"":S(item.Header,"No"),fields,version=copy?"":item?.Version??"",header=header.Where(p=>headerFields.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value is decimal d?DecimalText(d):p.Value),lines=serializedHeader,departments,warehouses,currencies,currency,numbering=number,showPrices=!hidden,columns=MaterialVoucherCatalog.lines.Where(c=>!hidden||!HiddenPriceColumns.Contains(c.field)),hiddenDocuments=context.Admin||B(policy,"GizliBelgeKullanimi"),hiddenDocumentsActual=B(policy,"GizliBelgeYapisiFiiliGercekSeklindeOlsun"),production=I(header,"UretimId")>0&&!copy,inspect,copy,locked=false};
 }
}
