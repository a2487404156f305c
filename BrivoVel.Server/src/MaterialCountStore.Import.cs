/*
 * Runs the controlled-count operations on a saved count inside one serializable transaction. Each
 * call first checks scope, department, the input and the snapshot version. "lots" corrects lot
 * stock through CorrectLots. Every other operation walks the selected materials in ascending id
 * order and combines mobile terminal quantities, manual corrections, stock and an optional
 * CountPrice result through MaterialCounting.Controlled. "stocks" replaces the stored stock rows,
 * and "post" passes the collected postings to Post to build vouchers. CostMovement turns
 * document-detail rows into cost movements for the FIFO and fallback prices.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class MaterialCountStore
{
 /// <summary>
 /// Returns the CorrectLots summary for "lots". For every other operation it returns per-material
 /// output, both preview totals and any created vouchers. "preview" and "cost" write nothing but
 /// still commit the read-only transaction.
 /// </summary>
 internal async Task<object> Controlled(int id,string operation,MaterialCountControlledRequest input,CancellationToken ct){
  // Both guards throw access denied before any transaction is opened, so a refused caller takes no
  // locks.
  Scope(input.Scope);
  Department(input.Department);
  if(operation is not("preview" or "cost" or "post" or "stocks" or "lots"))throw new ArgumentException("Kontrollü sayım işlemi geçersiz.");
  // Each material yields one output row and one posting, so a repeated id would be counted and
  // posted twice; duplicates are rejected up front, as are more than 100000 ids and a default
  // stock date.
  if(input.MaterialIds==null || input.MaterialIds.Length>100000 || input.MaterialIds.Distinct().Count()!=input.MaterialIds.Length || input.StockDate==default)throw new ArgumentException("Sayım seçimi veya stok tarihi geçersiz.");
  // A null voucher date fails, and so does any date in year 1, the year of DateTime.MinValue.
  if(operation=="post" && input.VoucherDate?.Year is null or 1)throw new ArgumentException("Fiş tarihi seçin.");
  // Serializable isolation and the lock hints used below keep the snapshot, stock sums and lot
  // rows unchanged until commit or rollback.
  await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  var t=(SqlTransaction)tx;
  try{
   // With a transaction, Snapshot reads every table with UPDLOCK,HOLDLOCK; Version then throws 409
   // if the client's version no longer matches.
   var snap=await Snapshot(id,t,ct);Version(snap,input.Version);
   var warehouse=await Warehouse(input.WarehouseId,t,ct);var output=new List<object>();var postings=new List<CountPosting>();decimal previewShortage=0,previewSurplus=0;
   // The lots branch uses the mobile rows of the whole count; the MaterialIds list is only
   // validated, not used.
   if(operation=="lots"){
    var result=await CorrectLots(t,id,snap,ct);
    await Log(t,id,"Lotları düzeltti",ct);await tx.CommitAsync(ct);return result;
   }
   // Order() makes the output rows, the postings and the sequence of per-material locks follow
   // ascending material id.
   foreach(var mid in input.MaterialIds.Order()){
    var material=await Material(mid,t,ct);
    var mobile=snap.Mobile.Where(r=>ErpSqlValues.I(r,"MalzemeId")==mid).ToArray();
    var overrides=(input.Overrides??[]).Where(o=>o.MaterialId==mid).ToArray();
    // Each terminal may be overridden at most once per material. Overrides are allowed only in
    // controlled mode and only for a terminal with an active mobile row; for example, two
    // overrides for terminal "A" on one material throw.
    if(overrides.Select(o=>o.Terminal).Distinct().Count()!=overrides.Length || overrides.Any(o=>!input.Controlled || !mobile.Any(r=>ErpSqlValues.S(r,"TerminalKullanicisi")==o.Terminal && ErpSqlValues.B(r,"Aktif"))))throw new ArgumentException("Yalnız etkin terminalin sayım miktarı geçici olarak düzenlenebilir.");
    // In controlled mode rows without a terminal are dropped. A terminal's quantity is the sum of
    // its SayimAnaMiktar unless an override replaces it: rows 3 and 5 give 8, and an override of 6
    // gives 6. The terminal counts as active if any of its rows is.
    var terminals=mobile.Where(r=>!input.Controlled||r.GetValueOrDefault("TerminalKullanicisi") is not (null or DBNull)).GroupBy(r=>ErpSqlValues.S(r,"TerminalKullanicisi")).Select(g=>{var row=overrides.SingleOrDefault(o=>o.Terminal==g.Key);return new MaterialCountTerminal(row==null?g.Sum(r=>ErpSqlValues.N(r,"SayimAnaMiktar")):row.Quantity,g.Any(r=>ErpSqlValues.B(r,"Aktif")));}).ToArray();
    // Takes the first stored correction for the material, or 0 when there is none.
    var correction=snap.Corrections.Where(r=>ErpSqlValues.I(r,"MalzemeId")==mid).Select(r=>ErpSqlValues.N(r,"Miktar")).FirstOrDefault();
    // With IncludeUnlotted, a non-positive correction gets the whole mobile total added:
    // correction 0 with mobile 4 and 6 becomes 10, and -2 becomes 8.
    if(input.IncludeUnlotted && correction<=0)correction+=mobile.Sum(r=>ErpSqlValues.N(r,"SayimAnaMiktar"));
    // SavedStock uses the stock row stored by an earlier "stocks" call (0 if absent). Otherwise
    // stock is the signed sum of AnaMiktari*GirisCikisKodu in the warehouse up to StockDate.
    decimal stock;if(input.SavedStock){stock=snap.Stocks.Where(r=>ErpSqlValues.I(r,"MalzemeId")==mid).Select(r=>ErpSqlValues.N(r,"AnaBrmStok")).FirstOrDefault();}
    else{var row=(await Rows(t,@"SELECT COALESCE(SUM(AnaMiktari*GirisCikisKodu),0) Stock FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND AmbarKodu=@warehouse AND Tarih<=@date",ct,("@company",context.Company),("@material",mid),("@warehouse",ErpSqlValues.S(warehouse,"AmbarKodu")),("@date",input.StockDate))).Single();stock=ErpSqlValues.N(row,"Stock");}
    // Only "cost" and "post" look up a unit price; the other operations price at 0.
    var price=operation is "cost" or "post"?await CountPrice(t,mid,input.PriceKind,ErpSqlValues.S(warehouse,"AmbarKodu"),input.Department,ct):0;
    // SkipZero is passed as false unless the operation is "cost" or "post".
    var values=MaterialCounting.Controlled(terminals,input.Controlled,correction,stock,operation is "cost" or "post" && input.SkipZero,price);
    // In uncontrolled mode each row's quantity is divided by its own BrmCarpan, so 12 with factor
    // 6 adds 2. A zero factor throws 409 instead of dividing by zero.
    var secondary=input.Controlled?0m:mobile.Sum(r=>{var f=ErpSqlValues.N(r,"BrmCarpan");if(f==0)throw new CardRuleException("Mobil sayım birim çarpanı sıfır; ikinci birim toplamı hesaplanamadı.",409);return ErpSqlValues.N(r,"SayimAnaMiktar")/f;});
    var factor=ErpSqlValues.N(material,"Brm3Carpan");
    // Divides the whole mobile total by the card's Brm3Carpan, falling back to 1 when it is 0: 24
    // with factor 12 gives 2.
    var primary=input.Controlled?0m:mobile.Sum(r=>ErpSqlValues.N(r,"SayimAnaMiktar"))/(factor==0?1:factor);
    // A negative posted difference subtracts PreviewAmount from previewShortage; a zero or
    // positive difference adds it to previewSurplus.
    if(values.PostedDifference<0)previewShortage-=values.PreviewAmount;else previewSurplus+=values.PreviewAmount;
    // HasManualAmount separates a stored correction from the 0 default. The Terminals list shows
    // raw per-terminal sums without overrides and without terminal-less rows, whatever the mode.
    output.Add(new{MaterialId=mid,Code=ErpSqlValues.S(material,"Kodu"),Name=ErpSqlValues.S(material,"Adi"),Category=ErpSqlValues.S(material,"Kategorikodu"),StockAmount=stock,ManualAmount=correction,HasManualAmount=snap.Corrections.Any(r=>ErpSqlValues.I(r,"MalzemeId")==mid),Controlled=values,SecondaryAmount=secondary,PrimaryAmount=primary,SetAmount=snap.Recounts.Any(r=>ErpSqlValues.I(r,"MalzemeId")==mid),Terminals=mobile.Where(r=>r.ContainsKey("TerminalKullanicisi")&&r["TerminalKullanicisi"]!=null&&r["TerminalKullanicisi"] is not DBNull).GroupBy(r=>ErpSqlValues.S(r,"TerminalKullanicisi")).Select(g=>new{Terminal=g.Key,Amount=g.Sum(r=>ErpSqlValues.N(r,"SayimAnaMiktar")),Active=g.Any(r=>ErpSqlValues.B(r,"Aktif"))})});
    // Postings always use unit sequence 1 (Brm1) with factor 1. They are collected for every
    // operation, but only "post" uses them.
    postings.Add(new(mid,new(1,ErpSqlValues.S(material,"Brm1"),1),values.PostedDifference,price));
    // Deleting before inserting means a repeated "stocks" call replaces the material's stored
    // stock instead of adding a second row.
    if(operation=="stocks"){await Exec(t,"DELETE dbo.MalzemeSayimDonemSonuStokKayit WHERE SayimRef=@id AND MalzemeId=@material",ct,("@id",id),("@material",mid));await Exec(t,"INSERT dbo.MalzemeSayimDonemSonuStokKayit(SayimRef,MalzemeId,AnaBrmStok) VALUES(@id,@material,@stock)",ct,("@id",id),("@material",mid),("@stock",stock));}
   }
   var vouchers=Array.Empty<CountVoucherResult>();
   // VoucherDate is non-null here because the earlier post check threw otherwise. Passing
   // controlled=true makes Post start from no existing vouchers.
   if(operation=="post")vouchers=await Post(t,id,ErpSqlValues.S(snap.Header,"No"),input.VoucherDate!.Value,input.Department,input.WarehouseId,"Kontrollü Sayım","Sayım",input.Description,true,postings.ToArray(),snap,ct);
   if(operation is "post" or "stocks")await Log(t,id,operation=="post"?"Kontrollü sayım fişlerini oluşturdu":"Stokları sakladı",ct);
   // Disposing a transaction that was never committed rolls back every write made in this call.
   await tx.CommitAsync(ct);return new{Id=id,Output=output,PreviewShortage=previewShortage,PreviewSurplus=previewSurplus,Vouchers=vouchers};
  }finally{await tx.DisposeAsync();}
 }
 /// <summary>
 /// Returns 0 for an empty price kind. "now" is the last second of today, so movements dated any
 /// time today are included.
 /// </summary>
 async Task<decimal> CountPrice(SqlTransaction t,int material,string kind,string warehouse,string department,CancellationToken ct){
  if(kind=="")return 0;var now=DateTime.Now.Date.AddDays(1).AddSeconds(-1);
  // "fallback" takes the Last cost and, while it is not positive, tries the newest incoming
  // (GirisCikisKodu 1) row of type 26 and then type 90 in any warehouse. For example, Last 0 and a
  // type-26 row with unit cost 5 give 5, and type 90 is then skipped.
  if(kind is "last" or "fallback"){var v=await ErpStockCost.Last(connection,t,context.Company,material,true,now,timeout,ct,true);if(kind=="fallback"){foreach(var type in new[]{26,90})if(v<=0){var rows=await Rows(t,"SELECT TOP(1) * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND Turu=@type AND GirisCikisKodu=1 AND Tarih<=@date ORDER BY Tarih DESC,ID DESC",ct,("@company",context.Company),("@material",material),("@type",type),("@date",now));v=rows.Count==0?0:MaterialMovementCalculations.UnitCost(CostMovement(rows[0]));}}return v;}
  if(kind!="fifo")throw new ArgumentException("Maliyet seçimi geçersiz.");
  // FIFO reads this warehouse's rows up to now in date and ID order, and limits them to the
  // department unless the department is empty.
  var lots=await Rows(t,"SELECT * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND Tarih<=@date AND AmbarKodu=@warehouse AND (@department=N'' OR BolumKodu=@department) ORDER BY Tarih,ID",ct,("@company",context.Company),("@material",material),("@date",now),("@warehouse",warehouse),("@department",department));
  var moves=lots.Select(CostMovement);
  return MaterialMovementCalculations.Calculate(moves,now).Fifo;
 }
 private static MaterialCostMovement CostMovement(Dictionary<string,object?> r){
  // Missing or DBNull charge columns become null rather than 0, so the cost calculation can tell
  // an absent charge from a zero one.
  decimal? Optional(string field)=>r.GetValueOrDefault(field) is null or DBNull?null:ErpSqlValues.N(r,field);
  return new((long)ErpSqlValues.I(r,"ID"),Convert.ToDateTime(r["Tarih"]),ErpSqlValues.I(r,"GirisCikisKodu"),ErpSqlValues.I(r,"Turu"),ErpSqlValues.N(r,"AnaMiktari"),ErpSqlValues.N(r,"Net"),Optional("YansiyanAntrepoMasraflariNet"),Optional("YansiyanAntrepoMasraflariFiyat"),Optional("YansiyanGiderlerNet"),Optional("YansiyanGiderlerNetFiyat"),Optional("YansiyanDisTicaretMasraflari"),Optional("YansiyanDisTicaretMasraflariFiyat"),Optional("YansiyanFiyatFarkiHizmetBedeliGelirleri"),Optional("YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"),ErpSqlValues.S(r,"AmbarKodu"));
 }
 /// <summary>
 /// Corrects lot stock at the count header's date. The result counts lots written as surplus and as
 /// shortage, not quantities.
 /// </summary>
 private async Task<object> CorrectLots(SqlTransaction t,int id,MaterialCountSnapshot snap,CancellationToken ct){
  int shortage=0,surplus=0;var date=Convert.ToDateTime(snap.Header["Tarih"]);
  foreach(var group in snap.Mobile.GroupBy(r=>ErpSqlValues.S(r,"LotNo")).OrderBy(g=>g.Key)){
   // Lot numbers without a location row are skipped, and ones matching several rows throw 409.
   // Material throws if the lot's card is missing. Lot stock is the sum of ANAMIKTAR*TUR up to the
   // header date, and a zero difference writes nothing.
   var rows=await Rows(t,"SELECT * FROM dbo.TBL_DEPO_LOTURUNYERI WITH(UPDLOCK,HOLDLOCK) WHERE FIRMA=@company AND LOTNO=@lot",ct,("@company",context.Company),("@lot",group.Key));if(rows.Count==0)continue;if(rows.Count!=1)throw new CardRuleException("Lot numarası birden fazla karta bağlı; düzeltme uygulanamadı.",409);var lot=rows[0];await Material(ErpSqlValues.I(lot,"MalzemeID"),t,ct);var stockRow=await Rows(t,"SELECT COALESCE(SUM(ANAMIKTAR*TUR),0) Stock FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE LOTURUNYERIID=@lot AND TARIH<=@date",ct,("@lot",ErpSqlValues.I(lot,"ID")),("@date",date));var stock=ErpSqlValues.N(stockRow.Single(),"Stock");var difference=group.Sum(r=>ErpSqlValues.N(r,"SayimAnaMiktar"))-stock;if(difference==0)continue;
   // The quantity is written unsigned and the direction goes into TUR: counted 10 against stock 12
   // gives ANAMIKTAR 2 with TUR -1 and counts one shortage.
   await Write(t,"TBL_DEPO_LOTHAREKET","ID",0,new(){["ANAMIKTAR"]=Math.Abs(difference),["EKACIKLAMA"]="Stok Sayım Düzeltmesi "+(difference>0?"Fazla":"Eksik")+" Fişi No :"+id,["LOTNO"]=group.Key,["LOTURUNYERIID"]=ErpSqlValues.I(lot,"ID"),["TARIH"]=date,["TUR"]=difference>0?1:-1,["YUKLEMEFISTURU"]=0,["URUNKODU"]=ErpSqlValues.S(lot,"URUNKODU"),["EkleyenKullanici"]=context.UserLabel,["EkleyenTerminal"]="Web App"},ct);if(difference>0)surplus++;else shortage++;
  }return new{Id=id,Shortage=shortage,Surplus=surplus};
 }
}
