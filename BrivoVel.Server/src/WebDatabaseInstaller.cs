/*
 * Creates and upgrades the web app's tables by running SQL scripts embedded in the assembly
 * against the system database or a company database. Fixed arrays choose the scripts: a system
 * list, a company list and a login subset, plus supplementary lists that only Scripts and
 * ApplyScripts can add. EnsureDatabase opens its own connection and transaction, takes an
 * exclusive application lock, runs the chosen list, may copy a configured map key into company
 * rows, then commits. On failure it rolls back and surfaces a WebDatabaseStartupException.
 * ApplyScripts instead works inside a caller's transaction and reports progress.
 */
using System.Runtime.ExceptionServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace BrivoVel.Server;

internal sealed class WebDatabaseInstaller(ErpDatabaseSettings settings, ILogger<WebDatabaseInstaller> logger, Microsoft.AspNetCore.Http.IHttpContextAccessor? accessor = null, Microsoft.Extensions.Configuration.IConfiguration? legacyConfiguration = null)
{
    /// <summary>
    /// Startup path: runs only the login scripts against the system database, with no company id.
    /// </summary>
    internal async Task Initialize(CancellationToken ct) => await EnsureDatabase(settings.SystemConnectionString, true, null, ct, true);

    /// <summary>
    /// Each name maps to the embedded resource Quantum.Database.&lt;name&gt;.sql, and array order
    /// is execution order. Several names also appear in LoginScripts, so a login-only run and a
    /// later full system run both execute them.
    /// </summary>
    private static readonly string[] SystemScripts =
    [
        "001-WebGridLayoutTablosu",
        "002-WebWidgetLayout",
        "003-MenuFavorites",
        "008-WebPreferences",
        "009-WebServerLicense",
        "010-WebLicenseSession",
        "011-WebLicenseInstallation",
        "012-WebSoapLicenseState",
        "013-WebLicenseRegistration",
        "014-WebCenterLicenseInstallation",
        "015-WebPivotLayout",
        "016-WebSessionLock",
        "020-WebSessionReplacement",
        "028-HksServiceAddresses",
        "030-GoogleMapCompanyKey",
        "034-WebLoginSecurity",
        "037-PostboxCompany",
        "038-SmartCompany",
        "042-BrasarelCompany",
        "048-MelratorVisionPlusCompany",
        "049-PelbetraParameters",
        "050-MaterialImageCompany",
        "051-CashLimit",
        "053-AutomaticUpdates" ];

    private static readonly string[] CompanyScripts =
    [
        "004-WebIncomingInvoiceResponse",
        "005-WebOutgoingInvoice",
        "006-WebReportLayout",
        "007-WebReportOutput",
        "017-WebOutgoingDispatch",
        "018-WebELedgerFile",
        "019-EarsivGelen",
        "025-WebExcelReportLibrary",
        "027-WebELedgerArchive",
        "029-WebCrmMeetingCompany",
        "039-TorlanorSyratoCollectionCompany",
        "040-TorvafenCompany",
        "041-MelroliaCompany",
        "044-WebStationShiftCompany",
        "045-WebProductionQuality",
        "046-WebStationBankReceiptLink",
        "047-WebStationImportVoucherLink",
        "052-BusinessHours",
        "054-MaterialGalleryDefinition" ];

    private static readonly string[] LoginScripts =
    [
        "009-WebServerLicense",
        "010-WebLicenseSession",
        "011-WebLicenseInstallation",
        "012-WebSoapLicenseState",
        "013-WebLicenseRegistration",
        "014-WebCenterLicenseInstallation",
        "016-WebSessionLock",
        "020-WebSessionReplacement",
        "034-WebLoginSecurity" ];

    /// <summary>
    /// Added only through Scripts when completeSchema is true; EnsureDatabase never reads the
    /// supplementary arrays.
    /// </summary>
    private static readonly string[] SystemSupplementary =
    [
        "022-TodoReminders",
        "023-WebCustomerConsoleLayout"
    ];

    private static readonly string[] CompanySupplementary =
    [
        "024-WebDocumentPrintLayout",
        "031-WebTedarikciGorusmeCompany",
        "032-ReportsPivotLayoutOndeger",
        "033-OnlineReconciliationErp",
        "036-WebCrmSupportCompany",
        "043-DalberaCompany",
        "CRM-PaymentScope"
    ];

    /// <summary>
    /// The conditional binds looser than Concat, so loginOnly returns the login list alone and
    /// ignores completeSchema. Otherwise, for example system with completeSchema, the result is the
    /// 24 system names followed by the 2 supplementary ones.
    /// </summary>
    internal static string[] Scripts(bool system, bool loginOnly = false, bool completeSchema = false) => (loginOnly
        ? LoginScripts
        : (system ? SystemScripts : CompanyScripts)
            .Concat(completeSchema ? (system ? SystemSupplementary : CompanySupplementary) : []))
            .ToArray();

    /// <summary>
    /// Uses the caller's connection and transaction and never commits or rolls back, so the caller
    /// owns both. Progress receives the completed count, the total and a message before and after
    /// each script: for three scripts it sees 0/3, 1/3, 1/3, 2/3, 2/3, 3/3.
    /// </summary>
    internal static async Task ApplyScripts(SqlConnection connection, SqlTransaction tx, bool system, int timeout, CancellationToken ct, bool loginOnly = false, bool completeSchema = false, Func<int, int, string, Task>? progress = null)
    {
        var scripts = Scripts(system, loginOnly, completeSchema);
        var completed = 0;
        foreach (var name in scripts)
        {
            if (progress is not null) await progress(completed, scripts.Length, name + " uygulanıyor…");
            // A missing resource stops the loop, leaving earlier scripts applied inside the
            // caller's uncommitted transaction.
            using var stream = typeof(WebDatabaseInstaller).Assembly.GetManifestResourceStream("Quantum.Database." + name + ".sql") ?? throw new InvalidOperationException("Bundled database script missing.");
            using var reader = new StreamReader(stream);
            await FirstInstallCatalog.Execute(connection, tx, await reader.ReadToEndAsync(ct), timeout, ct);
            completed++;
            if (progress is not null) await progress(completed, scripts.Length, name + " tamamlandı.");
        }
    }

    internal async Task EnsureDatabase(string connectionString, bool system, int? companyId, CancellationToken ct, bool loginOnly = false)
    {
        // Tags every log entry from this run; UserId is null when there is no current HTTP
        // request.
        using var scope = logger.BeginScope(new Dictionary<string,object?>{["Source"]="Web App",["UserId"]=accessor?.HttpContext?.User.FindFirst("erpUserId")?.Value,["CompanyId"]=companyId,["DatabaseScope"]=system ? "SystemDb" : "Company"});
        // Names the running step in the failure message. It stays connection while opening the
        // connection and taking the lock, and after the loop it keeps the last script's name,
        // which also covers the map key update and the commit.
        string? currentStep = "connection";
        try {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(ct);
            await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
            try
            {
                // Serialize installation with a transaction-owned SQL Server application lock.
                await using var lockCommand = new SqlCommand("SET XACT_ABORT ON; DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource=N'Web App:DatabaseInstallation',@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=30000; IF @result<0 THROW 51090,N'Web App schema lock unavailable',1;", connection, tx)
                { CommandTimeout = Math.Max(35, settings.CommandTimeoutSeconds) };
                // The transaction owns the lock, so commit or rollback releases it. The 30 second
                // lock wait sits under a command timeout of at least 35 seconds, so the lock
                // attempt ends before the command times out. A negative result raises error 51090.
                await lockCommand.ExecuteNonQueryAsync(ct);
                var completeSchemaRequested=false;
                // Checked before any script runs: the result is 1 only when the companies table
                // exists but lacks the map key column. The command is reused because it is already
                // bound to this connection and transaction.
                if(system&&!loginOnly){lockCommand.CommandText="SELECT CASE WHEN OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'GoogleHaritaWebAnahtari') IS NULL THEN 1 ELSE 0 END";completeSchemaRequested=Convert.ToInt32(await lockCommand.ExecuteScalarAsync(ct))==1;}
                // Iterates the base arrays directly, so no supplementary scripts run here even
                // when completeSchemaRequested is true.
                foreach (var name in loginOnly ? LoginScripts : system ? SystemScripts : CompanyScripts)
                {
                    currentStep = name;
                    await using var stream = typeof(WebDatabaseInstaller).Assembly.GetManifestResourceStream("Quantum.Database." + name + ".sql") ?? throw new InvalidOperationException("Bundled database script missing.");
                    using var reader = new StreamReader(stream);
                    await FirstInstallCatalog.Execute(connection, tx, await reader.ReadToEndAsync(ct), Math.Max(35, settings.CommandTimeoutSeconds), ct);
                }
                // Copies the legacy configured map key into rows that have none. The 500 limit
                // matches the NVarChar(500) parameter; a longer key is skipped with a warning and
                // a blank or missing one is skipped silently. Clearing the parameters leaves the
                // reused command with none.
                if(completeSchemaRequested){var key=legacyConfiguration?["Erp:Maps:BrowserApiKey"];if(!string.IsNullOrWhiteSpace(key)&&key.Length<=500){lockCommand.CommandText="UPDATE dbo.Sirketler SET GoogleHaritaWebAnahtari=@mapKey WHERE GoogleHaritaWebAnahtari IS NULL";lockCommand.Parameters.Add("@mapKey",System.Data.SqlDbType.NVarChar,500).Value=key;await lockCommand.ExecuteNonQueryAsync(ct);lockCommand.Parameters.Clear();}else if(key?.Length>500)logger.LogWarning("Web App: Eski harita anahtarı şirket alanına aktarılamadı; şirket tanımında açıkça düzenlenmelidir.");}
                await tx.CommitAsync(ct);
                logger.LogInformation("Web App: Veritabanı kurulum kontrolü tamamlandı.");
            }
            catch (Exception ex)
            {
                var dispatch = ExceptionDispatchInfo.Capture(ex);
                // Connection is null once the transaction has completed, so rollback is attempted
                // only while it can still run. CancellationToken.None stops an already cancelled
                // token from aborting the rollback.
                if(tx.Connection is not null)await tx.RollbackAsync(CancellationToken.None);
                // Rethrows with the original stack trace. The outer handler passes cancellation
                // through unchanged. It logs any other error with its step, type and SQL number,
                // then replaces it with a WebDatabaseStartupException whose message names the
                // database, step and SQL code and suggests checks depending on whether the step
                // was connection.
                dispatch.Throw();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch(Exception ex) { logger.LogError(ex,"Web App: Veritabanı kurulum kontrolü başarısız. Script={Script} ErrorType={ErrorType} SqlNumber={SqlNumber}",currentStep,ex.GetType().Name,(ex as SqlException)?.Number); var detail=ex is SqlException sql ? $" SQL hata kodu: {sql.Number}." : ""; var action=currentStep=="connection"?"SQL sunucusuna erişimi, SQL hizmetini ve bağlantı ayarını kontrol edin.":"SQL bağlantısını, CREATE TABLE / ALTER izinlerini ve sunucu kurulum logunu kontrol edin."; throw new WebDatabaseStartupException($"Web App: {(system?"SystemDb":"Şirket "+companyId)} veritabanı kurulumu tamamlanamadı ({currentStep}).{detail} {action}"); }
    }
}
/// <summary>
/// Carries only the composed message and attaches no inner exception, so error details remain in
/// the log.
/// </summary>
internal sealed class WebDatabaseStartupException(string safeMessage) : InvalidOperationException(safeMessage)
{
    internal void WriteStatus(string path)
    {
        // Overwrites the file at path with the message; a null or blank path writes nothing.
        if(!string.IsNullOrWhiteSpace(path))File.WriteAllText(path,Message);
    }
}
