/*
 * Applies card and movement commands inside Atomic and deletes records by mode. Every command is
 * first checked against the current scope and the snapshot version the caller read. Movements tied
 * to a TopluOdemeFisId are never deleted alone; the whole linked collection is removed instead.
 * DeleteRecord runs the mode-specific checks and cleanup first, then audits, and only then deletes
 * the row, limited to the current company.
 */
using System.Globalization;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed partial class CooperativeStore
{
    /// <summary>
    /// Results are anonymous objects: ok, deleted as a bool or a count, or whatever Transfer
    /// returns.
    /// </summary>
    internal Task<object> Command(string mode, CooperativeCommand input, CancellationToken ct) => Atomic(async () => {
        if (input.Scope != Current.Scope) throw new ErpAccessDeniedException();
        // Bulk delete accepts 1 to 500 distinct movement ids and checks every version before
        // deleting anything. Rows that share a TopluOdemeFisId delete that collection only once,
        // because HashSet.Add skips repeats. The returned count is the number of selected rows,
        // not the number of records removed.
        if (input.Action == "delete-selected"){if (mode!="movements"||input.Selection is not {Length:>0 and <=500}||input.Selection.Select(r=>r.Id).Distinct().Count()!=input.Selection.Length)throw new ArgumentException("Farklı hareket satırlarını seçin.");var snapshots=new List<(int Id,Dictionary<string,object?> Row)>();foreach(var item in input.Selection){var record=await Snapshot(mode,item.Id,ct);if(SnapshotVersion(record)!=item.Version)throw new CardRuleException("Seçili kayıt veya bağlı kayıtları değişmiş. Yenileyin.");snapshots.Add((item.Id,record.Header));}var boards=new HashSet<int>();foreach(var item in snapshots){var documentId=I(item.Row,"TopluOdemeFisId");if(documentId>0){if(boards.Add(documentId)){var board=await Raw("collections",documentId,ct);await DeleteRecord("collections",documentId,board,ct);}}else await DeleteRecord(mode,item.Id,item.Row,ct);}return new{deleted=snapshots.Count};}
        var snapshot=await Snapshot(mode,input.Id,ct);
        if(SnapshotVersion(snapshot)!=input.Version)throw new CardRuleException("Kayıt veya bağlı kayıtlar değişmiş. Yeniden açın.");
        var row=snapshot.Header;
        if(mode=="cards"&&input.Action is "activate" or "deactivate"){var values=new Dictionary<string,object?>{["Aktif"]=input.Action=="activate"};Stamp(values,false,false);await Write("SicilKartlari",input.Id,values,ct,"Id");await Audit(mode,input.Id,row,input.Action=="activate"?"Aktif yap":"Pasif yap",ct);return new{ok=true};}
        // When FaizTutari is not positive, interest-reset returns ok=false and writes nothing.
        // Otherwise it appends the old amount, formatted N2 in tr-TR (for example 1234.5 becomes
        // "1.234,50"), to Aciklama and sets both FaizTutari and Borc to zero.
        if(mode=="movements"&&input.Action is "interest-mark" or "interest-unmark" or "interest-reset"){await GuardDate(D(row,"Tarih")??DateTime.MinValue,ct);if(I(row,"TopluOdemeFisId")>0)await GuardPosting(I(row,"TopluOdemeFisId"),ct);var values=new Dictionary<string,object?>();if(input.Action=="interest-reset"){if(N(row,"FaizTutari")<=0)return new{ok=false};values["Aciklama"]=(S(row,"Aciklama")==""?"":S(row,"Aciklama")+" ")+$"{N(row,"FaizTutari").ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))} Tutarlı Faiz Sıfırlandı."+$"({Current.UserName} · Web App ) ";values["FaizTutari"]=0m;values["Borc"]=0m;}else values["GecikmeCezasi"]=input.Action=="interest-mark";Stamp(values,false,false);await Write("SicilKartHareketleri",input.Id,values,ct,"Id");await Audit(mode,input.Id,row,input.Action,ct);return new{ok=true};}
        if(input.Action=="transfer"&&mode=="cards")return await Transfer(row,input.TargetId,ct);
        if(input.Action!="delete")throw new ArgumentException("Sicil komutu geçersiz.");
        // A linked movement is removed through its collection, so the sibling rows of that
        // document go with it.
        if(mode=="movements"&&I(row,"TopluOdemeFisId")>0){var boardId=I(row,"TopluOdemeFisId");var board=await Raw("collections",I(row,"TopluOdemeFisId"),ct);await DeleteRecord("collections",boardId,board,ct);}else await DeleteRecord(mode,input.Id,row,ct);
        return new{deleted=true};
    }, ct);
    private async Task DeleteRecord(string mode,int id,Dictionary<string,object?> row,CancellationToken ct){
        // A card can be deleted only when it is inactive and has no movements. Its image and
        // family rows are deleted before the card row itself.
        if(mode=="cards"){if(B(row,"Aktif"))throw new CardRuleException("Sicil hesabı aktif; önce aktif değil yapın.");var movements=await Rows("SELECT TOP(1) Id FROM dbo.SicilKartHareketleri WHERE SicilId=@id",ct,("@id",id));if(movements.Count>0)throw new CardRuleException("Hareket görmüş sicil hesabı silinemez.");await Execute("DELETE dbo.SicilKartResimleri WHERE SicilId=@id; DELETE dbo.SicilKartlariAile WHERE SicilId=@id",ct,("@id",id));}
        else if(mode=="collections")await RemoveCollection(row,ct);
        else if(mode=="movements"){await GuardDate(D(row,"Tarih")??DateTime.MinValue,ct);await RemoveLinked(row,ct);}        
        else if(mode is not("groups" or "types"))throw new ArgumentException("Silme modu geçersiz.");
        // The audit runs before the DELETE, while the row still exists.
        await Audit(mode,id,row,"Sil",ct);
        await Execute("DELETE dbo.["+Table(mode)+"] WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",Current.Company));
    }
    /// <summary>
    /// Padding makes short input safe: "Ahmet" becomes "Ahm****" and "ab" becomes "ab*****".
    /// </summary>
    internal static string MaskText(string text)=>(text+"****")[..3]+"****";
    /// <summary>
    /// Lookups are case-sensitive because the set uses the default string comparer.
    /// </summary>
    private static readonly HashSet<string> decimalsForReport=new(){"Bakiye","FaizTutari","FaizOrani","AidatTutari","OdemeTutari","Borc","Alacak"};
}
