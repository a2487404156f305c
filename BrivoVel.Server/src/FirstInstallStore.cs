/*
 * Prepares a database's first-time setup, completes it, and runs schema updates across the system
 * and company databases. At startup, Initialize works in one transaction after
 * FirstInstallCatalog.Lock. When the database has no user tables, it installs the schema, scripts,
 * a one-row WebFirstInstallation marker and an initial admin user; otherwise it only reconciles
 * the schema. It then stores in the shared pending flag whether that marker row is still open.
 * Status and Refresh read the flag, Complete runs only while it is set and clears it after commit,
 * and Update applies schema and scripts to every reachable database while publishing progress.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using BrivoVel.Application;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrivoVel.Server;

internal sealed class FirstInstallStore
{
    private ErpDatabaseSettings settings;
    private FirstInstallCatalog catalog;
    private ILogger<FirstInstallStore> logger;
    private IHttpContextAccessor? accessor;
    /// <summary>
    /// Holds 1 while first installation is still pending and 0 otherwise. It is read and written
    /// through Volatile so request threads see the value set by startup, Refresh or Complete
    /// without a lock.
    /// </summary>
    private int pending;
    public FirstInstallStore(ErpDatabaseSettings settings, FirstInstallCatalog catalog, ILogger<FirstInstallStore> logger, IHttpContextAccessor? accessor = null) { this.settings = settings; this.catalog = catalog; this.logger = logger; this.accessor = accessor; }
    internal bool Required { get { return Volatile.Read(in pending) == 1; } }
    /// <summary>
    /// SQL command timeout in seconds, never below 35: a setting of 30 gives 35, while 120 stays
    /// 120.
    /// </summary>
    private int Timeout { get { return Math.Max(35, settings.CommandTimeoutSeconds); } }
    /// <summary>
    /// The year is taken in the Europe/Istanbul time zone, not UTC. Just after local midnight on
    /// New Year, the result is already the new year while UTC is still in the old one.
    /// </summary>
    internal static int CurrentYear { get { return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").Year; } }

    /// <summary>
    /// Cancellation passes through unchanged. Any other failure is logged with its type name and
    /// SQL error number (null for non-SQL errors) and replaced by a WebDatabaseStartupException
    /// whose message includes the SQL code only for a SqlException.
    /// </summary>
    internal async Task Initialize(Func<string> initialPassword, CancellationToken ct)
    {
        try { await InitializeCore(initialPassword, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            logger.LogError("Web App: İlk kurulum hazırlanamadı. ErrorType={ErrorType} SqlNumber={SqlNumber}", ex.GetType().Name, (ex as SqlException)?.Number);
            throw new WebDatabaseStartupException("Web App: Giriş/ilk kurulum hazırlanamadı." + ((ex as SqlException) is { } sql ? $" SQL hata kodu: {sql.Number}." : "") + " SQL bağlantısını ve oluşturma/değiştirme izinlerini kontrol edin.");
        }
    }
    private async Task InitializeCore(Func<string> initialPassword, CancellationToken ct)
    {
        await using var connection = await FirstInstallCatalog.OpenDatabase(settings.SystemConnectionString, Timeout, ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        // The lock is taken inside the transaction before tables are counted, so the emptiness
        // check and the install that follows both run after it.
        await FirstInstallCatalog.Lock(connection, transaction, Timeout, ct);
        // Only user-created tables count (is_ms_shipped=0), so a database with even one user table
        // takes the else branch and no admin user is created.
        bool empty = await FirstInstallCatalog.Scalar(connection, transaction, "SELECT COUNT(*) FROM sys.tables WHERE is_ms_shipped=0", Timeout, ct) == 0;
        if (empty)
        {
            await catalog.EnsureSchema(connection, transaction, Timeout, ct);
            await WebDatabaseInstaller.ApplyScripts(connection, transaction, true, Timeout, ct);
            // CHECK(Id=1) limits the marker table to a single row. A NULL CompletedAt is what
            // later marks setup as required.
            await FirstInstallCatalog.Execute(connection, transaction, "CREATE TABLE dbo.WebFirstInstallation(Id int NOT NULL PRIMARY KEY CHECK(Id=1),CompanyId int NULL,CreatedAt datetime2 NOT NULL,CompletedAt datetime2 NULL,Source nvarchar(20) NOT NULL);INSERT dbo.WebFirstInstallation VALUES(1,NULL,SYSUTCDATETIME(),NULL,N'Web App');", Timeout, ct);
            // initialPassword is invoked only here, so it is evaluated only for a new database.
            // The returned user ID links the audit entry below to this account.
            int user = await SqlRecordWriter.Write(connection, transaction, "Kullanicilar", "ID", 0, new Dictionary<string, object?> { ["KullaniciAdi"] = "Allevik", ["AdiSoyadi"] = "ALLEVIK YAZILIM", ["AdminYetki"] = true, ["FormFiltreleriSakla"] = true, ["ParolaKey"] = initialPassword(), ["Not1"] = "İlk kurulumda oluşturulan kullanıcı · Web App" }, Timeout, ct);
            await WriteAudit(connection, transaction, user, "Allevik", "", 0, "İlk kurulum yönetici hesabı oluşturuldu.", ct);
        }
        else
        {
            // On an existing database, only the number of warnings is logged and startup
            // continues; the warning texts are dropped here.
            string[] warnings = await catalog.EnsureSchema(connection, transaction, Timeout, ct, true);
            if(warnings.Length>0) logger.LogWarning("Web App: Giriş şemasında otomatik dönüştürülmeyen alanlar var. Count={Count}", warnings.Length);
        }
        // The && short-circuits, so the marker table is queried only when it exists; querying an
        // absent table would raise an invalid object error. A database created outside this path
        // has no marker, so required is false.
        bool required = await FirstInstallCatalog.Scalar(connection, transaction, "SELECT COUNT(*) FROM sys.tables WHERE object_id=OBJECT_ID(N'dbo.WebFirstInstallation')", Timeout, ct) > 0 && await FirstInstallCatalog.Scalar(connection, transaction, "SELECT COUNT(*) FROM dbo.WebFirstInstallation WHERE Id=1 AND CompletedAt IS NULL", Timeout, ct) > 0;
        await transaction.CommitAsync(ct);
        // The flag is written only after commit, so it never reflects a rolled-back transaction.
        Volatile.Write(ref pending, required ? 1 : 0);
        logger.LogInformation("Web App: İlk kurulum başlangıcı tamamlandı. NewDatabase={NewDatabase} SetupRequired={SetupRequired}", empty, required);
    }

    /// <summary>
    /// Combines the live Required flag and catalog design data with fixed default values: company
    /// 001, the current Istanbul year, and branch and warehouse 0 named Merkez.
    /// </summary>
    internal object Status() => new { Required, CompanyCode = "001", Year = CurrentYear, CompanyName = "Yeni Şirket", Title = "", BranchCode = "0", BranchName = "Merkez", WarehouseCode = "0", WarehouseName = "Merkez", DesignCount = catalog.Data.Designs.Length, MissingDesigns = catalog.Data.MissingDesigns.Select(x => x.MissingLabel).ToArray() };
    internal async Task Refresh(CancellationToken ct)
    {
        // Refresh can only clear the flag, never set it. Once the flag is 0, it returns without
        // touching the database.
        if (!Required) return;
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        int pendingCount = await FirstInstallCatalog.Scalar(connection, null, "SELECT COUNT(*) FROM dbo.WebFirstInstallation WHERE Id=1 AND CompletedAt IS NULL", Timeout, ct);
        if (pendingCount == 0) Volatile.Write(ref pending, 0);
    }
    /// <summary>
    /// Keeps the server and credentials of the system connection string and swaps the catalog only
    /// when SharedBusinessDatabase is non-blank. Otherwise business tables live in the system
    /// database.
    /// </summary>
    private string BusinessConnection { get { var b = new SqlConnectionStringBuilder(settings.SystemConnectionString); if (!string.IsNullOrWhiteSpace(settings.SharedBusinessDatabase)) b.InitialCatalog = settings.SharedBusinessDatabase; return b.ConnectionString; } }

    internal async Task<object> Complete(FirstCompanyDefinition input, ErpIdentity user, CompanyDefinitionCatalog fields, CancellationToken ct)
    {
        // The 409 code travels with the exception to the caller.
        if (!Required) throw new CardRuleException("İlk kurulum zaten tamamlandı.", 409);
        // The business database gets its schema and scripts in a separate transaction that commits
        // before the system transaction opens. A later failure below therefore does not undo this
        // step. Any schema warning aborts setup and reports the first one.
        await using(var business=await FirstInstallCatalog.OpenDatabase(BusinessConnection,Timeout,ct)){await using var businessTransaction=(SqlTransaction)await business.BeginTransactionAsync(ct);await FirstInstallCatalog.Lock(business,businessTransaction,Timeout,ct);string[] schemaWarnings=await catalog.EnsureSchema(business,businessTransaction,Timeout,ct);if(schemaWarnings.Length>0)throw new CardRuleException("Şirket şeması için özel güncelleme gerekiyor: "+schemaWarnings[0],409);await WebDatabaseInstaller.ApplyScripts(business,businessTransaction,false,Timeout,ct);await businessTransaction.CommitAsync(ct);}
        await using var c = new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);
        // Two callers can both pass the Required check. With a serializable transaction plus the
        // lock and the UPDLOCK/HOLDLOCK read below, only the first finds one open marker row; the
        // second then finds none and gets 409.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        await FirstInstallCatalog.Lock(c, t, Timeout, ct);
        int pendingRows = await FirstInstallCatalog.Scalar(c, t, "SELECT COUNT(*) FROM dbo.WebFirstInstallation WITH(UPDLOCK,HOLDLOCK) WHERE Id=1 AND CompletedAt IS NULL", Timeout, ct);
        if (pendingRows != 1) throw new CardRuleException("İlk kurulum başka bir işlemde tamamlandı.", 409);
        // Setup is refused when any company row already exists, even if the marker row is still
        // open.
        int existingCompanies = await FirstInstallCatalog.Scalar(c, t, "SELECT COUNT(*) FROM dbo.Sirketler WITH(UPDLOCK,HOLDLOCK)", Timeout, ct);
        if (existingCompanies > 0) throw new CardRuleException("Şirket kaydı zaten var; ilk kurulum mevcut şirketlerin üzerine uygulanamaz.", 409);
        var schema = await SqlRecordSchema.Read(c, t, "Sirketler", Timeout, ct);
        var values = new Dictionary<string, object?>();
        // Values start from the catalog's field defaults, limited to non-secret fields that exist
        // as Sirketler columns. Boolean defaults are copied, string defaults are copied except
        // "year-start", and other JSON kinds are skipped. The assignments below then overwrite
        // them with input and fixed values.
        foreach (var field in fields.Fields.Where(x => !x.Secret && schema.Any(s => Convert.ToString(s["name"]) == x.Key)))
        {
            if (field.Default.ValueKind is JsonValueKind.False or JsonValueKind.True) values[field.Key] = field.Default.GetBoolean();
            else if (field.Default.ValueKind == JsonValueKind.String && field.Default.GetString() != "year-start") values[field.Key] = field.Default.GetString();
        }
        // Text input is trimmed, and a null Title, TaxNumber or TaxOffice becomes an empty string.
        values["SirketKodu"] = input.Code.Trim(); values["Yıl"] = input.Year; values["Adi"] = input.Name.Trim(); values["TicariUnvani"] = input.Title?.Trim() ?? "";
        values["DovizTuru"] = 1; values["EntegratorTuru"] = 0; values["SirketTuru"] = 0; values["VNo"] = input.TaxNumber?.Trim() ?? ""; values["Vdairesi"] = input.TaxOffice?.Trim() ?? ""; values["DatabaseAyri"] = false;
        // Both validations run before any insert, so a rejected definition writes nothing in this
        // transaction.
        SqlRecordSchema.Validate(schema, values, true); CompanyDefinitionRules.Validate(values, 0);
        // The int result is used as the company ID in the marker row, the audit entry and the
        // response.
        int company = await SqlRecordWriter.Write(c, t, "Sirketler", "ID", 0, values, Timeout, ct);
        string code = input.Code.Trim();
        await SqlRecordWriter.Write(c, t, "Bolumler", "ID", 0, new Dictionary<string, object?> { ["SirketKodu"] = code, ["BolumKodu"] = "0", ["Adi"] = "Merkez", ["Aciklama"] = "Merkez" }, Timeout, ct);
        // Tables prefixed with this three-part name live in the business database but are written
        // through the system connection and transaction. This works because BusinessConnection
        // changes only the catalog, not the server.
        string businessDatabase = new SqlConnectionStringBuilder(BusinessConnection).InitialCatalog; string prefix = FirstInstallCatalog.Q(businessDatabase) + ".dbo.";
        // Builds an INSERT from the row's keys, quoting each with Q and binding values as @p0,
        // @p1, … in the same dictionary order; null becomes DBNull. For example, keys SirketKodu
        // and AmbarKodu produce (SirketKodu,AmbarKodu) VALUES(@p0,@p1).
        async Task InsertSpecialized(string table, Dictionary<string, object?> row) { await using var command = new SqlCommand("INSERT " + prefix + FirstInstallCatalog.Q(table) + "(" + string.Join(',', row.Keys.Select(FirstInstallCatalog.Q)) + ") VALUES(" + string.Join(',', row.Keys.Select((_, i) => "@p" + i)) + ")", c, t) { CommandTimeout = Timeout }; int i = 0; foreach (object? value in row.Values) command.Parameters.AddWithValue("@p" + i++, value ?? DBNull.Value); await command.ExecuteNonQueryAsync(ct); }
        await InsertSpecialized("MalzemeAmbarlari", new Dictionary<string, object?> { ["SirketKodu"] = code, ["AmbarKodu"] = "0", ["Adi"] = "Merkez", ["RehberSira"] = 1 });
        // Currency rows get no company code and are inserted only when their DovizTuru is absent.
        // The lock hints keep that absence check held until commit.
        foreach (var row in catalog.Data.Currencies) { var values2=FirstInstallCatalog.Values(row); await using var check=new SqlCommand("SELECT COUNT(*) FROM "+prefix+"Dovizturleri WITH(UPDLOCK,HOLDLOCK) WHERE DovizTuru=@code",c,t){CommandTimeout=Timeout};check.Parameters.AddWithValue("@code",values2["DovizTuru"]); if(Convert.ToInt32(await check.ExecuteScalarAsync(ct))==0) await InsertSpecialized("Dovizturleri",values2);}
        // Number templates are stamped with the new company code and always inserted.
        foreach (var row in catalog.Data.Numbers) { var values2=FirstInstallCatalog.Values(row); values2["SirketKodu"]=code; await InsertSpecialized("NumaraSablonu",values2); }
        // Each design file is read fully into memory and stored as the Report bytes of one
        // ReportsLayout row.
        foreach (var design in catalog.Data.Designs) { await using var stream = FirstInstallCatalog.Open(design.File); using var memory = new MemoryStream(); await stream.CopyToAsync(memory, ct); await InsertSpecialized("ReportsLayout", new() { ["SirketNo"] = code, ["Modul"] = design.Module, ["Tur"] = design.Kind, ["Adi"] = design.Name, ["Report"] = memory.ToArray(), ["KayitTarihi"] = DateTime.Now, ["KopyaSayisi"] = 1 }); }
        int webDesignCount = 0;
        foreach (var (mode, bytes) in FirstInstallWebDesigns.Read())
        {
            // OUTPUT INSERTED.Id returns the new layout's ID so the audit row below can reference
            // it.
            await using var command = new SqlCommand("INSERT " + prefix + "WebReportLayout(SirketKodu,Modul,Tur,Adi,KopyaSayisi,LayoutXml,CreatedAt,UpdatedAt,Actor,UserId) OUTPUT INSERTED.Id VALUES(@company,@module,@type,@name,1,@layout,SYSUTCDATETIME(),SYSUTCDATETIME(),@actor,@user)", c, t) { CommandTimeout = Timeout };
            // A size of -1 types the layout parameter as varbinary(max).
            command.Parameters.AddWithValue("@company", code); command.Parameters.AddWithValue("@module", mode.Module); command.Parameters.AddWithValue("@type", mode.Type); command.Parameters.AddWithValue("@name", mode.Title + " (Web App Standart)"); command.Parameters.Add("@layout", System.Data.SqlDbType.VarBinary, -1).Value = bytes; command.Parameters.AddWithValue("@actor", WebAppAudit.UserLabel(user.DisplayName)); command.Parameters.AddWithValue("@user", user.Id);
            int layoutId = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
            await InsertSpecialized("WebReportLayoutAudit", new() { ["SirketKodu"] = code, ["UserId"] = user.Id, ["Actor"] = WebAppAudit.UserLabel(user.DisplayName), ["Source"] = "Web App", ["LayoutId"] = layoutId, ["Operation"] = "FirstInstall", ["CreatedAt"] = DateTime.UtcNow });
            webDesignCount++;
        }
        // The user's active company and branch 0 and the marker row's completion are written in
        // the same transaction. If the commit fails, the row stays open and setup can run again.
        await using (var state = new SqlCommand("UPDATE dbo.Kullanicilar SET AktifSirket=@code,AktifBolum=N'0' WHERE ID=@user;UPDATE dbo.WebFirstInstallation SET CompanyId=@company,CompletedAt=SYSUTCDATETIME() WHERE Id=1;", c, t) { CommandTimeout = Timeout }) { state.Parameters.AddWithValue("@code", code); state.Parameters.AddWithValue("@user", user.Id); state.Parameters.AddWithValue("@company", company); await state.ExecuteNonQueryAsync(ct); }
        await WriteAudit(c, t, user.Id, user.DisplayName, code, company, "İlk şirket, bölüm 0 Merkez, ambar 0 Merkez, standart dövizler, numara şablonları ve mevcut standart dizaynlar oluşturuldu.", ct);
        // The flag is cleared only after a successful commit.
        await t.CommitAsync(ct); Volatile.Write(ref pending, 0);
        // When an HTTP context is available, the new company ID is left in the request items under
        // WebLoginCompany.
        if (accessor?.HttpContext is { } httpContext) httpContext.Items["WebLoginCompany"] = company;
        return new{CompanyId=company,CompanyCode=code,GroupDesignCount=catalog.Data.Designs.Length,WebDesignCount=webDesignCount,MissingDesigns=catalog.Data.MissingDesigns.Select(x=>x.MissingLabel).ToArray(),Message="İlk kurulum tamamlandı. Normal giriş yapabilirsiniz."};
    }
    /// <summary>
    /// Writes one Log row per call. The initial admin entry passes an empty company code and record
    /// 0.
    /// </summary>
    private async Task WriteAudit(SqlConnection c, SqlTransaction t, int user, string name, string company, int record, string detail, CancellationToken ct)
    { await SqlRecordWriter.Write(c, t, "Log", "Id", 0, new Dictionary<string, object?> { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · İlk Kurulum", ["Details"] = detail, ["KullaniciId"] = user, ["KullaniciAdiSoyadi"] = WebAppAudit.UserLabel(name), ["SirketKodu"] = company, ["KayitId"] = record, ["Ekleme"] = true }, Timeout, ct); }

    internal async Task<object> Update(ErpIdentity user, SqlCompanyCatalog companies, CancellationToken ct, Func<DatabaseUpdateProgress, Task>? progress = null)
    {
        var results = new List<object>();
        using var scope = logger.BeginScope(new Dictionary<string, object?> { ["Source"] = "Web App", ["UserId"] = user.Id });
        // Does nothing when no progress callback is supplied.
        async Task Publish(string message, int completed, int total, string level = "info")
        {
            if (progress != null) await progress(new DatabaseUpdateProgress(message, completed, total, level));
        }
        await Publish("Güncellenecek veritabanları belirleniyor…", 0, 0);
        // The system database always comes first and is the only primary target.
        var targets = new List<(string Connection, string Scope, bool Primary)> { (settings.SystemConnectionString, "SystemDb", true) };
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var company in await companies.ListAsync(ct))
        {
            var resolved = await companies.ResolveAsync(company.Id, ct);
            var builder = new SqlConnectionStringBuilder(resolved.ConnectionString);
            // Targets are keyed by server and database, compared case-insensitively, so companies
            // sharing one database are updated once.
            var key = builder.DataSource + "\n" + builder.InitialCatalog;
            if (visited.Add(key)) targets.Add((resolved.ConnectionString, $"Şirket {company.Id} ({company.Code})", false));
        }
        var failures = new List<object>();
        var reachable = new List<(string Connection, string Scope, bool Primary)>();
        foreach (var target in targets)
        {
            string database = new SqlConnectionStringBuilder(target.Connection).InitialCatalog;
            string label = target.Scope + " · " + database;
            await Publish(label + ": erişim kontrol ediliyor…", 0, 0);
            try
            {
                await using var probe = new SqlConnection(target.Connection);
                await probe.OpenAsync(ct);
                reachable.Add(target);
                await Publish(label + ": erişim doğrulandı.", 0, 0);
            }
            catch (SqlException ex)
            {
                // An unreachable primary aborts the whole update before any database is changed.
                // An unreachable company database is recorded in failures and skipped.
                if (target.Primary) throw new DatabaseUpdateException(DatabaseUpdateErrors.Message(ex.Number, label), ex.Number);
                string message = DatabaseUpdateErrors.Message(ex.Number, label);
                failures.Add(new { Scope = target.Scope, Database = database, SqlNumber = ex.Number, Message = message });
                WebAppAudit.RecordFailure(ex);
                await Publish(message + " Diğer veritabanları işlenecek.", 0, 0, "error");
                logger.LogWarning("Web App: Şirket veritabanına erişilemedi; diğerlerine devam ediliyor. Scope={DatabaseScope} UserId={UserId} SqlNumber={SqlNumber}", target.Scope, user.Id, ex.Number);
            }
        }
        int schemaUnits = catalog.Data.Tables.Length + 1;
        // Each reachable database counts 1 step for opening, schemaUnits for the schema, one per
        // script, and 1 for commit. With 10 tables and 4 scripts, that is 11+4+2 = 17, which
        // matches the increments in the loop below.
        int total = reachable.Sum(x => schemaUnits + WebDatabaseInstaller.Scripts(x.Primary, false, true).Length + 2);
        int completed = 0;
        await Publish($"Erişilebilir {reachable.Count} veritabanı için güncelleme adımları hazırlandı. Erişilemeyen: {failures.Count}. Yüzde erişilebilir veritabanlarının iş planını gösterir.", 0, total, failures.Count > 0 ? "warning" : "info");
        foreach (var target in reachable)
        {
            string database = new SqlConnectionStringBuilder(target.Connection).InitialCatalog;
            string label = target.Scope + " · " + database;
            try
            {
                await Publish(label + ": bağlantı açılıyor…", completed, total);
                await using var c = new SqlConnection(target.Connection);
                await c.OpenAsync(ct);
                await using var t = (SqlTransaction)await c.BeginTransactionAsync(ct);
                await FirstInstallCatalog.Lock(c, t, Timeout, ct);
                // Schema progress is reported from just after the open step, so callback step
                // counts are offset by the work already done.
                int offset = ++completed;
                string[] differences = await catalog.EnsureSchema(c, t, Timeout, ct, false, (done, _, message) => Publish(label + ": " + message, offset + done, total));
                completed += schemaUnits;
                offset = completed;
                await WebDatabaseInstaller.ApplyScripts(c, t, target.Primary, Timeout, ct, false,true, (done, _, message) => Publish(label + ": " + message, offset + done, total));
                completed += WebDatabaseInstaller.Scripts(target.Primary,false, true).Length;
                await Publish(label + ": değişiklikler onaylanıyor…", completed, total);
                await t.CommitAsync(ct);
                completed++;
                results.Add(new { Scope = target.Scope, Differences = differences });
                await Publish(label + ": veritabanı güncellemesi tamamlandı.", completed, total, "success");
                foreach (string difference in differences) await Publish(target.Scope+": "+difference, completed, total, "warning");
                logger.LogInformation("Web App: Veritabanı güncellendi. Scope={DatabaseScope} UserId={UserId}", target.Scope, user.Id);
            }
            catch (SqlException ex)
            {
                WebAppAudit.RecordFailure(ex);
                logger.LogWarning("Web App: Veritabanı güncellemesi durdu. Scope={DatabaseScope} UserId={UserId} SqlNumber={SqlNumber}", target.Scope, user.Id, ex.Number);
                throw new DatabaseUpdateException(DatabaseUpdateErrors.Message(ex.Number, label), ex.Number);
            }
        }
        // Success is false whenever any company database was unreachable, even though every
        // reachable one was updated.
        return new
        {
            Success = failures.Count == 0,
            Message = failures.Count == 0
                ? "Veritabanı güncellemesi tamamlandı. Özel güncelleme gerektiren alanları sonuç listesinden kontrol edin."
                : "Veritabanı güncellemesi kısmen tamamlandı. Erişilemeyen veritabanları güncellenmedi; hata listesini kontrol edin.",
            Results = results,
            Failures = failures
        };
    }
}
