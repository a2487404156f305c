/*
 * Builds the quote editor's view of one quote and the option lists and search results the editor
 * needs. Graph locks and loads a quote's header, lines and documents inside the caller's
 * transaction and derives a combined version string. Open calls Graph, or builds defaults for a
 * new quote, then strips fields the user may not see. It also reshapes the result for edit, copy
 * or inspect, and appends the lists from Options. Every query goes through Rows, which always
 * binds the current company as @company.
 */
using System.Data; using System.Globalization; using System.Text.Json; using Microsoft.Data.SqlClient; using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class QuoteEditorStore{
 /// <summary>
 /// Matching is ordinal and case-sensitive: exact names plus any field starting with Genel, Isk,
 /// Analiz, Tevfikat or Doviz, so "Isk3" or "DovizKuru" count as financial.
 /// </summary>
 static bool Financial(string field)=>field is "Brut" or "Net" or "Kdv" or "Masraf" or "EkKdv" or "Maliyet" or "KarZarar" or "BrmFiyati" || field.StartsWith("Genel",StringComparison.Ordinal) || field.StartsWith("Isk",StringComparison.Ordinal) || field.StartsWith("Analiz",StringComparison.Ordinal) || field.StartsWith("Tevfikat",StringComparison.Ordinal) || field.StartsWith("Doviz",StringComparison.Ordinal);
 /// <summary>
 /// Produces "user:company:quote:type", for example "7:2:quote:2".
 /// </summary>
 internal string Scope=>context.UserId+":"+context.CompanyId+":quote:"+mode.Type;
 Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? tx,string sql,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,[("@company",context.Company),..args]);
 /// <summary>
 /// A new PriceContractStore is built on every access, sharing this store's connection and timeout.
 /// </summary>
 PriceContractStore Cards=>new(connection,timeout,new(context.Company,context.UserId,context.UserName,context.Access,context.CompanyId));
 /// <summary>
 /// Factors use the invariant culture, so 2.5 is sent as "2.5" whatever the server locale.
 /// </summary>
 static object ExactUnits(Dictionary<string,object?> m)=>InvoiceUnits.Read(m).Select(u=>new{u.Sequence,name=u.Name,factor=u.Factor.ToString(CultureInfo.InvariantCulture)}).ToArray();
 /// <summary>
 /// Type 2 reads the sales option and any other type the purchase option; only a boolean true
 /// counts as VAT-included.
 /// </summary>
 internal bool VatIncluded=>context.CompanyOptions.GetValueOrDefault(mode.Type==2?"SatisBelgelerindeFiyatKdvDahil":"AlimBelgelerindeFiyatKdvDahil") is true;
 /// <summary>
 /// The access scope predicate is spliced into the SQL, and the access lists it may refer to are
 /// bound as JSON parameters. A missing row and a hidden row both end in ErpAccessDeniedException.
 /// Rows with no creator stay visible even when users may only see their own quotes.
 /// </summary>
 internal async Task<QuoteEditorGraph> Graph(int id,SqlTransaction tx,CancellationToken ct){var scope=await new SqlFinancialReportScope(connection,tx,context.Access,timeout).Where("Teklifler","h",ct);bool onlyOwn=!context.Admin && context.CompanyOptions.GetValueOrDefault("TeklifHerKullaniciKendiKaydiniGorsun") is true;var h=(await Rows(tx,$"SELECT h.* FROM dbo.Teklifler h WITH(UPDLOCK,HOLDLOCK) WHERE h.TeklifId=@id AND h.Turu=@type AND ({scope}) AND (@own=0 OR h.EkleyenKullaniciId=@user OR h.EkleyenKullaniciId IS NULL)",ct,("@id",id),("@type",mode.Type),("@own",onlyOwn),("@user",context.UserId),("@codes",JsonSerializer.Serialize(context.Access.Codes)),("@departments",JsonSerializer.Serialize(context.Access.Departments)),("@types",JsonSerializer.Serialize(context.Access.HiddenTypes)))).SingleOrDefault()??throw new ErpAccessDeniedException();
 // UPDLOCK with HOLDLOCK keeps these rows locked until the caller's transaction ends. Any line
 // from another company or quote type rejects the whole quote.
 var lines=await Rows(tx,"SELECT * FROM dbo.TeklifDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE TeklifId=@id ORDER BY ID",ct,("@id",id));foreach(var r in lines){if(S(r,"SirketKodu")!=context.Company || N(r,"Turu")!=mode.Type)throw new ErpAccessDeniedException();await Cards.Reference(false,(int)N(r,"MalzemeId"),tx,false,ct);}
 // The version wraps the header version and the '|'-joined line and document versions in one more
 // Version call.
 var docs=await Rows(tx,"SELECT * FROM dbo.TeklifDokuman WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id ORDER BY Id",ct,("@id",id));return new(h,lines,docs,CardRecordValues.Version(new Dictionary<string,object?>{["header"]=CardRecordValues.Version(h),["lines"]=string.Join('|',lines.Select(CardRecordValues.Version)),["documents"]=string.Join('|',docs.Select(CardRecordValues.Version))}));}
 /// <summary>
 /// Runs under Serializable isolation so the locks taken in Graph hold while the response is built.
 /// A new quote (id 0 or less) gets a currency type of at least 1: an option value of 0 becomes 1.
 /// </summary>
 internal async Task<object> Open(int id,string operation,CancellationToken ct){var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;try{var g=id>0?await Graph(id,t,ct):null;var h=g is null?new(){["Tarih"]=DateTime.Now,["No"]="",["Turu"]=mode.Type,["Durumu"]=0,["DovizTuru"]=Math.Max(1,(int)N(context.CompanyOptions,"DovizTuru")),["DovizKuru"]=1m}:new Dictionary<string,object?>(g.Header,StringComparer.OrdinalIgnoreCase);
 // The currency default is read at the header date, from sales settings for type 2 and purchase
 // settings otherwise, and it replaces the currency fields only on new quotes. EkBelge keys are
 // copied to an array before removal so the dictionary is not changed while enumerated.
 var defaultLineCurrency=await DocumentCurrencyDefaults.Read(connection,t,context.Company,context.CompanyOptions,mode.Type==2?"sales":"purchases",Convert.ToDateTime(h["Tarih"]),timeout,ct);if(g is null){h["DovizTuru"]=defaultLineCurrency.Type;h["DovizKuru"]=defaultLineCurrency.Rate;}foreach(var k in h.Keys.Where(k=>k.StartsWith("EkBelge",StringComparison.Ordinal)).ToArray())h.Remove(k);var lines=new List<object>();
 // unitSupported is true only when one material unit matches the line's sequence, name and factor
 // together. Cost and profit are removed for non-admins even when prices are visible.
 foreach(var l in g?.Lines??[]){var material=await Cards.Reference(false,(int)N(l,"MalzemeId"),t,false,ct);var d=new Dictionary<string,object?>(l,StringComparer.OrdinalIgnoreCase);d["Kodu"]=S(material,"Kodu");d["Adi"]=S(material,"Adi");d["Konum"]=await SqlMaterialLookupReader.FixedLocation(connection,t,material,timeout,ct);d["materialVersion"]=CardRecordValues.Version(material);d["units"]=ExactUnits(material);d["unitSupported"]=InvoiceUnits.Read(material).Any(u=>u.Sequence==N(l,"BrmSira") && u.Name==S(l,"Brm") && u.Factor==N(l,"BrmCarpani"));if(!PricesVisible)foreach(var p in d.Keys.Where(Financial).ToArray())d.Remove(p);if(!context.Admin){d.Remove("Maliyet");d.Remove("KarZarar");}lines.Add(PriceContractStore.Exact(d));}
 // The customer card is fetched only when CariId is positive.
 if(!PricesVisible)foreach(var p in h.Keys.Where(Financial).ToArray())h.Remove(p);if(!context.Admin){h.Remove("Maliyet");h.Remove("KarZarar");}var customer=(int)N(h,"CariId")>0?await Cards.Reference(true,(int)N(h,"CariId"),t,false,ct):null;
 // A copy clears number, status and realisation state and takes today's date. The transaction
 // commits only after the trade labels are read.
 if(operation=="copy"){h["No"]="";h["Tarih"]=DateTime.Now;h["GerceklesmeDurumu"]=0;h["Durumu"]=0;}var tradeLabels=await TradeLabels(g,t,ct);await tx.CommitAsync(ct);
 // kaynakGenelIskonto is the header discount minus the rounded sum of line discounts; for example,
 // a discount of 150 with lines of 40 and 60 gives 50. Copies get record id 0, keep the source id
 // and version, and drop attachments. Options runs after commit, without the transaction.
 return new{doviz=PricesVisible?defaultLineCurrency:null,miktarIlk=await Options(ct,(int)N(h,"PlasiyerId")),seciliMusteri=customer is null?null:new{id=customer["CariId"],c=S(customer,"Kodu"),name=S(customer,"Adi")},duzenlenebilir=PricesVisible,islemTuru=tradeLabels,kayitId=operation=="copy"?0:id,kaynakId=operation=="copy"?id:0,ekBelge=operation=="copy"?[]:AttachmentList(g),kaynakSurum=operation=="copy"?g!.Version:"",kaynakGenelIskonto=PricesVisible && g is not null?(N(g.Header,"Isk")-QuoteContractRules.Money(g.Lines.Sum(l=>N(l,"IskTutari")))).ToString(CultureInfo.InvariantCulture):"0",scope=Scope,surum=operation=="copy"?"":g?.Version??"",veri=PriceContractStore.Exact(h),satirlar=lines,sadece=operation=="inspect",duzenleme=operation!="inspect",tekliftip=mode,fiyatKdv=VatIncluded};}finally{await tx.DisposeAsync();}}
 /// <summary>
 /// Withholding codes sort company rows before shared ones, so grouping by code case-insensitively
 /// and keeping the first lets a company code override a shared code of the same name. Restricted
 /// users see only their departments, and only active projects inside their authorization scope.
 /// </summary>
 internal async Task<object> Options(CancellationToken ct,int existingSalesperson=0){var departments=await Rows(null,"SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",ct);if(!context.Access.Unrestricted)departments=departments.Where(r=>context.Access.Departments.Contains(S(r,"id"))).ToList();var warehouses=await Rows(null,"SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",ct);var projects=await Rows(null,"SELECT * FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND ISNULL(Durumu,0)=0 ORDER BY Kodu",ct);projects=projects.Where(r=>MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(r,"YetkiKodu"),S(r,"BolumKodu"))).ToList();var payments=await Rows(null,"SELECT ID id,OdemeKodu code,Aciklama name FROM dbo.OdemeTipleri WHERE SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='' ORDER BY ID",ct);var withholding=(await Rows(null,"SELECT Kodu id,Adi name,Pay pay,Payda denominator FROM dbo.TevkifatKodlari WHERE SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='' ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,Id",ct)).GroupBy(r=>S(r,"id"),StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).ToArray();var discountLabels=Enumerable.Range(1,6).Select(i=>new{v="Isk"+i,n="İsk"+i,e=true}).ToArray();
 // The user's active department or warehouse is preferred, else the first entry, else null;
 // warehouses match on code but return the id. An inactive salesperson still appears when it is
 // the quote's current one.
 return new{birimler=departments,ambarlar=warehouses,seciliBirim=(departments.FirstOrDefault(r=>S(r,"id")==S(context.UserOptions,"AktifBolum"))??departments.FirstOrDefault())?.GetValueOrDefault("id"),seciliAmbar=(warehouses.FirstOrDefault(r=>S(r,"code")==S(context.UserOptions,"AktifAmbarKodu"))??warehouses.FirstOrDefault())?.GetValueOrDefault("id"),plasiyerler=await Rows(null,"SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND (ISNULL(Aktif,1)=1 OR PlasiyerId=@existing) ORDER BY Kodu",ct,("@existing",existingSalesperson)),dovizler=await Cards.Currencies(ct),projeler=projects.Select(r=>new{id=r["Id"],n=S(r,"Kodu")+" · "+S(r,"Adi")}),odemeTipleri=payments,iskonto=discountLabels,tevkifat=withholding,yeniKalemlerdeMiktar1Gelsin=context.CompanyOptions.GetValueOrDefault("YeniKalemlerdeMiktar1Gelsin") is true,fiyatSirasi=context.CompanyOptions.GetValueOrDefault("FaturaIrsaliyeSiparisTeklifteEnBuyukBrmGelsin") is true,islemTuru=await Rows(null,"SELECT Id id,Kodu code,Adi name FROM dbo.IsTanimlari WHERE SirketKodu=@company AND ISNULL(Durumu,0)=0 ORDER BY Kodu",ct),noCount=99999,yeni=context.Admin};}
 /// <summary>
 /// Targets other than customers or materials, and searches over 100 characters, are rejected.
 /// TOP(101) fetches one extra row, so a count of 101 marks the list as truncated. An empty search
 /// matches every active material whose type is not 5; otherwise the term must appear in the code,
 /// a space and the name.
 /// </summary>
 internal async Task<object> Lookup(string target,string search,CancellationToken ct){if(target is not("customers" or "materials") || search.Length>100)throw new ArgumentException("Teklif seçim kaynağı veya araması geçersiz.");if(target=="customers"){var customers=await CustomerLookupReader.Read(connection,context.Company,context.Access,search,timeout,ct,true,true,true);return new{rows=customers,truncated=customers.Count>100,count=customers.Count};}var tx=await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);var scoped=(SqlTransaction)tx;try{var scope=await new SqlFinancialReportScope(connection,scoped,context.Access,timeout).Where("Malzemeler","m",ct);var rows=await Rows(scoped,$"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,{MaterialLookupPresentation.Columns("m")} FROM dbo.Malzemeler m WHERE ({scope}) AND ISNULL(m.Aktif,1)=1 AND ISNULL(m.Turu,0)<>5 AND (@search='' OR CHARINDEX(@search,ISNULL(m.Kodu,N'')+N' '+ISNULL(m.Adi,N''))>0) ORDER BY m.Kodu,m.MalzemeId",ct,("@search",search),("@codes",JsonSerializer.Serialize(context.Access.Codes)),("@departments",JsonSerializer.Serialize(context.Access.Departments)),("@types",JsonSerializer.Serialize(context.Access.HiddenTypes)));await tx.CommitAsync(ct);return new{rows,truncated=rows.Count>100,count=rows.Count};}finally{await tx.DisposeAsync();}}
}
