/*
 * Serves the dekont endpoints. Nearly every method first calls Access with a permission name,
 * which builds a DekontContext from user and company flags. The method then opens a company
 * connection and hands the work to a fresh DekontStore from Store. List, the history methods,
 * Catalog and Accounts also filter rows through the context's department and code checks. The
 * accounting methods also get ledger access from AccountingVoucherService, and Calculate and
 * Opposite skip Access entirely in demo mode.
 */
#pragma warning disable MA0048,MA0021
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Program is the program code used for every permission check here, except that Save checks the
/// separate program code "13-2-1" before offering posting.
/// </summary>
internal sealed class DekontService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration config,DekontSourceRules source,AccountingVoucherService accounting,AccountingVoucherSourceRules accountingSource){const string Program="13-2-5";
 /// <summary>
 /// accounting is nullable: PostAccounting checks it and throws with 503, while the two
 /// remove-accounting methods dereference it directly.
 /// </summary>
 private FormMenu menu=menu;private ErpIdentityService identities=identities;private ErpDatabaseSettings settings=settings;private IConfiguration config=config;private DekontSourceRules source=source;private AccountingVoucherService? accounting=accounting;
 private AccountingVoucherSourceRules accountingSource=accountingSource;
 /// <summary>
 /// GetValue&lt;bool&gt; yields false for a missing key, so demo mode is on only when settings are
 /// unconfigured or Platform:ForceDemo is explicitly true.
 /// </summary>
 private bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");
 /// <summary>
 /// Order matters: demo mode is rejected with 409, and the menu must be loaded before
 /// AktifKullanici is read. The user then needs company access, "Oku" and the requested permission,
 /// so asking for "Oku" checks it twice.
 /// </summary>
 private async Task<DekontContext> Access(string permission,CancellationToken ct){if(Demo)throw new CardRuleException("Örnek ortamda dekont mali kayıtları ve hesap rehberleri kapalıdır.",409);await menu.YukleAsync(ct);var user=menu.AktifKullanici??throw new ErpAccessDeniedException();if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await identities.CustomerPermission(user,"Oku",ct,Program)||!await identities.CustomerPermission(user,permission,ct,Program))throw new ErpAccessDeniedException();
 // Single throws unless exactly one user row exists for the id, so a missing user row surfaces as
 // an exception rather than a denial.
 var access=await identities.CustomersAsync(user,menu.SirketNo,ct,Program);using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);var d=(await SqlRowReader.Read(system,null,"SELECT GizliBelgeKullanimi,GizliBelgeOndeger,OnaylanmisKayitlariDegistirebilsin FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",user.Id))).Single();
 // The company flags come from the system database keyed by AktifSirket.Id, while later queries
 // filter by the company code from SirketNo.
 var c=(await SqlRowReader.Read(system,null,"SELECT GizliBelgeYapisiFiiliGercekSeklindeOlsun,AlislardaProjeKoduZorunlu,MuhasebelestirmeAnlikYapilsin FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id))).Single();
 // Admins are granted hidden-document use regardless of the user's GizliBelgeKullanimi flag.
 return new(menu.SirketNo,menu.AktifSirket.Id,user.Id,user.DisplayName,access,user.Admin,DekontStore.B(d,"OnaylanmisKayitlariDegistirebilsin"),user.Admin||DekontStore.B(d,"GizliBelgeKullanimi"),DekontStore.B(d,"GizliBelgeOndeger"),DekontStore.B(c,"GizliBelgeYapisiFiiliGercekSeklindeOlsun"),DekontStore.B(c,"AlislardaProjeKoduZorunlu"),DekontStore.B(c,"MuhasebelestirmeAnlikYapilsin"));}
 /// <summary>
 /// Each call builds a new store bound to the caller's connection and context, passing
 /// source.Verify as a delegate.
 /// </summary>
 private DekontStore Store(SqlConnection c,DekontContext ctx)=>new(c,ctx,settings.CommandTimeoutSeconds,source.Verify);
 /// <summary>
 /// In demo mode the list is empty with all three permissions false, and no database or permission
 /// call is made.
 /// </summary>
 internal async Task<object> List(CancellationToken ct){if(Demo)return new{degil=true,rows=Array.Empty<object>(),yetki=new{ekle=false,degistir=false,sil=false}};var ctx=await Access("Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
 // Only Turu=1 rows of the company are read. Durumu 0 and 1 get status labels, and any other value
 // gets an empty label.
 var rows=await SqlRowReader.Read(c,null,"SELECT f.*,b.Adi Bolum,DurumKodu=f.Durumu,DurumuYazi=CASE WHEN f.Durumu=0 THEN N'Geçerli' WHEN f.Durumu=1 THEN N'İptal Edildi' ELSE N'' END,TurAdi=N'Standart Dekont' FROM dbo.DekontFisleri f LEFT JOIN dbo.Bolumler b ON b.SirketKodu=f.SirketKodu AND b.BolumKodu=f.BolumKodu WHERE f.SirketKodu=@company AND f.Turu=1 ORDER BY f.Id",settings.CommandTimeoutSeconds,ct,("@company",ctx.Company));
 // The version string joins user and company ids, so user 7 in company 3 gives "7:3". A row is
 // kept only if its department is allowed and it is either not hidden or the context may see
 // hidden documents.
 var dataVersion=$"{ctx.UserId}:{ctx.CompanyId}";var filtered=rows.Where(r=>ctx.Department(r["BolumKodu"])&&(!DekontStore.B(r,"GizliBelge")||ctx.CanHidden)).Select(DekontStore.Exact);
 return new{degil=false,evVersiyon=dataVersion,rows=filtered,yetki=new{ekle=await identities.CustomerPermission(menu.AktifKullanici,"Ekle",ct,Program),degistir=await identities.CustomerPermission(menu.AktifKullanici,"Duzenle",ct,Program),sil=await identities.CustomerPermission(menu.AktifKullanici,"Cikar",ct,Program)}};
 }
 /// <summary>
 /// Permission choice: inspect needs "Oku", a new record (id 0) or copy needs "Ekle", and otherwise
 /// "Duzenle"; so id 15 with both flags false needs "Duzenle".
 /// </summary>
 internal async Task<object> Open(int id,bool inspect,bool copy,CancellationToken ct){var ctx=await Access(inspect?"Oku":id==0||copy?"Ekle":"Duzenle",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx).Open(id,inspect,copy,ct);}
 /// <summary>
 /// Ids of 0 or below are rejected with an ArgumentException before any access check or query.
 /// </summary>
 private async Task<(DekontContext ctx,Dictionary<string,object?> header)> HistoryHeader(int id,CancellationToken ct){if(id<=0)throw new ArgumentException("Dekont fişi seçin.");var ctx=await Access("Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
 // A row outside the company or not Turu=1 is reported as access denied rather than not found, and
 // SingleOrDefault throws if the id matches several rows.
 var rows=await SqlRowReader.Read(c,null,"SELECT * FROM dbo.DekontFisleri WHERE Id=@id AND SirketKodu=@company AND Turu=1",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",ctx.Company));var h=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
 // && binds tighter than ||, so access is denied for a disallowed department, or for a hidden
 // document when hidden use is not allowed.
 if(!ctx.Department(h.GetValueOrDefault("BolumKodu"))||DekontStore.B(h,"GizliBelge")&&!ctx.CanHidden)throw new ErpAccessDeniedException();
 return (ctx,h);}
 /// <summary>
 /// The header connection is already closed, so history is read on a second connection with the
 /// same 38 and 1 pair that Numbers passes.
 /// </summary>
 internal async Task<object> RecordInfo(int id,int page,string search,CancellationToken ct){var (ctx,header)=await HistoryHeader(id,ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await SqlDocumentHistory.Read(c,ctx.Company,38,1,id,page,search,header,settings.CommandTimeoutSeconds,ct);}
 /// <summary>
 /// The detail link is built from both ids, so id 12 and logId 5 give
 /// "/api/dekont/12/record-info/5/html".
 /// </summary>
 internal async Task<InvoiceRecordDetail> RecordDetail(int id,int logId,CancellationToken ct){var (ctx,_)=await HistoryHeader(id,ct);using var c=menu.SirketBaglantisiOlustur();var admin=ctx.Admin;await c.OpenAsync(ct);return await SqlDocumentHistory.Detail(c,ctx.Company,38,1,id,logId,admin,$"/api/dekont/{id}/record-info/{logId}/html",settings.CommandTimeoutSeconds,ct);}
 internal async Task<object> Save(DekontSave input,CancellationToken ct){var ctx=await Access(input.Id==0?"Ekle":"Duzenle",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
 // The posting offer needs all of these: the company's instant-posting flag, status 0, not hidden
 // (null counts as not hidden), and not already marked. It also needs "Oku" and "Ekle" on
 // "13-2-1". Short-circuiting skips the permission calls once an earlier term is false.
 var canPost=ctx.AccountingPrompt&&input.Status==0&&input.Hidden!=true&&!input.AccountingMarked&&await identities.CustomerPermission(menu.AktifKullanici,"Oku",ct,"13-2-1")&&await identities.CustomerPermission(menu.AktifKullanici,"Ekle",ct,"13-2-1");
 // Saving does not post anything; muhasebelestirmeIstensin only tells the client it may ask for
 // posting, and the returned number is trimmed.
 var id=await Store(c,ctx).Save(input,ct);return new{id,faturaNo=input.Number.Trim(),evVersiyon=$"{ctx.UserId}:{ctx.CompanyId}",muhasebelestirmeIstensin=canPost};
 }
 /// <summary>
 /// Ledger access with "Cikar" is fetched only when the store invokes the callback. The posting is
 /// then removed on the same connection inside the store's transaction, checked against
 /// input.PostingVersion.
 /// </summary>
 internal async Task<object> RemoveAccounting(DekontCommand input,CancellationToken ct){var ctx=await Access("Duzenle",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx).RemoveAccounting(input,async(id,tx)=>{var ledger=await accounting!.CustomerSourceAccess("Cikar",ct);await new AccountingVoucherStore(c,ledger,settings.CommandTimeoutSeconds,accountingSource.Verify).RemoveSourcePosting(id,input.PostingVersion,tx,ct);},ct);}
 /// <summary>
 /// The result is null when there is no accounting id (0 or below) or when no MuhasebeFisleri row
 /// has that id; otherwise it is the accounting store's delete preview.
 /// </summary>
 internal async Task<object> RemoveAccountingPreview(int id,CancellationToken ct){var ctx=await Access("Duzenle",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var accountingId=await Store(c,ctx).AccountingId(id,ct);if(accountingId<=0)return new{muhasebelesti=(object?)null};var exists=await SqlRowReader.Read(c,null,"SELECT Id FROM dbo.MuhasebeFisleri WHERE Id=@id",settings.CommandTimeoutSeconds,ct,("@id",accountingId));if(exists.Count==0)return new{muhasebelesti=(object?)null};var ledger=await accounting!.CustomerSourceAccess("Cikar",ct);return new{muhasebelesti=await new AccountingVoucherStore(c,ledger,settings.CommandTimeoutSeconds,accountingSource.Verify).DeletePreview(accountingId,ct)};}
 internal async Task<object> DeletePreview(int id,CancellationToken ct){var ctx=await Access("Cikar",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx).DeletePreview(id,ct);}
 internal async Task<object> Delete(DekontCommand input,CancellationToken ct){var ctx=await Access("Cikar",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Store(c,ctx).Delete(input,ct);return new{basarili=true};}
 internal async Task<object> SetFlag(DekontFlag input,CancellationToken ct){var ctx=await Access("Duzenle",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Store(c,ctx).SetFlag(input,ct);return new{basarili=true};}
 /// <summary>
 /// Totals and lines are formatted through S, so the decimal separator is '.' whatever the server
 /// culture.
 /// </summary>
 internal async Task<object> Calculate(List<DekontAmount>? input,CancellationToken ct){if(!Demo)await Access("Oku",ct);var r=DekontRules.Calculate(input);return new{lines=r.Lines.Select(l=>new{debit=S(l.Debit),credit=S(l.Credit),rate=S(l.Rate),foreignAmount=S(l.ForeignAmount),tryAmount=S(l.TryAmount)}),debit=S(r.Debit),credit=S(r.Credit),difference=S(r.Difference)};}
 internal async Task<object> Catalog(CancellationToken ct){var ctx=await Access("Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
 // Every query gets @company bound; the currency query has no such parameter and ignores it.
 async Task<List<Dictionary<string,object?>>> r(string sql)=>await SqlRowReader.Read(c,null,sql,settings.CommandTimeoutSeconds,ct,("@company",ctx.Company));
 var departments=await r("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu");
 var currencies=await r("SELECT DovizTuru id,MerkezBankasıKodu code,MerkezBankasıKodu name FROM dbo.Dovizturleri ORDER BY DovizTuru");
 // Only projects with Durumu=0 are listed.
 var projects=await r("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu");
 var costs=await r("SELECT Id id,Kodu code,Adi name FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company ORDER BY Kodu");
 var transfers=await r("SELECT Id id,No code,Aciklama name FROM dbo.AntrepoTransferTakipKodlari WHERE SirketKodu=@company ORDER BY No");
 // Only departments pass through the context's department filter; the other lists are returned as
 // read.
 return new{departments=departments.Where(r=>ctx.Department(r["code"])),currencies,projects,costs,transfers,lineTypes=DekontRules.LineTypes};
 }
 /// <summary>
 /// The 100-character limit is checked before Access. The table and column names come from
 /// AccountTable and are bracketed into the SQL, while the search text stays a parameter.
 /// </summary>
 internal async Task<object> Accounts(int kind,string search,CancellationToken ct){if(search.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");var ctx=await Access("Oku",ct);var (table,key,code,name)=DekontStore.AccountTable(kind);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
 // Kind 3 adds the leaf-account condition for alias "a", kind 4 excludes Turu 4 (null counted as
 // 0), kind 5 keeps only Turu 4, and other kinds add nothing.
 var leaf=kind switch{3=>" AND "+SqlCardCodeLookup.AccountingLeaf("a"),4=>" AND ISNULL(a.Turu,0)<>4",5=>" AND a.Turu=4",_=>""};
 // An empty search matches every row. Otherwise the text is searched in code, space and name
 // joined together, so code "120" with name "Alıcılar" matches "0 A".
 var rows=await SqlRowReader.Read(c,null,$"SELECT a.* FROM dbo.[{table}] a WHERE a.SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,ISNULL(a.[{code}],N'')+N' '+ISNULL(a.[{name}],N''))>0){leaf} ORDER BY a.[{code}],a.[{key}]",settings.CommandTimeoutSeconds,ct,("@company",ctx.Company),("@search",search));
 // Rows must pass the code check on YetkiKodu, and Aktif must not be false, with null passing. For
 // kind 0 only, hidden types are dropped unless access is unrestricted, and Turu 90 is excluded.
 var allowed=rows.Where(r=>ctx.Code(r.GetValueOrDefault("YetkiKodu"))&&(kind!=0||ctx.Access.Unrestricted||!ctx.Access.HiddenTypes.Contains((short)DekontStore.I(r,"Turu")))&&r.GetValueOrDefault("Aktif") is not false&&(kind!=0||DekontStore.I(r,"Turu")!=90));
 // Kind 7 rows also need a bank account with a matching id that passes the code check and is not
 // inactive.
 if(kind==7){var banks=await SqlRowReader.Read(c,null,"SELECT ID,YetkiKodu,Aktif FROM dbo.BankaHesaplari WHERE SirketKodu=@company",settings.CommandTimeoutSeconds,ct,("@company",ctx.Company));allowed=allowed.Where(r=>banks.Any(b=>DekontStore.I(b,"ID")==DekontStore.I(r,"BankaHesapId")&&ctx.Code(b["YetkiKodu"])&&b["Aktif"] is not false));}
 // At most 101 rows are returned, and currencyId falls back to 1 when DovizTuru is absent or null.
 return new{rows=allowed.Take(101).Select(r=>new{id=r[key],code=r[code],name=r[name],currencyId=r.GetValueOrDefault("DovizTuru")??1})};
 }
 /// <summary>
 /// Numbering requires "Ekle" and an allowed department before any query runs.
 /// </summary>
 internal async Task<object> Numbers(string department,CancellationToken ct){var ctx=await Access("Ekle",ct);if(!ctx.Department(department))throw new ErpAccessDeniedException();using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return new{rows=await ErpNumbering.Read(c,null,new(ctx.Company,ctx.UserId,department,38,1),ct)};}
 /// <summary>
 /// Numbers may arrive as JSON strings, for example "12.5" for Rate.
 /// </summary>
 [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
 internal sealed record OppositeRequest(decimal PreviousTryAmount,int CurrencyId,decimal Rate);
 internal async Task<object> Opposite(OppositeRequest input,CancellationToken ct){if(!Demo)await Access("Oku",ct);return new{tryAmount=DekontRules.OppositeAmount(input.PreviousTryAmount,input.CurrencyId,input.Rate).ToString(System.Globalization.CultureInfo.InvariantCulture)};}
 /// <summary>
 /// AktifKullanici is non-null here because Access already threw otherwise. A non-admin needs
 /// exactly one user row whose DigerYetkiFiyatTutarsalAlanlarKapali is not true.
 /// </summary>
 internal async Task<object> PostAccounting(int id,FinancePostingSave input,CancellationToken ct){var context=await Access("Oku",ct);if(accounting==null)throw new CardRuleException("Ortak muhasebeleştirme servisi yapılandırılmamış.",503);var ledger=await accounting.CustomerSourceAccess("Ekle",ct);using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);var user=(await SqlRowReader.Read(system,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",context.UserId)));if(!menu.AktifKullanici!.Admin&&(user.Count!=1||user[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true))throw new ErpAccessDeniedException();
 // The company row must be unique and its SirketKodu must equal the context's company code.
 var company=await SqlRowReader.Read(system,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",context.CompanyId));if(company.Count!=1||Convert.ToString(company[0]["SirketKodu"])!=context.Company)throw new ErpAccessDeniedException();
 // A null BolumNo is passed to the store as an empty string.
 var record=CardRecordValues.Materialize<BrivoVel.Application.AccountingCodes.Sirketler>(company[0]);using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);return await Store(connection,context).PostAccounting(id,input,ledger,record,menu.BolumNo??string.Empty,ct);
 }
 internal static string S(decimal n)=>n.ToString(System.Globalization.CultureInfo.InvariantCulture);}
