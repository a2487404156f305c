/*
 * Moves a member record and every row reachable from it through the catalog's links from the
 * current company and database to another, inside one serializable transaction. Graph walks those
 * links breadth-first and reads each row with update and hold locks, so the whole set stays locked
 * until commit. Run projects each row onto the target, maps definitions, collects conflicts and
 * hashes everything it read into a version. A preview returns that version. An execute call must
 * send back the same version with no conflicts; it then inserts rows in dependency order and
 * deletes the source rows in reverse.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Run stores its transaction in the tx field, so Read, Matches and Graph join it without taking it
/// as a parameter.
/// </summary>
internal sealed class CooperativeCompanyTransferStore
{
    /// <summary>
    /// Run switches this connection to the target database with USE and switches it back in finally
    /// blocks.
    /// </summary>
    private SqlConnection connection;
    private CooperativeContext context;
    /// <summary>
    /// Timeout in seconds, used for every command.
    /// </summary>
    private int timeout;
    /// <summary>
    /// Optional permission check called with a table's permission: false while walking the graph,
    /// true while projecting. A null value skips both checks.
    /// </summary>
    private Func<string, bool, Task>? demand;
    /// <summary>
    /// When true, rows flagged Onaylandi no longer raise a conflict; DefterCekildi and Kilitlendi
    /// still do.
    /// </summary>
    private bool changeApproved;
    /// <summary>
    /// Set only while Run is active and cleared in Run's outer finally.
    /// </summary>
    private SqlTransaction? tx;
    public CooperativeCompanyTransferStore(SqlConnection connection, CooperativeContext source,int timeout,Func<string,bool,Task>? demand=null,bool changeApproved=false)
    { this.connection=connection;context=source;this.timeout=timeout;this.demand=demand;this.changeApproved=changeApproved; }
    /// <summary>
    /// Brackets an identifier and doubles any closing bracket inside it, so "a]b" becomes "[a]]b]".
    /// Every spliced database, table and column name goes through it.
    /// </summary>
    private static string Q(string text)=>"["+text.Replace("]","]]",StringComparison.Ordinal)+"]";
    /// <summary>
    /// Reads all columns under tx with UPDLOCK and HOLDLOCK, so matched rows and ranges stay locked
    /// until the transaction ends. The where text is spliced as written, so values must go through
    /// args.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> Read(string database,string table,string where,CancellationToken ct,params (string,object?)[] args)=>
        SqlRowReader.Read(connection,tx,$"SELECT * FROM {Q(database)}.dbo.{Q(table)} WITH(UPDLOCK,HOLDLOCK) WHERE {where}",timeout,ct,args);
    private static int I(Dictionary<string,object?> row,string field)=>Convert.ToInt32(row.GetValueOrDefault(field)??0);
    private static string S(Dictionary<string,object?> row,string field)=>Convert.ToString(row.GetValueOrDefault(field))??"";
    /// <summary>
    /// Null, empty text, "0" and "-1" count as no value, so a link field holding 0 or -1 is ignored
    /// while 7 counts.
    /// </summary>
    private static bool HasValue(object? value)=>value is not null&&Convert.ToString(value) is { Length:>0 } text&&text!="0"&&text!="-1";
    /// <summary>
    /// Re-reads the keyed row with the edge predicate added, and reports whether it still matches.
    /// The "1=1" predicate returns true without a query.
    /// </summary>
    private async Task<bool> Matches(string table,int id,string predicate,CancellationToken ct)
    {
        if(predicate=="1=1")return true;
        return (await Read(connection.Database,table,$"{Q(CooperativeCompanyTransferCatalog.Tables[table].Key)}=@id AND ({predicate})",ct,("@id",id))).Count>0;
    }
    /// <summary>
    /// Each dequeued node is read by key, must exist exactly once and must pass the company,
    /// department and hidden-document checks before it is kept. Links are followed both ways: the
    /// row's own link fields that pass the edge predicate, and rows in other tables that point back
    /// at it. Cheque and note rows also pull in the split rows that share their GUID. Nodes already
    /// kept are skipped, so cycles terminate.
    /// </summary>
    async Task<List<Row>> Graph(int member,CancellationToken ct)
    {
        var rows=new Dictionary<Node,Row>();
        var queue=new Queue<Node>();
        queue.Enqueue(new("SicilKartlari",member));
        while(queue.TryDequeue(out var node))
        {
            if(rows.ContainsKey(node))continue;
            // Checked before adding, so at most 10,000 rows are kept. Reaching the limit aborts
            // the whole transfer instead of moving part of the group.
            if(rows.Count>=10000)throw new CardRuleException("Bağlı aktarım grubu 10.000 kayıt sınırını aşıyor; kısmi aktarım yapılmadı.");
            var definition=CooperativeCompanyTransferCatalog.Tables[node.Table];
            var found=await Read(connection.Database,node.Table,$"{Q(definition.Key)}=@id",ct,("@id",node.Id));
            if(found.Count!=1)throw new CardRuleException($"Bağlı kayıt bulunamadı: {node.Table}");
            var row=found[0];
            // && binds before ||. A row is refused when its SirketKodu differs from the source
            // company, when its BolumKodu is outside a restricted user's departments, or when it
            // is a hidden document the user may not see.
            if(row.ContainsKey("SirketKodu")&&S(row,"SirketKodu")!=context.Company||(row.ContainsKey("BolumKodu")&&!context.Access.Unrestricted&&!context.Access.Departments.Contains(S(row,"BolumKodu"),StringComparer.Ordinal))||(row.GetValueOrDefault("GizliBelge")is true&&!context.CanHidden))throw new ErpAccessDeniedException();
            if(demand is not null)await demand(definition.Permission,false);
            rows[node]=new(node,row);
            // The source table keeps the split GUID in its own field, and the split table keeps it
            // in Guid.
            foreach(var (source,target,guidField) in new[]{("Cekler","CekParcalama","CekParcaGuid"),("Senetler","SenetParcalama","SenetParcaGuid")})
            {
                var guid=node.Table==source?S(row,guidField):node.Table==target?S(row,"Guid"):"";
                // Enqueues every row on both sides that shares the GUID, including this row, which
                // the visited check then skips.
                if(!string.IsNullOrWhiteSpace(guid))foreach(var (table,field) in new[]{(source,guidField),(target,"Guid")})
                    foreach(var peer in await Read(connection.Database,table,$"{Q(field)}=@guid",ct,("@guid",guid)))queue.Enqueue(new(table,I(peer,CooperativeCompanyTransferCatalog.Tables[table].Key)));
            }
            foreach(var edge in CooperativeCompanyTransferCatalog.Edges)
            {
                // Outgoing link: a positive field value whose row also passes the edge predicate
                // adds the referenced row.
                if(edge.Table==node.Table&&HasValue(row.GetValueOrDefault(edge.Field))&&I(row,edge.Field)>0&&await Matches(node.Table,node.Id,edge.Predicate,ct))
                    queue.Enqueue(new(edge.Target,I(row,edge.Field)));
                // Incoming link: rows in the edge's table whose field holds this id, under the
                // same predicate, are added.
                if(edge.Target==node.Table)
                    foreach(var peer in await Read(connection.Database,edge.Table,$"{Q(edge.Field)}=@id AND ({edge.Predicate})",ct,("@id",node.Id)))
                        queue.Enqueue(new(edge.Table,I(peer,CooperativeCompanyTransferCatalog.Tables[edge.Table].Key)));
            }
        }
        // Ordinal table order then id keeps the dependency ordering and the version hash
        // repeatable between preview and execute.
        return rows.Values.OrderBy(r=>r.Node.Table,StringComparer.Ordinal).ThenBy(r=>r.Node.Id).ToList();
    }
    /// <summary>
    /// With execute false it previews: it collects conflicts, definition mappings and totals,
    /// commits to release the locks, and returns them with a version hash. With execute true it
    /// repeats the same reads and proceeds only if the caller confirmed, sent the preview's version
    /// and no conflict remains. Any change to source rows, mapped definitions, locks or target
    /// schema between the calls changes the version and stops the transfer.
    /// </summary>
    internal async Task<object> Run(CooperativeCompanyTransfer input,CooperativeCompanyTarget target,bool execute,CancellationToken ct)
    {
        // && binds first, so the transfer is refused only when both company and database match the
        // source; the same company in another database is allowed.
        if(input.Id<=0||input.TargetId!=target.Id||input.Scope!=context.Scope||target.Context.Company==context.Company&&target.Database==connection.Database)
            throw new ArgumentException("Kaynak, hedef veya aktarım kapsamı geçersiz.");
        // Rejecting duplicate codes, or duplicate maps for one table and source key, keeps the
        // later SingleOrDefault lookups from throwing.
        if(input.Codes?.GroupBy(c=>c.Id).Any(g=>g.Count()>1)==true||input.Maps?.GroupBy(m=>(m.Table,m.SourceKey)).Any(g=>g.Count()>1)==true)
            throw new ArgumentException("Aktarım kod ve eşlemeleri tekil olmalıdır.");
        // Disposing this without a commit rolls back every insert and delete below.
        using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try
        {
        this.tx=tx;
        // Captured before any switch, so later code can read from the source and return to it.
        var sourceDatabase=connection.Database;
        // Queries that name no database, such as the schema reads and the writes, run against
        // whichever database is current.
        async Task Use(string database)
        {
            using var command=new SqlCommand("USE "+Q(database),connection,this.tx){CommandTimeout=timeout};
            await command.ExecuteNonQueryAsync(ct);
        }
        var rows=await Graph(input.Id,ct);

        var sourceRows=rows.ToDictionary(r=>r.Node);
        // For each row, the link fields that must be rewritten to the new id of another
        // transferred row.
        var dependencies=new Dictionary<Node,List<(string,Node)>>();
        var projected=new Dictionary<Node,Dictionary<string,object?>>();
        // Every lock, mapping and target read is collected here and hashed into the version.
        var targetBasisRows=new List<object>();
        var conflicts=new List<string>();
        var financialBasisRow=new List<object>();
        var schemas=new Dictionary<string,List<Dictionary<string,object?>>>();
        foreach(var row in rows)
        {
            if(demand is not null)await demand(CooperativeCompanyTransferCatalog.Tables[row.Node.Table].Permission,true);
            // Case-insensitive copy that becomes the target projection; row.Values stays as read,
            // for logging and hashing.
            var source=new Dictionary<string,object?>(row.Values,StringComparer.OrdinalIgnoreCase);
            dependencies[row.Node]=[];
            // && binds before ||, so Onaylandi raises a conflict only when changeApproved is
            // false.
            if(source.GetValueOrDefault("DefterCekildi")is true||source.GetValueOrDefault("Kilitlendi")is true||source.GetValueOrDefault("Onaylandi")is true&&!changeApproved)
                conflicts.Add($"{row.Node.Table} #{row.Node.Id}: defter/kilit/onay kontrolü gerekli.");

            // Accounting vouchers must satisfy the target's e-ledger rules. A rule failure becomes
            // a conflict instead of aborting the run.
            if(row.Node.Table=="MuhasebeFisleri")
            {
                try
                {
                    AccountingVoucherRules.DemandELedger(target.ELedger,target.ELedgerStart,(DateTime)source!["Tarih"]!,I(source,"Turu"),S(source,"BelgeNo"),
                        source.GetValueOrDefault("EdefterBelgeYok")is true,I(source,"EDefterBelgeTuru"),S(source,"EdefterBelgeNo"),
                        source.GetValueOrDefault("EdefterBelgeTarihi")as DateTime?,source.GetValueOrDefault("EdefterOdemeKaydiDegil")is true,I(source,"EdefterOdemeTuru"));
                }catch(ArgumentException ex){conflicts.Add($"Hedef muhasebe: {ex.Message}");}
            }
            if(source.TryGetValue("Tarih",out var date)&&date is DateTime dateValue)
            {
                foreach(var (database,company) in new[]{(sourceDatabase,context.Company),(target.Database,target.Context.Company)})
                {
                    // Checked in both the source and target company. A lock applies when it covers
                    // the date and names module -1 or the table's module; for example, a
                    // SicilKartHareketleri row checks 39 and -1.
                    var locks=await Read(
                        database,
                        "ModulKitleme",
                        "SirketKodu=@company AND KitlenenModul IN(-1,@module) AND Baslangic<=@date AND Bitis>=@date",
                        ct,
                        ("@company",company),
                        ("@module",Module(row.Node.Table)),
                        ("@date",dateValue)
                    );
                    // Added even when empty, so a lock that appears before execute changes the
                    // version.
                    targetBasisRows.Add(locks);
                    if(locks.Count > 0)
                        conflicts.Add($"{row.Node.Table} #{row.Node.Id}: kaynak/hedef dönem kilitli.");
                }
            }

            foreach(var fk in CooperativeCompanyTransferCatalog.Edges.Where(e=>e.Table==row.Node.Table))
            {
                // Skips null, empty, 0, -1 and non-positive values.
                if(!HasValue(source.GetValueOrDefault(fk.Field))||I(source,fk.Field)<=0)continue;
                bool parent=await Matches(row.Node.Table,row.Node.Id,fk.Predicate,ct);
                // A link whose predicate fails is no dependency, matching how Graph followed it.
                if(!parent)continue;
                var dependency=new Node(fk.Target,I(source,fk.Field));
                // Graph enqueued the same target, so a missing entry aborts the transfer.
                if(!sourceRows.ContainsKey(dependency))throw new CardRuleException("Aktarım bağı çözümlenemedi.");
                dependencies[row.Node].Add((fk.Field,dependency));
            }
            // Fields already covered by dependencies; the mapping and leftover-link checks below
            // skip them.
            var handled=dependencies[row.Node].Select(d=>d.Item1).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // These two fields get no mapping, so a value not covered by a dependency becomes a
            // conflict.
            foreach(var field in new[]{"HareketBelgeId","KaynakBelgeReferans"})
                if(HasValue(source.GetValueOrDefault(field))&&!handled.Contains(field))
                    conflicts.Add($"Kaynak bağlantısı adaptörü gerekli: {row.Node.Table}.{field}");

            foreach(var reference in CooperativeCompanyTransferCatalog.References.Where(r=>source.ContainsKey(r.Field)&&HasValue(source[r.Field])))
            {
                // On Cekler, BankaId is treated as a company-scoped reference to Bankalar keyed by
                // ID with code Kodu, replacing the catalog entry.
                var sourceField=reference.Field=="BankaId"&&row.Node.Table=="Cekler"?new CooperativeTransferReference("BankaId","Bankalar","ID","Kodu",true):reference;
                if(handled.Contains(sourceField.Field))continue;
                // BolumKodu and GrupKodu hold codes, so they are looked up and written by the code
                // column; other fields hold keys.
                bool codeField=sourceField.Field is "BolumKodu"or"GrupKodu";
                var sourceKey=Convert.ToString(source[sourceField.Field])??"";
                var sourceValues=await Read(sourceDatabase,sourceField.Table,$"{Q(codeField?sourceField.Code:sourceField.Key)}=@key{(sourceField.Scoped?" AND SirketKodu=@company":"")}",ct,("@key",source[sourceField.Field]),("@company",context.Company));
                if(sourceValues.Count!=1)throw new CardRuleException($"Kaynak tanım eşlemesi bulunamadı: {sourceField.Table} · {sourceKey}");
                CheckReference(sourceValues[0],context,sourceField.Table);
                var mapping=input.Maps?.SingleOrDefault(m=>m.Table==sourceField.Table&&m.SourceKey==sourceKey);
                // Without a map, the target is found by the source definition's code. With a map,
                // it is found by TargetKey against the key column, or the code column for code
                // fields. Example: a field holding 12 whose source row has code A1 and no map
                // finds the target row with code A1 and writes that row's key, say 40.
                var targetValues=await Read(target.Database,sourceField.Table,$"{Q(mapping is null?sourceField.Code:codeField?sourceField.Code:sourceField.Key)}=@key{(sourceField.Scoped?" AND SirketKodu=@company":"")}",ct,("@key",mapping?.TargetKey??sourceValues[0][sourceField.Code]),("@company",target.Context.Company));
                targetBasisRows.Add(new{table=sourceField.Table,sourceKey,source=sourceValues,target=targetValues});
                // No match or several matches leave the field unmapped and record an unfound
                // mapping entry.
                if(targetValues.Count!=1)
                {
                    conflicts.Add($"Hedef tanım seçilmeli: {sourceField.Table} · {S(sourceValues[0],sourceField.Code)}");
                    financialBasisRow.Add(new{table=sourceField.Table,sourceKey,targetCode=S(sourceValues[0],sourceField.Code),targetId="",found=false});
                    continue;
                }
                CheckReference(targetValues[0],target.Context,sourceField.Table);
                var value=targetValues[0][codeField?sourceField.Code:sourceField.Key];
                source[sourceField.Field]=value;handled.Add(sourceField.Field);
                financialBasisRow.Add(new{table=sourceField.Table,sourceKey,targetCode=S(sourceValues[0],sourceField.Code),targetId=Convert.ToString(value),found=true});
                // Cash and bank accounts must use currencies with the same central bank code on
                // both sides.
                if(sourceField.Table is"KasaKartlari"or"BankaHesaplari")
                {
                    var sourceCurrency=await Read(sourceDatabase,"Dovizturleri","DovizTuru=@id",ct,("@id",I(sourceValues[0],"DovizTuru")));
                    var targetCurrency=await Read(target.Database,"Dovizturleri","DovizTuru=@id",ct,("@id",I(targetValues[0],"DovizTuru")));
                    targetBasisRows.Add(new{source=sourceCurrency,target=targetCurrency});
                    if(sourceCurrency.Count!=1||targetCurrency.Count!=1||S(sourceCurrency[0],"MerkezBankasıKodu")!=S(targetCurrency[0],"MerkezBankasıKodu"))
                        conflicts.Add($"Hesap dövizi uyuşmuyor: {sourceField.Table}");
                }
            }

            // Any remaining positive field ending in Id that is not the key, not handled and not
            // global has no rewrite rule, so it becomes a conflict.
            foreach(var link in row.Values.Where(p=>p.Key.EndsWith("Id",StringComparison.OrdinalIgnoreCase)&&HasValue(p.Value)&&int.TryParse(Convert.ToString(p.Value),out var v)&&v>0))
                if(!link.Key.Equals(CooperativeCompanyTransferCatalog.Tables[row.Node.Table].Key,StringComparison.OrdinalIgnoreCase)
                   && !handled.Contains(link.Key)
                   && !CooperativeCompanyTransferCatalog.GlobalIds.Contains(link.Key))
                    conflicts.Add($"Bağlantı adaptörü gerekli: {row.Node.Table}.{link.Key}");
            // The projected row must also pass the target context's department and hidden-document
            // rules; a failure throws instead of adding a conflict.
            if((source.ContainsKey("BolumKodu")&&!target.Context.Access.Unrestricted&&!target.Context.Access.Departments.Contains(S(source,"BolumKodu"),StringComparer.Ordinal))||(source.GetValueOrDefault("GizliBelge")is true&&!target.Context.CanHidden))throw new ErpAccessDeniedException();
            if(source.ContainsKey("SirketKodu"))source["SirketKodu"]=target.Context.Company;
            if(row.Node.Table=="SicilKartlari")
            {
                // Uses the caller's code for this member or keeps the current one; it must be
                // non-blank and unused in the target company.
                var code=input.Codes?.SingleOrDefault(c=>c.Id==row.Node.Id)?.Code??S(source,"Kodu");
                if(string.IsNullOrWhiteSpace(code))conflicts.Add("Hedef sicil kodunu girin.");
                source["Kodu"]=code;
                var existing=await Read(target.Database,"SicilKartlari","SirketKodu=@company AND Kodu=@code",ct,("@company",target.Context.Company),("@code",code));
                targetBasisRows.Add(existing);
                if(existing.Count>0)conflicts.Add($"Hedef sicil kodu kullanımda: {code}");
            }
            if(row.Node.Table is"CekSenetBordrolari"or"CariHareketFisleri"or"KasaFisleri"or"BankaFisleri"or"SicilKartHareketleri"or"SicilKartTopluFisler"or"MuhasebeFisleri")
            {
                // Document numbers must be free in the target company. When a Turu column exists
                // the type must match too, and ISNULL makes two nulls equal.
                var same=await Read(target.Database,row.Node.Table,"SirketKodu=@company AND No=@no"+(source.ContainsKey("Turu")?" AND ISNULL(Turu,-999)=ISNULL(@type,-999)":""),ct,("@company",target.Context.Company),("@no",source.GetValueOrDefault("No")),("@type",source.GetValueOrDefault("Turu")));
                targetBasisRows.Add(same);
                if(same.Count>0)conflicts.Add($"Hedef fiş numarası kullanımda: {row.Node.Table} · {S(source,"No")}");
            }
            projected[row.Node]=source;
        }
        // Runs the reference guard on each source row, with Conventional's column names and a
        // predicate that picks the dbo columns that are catalog edges into this table. Guard
        // failures become conflicts.
        foreach(var row in rows)
        {
            var conventional=Conventional(row.Node.Table);
            try{await SqlRecordReferenceGuard.DemandNone(connection,tx,timeout,row.Node.Table,CooperativeCompanyTransferCatalog.Tables[row.Node.Table].Key,row.Node.Id,conventional,
                (schema,table,column)=>schema=="dbo"&&CooperativeCompanyTransferCatalog.Edges.Any(e=>e.Table==table&&e.Field==column&&e.Target==row.Node.Table),
                ct,null);
            }catch(CardRuleException ex){conflicts.Add(ex.Message);}
        }

        // The finally restores the source database even if a schema read throws.
        await Use(target.Database);
        try
        {
            foreach(var table in rows.Select(r=>r.Node.Table).Distinct())
            {
                schemas[table]=await SqlRecordSchema.Read(connection,tx,table,timeout,ct);
                // Every projected field must exist as a target column, compared
                // case-insensitively.
                foreach(var field in projected.Where(p=>p.Key.Table==table).SelectMany(p=>p.Value.Keys).Distinct())
                    if(!schemas[table].Any(s=>S(s,"name").Equals(field,StringComparison.OrdinalIgnoreCase)))
                        conflicts.Add($"Hedef şema alanı eksik: {table}.{field}");
            }
        }
        finally{await Use(sourceDatabase);}
        // Hashing the schemas means a target schema change also changes the version.
        targetBasisRows.Add(schemas);
        var version=CooperativeStore.Version(new{source=context.Scope,target=target.Id,targetScope=target.Context.Scope,rows=rows.Select(r=>new{r.Node,r.Values}),projected=projected.Select(p=>new{p.Key,p.Value}),evidence=targetBasisRows});

        // Repeatedly takes the first pending row whose dependencies are all placed; for example, a
        // voucher depending on a member waits until the member is placed. If no row qualifies, the
        // rest form a cycle. That is recorded and the order stays incomplete, and the conflict
        // blocks execute.
        var order=new List<Row>();
        var pending=rows.ToList();
        while(pending.Count>0)
        {
            var next=pending.FirstOrDefault(r=>dependencies[r.Node].All(d=>order.Any(o=>o.Node==d.Item2)));
            if(next is null)
            {
                conflicts.Add("Bağlı kayıtlar döngü içeriyor; kimlik atama adaptörü gerekli.");
                break;
            }
            order.Add(next);
            pending.Remove(next);
        }
        var members=rows.Where(r=>r.Node.Table=="SicilKartlari").Select(r=>new{id=r.Node.Id,code=S(r.Values,"Kodu"),name=S(r.Values,"Adi")+" "+S(r.Values,"Soyadi"),targetCode=S(projected[r.Node],"Kodu")}).ToArray();
        // Two members given one target code would collide in the target.
        if(members.GroupBy(m=>m.targetCode,StringComparer.OrdinalIgnoreCase).Any(g=>g.Count()>1))
            conflicts.Add("Hedef sicil kodları birbirinden farklı olmalıdır.");
        var tables=rows.GroupBy(r=>r.Node.Table).Select(g=>new{table=g.Key,count=g.Count()}).ToArray();
        var totals=rows.Where(r=>r.Node.Table=="SicilKartHareketleri").Select(r=>r.Values).ToArray();
        // Sums only SicilKartHareketleri rows; missing values count as 0.
        decimal Total(string key)=>totals.Sum(r=>Convert.ToDecimal(r.GetValueOrDefault(key)??0));

        // Commits the read-only transaction to release the locks; canExecute is true only when no
        // conflict was found.
        if(!execute)
        {
            await tx.CommitAsync(ct);
            return new{scope=context.Scope,version,target=target.Id,targetName=target.Name,members,tables,mappings=financialBasisRow,conflicts=conflicts.Distinct().ToArray(),debit=Total("Borc"),credit=Total("Alacak"),interest=Total("FaizTutari"),canExecute=conflicts.Count==0};
        }
        // When conflicts exist they are reported; otherwise the failure means the version or
        // confirmation is missing.
        if(!input.Confirmed||input.Version!=version||conflicts.Count>0)throw new CardRuleException(conflicts.Count>0?string.Join("\n",conflicts.Distinct()):"Kaynak/hedef kayıtlar değişti. Önizlemeyi yenileyin.");

        var ids=new Dictionary<Node,int>();
        // Old split GUID to fresh GUID, so rows that shared an old GUID share the new one.
        var localProtections=new Dictionary<string,string>(StringComparer.Ordinal);
        await Use(target.Database);
        try
        {
        foreach(var row in order)
        {
            var values=new Dictionary<string,object?>(projected[row.Node]);
            // The order guarantees each dependency was already written and has a new id.
            foreach(var (field,dependency) in dependencies[row.Node])values[field]=ids[dependency];
            // Identity, generated and rowversion columns are dropped, and the target assigns them.
            foreach(var definition in schemas[row.Node.Table].Where(s=>s.GetValueOrDefault("identityColumn")is true||s.GetValueOrDefault("generated")is true||S(s,"type")is "timestamp"or"rowversion"))values.Remove(S(definition,"name"));
            // Split GUID fields are rewritten in every table, and Guid as well in the split
            // tables.
            foreach(var fileField in new[]{"CekParcaGuid","SenetParcaGuid"}.Concat(row.Node.Table is"CekParcalama"or"SenetParcalama"?new[]{"Guid"}:Array.Empty<string>()))
                if(values.TryGetValue(fileField,out var oldValue)&&!string.IsNullOrWhiteSpace(Convert.ToString(oldValue))) {
                    // The prefix keeps a cheque GUID and a note GUID with the same text apart.
                    var key=(row.Node.Table.StartsWith("Senet")?"note:":"cheque:")+Convert.ToString(oldValue);
                    if(!localProtections.TryGetValue(key,out var newValue))localProtections[key]=newValue=Guid.NewGuid().ToString();
                    values[fileField]=newValue;
                }
            Stamp(values);
            SqlRecordSchema.Validate(schemas[row.Node.Table],values,true);
            // Key 0 makes the writer insert; the returned id feeds later dependents.
            ids[row.Node]=await SqlRecordWriter.Write(connection,tx,row.Node.Table,CooperativeCompanyTransferCatalog.Tables[row.Node.Table].Key,0,values,timeout,ct,null,null);
        }
        foreach(var member in members)
            await ErpBusinessLog.Write(connection,tx,timeout,target.Context.Company,context.UserId,context.UserName,39,1,ids[new Node("SicilKartlari",member.id)],"Bağlı kayıtlarla şirket aktarımı",true,ct,false,null,ErpBusinessLog.Card(member.targetCode,member.name,"Kaynak "+context.Company),null);
        }
        finally{await Use(sourceDatabase);}

        // Reverse dependency order deletes dependents before the rows they point at.
        foreach(var row in order.AsEnumerable().Reverse())
        {
            var source=row.Values;
            // Rows with No log date, number, amount from Tutar or Toplam, and description; other
            // rows log code, name and description.
            var detail=source.ContainsKey("No")
                ?ErpBusinessLog.Document(source.GetValueOrDefault("Tarih")as DateTime?,S(source,"No"),row.Node.Table,Convert.ToDecimal(source.GetValueOrDefault("Tutar")??source.GetValueOrDefault("Toplam")??0),null,null,null,S(source,"Aciklama"),"Tutar (TL)")
                :ErpBusinessLog.Card(S(source,"Kodu"),S(source,"Adi"),S(source,"Aciklama"));
            foreach(var (idField,targetTable,targetKeyField,codeField,nameField) in new[]{
                ("CariId","Cariler","CariId","Kodu","Adi"),
                ("KasaId","KasaKartlari","ID","KasaKodu","Adi"),
                ("BankaId","BankaHesaplari","ID","HesapKodu","HesapAdi"),
                ("BankaHesapId","BankaHesaplari","ID","HesapKodu","HesapAdi")})
            {
                // On Cekler, BankaId points at Bankalar rather than BankaHesaplari, so it is
                // skipped.
                if(I(source,idField)<=0||row.Node.Table=="Cekler"&&idField=="BankaId")continue;
                var found=(await Read(sourceDatabase,targetTable,$"{Q(targetKeyField)}=@id AND SirketKodu=@company",ct,("@id",I(source,idField)),("@company",context.Company))).SingleOrDefault();
                if(found is null)continue;
                CheckReference(found,context,targetTable);
                detail+=" · "+ErpBusinessLog.Fields(new (string,object?)[]{(idField,ErpBusinessLog.RecordName(S(found,codeField),S(found,nameField)))});
            }
            await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,Module(row.Node.Table),0,row.Node.Id,"Bağlı kayıt şirket aktarımı",false,ct,true,null,detail+" · Hedef "+target.Context.Company+" #"+ids[row.Node],null);
            using var delete=new SqlCommand($"DELETE dbo.{Q(row.Node.Table)} WHERE {Q(CooperativeCompanyTransferCatalog.Tables[row.Node.Table].Key)}=@id",connection,tx){CommandTimeout=timeout};
            delete.Parameters.AddWithValue("@id",row.Node.Id);
            // Exactly one row must be deleted. Anything else throws, and the rollback also undoes
            // the target inserts.
            if(await delete.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Kaynak kayıt değişti; aktarım geri alındı.");
        }
        foreach(var member in members)
            await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,39,1,member.id,"Bağlı kayıtlarla şirket aktarımı",false,ct,false,null,ErpBusinessLog.Card(member.code,member.name,"Hedef "+target.Context.Company),null);

        // Makes the target inserts and source deletes permanent together.
        await tx.CommitAsync(ct);
        return new{transferred=true,count=members.Length,tables,target=target.Id};
        }finally{this.tx=null;}
    }
    /// <summary>
    /// Overwrites whichever known audit user-name fields exist with the user name plus a fixed
    /// suffix, and the id fields with the user id; absent fields are not added.
    /// </summary>
    private void Stamp(Dictionary<string,object?> row)
    {
        foreach(var field in new[]{"Ekleyen","Duzenleyen","EkleyenKullaniciAdiSoyadi","DuzeltenKullaniciAdiSoyadi","Kaydeden","Degistiren","KayıtEden","KaydedenKullanici"})
            if(row.ContainsKey(field))row[field]=context.UserName+" · Web App";
        foreach(var field in new[]{"EkleyenKullaniciId","DuzeltenKullaniciId"})
            if(row.ContainsKey(field))row[field]=context.UserId;
    }
    /// <summary>
    /// Denies a Cariler row whose Turu is hidden for a restricted user, or any row with YetkiKodu
    /// outside the context's scope as judged by MaterialCardRules.InScope.
    /// </summary>
    private static void CheckReference(Dictionary<string,object?> row,CooperativeContext context,string table)
    {
        if(table=="Cariler"&&!context.Access.Unrestricted&&context.Access.HiddenTypes.Contains(Convert.ToInt16(row.GetValueOrDefault("Turu")??0)))
            throw new ErpAccessDeniedException();
        if(row.ContainsKey("YetkiKodu")&&!MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(row,"YetkiKodu"),S(row,"BolumKodu")))
            throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Prefixes are checked in order, and 6 covers the rest; for example, BankaHareketleri gives 7
    /// and Cekler gives 6.
    /// </summary>
    private static int Module(string table)
    {
        if(table.StartsWith("Sicil"))return 39;
        if(table.StartsWith("Muhasebe"))return 11;
        if(table.StartsWith("Banka"))return 7;
        if(table.StartsWith("Kasa"))return 4;
        if(table.StartsWith("Cari"))return 2;
        return 6;
    }
    /// <summary>
    /// Extra column names handed to the reference guard; unlisted tables get none.
    /// </summary>
    private static string[] Conventional(string table)=>table switch
    {
        "SicilKartlari"=>new[]{"SicilId"},
        "SicilKartHareketleri"=>new[]{"KooperatifSicilFisId","FaizHesapAnaHareketId"},
        "SicilKartTopluFisler"=>new[]{"TopluOdemeFisId"},
        "Cekler"=>new[]{"CekId"},
        "Senetler"=>new[]{"SenetId"},
        "BankaHareketleri"=>new[]{"BankaHareketId","BankHarId","KarsiIslemId"},
        "KasaFisleri"=>new[]{"KasaFisId","KasaHareketId"},
        "MuhasebeFisleri"=>new[]{"MuhasebeFisId","IlgiliFisId"},
        _=>Array.Empty<string>()
    };
    /// <summary>
    /// Value equality lets it serve as a dictionary key and compare with ==.
    /// </summary>
    private readonly record struct Node(string Table,int Id);
    /// <summary>
    /// Values are kept as read, before projection.
    /// </summary>
    private sealed record Row(Node Node,Dictionary<string,object?> Values);
}
