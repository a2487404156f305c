/*
 * Exposes the dealer screens and the dealer transfer. Each operation first demands read permission
 * for the screen's program code unless demo mode is on. Reads go through DealerCatalog inside
 * serializable transactions, and results carry a SHA-256 version hash. Preview returns a snapshot
 * hash and row counts. Transfer rebuilds the same snapshot and requires both the hash and the
 * session scope sent back by the client to match. It then hands the snapshot to
 * DealerTransferStore and checks permission and access scope again before commit.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class DealerService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, DealerCatalog catalog, InvoiceEditorService invoices)
{
    /// <summary>
    /// Demo is on when the database is not configured or Platform:ForceDemo is true. In that case
    /// permission checks and database reads are skipped.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Identifies the user and company session. The client echoes it back, and Preview and Transfer
    /// reject any mismatch with 409.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
    private async Task Demand(string program, CancellationToken ct)
    {
        if (Demo) return;
        // The menu is loaded before the check so that AktifKullanici reflects the current session.
        await menu.YukleAsync(ct);
        if (!await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, program)) throw new ErpAccessDeniedException();
    }
    internal async Task<object> Options(string mode, CancellationToken ct)
    {
        await Demand(DealerCatalog.Program(mode), ct);
        var dealers = new List<Dictionary<string, object?>>();
        if (!Demo) { using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); dealers = await SqlRowReader.Read(c, null, "SELECT Id id,Adi name FROM dbo.BayiClientTanimlari ORDER BY Adi,Id", settings.CommandTimeoutSeconds, ct); }
        // For stocks the detail screen is sent as well, since both map to the same program.
        return new { demo = Demo, version = Demo ? "demo" : Scope, dealers, screen = catalog.Screen(mode), detail = mode == "stocks" ? catalog.Screen("detail") : null };
    }
    internal async Task<object> List(DealerQuery query, CancellationToken ct)
    {
        await Demand(DealerCatalog.Program(query.Mode), ct);
        if (Demo) return new { rows = Array.Empty<object>(), total = 0, version = "demo" };
        // A serializable transaction makes the rows and the version hash come from one consistent
        // read.
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        var rows = await catalog.Read(c, tx, query, menu.SirketNo, settings.CommandTimeoutSeconds, ct);
        var version = await Version(c, tx, query, rows, ct);
        await tx.CommitAsync(ct);
        // Decimals are sent as invariant strings; G29 drops trailing zeros, so 12.50m becomes
        // "12.5".
        return new { rows = rows.Select(row => row.ToDictionary(p => p.Key, p => (object?)(p.Value is decimal d ? d.ToString("G29", System.Globalization.CultureInfo.InvariantCulture) : p.Value))), total = rows.Count, version };
    }
    private async Task<string> Version(SqlConnection c, SqlTransaction tx, DealerQuery query, List<Dictionary<string, object?>> rows, CancellationToken ct)
    {
        // For modes mapped to 51-3 the dealer table is also hashed, so renaming a dealer changes
        // the version.
        var balances = DealerCatalog.Program(query.Mode) == "51-3"
            ? await SqlRowReader.Read(c, tx, "SELECT Id,Adi,ErpAmbarKodu FROM dbo.BayiClientTanimlari ORDER BY Id", settings.CommandTimeoutSeconds, ct)
            : [];
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { scope=Scope,company=menu.SirketNo,query,visible=rows,balances }))));
    }
    internal async Task<object> Transfer(DealerTransferInput input, CancellationToken ct)
    {
        await Demand("51-3", ct);
        if (Demo) throw new ErpAccessDeniedException();
        // The scope is checked before any connection is opened.
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı veya şirket oturumu değişti. Ekranı yeniden açın.", 409, null);
        var types=DealerTransferRules.Types(input);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Only the Database name of the system connection is used here. The connection is disposed
        // in the outer finally.
        var system = menu.SistemBaglantisiOlustur();
        try
        {
            using var tx = c.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Checks authorization inside the transaction. It runs before reading and again
                // just before commit, so a permission revoked meanwhile aborts the transfer.
                async Task Boro() => await ErpProgramAuthorization.Demand(c, tx, system.Database, menu.AktifKullanici.Id, menu.SirketNo, "51-3", "Oku", settings.CommandTimeoutSeconds, ct);
                await Boro();
                var snapshot = new Dictionary<string,List<Dictionary<string,object?>>>();
                // This is the same snapshot that Preview builds; "balance" has no catalog query
                // and is covered by the table state in SnapshotVersion.
                foreach (var t in types.Where(t=>t!="balance")) snapshot[t]=await catalog.Read(c,tx,new DealerQuery(t,true,null,null,input.Dealers,input.OnlyPending,0),menu.SirketNo,settings.CommandTimeoutSeconds,ct);
                var version=await SnapshotVersion(c,tx,snapshot,input,ct);
                // A changed hash means data or options differ from the preview, so the client must
                // preview again.
                if(version!=input.Version)throw new CardRuleException("Bayi verileri veya aktarım seçenekleri değişti. Yeniden önizleyin.", 409, null);
                var access=await identities.CustomerScopeAsync(menu.AktifKullanici,menu.SirketNo,ct);
                var store=new DealerTransferStore(c,tx,menu.SirketNo,system.Database,menu.AktifKullanici,settings.CommandTimeoutSeconds,catalog,invoices,Scope,access);
                var result=await store.Transfer(input,snapshot,ct);
                var after=await identities.CustomerScopeAsync(menu.AktifKullanici,menu.SirketNo,ct);
                // Access scopes are compared through their JSON form; any difference rolls
                // everything back, because the transaction is disposed without commit.
                if(System.Text.Json.JsonSerializer.Serialize(access)!=System.Text.Json.JsonSerializer.Serialize(after))throw new CardRuleException("Kayıt sırasında erişim kapsamı değişti. Yeniden önizleyin.", 409, null);
                await Boro(); await tx.CommitAsync(ct); return result;
            }
            finally { await tx.DisposeAsync(); }
        }
        finally { await system.DisposeAsync(); }
    }
    internal async Task<object> Preview(DealerTransferInput input, CancellationToken ct)
    {
        await Demand("51-3", ct);
        // Demo previews return no counts, and Transfer refuses demo mode.
        if (Demo) return new { version="demo", counts=new Dictionary<string,int>() };
        if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı veya şirket oturumu değişti.", 409, null);
        var types=DealerTransferRules.Types(input);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        var snapshot=new Dictionary<string,List<Dictionary<string,object?>>>();
        foreach (var t in types.Where(t=>t!="balance")) snapshot[t]=await catalog.Read(c,tx,new DealerQuery(t,true,null,null,input.Dealers,input.OnlyPending,0),menu.SirketNo,settings.CommandTimeoutSeconds,ct);
        var version=await SnapshotVersion(c,tx,snapshot,input,ct);
        // Counts give the number of rows per type, for example {"sale": 3}.
        var result=new{version,counts=snapshot.ToDictionary(p=>p.Key,p=>p.Value.Count)};
        await tx.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Hashes the snapshot, the transfer options and the full contents of each target table.
    /// HOLDLOCK keeps these rows locked until the transaction ends. Types ["sale"] read
    /// BayiBelgeDetaylari plus the dealer table, which is always included.
    /// </summary>
    private async Task<string> SnapshotVersion(SqlConnection c,SqlTransaction tx,object snapshot,DealerTransferInput input,CancellationToken ct)
    {
        var state=new Dictionary<string,object?>();
        var tables=new List<string>();
        var types=DealerTransferRules.Types(input);
        if(types.Contains("customer")||types.Contains("balance"))tables.Add("BayiCarileri");
        if(types.Contains("branch"))tables.Add("BayiCarileriSevkAdresleri");
        if(types.Contains("material"))tables.Add("BayiStoklari");
        if(types.Contains("sale"))tables.Add("BayiBelgeDetaylari");
        foreach(var table in tables)state[table]=await SqlRowReader.Read(c,tx,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) ORDER BY Id",settings.CommandTimeoutSeconds,ct);
        state["dealers"]=await SqlRowReader.Read(c,tx,"SELECT Id,Adi,ErpAmbarKodu FROM dbo.BayiClientTanimlari WITH(HOLDLOCK) ORDER BY Id",settings.CommandTimeoutSeconds,ct);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new{scope=Scope,company=menu.SirketNo,input.Types,input.Dealers,input.OnlyPending,input.FillEmpty,input.Service,snapshot,state}))));
    }
}
