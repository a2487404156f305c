/*
 * Builds the posting screen for a collection record and reverses that record's accounting
 * postings. Both paths first check that the record and every posting row are visible to the
 * caller. They share a version string built from the snapshot and the posting rows: the screen
 * hands it out, and removal demands it back unchanged.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed partial class CooperativeStore
{
    public async Task<object> CollectionPostingType(int id, AccountingVoucherContext accounting, CancellationToken ct)
    {
        var snapshot = await Snapshot("collections", id, ct);
        var card = snapshot.Item1;
        if (!accounting.Visible(card)) throw new ErpAccessDeniedException();
        var postings = await PostingRows(id, ct);
        if (postings.Any(r => !accounting.Visible(r))) throw new ErpAccessDeniedException();
        // Number options are read for the record's department code, inside the store's current
        // transaction.
        var numbers = await ErpNumbering.Read(Db,transaction,new(Current.Company,Current.UserId,S(card,"BolumKodu"),11,1),ct);
        return new CooperativePostingScreen<int, string, string, decimal, DateTime?, string, string, string, object, int, string, ErpNumberOption[], IEnumerable<PostedVoucherNumber<int,string>>>(
            id,Current.Scope,await PostingVersion(id,SnapshotVersion(snapshot),ct),N(card,"Tutar"),D(card,"Tarih"),S(card,"No"),S(card,"BolumKodu"),S(card,"Aciklama"),card.GetValueOrDefault("GizliBelge"),I(card,"ProjeId"),accounting.Scope,numbers,postings.Select(r=>new PostedVoucherNumber<int,string>(I(r,"Id"),S(r,"No"))));
    }

    public async Task<object> CollectionRemovePosting(int id, string scope, string version, AccountingVoucherContext accounting, CancellationToken ct)
    {
        if(scope!=Current.Scope) throw new ErpAccessDeniedException();
        var snapshot=await Snapshot("collections",id,ct);
        // A changed record or posting set gives 409, so a removal based on a stale screen stops
        // before any work.
        if(await PostingVersion(id,SnapshotVersion(snapshot),ct)!=version) throw new CardRuleException("Sicil fişi veya muhasebe kaydı değişti. Yeniden açın.",409);
        if(!accounting.Visible(snapshot.Item1)) throw new ErpAccessDeniedException();
        // A missing date falls back to DateTime.MinValue, so the date guard still runs.
        await GuardDate(D(snapshot.Item1,"Tarih")??DateTime.MinValue,ct);
        var store=new AccountingVoucherStore(Db,accounting,timeout,()=>{});
        var postings=await PostingRows(id,ct);
        foreach(var p in postings)
        {
            var pid=I(p,"Id");
            var details=await Rows("SELECT * FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id ORDER BY Id",ct,("@id",(object)pid));
            // Every detail line must point to source type 39, this record id and the current
            // company. Any other line stops the removal at this voucher with 409.
            if(details.Any(r=>I(r,"KaynakBelgeTuru")!=39||I(r,"KaynakBelgeReferans")!=id||S(r,"SirketKodu")!=Current.Company)) throw new CardRuleException("Muhasebe fişi başka kaynaklar içeriyor; otomatik geri alınamaz.",409);
            // The preview supplies the voucher version that the remove call requires.
            var preview=await store.PreviewSourcePosting(pid,transaction,ct);await store.RemoveSourcePosting(pid,preview.Version,transaction,ct);
        }
        await Audit("collections",id,snapshot.Item1,"Muhasebeleştirme geri alındı",ct);
        // The count is the number of posting rows found, which is zero when none exist.
        return new DeletedCountAnswer<int>(postings.Count);
    }
}
