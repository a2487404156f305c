/*
 * Serves the pre-accounting balance sheet over HTTP. Every endpoint runs through Result, which
 * turns domain and SQL exceptions into status codes. Every service method goes through Access,
 * which checks the ERP setup, user, company and program, and reports whether hidden documents may
 * be shown. Snapshot loads the needed tables with PreAccountingBalanceStore.Read and passes them,
 * with the requested exchange rates, to OnMuhasebeBilancoServisi.Hesapla. Options supplies default
 * quotes through PreAccountingBalanceStore.Rate, and SaveOptions stores the chosen settings in the
 * web preferences.
 */
namespace BrivoVel.Server;
using BrivoVel.Application;using BrivoVel.Application.PreAccounting;
using Microsoft.AspNetCore.Builder;using Microsoft.AspNetCore.Http;using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;using Microsoft.Extensions.Configuration;
using System.Collections;using System.Data;using System.Globalization;using System.Reflection;
internal sealed class PreAccountingBalanceService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration config,WebPreferencesStore preferences)
{private readonly FormMenu ordered=menu;private readonly ErpIdentityService owned=identities;private readonly ErpDatabaseSettings originalSettings=settings;private readonly IConfiguration source=config;private readonly WebPreferencesStore stored=preferences;
 /// <summary>
 /// The menu must be loaded before AktifKullanici and SirketNo are read. Admins skip the company
 /// check and always get Hidden true. Other users get it only when their Kullanicilar row holds
 /// GizliBelgeKullanimi = true, and Single throws unless exactly one row matches.
 /// </summary>
 internal async Task<(CustomerAccess Access,bool Hidden)> Access(CancellationToken ct,string program="4-3-32")
 {
  if(!originalSettings.Configured||source.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Ön muhasebe bilançosu için ERP bağlantısı gereklidir.",409);await ordered.YukleAsync(ct);
  ErpIdentity user=ordered.AktifKullanici??throw new ErpAccessDeniedException();
  if(!user.Admin&&!await owned.CanUseCompanyAsync(user,ordered.SirketNo,ct)) throw new ErpAccessDeniedException();
  // Only the two balance program codes pass; any other code ends as a 400 through the
  // ArgumentException handler.
  if(program is not("4-3-32"or"4-3-35")) throw new ArgumentException("Bilanço programı geçersiz.");var access=await owned.CustomersAsync(user,ordered.SirketNo,ct,program);
  using SqlConnection values=ordered.SistemBaglantisiOlustur();await values.OpenAsync(ct);
  var rows=await SqlRowReader.Read(values,null,"SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",originalSettings.CommandTimeoutSeconds,ct,("@id",user.Id));
  return (access,user.Admin||rows.Single()["GizliBelgeKullanimi"]is true and true);
 }
 /// <summary>
 /// Validate is given a request that carries only the date, so the date rules apply before the
 /// company database is opened. Codes 2, 3, 5 and 4 map to the usd, eur, gbp and sar keys, and each
 /// quote becomes an invariant-culture string.
 /// </summary>
 internal async Task<object> Options(DateOnly date,CancellationToken ct)
 {
  var context=await Access(ct);PreAccountingBalanceRules.Validate(new(date,0,true,true,false,0,0,0,0));using SqlConnection values=ordered.SirketBaglantisiOlustur();await values.OpenAsync(ct);
  PreAccountingBalanceStore store=new(values,ordered.SirketNo,context.Access,originalSettings.CommandTimeoutSeconds,context.Hidden);
  Dictionary<string,string> rates=new();foreach((string key,int currency)in new[]{("usdRate",2),("eurRate",3),("gbpRate",5),("sarRate",4)})rates[key]=PreAccountingBalanceRules.InitialQuote(await store.Rate(currency,date,null,ct)).ToString(CultureInfo.InvariantCulture);
  PreferencesSnapshot prefs=await stored.Read(ct);
  return new{rates,context.Hidden,HiddenPrint=await ordered.FiiliGercekBelgeYapisiAsync(ct),Preferences=prefs};
 }
 internal async Task<ReportDataSnapshot> Snapshot(BalanceRequest input,CancellationToken ct)
 {
  // Validation runs before Access, so a malformed request never reaches the databases. Only the
  // Hidden value 2 needs the hidden-document right.
  PreAccountingBalanceRules.Validate(input);var context=await Access(ct);if(input.Hidden==2&&!context.Hidden)throw new ErpAccessDeniedException();
  using SqlConnection values=ordered.SirketBaglantisiOlustur();await values.OpenAsync(ct);
  BalanceSnapshot balance=await new PreAccountingBalanceStore(values,ordered.SirketNo,context.Access,originalSettings.CommandTimeoutSeconds,context.Hidden).Read(input,ct);
  ct.ThrowIfCancellationRequested();
  return PreAccountingBalanceRules.Snapshot(OnMuhasebeBilancoServisi.Hesapla(balance,input.Date.ToDateTime(TimeOnly.MinValue),
   new(){UsdKur=input.UsdRate,EurKur=input.EurRate,GbpKur=input.GbpRate,SarKur=input.SarRate},input.Hidden,
   new(){StoklarDahil=input.Stock,DemirbasDahil=input.FixedAssets}));
 }
 internal async Task<object> Report(BalanceRequest input,CancellationToken ct)=>new{Snapshot=await Snapshot(input,ct)};
 /// <summary>
 /// Uses the same snapshot and adds the active company's trade name from the system database, or an
 /// empty string when that name is null.
 /// </summary>
 internal async Task<ReportDataSnapshot> Print(BalanceRequest input,CancellationToken ct)
 {var snapshot=await Snapshot(input,ct);using SqlConnection values=ordered.SistemBaglantisiOlustur();await values.OpenAsync(ct);
  var rows=await SqlRowReader.Read(values,null,"SELECT TicariUnvani FROM dbo.Sirketler WHERE ID=@id",originalSettings.CommandTimeoutSeconds,ct,("@id",ordered.AktifSirket!.Id));
  return PreAccountingBalanceRules.PrintSnapshot(snapshot,Convert.ToString(rows.Single()["TicariUnvani"])??"");}
 /// <summary>
 /// When preferences are unavailable, the current snapshot is returned without saving. Otherwise
 /// only the Balance section changes, and it is sent back with the Revision and Scope that were
 /// read.
 /// </summary>
 internal async Task<object> SaveOptions(BalanceOptions options,CancellationToken ct)
 {await Access(ct);if(options.Hidden is<0 or>2)throw new ArgumentException("Belge filtresi geçersiz.");PreferencesSnapshot current=await stored.Read(ct);if(!current.Available)return current;return await stored.Save(new(current.Values with{Balance=options},current.Revision,current.Scope),ct);}
 internal static void Map(WebApplication app)
 {
  app.MapGet("/api/pre-accounting-balance/options",(DateOnly date,PreAccountingBalanceService s,CancellationToken ct)=>Result(()=>s.Options(date,ct)));
  app.MapPost("/api/pre-accounting-balance/report",(BalanceRequest r,PreAccountingBalanceService s,CancellationToken ct)=>Result(()=>s.Report(r,ct)));
  app.MapPost("/api/pre-accounting-balance/options",(BalanceOptions r,PreAccountingBalanceService s,CancellationToken ct)=>Result(()=>s.SaveOptions(r,ct)));
 }
 private static async Task<IResult> Result(Func<Task<object>> action)
 {
  // Access denial maps to 403, a missing company to 409, rule errors to their own status, and bad
  // arguments and overflow to 400. SQL errors map to 503, and error 207 (invalid column name)
  // points at the schema.
  try{return Results.Ok(await action());}catch(ErpAccessDeniedException){return Results.Problem(title:"Bilanço veya seçili belge kapsamı için yetkiniz bulunmuyor.",statusCode:403);}
  catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(CardRuleException ex){return Results.Problem(title:ex.Message,statusCode:ex.Status);}
  catch(ArgumentException ex){return Results.BadRequest(new{message=ex.Message});}catch(OverflowException){return Results.BadRequest(new{message="Bilanço hesaplaması desteklenen tutar aralığını aşıyor."});}
  catch(SqlException ex){return Results.Problem(title:ex.Number==207?"ERP bilanço veri alanları eksik. Muafiyet alanı dahil şema kurulumu kontrol edilmeli; rapor otomatik kolon eklemez.":$"Ön muhasebe bilançosu okunamadı (SQL {ex.Number}).",statusCode:503);}
 }
}
internal sealed class PreAccountingBalanceStore(SqlConnection connection,string company,CustomerAccess access,int timeout,bool canHidden)
{
 /// <summary>
 /// Fills each IQueryable property of BalanceSnapshot from the table of the same name, with one
 /// column for every property of the row type. Without a shared transaction, a Serializable one is
 /// opened so all tables come from one view. It is committed on success and rolled back on failure,
 /// even after cancellation.
 /// </summary>
 internal async Task<BalanceSnapshot> Read(BalanceRequest input,CancellationToken ct,SqlTransaction? sharedTransaction=null)
 {
  BalanceSnapshot snapshot=new(){Company=company};
  SqlTransaction? ownedTransaction=sharedTransaction is null?await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct)as SqlTransaction:null;
  try
  {
   SqlTransaction? transaction=sharedTransaction??ownedTransaction;
   SqlFinancialReportScope financialScope=new(connection,transaction,access,timeout,SqlXmlList.Rows);
   foreach(var table in typeof(BalanceSnapshot).GetProperties().Where(p=>p.PropertyType.IsGenericType&&p.PropertyType.GetGenericTypeDefinition()==typeof(IQueryable<>)))
   {
    // Skipped properties keep whatever value BalanceSnapshot starts them with.
    if(!input.Stock&&table.Name is"Malzemeler"or"MalzemeAmbarlari"or"BelgeDetaylari")continue;
    if(!input.FixedAssets&&table.Name=="Demirbaslar")continue;
    var type=table.PropertyType.GetGenericArguments()[0];var fields=type.GetProperties();var names=fields.Select(p=>p.Name).ToHashSet();
    using var query=new SqlCommand{Connection=connection,Transaction=transaction,CommandTimeout=Math.Max(timeout,300)};
    // @end is midnight after the requested day, so a strict < @end keeps that whole day.
    query.Parameters.AddWithValue("@company",company);query.Parameters.AddWithValue("@end",input.Date.AddDays(1).ToDateTime(TimeOnly.MinValue));
    query.Parameters.Add("@codes",SqlDbType.Xml).Value=SqlXmlList.Serialize(access.Codes).Xml;
    query.Parameters.Add("@departments",SqlDbType.Xml).Value=SqlXmlList.Serialize(access.Departments).Xml;
    query.Parameters.Add("@types",SqlDbType.Xml).Value=SqlXmlList.Serialize(access.HiddenTypes).Xml;
    // Currency types are read unfiltered, and every other table gets its access condition on alias
    // h.
    string scope=table.Name=="Dovizturleri"?"1=1":await financialScope.Where(table.Name,"h",ct,table.Name=="KrediKartHarcamaDetay");
    string where=scope;
    if(table.Name=="KrediKartHarcamaDetay")where+=" AND EXISTS(SELECT 1 FROM dbo.KrediKartlari k WHERE k.Id=h.KrediKartId AND "+await financialScope.Where("KrediKartlari","k",ct,false)+")";
    // Card spending and cheque/note movements get no date cut, and rows with no date are always
    // kept. On 31 December, document lines use <= @end, which also keeps lines stamped exactly at
    // the next midnight.
    if(names.Contains("Tarih")&&table.Name is not("KrediKartHarcamaDetay"or"CekSenetHareketleri"))where+=table.Name=="BelgeDetaylari"&&input.Date.Month==12&&input.Date.Day==31?" AND (h.Tarih IS NULL OR h.Tarih<=@end)":" AND (h.Tarih IS NULL OR h.Tarih<@end)";
    if(names.Contains("GizliBelge")&&!canHidden)where+=" AND (h.GizliBelge IS NULL OR h.GizliBelge=0)";
    query.CommandText=SqlXmlList.Materialize("@codes")+SqlXmlList.Materialize("@departments")+SqlXmlList.Materialize("@types")+$"SELECT {string.Join(',',fields.Select(p=>"h.["+p.Name+"]"))} FROM dbo.[{table.Name}] h WHERE {where}";
    // Columns are read by position, in the same property order as the SELECT list. A NULL leaves
    // the property at its default, and other values are converted to the property's type, or its
    // underlying type when nullable.
    var values=(IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type))!;using(var reader=await query.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct)){ct.ThrowIfCancellationRequested();var row=Activator.CreateInstance(type)!;for(int i=0;i<fields.Length;i++)if(!reader.IsDBNull(i))fields[i].SetValue(row,Convert.ChangeType(reader.GetValue(i),Nullable.GetUnderlyingType(fields[i].PropertyType)??fields[i].PropertyType,CultureInfo.InvariantCulture));values.Add(row);}
    var queryable=typeof(Queryable).GetMethods().Single(m=>m.Name=="AsQueryable"&&m.IsGenericMethod).MakeGenericMethod(type);table.SetValue(snapshot,queryable.Invoke(null,new object[]{values}));
   }
   // Spending details and payment plans keep only the rows whose card or letter passed the access
   // filter.
   var cards=snapshot.KrediKartlari.Select(k=>k.Id).ToHashSet();snapshot.KrediKartHarcamaDetay=snapshot.KrediKartHarcamaDetay.Where(h=>h.KrediKartId!=null&&cards.Contains(h.KrediKartId.Value));
   var letters=snapshot.Akreditifler.Select(a=>a.Id).ToHashSet();snapshot.AkreditifOdemePlani=snapshot.AkreditifOdemePlani.Where(h=>h.AkreditifId!=null&&letters.Contains(h.AkreditifId.Value));
   // Only codes above 5 are looked up, once each, inside the same transaction.
   foreach(short currency in snapshot.Dovizturleri.SelectMany(d=>new[]{d.KurDovizTuru??d.DovizTuru,d.DovizTuru}).Where(i=>i>5).Distinct())snapshot.Rates[currency]=await Rate(currency,input.Date,transaction,ct);
   if(ownedTransaction!=null)await transaction!.CommitAsync(ct);return snapshot;
  }catch{if(ownedTransaction!=null)await ownedTransaction.RollbackAsync(CancellationToken.None);throw;}finally{ownedTransaction?.Dispose();}
 }
 /// <summary>
 /// Returns 1 when the currency's KurDovizTuru is 1, else the buying rate, else 0. The fallback
 /// window starts 1 day back on Saturday, 2 on Sunday and 3 otherwise, so Saturday, Sunday and
 /// Monday all reach the preceding Friday.
 /// </summary>
 internal async Task<decimal> Rate(int currency,DateOnly date,SqlTransaction?transaction,CancellationToken ct)
 {
  DateTime day=date.ToDateTime(TimeOnly.MinValue);DateTime start=day.AddDays(day.DayOfWeek==DayOfWeek.Saturday?-1:day.DayOfWeek==DayOfWeek.Sunday?-2:-3);
  using(var kind=new SqlCommand("SELECT TOP(1) KurDovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@currency",connection,transaction){CommandTimeout=timeout}){kind.Parameters.AddWithValue("@currency",currency);object? kindValue=await kind.ExecuteScalarAsync(ct);if(kindValue is not null and not DBNull&&Convert.ToInt32(kindValue)==1)return 1m;}
  // On weekends only the exact day or that Friday match. On weekdays any day in the window
  // matches, with the exact day ahead of the newest older one.
  bool weekend=day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
  using SqlCommand query=new("SELECT TOP(1) AlisKuru FROM dbo.DovizKurlari WHERE SirketKodu=@company AND DovizTuru=@currency AND (Tarih=@day OR "+(weekend?"Tarih=@start":"(Tarih>=@start AND Tarih<=@day)")+") ORDER BY CASE WHEN Tarih=@day THEN 0 ELSE 1 END,Tarih DESC",connection,transaction){CommandTimeout=timeout};
  query.Parameters.AddWithValue("@company",company);query.Parameters.AddWithValue("@currency",currency);query.Parameters.AddWithValue("@day",day);query.Parameters.AddWithValue("@start",start);
  object? value=await query.ExecuteScalarAsync(ct);return value is null or DBNull?0:Convert.ToDecimal(value);
 }
}
