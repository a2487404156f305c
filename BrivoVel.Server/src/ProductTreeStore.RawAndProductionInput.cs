/*
 * Reads one product tree for the current company into a snapshot: the header, its detail lines and
 * operations, and server-side hashes of operation images and documents. Inside a transaction the
 * header is read under update locks; the other reads carry a hold-lock hint whether or not a
 * transaction is given. The two records shape the input for writing production from a tree.
 */
using System.Text.Json; using Microsoft.Data.SqlClient; using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class ProductTreeStore {
/// <summary>
/// The update-lock hint is added only when a transaction is passed, so reads without one take no
/// update lock on the header.
/// </summary>
async Task<ProductTreeSnapshot> Raw(int id,SqlTransaction? t,CancellationToken ct){var rows=await Rows(t,"SELECT * FROM dbo.UrunAgaclari "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE Id=@id AND SirketKodu=@c",ct,("@id",id),("@c",context.Company));
 // A missing row and a row failing Allowed raise the same exception, so callers cannot tell
 // absence from denial.
 var h=rows.SingleOrDefault()??throw new ErpAccessDeniedException();if(!Allowed(h))throw new ErpAccessDeniedException();
 var d=(await Rows(t,"SELECT * FROM dbo.UrunAgaciDetaylari WITH(HOLDLOCK) WHERE AgacId=@id ORDER BY Sira,Id",ct,("@id",id))).ToArray();
 var o=(await Rows(t,"SELECT * FROM dbo.UrunAgacOperasyonlari WITH(HOLDLOCK) WHERE [Agacıd]=@id ORDER BY SiraNo,Id",ct,("@id",id))).ToArray();
 // The header's main material joins the line materials; ids of zero or less are skipped and
 // duplicates are visited once.
 foreach(var r in d.Select(r=>I(r,"MalzemeId")).Append(I(h,"AnaMalzemeId")).Where(i=>i>0).Distinct())await Material(r,t,ct);
 // Only a SHA-256 of each image or file body is selected, so contents can be compared without
 // loading the binary columns.
 return new ProductTreeSnapshot(h,d,o){Images=(await Rows(t,"SELECT ID,UrunAgacOperasyonId,AnaResim,GrupAdi,HASHBYTES('SHA2_256',CONVERT(varbinary(max),img1)) ContentHash FROM dbo.UrunAgaciOperasyonResimleri WITH(HOLDLOCK) WHERE UrunAgacId=@id ORDER BY ID",ct,("@id",id))).ToArray(),
 Documents=(await Rows(t,"SELECT Id,UrunAgacOperasyonId,Aciklama,DosyaAdi,DosyaTuru,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) ContentHash FROM dbo.UrunAgaciOperasyonDokumanBelge WITH(HOLDLOCK) WHERE UrunAgacId=@id ORDER BY Id",ct,("@id",id))).ToArray()};}
}
sealed record TreeProductionLine(int MaterialId,decimal Quantity,decimal Waste,string Unit,int Sequence,decimal Factor,int WarehouseId,string Description="",bool Expense=false,decimal? Price=null,int SourceLineId=0,bool ScaleFromTree=false);
sealed record TreeProductionWrite(string Scope,string Version,Dictionary<string,JsonElement> Header,TreeProductionLine[] Lines,string NumberMode="manual",int NumberTemplateId=0,bool OutputAtVoucherDate=true,bool StockWarningConfirmed=false,string? CalculationVersion=null,int WorkOrderId=0,string? WorkOrderVersion=null);
