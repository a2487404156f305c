/*
 * Reads and row-locks, inside the caller's transaction, everything needed to cancel one invoice.
 * It loads the company-scoped header, its lines, CariHareketleri and OdemeHareketleri rows,
 * serials with their cards, open linked dispatches, contract ledger, consignment data, party and
 * settlement into one InvoiceCancellationState. Legacy mappings are derived last from that state.
 * With financialLifecycle false, party lookup and legacy restore/retail reading are skipped.
 */
using System.Data;

using System.Data.Common;


using System.Security.Cryptography;


using System.Text.Json;

using System.Threading.RateLimiting;

using Microsoft.AspNetCore.DataProtection;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Caching.Memory;



namespace BrivoVel.Server;



internal sealed partial class InvoiceEditorService

{

    public async Task<InvoiceCancellationState> ReadCancellation(SqlConnection c,SqlTransaction t,int id,CancellationToken ct, bool financialLifecycle=true)

    {

        // UPDLOCK,HOLDLOCK keep these rows locked until the transaction ends. An id belonging to
        // another SirketKodu throws the same ErpAccessDeniedException as a missing id.
        var header=(await Rows(c,t,"SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();

        var lines=await Rows(c,t,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu<10 ORDER BY ID",ct,("@id",id));

        var inventory=await Rows(c,t,"SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=3 AND HareketBelgeId=@id ORDER BY ID",ct,("@id",id));

        var debts=await Rows(c,t,"SELECT * FROM dbo.OdemeHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE ModulNo=3 AND BelgeId=@id ORDER BY ID",ct,("@id",id));

        // A serial row matches through the document id or through any of its lines, using the same
        // Turu<10 filter as the line query.
        var serials=await Rows(c,t,"SELECT * FROM dbo.BelgeDetaySeriler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id OR BelgeDetayId IN(SELECT ID FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu<10) ORDER BY Id",ct,("@id",id));

        var serialCards=new List<Dictionary<string,object?>>();

        // Card ids come from both sources, with values of zero or less dropped, then deduplicated
        // and sorted. For example, inventory ids [5,0] and serial ids [3,5] give reads for 3 then
        // 5.
        foreach(var serialId in inventory.Select(l=>(int)N(l,"TeknikServisMalzemeId")).Concat(serials.Select(s=>(int)N(s,"MalzemeSeriId"))).Where(i=>i>0).Distinct().Order()){

            serialCards.AddRange(await Rows(c,t,"SELECT * FROM dbo.TeknikServisMalzemeler WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",ct,("@id",serialId)));

        }

        await StampLotVersion(c,t,header,lines,ct);

        var dispatches=await LinkedDispatches(c,t,id,ct);

        // Dispatches with an EmanetSevki value are excluded, and only the rest are stored in the
        // state.
        var openDispatches=dispatches.Where(d=>!Present(d.GetValueOrDefault("EmanetSevki"))).ToList();

        var linkedDetails=new Dictionary<int,List<Dictionary<string,object?>>>();

        // Details are loaded only for dispatches passing SharedDispatch, keyed by dispatch Id.
        // They are lines pointing at the dispatch through IrsaliyeId, or owned by it with its own
        // Turu.
        foreach(var d in openDispatches.Where(SharedDispatch)){

            var dispatchId=(int)N(d,"Id");

            linkedDetails[dispatchId]=await Rows(c,t,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE IrsaliyeId=@dispatch OR (BelgeId=@dispatch AND Turu=@type) ORDER BY ID",ct,("@dispatch",dispatchId),("@type",(int)N(d,"Turu")));

        }

        var contractLink=await ReadSalesContractLink(c,t,header,ct);

        // Without a contract link this is an empty list, never null.
        var contractDebts=contractLink is null?new List<Dictionary<string,object?>>():await SalesContractInvoiceLedger.Read(c,t,menu.SirketNo,contractLink.Contract,contractLink.Customer,settings.CommandTimeoutSeconds,ct);

        // Party is loaded only for a financial lifecycle whose header has Banka or Personel;
        // otherwise it stays null.
        var state=new InvoiceCancellationState(header,lines,inventory,debts,openDispatches){

            Contract=contractLink,

            ContractDebts=contractDebts,

            ConsignmentDispatches=await ReadConsignmentDispatches(c,t,id,ct),

            ConsignmentHeaders=await ReadConsignmentHeaders(c,t,id,ct),

            NonInvoiceConsignmentHeaders=await new ConsignmentDocumentReferences(c,t,settings.CommandTimeoutSeconds).NonInvoiceHeaders(id,ct),

            LinkedDetails=linkedDetails,

            Serials=serials,

            SerialCards=serialCards,

            Party=financialLifecycle && (Present(header.GetValueOrDefault("Banka")) || Present(header.GetValueOrDefault("Personel"))) ? await (await PartyStore(c,t,await InvoiceKind((int)N(header,"Turu"),ct),ct)).Load(header,ct) : null,

            Settlement=await ReadSettlement(c,t,header,ct,financialLifecycle)

        };

        // This runs after construction because it reads the assembled state, and it runs
        // regardless of financialLifecycle.
        state.LegacyParty=await LegacyPartyMapping(c,t,state,ct);

        if(financialLifecycle){

            state.LegacyRestore=await ReadLegacyRestore(c,t,state,ct);

            state.LegacyRetail=ReadLegacyRetail(state);

        }

        return state;

    }

}
