/*
 * Keeps each user's grid layout for a company, form and grid as JSON in SQL and serves it over
 * three HTTP routes. Map binds the routes to Read, Save and ApplyAll and wraps each call in
 * Result, which turns known exceptions into 400, 403, 409 or 503 responses. Read and Save first
 * load the active user and company through the menu, then build keyed commands through Command.
 * Validate checks every layout before it is written and also checks layouts read back, so stored
 * JSON has to meet the same limits. When Demo holds, no SQL is touched and ok=false is returned
 * with a message.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace BrivoVel.Server;

/// <summary>
/// A conditional formatting rule. Validate requires Field to be listed in the layout's Known names
/// and Value to be non-null and at most 100 chars, even for empty/notEmpty. Background and Color
/// must be #RRGGBB, and Target and FontStyle must be one of the listed words.
/// </summary>
internal sealed record GridFormatRule(
    string Field,
    string Operator,
    string? Value,
    string? Background,
    string? Color,
    string Target = "cell",
    string FontStyle = "normal");

internal sealed class WebGridLayoutStore(
    FormMenu menu, ErpDatabaseSettings settings, IConfiguration configuration)
{
    private readonly FormMenu menu = menu;
    private readonly ErpDatabaseSettings settings = settings;
    private readonly IConfiguration configuration = configuration;
    /// <summary>
    /// Only an admin whose scope string ("userId:companyId", the same value Read returns) matches
    /// input.Scope may continue. Otherwise the access-denied exception becomes a 403. A Confirmed
    /// value of false or a missing Layout is a 400.
    /// </summary>
    internal static void DemandApplyAll(bool admin,string scope,GridLayoutApplyAll input){
        if(!admin||input.Scope!=scope)throw new ErpAccessDeniedException();
        if(input.Confirmed is false||input.Layout is null)throw new ArgumentException("Grid düzenini tüm kullanıcılara uygulamayı onaylayın.");
        Validate(input.Form,input.Grid,input.Layout);
    }
    /// <summary>
    /// The order matters. The null check comes first and the Demo exit comes before any access
    /// check. YukleAsync must run before AktifKullanici or AktifSirket is read. If any step throws
    /// before CommitAsync, disposing the uncommitted transaction rolls it back.
    /// </summary>
    internal async Task<object> ApplyAll(GridLayoutApplyAll? input,CancellationToken ct){
        if(input is null)throw new ArgumentException("Grid düzeni gerekli.");
        if(Demo)return new {ok=false,message="Örnek ortamda SQL düzen kaydı kullanılmıyor."};
        await menu.YukleAsync(ct);
        DemandApplyAll(menu.AktifKullanici.Admin,$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}",input);
        using var connection=menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var count=await ApplyAllUsers(connection,tx,settings.CommandTimeoutSeconds,menu.AktifSirket.Id,input,menu.AktifKullanici.DisplayName,ct);
        await tx.CommitAsync(ct);return new{ok=true,users=count};
    }
    /// <summary>
    /// Validates again because this static method can be called without DemandApplyAll. The batch
    /// snapshots every user ID under HOLDLOCK, updates the rows those users already have and
    /// inserts rows for the rest. It returns the snapshot size, not the number of changed rows. For
    /// example, with 40 users of whom 12 had a row, 12 rows are updated, 28 are inserted and 40 is
    /// returned.
    /// </summary>
    internal static async Task<int> ApplyAllUsers(SqlConnection connection,SqlTransaction tx,int timeout,int company,GridLayoutApplyAll input,string actor,CancellationToken ct){
        Validate(input.Form,input.Grid,input.Layout);
        using var q=new SqlCommand("""
DECLARE @layoutUsers TABLE(ID int); INSERT @layoutUsers SELECT ID FROM dbo.Kullanicilar WITH(HOLDLOCK);
UPDATE l WITH(UPDLOCK,SERIALIZABLE) SET LayoutJson=@json,Kaynak='Web App',GuncellenmeZamaniUtc=SYSUTCDATETIME(),DuzeltenKullaniciAdiSoyadi=@actor
FROM dbo.WebGridLayoutTablosu l JOIN @layoutUsers u ON u.ID=l.KullaniciId WHERE l.SirketId=@company AND l.FormAdi=@form AND l.GridAdi=@grid;
INSERT dbo.WebGridLayoutTablosu(KullaniciId,SirketId,FormAdi,GridAdi,LayoutJson,Kaynak,EklenmeZamaniUtc,GuncellenmeZamaniUtc,DuzeltenKullaniciAdiSoyadi)
SELECT u.ID,@company,@form,@grid,@json,'Web App',SYSUTCDATETIME(),SYSUTCDATETIME(),@actor FROM @layoutUsers u
WHERE NOT EXISTS(SELECT 1 FROM dbo.WebGridLayoutTablosu l WITH(UPDLOCK,HOLDLOCK) WHERE l.KullaniciId=u.ID AND l.SirketId=@company AND l.FormAdi=@form AND l.GridAdi=@grid);
SELECT COUNT(*) FROM @layoutUsers;
""",connection,tx){CommandTimeout=timeout};
        q.Parameters.Add("@company",System.Data.SqlDbType.Int).Value=company;
        q.Parameters.Add("@form",System.Data.SqlDbType.VarChar,100).Value=input.Form;
        q.Parameters.Add("@grid",System.Data.SqlDbType.VarChar,100).Value=input.Grid;
        // Uses web defaults (camelCase), the same options Read uses to deserialize.
        q.Parameters.Add("@json",System.Data.SqlDbType.VarChar,-1).Value=JsonSerializer.Serialize(input.Layout,new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // Trimming to 230 chars before adding the 10-char " · Web App" suffix keeps the value at
        // most 240 chars, inside the 250-char column.
        q.Parameters.Add("@actor",System.Data.SqlDbType.VarChar,250).Value=(actor.Length>230?actor[..230]:actor)+" · Web App";
        return Convert.ToInt32(await q.ExecuteScalarAsync(ct));
    }
    /// <summary>
    /// Form and grid ids must be 1 to 100 chars of letters, digits, '_', '.', ':' or '-'. With no
    /// data, only the ids are checked.
    /// </summary>
    internal static void Validate(string form,string grid,GridLayoutData? data=null){
        if(string.IsNullOrWhiteSpace(form)||string.IsNullOrWhiteSpace(grid)||!System.Text.RegularExpressions.Regex.IsMatch(form,"^[A-Za-z0-9_.:-]{1,100}$")||!System.Text.RegularExpressions.Regex.IsMatch(grid,"^[A-Za-z0-9_.:-]{1,100}$"))throw new ArgumentException("Form/grid kimliği geçersiz.");
        if(data is null)return;
        // Widths is required and may hold at most 300 entries, each between 25 and 700 (a width of
        // 24 fails). PageSize must be exactly 20, 50 or 100. Sort may have at most 128 chars and
        // no control characters. The whole layout, serialized with default options, may be at most
        // 65536 chars.
        if(!ValidNames(data.Hidden)||!ValidNames(data.Known)||!ValidNames(data.Order)||data.Widths is null||data.Widths.Count>300||data.Widths.Any(p=>!ValidNames(new[]{p.Key})||p.Value is < 25 or > 700)||data.PageSize is not(20or 50or 100)||data.Sort?.Length>128||(data.Sort is not null&&data.Sort.Any(char.IsControl))||JsonSerializer.Serialize(data).Length>65536)throw new ArgumentException("Grid düzeni geçersiz veya çok büyük.");
        // GroupBy is optional, but when present it may hold up to 5 distinct fields, each of which
        // must appear in Known.
        if(data.GroupBy is not null&&(!ValidNames(data.GroupBy)||data.GroupBy.Length>5||data.GroupBy.Any(f=>!data.Known.Contains(f))))throw new ArgumentException("Grid gruplama düzeni geçersiz.");
        // Aggregate keys must appear in Known, and each function must be sum, min, max, count or
        // avg.
        if(data.Aggregates is not null&&(data.Aggregates.Count>300||data.Aggregates.Any(p=>!ValidNames(new[]{p.Key})||!data.Known.Contains(p.Key)||p.Value is not("sum"or"min"or"max"or"count"or"avg"))))throw new ArgumentException("Grid alt toplam düzeni geçersiz.");
        // A layout may have at most 20 rules, and a null rule fails the whole layout.
        if(data.Rules is not null&&(data.Rules.Length>20||data.Rules.Any(r=>r is null||!ValidNames(new[]{r.Field})||!data.Known.Contains(r.Field)||r.Operator is not("eq"or"neq"or"gt"or"gte"or"lt"or"lte"or"contains"or"notEmpty"or"empty")||r.Value is null||r.Value.Length>100||r.Target is not("cell"or"row")||r.FontStyle is not("normal"or"bold"or"italic"or"underline"or"boldItalic"or"boldUnderline"or"italicUnderline"or"boldItalicUnderline")||r.Background is null||!System.Text.RegularExpressions.Regex.IsMatch(r.Background,"^#[0-9a-fA-F]{6}$")||r.Color is null||!System.Text.RegularExpressions.Regex.IsMatch(r.Color,"^#[0-9a-fA-F]{6}$"))))throw new ArgumentException("Koşullu biçimlendirme kuralları geçersiz.");
    }
    /// <summary>
    /// A missing ForceDemo key reads as false, so demo mode then depends only on whether the
    /// settings are configured.
    /// </summary>
    private bool Demo=>!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Id-only validation happens before Demo, so bad ids fail even in demo mode.
    /// </summary>
    internal async Task<object> Read(string form,string grid,CancellationToken ct){
        Validate(form,grid);
        if(Demo)return new{ok=false,message="Örnek ortamda SQL düzen kaydı kullanılmıyor.",layout=(GridLayoutData?)null};
        await menu.YukleAsync(ct);
        using var connection=menu.SistemBaglantisiOlustur();await connection.OpenAsync(ct);using var command=Command(connection,form,grid);
        // TOP(1) with ORDER BY Id DESC returns the newest row if more than one matches the key.
        command.CommandText="SELECT TOP(1) LayoutJson FROM dbo.WebGridLayoutTablosu WHERE KullaniciId=@user AND SirketId=@company AND FormAdi=@form AND GridAdi=@grid ORDER BY Id DESC";
        var raw=await command.ExecuteScalarAsync(ct);GridLayoutData? data=null;
        // A missing row or a non-string value leaves layout null. Malformed JSON becomes a 400,
        // and stored JSON that breaks Validate's limits is also a 400.
        if(raw is string json)try{data=JsonSerializer.Deserialize<GridLayoutData>(json,new JsonSerializerOptions(JsonSerializerDefaults.Web));Validate(form,grid,data);}catch(JsonException){throw new ArgumentException("SQL grid düzeni okunamadı.");}
        // scope is the token Save and ApplyAll require back, and admin lets the client know
        // whether apply-all will be accepted.
        return new{ok=true,admin=menu.AktifKullanici.Admin,scope=$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}",layout=data};
    }
    internal async Task<object> Save(GridLayoutSave? input,CancellationToken ct){
        // Validation runs before the Demo check, so an invalid layout is rejected even in demo
        // mode.
        if(input?.Layout is null)throw new ArgumentException("Grid düzeni gerekli.");Validate(input.Form,input.Grid,input.Layout);if(Demo)return new{ok=false,message="Örnek ortamda SQL düzen kaydı kullanılmıyor."};
        // A scope from another user or company, for example one read before switching company, is
        // refused with 403.
        await menu.YukleAsync(ct);if(input.Scope!=$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}")throw new ErpAccessDeniedException();
        using var connection=menu.SistemBaglantisiOlustur();await connection.OpenAsync(ct);
        using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        using var command=Command(connection,input.Form,input.Grid);command.Transaction=transaction;
        command.Parameters.Add("@json",System.Data.SqlDbType.VarChar,-1).Value=JsonSerializer.Serialize(input.Layout,new JsonSerializerOptions(JsonSerializerDefaults.Web));
        command.Parameters.Add("@name",System.Data.SqlDbType.VarChar,250).Value=(menu.AktifKullanici.DisplayName.Length>230?menu.AktifKullanici.DisplayName[..230]:menu.AktifKullanici.DisplayName)+" · Web App";
        // UPDLOCK with SERIALIZABLE holds the key range, so when the update touches no row, no
        // other session can insert the same key before this INSERT runs.
        command.CommandText="UPDATE dbo.WebGridLayoutTablosu WITH(UPDLOCK,SERIALIZABLE) SET LayoutJson=@json,Kaynak='Web App',GuncellenmeZamaniUtc=SYSUTCDATETIME(),DuzeltenKullaniciAdiSoyadi=@name WHERE KullaniciId=@user AND SirketId=@company AND FormAdi=@form AND GridAdi=@grid; IF @@ROWCOUNT=0 INSERT dbo.WebGridLayoutTablosu(KullaniciId,SirketId,FormAdi,GridAdi,LayoutJson,Kaynak,EklenmeZamaniUtc,GuncellenmeZamaniUtc,DuzeltenKullaniciAdiSoyadi) VALUES(@user,@company,@form,@grid,@json,'Web App',SYSUTCDATETIME(),SYSUTCDATETIME(),@name);";
        await command.ExecuteNonQueryAsync(ct);await transaction.CommitAsync(ct);return new{ok=true};
    }
    private SqlCommand Command(SqlConnection connection,string form,string grid){
        var command=new SqlCommand{Connection=connection,CommandTimeout=settings.CommandTimeoutSeconds};
        command.Parameters.Add("@user",System.Data.SqlDbType.Int).Value=menu.AktifKullanici.Id;
        command.Parameters.Add("@company",System.Data.SqlDbType.Int).Value=menu.AktifSirket.Id;
        command.Parameters.Add("@form",System.Data.SqlDbType.VarChar,100).Value=form;
        command.Parameters.Add("@grid",System.Data.SqlDbType.VarChar,100).Value=grid;
        return command;
    }
    internal static void Map(WebApplication app){
        // GET takes form and grid from the query string.
        app.MapGet("/api/grid-layout",async(string form,string grid,WebGridLayoutStore store,CancellationToken ct)=>await Result(()=>store.Read(form,grid,ct)));
        app.MapPost("/api/grid-layout",async(GridLayoutSave input,WebGridLayoutStore store,CancellationToken ct)=>await Result(()=>store.Save(input,ct)));
        app.MapPost("/api/grid-layout/apply-all",async(GridLayoutApplyAll input,WebGridLayoutStore store,CancellationToken ct)=>await Result(()=>store.ApplyAll(input,ct)));
    }
    /// <summary>
    /// SQL error 208 means an invalid object name, reported here as the missing layout table. Every
    /// other SqlException becomes a 503 carrying its error number.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action){try{return Results.Ok(await action());}catch(ArgumentException exception){return Results.BadRequest(new{notice=exception.Message});}catch(ErpAccessDeniedException){return Results.StatusCode(403);}catch(CompanySelectionRequiredException)
{return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(SqlException exception){return Results.Problem(title:exception.Number==208?"SystemDb içinde WebGridLayoutTablosu bulunamadı. SQL scriptini çalıştırın.":$"Grid düzeni SQL kaydına erişilemiyor (SQL {exception.Number}).",statusCode:503);}}
    /// <summary>
    /// Null is rejected. The list may have at most 300 entries, none duplicated under
    /// case-sensitive comparison, so ["a","A"] passes and ["a","a"] fails. Each entry must be
    /// non-empty, at most 128 chars and free of control characters.
    /// </summary>
    internal static bool ValidNames(string[]?values)=>values is not null&&values.Length<=300&&values.Distinct(StringComparer.Ordinal).Count()==values.Length&&values.All(f=>!string.IsNullOrEmpty(f)&&f.Length<=128&&!f.Any(char.IsControl));
}
