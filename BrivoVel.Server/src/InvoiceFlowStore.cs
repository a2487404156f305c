/*
 * Loads the records linked to one invoice inside one serializable transaction and returns them as
 * an InvoiceFlowData. The records are dispatch slips, related and return invoices, their lines,
 * orders, quotes, customer movements and closings, cash, bank and accounting vouchers, materials
 * and the customer. Every table is read through the local Read helper. Later queries take their id
 * lists from rows already read, so the steps must run in this order.
 */
using System.Data; using System.Text.Json; using Microsoft.Data.SqlClient; using BrivoVel.Application; using BrivoVel.Application.InvoiceFlow;
namespace BrivoVel.Server;
internal sealed class InvoiceFlowStore
{
    SqlConnection c; string company; CustomerAccess access; int timeout; Func<string,Dictionary<string,object?>,CancellationToken,Task> demand;
    public InvoiceFlowStore(SqlConnection c,string company,CustomerAccess access,int timeout,Func<string,Dictionary<string,object?>,CancellationToken,Task> demand){this.c=c;this.company=company;this.access=access;this.timeout=timeout;this.demand=demand;}

    internal async Task<InvoiceFlowData> Read(int id,CancellationToken ct)
    {
        // Serializable isolation keeps the later, id-driven queries consistent with rows already
        // read. Commit happens only after every read succeeds; on an exception the finally block
        // disposes the transaction uncommitted.
        var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            var scope=new SqlFinancialReportScope(c,tx,access,timeout,SqlXmlList.Rows);
            // T's property names choose the columns, condition (alias a) chooses the rows, and
            // args are appended to the shared company and access parameters.
            async Task<List<Dictionary<string,object?>>> Read<T>(string table,string condition,params (string Name,object? Value)[] args)
            {
                var columns=await scope.Columns(table,ct);var where=await scope.Where(table,"a",ct);
                // A detail row counts as visible only when its parent order or quote also passes
                // that parent's access filter, matched on the shared foreign key.
                if(table is "SiparisDetaylari" or "TeklifDetaylari"){var parent=table=="SiparisDetaylari"?"Siparisler":"Teklifler";var foreign=table=="SiparisDetaylari"?"SiparisId":"TeklifId";var parentWhere=await scope.Where(parent,"flowParent",ct);where+=$" AND EXISTS(SELECT 1 FROM dbo.[{parent}] flowParent WHERE flowParent.[{foreign}]=a.[{foreign}] AND ({parentWhere}))";}
                // BelgeId here may name an invoice or a dispatch slip, so the row passes when
                // either parent is visible.
                if(table=="BelgeDetaylari"){var invoiceWhere=await scope.Where("Belgeler","flowInvoice",ct);var dispatchWhere=await scope.Where("MalzemeFisleri","flowDispatch",ct);where+=$" AND (EXISTS(SELECT 1 FROM dbo.Belgeler flowInvoice WHERE flowInvoice.BelgeId=a.BelgeId AND ({invoiceWhere})) OR EXISTS(SELECT 1 FROM dbo.MalzemeFisleri flowDispatch WHERE flowDispatch.Id=a.BelgeId AND ({dispatchWhere})))";}
                var fields=typeof(T).GetProperties().Select(p=>p.Name).ToArray();
                // If any property of T is missing as a column, a 409 is thrown instead of
                // returning a flow with gaps.
                if(fields.Any(f=>!columns.Contains(f)))throw new CardRuleException("Akış için gerekli ERP alanları eksik: "+table+". Kısmi akış gösterilmedi.",409);
                var parameters=new (string,object?)[]{ ("@company",company),("@codes",SqlXmlList.Serialize(access.Codes)),("@departments",SqlXmlList.Serialize(access.Departments)),("@types",SqlXmlList.Serialize(access.HiddenTypes))}.Concat(args).ToArray();
                // A matching row of this company that fails the access filter denies the whole
                // request rather than silently dropping rows.
                if((await SqlRowReader.Read(c,tx,$"SELECT TOP(1) 1 denied FROM dbo.[{table}] a WHERE ({condition}) AND a.SirketKodu=@company AND NOT({where})",timeout,ct,parameters)).Count>0)throw new ErpAccessDeniedException();
                // Asking for one row past the limit detects overflow: 20,001 rows back means the
                // limit is exceeded and the next check throws.
                var rows=await SqlRowReader.Read(c,tx,$"SELECT TOP(20001) {string.Join(',',fields.Select(f=>"a.["+f+"]"))} FROM dbo.[{table}] a WHERE ({condition}) AND ({where})",timeout,ct,parameters);
                if(rows.Count>20000)throw new CardRuleException("Akış 20.000 kayıt sınırını aşıyor; kısmi mali sonuç üretilmedi.",409);
                // Each row is awaited through demand, in read order, before the list is returned;
                // an exception there ends the whole read.
                foreach(var r in rows)await demand(table,r,ct);
                return rows;
            }
            // Anything other than exactly one visible invoice is treated as denied.
            var found=await Read<Belgeler>("Belgeler","a.BelgeId=@id",("@id",id));if(found.Count!=1)throw new ErpAccessDeniedException();var invoice=found[0];
            var dispatch=await Read<MalzemeFisleri>("MalzemeFisleri","a.FaturaId=@id OR a.Id IN(SELECT d.IrsaliyeId FROM dbo.BelgeDetaylari d WHERE d.BelgeId=@id AND d.SirketKodu=@company)",("@id",id));
            var dispatchDetail=await Read<BelgeDetaylari>("BelgeDetaylari","a.BelgeId=@id",("@id",id));
            var dispatchIds=Serialize(dispatch.Select(r=>Int(r,"Id")).Concat(dispatchDetail.Select(r=>Int(r,"IrsaliyeId"))));
            // Gathers the invoice itself and documents its lines name as IrsaliyeId that are not
            // dispatch slips. It adds type 3 or 6 documents whose IadeFaturaNo matches this No
            // (exactly, or trimmed for the same customer), and the document numbered by this
            // invoice's non-empty IadeFaturaNo.
            var invoices=await Read<Belgeler>("Belgeler","a.BelgeId=@id OR a.BelgeId IN(SELECT d.IrsaliyeId FROM dbo.BelgeDetaylari d WHERE d.BelgeId=@id AND d.SirketKodu=@company AND NOT EXISTS(SELECT 1 FROM dbo.MalzemeFisleri m WHERE m.Id=d.IrsaliyeId AND m.SirketKodu=@company)) OR (a.Turu IN(3,6) AND (a.IadeFaturaNo=@no OR (a.CariId=@customer AND LTRIM(RTRIM(a.IadeFaturaNo))=LTRIM(RTRIM(@no))))) OR (LTRIM(RTRIM(a.No))=LTRIM(RTRIM(@returnNo)) AND @returnNo<>N'')",("@id",id),("@no",invoice.GetValueOrDefault("No")??""),("@customer",Int(invoice,"CariId")),("@returnNo",invoice.GetValueOrDefault("IadeFaturaNo")??""));
            var invoiceIds=Serialize(invoices.Select(r=>Int(r,"BelgeId")));
            var lines=await Read<BelgeDetaylari>("BelgeDetaylari","a."+InList("BelgeId","@invoices")+" OR a."+InList("IrsaliyeId","@dispatch"),("@invoices",invoiceIds),("@dispatch",dispatchIds));
            var orderRefs=Serialize(lines.Select(r=>Int(r,"SiparisId")));
            var orderDetails=await Read<global::BrivoVel.Application.InvoiceFlow.SiparisDetaylari>("SiparisDetaylari",InList("a.ID","@refs"),("@refs",orderRefs));
            // A line's SiparisId is tried first as an order-line ID; unmatched values count as
            // header ids. E.g. SiparisId 12 and 40, with only detail 12 found (SiparisId 5), give
            // orders 5 and 40.
            var orderIds=Serialize(orderDetails.Select(r=>Int(r,"SiparisId")).Concat(lines.Where(r=>!orderDetails.Any(d=>Int(d,"ID")==Int(r,"SiparisId"))).Select(r=>Int(r,"SiparisId"))));
            var orders=await Read<global::BrivoVel.Application.InvoiceFlow.Siparisler>("Siparisler",InList("a.SiparisId","@ids"),("@ids",orderIds));
            var orderLines=await Read<global::BrivoVel.Application.InvoiceFlow.SiparisDetaylari>("SiparisDetaylari",InList("a.ID","@refs")+" OR "+InList("a.SiparisId","@ids"),("@refs",orderRefs),("@ids",orderIds));
            var quoteRefs=Serialize(lines.Select(r=>Int(r,"TeklifId")).Concat(orderLines.Select(r=>Int(r,"TeklifDetayId"))));
            var quoteLines=await Read<global::BrivoVel.Application.InvoiceFlow.TeklifDetaylari>("TeklifDetaylari",InList("a.ID","@refs"),("@refs",quoteRefs));
            // Same detail-then-header fallback as orders, plus each order header's TeklifId.
            var quoteIds=Serialize(quoteLines.Select(r=>Int(r,"TeklifId")).Concat(lines.Where(r=>!quoteLines.Any(d=>Int(d,"ID")==Int(r,"TeklifId"))).Select(r=>Int(r,"TeklifId"))).Concat(orders.Select(r=>Int(r,"TeklifId"))));
            var quotes=await Read<Teklifler>("Teklifler",InList("a.TeklifId","@ids"),("@ids",quoteIds));
            var movements=await Read<CariHareketleri>("CariHareketleri","a.CariId=@customer OR (a.HareketModul=3 AND a.HareketBelgeId=@id)",("@customer",Int(invoice,"CariId")),("@id",id));
            var moves=Serialize(movements.Where(r=>Int(r,"HareketModul")==3&&Int(r,"HareketBelgeId")==id).Select(r=>Int(r,"ID")));
            var closing=await Read<CariOzelHesap>("CariOzelHesap",InList("a.CariHareketBorcId","@ids")+" OR "+InList("a.CariHareketAlacakId","@ids"),("@ids",moves));
            var relatedIds=Serialize(closing.SelectMany(r=>new[]{Int(r,"CariHareketBorcId"),Int(r,"CariHareketAlacakId")}));
            // Read again so the other side of each closing pair is included even when its CariId
            // differs.
            movements=await Read<CariHareketleri>("CariHareketleri","a.CariId=@customer OR "+InList("a.ID","@ids")+" OR (a.HareketModul=3 AND a.HareketBelgeId=@id)",("@customer",Int(invoice,"CariId")),("@ids",relatedIds),("@id",id));
            var cash=await Read<KasaFisi>("KasaFisleri","a.ID=@id",("@id",Int(invoice,"KasaHareketId")));
            var bank=await Read<BankaFisleri>("BankaFisleri","a.ID=@id",("@id",Int(invoice,"BankaFisId")));
            var accountingLines=await Read<MuhasebeFisDetaylari>("MuhasebeFisDetaylari","a.KaynakBelgeReferans=@id AND a.KaynakBelgeTuru=3",("@id",id));
            // A missing MuhasebeFisId becomes 0 and is dropped by Serialize.
            var accountingIds=Serialize(accountingLines.Select(r=>Int(r,"FisId")).Append(Int(invoice,"MuhasebeFisId")));
            var accounting=await Read<MuhasebeFisleri>("MuhasebeFisleri",InList("a.Id","@ids"),("@ids",accountingIds));
            var materials=await Read<Malzeme>("Malzemeler",InList("a.MalzemeId","@ids"),("@ids",Serialize(lines.Select(r=>Int(r,"MalzemeId")))));
            var customers=await Read<Cari>("Cariler","a.CariId=@id",("@id",Int(invoice,"CariId")));
            var result=new InvoiceFlowData{Belgeler=ToQueryable<Belgeler>(invoices),Cariler=ToQueryable<Cari>(customers),MalzemeFisleri=ToQueryable<MalzemeFisleri>(dispatch),BelgeDetaylari=ToQueryable<BelgeDetaylari>(lines),
            Siparisler=ToQueryable<global::BrivoVel.Application.InvoiceFlow.Siparisler>(orders),SiparisDetaylari=ToQueryable<global::BrivoVel.Application.InvoiceFlow.SiparisDetaylari>(orderLines),Teklifler=ToQueryable<Teklifler>(quotes),TeklifDetaylari=ToQueryable<TeklifDetaylari>(quoteLines),
            CariHareketleri=ToQueryable<CariHareketleri>(movements),CariOzelHesap=ToQueryable<CariOzelHesap>(closing),KasaFisleri=ToQueryable<KasaFisi>(cash),BankaFisleri=ToQueryable<BankaFisleri>(bank),MuhasebeFisleri=ToQueryable<MuhasebeFisleri>(accounting),MuhasebeFisDetaylari=ToQueryable<MuhasebeFisDetaylari>(accountingLines),Malzemeler=ToQueryable<Malzeme>(materials)};
            await tx.CommitAsync(ct);return result;
        }finally{if(tx is not null)await tx.DisposeAsync();}
    }
    /// <summary>
    /// Missing or null keys read as 0; Convert.ToInt32 throws for values that do not fit an int.
    /// </summary>
    internal static int Int(Dictionary<string,object?> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
    /// <summary>
    /// Keeps positive, distinct ids only: 5, 0, 5, -1, 7 becomes 5, 7.
    /// </summary>
    internal static SqlXmlList.Parameter Serialize(IEnumerable<int> ids)=>SqlXmlList.Serialize(ids.Where(i=>i>0).Distinct());
    internal static string InList(string field,string parameter)=>field+" IN(SELECT CAST(value AS int) FROM "+SqlXmlList.Rows(parameter)+")";
    /// <summary>
    /// Each row dictionary goes through a JSON round trip to become T, so keys map to T's
    /// properties by name.
    /// </summary>
    internal static IQueryable<T> ToQueryable<T>(IEnumerable<Dictionary<string,object?>> rows)=>rows.Select(r=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(r))!).AsQueryable();
}
