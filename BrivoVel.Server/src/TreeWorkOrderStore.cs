/*
 * Handles tree-based work orders: reading, listing, editing, completing and printing them, with
 * company, access-scope and owner checks. Read gathers the order header and every linked record
 * into a Snapshot, under HOLDLOCK inside the caller's transaction. Any linked row outside the
 * user's company or access scope aborts it with ErpAccessDeniedException. The snapshot's Version
 * string is the concurrency token: Open and List hand it out, and Edit and Complete reject a
 * request whose version no longer matches. Each public operation except Complete opens its own
 * serializable transaction on the shared connection, and commits only after all checks and writes
 * succeed.
 */
namespace BrivoVel.Server;
using BrivoVel.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

/// <summary>
/// Holds one connection, the request's ProductionDocumentContext and a command timeout, and uses
/// them for every query it issues.
/// </summary>
internal sealed class TreeWorkOrderStore
{
    private SqlConnection connection;
    private ProductionDocumentContext context;
    private int timeout;
    /// <summary>
    /// Runs inside the caller's transaction and never commits. It re-reads the snapshot, checks the
    /// version and the state rule, and requires the order to belong to the given tree before it
    /// writes anything.
    /// </summary>
    internal async Task Complete(int id, string version, int tree, SqlTransaction t, CancellationToken ct)
    {
        TreeWorkOrderStore.Snapshot s = await Read(id, t, ct);
        Check(s, version);
        TreeWorkOrderRules.DemandState(I(s.Header,"Durumu"),"complete");
        // A tree mismatch is reported as access denied rather than as a validation error.
        if (I(s.Header,"UrunAgaciId") != tree) throw new ErpAccessDeniedException();
        // Local server time is used both as the finish time and as the end point of the
        // elapsed-minutes calculation.
        var n = System.DateTime.Now;
        // Sets Durumu to 2, stamps BitirmeZamani, and lets TreeWorkOrderRules.Elapsed combine the
        // stored ToplamDakika with the span from BaslamaZamani to now; BaslamaZamani is passed as
        // null when it is missing or not a DateTime.
        await Write(t,"UrunAgacIsemirleri","Id",id,new(){["Durumu"]=2,["BitirmeZamani"]=n,["ToplamDakika"]=TreeWorkOrderRules.Elapsed(N(s.Header,"ToplamDakika"),s.Header.GetValueOrDefault("BaslamaZamani") as System.DateTime?,n)},ct);
        await Audit(t,s,"Üretimi Tamamla",ct);
    }

    public TreeWorkOrderStore(SqlConnection connection, ProductionDocumentContext context, int timeout)
    {
        this.connection = connection;
        this.context = context;
        this.timeout = timeout;
    }

    /// <summary>
    /// I, N and S read an int, decimal or string column from a row by delegating to
    /// ProductionRecipeStore, so conversion rules match that store.
    /// </summary>
    private static int I(IReadOnlyDictionary<string, object?> r, string k)
    {
        return ProductionRecipeStore.I(r,k);
    }
    private static decimal N(IReadOnlyDictionary<string, object?> r, string k)
    {
        return ProductionRecipeStore.N(r,k);
    }
    private static string S(IReadOnlyDictionary<string, object?> r, string k)
    {
        return ProductionRecipeStore.S(r,k);
    }
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction t, string sql, CancellationToken ct, params (string name, object? value)[] args)
    {
        return SqlRowReader.Read(connection,t,sql,timeout,ct,args);
    }
    /// <summary>
    /// Binds each tuple as a parameter, turning a null value into DBNull.Value; AddWithValue infers
    /// the SQL type from the runtime value.
    /// </summary>
    private async Task Exec(SqlTransaction t, string sql, CancellationToken ct, params (string name, object? value)[] args)
    {
        using var q = new SqlCommand(sql,connection,t) { CommandTimeout=timeout };
        foreach (var item in args)
        {
            q.Parameters.AddWithValue(item.name,item.value ?? DBNull.Value);
        }
        await q.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Reads the table schema and passes it, the values and an insert flag (true only when id is 0)
    /// to SqlRecordSchema.Validate before SqlRecordWriter performs the write.
    /// </summary>
    private async Task<int> Write(SqlTransaction t, string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,t,table,timeout,ct),values,id==0);
        return await SqlRecordWriter.Write(connection,t,table,key,id,values,timeout,ct);
    }
    /// <summary>
    /// Rejects a request whose scope token differs from the current session's, with status 409, so
    /// a screen opened under another user or company cannot save.
    /// </summary>
    private void Scope(string value)
    {
        if (value != context.Scope)
        {
            throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        }
    }
    /// <summary>
    /// Applies the user's unrestricted flag, authorization codes and departments to the row's
    /// YetkiKodu and BolumKodu.
    /// </summary>
    private bool Allowed(IReadOnlyDictionary<string, object?> row)
    {
        return MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(row,"YetkiKodu"),S(row,"BolumKodu"));
    }
    /// <summary>
    /// Loads one row by key, restricted to the current company and held under HOLDLOCK until the
    /// transaction ends. A missing row and a row from another company both surface as access
    /// denied.
    /// </summary>
    private async Task<Dictionary<string, object?>> Reference(string table, string key, int id, SqlTransaction t, CancellationToken ct)
    {
        Dictionary<string, object?> row = (await Rows(t,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@c",ct,("@id",id),("@c",context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Because && binds tighter than ||, the hidden-type test on Turu applies only to Cariler
        // rows; the scope test applies to every table.
        if (!Allowed(row) || table == "Cariler" && context.Access.HiddenTypes.Contains((short)I(row,"Turu")))
        {
            throw new ErpAccessDeniedException();
        }
        return row;
    }
    /// <summary>
    /// Validates every record the order points to before collecting its child lists; the first
    /// denied reference throws, so a caller never gets a partial snapshot.
    /// </summary>
    internal async Task<Snapshot> Read(int id, SqlTransaction t, CancellationToken ct)
    {
        Dictionary<string, object?> header = await Reference("UrunAgacIsemirleri","Id",id,t,ct);
        await Reference("Malzemeler","MalzemeId",I(header,"MalzemeId"),t,ct);
        // Both the order's own tree and its parent tree are checked; a zero or missing id skips
        // that lookup.
        foreach (string key in new []{"UrunAgaciId","AnaUrunAgacId"})
        {
            if (I(header,key) > 0)
            {
                await Reference("UrunAgaclari","Id",I(header,key),t,ct);
            }
        }
        if (I(header,"CariId") > 0)
        {
            await Reference("Cariler","CariId",I(header,"CariId"),t,ct);
        }
        if (I(header,"SiparisId") > 0)
        {
            await Reference("Siparisler","SiparisId",I(header,"SiparisId"),t,ct);
        }
        if (I(header,"TalepId") > 0)
        {
            await Reference("Talepler","Id",I(header,"TalepId"),t,ct);
        }
        if (I(header,"PlanlamaId") > 0)
        {
            // A linked plan brings its own material and requesting account into the check.
            Dictionary<string, object?> plan = await Reference("UretimPlanlama","Id",I(header,"PlanlamaId"),t,ct);
            if (I(plan,"MalzemeId") > 0)
            {
                await Reference("Malzemeler","MalzemeId",I(plan,"MalzemeId"),t,ct);
            }
            if (I(plan,"IsteyenCariId") > 0)
            {
                await Reference("Cariler","CariId",I(plan,"IsteyenCariId"),t,ct);
            }
        }
        // Detail rows are checked only through their materials; they are not part of the
        // company/scope test below.
        List<Dictionary<string, object?>> details = await Rows(t,"SELECT * FROM dbo.UrunAgacIsemirDetaylari WITH(HOLDLOCK) WHERE UrunAgaciIsEmriId=@id ORDER BY Id",ct,("@id",id));
        foreach (Dictionary<string, object?> row in details)
        {
            if (I(row,"MalzemeId") > 0)
            {
                await Reference("Malzemeler","MalzemeId",I(row,"MalzemeId"),t,ct);
            }
        }
        List<Dictionary<string, object?>> ops = await Rows(t,"SELECT * FROM dbo.UrunAgacIsemirleriOperasyonlari WITH(HOLDLOCK) WHERE UrunAgaciIsEmriId=@id ORDER BY Id",ct,("@id",id));
        // Only production rows flagged UrunAgaci=1 belong to tree work orders.
        List<Dictionary<string, object?>> productions = await Rows(t,"SELECT * FROM dbo.Uretimler WITH(HOLDLOCK) WHERE IsEmriId=@id AND UrunAgaci=1 ORDER BY UretimId",ct,("@id",id));
        List<Dictionary<string, object?>> entries = await Rows(t,"SELECT * FROM dbo.UrunAgacIsemirleriOperasyonlariUretimleri WITH(HOLDLOCK) WHERE UrunAgaciIsEmriId=@id ORDER BY Id",ct,("@id",id));
        List<Dictionary<string, object?>> subs = await Rows(t,"SELECT * FROM dbo.FasonTakibi WITH(HOLDLOCK) WHERE AnaUrunAgaciIsEmriId=@id ORDER BY Id",ct,("@id",id));
        // Operations, productions, operation entries and subcontract trackings must each carry the
        // current company and pass the scope check; one failing row denies the whole order.
        if (ops.Concat(productions).Concat(entries).Concat(subs).Any(r => S(r,"SirketKodu") != context.Company || !Allowed(r)))
        {
            throw new ErpAccessDeniedException();
        }
        // Subcontract movements are reached through the tracking rows joined on
        // AnaUrunAgaciIsEmriId and get no row-level check of their own.
        List<Dictionary<string, object?>> by = await Rows(t,"SELECT m.* FROM dbo.FasonHareketleri m WITH(HOLDLOCK) JOIN dbo.FasonTakibi f WITH(HOLDLOCK) ON f.Id=m.FasonTakipId WHERE f.AnaUrunAgaciIsEmriId=@id ORDER BY m.Id",ct,("@id",id));
        return new(header,details,ops,productions,entries,subs,by);
    }
    /// <summary>
    /// Non-admins may act only on orders they added; an order with no recorded creator is open to
    /// everyone.
    /// </summary>
    private void Own(Snapshot s)
    {
        if (!context.Admin && s.Header.GetValueOrDefault("EkleyenKullaniciId") != null && I(s.Header,"EkleyenKullaniciId") != context.UserId)
        {
            throw new CardRuleException("Akış gereği yalnız kendi eklediğiniz iş emirlerini düzenleyebilir veya silebilirsiniz.",403);
        }
    }
    /// <summary>
    /// Compares version strings exactly; any difference yields 409 and the client must reload.
    /// </summary>
    private static void Check(Snapshot s, string version)
    {
        if (s.Version != version)
        {
            throw new CardRuleException("İş emri veya bağlı kayıtları değişti. Yeniden yükleyin.",409);
        }
    }
    /// <summary>
    /// The material is read again for its code and name. The log fields come from the snapshot
    /// passed in, so after an edit they reflect the values read before the write.
    /// </summary>
    private async Task Audit(SqlTransaction t, Snapshot s, string action, CancellationToken ct, bool deleted = false)
    {
        Dictionary<string, object?> m = await Reference("Malzemeler","MalzemeId",I(s.Header,"MalzemeId"),t,ct);
        await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.Name,9,1,I(s.Header,"Id"),"Ürün Ağacı İş Emri · "+action,false,ct,deleted,null,ErpBusinessLog.Fields([("Tarih",s.Header.GetValueOrDefault("Tarih")),("No",S(s.Header,"No")),("Tür","Ürün Ağacı İş Emri"),("Malzeme Kodu",S(m,"Kodu")),("Malzeme Adı",S(m,"Adi")),("Miktar",N(s.Header,"Miktar")),("Birim",S(s.Header,"Brm")),("Açıklama",S(s.Header,"Aciklama"))]));
    }
    /// <summary>
    /// Returns what the edit screen needs: the session scope token, the version, and six header
    /// fields. Edit later checks the first two.
    /// </summary>
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        // Disposing the transaction through the await using without committing rolls it back, so
        // any exception leaves nothing held. The cast exposes the SqlTransaction the helpers
        // require.
        DbTransaction c = await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        await using var x = c;
        var t = (SqlTransaction)c;
        Snapshot s = await Read(id,t,ct);
        Own(s);
        // Brm is shown here but is not among the fields Edit accepts.
        Dictionary<string, object?> fields = new []{"Tarih","TerminTarihi","No","Aciklama","Miktar","Brm"}.ToDictionary(k => k,k => s.Header.GetValueOrDefault(k));
        await c.CommitAsync(ct);
        return new {scope=context.Scope,version=s.Version,values=fields};
    }
    /// <summary>
    /// Order matters here: scope and null-input checks run before any transaction, then version and
    /// ownership are checked against a fresh locked snapshot before parsing or writing.
    /// </summary>
    internal async Task<object> Edit(TreeWorkOrderEdit input, CancellationToken ct)
    {
        Scope(input.Scope);
        if (input.Values == null)
        {
            throw new ArgumentException("İş emri alanları gerekli.");
        }
        DbTransaction c = await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        await using var x = c;
        var t = (SqlTransaction)c;
        Snapshot s = await Read(input.Id,t,ct);
        Check(s,input.Version);
        Own(s);
        ProductionField[] f =
        [
            new("Tarih","Tarih","date"),
            new("TerminTarihi","Termin Tarihi","date"),
            new("No","No","text"),
            new("Aciklama","Açıklama","text"),
            new("Miktar","Miktar","decimal")
        ];
        // Only the five declared fields can be parsed from the input; anything else the client
        // sends has no field definition to match.
        Dictionary<string, object?> v = ProductionDefinitions.Parse(f,input.Values);
        // When No is not being changed, the stored number is still checked for duplicates.
        object? number = v.GetValueOrDefault("No") ?? s.Header.GetValueOrDefault("No");
        // UPDLOCK with HOLDLOCK keeps the range locked, so a concurrent transaction cannot add an
        // order with the same number before this one commits.
        var duplicate = await Rows(t,"SELECT Id FROM dbo.UrunAgacIsemirleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND No=@no AND Id<>@id",ct,("@c",context.Company),("@no",number),("@id",input.Id));
        if (duplicate.Count > 0)
        {
            throw new CardRuleException("Bu numaralı iş emri mevcut.",409);
        }
        if (v.ContainsKey("Miktar"))
        {
            Dictionary<string, object?> material = await Reference("Malzemeler","MalzemeId",I(s.Header,"MalzemeId"),t,ct);
            // Resolves the unit factor from the material with the order's stored unit; a BrmSira
            // of 0 is sent as 1, and a null BrmCarpani is passed as null rather than 0.
            var resolution = InvoiceUnits.Resolve(material,new InvoiceLineInput(0,I(s.Header,"MalzemeId"),S(s.Header,"Brm"),N(v,"Miktar"),System.Decimal.Zero,System.Decimal.Zero,System.Array.Empty<decimal>(),"",I(s.Header,"BrmSira")==0?1:I(s.Header,"BrmSira"),s.Header.GetValueOrDefault("BrmCarpani") == null ? null : N(s.Header,"BrmCarpani"),null,null,null,0,null,null,null,null,null,null,null,null));
            // Keeps the base-unit quantity in step with the edited quantity. For example, Miktar 5
            // with a factor of 12 stores AnaMiktari 60.
            v["AnaMiktari"]=N(v,"Miktar")*resolution.Factor;
        }
        await Write(t,"UrunAgacIsemirleri","Id",input.Id,v,ct);
        await Audit(t,s,"Düzenle",ct);
        await c.CommitAsync(ct);
        return new {id=input.Id};
    }
    /// <summary>
    /// Builds one flat row per visible order whose status matches the filter, enriched with names
    /// of linked records and operation progress.
    /// </summary>
    internal async Task<object> List(int filter, CancellationToken ct)
    {
        // The result of this call is ignored, so only an exception it throws can affect the
        // request.
        TreeWorkOrderRules.Matches(0,filter);
        DbTransaction c = await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        await using var x = c;
        var t = (SqlTransaction)c;
        List<Dictionary<string, object?>> result = [];
        // This first query has no lock hint or scope check; those come from Read for each
        // surviving row.
        foreach (Dictionary<string, object?> row in await Rows(t,"SELECT Id,Durumu FROM dbo.UrunAgacIsemirleri WHERE SirketKodu=@c ORDER BY Id",ct,("@c",context.Company)))
        {
            if (!TreeWorkOrderRules.Matches(I(row,"Durumu"),filter))
            {
                continue;
            }
            Snapshot s;
            try
            {
                s = await Read(I(row,"Id"),t,ct);
            }
            catch (ErpAccessDeniedException)
            {
                continue;
            }
            Dictionary<string, object?> h = s.Header;
            Dictionary<string, object?> material = await Reference("Malzemeler","MalzemeId",I(h,"MalzemeId"),t,ct);
            Dictionary<string, object?> item = new []{"Id","Tarih","No","Aciklama","Miktar","Brm","TerminTarihi","SiparisId","TalepId","OnaylayanAdiSoyadi","OnaylamaZamani","OnaylayanKullaniciId","OnayliTerminZamani","TerminOnaylayan","CariId","UrunAgaciId","AnaUrunAgacId"}.ToDictionary(k => k,k => h.GetValueOrDefault(k));
            item["MKodu"]=S(material,"Kodu");
            item["MAdi"]=S(material,"Adi");
            item["DurumKodu"]=I(h,"Durumu");
            item["DurumuYazi"]=TreeWorkOrderRules.Status(I(h,"Durumu"));
            item["AltEmir"]=I(h,"AnaUrunAgacId")>0;
            item["Onaylandi"]=I(h,"OnaylayanKullaniciId")>0;
            // Each row carries the same version string that Edit and Complete compare, so it can
            // be sent back from the list.
            item["version"]=s.Version;
            Dictionary<string, object?>? tree = I(h,"UrunAgaciId")>0 ? await Reference("UrunAgaclari","Id",I(h,"UrunAgaciId"),t,ct) : null;
            item["UrunAgaciAdi"]=tree!=null?tree.GetValueOrDefault("Adi"):null;
            // Maps UretimSeriDavranimi values 0, 1 and 2 to their labels; a missing tree, a null
            // value or any other number gives an empty string.
            item["UrunAgaciSeriDavranimiYazi"]=tree?.GetValueOrDefault("UretimSeriDavranimi") == null ? "" : I(tree,"UretimSeriDavranimi") == 0 ? "Otomatik Seri No Oluştur" : I(tree,"UretimSeriDavranimi") == 1 ? "Mevcut Seriden Seçip Seriye Üretecek" : I(tree,"UretimSeriDavranimi") == 2 ? "Sarfdan Gelen Seri Taşınacak" : "";
            Dictionary<string, object?>? parent = I(h,"AnaUrunAgacId")>0 ? await Reference("UrunAgaclari","Id",I(h,"AnaUrunAgacId"),t,ct) : null;
            // A missing parent tree yields an empty string here, while a missing tree above yields
            // null.
            item["AnaUrunAgacAdi"]=parent!=null?parent.GetValueOrDefault("Adi"):"";
            // Produces CariAdi and CariKodu for the account, and SiparisNo/SiparisTarih or
            // TalepNo/TalepTarih for the order and request.
            foreach ((string Id,string Table,string Key,string Prefix) rule in new []{("CariId","Cariler","CariId","Cari"),("SiparisId","Siparisler","SiparisId","Siparis"),("TalepId","Talepler","Id","Talep")})
            {
                if (I(h,rule.Id)>0)
                {
                    Dictionary<string, object?> related = await Reference(rule.Table,rule.Key,I(h,rule.Id),t,ct);
                    foreach (string key in rule.Prefix=="Cari"?new []{"Adi","Kodu"}:new []{"No","Tarih"})
                    {
                        item[rule.Prefix+key]=related.GetValueOrDefault(key);
                    }
                }
            }
            // Total operation quantity is operations times base quantity. For example, 3
            // operations with AnaMiktari 60 give 180; completed entries summing to 90 are then
            // passed to Completion with 180.
            item["ToplamOperasyonMiktari"]=s.Operations.Count*N(h,"AnaMiktari");
            item["TamamlananOperasyonMiktari"]=s.OperationProductions.Sum(p => N(p,"TamamlananMiktar"));
            item["OperasyonTamamlanmaOran"]=TreeWorkOrderRules.Completion(N(item,"ToplamOperasyonMiktari"),N(item,"TamamlananOperasyonMiktari"));
            if (I(h,"PlanlamaId")>0)
            {
                Dictionary<string, object?> plan = await Reference("UretimPlanlama","Id",I(h,"PlanlamaId"),t,ct);
                foreach (string key in new []{"Id","No","Tarih","Aciklama"})
                {
                    item["Planlama"+key]=plan.GetValueOrDefault(key);
                }
                item["PlanlamaMiktari"]=plan.GetValueOrDefault("Miktar");
                // Adds PlanlananMalzemeKodu/Adi and PlanlananCariKodu/Adi only when the plan
                // points to them.
                foreach ((string RowKey,string Table,string Key,string Prefix) rule in new []{("MalzemeId","Malzemeler","MalzemeId","PlanlananMalzeme"),("IsteyenCariId","Cariler","CariId","PlanlananCari")})
                {
                    if (I(plan,rule.RowKey)>0)
                    {
                        Dictionary<string, object?> related = await Reference(rule.Table,rule.Key,I(plan,rule.RowKey),t,ct);
                        item[rule.Prefix+"Kodu"]=related.GetValueOrDefault("Kodu");
                        item[rule.Prefix+"Adi"]=related.GetValueOrDefault("Adi");
                    }
                }
            }
            result.Add(item);
        }
        await c.CommitAsync(ct);
        return result;
    }
    /// <summary>
    /// Produces one row for the order, or one row per operation when operations is true. Each
    /// operation row starts as a copy of the header and is then overlaid with operation columns.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(int id, bool operations, CancellationToken ct)
    {
        DbTransaction c = await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        await using var x = c;
        var t = (SqlTransaction)c;
        Snapshot s = await Read(id,t,ct);
        // Printing the operations form for an order without operations is refused with 409.
        if (operations && s.Operations.Count == 0)
        {
            throw new CardRuleException("İş emrinde ürün ağacına ait operasyon yok.",409);
        }
        Dictionary<string, object?> h = s.Header;
        Dictionary<string, object?> material = await Reference("Malzemeler","MalzemeId",I(h,"MalzemeId"),t,ct);
        Dictionary<string, object?> header = new []{"Aciklama","AnaMiktari","Acil","CariId","KaliteKontrolVar","KaliteKontrolDinamikId","ZamanAtamasiTuru","ZamanAtamasiAciklama","EklemeZamani","EkleyenKullaniciAdi","EkleyenKullaniciId","OnaylamaZamani","OnaylayanAdiSoyadi","OnayliTerminZamani","Brm","BrmCarpani","BrmSira","Durumu","MalzemeId","Miktar","No","SirketKodu","Tarih","Id"}.ToDictionary(k => k,k => h.GetValueOrDefault(k));
        header["MalzemeAdi"]=S(material,"Adi");
        header["MalzemeKodu"]=S(material,"Kodu");
        header["Birim"]=S(h,"Brm");
        header["KalemMiktar"]=N(h,"Miktar");
        foreach (string key in new []{"Brm1","Brm2","Brm3","Brm1BrutKg","Brm1NetKg","Brm2BrutKg","Brm2NetKg"})
        {
            header["Malzeme"+key]=material.GetValueOrDefault(key);
        }
        foreach (int index in new []{2,3,4})
        {
            header["MalzemeBrmCarpan"+index]=material.GetValueOrDefault("Brm"+index+"Carpan");
        }
        // KoliIcı repeats the second unit multiplier under its own column name.
        header["KoliIcı"]=material.GetValueOrDefault("Brm2Carpan");
        // With no account, an empty dictionary stands in, so every Cari column becomes an empty
        // string; order columns below stay null instead.
        Dictionary<string, object?> current = I(h,"CariId")>0 ? await Reference("Cariler","CariId",I(h,"CariId"),t,ct) : new();
        foreach (string key in new []{"Kodu","Adi","Adres","Il","Ilce","Ulke"})
        {
            header["Cari"+key]=current.GetValueOrDefault(key) ?? "";
        }
        Dictionary<string, object?> order = I(h,"SiparisId")>0 ? await Reference("Siparisler","SiparisId",I(h,"SiparisId"),t,ct) : new();
        foreach ((string Alias, string Column) in new []{("SiparisNo","No"),("SiparisTarihi","Tarih"),("SiparisIstenilenZaman","TerminTarihi"),("SiparisAciklama","Aciklama"),("SiparisBelgeNo","BelgeNo"),("SiparisOzelKod","Ozelkod")})
        {
            header[Alias]=order.GetValueOrDefault(Column);
        }
        List<Dictionary<string, object?>> rows = [];
        if (!operations)
        {
            rows.Add(header);
        }
        else
        {
            // Operations are printed by SiraNo, with Id breaking ties.
            foreach (Dictionary<string, object?> o in s.Operations.OrderBy(o => N(o,"SiraNo")).ThenBy(o => I(o,"Id")))
            {
                Dictionary<string, object?> r = new(header);
                // Aciklama, SirketKodu, Tarih and Id from the operation overwrite the header
                // values with those names in each operation row.
                foreach (string key in new []{"Aciklama","HazirlikSuresiDk","SiraNo","OperasyonId","IslemSuresiDk","GercekSureDk","SirketKodu","Tarih","Id"})
                {
                    r[key]=o.GetValueOrDefault(key);
                }
                // Operation definitions may belong to the company or have no company; a missing
                // definition denies the print.
                Dictionary<string, object?> op = (await Rows(t,"SELECT Adi,Aciklama,No,DkBasiMaliyet FROM dbo.UretimOperasyonlari WHERE Id=@id AND (SirketKodu=@c OR SirketKodu IS NULL)",ct,("@id",I(o,"OperasyonId")),("@c",context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                foreach (string key in new []{"Adi","Aciklama","No"})
                {
                    r["Operasyon"+key]=op.GetValueOrDefault(key);
                }
                // The per-minute cost is blanked unless the user may see prices.
                r["OperasyonDkMaliyet"]=context.CanPrices ? op.GetValueOrDefault("DkBasiMaliyet") : null;
                rows.Add(r);
            }
        }
        // Columns are the distinct keys in first-seen order. Each column's type comes from its
        // first non-null value across all rows: DateTime → dateTime, bool → boolean,
        // short/int/long → int, decimal/double → decimal, otherwise string. A column that is null
        // in every row, such as SiparisNo when there is no order, becomes string.
        ReportDataColumn[] columns = rows.SelectMany(r => r.Keys).Distinct().Select(key => new ReportDataColumn(key,rows.Select(r => r.GetValueOrDefault(key)).FirstOrDefault(v => v != null) is System.DateTime ? "dateTime" : rows.Select(r => r.GetValueOrDefault(key)).FirstOrDefault(v => v != null) is bool ? "boolean" : rows.Select(r => r.GetValueOrDefault(key)).FirstOrDefault(v => v != null) is short or int or long ? "int" : rows.Select(r => r.GetValueOrDefault(key)).FirstOrDefault(v => v != null) is decimal or double ? "decimal" : "string")).ToArray();
        await c.CommitAsync(ct);
        return new("NewDataSet","Table1",operations?"XtraReportTreeOperationsWeb":"XtraReportTreeWorkOrderWeb",[new ReportDataTable("Table1",columns,rows)]);
    }
    /// <summary>
    /// Groups the locked header and its six child lists as read in one transaction; the lists keep
    /// the Id order their queries used.
    /// </summary>
    internal sealed record Snapshot(Dictionary<string,object?> Header,List<Dictionary<string,object?>> Details,List<Dictionary<string,object?>> Operations,List<Dictionary<string,object?>> Productions,List<Dictionary<string,object?>> OperationProductions,List<Dictionary<string,object?>> Subcontracts,List<Dictionary<string,object?>> SubcontractMovements)
    {
        /// <summary>
        /// Computed anew on each access from the whole record, so any change in the header or a
        /// child list changes the token.
        /// </summary>
        internal string Version=>SectoralDefinitionStore.Version(this);
    }
}
