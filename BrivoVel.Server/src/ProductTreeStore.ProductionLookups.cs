/*
 * Builds the data a production entry form needs from a product tree, optionally filled from a
 * completed work order, and computes stock, reservation, cost and document-reference figures from
 * ledger rows inside a caller's transaction. ProductionOptions gathers the tree, its materials,
 * the departments the user may use and numbering reservations, and ProductionNumbers refreshes
 * those reservations for another department. The private helpers all run on the caller's
 * SqlTransaction and append the MovementScope ownership filter to their SQL. Most of them read
 * with UPDLOCK or HOLDLOCK so the rows they sum stay fixed until that transaction ends.
 * ProductionWrite validates values against the table's schema before writing them.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
namespace BrivoVel.Server;
internal sealed partial class ProductTreeStore
{
 /// <summary>
 /// Reads the table's column schema and validates the values against it, passing id == 0 as the
 /// new-record flag, before anything is written; it returns whatever SqlRecordWriter.Write reports.
 /// </summary>
 private async Task<int> ProductionWrite(SqlTransaction t, string table, string key, int id, Dictionary<string, object> values, CancellationToken ct)
 {
  var schema = await SqlRecordSchema.Read(connection, t, table, timeout, ct);
  SqlRecordSchema.Validate(schema, values, id == 0);
  var saved = await SqlRecordWriter.Write(connection, t, table, key, id, values, timeout, ct);
  return saved;
 }
 internal async Task<object> ProductionOptions(int id, CancellationToken ct, int order = 0)
 {
  var s = await Raw(id, null, ct);
  Dictionary<string, object>? orderSource;
  // A positive order loads that work order; 0 or a negative value builds the form from the tree
  // alone.
  TreeWorkOrderStore.Snapshot? work = order > 0
   ? await WorkOrderStore.Read(order, null, ct)
   : null;
  if (work != null)
  {
   // A work order is accepted only in the "complete" state and only if it points at this same
   // tree; otherwise access is denied.
   TreeWorkOrderRules.DemandState(I(work.Header, "Durumu"), "complete");
   if (I(work.Header, "UrunAgaciId") != id) throw new ErpAccessDeniedException();
  }
  var material = await Material(I(s.Header, "AnaMalzemeId"), null, ct);
  var departmentRows = await Rows(null, "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@c ORDER BY BolumKodu", ct, ("@c", context.Company));
  // Unless access is unrestricted, only departments the user holds are kept. The first one kept
  // becomes the default department, and with none left the department is an empty string, which
  // also scopes the reservations below.
  var departments = departmentRows.Where(r => context.Access.Unrestricted || context.Access.Departments.Contains(S(r, "code"))).ToArray();
  orderSource = departments.FirstOrDefault();
  var department = orderSource is not null ? S(orderSource, "code") : "";
  var lines = new List<Dictionary<string, object>>();
  foreach (var row in s.Lines)
  {
   var m = await Material(I(row, "MalzemeId"), null, ct);
   // Quantity and waste start at gross and gross minus net, so gross 10 and net 8 give waste 2. A
   // sequence of 0 becomes 1 and a non-positive factor becomes 1. Expense is true only when
   // HizmetKalemi holds a boolean true.
   var line = new Dictionary<string, object>{["sourceLineId"]=I(row,"Id"),["materialId"]=I(row,"MalzemeId"),["code"]=S(m,"Kodu"),["name"]=S(m,"Adi"),["gross"]=N(row,"BrutMiktar"),["grossWaste"]=N(row,"BrutMiktar")-N(row,"NetMiktar"),["quantity"]=N(row,"BrutMiktar"),["waste"]=N(row,"BrutMiktar")-N(row,"NetMiktar"),["unit"]=S(row,"Brm"),["sequence"]=I(row,"BrmSira")==0?1:I(row,"BrmSira"),["factor"]=N(row,"BrmCarpan")>0?N(row,"BrmCarpan"):1M,["warehouseId"]=I(s.Header,"AmbarId"),["expense"]=row.GetValueOrDefault("HizmetKalemi") is bool hizmet && hizmet,["price"]=N(row,"HizmetFiyat"),["description"]=S(row,"Aciklama"),["units"]=InvoiceUnits.Read(m)};
   // The price key is dropped entirely for users who may not see prices, not just blanked.
   if (!context.CanPrices) line.Remove("price");
   lines.Add(line);
  }
  // With a work order, the header takes its quantity and unit from the order and sets Durumu 2;
  // otherwise they come from the tree and Durumu is 0. The expiry date defaults to two years from
  // today.
  return new {scope=context.Scope,version=SectoralDefinitionStore.Version(s),order,workOrderVersion=work?.Version,canPrices=context.CanPrices,baseQuantity=N(s.Header,"AnaMiktar"),material=new{code=S(material,"Kodu"),name=S(material,"Adi"),units=InvoiceUnits.Read(material)},header=new Dictionary<string, object>{["No"]="",["Tarih"]=DateTime.Today,["BolumKodu"]=department,["Durumu"]=work is null ? 0 : 2,["Miktar"]=work is null ? N(s.Header,"Miktar"):N(work.Header,"Miktar"),["Brm"]=work is null ? S(s.Header,"Birim"):S(work.Header,"Brm"),["BrmSira"]=work is null ? I(s.Header,"BirimSira")==0?1:I(s.Header,"BirimSira"):I(work.Header,"BrmSira")==0?1:I(work.Header,"BrmSira"),["BrmCarpani"]=work is null ? N(s.Header,"BirimCarpan")>0?N(s.Header,"BirimCarpan"):1M:N(work.Header,"BrmCarpani")>0?N(work.Header,"BrmCarpani"):1M,["PartiNo"]="",["SktTarihi"]=DateTime.Today.AddYears(2),["Ozelkod"]="",["Aciklama"]=""},lines,departments,warehouses=await Rows(null, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY AmbarKodu", ct, ("@c", context.Company)),reservations=await ErpNumbering.Read(connection, null, new ErpNumberScope(context.Company,context.UserId,department,9,3), ct, false),fields=ProductTreeProduction.Header};
 }
 internal async Task<object> ProductionNumbers(string department, CancellationToken ct)
 {
  // Only departments in the user's access list pass unless access is unrestricted.
  if (!context.Access.Unrestricted && !context.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
  return new { reservations = await ErpNumbering.Read(connection, null, new ErpNumberScope(context.Company,context.UserId,department,9,3), ct, false) };
 }
 private async Task<decimal> ProductionPrice(SqlTransaction t, Dictionary<string, object> m, string warehouse, DateTime date, string department, CancellationToken ct)
 {
  // A missing UretimMaliyetYontemi policy means method 0; method 2 hands pricing to
  // ErpPricingService and skips the ledger.
  var method = context.Policy?.GetValueOrDefault("UretimMaliyetYontemi") is null ? 0 : Convert.ToInt32(context.Policy!["UretimMaliyetYontemi"]);
  if (method == 2)
  {
   var service = new ErpPricingService(connection, context.Company, timeout, t);
   return await service.ProductTreePurchase(m, date, ct);
  }
  await using var q = new SqlCommand("",connection,t){CommandTimeout=timeout};
  var ownership=MaterialService.MovementScope(q,context.Access);
  // TOP(250001) fetches one row past the 250000 limit so that an overflow can be detected. Rows up
  // to the last second of today are locked for the transaction.
  q.CommandText="SELECT TOP(250001) h.* FROM dbo.BelgeDetaylari h WITH(UPDLOCK,HOLDLOCK) WHERE h.MalzemeId=@id AND h.SirketKodu=@c AND h.Tarih<=@now AND "+ownership+" ORDER BY h.Tarih,h.ID";
  q.Parameters.AddWithValue("@id",I(m,"MalzemeId"));q.Parameters.AddWithValue("@c",context.Company);q.Parameters.AddWithValue("@now",DateTime.Now.Date.AddDays(1).AddSeconds(-1));
  var rows=await MaterialService.Read(q,ct);
  if(rows.Count>250000)throw new CardRuleException("Üretim fiyatı hareket sınırını aşıyor.",409);
  var moves=rows.Select(r=>new MaterialCostMovement((long)I(r,"ID"),Convert.ToDateTime(r["Tarih"]),I(r,"GirisCikisKodu"),I(r,"Turu"),N(r,"AnaMiktari"),N(r,"Net"),N(r,"YansiyanAntrepoMasraflariNet"),N(r,"YansiyanAntrepoMasraflariFiyat"),N(r,"YansiyanGiderlerNet"),N(r,"YansiyanGiderlerNetFiyat"),N(r,"YansiyanDisTicaretMasraflari"),N(r,"YansiyanDisTicaretMasraflariFiyat"),N(r,"YansiyanFiyatFarkiHizmetBedeliGelirleri"),N(r,"YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"),S(r,"AmbarKodu"))).ToArray();
  var summary=MaterialMovementCalculations.Calculate(moves,DateTime.Now,warehouse);
  // FIFO is recalculated on only the selected department's movements (an empty department keeps
  // all), while summary covers every movement read.
  var fifoIds=rows.Where(r=>department==""||S(r,"BolumKodu")==department).Select(r=>I(r,"ID")).ToHashSet();
  var fifo=MaterialMovementCalculations.Calculate(moves.Where(r=>fifoIds.Contains((int)r.Id)),DateTime.Now,warehouse).Fifo;
  // Any method other than 1 prefers a positive FIFO cost. After that comes the last purchase
  // price, then the unit cost of the newest movement with Direction 1, then 0.
  if(method!=1&&fifo>0m)return fifo;
  if(summary.LastPurchase>0m)return summary.LastPurchase;
  var last=moves.Where(r=>r.Direction==1).OrderByDescending(r=>r.Date).ThenByDescending(r=>r.Id).FirstOrDefault();
  return last is null?0m:MaterialMovementCalculations.UnitCost(last);
 }
 private async Task<decimal> ProductionStock(SqlTransaction t, int material, string warehouse, string department, CancellationToken ct)
 {
  // Stock is the sum of quantity times GirisCikisKodu, so a row of 10 coded 1 and a row of 4 coded
  // -1 give 6. An empty department matches every department.
  await using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var ownership=MaterialService.MovementScope(q,context.Access);q.CommandText="SELECT ISNULL(SUM(h.AnaMiktari*h.GirisCikisKodu),0) n FROM dbo.BelgeDetaylari h WITH(UPDLOCK,HOLDLOCK) WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND h.AmbarKodu=@w AND h.Tarih<=@now AND (@d='' OR h.BolumKodu=@d) AND "+ownership;
  q.Parameters.AddWithValue("@c",context.Company);q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@w",warehouse);q.Parameters.AddWithValue("@now",DateTime.Now.Date.AddDays(1).AddSeconds(-1));q.Parameters.AddWithValue("@d",department);
  // The aggregate with ISNULL always yields one row, so Single cannot fail on an empty ledger.
  var rows=await MaterialService.Read(q,ct);return N(rows.Single(),"n");
 }
 private async Task<decimal> ProductionReserved(SqlTransaction t, int material, int warehouse, string department, CancellationToken ct)
 {
  // Counts lines of work orders with Durumu 0 dated within the last 30 days. A line's quantity is
  // AnaMiktari, or else Miktar times a factor where 0 or null counts as 1. Its warehouse is
  // SarfAmbar unless that is 0 or null, then the header AmbarId. The warehouse here is an integer
  // id.
  await using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var ownership=MaterialService.MovementScope(q,context.Access);q.CommandText="SELECT ISNULL(SUM(COALESCE(d.AnaMiktari,d.Miktar*COALESCE(NULLIF(d.BrmCarpani,0),1))),0) n FROM dbo.UretimIsEmriDetaylari d WITH(HOLDLOCK) JOIN dbo.UretimIsEmirleri h WITH(HOLDLOCK) ON h.IsEmriId=d.IsEmriId WHERE h.SirketKodu=@c AND h.Durumu=0 AND h.Tarih>=@from AND d.MalzemeId=@m AND COALESCE(NULLIF(d.SarfAmbar,0),h.AmbarId)=@w AND (@department='' OR h.BolumKodu=@department) AND "+ownership;
  q.Parameters.AddWithValue("@c",context.Company);q.Parameters.AddWithValue("@from",DateTime.Now.AddDays(-30));q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@w",warehouse);q.Parameters.AddWithValue("@department",department);
  return N((await MaterialService.Read(q,ct)).Single(),"n");
 }
 private async Task<decimal> ProductionSalesReservations(SqlTransaction t, int material, string warehouse, CancellationToken ct)
 {
  // Outstanding quantity per reserved sales line is ordered minus delivered, with delivered capped
  // at ordered. Ordering 10 and delivering 6 leaves 4; delivering 12 leaves 0, not -2.
  await using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var ownership=MaterialService.MovementScope(q,context.Access);q.CommandText="SELECT ISNULL(SUM(h.AnaMiktari-CASE WHEN h.GerceklesenAnaMiktar>h.AnaMiktari THEN h.AnaMiktari ELSE h.GerceklesenAnaMiktar END),0) n FROM dbo.SiparisDetaylari h WITH(UPDLOCK,HOLDLOCK) WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND h.AmbarKodu=@w AND h.RezerveEdilsin=1 AND "+ownership;
  q.Parameters.AddWithValue("@c",context.Company);q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@w",warehouse);
  return N((await MaterialService.Read(q,ct)).Single(),"n");
 }
 private async Task<string> ProductionReferences(SqlTransaction t, int material, string warehouse, string department, CancellationToken ct)
 {
  await using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var ownership=MaterialService.MovementScope(q,context.Access);
  q.CommandText="SELECT TOP(250001) h.ID,h.Tarih,h.No,h.AnaMiktari,h.GirisCikisKodu FROM dbo.BelgeDetaylari h WITH(HOLDLOCK) WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND h.Tarih<=@end AND h.AmbarKodu=@w AND (@d='' OR h.BolumKodu=@d) AND "+ownership+" ORDER BY h.Tarih DESC,h.ID DESC";
  q.Parameters.AddWithValue("@c",context.Company);q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@end",DateTime.Now.Date.AddDays(1).AddSeconds(-1));q.Parameters.AddWithValue("@w",warehouse);q.Parameters.AddWithValue("@d",department);
  // Remaining starts as the current signed stock. Incoming rows are walked newest first, adding
  // each document number until the stock is covered. With stock 15 and incoming 10 then 8, both
  // are added (15, 5, -3), then the loop stops.
  var rows=await MaterialService.Read(q,ct);if(rows.Count>250000)throw new CardRuleException("FIFO belge referansları hareket sınırını aşıyor.",409);var remaining=rows.Sum(r=>N(r,"AnaMiktari")*I(r,"GirisCikisKodu"));var refs=new List<string>();
  foreach(var m in rows.Where(r=>I(r,"GirisCikisKodu")==1))
  {
   if(remaining<=0)break;refs.Add(S(m,"No"));remaining-=N(m,"AnaMiktari");
  }
  // References are joined by newlines with a trailing newline, and an empty string is returned
  // when none are found.
  return string.Join("\n",refs)+(refs.Count>0?"\n":"");
 }
}
