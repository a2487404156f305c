/*
 * Builds a purchase-invoice edit input for one item of an incoming batch. It downloads the
 * incoming file and reads its detail. It then checks the version and requires exactly one matched
 * customer. Each document line must map to a single ERP material and unit. Those mappings go to
 * PrepareIncoming, whose header and lines are converted into an InvoiceEditInput. Any mismatch
 * along the way throws CardRuleException with status 409.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class InvoiceEditorService {
  async Task<InvoiceEditInput> BuildIncomingInput(IncomingBatchItem item, IncomingBatchInput batch, CancellationToken ct) {
    var incoming = Incoming(); await incoming.Download(new IncomingFileInput(item.Id,false), ct); var sales = J(await incoming.Detail(item.Id, ct, true, false));
    // The item is rejected when the detail's version differs from the version the batch listed. It
    // is also rejected when zero or several customers are returned.
    if(sales.GetProperty("version").GetString()!=item.Version) throw new CardRuleException("Fatura dosyası veya durumu değişmiş; listeyi yenileyin.",409); var target=sales.GetProperty("customers").EnumerateArray().ToArray(); if(target.Length!=1) throw new CardRuleException("Toplu kayıt için VKN/TCK ile tek ve yetkili cari eşleşmelidir.",409); var customer=target[0].GetProperty("id").GetInt32();
    // Only mappings for that one customer whose source is "erp-effective" are candidates for line
    // matching.
    var mappings=sales.GetProperty("matches").EnumerateArray().Where(x=>x.GetProperty("customerId").GetInt32()==customer && x.GetProperty("source").GetString()=="erp-effective").ToArray(); var lines=new List<IncomingLineMapping>();
    // A line with a blank code never matches, so it always throws. Units are compared through
    // UnitKey, and exactly one unit must match; that unit's sequence goes into the mapping.
    foreach(var line in sales.GetProperty("document").GetProperty("lines").EnumerateArray()){ var code=line.GetProperty("code").GetString(); var found=mappings.Where(x=>!string.IsNullOrWhiteSpace(code) && x.GetProperty("code").GetString()==code).ToArray(); if(found.Length!=1) throw new CardRuleException("Tedarikçi ürün kodunun tek ERP eşleştirmesi yok: "+code,409); var material=found[0].GetProperty("material"); var units=material.GetProperty("units").EnumerateArray().Where(u=>UnitKey(u.GetProperty("name").GetString())==UnitKey(line.GetProperty("unit").GetString())).ToArray(); if(units.Length!=1) throw new CardRuleException("UBL birimi tek ERP birimiyle eşleşmiyor: "+code,409); lines.Add(new(material.GetProperty("id").GetInt32(),units[0].GetProperty("sequence").GetInt32()));}
    var prepared=J(await PrepareIncoming(new IncomingPrepareInput(item.Id,item.Version,customer,batch.Type,lines.ToArray(),batch.Archive,false),ct)); var header=prepared.GetProperty("header");
    string S(string name)=>header.GetProperty(name).GetString()??""; int I(string name)=>header.GetProperty(name).GetInt32();
    // Dec treats a missing or null property as 0 and parses string values with invariant culture.
    // For example, "12.5" yields 12.5m whatever the server locale.
    static decimal Dec(System.Text.Json.JsonElement row,string name)=>row.TryGetProperty(name,out var v)&&v.ValueKind!=System.Text.Json.JsonValueKind.Null?(v.ValueKind==System.Text.Json.JsonValueKind.String?decimal.Parse(v.GetString()!,System.Globalization.CultureInfo.InvariantCulture):v.GetDecimal()):0m;
    // Each prepared row becomes a line with id 0, and its six discounts come from Isk1 through
    // Isk6. An extra tax is attached only when EkVergiKodu is non-empty. MalzemeId and BrmSira
    // pass through Dec and are cast to int, dropping any fraction.
    var rows=prepared.GetProperty("lines").EnumerateArray().Select(row=>new InvoiceLineInput(0,(int)Dec(row,"MalzemeId"),row.GetProperty("Brm").GetString()!,Dec(row,"Miktar"),Dec(row,"BrmFiyati"),Dec(row,"KdvOran"),Enumerable.Range(1,6).Select(i=>Dec(row,"Isk"+i)).ToArray(),row.TryGetProperty("Aciklama",out var d)?d.GetString()??"":"",(int)Dec(row,"BrmSira"),Dec(row,"BrmCarpani"),new InvoiceLineExtra(0,0,0,row.TryGetProperty("TevkifatKodu",out var e)?e.GetString()??"":"",Dec(row,"TevfikatPay"),Dec(row,"TevfikatPayda"),"","","","","",row.TryGetProperty("OzelMusteriKodu",out var g)?g.GetString()??"":"","","",0,null,false,null),null,row.TryGetProperty("EkVergiKodu",out var x)&&!string.IsNullOrEmpty(x.GetString())?new InvoiceExtraTax(x.GetString()!,Dec(row,"EkVergiOrani"),Dec(row,"EkVergiTutari"),0m,false):null,0,null,null,null,null,null,null,null,null)).ToArray();
    // The input targets "purchases" and carries an IncomingInvoiceReference with the item id,
    // version and archive flag.
    return new InvoiceEditInput("purchases",0,"",batch.Type,S("No"),header.GetProperty("Tarih").GetDateTime(),customer,S("BolumKodu"),I("AmbarId"),I("PlasiyerId"),header.GetProperty("Vade").GetDateTime(),S("Aciklama"),"",S("BelgeNo"),S("Ozelkod"),"",0m,false,rows,prepared.GetProperty("scope").GetString(),"manual",0,batch.WithholdingConfirmed,batch.AccountingConfirmed,false,null,false,null,false,false,null,null,new IncomingInvoiceReference(item.Id,item.Version,batch.Archive,"stock"),null,null,null,null,null,true,null,null,null,null,null);}
}
