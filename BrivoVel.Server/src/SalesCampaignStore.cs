/*
 * Reads and writes sales campaigns for one company: a header row plus four child tables holding
 * lines, customers, alternative items and salesperson quotas. Open loads a campaign only if the
 * Ownership predicate holds. It locks the rows it reads and checks every referenced material,
 * customer and salesperson card against the caller's access scope. Save and Mutate first re-open
 * the campaign through Check and compare its Version with the client's. Save then rewrites the
 * header and replaces all child rows, while the card, group and quota lookups filter through the
 * same scope predicates. Every entry point except Open begins and commits its own serializable
 * transaction on the shared connection.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class SalesCampaignStore(SqlConnection connection, string company, int actor, string actorName, int timeout, CustomerAccess access, string? department = null)
{
    private const string Table = "ST_TABLO_KAMPANYA";
    /// <summary>
    /// A campaign belongs to the company when at least one detail or quota row carries its code, or
    /// a log row with module 2, program 10 and Ekleme=1 exists for it. It is excluded if any detail
    /// or quota row carries another code; ISNULL to '' makes a null FIRMANR count as foreign. A
    /// campaign with no child rows can qualify only through the log test.
    /// </summary>
    private const string Ownership = "(EXISTS(SELECT 1 FROM dbo.ST_TABLO_KAMPANYADETAY d WHERE d.KAMPANYAID=k.ID AND d.FIRMANR=@company) OR EXISTS(SELECT 1 FROM dbo.ST_TABLO_KAMPANYAPLASIYERKOTA q WHERE q.KAMPANYAID=k.ID AND q.FIRMANR=@company) OR EXISTS(SELECT 1 FROM dbo.Log l WHERE l.KayitId=k.ID AND l.ModuleNo=2 AND l.ProgramNo=10 AND l.SirketKodu=@company AND l.Ekleme=1 AND l.Header LIKE 'Web App%')) AND NOT EXISTS(SELECT 1 FROM dbo.ST_TABLO_KAMPANYADETAY d WHERE d.KAMPANYAID=k.ID AND (ISNULL(d.FIRMANR,'')<>@company)) AND NOT EXISTS(SELECT 1 FROM dbo.ST_TABLO_KAMPANYAPLASIYERKOTA q WHERE q.KAMPANYAID=k.ID AND (ISNULL(q.FIRMANR,'')<>@company))";
    private Task<List<Dictionary<string, object?>>> Query(SqlTransaction tx, string sql, CancellationToken ct, params (string Key, object? Value)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, [.. new[]{("@company",(object?)company),("@codes",SqlXmlList.Serialize(access.Codes)),("@departments",SqlXmlList.Serialize(access.Departments)),("@types",SqlXmlList.Serialize(access.HiddenTypes))}, .. args]);
    /// <summary>
    /// Returns a SQL predicate over the given alias that is pasted into the query text, so the
    /// alias passed must match the one used in that query.
    /// </summary>
    private Task<string> Scope(SqlTransaction tx, string table, string alias, CancellationToken ct) => new SqlFinancialReportScope(connection, tx, access, timeout, SqlXmlList.Rows).Where(table, alias, ct);
    private async Task<int> Write(SqlTransaction tx, string table, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        // The third argument is true only for inserts (id 0). Validation runs against the schema
        // read inside the same transaction before anything is written.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, table, timeout, ct), values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, table, "ID", id, values, timeout, ct);
    }
    private async Task Exec(SqlTransaction tx, string sql, int id, CancellationToken ct)
    {
        using var q = new SqlCommand(sql, connection, tx) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@id", id);
        await q.ExecuteNonQueryAsync(ct);
    }
    private async Task DemandCard(SqlTransaction tx, string table, string key, object? value, string? code, CancellationToken ct)
    {
        var scoped = await Scope(tx, table, "m", ct);
        var rows = await Query(tx, $"SELECT m.Kodu FROM dbo.{table} m WITH(HOLDLOCK) WHERE m.[{key}]=@value AND {scoped}", ct, ("@value", value));
        // Exactly one in-scope row must match the key; zero or duplicate matches are refused. When
        // a code is given, the card's Kodu must also equal it, which rejects a material id sent
        // with another material's code. HOLDLOCK keeps the matched card locked until the
        // transaction ends.
        if (rows.Count != 1 || code is not null && Convert.ToString(rows[0]["Kodu"]) != code) throw new ErpAccessDeniedException();
    }
    internal async Task<SalesCampaignGraph> Open(int id, SqlTransaction tx, CancellationToken ct)
    {
        // UPDLOCK with HOLDLOCK keeps the header locked for the rest of the transaction, so a
        // concurrent Save or Mutate on the same campaign waits until this one ends. A missing
        // campaign and a foreign one both raise the same access-denied error.
        var header = (await Query(tx,$"SELECT k.* FROM dbo.ST_TABLO_KAMPANYA k WITH(UPDLOCK,HOLDLOCK) WHERE k.ID=@id AND {Ownership}",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();
        var lines=await Rows("DETAY");var customers=await Rows("CARILER");var alternatives=await Rows("ALTERNATIFKALEM");var quotas=await Rows("PLASIYERKOTA");
        var graph=new SalesCampaignGraph(header,lines,customers,alternatives,quotas);
        // One inaccessible card among the lines or alternatives makes the whole campaign fail to
        // open.
        foreach(var row in graph.Lines.Concat(graph.Alternatives))await DemandCard(tx,"Malzemeler","MalzemeId",row["URUNLOGREF"],Convert.ToString(row["URUNKODU"]),ct);
        foreach(var row in graph.Customers)await DemandCard(tx,"Cariler","Kodu",row["CARIKODU"],null,ct);
        foreach(var row in graph.Quotas)await DemandCard(tx,"Plasiyer","Kodu",row["PLASIYERKODU"],null,ct);
        return graph;
        // Child tables are named Table plus the suffix. DETAY and ALTERNATIFKALEM rows gain the
        // material name, DETAY rows also gain the material's units and multipliers, and CARILER
        // rows gain a customer name, with MAX collapsing duplicate codes.
        Task<List<Dictionary<string,object?>>> Rows(string suffix)=>Query(tx,$"SELECT d.*{(suffix is "DETAY" or "ALTERNATIFKALEM" ? ",(SELECT m.Adi FROM dbo.Malzemeler m WHERE m.MalzemeId=d.URUNLOGREF AND m.SirketKodu=@company) Name"+(suffix=="DETAY"?string.Concat(new[]{"Brm1","Brm2","Brm3","Brm2Carpan","Brm3Carpan"}.Select(f=>$",(SELECT m.[{f}] FROM dbo.Malzemeler m WHERE m.MalzemeId=d.URUNLOGREF AND m.SirketKodu=@company) [{f}]")):"") : suffix=="CARILER" ? ",(SELECT MAX(m.Adi) FROM dbo.Cariler m WHERE m.Kodu=d.CARIKODU AND m.SirketKodu=@company) Name" : "")} FROM dbo.{Table}{suffix} d WITH(UPDLOCK,HOLDLOCK) WHERE KAMPANYAID=@id ORDER BY ID",ct,("@id",id));
    }
    internal async Task<List<Dictionary<string,object?>>> List(CancellationToken ct)
    {
        var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try{var ids=await Query(tx,$"SELECT k.ID FROM dbo.ST_TABLO_KAMPANYA k WHERE {Ownership} ORDER BY k.ID",ct);var items=new List<Dictionary<string,object?>>();
        // Campaigns that Open refuses are skipped rather than failing the list. Each item is a
        // copy of the header with customer and line counts and the graph's Version added.
        foreach(var row in ids){SalesCampaignGraph graph;try{graph=await Open(Convert.ToInt32(row["ID"]),tx,ct);}catch(ErpAccessDeniedException){continue;}items.Add(new(graph.Header){["CARISAY"]=graph.Customers.Count,["DETAYSAYISI"]=graph.Lines.Count,["version"]=graph.Version});}
        await tx.CommitAsync(ct);return items;}finally{await tx.DisposeAsync();}
    }
    /// <summary>
    /// A blank version never matches, so a client must send the Version it last read; any mismatch
    /// is reported as a 409 conflict.
    /// </summary>
    private async Task<SalesCampaignGraph> Check(SqlTransaction tx,int id,string version,CancellationToken ct)=>await Open(id,tx,ct) is{} graph&&!string.IsNullOrWhiteSpace(version)&&graph.Version==version?graph:throw new CardRuleException("Kampanya veya bağlı kayıtları değişti. Yenileyip tekrar deneyin.",409);
    internal async Task<int> Save(SalesCampaignInput input,CancellationToken ct)
    {
        // Header building and calculation run before the transaction starts, so a rule failure
        // here touches no rows.
        var header=SalesCampaignRules.Header(input);SalesCampaignRules.Calculate(input);var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try{
            // New campaigns are always stored unapproved.
            if(input.Id>0)await Check(tx,input.Id,input.Version,ct);else header["ONAY"]=(byte)0;
            foreach(var line in input.Lines){await DemandCard(tx,"Malzemeler","MalzemeId",line.MaterialId,line.Code,ct);var existing=(await Query(tx,"SELECT Brm1,Brm2,Brm3,Brm2Carpan,Brm3Carpan FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",line.MaterialId))).Single();
                // order is the unit name in slot UnitOrder (1 to 3). expected is 1 for slot 1, the
                // stored Brm2Carpan or Brm3Carpan (null read as 1) for slots 2 and 3, and 0 for
                // any other slot. For example, with UnitOrder 2, Brm2 "KOLI" and Brm2Carpan 12,
                // the line must send Unit "KOLI" and Multiplier 12.
                var order=line.UnitOrder is >=1 and <=3 ? Convert.ToString(existing["Brm"+line.UnitOrder]):null;var expected=line.UnitOrder==1?1m:line.UnitOrder is 2 or 3?Convert.ToDecimal(existing["Brm"+line.UnitOrder+"Carpan"]??1m):0m;
                // An empty unit is accepted only as slot 1 with multiplier 1.
                var valid=line.Unit==""&&line.UnitOrder==1&&line.Multiplier==1m||order==line.Unit&&expected==line.Multiplier;
                // When editing, a unit that no longer matches the material card is still accepted
                // if the campaign already stores the same material, unit, slot and multiplier.
                // This lets unchanged lines survive later edits to the card.
                if(!valid&&input.Id>0){var current=await Open(input.Id,tx,ct);valid=current.Lines.Any(r=>Convert.ToInt32(r["URUNLOGREF"])==line.MaterialId&&Convert.ToString(r["BRM"])==line.Unit&&Convert.ToInt32(r["BRMSIRA"]??1)==line.UnitOrder&&Convert.ToDecimal(r["CARPAN"]??1m)==line.Multiplier);}
                if(!valid)throw new CardRuleException("Kampanya birimi veya çarpanı değişti. Malzemenin geçerli birimini seçin.",409);}
            foreach(var row in input.Alternatives)await DemandCard(tx,"Malzemeler","MalzemeId",row.MaterialId,row.Code,ct);foreach(var code in input.Customers)await DemandCard(tx,"Cariler","Kodu",code,null,ct);foreach(var row in input.Quotas)await DemandCard(tx,"Plasiyer","Kodu",row.Code,null,ct);
            // Write inserts when input.Id is 0 and returns the id, which keys every child row
            // written below.
            header["DUZENLEYEN"]=actorName+" · Web App";header["DUZENLEMEZAMANI"]=DateTime.Now;var id=await Write(tx,Table,input.Id,header,ct);
            // Child rows are replaced wholesale: all four tables are emptied for this campaign and
            // then rebuilt from the input.
            foreach(var suffix in new[]{"DETAY","CARILER","ALTERNATIFKALEM","PLASIYERKOTA"})await Exec(tx,"DELETE dbo.ST_TABLO_KAMPANYA"+suffix+" WHERE KAMPANYAID=@id",id,ct);
            // KALEMNO is the 1-based input position, and alternatives reference it through
            // ANAKALEMNO. The general discounts are copied onto every line. Discounts is read at
            // indexes 0 to 5, so it needs at least six entries.
            for(var i=0;i<input.Lines.Length;i++){var l=input.Lines[i];var row=new Dictionary<string,object?>{["KAMPANYAID"]=id,["FIRMANR"]=company,["DONEMNR"]=department,["URUNKODU"]=l.Code,["URUNLOGREF"]=l.MaterialId,["KALEMNO"]=i+1,["KOSULISKVERILMEYECEK"]=(byte)0,["MIKTAR"]=l.Quantity,["BRM"]=l.Unit,["BRMSIRA"]=l.UnitOrder,["CARPAN"]=l.Multiplier,["GENELISK1"]=input.General1,["GENELISK2"]=input.General2,["BIRIMFIYAT"]=l.Price};for(var d=0;d<6;d++)row["ISK"+(d+1)]=l.Discounts[d];await Write(tx,"ST_TABLO_KAMPANYADETAY",0,row,ct);}
            foreach(var code in input.Customers)await Write(tx,"ST_TABLO_KAMPANYACARILER",0,new(){["KAMPANYAID"]=id,["CARIKODU"]=code},ct);
            foreach(var row in input.Alternatives)await Write(tx,"ST_TABLO_KAMPANYAALTERNATIFKALEM",0,new(){["KAMPANYAID"]=id,["URUNKODU"]=row.Code,["URUNLOGREF"]=row.MaterialId,["ANAKALEMNO"]=row.Line},ct);
            // A quota left null is stored as 99999.
            foreach(var row in input.Quotas)await Write(tx,"ST_TABLO_KAMPANYAPLASIYERKOTA",0,new(){["KAMPANYAID"]=id,["FIRMANR"]=company,["DONEMNR"]=department,["PLASIYERKODU"]=row.Code,["KOTA"]=row.Quota??99999m},ct);
            // The log entry is written before the commit, so the data change and its log entry
            // succeed or fail together.
            await Audit(tx,id,input.Id==0?"Ekledi":"Düzeltti",input.Id==0,ct);await tx.CommitAsync(ct);return id;
        }finally{await tx.DisposeAsync();}
    }
    /// <summary>
    /// Writes a business log entry with module 2 and program 10, the same pair the Ownership
    /// predicate looks for in dbo.Log.
    /// </summary>
    private Task Audit(SqlTransaction tx,int id,string action,bool added,CancellationToken ct,bool deleted=false)=>ErpBusinessLog.Write(connection,tx,timeout,company,actor,actorName,2,10,id,"Satış Kampanyası "+action,added,ct,deleted);
    internal async Task Mutate(int id,string version,string action,CancellationToken ct)
    {
        var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);try{await Check(tx,id,version,ct);
            // Delete removes the child rows before the header. Approve stamps the approver and
            // time, while unapprove clears them to "" and null. Any other action raises a 400
            // after Check has run, and the transaction is then disposed without a commit.
            if(action=="delete")await Exec(tx,"DELETE dbo.ST_TABLO_KAMPANYAALTERNATIFKALEM WHERE KAMPANYAID=@id; DELETE dbo.ST_TABLO_KAMPANYACARILER WHERE KAMPANYAID=@id; DELETE dbo.ST_TABLO_KAMPANYAPLASIYERKOTA WHERE KAMPANYAID=@id; DELETE dbo.ST_TABLO_KAMPANYADETAY WHERE KAMPANYAID=@id; DELETE dbo.ST_TABLO_KAMPANYA WHERE ID=@id;",id,ct);else if(action is "approve" or "unapprove")await Write(tx,Table,id,new(){["ONAY"]=(byte)(action=="approve"?1:0),["ONAYLAYAN"]=action=="approve"?actorName+" · Web App":"",["ONAYZAMANI"]=action=="approve"?DateTime.Now:null},ct);else throw new CardRuleException("Kampanya işlemi geçersiz.",400);
            await Audit(tx,id,action,false,ct,action=="delete");await tx.CommitAsync(ct);}finally{await tx.DisposeAsync();}
    }
    internal async Task<List<Dictionary<string,object?>>> Cards(string kind,string search,int field,string group,CancellationToken ct)
    {
        // Inputs are validated before a transaction is opened; field selects a column by index 0
        // to 2.
        if(kind is not ("material" or "customer"))throw new CardRuleException("Kart türü geçersiz.",400);if(field is <0 or >2)throw new CardRuleException("Malzeme grup türü geçersiz.",400);
        var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try{var material=kind=="material";var table=material?"Malzemeler":"Cariler";var scope=await Scope(tx,table,"m",ct);var column=new[]{"GrupKodu","Kategorikodu","AltKategorikodu"}[field];
            // Price is the highest active general price (customer, group and subgroup all '*',
            // Turu 0) whose date range covers now; it is null when none applies.
            var select=material?"m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1,m.Brm2,m.Brm3,m.Brm2Carpan,m.Brm3Carpan,(SELECT MAX(f.Fiyat) FROM dbo.Fiyatlar f WHERE f.MalzemeId=m.MalzemeId AND f.Turu=0 AND f.Carikodu='*' AND f.CariGrupKodu='*' AND f.CariAltGrupKodu='*' AND f.Aktif=1 AND f.BaslangicTarihi<=GETDATE() AND f.BitisTarihi>=GETDATE()) Price":"m.CariId id,m.Kodu code,m.Adi name";
            // The search text is wrapped in % on both sides. An empty group disables the group
            // filter, and only active materials of types 0 to 3 are listed.
            var sql=$"SELECT {select} FROM dbo.{table} m WHERE {scope} AND (m.Kodu LIKE @search OR m.Adi LIKE @search) "+(material?"AND m.Aktif=1 AND m.Turu IN(0,1,2,3) AND (@group='' OR m.["+column+"]=@group) ":"")+"ORDER BY m.Kodu";
            var rows=await Query(tx,sql,ct,("@search","%"+search+"%"),("@group",group));await tx.CommitAsync(ct);return rows;
        }finally{await tx.DisposeAsync();}
    }
    internal async Task<List<Dictionary<string,object?>>> Groups(int field,CancellationToken ct)
    {
        if(field is <0 or >2)throw new CardRuleException("Malzeme grup türü geçersiz.",400);var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try{var scope=await Scope(tx,"Malzemeler","m",ct);var column=new[]{"GrupKodu","Kategorikodu","AltKategorikodu"}[field];var titleTable=new[]{"MalzemeGruplari","MalzemeKategorileri","MalzemeAltKategoriler"}[field];
            // Returns one row per distinct value of the chosen column among visible active
            // materials, named from the matching title table with MAX collapsing duplicates.
            var rows=await Query(tx,$"SELECT m.[{column}] code,(SELECT MAX(g.Adi) FROM dbo.{titleTable} g WHERE g.SirketKodu=@company AND g.[{column}]=m.[{column}]) name FROM dbo.Malzemeler m WHERE {scope} AND m.Aktif=1 AND m.Turu IN(0,1,2,3) GROUP BY m.[{column}] ORDER BY m.["+column+"]",ct);
            await tx.CommitAsync(ct);return rows;}
        finally{await tx.DisposeAsync();}
    }
    internal async Task<List<Dictionary<string,object?>>> Quotas(int id,DateTime from,DateTime to,CancellationToken ct)
    {
        var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);try
        {
            // For an existing campaign, Open is called only to enforce ownership and card access;
            // it throws otherwise.
            if(id>0)await Open(id,tx,ct);var scope=await Scope(tx,"Plasiyer","p",ct);var sales=await Scope(tx,"SiparisDetaylari","s",ct);
            // Sales is the quantity ordered on this campaign by the salesperson between the two
            // dates (both truncated to their date), divided by the total quantity on the
            // campaign's lines. For example, 30 ordered against 120 on the lines gives 0.25.
            // NULLIF makes it null when the lines total 0, and id 0 yields 0.
            var rows=await Query(tx,$"SELECT p.Kodu code,p.Adi name,(SELECT MAX(q.KOTA) FROM dbo.{Table}PLASIYERKOTA q WHERE q.KAMPANYAID=@id AND q.FIRMANR=@company AND q.PLASIYERKODU=p.Kodu) Quota,CASE WHEN @id=0 THEN CAST(0 AS decimal(28,12)) ELSE (SELECT SUM(s.Miktar) FROM dbo.SiparisDetaylari s WHERE {sales} AND s.KampanyaId=@id AND s.PlasiyerId=p.PlasiyerId AND s.Tarih>=@from AND s.Tarih<=@to)/NULLIF((SELECT SUM(d.MIKTAR) FROM dbo.{Table}DETAY d WHERE d.KAMPANYAID=@id AND d.FIRMANR=@company),0) END Sales FROM dbo.Plasiyer p WHERE {scope} ORDER BY p.Kodu",ct,("@id",id),("@from",from.Date),("@to",to.Date));await tx.CommitAsync(ct);return rows;
        }finally{await tx.DisposeAsync();}
    }
}
