/*
 * Finds the import-linked cost row for a material and returns its amount scaled by the chosen
 * invoice unit's factor. In FIFO mode it computes the warehouse's on-hand quantity from stock
 * movements, marks the newest receipts that cover it, and prefers their earliest import row.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using ExcelDataReader;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed partial class MaterialVoucherStore{
internal async Task<object?> ImportPrice(int materialId,int sequence,DateTime date,int warehouseId,bool fifo,CancellationToken ct,MaterialVoucherLine? line=null,int documentId=0){
var material=await Material(materialId,null,ct);
var scope=InvoiceUnits.Read(material);
// The sequence is checked even when a line is given, though the unit resolved from that line then
// replaces it.
var unit=scope.SingleOrDefault(x=>x.Sequence==sequence)??throw new ArgumentException("Birim seçimi geçersiz.");
var rows=(await ImportRows(materialId,0,ct)).Where(InScope).ToList();
if(line is not null){
var snapshot=documentId>0?await Snapshot(documentId,null,ct):null;
unit=await ResolveUnit(line,material,snapshot?.Lines.SingleOrDefault(x=>I(x,"ID")==line.Id),null,ct);
}
if(fifo){
var wh=await Lookup(null,"MalzemeAmbarlari","ID",warehouseId,ct,true);
// The @end bound is the day after date, so movements on date itself count.
var movements=await Rows(null,"SELECT ID,AnaMiktari,GirisCikisKodu,Tarih FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND MalzemeId=@id AND AmbarKodu=@warehouse AND Tarih<@end AND "+MovementScope("")+" ORDER BY Tarih DESC,ID DESC",ct,("@company",context.Company),("@id",materialId),("@warehouse",S(wh,"AmbarKodu")),("@end",date.Date.AddDays(1)));
// Receipts of 10 and 5 with an issue of 8 give 7, assuming codes of 1 and -1.
var need=Math.Max(0m,movements.Sum(m=>N(m,"AnaMiktari")*N(m,"GirisCikisKodu")));
var candidates=new HashSet<int>();
// With newest receipts of 5 then 10, both are marked (7→2→-8).
foreach(var m in movements.Where(m=>I(m,"GirisCikisKodu")==1&&N(m,"AnaMiktari")>0)){if(need<=0)break;candidates.Add(I(m,"ID"));need-=N(m,"AnaMiktari");}
var exact=rows.Where(c=>candidates.Contains(I(c,"ID"))).OrderBy(c=>c.GetValueOrDefault("Tarih")).ThenBy(c=>I(c,"ID")).FirstOrDefault();
rows=exact is null?rows.OrderBy(c=>c.GetValueOrDefault("Tarih")).ThenBy(c=>I(c,"ID")).ToList():new(){exact};
}
// A 409 error is raised when no import row remains.
var row=rows.FirstOrDefault()??throw new CardRuleException("Malzeme için ithalata bağlı maliyet kaynağı bulunamadı.",409);
return await ImportAmount(row,unit.Factor,ct);
}
}
