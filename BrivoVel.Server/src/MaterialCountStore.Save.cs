/*
 * Saves a count and rebuilds its 21/22 vouchers, previews differences without writing, and
 * advances count numbers. Save checks the version, the number's uniqueness, the department and
 * every line's stock. It then writes the header, replaces all detail lines, and hands the signed
 * differences to Post. Post reuses or numbers voucher headers, removes surplus ones, and rewrites
 * detail rows after ClearVoucher has removed the old rows and their serials. Calculate applies the
 * same difference math with no transaction, and AdvanceNumber consumes the next standard number.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class MaterialCountStore
{
 // Validate authority, header version and each line's stock before writing
 // the count row, its lines and vouchers in one transaction.
 internal async Task<object> Save(MaterialCountEdit input,CancellationToken ct){BrivoVel.Application.MaterialCounting.Validate(input);Scope(input.Scope);Department(input.Department);await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;try{var snap=input.Id>0?await Snapshot(input.Id,t,ct):null;if(snap!=null)Version(snap,input.Version);
 // Id<>@id excludes the count being edited. A new count (Id 0) is compared against every existing
 // row.
 if((await Rows(t,"SELECT Id FROM dbo.[MalzemeSayimları] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Id<>@id",ct,("@company",context.Company),("@no",input.Number),("@id",input.Id))).Count>0)throw new CardRuleException("Bu numarada kayıtlı malzeme sayım fişi var. Numaranızı yenileyin.",409);
 // The department must exist exactly once in the company, not only appear in the caller's access
 // list.
 if((await Rows(t,"SELECT ID FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@department",ct,("@company",context.Company),("@department",input.Department))).Count!=1)throw new ErpAccessDeniedException();
 var warehouse=await Warehouse(input.WarehouseId,t,ct);
 // All lines are validated and computed into this list before any write, so one bad line aborts
 // the save without partial changes.
 var lines=new List<(MaterialCountLine Input,Dictionary<string,object?> Material,InvoiceUnit SelectedUnit,MaterialCountDifference Values)>();
  // Recompute and compare immediately before each write; a delayed browser
  // preview cannot preserve a different stock basis or register line version.
  foreach(var line in input.Lines){var m=await Material(line.MaterialId,t,ct);
   var unit=MaterialCountStore.CountUnit(m,line,snap?.Lines??[]);
   var saved=line.RecordId>0?snap?.Lines.SingleOrDefault(r=>ErpSqlValues.I(r,"Id")==line.RecordId):null;
   // A saved line keeps the stock recorded when it was first stored; a new line recomputes stock
   // up to the count date. The client's value must match exactly: a client stock of 40 against 38
   // in the database throws 409 naming the material code.
   var stock=saved!=null?ErpSqlValues.N(saved,"SayimAniStokAnaBirim"):ErpSqlValues.N((await Rows(t,"SELECT COALESCE(SUM(AnaMiktari*GirisCikisKodu),0) Stock FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND AmbarKodu=@warehouse AND Tarih<=@date",ct,("@company",context.Company),("@material",line.MaterialId),("@warehouse",ErpSqlValues.S(warehouse,"AmbarKodu")),("@date",input.Date))).Single(),"Stock");if(line.Stock!=stock)throw new CardRuleException("Sayım stok miktarı değişmiş veya doğrulanamadı. Malzeme listesini yenileyin: "+ErpSqlValues.S(m,"Kodu"),409);lines.Add(new(line,m,unit,MaterialCounting.Normal(line.Quantity,stock,unit.Factor)));}
  // Write returns the new or existing id. The count number is consumed only when a new count is
  // inserted.
  int formId=await Write(t,"MalzemeSayimları","Id",input.Id,new(){["No"]=input.Number,["Tarih"]=input.Date,["BolumKodu"]=input.Department,["AmbarId"]=input.WarehouseId,["BelgeNo"]=input.DocumentNumber,["Ozelkod"]=input.SpecialCode,["Aciklama"]=input.Description,["SirketKodu"]=context.Company,["KullaniciId"]=context.UserId,["KullaniciAdi"]=context.UserLabel},ct);if(input.Id==0)await ErpNumbering.Consume(connection,t,new(context.Company,context.UserId,input.Department,1,201),input.NumberMode,input.NumberTemplateId,input.Number,ct);
  // Each save deletes and reinserts every line, so the lines get new Ids.
  await Exec(t,"DELETE dbo.MalzemeSayimDetaylari WHERE SayimId=@id AND SirketKodu=@company",ct,("@id",formId),("@company",context.Company));
  // Sayim1AnaMiktari stays null for uncounted lines. line.Stock equals the verified stock at this
  // point.
  foreach(var item in lines){var (line,material,unit,d)=item;await Write(t,"MalzemeSayimDetaylari","Id",0,new(){["SayimId"]=formId,["MalzemeId"]=line.MaterialId,["Sayim1AnaMiktari"]=line.Quantity.HasValue?d.BaseQuantity!:null,["Sayim1Gecerli"]=d.Counted,["Brm"]=unit.Name,["BrmSira"]=unit.Sequence,["BrmCarpani"]=unit.Factor,["SayimAniStokAnaBirim"]=line.Stock,["BolumKodu"]=input.Department,["No"]=input.Number,["Tarih"]=input.Date,["SirketKodu"]=context.Company,["Barkodu"]=line.Barcode,["MalzemeKodu"]=ErpSqlValues.S(material,"Kodu"),["MalzemeAdi"]=ErpSqlValues.S(material,"Adi"),["SayimTarihi"]=line.CountedAt,["SayimYapanAdi"]=line.Counter},ct);}
  // OnlyCounted keeps just counted lines. Each posting's difference is Surplus minus Shortage in
  // the selected unit, priced at 0.
  var postings=lines.Where(x=>!input.OnlyCounted||x.Values.Counted).Select(x=>new CountPosting(x.Input.MaterialId,x.SelectedUnit,x.Values.Surplus-x.Values.Shortage,0)).ToArray();
  await Post(t,formId,input.Number,input.Date,input.Department,input.WarehouseId,input.DocumentNumber,input.SpecialCode,input.Description,false,postings,snap,ct);
  await Log(t,formId,input.Id==0?"Ekledi":"Değiştirdi",ct);await tx.CommitAsync(ct);return new{Id=formId,Number=input.Number};}finally{await tx.DisposeAsync();}}
 /// <summary>
 /// Rebuilds the type-21 and type-22 vouchers of a count from signed differences and returns the
 /// vouchers that have lines, or both when controlled.
 /// </summary>
 private async Task<CountVoucherResult[]> Post(SqlTransaction t,int countId,string number,DateTime date,string department,int warehouseId,string document,string special,string description,bool controlled,CountPosting[] lines,MaterialCountSnapshot? before,CancellationToken ct){
  var warehouse=await Warehouse(warehouseId,t,ct);
  // In controlled mode no existing vouchers are reused or deleted, so each call creates new ones.
  // Otherwise the count's current vouchers are the starting set, which is empty for a new count.
  var voucherRows=!controlled?before?.Vouchers.ToList()??new List<Dictionary<string,object?>>():new List<Dictionary<string,object?>>();
  // The first stored voucher of each type becomes that type's header.
  var chosen=new Dictionary<int,Dictionary<string,object?>>{
   [21]=voucherRows.FirstOrDefault(v=>ErpSqlValues.I(v,"Turu")==21),
   [22]=voucherRows.FirstOrDefault(v=>ErpSqlValues.I(v,"Turu")==22)};
  // Extra stored vouchers take a free direction; the rest are removed.
  foreach(var old in voucherRows.Where(v=>!chosen.Values.Contains(v))){
   // A default pair (key 0) means both slots are taken. Otherwise the extra voucher fills the
   // empty slot: a second type-21 voucher with no type-22 one becomes the type-22 header, and its
   // Turu is rewritten by the master values below.
   var free=chosen.FirstOrDefault(p=>p.Value==null);
   if(free.Key!=0){chosen[free.Key]=old;continue;}
   // Extras that fit no slot lose their detail rows and serials before the header row is deleted.
   await ClearVoucher(t,ErpSqlValues.I(old,"Id"),ct);
   await Exec(t,"DELETE dbo.MalzemeFisleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",ErpSqlValues.I(old,"Id")),("@company",context.Company));
  }
  var results=new List<CountVoucherResult>();
  // A reused header keeps its row, but its type-21 and type-22 lines and serials are removed
  // before being rewritten.
  foreach(int type in new[]{21,22}){var header=chosen[type];if(header!=null)await ClearVoucher(t,ErpSqlValues.I(header,"Id"),ct);
   // Type 21 takes positive differences and type 22 negative ones; a zero difference goes into
   // neither.
   var saleRows=lines.Where(l=>type==21?l.Difference>0:l.Difference<0).ToArray();var voucherNumber=header==null?"":ErpSqlValues.S(header,"No");
   // A new header takes the first standard option with a preview number. It throws 409 if no such
   // option exists or the number is already used by a voucher of that type, and consumes the
   // number only after that check.
   if(header==null){var scope=new ErpNumberScope(context.Company,context.UserId,department,1,type);var numbers=await ErpNumbering.Read(connection,t,scope,ct,true);var option=numbers.FirstOrDefault(o=>o.Mode=="standard"&&o.Preview!="")??throw new CardRuleException(type+" türü malzeme fişi numara şablonu tanımlı değil.",409);voucherNumber=option.Preview;var used=(await Rows(t,"SELECT Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no",ct,("@company",context.Company),("@type",type),("@no",voucherNumber))).Count;if(used>0)throw new CardRuleException("Bağlı fiş numarası kullanılıyor. Numara şablonunu yenileyin.",409);await ErpNumbering.Consume(connection,t,scope,option.Mode,option.Id,voucherNumber,ct);}
   // Header totals are the sum of |difference| times price, and only controlled vouchers carry
   // them: +3 at 10 and +2 at 5 give 40. Uncontrolled headers store 0.
   decimal brut=saleRows.Sum(l=>Math.Abs(l.Difference)*l.Price);var master=new Dictionary<string,object?>{["No"]=voucherNumber,["Turu"]=type,["SirketKodu"]=context.Company,["SayimFisId"]=countId,["Tarih"]=date,["BolumKodu"]=department,["AmbarId"]=warehouseId,["BelgeNo"]=controlled?"Kontrollü Sayım":document,["Ozelkod"]=controlled?"Sayım":special,["Aciklama"]=number+" Nolu Sayım Fişinden Oluşan"+(controlled?" "+description:""),["Brut"]=controlled?brut:0,["Net"]=controlled?brut:0,["Tutar"]=controlled?brut:0,["GenelToplam"]=controlled?brut:0,["DovizGenelToplam"]=controlled?brut:0,["DovizKuru"]=1m,["DovizTuru"]=1,["CariId"]=0,["Durumu"]=0};
   // New vouchers record the creator, reused ones the editor.
   var actor=header==null?"Ekleyen":"Duzelten";master[actor+"KullaniciId"]=context.UserId;master[actor+"KullaniciAdiSoyadi"]=context.UserLabel;master[header==null?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now;
   foreach(var n in new[]{"CariSubeId","FaturaId","PlasiyerId","UretimId"})master[n]=0;foreach(var n in new[]{"EkKdv","Isk","Kdv","Masraf","MiktarBrutKg","MiktarHacimDs","MiktarNetKg"})master[n]=0m;
   master["DisProgramAktaran"]="";
   int headerId=await Write(t,"MalzemeFisleri","Id",header==null?0:ErpSqlValues.I(header,"Id"),master,ct);
   // Quantity is the absolute difference; the direction is carried by GirisCikisKodu, 1 for type
   // 21 and -1 for type 22. DovizGenelTutar is filled only for controlled type-21 lines.
   foreach(var line in saleRows){decimal quantity=Math.Abs(line.Difference),amount=quantity*line.Price;var values=new Dictionary<string,object?>{["MalzemeId"]=line.MaterialId,["BelgeId"]=headerId,["Turu"]=type,["SirketKodu"]=context.Company,["Tarih"]=date,["No"]=voucherNumber,["BolumKodu"]=department,["AmbarKodu"]=ErpSqlValues.S(warehouse,"AmbarKodu"),["AnaMiktari"]=quantity,["Miktar"]=quantity,["Brm"]=line.Unit.Name,["BrmSira"]=line.Unit.Sequence,["BrmCarpani"]=line.Unit.Factor,["BrmFiyati"]=line.Price,["Brut"]=amount,["Net"]=amount,["GenelTutar"]=amount,["DovizBirimFiyat"]=line.Price,["DovizGenelTutar"]=controlled&&type==21?amount:0m,["DovizTuru"]=1,["DovizKuru"]=1m,["GirisCikisKodu"]=type==21?1:-1,["KayitTarihi"]=DateTime.Now,["AmbarFisAltSatiri"]=false};
    foreach(var n in new[]{"Kdv","KdvOran","EkKdv","Masraf","IskTutari","MiktarBrutKg","MiktarNetKg","MiktarHacimDs"})values[n]=0m;for(int i=1;i<=8;i++){values["Isk"+i]=0m;values["Isk"+i+"Tutar"]=0m;}foreach(var n in new[]{"BedenId","IrsaliyeId","OdemeId","PlasiyerId","RenkId","SiparisId","TeknikServisMalzemeId"})values[n]=0;values["DetayAciklama"]="";
    await Write(t,"BelgeDetaylari","ID",0,values,ct);
   }
   // Uncontrolled vouchers without lines are not reported; controlled ones are reported even when
   // empty.
   if(saleRows.Length>0||controlled)results.Add(new(headerId,voucherNumber,type,saleRows.Length,header==null));
   // An uncontrolled header with no lines is deleted after being written, even a reused one. A
   // number consumed for it is not returned.
   if(saleRows.Length==0&&!controlled)await Exec(t,"DELETE dbo.MalzemeFisleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",headerId),("@company",context.Company));}
  return results.ToArray();
 }
 /// <summary>
 /// With entire set and a header type other than 21 or 22, both filters use the header's own type;
 /// otherwise lines of types 21 and 22 are cleared. Serials are deleted per detail line and per
 /// voucher before the detail rows, and the header row is kept.
 /// </summary>
 private async Task ClearVoucher(SqlTransaction t,int id,CancellationToken ct,bool entire=false){var v=await VoucherGraph(id,t,ct);int type=ErpSqlValues.I(v.Header,"Turu");int first=entire&&type is not(21 or 22)?type:21,second=entire&&type is not(21 or 22)?type:22;
  foreach(var line in v.Lines.Where(l=>ErpSqlValues.I(l,"Turu")==first||ErpSqlValues.I(l,"Turu")==second))await Exec(t,"DELETE dbo.BelgeDetaySeriler WHERE SirketKodu=@company AND BelgeDetayId=@detail",ct,("@company",context.Company),("@detail",ErpSqlValues.I(line,"ID")));
  await Exec(t,"DELETE dbo.BelgeDetaySeriler WHERE SirketKodu=@company AND BelgeId=@id AND Turu IN(@first,@second)",ct,("@company",context.Company),("@id",id),("@first",first),("@second",second));
  await Exec(t,"DELETE dbo.BelgeDetaylari WHERE SirketKodu=@company AND BelgeId=@id AND Turu IN(@first,@second)",ct,("@company",context.Company),("@id",id),("@first",first),("@second",second));
 }
 /// <summary>
 /// Calculates differences for the lines without a transaction and without writing. More than
 /// 100000 lines, or none, are rejected.
 /// </summary>
 internal async Task<object> Calculate(MaterialCountEdit input,CancellationToken ct){Scope(input.Scope);Department(input.Department);var results=new List<MaterialCountDifference>();var summary=new List<(MaterialCountDifference Result,decimal Factor)>();if(input.Lines==null||input.Lines.Length>100000)throw new ArgumentException("Sayım kalemleri geçersiz.");
 // For a saved count, Header is called only for its company and department checks before the
 // stored lines are read.
 var saved=new List<Dictionary<string,object?>>();if(input.Id>0){await Header(input.Id,null,ct);saved=await Rows(null,"SELECT * FROM dbo.MalzemeSayimDetaylari WHERE SayimId=@id AND SirketKodu=@company ORDER BY Id",ct,("@id",input.Id),("@company",context.Company));}
 // Historical reads are allowed only for lines tied to a saved row of the same material, so a
 // missing card can appear on old lines but not on newly added ones. The stock comes from the
 // client and is not rechecked here.
 foreach(var line in input.Lines){var m=await Material(line.MaterialId,null,ct,saved.Any(r=>ErpSqlValues.I(r,"Id")==line.RecordId&&ErpSqlValues.I(r,"MalzemeId")==line.MaterialId));var unit=MaterialCountStore.CountUnit(m,line,saved);var r=MaterialCounting.Normal(line.Quantity,line.Stock,unit.Factor);results.Add(r);summary.Add(new(r,unit.Factor));}return new{Rows=results,Summary=MaterialCounting.NormalTotals(summary)};}
 /// <summary>
 /// Consumes the first standard option's preview number in scope 1/201 and returns the options read
 /// afterwards, so the client sees the next number. The log entry uses record id 0.
 /// </summary>
 internal async Task<object> AdvanceNumber(MaterialCountNumberRequest input,CancellationToken ct){Scope(input.Scope);Department(input.Department);await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;try{var scope=new ErpNumberScope(context.Company,context.UserId,input.Department,1,201);var options=await ErpNumbering.Read(connection,t,scope,ct,true);var option=options.FirstOrDefault(o=>o.Mode=="standard"&&o.Preview!="")??throw new CardRuleException("201 türü sayım numara şablonu tanımlı değil.",409);await ErpNumbering.Consume(connection,t,scope,option.Mode,option.Id,option.Preview,ct);var updated=await ErpNumbering.Read(connection,t,scope,ct);await Log(t,0,"Sayım numarasını artırdı",ct);await tx.CommitAsync(ct);return new{Numbers=updated};}finally{await tx.DisposeAsync();}}
}
