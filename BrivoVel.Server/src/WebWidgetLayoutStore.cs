/*
 * Keeps the home-screen widget layout of FormMenu per active user and company in the SQL table
 * dbo.WebWidgetLayout, served at GET and POST /api/widget-layout. Map binds both routes, and
 * Result turns known exceptions into HTTP status codes. Read fetches the newest stored JSON and
 * passes it through Restore so that missing widgets are filled in. Save validates the layout,
 * checks the caller's scope and upserts it. Both call menu.YukleAsync before Command, because
 * Command binds menu's active user and company ids; in demo mode neither touches the database.
 */
namespace BrivoVel.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Linq;
using System.Text.Json;
using System.Data;
using System.Data.Common;

internal sealed record WidgetItem(string Id, bool Visible, int Width = 1, int Height = 350);
internal sealed record WidgetLayoutData(WidgetItem[] Items);
internal sealed record WidgetLayoutSave(string Form, string Grid, WidgetLayoutData Layout, string? Scope = null);
internal sealed class WebWidgetLayoutStore(FormMenu menu, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// The length of this list fixes the size of a full layout. The position of each id also
    /// matters, because Restore gives the first four ids a default height of 350 and the rest 250.
    /// </summary>
    internal static readonly string[] WidgetIds = ["recent", "frequent", "exchange", "figures", "reminders", "news", "orders", "sales", "representatives", "top-materials", "top-customers"];
    /// <summary>
    /// A full layout must hold exactly one item per known id, with Width in 1–4 and Height in
    /// 200–800. Omitting data checks only that the form and grid are FormMenu and home.
    /// </summary>
    internal static void Validate(string form, string grid, WidgetLayoutData? data = null) { if (form != "FormMenu" || grid != "home") throw new ArgumentException("Widget alanı geçersiz."); if (data is null) return; if (data.Items is null || data.Items.Length != WidgetIds.Length || data.Items.Select(i => i?.Id).Distinct().Count() != WidgetIds.Length || data.Items.Any(i => i is null || !WidgetIds.Contains(i.Id) || i.Width < 1 || i.Width > 4 || i.Height < 200 || i.Height > 800)) throw new ArgumentException("Widget düzeni geçersiz."); }
    /// <summary>
    /// Restore accepts a partial stored layout, so rows saved when fewer widgets existed still
    /// load. For example, nine stored items that lack orders and top-customers keep their order,
    /// then orders is appended with width 2 and height 450, and top-customers (index 10) with width
    /// 1 and height 250. The result must then pass the full Validate.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"); internal static WidgetLayoutData Restore(WidgetLayoutData data) { var items = data.Items; if (items is null || items.Length > WidgetIds.Length || items.Any(i => i is null) || items.Select(i => i.Id).Distinct().Count() != items.Length) throw new ArgumentException("SQL widget düzeni geçersiz."); List<WidgetItem> restored = []; restored.AddRange(items); restored.AddRange(WidgetIds.Where(id => !items.Any(i => i.Id == id)).Select(id => new WidgetItem(id, true, id == "orders" ? 2 : 1, id == "orders" ? 450 : Array.IndexOf(WidgetIds, id) < 4 ? 350 : 250))); var restoredData = new WidgetLayoutData(restored.ToArray()); Validate("FormMenu", "home", restoredData); return restoredData; }
    /// <summary>
    /// The query takes the row with the highest Id. If no row is found the result is not a string,
    /// so layout is null. The returned scope is the value Save later requires.
    /// </summary>
    internal async Task<object> Read(string form, string grid, CancellationToken ct) { Validate(form, grid); if (Demo) return new { isDemo = true, message = "Örnek ortamda SQL düzen kaydı kullanılmıyor.", layout = (WidgetLayoutData?)null }; await menu.YukleAsync(ct); await using var connection = menu.SistemBaglantisiOlustur(); await connection.OpenAsync(ct); await using var command = Command(connection, form, grid); command.CommandText = "SELECT TOP(1) LayoutJson FROM dbo.WebWidgetLayout WHERE KullaniciId=@user AND SirketId=@company AND FormAdi=@form AND GridAdi=@grid ORDER BY Id DESC"; var raw = await command.ExecuteScalarAsync(ct); WidgetLayoutData? data = null; if (raw is string value) try { var wire = JsonSerializer.Deserialize<WidgetLayoutData>(value, new JsonSerializerOptions(JsonSerializerDefaults.Web)); data = wire is null ? throw new ArgumentException("SQL widget düzeni okunamadı.") : Restore(wire); } catch (JsonException) { throw new ArgumentException("SQL widget düzeni okunamadı."); } return new { isDemo = false, scope = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}", layout = data }; }
    /// <summary>
    /// The scope must equal the userId:companyId pair from Read, so a layout read under one user or
    /// company can't be saved under another. The serializable transaction with UPDLOCK stops two
    /// concurrent saves from both finding no row and both inserting. DisplayName is cut to 230
    /// characters so that the suffix still fits the 250-character parameter.
    /// </summary>
    internal async Task<object> Save(WidgetLayoutSave input, CancellationToken ct) { if (input?.Layout is null) throw new ArgumentException("Widget düzeni gerekli."); Validate(input.Form, input.Grid, input.Layout); if (Demo) return new { isDemo = true, message = "Örnek ortamda SQL düzen kaydı kullanılmıyor." }; await menu.YukleAsync(ct); if (input.Scope != $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}") throw new ErpAccessDeniedException(); await using var connection = menu.SistemBaglantisiOlustur(); await connection.OpenAsync(ct); await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct); await using var command = Command(connection, input.Form, input.Grid); command.Transaction = transaction; command.Parameters.Add("@json", SqlDbType.VarChar, -1).Value = JsonSerializer.Serialize(input.Layout, new JsonSerializerOptions(JsonSerializerDefaults.Web)); command.Parameters.Add("@name", SqlDbType.VarChar, 250).Value = $"{(menu.AktifKullanici.DisplayName.Length > 230 ? menu.AktifKullanici.DisplayName[..230] : menu.AktifKullanici.DisplayName)} · Web App"; command.CommandText = """
UPDATE dbo.WebWidgetLayout WITH(UPDLOCK,SERIALIZABLE) SET LayoutJson=@json,Kaynak='Web App',GuncellenmeZamaniUtc=SYSUTCDATETIME(),DuzeltenKullaniciAdiSoyadi=@name WHERE KullaniciId=@user AND SirketId=@company AND FormAdi=@form AND GridAdi=@grid; IF @@ROWCOUNT=0 INSERT dbo.WebWidgetLayout(KullaniciId,SirketId,FormAdi,GridAdi,LayoutJson,Kaynak,EklenmeZamaniUtc,GuncellenmeZamaniUtc,DuzeltenKullaniciAdiSoyadi) VALUES(@user,@company,@form,@grid,@json,'Web App',SYSUTCDATETIME(),SYSUTCDATETIME(),@name);
"""; await command.ExecuteNonQueryAsync(ct); await transaction.CommitAsync(ct); return new { ok = true }; }
    /// <summary>
    /// Callers add their own extra parameters and CommandText after this.
    /// </summary>
    private SqlCommand Command(SqlConnection connection, string form, string grid) { var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds }; command.Parameters.Add("@user", SqlDbType.Int).Value = menu.AktifKullanici.Id; command.Parameters.Add("@company", SqlDbType.Int).Value = menu.AktifSirket.Id; command.Parameters.Add("@form", SqlDbType.VarChar, 100).Value = form; command.Parameters.Add("@grid", SqlDbType.VarChar, 100).Value = grid; return command; }
    /// <summary>
    /// ArgumentException becomes 400, access denial 403, a missing company selection 409, and SQL
    /// errors 503. SQL error 208 (invalid object name) gets a message of its own, and other SQL
    /// errors show their number.
    /// </summary>
    internal static void Map(WebApplication app) { app.MapGet("/api/widget-layout", async (string form, string grid, WebWidgetLayoutStore store, CancellationToken ct) => await Result(() => store.Read(form, grid, ct))); app.MapPost("/api/widget-layout", async (WidgetLayoutSave input, WebWidgetLayoutStore store, CancellationToken ct) => await Result(() => store.Save(input, ct))); } private static async Task<IResult> Result(Func<Task<object>> action) { try { return Results.Ok(await action()); } catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); } catch (ErpAccessDeniedException) { return Results.StatusCode(403); } catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); } catch (SqlException e) { return Results.Problem(title: e.Number == 208 ? "SystemDb içinde WebWidgetLayout bulunamadı. SQL scriptini çalıştırın." : $"Widget düzeni SQL kaydına erişilemiyor (SQL {e.Number}).", statusCode: 503); } }
}
