/*
 * Applies order list commands, edits an order's map location and gathers lot cutting-plan state,
 * each inside one serializable transaction on the shared connection. The write methods load the
 * order graph, rebuild a version string from it and reject the request with 409 when it differs
 * from the version the client previewed, so changes only land on the state the user saw. A saved
 * change updates the Siparisler header with editor stamps and adds a Log row, then calls
 * verifySource and the caller's reauthorize callback before commit, and in these methods any
 * exception rolls back. LotState builds the data and version that LotPlanning returns.
 */
namespace BrivoVel.Server;
internal sealed partial class OrderSaveStore
{
 internal async Task<object> ApplyListCommand(string kind,int id,string action,BrivoVel.Application.OrderListCommandInput input,CancellationToken ct,Func<Task> reauthorize){
  // Confirmation and a non-empty version are checked before the transaction opens, so an
  // unconfirmed request touches no data. Serializable isolation keeps the rows read for the
  // version check locked until commit.
  if(!input.Confirmed||string.IsNullOrEmpty(input.Version))throw new ArgumentException("Güncel önizleme ve işlem onayı gerekli.");using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);try{
   // The version covers the order graph plus its dependency rows, so a new or changed warning also
   // invalidates the preview and gives 409.
   var graph=await LoadGraph(tx,kind,id,ct);await ValidateListCommand(tx,graph,action,ct);var dependencies=await CommandDependencies(tx,kind,id,action,ct);var currentVersion=CommandVersion(graph,dependencies);if(currentVersion!=input.Version)throw new BrivoVel.Application.CardRuleException("Sipariş, bağlı kayıtlar veya uyarılar değişti; pencereyi yeniden açın.",409);
   // The audit HTML is built from the graph before any write, so the log keeps the order as it
   // was. values starts with the editor stamps and gathers the header columns each action sets.
   var now=DateTime.Now;var username=context.UserName+" · Web App";var archive=BrivoVel.Application.RecordAuditHtml.Create("Sipariş",graph.Header,graph.Lines,context.Company,username);var values=new Dictionary<string,object?>{["DuzeltenKullaniciId"]=context.UserId,["DuzeltenKullaniciAdiSoyadi"]=username,["DuzeltmeZamani"]=now};
   switch(action){
    // Approving also approves each dependency warning not yet approved, writing SiparisUyarilari
    // rows by Id, and for sales orders it clears SonSiparisSevkEngeli. Unapproving leaves warnings
    // as they are but still records the user in Onaylayan.
    case "approve"or"unapprove":values["Onaylandi"]=action=="approve";values["Onaylayan"]=username;if(action=="approve"){values["OnayTarihi"]=now;if(kind=="sales")values["SonSiparisSevkEngeli"]=null;foreach(var warning in dependencies.Where(w=>w.GetValueOrDefault("UyariOnaylandi") is not true))await Write(tx,"SiparisUyarilari","Id",new(){["UyariOnaylandi"]=true,["UyariOnaylayan"]=username,["UyariOnayZamani"]=now},ct,false,(int)N(warning,"Id"));}break;
    // waiting maps to 0, blocked to 3 and close-shipping to 4.
    case "waiting"or"blocked"or"close-shipping":values["GerceklesmeDurumu"]=action=="waiting"?0:action=="blocked"?3:4;break;
    case "descriptions":
     // Submitted lines must match the stored lines one to one: same count, no repeated Id, and
     // every Id present in the order. With three stored lines, sending ids 1, 1, 2 fails on the
     // distinct check.
     if(input.Description==null||input.Lines==null||input.Lines.Length!=graph.Lines.Count||input.Lines.Select(l=>l.Id).Distinct().Count()!=input.Lines.Length||input.Lines.Any(l=>!graph.Lines.Any(o=>N(o,"ID")==l.Id)))throw new ArgumentException("Açıklama kalemleri kayıtlı siparişle uyuşmuyor.");
     // Empty strings are stored as null for both the header text and each line's two texts.
     values["Aciklama"]=string.IsNullOrEmpty(input.Description)?null:input.Description;foreach(var line in input.Lines)await Write(tx,"SiparisDetaylari","ID",new(){["Aciklama"]=string.IsNullOrEmpty(line.Description)?null:line.Description,["DetayAciklama"]=string.IsNullOrEmpty(line.DetailDescription)?null:line.DetailDescription},ct,true,line.Id);break;
    default:
     // check-documents recomputes realized quantities per line from document rows with a non-zero
     // GirisCikisKodu, summing AnaMiktari and dividing by BrmCarpani. For example, 120 base units
     // with factor 12 give GerceklesenMiktar 10. A zero factor aborts before the division, and any
     // row from another company throws access denied. The in-memory line is updated too, so the
     // status step below sees the new totals.
     if(action=="check-documents")foreach(var line in graph.Lines){var factor=N(line,"BrmCarpani");if(factor==0)throw new BrivoVel.Application.CardRuleException("Kalemin birim çarpanı sıfır; bakım uygulanmadı.",409);var rows=await Rows(tx,"SELECT b.* FROM dbo.BelgeDetaylari b WITH(UPDLOCK,HOLDLOCK) WHERE b.SiparisId=@id AND b.GirisCikisKodu<>0 ORDER BY b.ID",ct,("@id",(int)N(line,"ID")));if(rows.Any(r=>S(r,"SirketKodu")!=context.Company))throw new ErpAccessDeniedException();var total=rows.Sum(r=>N(r,"AnaMiktari"));line["GerceklesenAnaMiktar"]=total;line["GerceklesenMiktar"]=total/factor;await Write(tx,"SiparisDetaylari","ID",new(){["GerceklesenAnaMiktar"]=total,["GerceklesenMiktar"]=total/factor},ct,true,(int)N(line,"ID"));}
     // For every action reaching default, the shipping status is recomputed from base and realized
     // quantities, but only while the header Durumu is present and below 3. Values not boxed as
     // decimal reach ShippingStatus as null.
     if(graph.Header.GetValueOrDefault("Durumu") is not null&&N(graph.Header,"Durumu")<3m)values["GerceklesmeDurumu"]=BrivoVel.Application.OrderListCommandRules.ShippingStatus(graph.Lines.Select(l=>(l.GetValueOrDefault("AnaMiktari") as decimal?,l.GetValueOrDefault("GerceklesenAnaMiktar") as decimal?)));break;
   }
   await Write(tx,"Siparisler","SiparisId",values,ct,false,id);
   await Write(tx,"Log","Id",new(){["Tarih"]=now,["Header"]="Web App · Sipariş · "+BrivoVel.Application.OrderListCommandRules.Title(action),["Details"]="Web App · Sipariş No: "+S(graph.Header,"No"),["KullaniciId"]=context.UserId,["KullaniciAdiSoyadi"]=username,["ModuleNo"]=3,["ProgramNo"]=2,["KayitId"]=id,["SirketKodu"]=context.Company,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false,["OncekiHaliHtml"]=archive},ct,false,0);
   // verifySource and reauthorize run inside the transaction before commit, so a failure in either
   // rolls back the header, warning, line and log writes.
   verifySource();await reauthorize();await tx.CommitAsync(ct);return new{ok=true,orderId=id};
  }catch{await Rollback(tx);throw;}
 }
 /// <summary>
 /// Without input it returns the order's location and customer address for display. With input it
 /// saves new coordinates after a version check.
 /// </summary>
 internal async Task<object> Location(string kind,int id,OrderLocationInput? input,CancellationToken ct,Func<Task> reauthorize){
  using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);try{
  var graph=await LoadGraph(tx,kind,id,ct);var h=graph.Header;var version=Version(graph);
  var latitude=BrivoVel.Application.CrmMeetingMap.Read(h.GetValueOrDefault("KonumLat"));var longitude=BrivoVel.Application.CrmMeetingMap.Read(h.GetValueOrDefault("KonumLan"));
  // The Latide and Longutude columns are read only when both KonumLat and KonumLan read as zero.
  if(latitude==0&&longitude==0){latitude=BrivoVel.Application.CrmMeetingMap.Read(h.GetValueOrDefault("Latide"));longitude=BrivoVel.Application.CrmMeetingMap.Read(h.GetValueOrDefault("Longutude"));}
  if(input==null){
  var customerRows=await Rows(tx,"SELECT Adi,Adres,Il,Ilce FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",ct,("@id",(int)N(h,"CariId")),("@company",context.Company));var c=customerRows.SingleOrDefault();
  // The address joins Adres, Ilce and Il, skipping blank parts, so Adres "A", an empty Ilce and Il
  // "B" give "A, B". A missing customer leaves customer null and the address empty.
  var result=new{version,orderNumber=S(h,"No"),customer=c?.GetValueOrDefault("Adi"),address=string.Join(", ",new object?[]{c?.GetValueOrDefault("Adres"),c?.GetValueOrDefault("Ilce"),c?.GetValueOrDefault("Il")}.Select(v=>Convert.ToString(v)).Where(s=>!string.IsNullOrWhiteSpace(s))),latitude,longitude};
  verifySource();await tx.CommitAsync(ct);return result;
  }
 // After the version matches, CustomerMapRules.Coordinates checks the new values. When both
 // coordinates differ from the stored ones by less than 0.000001, the transaction commits with
 // changed false, writing no row and skipping reauthorize.
 if(!input.Confirmed||input.Version!=version)throw new BrivoVel.Application.CardRuleException("Sipariş konumu veya kayıt değişti. Konumu yeniden açın.",409);BrivoVel.Application.CustomerMapRules.Coordinates(input.Latitude,input.Longitude);if(Math.Abs(latitude-input.Latitude)<1e-6m&&Math.Abs(longitude-input.Longitude)<1e-6m){await tx.CommitAsync(ct);return new{changed=false};}
   // Both column pairs receive the same values, so either pair read later gives the new location.
   var user=context.UserName+" · Web App";await Write(tx,"Siparisler","SiparisId",new(){["KonumLat"]=BrivoVel.Application.CrmMeetingMap.Write(input.Latitude),["KonumLan"]=BrivoVel.Application.CrmMeetingMap.Write(input.Longitude),["Latide"]=BrivoVel.Application.CrmMeetingMap.Write(input.Latitude),["Longutude"]=BrivoVel.Application.CrmMeetingMap.Write(input.Longitude),["DuzeltenKullaniciId"]=context.UserId,["DuzeltenKullaniciAdiSoyadi"]=user,["DuzeltmeZamani"]=DateTime.Now},ct,false,id);
    // The log details carry the old and new coordinates as written strings.
    await Write(tx,"Log","Id",new(){["Tarih"]=DateTime.Now,["Header"]="Web App · Sipariş harita konumu güncellendi",["Details"]="Web App · Sipariş No: "+S(h,"No")+" · Önce: "+BrivoVel.Application.CrmMeetingMap.Write(latitude)+", "+BrivoVel.Application.CrmMeetingMap.Write(longitude)+" · Sonra: "+BrivoVel.Application.CrmMeetingMap.Write(input.Latitude)+", "+BrivoVel.Application.CrmMeetingMap.Write(input.Longitude),["KullaniciId"]=context.UserId,["KullaniciAdiSoyadi"]=user,["ModuleNo"]=3,["ProgramNo"]=2,["KayitId"]=id,["SirketKodu"]=context.Company,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false},ct,false,0);verifySource();
   await reauthorize();await tx.CommitAsync(ct);return new{changed=true};
  }catch{await Rollback(tx);throw;}
 }
 private async Task<OrderLotState> LotState(Microsoft.Data.SqlClient.SqlTransaction tx,int orderId,int lineId,CancellationToken ct){
  // Only orders whose Durumu is 0 pass. A line id not in this order throws access denied, as does
  // a material outside the company below.
  var graph=await LoadGraph(tx,"sales",orderId,ct);if(N(graph.Header,"Durumu")!=0)throw new BrivoVel.Application.CardRuleException("İptal sipariş için kesim planlaması yapılamaz.",409);var line=graph.Lines.SingleOrDefault(l=>N(l,"ID")==lineId)??throw new ErpAccessDeniedException();
  var material=(await Rows(tx,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",(int)N(line,"MalzemeId")),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
  Card(material,false,true);
  // Each lot's stock sums ANAMIKTAR times TUR over its movements, or 0 when it has none. Reading
  // 10001 rows lets the next check tell exactly 10000 lots from more, and a larger list is refused
  // rather than cut short.
  var lots=await Rows(tx,"SELECT TOP(10001) l.ID id,l.LOTNO,l.En,l.Boy,l.Yukseklik,l.ParcaAdeti,COALESCE((SELECT SUM(ISNULL(h.ANAMIKTAR,0)*ISNULL(h.TUR,0)) FROM dbo.TBL_DEPO_LOTHAREKET h WITH(HOLDLOCK) WHERE h.LOTURUNYERIID=l.ID),0) StokMiktari FROM dbo.TBL_DEPO_LOTURUNYERI l WITH(UPDLOCK,HOLDLOCK) WHERE l.MalzemeID=@material ORDER BY l.ID",ct,("@material",(int)N(line,"MalzemeId")));
  if(lots.Count>10_000)throw new BrivoVel.Application.CardRuleException("Lot listesi 10.000 kayıt sınırını aşıyor; kısmi liste verilmedi.",409);
  var plans=await Rows(tx,"SELECT p.*,l.LOTNO FROM dbo.LotluSiparisKesimPlanlama p WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.TBL_DEPO_LOTURUNYERI l ON l.ID=p.LotId WHERE p.SiparisId=@order AND p.SirketKodu=@company ORDER BY p.Id",ct,("@order",orderId),("@company",context.Company));
  // More than one plan for the same line and lot pair blocks planning.
  if(plans.GroupBy(p=>(N(p,"SiparisDetayId"),N(p,"LotId"))).Any(g=>g.Count()>1))throw new BrivoVel.Application.CardRuleException("Yinelenen lot planları var; kayıtlar incelenmeden plan değiştirilemez.",409);
  // The version is the SHA-256 hex of the graph version, the line id, the material version and
  // every lot and plan version joined with '|', so a change to any of them alters it.
  var version=System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Version(graph)+"|"+lineId+"|"+MaterialVersion(material)+"|"+string.Join('|',lots.Concat(plans).Select(BrivoVel.Application.CardRecordValues.Version)))));
  return new(graph,line,material,lots,plans,version);
 }
 internal async Task<object> LotPlanning(int orderId,int lineId,CancellationToken ct){
  using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  var state=await LotState(tx,orderId,lineId,ct);
  using var q=new Microsoft.Data.SqlClient.SqlCommand{Connection=connection,Transaction=tx,CommandTimeout=timeout};
  q.Parameters.AddWithValue("@order",orderId);q.Parameters.AddWithValue("@company",context.Company);
  // Only active materials pass, with a null Aktif counted as active, and Scope receives q while
  // its returned text is appended to the WHERE clause.
  q.CommandText="SELECT d.ID id,d.MalzemeId,m.Kodu,m.Adi,d.Miktar,d.Brm FROM dbo.SiparisDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.SiparisId=@order AND d.SirketKodu=@company AND ISNULL(m.Aktif,1)=1 AND "+MaterialService.Scope(q,context.Access,"m")+" ORDER BY d.ID";
  var lines=await MaterialService.Read(q,ct);var allowed=lines.Select(d=>N(d,"id")).ToHashSet();
  // Plans are kept only for lines in the scoped list, and each copy gains an "id" key holding its
  // Id. Lots are returned unfiltered.
  var result=new{version=state.Version,orderId,lineId,orderNumber=S(state.Graph.Header,"No"),quantity=N(state.Line,"Miktar"),unit=S(state.Line,"Brm"),materialCode=S(state.Material,"Kodu"),materialName=S(state.Material,"Adi"),measurement=state.Material.GetValueOrDefault("OlcuMiktarHesaplasin") is true,density=N(state.Material,"OlcuDensity_kg_m3"),lots=state.Lots,plans=state.Plans.Where(p=>allowed.Contains(N(p,"SiparisDetayId"))).Select(p=>new Dictionary<string,object?>(p,StringComparer.Ordinal){["id"]=p["Id"]}),lines};
  await tx.CommitAsync(ct);return result;
 }
}
