/*
 * Runs the linked fulfilment actions for a sales order inside one serializable transaction, so
 * either every record is written or none is. Workflow loads the order graph and its existing
 * linked rows, and WorkflowLines reduces them to the open lines. The result is hashed into a
 * version string. A call with null input returns that preview and version. A confirmed call must
 * echo the same version, and then writes one of three things: warehouse loading slips, work
 * orders, or production-plan rows, followed by a log entry. WorkDependencies reads recipes, trees,
 * operations, details, quality criteria and earlier work-order log rows under range locks.
 */
namespace BrivoVel.Server;
using System.Data; using System.Data.Common; using System.Security.Claims; using Microsoft.AspNetCore.Mvc; using Microsoft.Data.SqlClient; using BrivoVel.Application; using BrivoVel.Contracts; using BrivoVel.Server;

// All-or-none order→inventory/manufacturing fulfilment inside the request transaction.
internal sealed partial class OrderSaveStore
{
    /// <summary>
    /// Builds the candidate lines shown to the user and used later as the whitelist for submitted
    /// line ids.
    /// </summary>
    private async Task<List<Dictionary<string,object>>> WorkflowLines(SqlTransaction t, OrderGraph graph, string action, List<Dictionary<string,object>> existing, CancellationToken ct)
    {
        var lines = new List<Dictionary<string,object>>();
        var h = graph.Header;
        foreach (var l in graph.Lines) {
            // The material must belong to the current company; a missing row and another company's
            // row both raise the same access-denied error.
            var item = (await Rows(t, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", (int)N(l,"MalzemeId")), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Only production-plan and work-order skip lines. A line is skipped if the header is
            // not open, is merged, or has a realization status other than 0 or 2. It is also
            // skipped if the line is fully realized or its shipment is cancelled, or if the
            // material type is not 2 or 3.
            bool closed = action is "production-plan" or "work-order"
                ? N(h, "Durumu") != 0 || h.GetValueOrDefault("Birlestirilmis") is true
                    || (N(h, "GerceklesmeDurumu") is not (0 or 2)) || N(l, "Miktar") <= N(l, "GerceklesenMiktar")
                    || l.GetValueOrDefault("KalemSevkIptal") is true || N(item, "Turu") is not (2 or 3) : false;
            if (closed) continue;
            // For production actions quantity is the pending amount, for example 10 ordered minus
            // 4 realized gives 6; other actions get 0. Collected sums ToplananMiktar over existing
            // rows of document type 2 that point at this line.
            lines.Add(new Dictionary<string,object?>{["id"]=(int)N(l,"ID"),["code"]=S(item,"Kodu"),["name"]=S(item,"Adi"),["unit"]=S(l,"Brm"),
                ["ordered"]=l.GetValueOrDefault("Miktar"),
                ["quantity"]=action is "production-plan" or "work-order" ? N(l,"Miktar")-N(l,"GerceklesenMiktar") : 0,
                ["collected"]=existing.Where(r=>N(r,"BelgeDetayId")==N(l,"ID")&&N(r,"BelgeTuru")==2).Sum(r=>N(r,"ToplananMiktar")),
                ["description"]=S(l,"Aciklama")});
        }
        return lines;
    }

    /// <summary>
    /// Only sales orders with a positive id are accepted; any other kind is rejected before a
    /// transaction opens.
    /// </summary>
    internal async Task<object> Workflow(string kind,int id,string action,OrderWorkflowInput input,CancellationToken ct,Func<Task> reauthorize)
    {
        if (kind != "sales" || id <= 0) throw new ArgumentException("Bu bağlı işlem için alınan sipariş seçin.");
        // Serializable isolation keeps the rows read for the version stable until the writes
        // commit.
        using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try {
            var graph=await LoadGraph(t,kind,id,ct);
            var existing=await WorkflowRows(t,graph,action,ct);
            var lines=await WorkflowLines(t,graph,action,existing,ct);
            // Any change to the header, the existing rows or the open lines between preview and
            // submit changes this value, so a stale client is refused with 409.
            var version=AccountingVoucherStore.Version(new{header=Version(graph),existing,lines});
            // True when the order was already production-planned or already has work orders, which
            // forces a second confirmation below.
            var planned=action=="production-plan"
                ? graph.Header.GetValueOrDefault("UretimPlanlandi") is true
                : action=="work-order"&&N(graph.Header,"UretimDurumTuru")==1;
            // Preview path: nothing is written; the transaction commits only after verifySource
            // passes.
            if(input is null)
            {
                var dependencies = action == "work-order"
                    ? await Rows(t, "SELECT Id id,No code,Aciklama name FROM dbo.UretimKaliteKontrolKriterleri WHERE SirketKodu=@company ORDER BY No,Id", ct, ("@company", context.Company))
                    : new List<Dictionary<string,object>>();
                // For work-order the existing rows are replaced by an empty list and the company's
                // quality criteria are returned instead.
                var result = new { version, no = S(graph.Header, "No"), lines, existing = action == "work-order" ? new List<Dictionary<string,object>>() : existing, planned, dependencies };
                verifySource(); await t.CommitAsync(ct); return result;
            }
            // Rejects the shipments action and any unconfirmed or stale submission. Also rejects 0
            // or more than 500 lines, duplicate line ids, a year before 1753 (the SQL datetime
            // minimum), and a repeat run without RepeatConfirmed.
            if(action=="shipments"||!input.Confirmed||input.Version!=version||input.Lines is not {Length:>0 and<=500}||input.Lines.Select(l=>l.Id).Distinct().Count()!=input.Lines.Length||input.Date.Year<1753||planned&&!input.RepeatConfirmed)
                throw new CardRuleException("Sipariş/bağlı kayıtlar değişti veya kayıt onayı eksik. Pencereyi yenileyin.",409);
            var allowed=lines.ToDictionary(l=>(int)N(l,"id"));
            // Ids of closed lines are absent from allowed, so they fail here as well.
            if(input.Lines.Any(l=>l.Quantity<=0||!allowed.ContainsKey(l.Id))) throw new ArgumentException("Pozitif miktarlı geçerli sipariş kalemleri seçin.");
            // receipt collects every created record id for the log entry and the response.
            var now=DateTime.Now; var username=context.UserName+" · Web App"; var h=graph.Header; var receipt=new List<int>();
            if(action=="warehouse")
            {
                // One slip header is written first; its id becomes the parent key of every detail
                // row.
                int fid=await Write(t,"DepoYuklemeFis","Id",new(){["Aciklama"]=input.Description,["BelgeId"]=id,["BelgeTuru"]=2,["Tarih"]=input.Date,["ToplamaZamani"]=now,["YuklemeZamani"]=now,["ToplayanKullaniciAdi"]=username,["YukleyenKullaniciAdi"]=username,["ToplayanKullaniciId"]=context.UserId,["YukleyenKullaniciId"]=context.UserId,["SirketKodu"]=context.Company,["KontrolEdildi"]=false},ct,false,0);
                receipt.Add(fid);
                // The base quantities are quantity times the unit factor, for example 3 boxes at
                // 12 gives 36. Collected and loaded amounts are written as equal.
                foreach(var selected in input.Lines){var l=graph.Lines.Single(x=>N(x,"ID")==selected.Id);var factor=N(l,"BrmCarpani");if(factor<=0)throw new CardRuleException("Sipariş kaleminin birim çarpanı geçersiz.",409);await Write(t,"DepoYuklemeDetaylari","Id",new(){["BelgeDetayId"]=selected.Id,["BelgeId"]=id,["BelgeTuru"]=2,["Brm"]=S(l,"Brm"),["BrmCarpani"]=factor,["BrmSira"]=(int)N(l,"BrmSira"),["DepoyuklemeFisId"]=fid,["EmirDetayId"]=0,["MalzemeId"]=(int)N(l,"MalzemeId"),["SirketKodu"]=context.Company,["Tarih"]=input.Date,["ToplananMiktar"]=selected.Quantity,["ToplananAnaMiktari"]=selected.Quantity*factor,["YuklenenMiktar"]=selected.Quantity,["YuklenenAnaMiktari"]=selected.Quantity*factor},ct,true,0);}
            }
            else if(action=="work-order")
            {
                foreach(var selected in input.Lines)
                {
                    var source=graph.Lines.Single(x=>N(x,"ID")==selected.Id);
                    // One work order is created per selected line, and each id is kept.
                    receipt.Add(await CreateWorkOrder(t,graph,source,selected,input,ct));
                }
                // Status 1 on the order makes planned true on the next call, so repeating this
                // action needs RepeatConfirmed.
                await Write(t,"Siparisler","SiparisId",new(){["UretimDurumTuru"]=1,["UretimDurumu"]="İş Emri Verildi."},ct,false,id);
            }
            else
            {
                foreach(var selected in input.Lines)
                {
                    // Caps each line at the pending quantity computed in WorkflowLines.
                    if(selected.Quantity>N(allowed[selected.Id],"quantity"))throw new CardRuleException("Üretim planlama miktarı bekleyen sipariş miktarını aşamaz.",409);
                    var l=graph.Lines.Single(x=>N(x,"ID")==selected.Id);
                    var r=new Dictionary<string,object?>{["SirketKodu"]=context.Company,["Tarih"]=now,["Turu"]=1,["No"]="SP_"+S(h,"No")+"_"+selected.Id,["MalzemeId"]=(int)N(l,"MalzemeId"),["Miktar"]=selected.Quantity,["Birim"]=S(l,"Brm"),["BrmSira"]=(int)N(l,"BrmSira"),["BrmCarpan"]=N(l,"BrmCarpani"),["AmbarId"]=(int)N(h,"AmbarId"),["SiparisId"]=id,["IsteyenCariId"]=(int)N(h,"CariId"),["PlasiyerId"]=(int)N(h,"PlasiyerId"),["TalepEden"]=username,["TalepEdenKullaniciId"]=context.UserId,["TalepKanali"]="Siparis",["TalepTipi"]="Siparis",["Aciklama"]=input.Description,["KalemAciklama"]=string.IsNullOrWhiteSpace(S(l,"Aciklama"))?S(h,"Aciklama"):S(l,"Aciklama"),["Onaylandi"]=false,["Kapandi"]=false};
                    var rc=await Write(t,"UretimPlanlama","Id",r,ct,false,0);
                    receipt.Add(rc);
                }
                // Flags the order as planned, which triggers the repeat-confirmation rule on later
                // production-plan submissions.
                await Write(t,"Siparisler","SiparisId",new(){["UretimPlanlandi"]=true,["UretimPlanlayan"]=username,["UretimPlanlamaZamani"]=now,["UretimPlanAciklamasi"]=input.Description},ct,false,id);
            }
            // The work-order header text here is the same string the previous-commands query in
            // WorkDependencies filters on.
            await Write(t,"Log","Id",new(){["Tarih"]=now,["Header"]=$"Web App · Sipariş · {(action=="warehouse"?"Sevk Hazırla":action=="work-order"?"İş Emri Oluştur":"Üretim Planlama")}",
                ["Details"]=$"Web App · Sipariş No: {S(h,"No")} · Oluşan kayıtlar: {string.Join(',',receipt)}",
                ["KullaniciId"]=context.UserId,["KullaniciAdiSoyadi"]=username,["ModuleNo"]=3,["ProgramNo"]=2,["KayitId"]=id,["SirketKodu"]=context.Company,["Ekleme"]=true,["Degistirme"]=false,["Silme"]=false},ct,false,0);
            // Source verification and reauthorization run after all writes; if either throws, the
            // catch rolls back every record.
            verifySource();
            await reauthorize();
            await t.CommitAsync(ct); return new{ids=receipt};
        } catch { await Rollback(t); throw; }
    }

    // Independent captures to prove a changed BOM/route/QC/control version.
    private async Task<List<Dictionary<string,object>>> WorkDependencies(SqlTransaction t,int id,CancellationToken ct)
    {
        // Each query takes HOLDLOCK, so the rows it reads stay range-locked until the transaction
        // ends. The previous-commands query also takes UPDLOCK on the log rows.
        var output = new List<Dictionary<string,object>>();
        foreach (var (name,sql) in new[] {
            ("recipes","SELECT * FROM dbo.UretimReceteleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId IN(SELECT MalzemeId FROM dbo.SiparisDetaylari WHERE SiparisId=@id) ORDER BY ReceteId"),
            ("trees","SELECT * FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE SirketKodu=@company AND AnaMalzemeId IN(SELECT MalzemeId FROM dbo.SiparisDetaylari WHERE SiparisId=@id) ORDER BY Id"),
            ("operations","SELECT d.* FROM dbo.UrunAgacOperasyonlari d WITH(HOLDLOCK) JOIN dbo.UrunAgaclari a WITH(HOLDLOCK) ON a.Id=d.Agacıd WHERE a.SirketKodu=@company AND a.AnaMalzemeId IN(SELECT MalzemeId FROM dbo.SiparisDetaylari WHERE SiparisId=@id) ORDER BY d.Id"),
            ("details","SELECT d.* FROM dbo.UrunAgaciDetaylari d WITH(HOLDLOCK) JOIN dbo.UrunAgaclari a WITH(HOLDLOCK) ON a.Id=d.AgacId WHERE a.SirketKodu=@company AND a.AnaMalzemeId IN(SELECT MalzemeId FROM dbo.SiparisDetaylari WHERE SiparisId=@id) ORDER BY d.Id"),
            ("quality","SELECT * FROM dbo.UretimKaliteKontrolKriterleri WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id"),
            ("previous-commands","SELECT Id,Tarih,Details FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ModuleNo=3 AND ProgramNo=2 AND KayitId=@id AND Header=N'Web App · Sipariş · İş Emri Oluştur' ORDER BY Id")})
            output.Add(new(){["dependency"]=name,["rows"]=await Rows(t,sql,ct,("@company",context.Company),("@id",id))});
        // Returns six named entries in a fixed order, each with rows sorted by id.
        return output;
    }
}
