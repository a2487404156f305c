/*
 * Deletes a count or sets its closed flag. Each runs in a serializable transaction after scope and
 * snapshot-version checks, and Snapshot's header read also enforces the department. Each logs the
 * action before committing.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class MaterialCountStore
{
 /// <summary>
 /// Deletion requires explicit confirmation. With DeleteLinked, every linked voucher is cleared
 /// entirely, including lines of its own type, before its header row is removed. Without it, the
 /// vouchers stay in place.
 /// </summary>
 internal async Task<object> Delete(int id,MaterialCountCommand input,CancellationToken ct){Scope(input.Scope);if(!input.Confirmed)throw new ArgumentException("Sayım silme onayı gerekli.");await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;try{var snap=await Snapshot(id,t,ct);Version(snap,input.Version);if(input.DeleteLinked)foreach(var v in snap.Vouchers){await ClearVoucher(t,ErpSqlValues.I(v,"Id"),ct,entire:true);await Exec(t,"DELETE dbo.MalzemeFisleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",ErpSqlValues.I(v,"Id")),("@company",context.Company));}
 // Only the count's detail lines and header row are deleted here, with the lines removed before
 // the header.
 await Exec(t,"DELETE dbo.MalzemeSayimDetaylari WHERE SayimId=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company));await Exec(t,"DELETE dbo.[MalzemeSayimları] WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company));await Log(t,id,"Sildi",ct);await tx.CommitAsync(ct);return new{Id=id,Deleted=true};}finally{await tx.DisposeAsync();}}
 /// <summary>
 /// Writes only the Sonuclandi column, so the rest of the count row is left as stored.
 /// </summary>
 internal async Task<object> Status(int id,bool closed,MaterialCountCommand input,CancellationToken ct){Scope(input.Scope);await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;try{var snap=await Snapshot(id,t,ct);Version(snap,input.Version);await Write(t,"MalzemeSayimları","Id",id,new(){["Sonuclandi"]=closed},ct);await Log(t,id,closed?"Mobil sayımı kapattı":"Mobil sayımı açtı",ct);await tx.CommitAsync(ct);return new{Id=id,Closed=closed};}finally{await tx.DisposeAsync();}}
}
