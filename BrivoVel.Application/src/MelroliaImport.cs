/*
 * Turns a Melrolia JSON service response into MelroliaDocument records, either collection receipts
 * (mode 2) or invoices with item lines (modes 0 and 1). Parse walks the nested response, reads
 * each field through the lenient Text, Number and Date helpers, and builds one record per array
 * item. Missing fields usually become empty text, zero or a fallback date. Malformed numbers, bad
 * dates without a fallback and non-array lists throw ArgumentException.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Text.Json;
namespace BrivoVel.Application;
/// <summary>
/// Collection is true only for mode 2. Reference is the Sap value with a fixed prefix.
/// </summary>
public sealed record MelroliaDocument(string Id,int Mode,string Number,string DocumentNumber,string Sap,string Order,DateTime Date,DateTime Due,DateTime ListedDue,string Customer,string CustomerName,string Salesperson,string ListedSalesperson,string Description,decimal Total,int Type,string InvoiceType,DateTime Modified,string Currency,string Receipt,string Bank,string Check,string Receiver,MelroliaLine[] Lines){public bool Collection=>Mode==2;public string Reference=>"Melrolia"+Sap;}
public static class MelroliaImport{
 /// <summary>
 /// Returns an empty string when the element is not an object, the key is missing, or the value is
 /// JSON null.
 /// </summary>
 public static string Text(JsonElement e,string key){JsonElement v;return e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out v)&&v.ValueKind!=JsonValueKind.Null?v.ToString():"";}
 /// <summary>
 /// Empty text reads as 0. Parsing is invariant culture with exponents, thousands separators and a
 /// trailing sign allowed, so "1,250.5" gives 1250.5. Any other text throws.
 /// </summary>
 public static decimal Number(JsonElement e,string key){var s=Text(e,key);if(s==""){return 0;}if(decimal.TryParse(s,NumberStyles.Float|NumberStyles.AllowTrailingSign|NumberStyles.AllowThousands,CultureInfo.InvariantCulture,out var n)){return n;}throw new ArgumentException("Melrolia sayısal alanı geçersiz: "+key);}
 /// <summary>
 /// Returns default (Undefined) when nothing is found, so chained Child calls and Text keep going
 /// without throwing.
 /// </summary>
 static JsonElement Child(JsonElement e,string key){JsonElement v;return e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out v)?v:default;}
 /// <summary>
 /// Tries day.month.year forms in tr-TR first, then invariant round-trip parsing, then general
 /// tr-TR parsing. Empty or unparseable text uses the fallback if one is given, otherwise it
 /// throws.
 /// </summary>
 static DateTime Date(JsonElement e,string key,DateTime? fallback=null){var text=Text(e,key);var tr=CultureInfo.GetCultureInfo("tr-TR");if(DateTime.TryParseExact(text,new[]{"d.M.yyyy","d.M.yyyy H:mm","d.M.yyyy H:mm:ss"},tr,DateTimeStyles.AllowWhiteSpaces,out var exact)){return exact;}if(DateTime.TryParse(text,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var any)||DateTime.TryParse(text,CultureInfo.GetCultureInfo("tr-TR"),DateTimeStyles.None,out any)){return any;}if(fallback is not null){return fallback.Value;}throw new ArgumentException("Melrolia tarih alanı geçersiz: "+key);}
 /// <summary>
 /// Any code not listed maps to -1.
 /// </summary>
 public static int Payment(int method)=>method switch{11=>0,70=>6,1=>2,2=>3,3=>13,_=>-1};
 public static string TypeName(int type,bool collection)=>collection?type switch{0=>"Nakit Tahsilat",6=>"Kredi Kartı Tahsilat",2=>"Alınan Çek",3 or 4=>"Alınan Senet",13=>"Havale/Eft Tahsilat",_=>"Diğer"}:type switch{1=>"Mal Alım Faturası",6=>"Alım İade Faturası",8=>"Toptan Satış Faturası",3=>"Toptan Satış İade Faturası",9=>"Verilen Hizmet Faturası",4=>"Alınan Hizmet (F.F) Faturası",_=>"Bilinmiyor?"};
 /// <summary>
 /// Turns a discount amount into a percentage of quantity times the absolute price, capped at 100.
 /// For example, quantity 4 at price 25 with discount 15 gives 15. A discount of zero or less, or a
 /// gross of zero, gives 0.
 /// </summary>
 public static decimal Discount(MelroliaLine l){var gross=l.Quantity*Math.Abs(l.Price);return l.Discount>0&&gross!=0?Math.Min(100,l.Discount/gross*100):0;}
 /// <summary>
 /// Checks the mode and a status of 200 before reading any data.
 /// </summary>
 public static List<MelroliaDocument> Parse(JsonElement root,int mode,string dayKey){if(mode<0||mode>2){throw new ArgumentException("Melrolia aktarım türü geçersiz.");}if(Number(root,"status")!=200){throw new ArgumentException("Melrolia servisi başarısız yanıt döndürdü.");}
  // A missing list means no records. A list that is present but not an array throws.
  var holder=Child(Child(Child(Child(root,"data"),"data"),mode==2?"EtReceivables":"EtInvoice"),"item");if(holder.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null){return [];}if(holder.ValueKind!=JsonValueKind.Array){throw new ArgumentException("Melrolia yanıtının kayıt listesi geçersiz.");}
  // The row counter is shared by both branches, so Ids run dayKey:0, dayKey:1 and so on.
  var documents=new List<MelroliaDocument>();int row=0;
  foreach(var item in holder.EnumerateArray()){string S(string key)=>Text(item,key);decimal N(string key)=>Number(item,key);
   // InvoiceDate has no fallback and throws when it cannot be read. Baseline falls back to it. The
   // PaymentMethod cast drops any fraction before mapping.
   if(mode==2){var modified=Date(item,"InvoiceDate");documents.Add(new(dayKey+":"+row++,mode,S("DocumentNo"),S("ReceiptNo"),S("DocumentNo"),"",modified,Date(item,"Baseline",modified),Date(item,"Baseline",modified),S("CustomerNo"),"",S("SalesAgentNo"),S("SalesAgentNo"),S("ItemText"),N("Amount"),Payment((int)N("PaymentMethod")),"",modified,"",S("ReceiptNo"),S("Bank"),S("BillOfExchangeNo"),S("ReceiverNo"),[]));continue;}
   // Any mode other than 1 here is 0 and is read as a sale.
   var h=Child(item,"InvoiceHeader");var purchase=mode==1;var modified2=Date(h,purchase?"CreatedTime":"BillingDate");var due=Date(h,"ExpiryDate",modified2);string H(string key)=>Text(h,key);
   var items=Child(Child(item,"InvoiceItems"),"item");if(items.ValueKind!=JsonValueKind.Array){throw new ArgumentException("Melrolia fatura kalem listesi geçersiz.");}
   // Sale quantities must be whole numbers. Stored prices are always non-negative.
   var lines=items.EnumerateArray().Select(l=>{var q=Number(l,"OrderQuantity");if(!purchase&&q!=Math.Truncate(q)){throw new ArgumentException("Melrolia satış miktarı kaynak sözleşmesinde tam sayı olmalıdır.");}return new MelroliaLine(Text(l,"MaterialNo"),Text(l,"MaterialText"),Text(l,purchase?"PoUnit":"SalesUnit"),Text(l,purchase?"StgeLoc":"StorageLocation"),q,Math.Abs(Number(l,"Price")),Number(l,"VAT_RATE"),Number(l,"Discount"),Number(l,"NetPrice"),Number(l,"Vat"),Number(l,"TotalPrice"),Text(l,"Currency"),Text(l,purchase?"PoDocItem":"SalesDocItem"));}).ToArray();
   // Purchases take Due from the document date and keep the expiry date only in ListedDue. The
   // invoice and e-document numbers swap places between purchases and sales.
   documents.Add(new(dayKey+":"+row++,mode,H(purchase?"EDocumentNo":"InvoiceNo"),H(purchase?"InvoiceNo":"EDocumentNo"),H(purchase?"InvoiceNo":"SapInvoiceNo"),H("OrderNo"),modified2,purchase?modified2:due,due,H(purchase?"VendorNo":"CustomerNo"),purchase?"":H("CustomerName"),H(purchase?"VendorNo":"SalesAgentNo"),H(purchase?"PartnerNo":"SalesAgentNo"),H(purchase?"DriverName":"Description"),lines.Sum(l=>l.Total),(int)Number(h,"InvoiceType"),purchase?"1":H("EInvoiceType"),Date(h,"CreatedTime",modified2),"","","","","",lines));
  }return documents;}
}
