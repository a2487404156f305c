/*
 * Serves customer analysis data for one selected company. It offers salesperson and group filter
 * options, builds a filtered customer health report, and returns a single customer's inspection
 * through a GET endpoint. The report runs inside one serializable transaction. It checks which
 * record-date columns exist, builds a scope filter from access rules and the user's filters, and
 * runs a main query and then a risk query with the same parameters. It then merges the risk into
 * each row before deriving a status and a comment. The inspection path loads the menu, checks
 * access, decides whether money fields are visible and then hands off to a store.
 */
using System.Text.Json.Serialization; using System.Data; using Microsoft.AspNetCore.Http.HttpResults; using Microsoft.Data.SqlClient; using BrivoVel.Application;

namespace BrivoVel.Server;
sealed class CustomerHealthStore(FormMenu menu, ErpDatabaseSettings settings) {
  /// <summary>
  /// The user id and company number together tag both the options and the report responses, so a
  /// response can be matched to who asked and for which company.
  /// </summary>
  private string Scope=>menu.AktifKullanici.Id+":"+menu.SirketNo;
  internal async Task<object> Options(CancellationToken ct) {
    using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
    var people=await SqlRowReader.Read(c,null,"SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
    var groups=await SqlRowReader.Read(c,null,"SELECT GrupKodu code,MAX(Adi) name FROM dbo.CariGruplari WHERE SirketKodu=@company GROUP BY GrupKodu ORDER BY GrupKodu",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
    return new{people,groups,scope=Scope};
  }
  internal async Task<object> Report(CustomerHealthFilter f,CustomerAccess access,CancellationToken ct) {
    using var c=menu.SirketBaglantisiOlustur();
    // The schema probe, the date read, the report and the risk query all share this transaction,
    // so the risk query reads the same customers the report read.
    await c.OpenAsync(ct); using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
    var schema=await SqlRowReader.Read(c,tx,"SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Cariler') AND name IN(N'EklemeZamani',N'EklemeTarihi',N'KayitTarihi',N'KayitZamani')",settings.CommandTimeoutSeconds,ct);
    // Names come from the fixed list, not from the probe result, so only these four identifiers
    // can ever be spliced into the SQL. The list order is kept.
    var parts=new[]{"EklemeZamani","EklemeTarihi","KayitTarihi","KayitZamani"}.Where(k=>schema.Any(r=>string.Equals(Convert.ToString(r["name"]),k,StringComparison.OrdinalIgnoreCase))).Select(k=>"C.["+k+"]").ToArray();
    // If only KayitTarihi and KayitZamani exist, this gives
    // COALESCE(C.[KayitTarihi],C.[KayitZamani]). If none exist, the record date is a typed NULL.
    var recordDate=parts.Length==0?"CAST(NULL AS datetime)":parts.Length==1?parts[0]:"COALESCE("+string.Join(',',parts)+")";
    using var q=new SqlCommand{Connection=c,Transaction=tx,CommandTimeout=settings.CommandTimeoutSeconds};
    var scope="C.SirketKodu=@company AND ("+MaterialService.Scope(q,access,"C")+")";
    // Each hidden type gets its own parameter (@type0, @type1, …) and is excluded with <>.
    if(!access.Unrestricted) for(var i=0;i<access.HiddenTypes.Count;i++){ q.Parameters.AddWithValue("@type"+i,access.HiddenTypes[i]); scope+=" AND C.Turu<>@type"+i; }
    // Each filter switches off at its neutral value: false for active, 0 for salesperson, and an
    // empty string for group and the code bounds. The code bounds compare as strings and are
    // inclusive.
    scope+=" AND (@active=0 OR C.Aktif IS NULL OR C.Aktif=1) AND (@person=0 OR C.PlasiyerId=@person) AND (@group=N'' OR C.GrupKodu=@group) AND (@from=N'' OR C.Kodu>=@from) AND (@to=N'' OR C.Kodu<=@to)";
    q.Parameters.AddWithValue("@company",menu.SirketNo); q.Parameters.AddWithValue("@active",f.ActiveOnly); q.Parameters.AddWithValue("@person",f.SalespersonId); q.Parameters.AddWithValue("@group",f.GroupCode);
    q.Parameters.AddWithValue("@from",f.CodeFrom.Trim()); q.Parameters.AddWithValue("@to",f.CodeTo.Trim());
    using var dq=new SqlCommand();
    // The department fragment is built on a throwaway command so its @dept parameters can be
    // renamed to @healthDept before they are copied into q. On the next step it is re-aliased from
    // h. to H., B. and MF.
    var department=CustomerFinancialReader.DepartmentScope(dq,access.Unrestricted?null:access.Departments).Replace("@dept","@healthDept");
    foreach(SqlParameter p in dq.Parameters) q.Parameters.AddWithValue(p.ParameterName.Replace("@dept","@healthDept"),p.Value);
    // The server date is read once and replaces GETDATE() in the built SQL, so the SQL and the
    // comments written in C# use the same day.
    var today=(DateTime)(await SqlRowReader.Read(c,tx,"SELECT CONVERT(date,GETDATE()) today",settings.CommandTimeoutSeconds,ct))[0]["today"];
    q.Parameters.AddWithValue("@today",today);
    q.CommandText=CustomerHealthSql.Build(recordDate,scope,department.Replace("h.","H."),department.Replace("h.","B."),department.Replace("h.","MF."))
      .Replace("GETDATE()","@today");
    var items=new List<Dictionary<string,object?>>();
    using(var reader=await q.ExecuteReaderAsync(ct)) while(await reader.ReadAsync(ct)) {
      var row=new Dictionary<string,object?>(); for(var i=0;i<reader.FieldCount;i++) row[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i); row["id"]=row["CariId"];
      items.Add(row);
      // This throws on the 20,001st row with status 409, so no partial report is returned.
      if(items.Count>20000) throw new CardRuleException("Rapor 20.000 cari sınırını aşıyor. Kod aralığını daraltın; kısmi rapor üretilmedi.",409);
    }
    // The risk query reuses q with all its parameters, but filters only by scope, not by
    // department.
    q.CommandText=CustomerHealthSql.Risk(scope);
    var risks=new Dictionary<int,(decimal Debt,decimal Maturity)>();
    // Rows are keyed by the first column, so a later duplicate id overwrites the earlier one.
    using(var reader=await q.ExecuteReaderAsync(ct)) while(await reader.ReadAsync(ct)) risks[reader.GetInt32(0)]=(reader.GetDecimal(1),reader.GetDecimal(2));
    foreach(var row in items) {
      // A customer with no risk row gets the default: zero debt and zero maturity.
      var r=risks.GetValueOrDefault(Convert.ToInt32(row["CariId"]));
      CustomerHealthRules.ApplyInstrumentRisk(row,r.Debt,r.Maturity);
      // The status is computed after the instrument risk has been written into the row, and the
      // comment is written after the status.
      row["SaglikDurumu"]=CustomerHealthRules.Status(row);
      row["AnalizYorumu"]=CustomerHealthRules.Analysis(row,today);
    }
    await tx.CommitAsync(ct);
    return new{items,scope=Scope,today=DateOnly.FromDateTime(today),filters=f};
  }
}

internal sealed class CustomerInspectionService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration){
 internal async Task<object> Read(int customerId,CancellationToken ct){
  if(customerId<=0) throw new ArgumentException("Müşteri incelemek için bir cari seçin.");
  // Without a configured database, or with forced demo mode on, the request fails with 409 instead
  // of showing sample data.
  if(!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Müşteri inceleme gerçek şirket bağlantısı gerektirir; örnek mali veri üretilmez.",409);
  await menu.YukleAsync(ct);
  var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"4-1-1");
  // More than 500 codes or departments is treated as no access, which the endpoint returns as 403.
  if(access.Codes.Count>500||access.Departments.Count>500) throw new ErpAccessDeniedException();
  using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
  var hidden=await SqlRowReader.Read(system,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id));
  // Admins always see amounts. Other users see them only when exactly one user row exists and its
  // flag is not true, so zero rows hide amounts.
  var money=menu.AktifKullanici.Admin||(hidden.Count==1&&hidden[0].GetValueOrDefault("hidden") is not true);
  using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
  return await new CustomerInspectionStore(connection,menu.SirketNo,settings.CommandTimeoutSeconds).Read(customerId,access,money,DateTime.Today,ct);
 }
}
static class CustomerInspectionEndpoints {
 /// <summary>
 /// The int route constraint rejects ids that are not numbers. Known exceptions map to 400, the
 /// exception's own status, 403 or 409. SQL failures are logged with the SQL number, ids and trace
 /// id, and return 503 with that trace id.
 /// </summary>
 internal static void Map(WebApplication app)=>app.MapGet("/api/customer-inspection/{customerId:int}",async(int customerId,CustomerInspectionService service,HttpContext context,ILogger<CustomerInspectionService> logger,CancellationToken ct)=>{
  try{return Results.Ok(await service.Read(customerId,ct));}
  catch(ArgumentException error){return Results.BadRequest(new{error=error.Message});}
  catch(CardRuleException error){return Results.Problem(title:error.Message,statusCode:error.Status);}
  catch(ErpAccessDeniedException){return Results.Problem(title:"Cari hesap okuma yetkiniz veya seçili cariye erişiminiz bulunmuyor.",statusCode:403);}
  catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
  catch(SqlException error){logger.LogError("Web App müşteri inceleme sorgusu başarısız. SqlNumber {SqlNumber}, CustomerId {CustomerId}, UserId {UserId}, CompanyId {CompanyId}, TraceId {TraceId}",error.Number,customerId,context.User.FindFirst("erpUserId")?.Value,context.Session.GetString("CompanyId"),context.TraceIdentifier);return Results.Problem(title:$"Müşteri inceleme verileri okunamadı (SQL {error.Number}).",statusCode:503,extensions:new Dictionary<string,object?>{["traceId"]=context.TraceIdentifier});}
 });
}
