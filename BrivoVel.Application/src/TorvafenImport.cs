/*
 * Turns Torvafen JSON into TorvafenDocument values, either as a collection receipt or as a sales
 * invoice with lines. Text and Number read single fields. Missing or null values become "" or 0,
 * and numbers that cannot be parsed throw. Payment maps free-text payment methods to numeric types
 * that PaymentName can show. Parse returns null for receipts it skips and throws when the document
 * date is invalid.
 */
using System.Globalization;
using System.Text.Json;
namespace BrivoVel.Application;
/// <summary>
/// Parsing of Torvafen sales invoice and receipt payloads.
/// </summary>
public static class TorvafenImport
{
 /// <summary>
 /// Other value kinds go through JsonElement.ToString, which gives a string's value or a number's
 /// raw text.
 /// </summary>
 public static string Text(JsonElement e,string key)=>
 e.TryGetProperty(key,out var v)&&v.ValueKind!=JsonValueKind.Null?v.ToString():"";
 public static decimal Number(JsonElement e,string key)
 {
  if(!e.TryGetProperty(key,out var v)||v.ValueKind==JsonValueKind.Null)return 0;
  // Quoted numbers parse too. The invariant culture allows no thousands separators, so "12,5"
  // throws.
  return decimal.TryParse(Text(e,key),NumberStyles.Float,CultureInfo.InvariantCulture,out var n)?n:throw new ArgumentException("Torvafen sayısal alanı geçersiz: "+key);
 }
 /// <summary>
 /// A missing or unparseable date yields the fallback instead of throwing.
 /// </summary>
 static DateTime Date(JsonElement e,string key,DateTime fallback)=>
  DateTime.TryParse(Text(e,key),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var d)?d:fallback;
 public static int Payment(string value)
 {
  var v=value.Trim().ToLowerInvariant();
  // The exact "banktransfer" test runs before the "transfer" substring test, so only the spaced
  // "bank transfer" maps to 13. "Visa Card" gives 6, and unmatched text gives -1.
  return v=="banktransfer"?-1:
   v is "cash"or "nakit"?0:
   v=="creditcard"||new[] {"credit","card","visa"}.Any(v.Contains)?6:
   new[] {"havale","eft","transfer","wire"}.Any(v.Contains)?13:
   new[] {"check","cheque","cek"}.Any(v.Contains)?2:
   new[] {"senet","promissory"}.Any(v.Contains)?4:-1;
 }
 /// <summary>
 /// -1 and any other unlisted type fall to "Bilinmiyor!".
 /// </summary>
 public static string PaymentName(int type)=>type switch {0=>"Nakit Tahsilat",6=>"Kredi Kartı Tahsilat",2=>"Alınan Çek",4=>"Alınan Senet",13=>"Havale/Eft Tahsilat",_=>"Bilinmiyor!"};
 /// <summary>Converts the line discount amount into a percent of the gross line value, capped at 100.</summary>
 public static decimal Discount(TorvafenLine l)
 {
  var gross=l.Quantity*l.Price;
  // Quantity 2, price 50 and discount 10 give 10/100*100 = 10 percent. A discount of 150 is capped
  // at 100.
  return l.Discount>0&&gross!=0?Math.Min(100,l.Discount/gross*100):0;
 }
 public static TorvafenDocument? Parse(JsonElement e,bool collection,DateTime start,DateTime end)
 {
  string S(string n)=>Text(e,n);decimal N(string o)=>Number(e,o);
  var docDate=Date(e,collection?"transactionDate":"invoiceDate",DateTime.MinValue);
  // DateTime.MinValue marks an unparseable date, so such documents are rejected.
  if(docDate==DateTime.MinValue)throw new ArgumentException("Torvafen belge tarihi geçersiz.");
  // The last-modified date falls back to the created date, then to the document date.
  var modified=Date(e,"lastModifiedDate",Date(e,"createdDate",docDate));
  if(collection)
  {
   if(!new[] {"Receipt","CustomerReceipt"}.Contains(S("transactionType").Trim(),StringComparer.OrdinalIgnoreCase)||S("paymentMethod").Trim().Equals("BankTransfer",StringComparison.OrdinalIgnoreCase))return null; // only receipts; bank transfers are skipped
   // Keep the receipt when either the transaction date or the last modification falls in the range.
   if(!(docDate.Date>=start.Date&&docDate.Date<=end.Date||modified.Date>=start.Date&&modified.Date<=end.Date))return null;
   // The id falls back to the reference number, and the receipt is skipped when both are blank.
   var objId=string.IsNullOrWhiteSpace(S("id"))?S("referenceNumber"):S("id");
   if(string.IsNullOrWhiteSpace(objId))return null;
   // The source key is "Torvafen" plus the id. When the account number is blank the bank branch is
   // used, and receipts carry no lines.
   return new TorvafenDocument(objId,true,S("referenceNumber"),S("referenceNumber"),"Torvafen"+objId,docDate,
    Date(e,"dueDate",docDate),S("customerErpCode"),"","","",S("description"),N("amount"),Payment(S("paymentMethod")),
    S("status"),S("transactionType"),S("currency"),S("bankName"),string.IsNullOrWhiteSpace(S("accountNumber"))?S("bankBranch"):S("accountNumber"),
    S("invoiceNumber"),"","",modified,[]);
  }
  // A trimmed e-invoice number, when present, replaces the invoice number as the fiche number.
  var no=S("invoiceNumber");var objectId=S("eInvoiceNumber");var fiche=string.IsNullOrWhiteSpace(objectId)?no:objectId.Trim();
  // "return" in any of the three fields makes type 3; otherwise the type is 8.
  var ficheType=new[] {S("documentType"),S("status"),S("invoiceType")}.Any(x=>x.Contains("return",StringComparison.OrdinalIgnoreCase))?3:8;
  // A missing or non-array "lines" gives no lines. Unit prices are taken as absolute values, so
  // Discount works on a non-negative gross.
  var lines=e.TryGetProperty("lines",out var arr)&&arr.ValueKind==JsonValueKind.Array?arr.EnumerateArray().Select(l=>new TorvafenLine(
   Text(l,"productErpCode"),Text(l,"productName"),Text(l,"unitType"),Number(l,"quantity"),
   Math.Abs(Number(l,"unitPrice")),Number(l,"vatRate"),Number(l,"discountAmount"),Number(l,"netAmount"),Number(l,"vatAmount"))).ToArray():[];
  // The description joins customer name and delivery note number with " | ", skipping blanks.
  // Currency is fixed as "TRY".
  return new TorvafenDocument(no,false,fiche,string.IsNullOrWhiteSpace(objectId)?objectId:no,"Nextra"+no,docDate,Date(e,"dueDate",docDate),
   S("customerErpCode"),S("customerName"),S("salesRepCode"),S("salesRepName"),string.Join(" | ",new[] {S("customerName"),S("deliveryNoteNumber")}.Where(s=>!string.IsNullOrWhiteSpace(s))),
   N("totalAmount"),ficheType,S("status"),"","TRY","","","",S("orderNumber"),S("invoiceType"),modified,lines);
 }
}
