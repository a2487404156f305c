/*
 * Serves a per-user favorites list for the ERP menu over GET and POST on /api/menu-favorites,
 * backed by dbo.SikKullanilanlar on the connection that FormMenu supplies. Both paths call Columns
 * first to detect at runtime whether the ordering column and the per-user mode column exist, and
 * they adapt their SQL and returned flags to match. Change validates its input against the
 * NavigationCatalog and a user:company scope string that Read handed out, then applies the edit
 * inside one serializable transaction. In demo mode neither path touches SQL, and Result turns the
 * known exceptions into HTTP status codes.
 */
using System.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;
internal sealed record FavoriteChange(string Action, string? Name = null, string? Code = null, bool Enabled = false, int[]? Order = null, string? Scope = null);
internal sealed record MenuFavoriteItem(int Id, string Name, string Code);
internal sealed class MenuFavoritesService(FormMenu menu, ErpDatabaseSettings settings, IConfiguration configuration, NavigationCatalog catalog, ILogger<MenuFavoritesService> logger)
{
 private FormMenu Menu = menu; private ErpDatabaseSettings Settings = settings; private IConfiguration Configuration = configuration; private NavigationCatalog Catalog = catalog; private ILogger<MenuFavoritesService> Log = logger;
 /// <summary>
 /// Demo mode applies when no ERP database is configured or Platform:ForceDemo is true.
 /// </summary>
 private bool Demo => !Settings.Configured || Configuration.GetValue<bool>("Platform:ForceDemo");
 /// <summary>
 /// COL_LENGTH yields NULL for a missing column, so each flag is true only when that column exists.
 /// </summary>
 internal static async Task<(bool Ordered, bool Mode)> Columns(SqlConnection c, CancellationToken ct)
 { using var q=new SqlCommand("SELECT COL_LENGTH('dbo.SikKullanilanlar','SiraNo'),COL_LENGTH('dbo.Kullanicilar','Yeni2025FavorilerimAktif')",c); using var r=await q.ExecuteReaderAsync(ct); await r.ReadAsync(ct); return (!r.IsDBNull(0),!r.IsDBNull(1)); }
 /// <summary>
 /// Dashboard rows are excluded. When ordered, rows without SiraNo sort after numbered ones, with
 /// Name then Id as tie-breakers. The display name prefers NameProgram, then Name, then an empty
 /// string.
 /// </summary>
 internal static async Task<IReadOnlyList<MenuFavoriteItem>> ReadItems(SqlConnection c,int userId,bool ordered,CancellationToken ct)
 { var items=new List<MenuFavoriteItem>(); using var q=new SqlCommand($"SELECT Id,Name,NameProgram,ModuleNo FROM dbo.SikKullanilanlar WHERE KullaniciId=@user AND ISNULL(Dasboard,0)=0 ORDER BY {(ordered?"CASE WHEN SiraNo IS NULL THEN 1 ELSE 0 END,SiraNo,":"")}Name,Id",c); q.Parameters.Add("@user",SqlDbType.Int).Value=userId; using var r=await q.ExecuteReaderAsync(ct); while(await r.ReadAsync(ct)) items.Add(new(r.GetInt32(0),r.IsDBNull(2)?r.IsDBNull(1)?"":r.GetString(1):r.GetString(2),r.IsDBNull(3)?"":r.GetString(3))); return items; }
 internal async Task<object> Read(CancellationToken ct)
 {
  if(Demo) return new { demo=true, scope="demo", mode=false, ordered=true, togglable=true, items=Array.Empty<object>() };
  // YukleAsync runs before AktifKullanici and AktifSirket are read.
  await Menu.YukleAsync(ct); using var c=Menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); var cols=await Columns(c,ct); var items=await ReadItems(c,Menu.AktifKullanici.Id,cols.Ordered,ct);
  // Mode stays false when the column is missing or the stored value is NULL.
  var mode=false; if(cols.Mode) { using var q=new SqlCommand("SELECT Yeni2025FavorilerimAktif FROM dbo.Kullanicilar WHERE ID=@user",c); q.Parameters.Add("@user",SqlDbType.Int).Value=Menu.AktifKullanici.Id; mode=await q.ExecuteScalarAsync(ct) is bool b&&b; }
  // Scope is user id and company id joined by a colon, for example 7:3. Change requires the same
  // string back.
  return new { demo=false, scope=$"{Menu.AktifKullanici.Id}:{Menu.AktifSirket.Id}", mode, ordered=cols.Ordered, togglable=cols.Mode, items };
 }
 /// <summary>
 /// A favorite is known if it names a module with an empty code, or names a folder whose code is
 /// empty or matches one of its items, or matches a catalog item on both name and code.
 /// </summary>
 private bool Known(string? name,string code) { return Catalog.Modules.Any(m=>m.Name==name&&code=="") || Catalog.Modules.Any(m=>m.Folders.Any(f=>f.Name==name&&(code=="" || f.Items.Any(i=>i.Code==code)))) || Catalog.Modules.SelectMany(m=>m.Items.Concat(m.Folders.SelectMany(f=>f.Items))).Any(i=>i.Name==name&&i.Code==code); }
 internal async Task<object> Change(FavoriteChange input,CancellationToken ct)
 {
  if(input.Action is not("add" or "remove" or "order" or "mode")) throw new ArgumentException("Favori işlemi geçersiz.");
  // Both add and remove need a name of at most 250 characters. Only add checks the catalog, so
  // remove can delete entries the catalog no longer lists.
  if(input.Action is "add" or "remove") { if(input.Name is null || input.Name.Length>250 || input.Code?.Length>100 || input.Action=="add" && !Known(input.Name,input.Code??"")) throw new ArgumentException("Menü kataloğunda bulunamayan favori."); }
  // Order must list positive, distinct ids, at most 2000 of them.
  if(input.Action=="order" && (input.Order is null || input.Order.Length>2000 || input.Order.Any(i=>i<=0) || input.Order.Distinct().Count()!=input.Order.Length)) throw new ArgumentException("Favori sırası geçersiz.");
  if(Demo) return new { success=true };
  await Menu.YukleAsync(ct);
  // A scope from another user or company, such as a stale page after switching company, becomes a
  // 403 in Result.
  if(input.Scope!=$"{Menu.AktifKullanici.Id}:{Menu.AktifSirket.Id}") throw new ErpAccessDeniedException();
  // Order and mode cannot run until their columns exist.
  using var c=Menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); var cols=await Columns(c,ct); if(input.Action=="order"&&!cols.Ordered || input.Action=="mode"&&!cols.Mode) throw new ArgumentException("Favori alanları eksik. 003-MenuFavorites.sql scriptini SystemDb üzerinde çalıştırın."); using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // One command serves every action. For mode and order, @name and @code are empty strings.
  using var q=new SqlCommand{Connection=c,Transaction=tx,CommandTimeout=Settings.CommandTimeoutSeconds}; q.Parameters.Add("@user",SqlDbType.Int).Value=Menu.AktifKullanici.Id; q.Parameters.Add("@name",SqlDbType.NVarChar,250).Value=input.Name??""; q.Parameters.Add("@code",SqlDbType.NVarChar,100).Value=input.Code??"";
  if(input.Action=="mode") { q.Parameters.Add("@enabled",SqlDbType.Bit).Value=input.Enabled; q.CommandText="UPDATE dbo.Kullanicilar SET Yeni2025FavorilerimAktif=@enabled WHERE ID=@user"; }
  else if(input.Action=="remove") q.CommandText="DELETE dbo.SikKullanilanlar WHERE KullaniciId=@user AND ISNULL(Dasboard,0)=0 AND (NameProgram=@name OR Name=@name)";
  else if(input.Action=="add") q.CommandText="IF NOT EXISTS(SELECT 1 FROM dbo.SikKullanilanlar WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND ISNULL(Dasboard,0)=0 AND (NameProgram=@name OR Name=@name)) INSERT dbo.SikKullanilanlar(KullaniciId,Dasboard,Excel,GrupAdi,ArkaplanRengi,YaziRengi,ModuleNo,Name,NameProgram"+(cols.Ordered?",SiraNo":"")+") SELECT @user,0,0,'',0,0,@code,@name,@name"+(cols.Ordered?",ISNULL(MAX(SiraNo),0)+1 FROM dbo.SikKullanilanlar WHERE KullaniciId=@user":"");
  else { q.CommandText="SELECT Id FROM dbo.SikKullanilanlar WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND ISNULL(Dasboard,0)=0"; var current=new HashSet<int>(); using(var r=await q.ExecuteReaderAsync(ct)) while(await r.ReadAsync(ct)) current.Add(r.GetInt32(0)); if(!current.SetEquals(input.Order!)) throw new ArgumentException("Favoriler başka bir oturumda değişti. Listeyi yenileyin."); q.Parameters.Add("@id",SqlDbType.Int); q.Parameters.Add("@position",SqlDbType.Int); for(var i=0;i<input.Order!.Length;i++){ q.CommandText="UPDATE dbo.SikKullanilanlar SET SiraNo=@position WHERE Id=@id AND KullaniciId=@user AND ISNULL(Dasboard,0)=0"; q.Parameters["@id"].Value=input.Order[i]; q.Parameters["@position"].Value=i+1; await q.ExecuteNonQueryAsync(ct);} await tx.CommitAsync(ct); Log.LogInformation("Web App | Favoriler {Action} | Kullanici {UserId} | Sirket {CompanyId}",input.Action,Menu.AktifKullanici.Id,Menu.AktifSirket.Id); return new { success=true }; }
  // Add, remove and mode each run as a single statement and are committed here.
  await q.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct); Log.LogInformation("Web App | Favoriler {Action} | Kullanici {UserId} | Sirket {CompanyId}",input.Action,Menu.AktifKullanici.Id,Menu.AktifSirket.Id); return new { success=true };
 }
 internal static void Map(WebApplication app)
 {
  app.MapGet("/api/menu-favorites",async (MenuFavoritesService service,CancellationToken ct)=>await Result(()=>service.Read(ct)));
  app.MapPost("/api/menu-favorites",async(FavoriteChange input,MenuFavoritesService service,CancellationToken ct)=>await Result(()=>service.Change(input,ct)));
 }
 /// <summary>
 /// An ArgumentException returns 400 with its message, access denial returns 403, a missing company
 /// selection returns 409, and a SqlException returns 503 with its error number. Any other
 /// exception propagates unchanged.
 /// </summary>
 private static async Task<IResult> Result(Func<Task<object>> action) { try { return Results.Ok(await action()); } catch(ArgumentException ex) { return Results.BadRequest(new{error=ex.Message}); } catch(ErpAccessDeniedException) { return Results.StatusCode(StatusCodes.Status403Forbidden); } catch(CompanySelectionRequiredException) { return Results.Problem(statusCode:StatusCodes.Status409Conflict,title:"Önce şirket seçin."); } catch(SqlException ex) { return Results.Problem(statusCode:StatusCodes.Status503ServiceUnavailable,title:$"ERP favorilerine erişilemiyor (SQL {ex.Number})."); } }
}
