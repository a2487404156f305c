/*
 * Provides the shared data access and read endpoints of the count store. Rows, Exec and Write run
 * queries, commands and schema-validated writes on the store's single connection, with or without
 * a transaction. The Scope, Department, Version, Header, Warehouse and Material guards throw
 * before data outside the caller's company or departments is used. Material caches card rows per
 * id and transaction. Snapshot gathers a count and all rows tied to it, locking them when a
 * transaction is supplied. List, Open, Numbers and Materials feed the screens from the same
 * helpers.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class MaterialCountStore
{
 private Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? t,string sql,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(connection,t,sql,timeout,ct,args);
 /// <summary>
 /// An id of 0 tells Validate that this is an insert. Callers use the returned int as the record's
 /// id, as with the count and voucher headers.
 /// </summary>
 private async Task<int> Write(SqlTransaction t,string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct){
  // Each table's schema is read once per store instance and then reused from the schemas
  // dictionary for later writes.
  if(!schemas.TryGetValue(table,out var schema))schemas.Add(table,schema=await SqlRecordSchema.Read(connection,t,table,timeout,ct));
  SqlRecordSchema.Validate(schema,values,id==0);
  return await SqlRecordWriter.Write(connection,t,table,key,id,values,timeout,ct);
 }
 private async Task Exec(SqlTransaction t,string sql,CancellationToken ct,params (string,object?)[] args){
  await using var cmd=new SqlCommand(sql,connection,t){CommandTimeout=timeout};
  // A null argument is mapped to DBNull.Value, so the parameter is sent as SQL NULL rather than
  // left without a value.
  foreach(var a in args)cmd.Parameters.AddWithValue(a.Item1,a.Item2??DBNull.Value);
  await cmd.ExecuteNonQueryAsync(ct);
 }
 /// <summary>
 /// The flags follow the action text: "Ekledi" sets Ekleme, "Sildi" sets Silme, and any other text
 /// such as "Stokları sakladı" sets Degistirme. AdvanceNumber logs with record id 0.
 /// </summary>
 private async Task Log(SqlTransaction t,int id,string action,CancellationToken ct)=>await Write(t,"Log","ID",0,new(){["Tarih"]=DateTime.Now,["Header"]="Web App · Malzeme Sayımı "+action,["Details"]="Web App · Sayım ID: "+id,["KullaniciId"]=context.UserId,["KullaniciAdiSoyadi"]=context.UserLabel,["SirketKodu"]=context.Company,["ModuleNo"]=1,["ProgramNo"]=3,["KayitId"]=id,["Ekleme"]=action=="Ekledi",["Degistirme"]=action!="Ekledi"&&action!="Sildi",["Silme"]=action=="Sildi"},ct);
 /// <summary>
 /// A version mismatch means the count or its linked rows changed after the client loaded them; the
 /// 409 makes the client reopen.
 /// </summary>
 private void Version(MaterialCountSnapshot s,string version){if(s.Version!=version)throw new CardRuleException("Sayım veya bağlı kayıtlar başka bir oturumda değişmiş. Yeniden açın.",409);}
 /// <summary>
 /// Unrestricted access skips the check; otherwise the department must appear in the caller's
 /// department list.
 /// </summary>
 private void Department(string department){if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(department))throw new ErpAccessDeniedException();}
 private void Scope(string scope){if(scope!=context.Scope)throw new ErpAccessDeniedException();}
 /// <summary>
 /// The key includes the transaction, so a row read outside a transaction is never served to a
 /// locked, transactional call, and the reverse.
 /// </summary>
 private readonly Dictionary<(int,SqlTransaction?),Dictionary<string,object?>> materialCache=new();
 /// <summary>
 /// With historical set, a missing card returns a placeholder row instead of throwing; financial
 /// callers leave it false.
 /// </summary>
 private async Task<Dictionary<string,object?>> Material(int id,SqlTransaction? t,CancellationToken ct,bool historical=false){
  if(!materialCache.TryGetValue((id,t),out var row)){
   // Lock hints are added only inside a transaction; reads without one take no update locks.
   row=(await Rows(t,"SELECT * FROM dbo.Malzemeler"+(t==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company))).SingleOrDefault();
   // A card that exists but belongs to another company throws access denied. A card that does not
   // exist at all becomes a cached placeholder marked MissingMaterial, which later non-historical
   // calls reject with 409.
   if(row==null){var visible=await Rows(t,"SELECT MalzemeId FROM dbo.Malzemeler"+(t==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE MalzemeId=@id",ct,("@id",id));if(visible.Count>0)throw new ErpAccessDeniedException();row=new(){["MalzemeId"]=id,["MissingMaterial"]=true,["Adi"]=$"Malzeme kartı bulunamadı (ID: {id})"};}materialCache.Add((id,t),row);
  }if(!historical&&ErpSqlValues.B(row,"MissingMaterial"))throw new CardRuleException($"Malzeme kartı bulunamadı (ID: {id}). Sayımın geçmiş satırı görüntülenebilir; bu kartla mali işlem yapılamaz.",409);return row;
 }
 /// <summary>
 /// Any id outside the caller's company throws access denied, the same as a nonexistent id, so
 /// callers cannot tell the two apart.
 /// </summary>
 private async Task<Dictionary<string,object?>> Warehouse(int id,SqlTransaction? t,CancellationToken ct){var r=await Rows(t,"SELECT * FROM dbo.MalzemeAmbarlari WHERE ID=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company));return r.SingleOrDefault()?? throw new ErpAccessDeniedException();}
 /// <summary>
 /// Besides company filtering, the stored department of the count header must be one the caller may
 /// access.
 /// </summary>
 private async Task<Dictionary<string,object?>> Header(int id,SqlTransaction? t,CancellationToken ct){string hint=t==null?"":" WITH(UPDLOCK,HOLDLOCK)";var rows=await Rows(t,"SELECT * FROM dbo.[MalzemeSayimları]"+hint+" WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company));var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();Department(ErpSqlValues.S(row,"BolumKodu"));return row;}
 /// <summary>
 /// Existing lines must refer to a saved record for the same material, or the call is refused.
 /// </summary>
 private static InvoiceUnit CountUnit(Dictionary<string,object?> material,MaterialCountLine line,IEnumerable<Dictionary<string,object?>> saved){
  if(line.RecordId>0){
   var record=saved.SingleOrDefault(r=>ErpSqlValues.I(r,"Id")==line.RecordId)??throw new ErpAccessDeniedException();
   if(ErpSqlValues.I(record,"MalzemeId")!=line.MaterialId)throw new ErpAccessDeniedException();
   // If the unit sequence is unchanged, the stored name and factor win: a saved factor of 12 stays
   // 12 even if the card now says 10. Otherwise, or for new lines, the unit comes from the card,
   // and an unknown sequence throws.
   if(ErpSqlValues.I(record,"BrmSira")==line.UnitSequence)return new InvoiceUnit(line.UnitSequence,ErpSqlValues.S(record,"Brm"),ErpSqlValues.N(record,"BrmCarpani"));
  }return InvoiceUnits.Read(material).SingleOrDefault(u=>u.Sequence==line.UnitSequence)??throw new ArgumentException("Malzeme birimi geçersiz.");
 }
 /// <summary>
 /// Loads the count header and its rows in a fixed order. With a transaction, every read holds
 /// UPDLOCK,HOLDLOCK until the transaction ends.
 /// </summary>
 internal async Task<MaterialCountSnapshot> Snapshot(int id,SqlTransaction? t,CancellationToken ct){
  string hint=t==null?"":" WITH(UPDLOCK,HOLDLOCK)";var header=await Header(id,t,ct);
  var lines=await Rows(t,"SELECT * FROM dbo.MalzemeSayimDetaylari"+hint+" WHERE SayimId=@id ORDER BY Id",ct,("@id",id));
  var mobile=await Rows(t,"SELECT * FROM dbo.MalzemeSayimDetayMobilGelen"+hint+" WHERE SayimRef=@id ORDER BY Id",ct,("@id",id));
  // Every count line and mobile row must carry the caller's company.
  if((lines.Concat(mobile)).Any(l=>ErpSqlValues.S(l,"SirketKodu")!=context.Company))throw new ErpAccessDeniedException();
  // Preloads the card of every referenced material with historical set. Missing cards are
  // tolerated here, but cards of another company throw.
  foreach(int m in (lines.Concat(mobile)).Select(l=>ErpSqlValues.I(l,"MalzemeId")).Distinct())await Material(m,t,ct,true);
  var corrections=await Rows(t,"SELECT * FROM dbo.MalzemeSayimDonemSonuDuzeltme"+hint+" WHERE SayimRef=@id ORDER BY MalzemeId",ct,("@id",id));
  var stocks=await Rows(t,"SELECT * FROM dbo.MalzemeSayimDonemSonuStokKayit"+hint+" WHERE SayimRef=@id ORDER BY MalzemeId",ct,("@id",id));
  var recounts=await Rows(t,"SELECT * FROM dbo.MalzemeSayimDetayMobilYenidenSayilacak"+hint+" WHERE SayimRef=@id ORDER BY MalzemeId",ct,("@id",id));
  var vouchers=await Rows(t,"SELECT * FROM dbo.MalzemeFisleri"+hint+" WHERE SayimFisId=@id ORDER BY Id",ct,("@id",id));var details=new List<Dictionary<string,object?>>();
  // Each linked voucher must belong to the caller's company and an allowed department. Only detail
  // rows of types 21 and 22 are gathered.
  foreach(var v in vouchers){if(ErpSqlValues.S(v,"SirketKodu")!=context.Company)throw new ErpAccessDeniedException();Department(ErpSqlValues.S(v,"BolumKodu"));details.AddRange(await Rows(t,"SELECT * FROM dbo.BelgeDetaylari"+hint+" WHERE BelgeId=@id AND Turu IN(21,22) ORDER BY ID",ct,("@id",ErpSqlValues.I(v,"Id"))));  }
  var graphs=new List<MaterialCountVoucherGraph>();
  foreach(var v in vouchers)graphs.Add(await VoucherGraph(ErpSqlValues.I(v,"Id"),t,ct));
  return new(header,lines,mobile,corrections,stocks,recounts,vouchers,details,graphs);
 }
 /// <summary>
 /// Reads without a transaction, then drops counts whose department the caller cannot access.
 /// </summary>
 internal async Task<object> List(CancellationToken ct)=>new{Items=(await Rows(null,"SELECT f.*,a.AmbarKodu FROM dbo.[MalzemeSayimları] f LEFT JOIN dbo.MalzemeAmbarlari a ON a.ID=f.AmbarId AND a.SirketKodu=f.SirketKodu WHERE f.SirketKodu=@company ORDER BY f.Id",ct,("@company",context.Company))).Where(r=>context.Access.Unrestricted||context.Access.Departments.Contains(ErpSqlValues.S(r,"BolumKodu")))};
 // New screens are prepopulated from the working date and the first allowed
 // department/warehouse.
 internal async Task<object> Open(int id,CancellationToken ct){if(id<0)throw new ArgumentException("Sayım numarası geçersiz.");await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;try{var snap=id>0?await Snapshot(id,t,ct):null;var departments=(await Rows(t,"SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",ct,("@company",context.Company))).Where(r=>context.Access.Unrestricted||context.Access.Departments.Contains(ErpSqlValues.S(r,"id"))).ToArray();var warehouses=await Rows(t,"SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",ct,("@company",context.Company));
 // When the id is 0 there is no snapshot. The department and warehouse are null if none are
 // visible.
 var header=snap?.Header??new(){["No"]="",["Tarih"]=workingDate??DateTime.Now,["BolumKodu"]=departments.FirstOrDefault()?.GetValueOrDefault("id"),["AmbarId"]=warehouses.FirstOrDefault()?.GetValueOrDefault("id")};
 // The unit list replaces the card's entry for the saved sequence with the stored unit, so a line
 // shows its saved name and factor even after the card changes. A null quantity stays null instead
 // of 0, and historical reads keep missing cards visible.
 var lines=new List<object>();foreach(var row in snap?.Lines??[]){var m=await Material(ErpSqlValues.I(row,"MalzemeId"),t,ct,true);lines.Add(new{RecordId=ErpSqlValues.I(row,"Id"),MaterialId=ErpSqlValues.I(row,"MalzemeId"),MissingMaterial=ErpSqlValues.B(m,"MissingMaterial"),Code=ErpSqlValues.S(m,"Kodu"),Name=ErpSqlValues.S(m,"Adi"),Category=ErpSqlValues.S(m,"Kategorikodu"),Units=InvoiceUnits.Read(m).Where(u=>u.Sequence!=ErpSqlValues.I(row,"BrmSira")).Append(new InvoiceUnit(ErpSqlValues.I(row,"BrmSira"),ErpSqlValues.S(row,"Brm"),ErpSqlValues.N(row,"BrmCarpani"))).OrderBy(u=>u.Sequence),UnitSequence=ErpSqlValues.I(row,"BrmSira"),Quantity1=row.GetValueOrDefault("Sayim1AnaMiktari") is null or DBNull?null:(decimal?)ErpSqlValues.N(row,"Sayim1AnaMiktari"),CurrentStock=ErpSqlValues.N(row,"SayimAniStokAnaBirim"),Barcode=ErpSqlValues.S(row,"Barkodu"),Counter=ErpSqlValues.S(row,"SayimYapanAdi"),Time=row.GetValueOrDefault("SayimTarihi")});}
 // Number options are read for the header's department in scope 1/201, the same scope Save
 // consumes from.
 var numbers=await ErpNumbering.Read(connection,t,new(context.Company,context.UserId,ErpSqlValues.S(header,"BolumKodu"),1,201),ct);
 // Terminal names are distinct across the company's mobile rows, excluding ManualSayim. A new
 // count returns an empty Version and empty row lists.
 var categories=await Rows(t,"SELECT DISTINCT m.Kategorikodu id,m.Kategorikodu code,COALESCE(k.Adi,m.Kategorikodu) name FROM dbo.Malzemeler m LEFT JOIN dbo.MalzemeKategorileri k ON k.Kategorikodu=m.Kategorikodu AND k.SirketKodu=m.SirketKodu WHERE m.SirketKodu=@company ORDER BY m.Kategorikodu",ct,("@company",context.Company));var terminals=await Rows(t,"SELECT DISTINCT TerminalKullanicisi name FROM dbo.MalzemeSayimDetayMobilGelen WHERE SirketKodu=@company AND TerminalKullanicisi<>N'ManualSayim' ORDER BY TerminalKullanicisi",ct,("@company",context.Company));await tx.CommitAsync(ct);return new{Id=id,Scope=context.Scope,Version=snap?.Version??"",Header=header,Lines=lines,Departments=departments,Warehouses=warehouses,Numbers=numbers,Categories=categories,Terminals=terminals,Mobile=snap?.Mobile??new(),Corrections=snap?.Corrections??new(),Stocks=snap?.Stocks??new(),Recounts=snap?.Recounts??new()};}finally{await tx.DisposeAsync();}}
 // Reading number options needs no transaction and never consumes a count number.
 internal async Task<object> Numbers(string department,CancellationToken ct){Department(department);return new{Numbers=await ErpNumbering.Read(connection,null,new(context.Company,context.UserId,department,1,201),ct)};}
 internal async Task<object> Materials(int warehouseId,DateTime date,string search,bool excludeServices,CancellationToken ct,string category="",string codeFrom="",string codeTo="",bool activeOnly=false,string[]? categoryCodes=null){if(search.Length>100)throw new ArgumentException("Arama çok uzun.");var warehouse=await Warehouse(warehouseId,null,ct);var rows=await Rows(null,$@";WITH EligibleMaterials AS (
    SELECT m.*
    FROM dbo.Malzemeler m
    WHERE m.SirketKodu=@company AND m.Turu IN(0,1,2,3,4,6,7,8,9,10,11)
        AND (@exclude=0 OR m.Turu NOT IN(4,6)) AND (@activeOnly=0 OR m.Aktif=1)
        AND (@search=N'' OR m.Kodu LIKE N'%'+@search+N'%' OR m.Adi LIKE N'%'+@search+N'%' OR m.Kategorikodu LIKE N'%'+@search+N'%')
        AND (@category=N'' OR m.Kategorikodu LIKE @category)
        AND (@allCategories=1 OR COALESCE(m.Kategorikodu,N'') IN (SELECT value FROM {SqlXmlList.Rows("@categoryCodes")}))
        AND (@from=N'' OR @to=N'' OR m.Kodu BETWEEN @from AND @to)
), WarehouseMovement AS (
    SELECT d.MalzemeId, SUM(CASE WHEN d.Tarih<=@date THEN d.AnaMiktari*d.GirisCikisKodu END) CountStock
    FROM dbo.BelgeDetaylari d
    JOIN EligibleMaterials m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu
    WHERE d.SirketKodu=@company AND d.AmbarKodu=@warehouse
    GROUP BY d.MalzemeId
)
SELECT m.MalzemeId,m.Kodu,m.Adi,m.Turu,m.Aktif,m.Brm1,m.Brm2,m.Brm3,m.Brm4,m.Brm2Carpan,m.Brm3Carpan,m.Brm4Carpan,
    {MaterialLookupPresentation.Columns("m")},
    CAST(CASE WHEN w.MalzemeId IS NULL THEN 0 ELSE 1 END AS bit) HasMovement,
    COALESCE(w.CountStock,0) CountStock
FROM EligibleMaterials m
LEFT JOIN WarehouseMovement w ON w.MalzemeId=m.MalzemeId
ORDER BY m.Kodu",ct,("@company",context.Company),("@date",date),("@warehouse",ErpSqlValues.S(warehouse,"AmbarKodu")),("@exclude",excludeServices),("@search",search),("@category",category),("@from",codeFrom),("@to",codeTo),("@activeOnly",activeOnly),("@allCategories",categoryCodes is not {Length:>0}),("@categoryCodes",SqlXmlList.Serialize(categoryCodes??[])));
  // An empty result returns early and skips the company-wide barcode query.
  if(rows.Count==0)return new{Items=Array.Empty<object>()};
  // Barcodes are read once for the whole company and grouped per material in Id order.
  var barcodesRows=await Rows(null,"SELECT MalzemeId,Barkod code,BirimSira sequence FROM dbo.MalzemeBarkodlari WHERE SirketKodu=@company ORDER BY Id",ct,("@company",context.Company));var barcodes=barcodesRows.GroupBy(b=>ErpSqlValues.I(b,"MalzemeId")).ToDictionary(g=>g.Key,g=>g.ToList());
  // The first barcode in Id order becomes the default. A material without barcodes reads its code
  // from an empty dictionary, and every item shares one timestamp.
  var measurementDate=DateTime.Now;var items=new List<object>();foreach(var r in rows){var barcodeRows=barcodes.GetValueOrDefault(ErpSqlValues.I(r,"MalzemeId"))??[];items.Add(new{Id=ErpSqlValues.I(r,"MalzemeId"),Code=ErpSqlValues.S(r,"Kodu"),Name=ErpSqlValues.S(r,"Adi"),Unit=ErpSqlValues.S(r,"unit"),Category=ErpSqlValues.S(r,"category"),Subcategory=ErpSqlValues.S(r,"subcategory"),Brand=ErpSqlValues.S(r,"brand"),Type=ErpSqlValues.I(r,"Turu"),Active=ErpSqlValues.B(r,"Aktif"),Units=InvoiceUnits.Read(r),SelectedUnit=1,SelectedUnitFactor=(decimal?)null,Stock=ErpSqlValues.N(r,"CountStock"),Barcode=ErpSqlValues.S(barcodeRows.FirstOrDefault()??new(),"code"),SavedBarcodes=barcodeRows,HasMovement=ErpSqlValues.B(r,"HasMovement"),UnitType="",Timestamp=measurementDate});}
  return new{Items=items};
 }
}
