/*
 * Serves the web requests of a job-to-quote feature. It authorizes the active ERP user and
 * company, reads lookup lists from the company database, loads jobs from an external database
 * described in the legacy settings file, and hands quote and file work to LantekNewStore. Each
 * request method starts with DemandNewLantek, which builds a BankContext. Several operations also
 * pass NewLantekReauthorize as a callback so that access is checked again against a hash of that
 * context. A loaded job goes out with a data-protected ticket holding the job, a hash of its
 * content and a hash of the connection settings, and image and create calls reject the ticket if
 * either hash has changed.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using ExcelDataReader;
using BrivoVel.Application;
using BrivoVel.Contracts;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ImageMagick;

namespace BrivoVel.Server;

/// <summary>
/// Depends on FormMenu for the active user, company and department, and for opening both the
/// company connection and the system connection.
/// </summary>
internal sealed class LantekNewService
{
    /// <summary>
    /// Program key passed to each CustomerPermission and CustomersAsync call, so permission and
    /// customer-access lookups are scoped to this one program entry.
    /// </summary>
    private const string NewLantekProgram = "5-5-6";
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration conf;
    private readonly IDataProtectionProvider protection;

    private readonly Microsoft.Extensions.Logging.ILogger<LantekNewService> logger;

    public LantekNewService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, IDataProtectionProvider protection, Microsoft.Extensions.Logging.ILogger<LantekNewService> logger)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        conf = configuration;
        this.protection = protection;
        this.logger = logger;
    }

    /// <summary>
    /// Authorization runs before the 100-character limit is checked. The query returns at most 100
    /// payment types of the current company, ordered by code then ID. An empty search matches every
    /// row. Otherwise a row matches when the search text occurs in code + " " + description; ISNULL
    /// keeps a null column from turning the whole concatenation into null, so search "12" still
    /// matches code "A12" whose description is null.
    /// </summary>
    internal async Task<object> Payments(string search, CancellationToken ct)
    {
        var context = await DemandNewLantek("Oku", ct);
        if (search.Length > 100)
        {
            throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        }

        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var items = await Read(db, null,
                                     "SELECT TOP(100) ID id,OdemeKodu code,Aciklama name FROM dbo.OdemeTipleri WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,ISNULL(OdemeKodu,'')+' '+ISNULL(Aciklama,''))>0) ORDER BY OdemeKodu,ID",
                                     ct,
                                     ("@company", context.Company),
                                     ("@search", search));
        return new
        {
            Items = items
        };
    }

    /// <summary>
    /// A department over 100 characters, or one outside a restricted user's departments, is refused
    /// as access denied rather than as bad input. Only numbering entries whose Mode is "dynamic"
    /// are returned.
    /// </summary>
    internal async Task<object> Numbers(string department, CancellationToken ct)
    {
        var context = await DemandNewLantek("Oku", ct);
        if (department.Length > 100 ||
            !context.Access.Unrestricted && !context.Access.Departments.Contains(department))
        {
            throw new ErpAccessDeniedException();
        }

        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var numbers = await ErpNumbering.Read(db, null, new ErpNumberScope(context.Company, context.UserId, department, 21, 12), ct);
        return new
        {
            Items = numbers.Where(n => n.Mode == "dynamic")
        };
    }

    /// <summary>
    /// The SQL has no TOP, so all matching rows are loaded and filtered in memory. Take(100)
    /// therefore counts only rows that pass Allowed and the active-only option. Aktif DESC puts
    /// active materials first.
    /// </summary>
    internal async Task<object> Materials(string search, CancellationToken ct)
    {
        var context = await DemandNewLantek("Oku", ct);
        if (search.Length > 100) { throw new ArgumentException("Arama en fazla 100 karakter olabilir."); }
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var opts = await ErpUserCompanyOptionsReader.Read(system, context.UserId, context.CompanyId, settings.CommandTimeoutSeconds, ct);
        const string sql = "SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND Turu=4 AND (@search='' OR CHARINDEX(@search,ISNULL(Kodu,'')+' '+ISNULL(Adi,''))>0) ORDER BY Aktif DESC,Adi,MalzemeId";
        var rows = await Read(db, null, sql, ct, ("@company", context.Company), ("@search", search));
        // When the company option BelgeYeniGiristeKullanimDisiMalzemelerGelmesin is boxed true, a
        // row is kept only if Aktif is boxed true, so a null Aktif drops the row. SaleMargin is
        // TevfikatSatisPay / TevfikatSatisPayda only when the denominator is positive and the
        // numerator non-zero. Values 2 and 10 give 0.2; values 3 and 0 give 0.
        return new
        {
            Items = rows.Where(r => Allowed(r, context.Access) && (opts.Company.GetValueOrDefault("BelgeYeniGiristeKullanimDisiMalzemelerGelmesin") is not true || r.GetValueOrDefault("Aktif") is true)).Take(100).Select(r => new
                              {
                                  Id = Int(r, "MalzemeId"),
                                  Code = Text(r, "Kodu"),
                                  Name = Text(r, "Adi"),
                                  Unit = Text(r, "Brm1"),
                                  Category = Text(r, "Kategorikodu"),
                                  SubCategory = Text(r, "AltKategorikodu"),
                                  Brand = Text(r, "Marka"),
                                  Vat = Num(r, "Kdv"),
                                  SaleMargin = Num(r, "TevfikatSatisPayda") > 0 && Num(r, "TevfikatSatisPay") != 0 ? Num(r, "TevfikatSatisPay") / Num(r, "TevfikatSatisPayda") : 0
                              })
        };
    }

    /// <summary>
    /// Picks the permission from the input. No input means listing and needs "Oku". An action
    /// ending in "-delete", for example "photo-delete", needs "Cikar". Any other action needs
    /// "Duzenle". Changes get a reauthorize callback that uses the same operation.
    /// </summary>
    internal async Task<object> LantekNewFiles(int id, LantekNewFile? input, CancellationToken ct)
    {
        var op = input == null ? "Oku" : input.Action.EndsWith("-delete") ? "Cikar" : "Duzenle";
        var context = await DemandNewLantek(op, ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = NewLantekStore(db, context);
        return input == null ? await store.Files(id, ct) : await store.ChangeFile(id, input, t => NewLantekReauthorize(context, op, t), ct);
    }

    /// <summary>
    /// Needs only "Oku"; the store resolves the file and the image flag against the current
    /// context.
    /// </summary>
    internal async Task<(byte[] Bytes, string Extension, string Name)> LantekNewDownload(int id, int file, bool image, CancellationToken ct)
    {
        var context = await DemandNewLantek("Oku", ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await NewLantekStore(db, context).Download(id, file, image, ct);
    }

    /// <summary>
    /// Price access is checked before connecting, so a user whose price fields are closed cannot
    /// open a quote even with "Oku".
    /// </summary>
    internal async Task<object> LantekNewOpenQuote(int id, CancellationToken ct)
    {
        var context = await DemandNewLantek("Oku", ct);
        await NewLantekPriceAccess(context, ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await NewLantekStore(db, context).Open(id, ct);
    }

    /// <summary>
    /// Admins always pass. Other users are denied only when the user option
    /// DigerYetkiFiyatTutarsalAlanlarKapali is boxed true; a missing or false option passes. The
    /// options are read on a system connection that is disposed when the method returns.
    /// </summary>
    private async Task NewLantekPriceAccess(BankContext context, CancellationToken ct)
    {
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var opts = await ErpUserCompanyOptionsReader.Read(system, context.UserId, context.CompanyId, settings.CommandTimeoutSeconds, ct);
        if (!menu.AktifKullanici.Admin &&
            opts.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// Company options are read once. From them the project-code-required flag, TevkifatSiniri
    /// (9900 when the option is missing or not a decimal) and the inactive-material flag are passed
    /// to the store.
    /// </summary>
    internal async Task<object> LantekNewSaveQuote(int id, LantekNewEdit input, CancellationToken ct)
    {
        var context = await DemandNewLantek("Duzenle", ct);
        await NewLantekPriceAccess(context, ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, context.UserId, context.CompanyId, settings.CommandTimeoutSeconds, ct);
        return await NewLantekStore(db, context).Save(id, input,
            options.Company.GetValueOrDefault("AlislardaProjeKoduZorunlu") is true,
            options.Company.GetValueOrDefault("TevkifatSiniri") is decimal limit ? limit : 9900,
            async t =>
            {
                // Runs with the store's token. It repeats the permission and price checks, then
                // reloads the options and compares the three keys with the values read at the
                // start. Any difference ends the save with 409, so the save does not proceed under
                // rules other than those the store was given.
                await NewLantekReauthorize(context, "Duzenle", t);
                await NewLantekPriceAccess(context, t);
                // Reuses the outer system connection. It is still open because its await using
                // scope ends only after Save completes.
                var now = await ErpUserCompanyOptionsReader.Read(system, context.UserId, context.CompanyId, settings.CommandTimeoutSeconds, t);
                foreach (var key in new[] { "AlislardaProjeKoduZorunlu", "TevkifatSiniri", "BelgeYeniGiristeKullanimDisiMalzemelerGelmesin" })
                {
                    if (!object.Equals(now.Company.GetValueOrDefault(key), options.Company.GetValueOrDefault(key)))
                    {
                        throw new CardRuleException("Şirket kayıt seçenekleri değişti; teklifi yeniden açın.", 409);
                    }
                }
            }, ct, options.Company.GetValueOrDefault("BelgeYeniGiristeKullanimDisiMalzemelerGelmesin") is true);
    }

    /// <summary>
    /// Validates the ticket, then checks that the connection settings and the reloaded job still
    /// hash to the ticket's stamps before touching any file.
    /// </summary>
    internal async Task<(byte[] Data, string Name)> LantekNewImage(LantekNewImage input, CancellationToken ct)
    {
        await DemandNewLantek("Oku", ct);
        var ticket = NewLantekTicket(input.Ticket);
        var ini = await Ini(ct);
        if (NewLantekConnectionStamp(ini) != ticket.Settings)
        {
            throw new CardRuleException("Lantek tanımı değişti; işi yeniden yükleyin.", 409);
        }
        await using var c = LantekConnection.OpenDefinition(ini, LantekLibrary);
        await c.OpenAsync(ct);
        var a = await LantekNewSourceStore.Job(c, ticket.Job, settings.CommandTimeoutSeconds, ct);
        if (NewLantekStamp(a) != ticket.Stamp)
        {
            throw new CardRuleException("Lantek işi değişti; yeniden yükleyin.", 409);
        }
        // A part id absent from the job is treated as access denied. Duplicate ids would make
        // SingleOrDefault throw InvalidOperationException.
        var r = a.Parts.SingleOrDefault(r => Int(r, "id") == input.Part) ?? throw new ErpAccessDeniedException();
        var p = Text(r, "Image");
        // A relative path is resolved against LegacyDirectory. An empty path stays empty and fails
        // the next check with 404.
        if (p != "" && !Path.IsPathFullyQualified(p)) { p = Path.GetFullPath(p, LegacyDirectory); }
        if (!Path.IsPathFullyQualified(p) || !File.Exists(p)) { throw new CardRuleException("Resim verisi yok veya ERP resim yolu sunucudan erişilemiyor.", 404); }
        // Files over 16,000,000 bytes are refused with 409 before any bytes are read.
        if (new FileInfo(p).Length > 16000000) { throw new CardRuleException("Resim önizleme boyutu sınırı aşıldı.", 409); }
        var bytes = await File.ReadAllBytesAsync(p, ct);
        var (format, type) = ErpRasterImage.Identify(bytes);
        using var image = ErpRasterImage.Open(bytes);
        // TIFF is re-encoded as PNG. Any other format is returned as the original bytes, named by
        // the type that Identify reports.
        return (format is MagickFormat.Tiff ? image.ToByteArray(MagickFormat.Png) : bytes, type);
    }

    /// <summary>
    /// The purpose string is fixed. Tickets from LoadJob unprotect only through a protector with
    /// the same purpose, so changing it invalidates every outstanding ticket.
    /// </summary>
    private Microsoft.AspNetCore.DataProtection.IDataProtector NewLantekProtector => protection.CreateProtector("Quantum.LantekNew.v1");
    /// <summary>
    /// Refuses with 409 when the ERP is not configured or Platform:ForceDemo is true. "Oku" is
    /// always required. Any other operation is required on top, so "Cikar" needs both "Oku" and
    /// "Cikar". The returned context carries the company number and id, the user, and the customer
    /// access from CustomersAsync.
    /// </summary>
    private async Task<BankContext> DemandNewLantek(string operation, CancellationToken ct)
    {
        if (!settings.Configured || conf.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Lantek için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(user, "Oku", ct, NewLantekProgram) ||
            operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, NewLantekProgram))
        {
            throw new ErpAccessDeniedException();
        }
        return new BankContext(
            menu.SirketNo,
            menu.AktifSirket.Id,
            user.Id,
            user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo, ct, NewLantekProgram));
    }

    /// <summary>
    /// Repeats the full check, then compares SHA-256 hashes of the serialized contexts. A changed
    /// company, display name or access list is denied even when the operation permission still
    /// holds.
    /// </summary>
    private async Task NewLantekReauthorize(BankContext expected, string operation, CancellationToken ct)
    {
        var current = await DemandNewLantek(operation, ct);
        if (Hash(current) != Hash(expected))
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// The store shares the caller's connection; the caller opens and disposes it.
    /// </summary>
    private LantekNewStore NewLantekStore(SqlConnection c, BankContext context) => new(
        c,
        context,
        settings.CommandTimeoutSeconds,
        NewLantekProtector);

    /// <summary>
    /// Hashes the five raw, still-encrypted values in a fixed order. IsFiyatBcm is not included, so
    /// changing only the price precision leaves tickets valid.
    /// </summary>
    private static string NewLantekConnectionStamp(OrderImportIni ini) => Hash(new[]
    {
        "ad",
        "veritaban",
        "kulad",
        "sifre",
        "ontanimlikod"
    }.Select(k => ini.Get("DisProgramsqlLantek", k)));

    /// <summary>
    /// Each row is serialized to JSON and the strings are sorted ordinally, so the order of rows
    /// from the source does not change the hash. "id" is dropped from parts and totals, so rows
    /// with new ids but the same content keep the stamp. Sheets are hashed whole. The Image key
    /// stays in the parts stamp.
    /// </summary>
    private static string NewLantekStamp(LantekNewSnapshot value) => Hash(new
    {
        Parts = value.Parts.Select(r => JsonSerializer.Serialize(r.Where(p => p.Key != "id").ToDictionary(p => p.Key, p => p.Value))).Order(StringComparer.Ordinal),
        Sheets = value.Sheets.Select(r => JsonSerializer.Serialize(r)).Order(StringComparer.Ordinal),
        Totals = value.Totals.Select(r => JsonSerializer.Serialize(r.Where(p => p.Key != "id").ToDictionary(p => p.Key, p => p.Value))).Order(StringComparer.Ordinal)
    });

    /// <summary>
    /// Returns the decrypted connection fields but never the password; PasswordSaved only reports
    /// whether the raw stored value is non-empty.
    /// </summary>
    internal async Task<object> LantekNewContext(CancellationToken ct)
    {
        var context = await DemandNewLantek("Oku", ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var ini = await Ini(ct);
        // Reads the raw value from the DisProgramsqlLantek section and decrypts it with Crypt in
        // its false mode.
        string Cr(string key)
        {
            return LantekConnection.Crypt(LantekLibrary, ini.Get("DisProgramsqlLantek", key), false, "Lantek");
        }

        var departments = await Read(db, null, "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", context.Company));
        if (!context.Access.Unrestricted)
        {
            departments = departments.Where(r => context.Access.Departments.Contains(Text(r, "id"))).ToList();
        }
        var stocks = await Read(db, null, "SELECT ID id,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", context.Company));
        stocks = stocks.Where(r => Allowed(r, context.Access)).ToList();
        var scope = Scope;
        var company = context.Company;
        // First visible department in code order, or null when the user sees none.
        var defaultDepartment = departments.FirstOrDefault()?.GetValueOrDefault("id");
        var version = ini.Version;
        var host = Cr("ad");
        var database = Cr("veritaban");
        var user = Cr("kulad");
        var passwordSaved = ini.Get("DisProgramsqlLantek", "sifre") != "";
        var materialCode = Cr("ontanimlikod");
        const int defaultPricePrecision = 2;
        // Falls back to 2 unless the stored value parses to 0..100. "3" gives 3, while "" or "150"
        // gives 2.
        var pricePrecision = int.TryParse(Cr("IsFiyatBcm"), out var storedPricePrecision) &&
                             storedPricePrecision is >= 0 and <= 100
            ? storedPricePrecision
            : defaultPricePrecision;
        return new
        {
            Scope = scope,
            Company = company,
            Departments = departments,
            Stocks = stocks,
            DefaultDepartment = defaultDepartment,
            Version = version,
            Server = host,
            Database = database,
            User = user,
            PasswordSaved = passwordSaved,
            MaterialCode = materialCode,
            PricePrecision = pricePrecision,
            Create = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, NewLantekProgram),
            Edit = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, NewLantekProgram),
            Delete = await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, NewLantekProgram)
        };
    }

    /// <summary>
    /// Scope must match the current user and company, so a command built for another session is
    /// refused.
    /// </summary>
    internal async Task<object> LantekNewSettings(LantekNewSettingsCommand input, CancellationToken ct)
    {
        var context = await DemandNewLantek("Duzenle", ct);
        if (input.Scope != Scope)
        {
            throw new ErpAccessDeniedException();
        }
        // Precision must be null or 0..100. Each text field must be non-null, at most 1000
        // characters, and free of CR, LF and NUL, which keeps every stored value on one line.
        if (input.PricePrecision is < 0 or > 100 || new string?[] { input.Server, input.Database, input.User,
            input.Password, input.MaterialCode }.Any(s => s == null || s.Length > 1000 || s.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0))
        {
            throw new ArgumentException("Lantek bağlantı tanımı geçersiz.");
        }

        // Only one settings write runs at a time; the gate is released in finally even when a
        // check throws.
        await OrderImportIni.Gate.WaitAsync(ct);
        try
        {
            var ini = await Ini(ct);
            // Optimistic check: the client must send the version it read, otherwise 409 so a newer
            // edit is not overwritten.
            if (ini.Version != input.Version)
            {
                throw new CardRuleException("ERP bağlantı tanımı değişti; yenileyin.", 409);
            }
            var changes = new Dictionary<string, string>();
            // The four text fields are always rewritten, each encrypted with Crypt in its true
            // mode.
            foreach (var _c in new[] { ("ad", input.Server), ("veritaban", input.Database), ("kulad", input.User), ("ontanimlikod", input.MaterialCode) })
            {
                changes["DisProgramsqlLantek/" + _c.Item1] = LantekConnection.Crypt(LantekLibrary, _c.Item2, true, "Lantek");
            }
            // Asking both to clear the password and to set a new one is refused. An empty password
            // without ClearPassword keeps the stored one, and ClearPassword stores an encrypted
            // empty string.
            if (input.ClearPassword && input.Password != "")
            {
                throw new ArgumentException("Yeni parola girin veya kayıtlı parolayı temizleyin; ikisini birlikte seçmeyin.");
            }
            if (input.ClearPassword || input.Password != "")
            {
                changes["DisProgramsqlLantek/sifre"] = LantekConnection.Crypt(LantekLibrary, input.ClearPassword ? "" : input.Password, true, "Lantek");
            }
            // A null precision leaves IsFiyatBcm unchanged.
            if (input.PricePrecision is int pricePrecision)
            {
                changes["DisProgramsqlLantek/IsFiyatBcm"] = LantekConnection.Crypt(LantekLibrary, pricePrecision.ToString(CultureInfo.InvariantCulture), true, "Lantek");
            }
            // Access is rechecked inside the gate just before writing.
            await NewLantekReauthorize(context, "Duzenle", ct);
            await ini.Save(changes, ct);
            logger.LogInformation("Web App | Lantek Yeni bağlantı tanımı kaydedildi | Kullanıcı {UserId} | Şirket {CompanyId}", context.UserId, context.CompanyId);
            // The file is reloaded so the client gets the new version for its next edit.
            var saved = await Ini(ct);
            return new
            {
                Version = saved.Version,
                Message = "Mevcut ERP Lantek bağlantı tanımı kaydedildi."
            };
        }
        finally
        {
            OrderImportIni.Gate.Release();
        }
    }

    /// <summary>
    /// Reauthorizes after the external query, so the folder list is returned only if access did not
    /// change meanwhile.
    /// </summary>
    internal async Task<object> LantekNewFolders(CancellationToken ct)
    {
        var context = await DemandNewLantek("Oku", ct);
        using var external = LantekConnection.OpenDefinition(await Ini(ct), LantekLibrary);
        await external.OpenAsync(ct);
        var items = await LantekNewSourceStore.Folders(external, settings.CommandTimeoutSeconds, ct);
        await NewLantekReauthorize(context, "Oku", ct);
        return new { Items = items, Message = "Bağlantı Sağlandı." };
    }

    /// <summary>
    /// The ticket expires two hours after issue in UTC. Parts are returned without their Image key;
    /// a picture is fetched separately through LantekNewImage by part id.
    /// </summary>
    internal async Task<object> LantekNewLoadJob(string job, CancellationToken ct)
    {
        var context = await DemandNewLantek("Oku", ct);
        var ini = await Ini(ct);
        using var external = LantekConnection.OpenDefinition(ini, LantekLibrary);
        await external.OpenAsync(ct);
        var clean = await LantekNewSourceStore.Job(external, job, settings.CommandTimeoutSeconds, ct);
        await NewLantekReauthorize(context, "Oku", ct);
        var ticket = NewLantekProtector.Protect(JsonSerializer.Serialize(new LantekNewTicket(
            Scope,
            job,
            NewLantekStamp(clean),
            NewLantekConnectionStamp(ini),
            DateTime.UtcNow.AddHours(2))));
        return new { Parts = clean.Parts.Select(r => r.Where(p => p.Key != "Image").ToDictionary(p => p.Key, p => p.Value)).ToArray(), Sheets = clean.Sheets, Totals = clean.Totals, Ticket = ticket, Job = job };
    }
        /// <summary>
        /// Rejects a null ticket, one over 16000 characters, an undecryptable or malformed one, one
        /// for another Scope, and an expired one. Each of these becomes the same 409
        /// CardRuleException.
        /// </summary>
        private LantekNewTicket NewLantekTicket(string ticket)
        {
            try
            {
                if (ticket == null || ticket.Length > 16000)
                {
                    throw new CryptographicException();
                }
                var value = JsonSerializer.Deserialize<LantekNewTicket>(NewLantekProtector.Unprotect(ticket));
                if (value == null || value.Scope != Scope || value.Expires < DateTime.UtcNow)
                {
                    throw new CryptographicException();
                }
                return value;
            }
            catch (Exception e) when (e is CryptographicException or JsonException)
            {
                throw new CardRuleException("Lantek listesi geçersiz veya süresi dolmuş; işi yeniden yükleyin.", 409);
            }
        }
    /// <summary>
    /// A null search is treated as empty.
    /// </summary>
    internal async Task<object> LantekNewRequests(string search, CancellationToken ct)
    {
        var context = await DemandNewLantek("Oku", ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return new { Items = await NewLantekStore(db, context).Requests(search ?? "", ct) };
    }

    /// <summary>
    /// Needs "Ekle". The job is reloaded from the external database and must still match the
    /// ticket's stamp, so the quote is built from the same data the user saw.
    /// </summary>
    internal async Task<object> LantekNewCreateQuote(LantekNewCreate input, CancellationToken ct)
    {
        var context = await DemandNewLantek("Ekle", ct);
        var ticket = NewLantekTicket(input.Ticket);
        var ini = await Ini(ct);
        if (ticket.Settings != NewLantekConnectionStamp(ini))
        {
            throw new CardRuleException("Lantek ayarları değişti; işi yeniden yükleyin.", 409);
        }
        using var external = LantekConnection.OpenDefinition(ini, LantekLibrary);
        await external.OpenAsync(ct);
        var snapshot = await LantekNewSourceStore.Job(external, ticket.Job, settings.CommandTimeoutSeconds, ct);
        if (NewLantekStamp(snapshot) != ticket.Stamp)
        {
            throw new CardRuleException("Lantek iş verileri değişti; işi yeniden yükleyin.", 409);
        }
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // The decrypted default material code, or "00001" when it is empty.
        var code = LantekConnection.Crypt(LantekLibrary, ini.Get("DisProgramsqlLantek", "ontanimlikod"), false, "Lantek");
        if (code == "")
        {
            code = "00001";
        }
        // The callback repeats the "Ekle" check and reloads the settings file, failing with 409 if
        // the connection values no longer hash the same as when this request started.
        return await NewLantekStore(db, context).Create(input, snapshot, code, menu.BolumNo ?? "", Now, async t =>
        {
            await NewLantekReauthorize(context, "Ekle", t);
            var current = await Ini(t);
            if (NewLantekConnectionStamp(current) != NewLantekConnectionStamp(ini))
            {
                throw new CardRuleException("Lantek tanımı değişti; yeniden yükleyin.", 409);
            }
        }, ct);
    }


    /// <summary>
    /// Active user id and company id joined by a colon; user 7 in company 3 gives "7:3".
    /// </summary>
    internal string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
    /// <summary>
    /// Uppercase hex of SHA-256 over the value's JSON, always 64 characters.
    /// </summary>
    internal static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// A missing key or null gives "". Other values are formatted with invariant culture, so
    /// decimal 1.5 gives "1.5".
    /// </summary>
    internal static string Text(IReadOnlyDictionary<string, object?> r, string key) => Convert.ToString(r.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// A missing key or null gives 0; a non-numeric value makes Convert throw.
    /// </summary>
    internal static int Int(IReadOnlyDictionary<string, object?> r, string key) => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0);
    /// <summary>
    /// A missing key or null gives 0; strings are parsed with invariant culture.
    /// </summary>
    internal static decimal Num(IReadOnlyDictionary<string, object?> r, string key) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// Unrestricted access allows every row. Otherwise an empty BolumKodu or YetkiKodu places no
    /// limit, and a non-empty one must be in the user's lists. With customer true, a Turu listed in
    /// HiddenTypes also hides the row.
    /// </summary>
    internal static bool Allowed(Dictionary<string, object?> row, CustomerAccess access, bool customer = false)
    {
        if (access.Unrestricted)
        {
            return true;
        }
        var department = Text(row, "BolumKodu");
        var code = Text(row, "YetkiKodu");
        return (department == "" || access.Departments.Contains(department)) &&
               (code == "" || access.Codes.Contains(code)) && (!customer || !access.HiddenTypes.Contains((short)Int(row, "Turu")));
    }
    /// <summary>
    /// Directory of the configured legacy executable, or of a built-in fallback path when
    /// Erp:LegacyExecutablePath is unset.
    /// </summary>
    private string LegacyDirectory => Path.GetDirectoryName(Path.GetFullPath(conf["Erp:LegacyExecutablePath"] ?? @"D:\Belgeler\Visual Studio 2017\Projects\Quantum Erp\Quantum Erp\bin\Debug\Quantum Erp.exe")) ?? "";
    /// <summary>
    /// Erp:LegacyLibraryPath wins; otherwise Kutuphanem.dll beside the legacy executable.
    /// </summary>
    private string LantekLibrary => conf["Erp:LegacyLibraryPath"] ?? Path.Combine(LegacyDirectory, "Kutuphanem.dll");
    /// <summary>
    /// Reads settings.cfg from the legacy directory through OrderImportIni.Load.
    /// </summary>
    private Task<OrderImportIni> Ini(CancellationToken ct) => OrderImportIni.Load(Path.Combine(LegacyDirectory, "settings.cfg"), ct);
    /// <summary>
    /// Applies the configured command timeout to every query made through this helper.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object Value)[] args) => SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);
    /// <summary>
    /// Current time in the "Turkey Standard Time" system zone, converted from UTC.
    /// </summary>
    internal static DateTime LocalNow => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time");
    private static DateTime Now => LocalNow;
}
