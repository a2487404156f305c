/*
 * Imports a PDM XML bill of materials into ERP product-tree tables in two passes over one
 * serializable transaction on the shared connection. A preview pass parses the XML, checks the
 * images, matches each non-root node to an existing material and each operation name to an
 * existing operation, and returns the lines with a data-protected ticket. A save pass unprotects
 * that ticket and requires the same input digest and the same match fingerprint. It then writes
 * the tree header, detail lines, operation links and pictures under a per-company application
 * lock. A log entry carrying a hash of the ticket lets a repeated save return the earlier tree
 * instead of writing a second one.
 */
using System.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// An empty department skips the department scope check in Matches, but it is still written as
/// BolumKodu on new trees and operations.
/// </summary>
internal sealed class PdmImportStore(SqlConnection db,FourIntegrationContext context,int timeout,IDataProtector protector,string department,string login) {
  static string S(IReadOnlyDictionary<string,object> r,string key)=>Convert.ToString(r?.GetValueOrDefault(key))??"";
  static int I(IReadOnlyDictionary<string,object> r,string key)=>Convert.ToInt32(r?.GetValueOrDefault(key)??0);
  Task<List<Dictionary<string,object>>> Rows(SqlTransaction tx,string sql,CancellationToken ct,params (string Name,object? Value)[] args)
    =>SqlRowReader.Read(db,tx,sql,timeout,ct,args);
  /// <summary>
  /// An id of 0 is validated as an insert and returns the new key; any other id updates that row.
  /// The schema is read inside the same transaction before every write.
  /// </summary>
  async Task<int> Write(SqlTransaction tx,string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct) {
    SqlRecordSchema.Validate(await SqlRecordSchema.Read(db,tx,table,timeout,ct),values,id==0);
    return await SqlRecordWriter.Write(db,tx,table,key,id,values,timeout,ct);
  }
  /// <summary>
  /// Used for operation rows and tree rows as well as materials: any row whose YetkiKodu or
  /// BolumKodu falls outside the caller's access throws.
  /// </summary>
  void MaterialAccess(Dictionary<string,object> material) {
    if(!MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(material,"YetkiKodu"),S(material,"BolumKodu")))
      throw new ErpAccessDeniedException();
  }
  /// <summary>
  /// UPDLOCK/HOLDLOCK keeps the matched rows stable until the transaction ends, so during a save
  /// nothing can change them between the fingerprint check and the writes. Node 0 is the root and
  /// maps to the main material, which must be active with Turu 0, 2 or 3.
  /// </summary>
  async Task<PdmMatches> Matches(PdmDocument document,PdmCommand input,SqlTransaction tx,CancellationToken ct) {
    if(!context.Access.Unrestricted&&department!=""&&!context.Access.Departments.Contains(department))throw new ErpAccessDeniedException();
    var main=(await Rows(tx,"SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND MalzemeId=@id AND Aktif=1 AND Turu IN(0,2,3)",ct,("@c",context.Company),("@id",input.MaterialId))).SingleOrDefault()??throw new ArgumentException("Ana üretilecek malzeme seçimi geçersiz.");
    MaterialAccess(main);
    var warehouse=(await Rows(tx,"SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@c AND ID=@id",ct,("@c",context.Company),("@id",input.WarehouseId))).SingleOrDefault()??throw new ArgumentException("Ambar seçimi geçersiz.");
    var materials=new Dictionary<int,Dictionary<string,object>?>();
    var operations=new Dictionary<string,Dictionary<string,object>?>();
    foreach(var node in document.Nodes.Skip(1)) {
      // Duplicate names resolve to the lowest MalzemeId. A null entry is stored for a missing
      // material so the save pass knows to create it.
      var candidates=await Rows(tx,"SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND Adi=@name ORDER BY MalzemeId",ct,("@c",context.Company),("@name",PdmImport.MaterialName(node.Part)));
      var material=candidates.FirstOrDefault();
      if(material!=null)MaterialAccess(material);
      else if(!input.CreateMaterials)
        throw new CardRuleException("Malzeme bulunamadı: "+node.Part+". Bulunmayan Malzemeleri Aç seçeneğini kullanabilirsiniz.",409);
      materials[node.Id]=material;
    }
    if(input.ImportOperations) {
      // Only operations with Sequence 8 or less are considered; each distinct name is looked up
      // once, and null marks one to be created.
      foreach(var operation in document.Nodes.SelectMany(n=>n.Operations).Where(o=>o.Sequence<=8))
        if(!operations.ContainsKey(operation.Name))
          operations[operation.Name]=(await Rows(tx,"SELECT * FROM dbo.UretimOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND Adi=@name ORDER BY Id",ct,
            ("@c",context.Company),("@name",operation.Name))).FirstOrDefault();
    }
    foreach(var operation in operations.Values)if(operation!=null)MaterialAccess(operation);
    return new(main,warehouse,materials,operations);
  }
  /// <summary>
  /// Version is blanked because the ticket itself travels in Version, so the preview input and the
  /// save input hash alike. Any change to the matched ERP rows, the access scope or the options
  /// changes the hash.
  /// </summary>
  string Fingerprint(PdmCommand command,PdmMatches matches)
    =>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
      System.Text.Json.JsonSerializer.Serialize(new{context.Company,context.CompanyId,context.UserId,context.Access,department,Input=command with{Version=""},Matches=matches}))));
  /// <summary>
  /// With save false this only previews and commits without writing; with save true it needs the
  /// Version ticket from a preview. The permission callback runs after matching and before the
  /// first write, and reauthorize runs just before each commit.
  /// </summary>
  internal async Task<object> Run(PdmCommand input,bool save,Func<string,string,CancellationToken,Task> permission,Func<CancellationToken,Task> reauthorize,CancellationToken ct) {
    // Scope must equal "userId:companyId:company" exactly, binding the request to the current user
    // and company.
    if(input.Scope!=$"{context.UserId}:{context.CompanyId}:{context.Company}")throw new ErpAccessDeniedException();
    var document=PdmImport.Parse(input.Xml,DateTime.Now);
    if(document.Date.Year<1753||document.Date.Year>9998)throw new ArgumentException("PDM tarihi ERP tarih aralığının dışında.");
    var images=input.Images??[];
    if(images.Any(i=>i==null||i.Name==null||i.Bytes==null||i.Name.Length>255||i.Bytes.Length>10000000)||images.Sum(i=>(long)i.Bytes.Length)>20000000L||
      images.GroupBy(i=>i.Name,StringComparer.OrdinalIgnoreCase).Any(g=>g.Count()>1)) {
      throw new ArgumentException("PDM resim dosyaları geçersiz veya boyut sınırını aşıyor.");
    }
    if(input.ImportImages)
      foreach(var image in images) {
        if(ErpCardAttachments.ImageMime(image.Bytes)!="image/jpeg")throw new ArgumentException("PDM resimleri JPG biçiminde olmalıdır.");
      }
    var digestInput=input with{Version=""};
    var inputDigest=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(digestInput)));
    PdmTicket? ticket=null;
    var attempt="PdmAttempt:"+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input.Version)))+":";
    if(save) {
      try{ticket=System.Text.Json.JsonSerializer.Deserialize<PdmTicket>(protector.Unprotect(input.Version));}
      catch(Exception ex) when(ex is System.Security.Cryptography.CryptographicException||ex is System.Text.Json.JsonException) {throw new CardRuleException("Önizlemeyi yeniden hazırlayın.",409);}
      if(ticket==null||ticket.Expires<DateTime.UtcNow||ticket.Input!=inputDigest)throw new CardRuleException("Önizleme süresi veya girdisi değişti. Yeniden hazırlayın.",409);
    }
    using var tx=db.BeginTransaction(IsolationLevel.Serializable);
    if(save)
      using(var lockCommand=new SqlCommand("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=0; SELECT @r",db,tx)) {
      lockCommand.CommandTimeout=timeout;
      lockCommand.Parameters.AddWithValue("@resource","Web App:PDM:"+context.Company);
      if(Convert.ToInt32(await lockCommand.ExecuteScalarAsync(ct))<0)throw new CardRuleException("PDM kaydı sürüyor.",409);
      // A log row containing this ticket's token means this same preview was already saved, so the
      // earlier tree is returned instead of inserting again.
      var previous=await Rows(tx,"SELECT KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND KullaniciId=@u AND CHARINDEX(@token,Details)>0",ct,
        ("@c",context.Company),("@u",context.UserId),("@token",attempt));
      if(previous.Count>0) {
        // The replay path still checks access on the earlier tree and its main material before
        // reporting it.
        var previousTree=(await Rows(tx,"SELECT * FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@c",ct,("@id",I(previous[0],"KayitId")),("@c",context.Company))).SingleOrDefault()
          ??throw new CardRuleException("Önceki PDM kaydı artık bulunmuyor.",409);
        MaterialAccess(previousTree);
        var previousMain=(await Rows(tx,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@c",ct,("@id",I(previousTree,"AnaMalzemeId")),("@c",context.Company))).SingleOrDefault()
          ??throw new ErpAccessDeniedException();
        MaterialAccess(previousMain);
        await reauthorize(ct);
        await tx.CommitAsync(ct);return new{Id=I(previous[0],"KayitId"),Duplicate=true,Message="Bu PDM önizlemesi önceki işlemde kaydedildi."};
      }
    }
    var matches=await Matches(document,input,tx,ct);
    var fingerprint=Fingerprint(input,matches);
    if(!save) {
      await tx.CommitAsync(ct);
      return new{Date=document.Date,Header=document.Nodes[0].Name,Lines=document.Nodes.Select(n=>new{n.Id,n.Parent,n.Depth,n.Name,n.Part,n.Material,n.Quantity,n.Weight,n.Length,n.Thickness,n.Size,n.Operations,n.Assembly,
          MaterialId=n.Id==1?I(matches.Main,"MalzemeId"):I(matches.Materials[n.Id],"MalzemeId"),Matched=n.Id==1||matches.Materials[n.Id]!=null}),
        Version=protector.Protect(System.Text.Json.JsonSerializer.Serialize(new PdmTicket(fingerprint,inputDigest,DateTime.UtcNow.AddHours(2))))
        ,Message="XML ve ERP eşlemeleri kontrol edildi."};
    }
    // The ticket is non-null here because save is true. A fingerprint mismatch means the file,
    // options or ERP matches changed since the preview.
    if(ticket!.Fingerprint!=fingerprint)throw new CardRuleException("Dosya, seçenekler veya ERP eşlemeleri değişti. Önizlemeyi yenileyin.",409);
    await permission("5-5-7","Ekle",ct);
    var root=document.Nodes[0];
    var unit=InvoiceUnits.Resolve(matches.Main,new InvoiceLineInput(0,input.MaterialId,S(matches.Main,"Brm1"),1,0,0,Array.Empty<decimal>(),"",1,1));
    var now=DateTime.Now;var editor=context.UserName+" · Web App";
    var id=await Write(tx,"UrunAgaclari","Id",0,new(){{"Aktif",true},{"BolumKodu",department},{"SirketKodu",context.Company},{"Taslak",false},{"Tarih",document.Date},{"AnaMalzemeId",input.MaterialId},
      {"AmbarId",input.WarehouseId},{"Adi",root.Name},{"Aciklama",root.Part},{"AgacTipi",0},{"Oncelik",0},{"Miktar",1m},{"AnaMiktar",1m},{"BirimCarpan",1m},{"BirimSira",1},{"Birim",unit.Name},
      {"BaslangicTarihi",document.Date},{"Ekleyen",login+" · Web App"},{"EkleyenAdiSoyadi",editor},{"EklemeTarihi",now}},ct);
    await Write(tx,"UrunAgaclari","Id",id,new(){{"No","Pdm-"+id}},ct);
    // Maps node Id to detail row Id. The root maps to 0, so top-level lines get UstAgacDetayId 0.
    // Each parent must be written before its children in document order, or map[node.Parent] has
    // no entry.
    var map=new Dictionary<int,int>{[root.Id]=0};
    // Caches ids created in this run by name and operation name, so repeated parts or operations
    // reuse one card.
    var materials=new Dictionary<string,int>();var operationIds=new Dictionary<string,int>();
    foreach(var node in document.Nodes) {
      var materialId=input.MaterialId;
      if(node.Id!=root.Id) {
        var name=PdmImport.MaterialName(node.Part);var material=matches.Materials[node.Id];
        materialId=material==null?0:I(material,"MalzemeId");
        if(materials.TryGetValue(name,out var pending))materialId=pending;
        if(materialId==0) {
          materialId=await ErpImportedCardStore.Insert(db,tx,"Malzemeler","MalzemeId",new(){{"SirketKodu",context.Company},{"Kodu",""},{"Adi",name},{"Adi2",PdmImport.Dimensions(node)},
            {"Turu",0},{"Aktif",true},{"Brm1","Adet"},{"Brm2",""},{"Brm3",""},{"Brm4",""},{"Brm2Carpan",1m},{"Brm2Bolen",1m},{"Brm3Carpan",1m},{"Brm4Carpan",1m},{"Brm1NetKg",0m},{"Brm1BrutKg",0m},{"Brm1Hacim",0m},{"Kdv",0m},{"Ozelkod1","PdmXml"},
            {"Ozelkod2",""},{"Kategorikodu",""},{"AltKategorikodu",""},{"GrupKodu",""},{"StokDurmaGunSayisi",0}},context.Company,context.UserId,context.UserName,timeout,ct);
          await Write(tx,"Malzemeler","MalzemeId",materialId,new(){{"Kodu","Pdm-"+materialId}},ct);
        } else await ErpImportedCardStore.Update(db,tx,"Malzemeler","MalzemeId",materialId,new(){{"Adi2",PdmImport.Dimensions(node)}},context.Company,context.UserId,context.UserName,timeout,ct);
        materials[name]=materialId;
        var raw=material==null?"Adet":S(material,"Brm1");
        var lineUnit=InvoiceUnits.Resolve(material??new(){{"Brm1","Adet"}},new(0,materialId,raw,node.Quantity,0,0,Array.Empty<decimal>(),"",1,1));
        // Assembly nodes are marked as made by work order (1), others as taken from stock (0).
        // Gross and net both take the node quantity.
        map[node.Id]=await Write(tx,"UrunAgaciDetaylari","Id",0,new(){{"AgacId",id},{"UstAgacDetayId",map[node.Parent]},{"UstMalzemeId",0},{"HizmetKalemi",false},
          {"KarsilamaSekli",node.Assembly?1:0},{"KarsilamaSekliYazi",node.Assembly?"Üretimden İş Emri İle":"Stoktan"},{"MalzemeId",materialId},{"Aciklama",PdmImport.Dimensions(node)},{"BrutMiktar",node.Quantity},{"NetMiktar",node.Quantity},
          {"FireMiktar",0m},{"BrmCarpan",1m},{"Brm",lineUnit.Name}},ct);
      }
      // Also runs for the root, whose operation links get AgacDetayId 0 from map.
      if(input.ImportOperations)
      foreach(var operation in node.Operations.Where(o=>o.Sequence<=8)) {
        if(!operationIds.TryGetValue(operation.Name,out var opId)) {
          opId=I(matches.Operations[operation.Name],"Id");
          if(opId==0) {
            opId=await Write(tx,"UretimOperasyonlari","Id",0,new(){{"Adi",operation.Name},{"Aciklama",operation.Name},{"SirketKodu",context.Company},
              {"BolumKodu",department},{"Aktif",true},{"MakineTezgahIsDagilimTipi",1},{"DkBasiMaliyet",0m},{"DkBasiMaliyetHazirlik",0m},{"OperasyonTipi",0},
              {"OperasyonTipiYazi","Üretim"},{"Ekleyen",login+" · Web App"},{"EkleyenAdiSoyadi",editor},{"EklemeTarihi",now}},ct);
            await Write(tx,"UretimOperasyonlari","Id",opId,new(){{"No","Pdm-"+opId}},ct);
          }
          operationIds[operation.Name]=opId;
        }
        // One link row per node operation, keeping its minutes and sequence.
        await Write(tx,"UrunAgacOperasyonlari","Id",0,new(){{"Agacıd",id},{"OperasyonId",opId},{"AgacDetayId",map[node.Id]},{"HazirlikSuresiDk",0m},{"BirimIslemSuresiDk",operation.Minutes},
          {"OzelMakine",false},{"SiraNo",operation.Sequence},{"UstId",0}},ct);
      }
      if(!input.ImportImages)continue;
      // Up to five pictures per node: Name.jpg and Name_0 to _3.jpg, matched ignoring case. Each
      // one goes to the gallery. The "" and "_0" pictures also set the main picture, updating the
      // first existing row or inserting when there is none (ID 0). If both are present, "_0" is
      // written last and wins.
      foreach(var suffix in new[]{"","_0","_1","_2","_3"}) {
        var image=images.SingleOrDefault(i=>string.Equals(i.Name,node.Name+suffix+".jpg",StringComparison.OrdinalIgnoreCase));if(image==null)continue;
        await Write(tx,"MalzemeResimleriGaleri","ID",0,new(){{"img1",image.Bytes},{"MalzemeId",materialId},{"SirketKodu",context.Company},{"GrupAdi",""}},ct);
        if(suffix is""or"_0") {
          var current=await Rows(tx,"SELECT ID FROM dbo.MalzemeResimleri WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@c",ct,("@id",materialId),("@c",context.Company));
          var currentMain=current.FirstOrDefault();
          await Write(tx,"MalzemeResimleri","ID",I(currentMain,"ID"),new(){{"img1",image.Bytes},{"MalzemeId",materialId},{"SirketKodu",context.Company}},ct);
        }
      }
    }
    await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,3,1,id,"PDM XML ürün ağacı aktarımı",true,ct,false,null,attempt+" "+ErpBusinessLog.Card("Pdm-"+id,root.Name,root.Part));
    // If reauthorize throws, the transaction is disposed uncommitted and every write above is
    // rolled back.
    await reauthorize(ct);await tx.CommitAsync(ct);return new{Id=id,Message="Pdm-"+id+" ürün ağacı kaydedildi."};
  }
}
