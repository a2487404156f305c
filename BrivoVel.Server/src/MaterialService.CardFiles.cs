/*
 * Validates and stores attachments for a new material card, lists and streams a saved card's
 * files, serves fixed-price choices, lists, saves and margin calculations, returns a gallery
 * picture and builds a FIFO cost report for one material. Most entry points first reject demo mode
 * and bad ids, then resolve the user's customer access before opening a company connection and
 * passing that access to Row with the material id. Files reads rows, groups and a version token
 * inside one serializable transaction so the token describes the rows it returns. SavePendingFiles
 * works on the caller's connection and transaction, so its writes belong to whatever the caller
 * commits.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrivoVel.Server;

partial class MaterialService
{
    /// <summary>
    /// Returns at once for a null or empty array; otherwise each file is checked, decoded and saved
    /// in order, and the gallery picture marked as main is applied only after the loop, once its
    /// saved id is known.
    /// </summary>
    async Task SavePendingFiles(SqlConnection c, SqlTransaction t, int material, MaterialPendingFile[] files, CancellationToken ct)
    {
        if (files == null || files.Length == 0) return;
        if (files.Length > 20) throw new CardRuleException("Yeni kartta en fazla 20 dosya eklenebilir.");
        // Runs before any file is saved, so if it throws, nothing from this batch reaches the
        // store.
        catalog.RelatedSourceRules.Verify();
        var store = new SqlMaterialFileStore(settings, menu.SirketNo);
        long total = 0;
        int? primary = null;
        var slots = new HashSet<int>();
        var hasCatalog = false;
        foreach (var file in files)
        {
            // One check covers every shape rule: kind is documents, gallery, main or catalog;
            // action is upload or clear; slot 2 is allowed only for main; clear is allowed only
            // for main and catalog; IsMain only for gallery; description and group are at most
            // 4000 characters.
            if (file is null || file.Kind is not ("documents" or "gallery" or "main" or "catalog") || file.Action is not ("upload" or "clear") || file.Slot is < 1 or > 2 || (file.Kind != "main" && file.Slot != 1) || (file.Action == "clear" && file.Kind is not ("main" or "catalog")) || (file.IsMain && file.Kind != "gallery") || (file.Description?.Length > 4000) || (file.Group?.Length > 4000)) throw new CardRuleException("Yeni kart dosyaları geçersiz.");
            // Example: two main uploads both with slot 2 fail on the second, because HashSet.Add
            // returns false for the repeated slot.
            if (file.Kind == "main" && !slots.Add(file.Slot)) throw new CardRuleException("Aynı ana görsel yuvası birden çok kez gönderilemez.");
            if (file.Kind == "catalog")
            {
                if (hasCatalog) throw new CardRuleException("Katalog PDF birden çok kez gönderilemez.");
                hasCatalog = true;
            }
            // A clear carries no content, so it adds nothing to the running total.
            var content = file.Action == "upload" ? MaterialFileRules.Decode(file.Kind, file.Base64, file.Name) : null;
            total += content is null ? 0 : content.Length;
            // The limit is 20,971,520 bytes and is checked after each file, so two 12 MB uploads
            // fail on the second, after the first was already passed to store.Save.
            if (total > 20L * 1024 * 1024) throw new CardRuleException("Yeni kartın toplam dosya boyutu 20 MB sınırını aşıyor.");
            var saved = await store.Save(c, t, material, file.Kind, new MaterialFileSave(file.Action, 0, "", "", "", file.Name, file.Description, file.Group, file.Base64, file.Slot), content, menu.AktifKullanici.Id, ct);
            var id = saved;
            // The validation above only lets IsMain through for gallery files, so primary always
            // holds a gallery file id.
            if (file.IsMain)
            {
                if (primary.HasValue) throw new CardRuleException("Yalnız bir galeri görseli ana görsel seçilebilir.");
                primary = id;
            }
        }
        if (primary.HasValue)
        {
            // A main upload into slot 1 and a gallery pick both set the main image, so sending
            // both in one batch is rejected.
            if (slots.Contains(1)) throw new CardRuleException("Ana görsel yüklemesi ile galeri ana görsel seçimi aynı anda gönderilemez.");
            await store.SetMain(c, t, material, primary.Value, menu.AktifKullanici.Id, ct);
        }
    }

    /// <summary>
    /// Throws ArgumentException for any kind outside MaterialFileRules.Kinds, before any access or
    /// database work.
    /// </summary>
    static void FileKind(string kind)
    {
        if (!MaterialFileRules.Kinds.Contains(kind)) throw new ArgumentException("Dosya türü desteklenmiyor.");
    }

    /// <summary>
    /// For gallery, the main-image rows are read and appended, so a change to either set changes
    /// the gallery's version token; other kinds hash only their own rows.
    /// </summary>
    async Task<string> FileVersion(SqlMaterialFileStore store, SqlConnection c, SqlTransaction t, int id, string kind, List<Dictionary<string, object>> rows, CancellationToken ct)
    {
        var values = kind == "gallery"
            ? rows.Concat(await store.Read(c, t, id, "main", ct))
            : rows.AsEnumerable();
        return SqlMaterialCreationStore.Version(values);
    }

    internal async Task<object> Files(int id, string kind, CancellationToken ct)
    {
        FileKind(kind);
        if (id <= 0) throw new ArgumentException("Önce malzeme kartını kaydedin.");
        if (Demo) return new { available = false, summary = "Örnek ortamda ERP dosyası bulunmuyor." };
        var access = await Access(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps the rows, groups and version read here consistent with each
        // other until the commit below.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var material = await Row(c, t, id, access, true, ct);
        var store = new SqlMaterialFileStore(settings, menu.SirketNo);
        var rows = await store.Read(c, t, id, kind, ct);
        // Only gallery files have groups; every other kind returns an empty array.
        string[] groups = kind == "gallery" ? await store.Groups(c, t, id, ct) : [];
        var edit = await CanEdit(ct);
        var fingerprint = MaterialCardRules.Fingerprint(Strings(material));
        var scope = ScopeToken();
        var fileVersion = await FileVersion(store, c, t, id, kind, rows, ct);
        // The limit is 12,582,912 bytes for documents and catalog and 8,388,608 bytes for gallery
        // and main.
        var result = new { available = true, edit, fingerprint, scope, fileVersion, files = rows.Select(Strings).ToArray(), groups, limit = kind is "documents" or "catalog" ? 12 * 1024 * 1024 : 8 * 1024 * 1024 };
        // The result is built before the commit, and the transaction is committed without making
        // any writes.
        await t.CommitAsync(ct);
        return result;
    }

    internal async Task<(byte[] Bytes, string FileName, string Content)> FileContent(int id, string kind, int file, int slot, CancellationToken ct)
    {
        FileKind(kind);
        // Slot rules match those for new cards: slot 1 or 2, with slot 2 only for main.
        if (id <= 0 || file <= 0 || slot is < 1 or > 2 || (kind != "main" && slot != 1)) throw new ArgumentException("Dosya kimliği geçersiz.");
        if (Demo) throw new CardRuleException("Örnek ortamda ERP dosyası bulunmuyor.", 404);
        var access = await Access(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Row is called with the user's access before the content is read; its return value is not
        // used.
        await Row(c, null, id, access, false, ct);
        return await new SqlMaterialFileStore(settings, menu.SirketNo).Content(c, null, id, kind, file, slot, ct);
    }

    /// <summary>
    /// Forwards to File with the arguments reordered; validate, when given, receives the connection
    /// and transaction.
    /// </summary>
    internal async Task<object> SaveFile(int id, string kind, MaterialFileSave input, CancellationToken ct, Func<SqlConnection, SqlTransaction, Task>? validate = null)
    {
        return await File(input, kind, id, validate, ct);
    }

    /// <summary>
    /// Demo mode throws with status 409; the user must be allowed on the company, access is read
    /// for scope 1-2-13, and when write is true the Duzenle permission is required.
    /// </summary>
    async Task<(PriceRecordContext Context, bool Edit)> FixedPriceAccess(CancellationToken ct, bool write = false)
    {
        if (Demo) throw new CardRuleException("Sabit fiyat güncelleme için ERP bağlantısı gereklidir.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici;
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, "1-2-13");
        var edit = await identities.CustomerPermission(user, "Duzenle", ct, "1-2-13");
        if (write && !edit) throw new ErpAccessDeniedException();
        return (new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, "", access), edit);
    }

    internal async Task<object> FixedPrices(CancellationToken ct)
    {
        var (context, edit) = await FixedPriceAccess(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = new FixedPriceStore(c, settings, context);
        // The edit flag is returned so the client can tell whether saving will be allowed.
        return new { scope = store.Scope, edit, data = await store.Choices(ct) };
    }

    internal async Task<object> FixedPriceList(CancellationToken ct)
    {
        var (context, _) = await FixedPriceAccess(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = new FixedPriceStore(c, settings, context);
        return new { scope = store.Scope, rows = await store.List(ct) };
    }

    internal async Task<object> SaveFixedPrices(FixedPriceSave input, CancellationToken ct)
    {
        // Passing write true makes FixedPriceAccess demand edit permission before anything is
        // saved.
        var (context, _) = await FixedPriceAccess(ct, true);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new FixedPriceStore(c, settings, context).Save(input, ct);
    }

    /// <summary>
    /// Calculates only: rows are copied and returned without touching the database, but the access
    /// check still runs and rejects demo mode.
    /// </summary>
    internal async Task<object> CalculateFixedPrices(FixedPriceCalculation input, CancellationToken ct)
    {
        await FixedPriceAccess(ct);
        // Target must be one of FixedPriceRules.Fields, because it becomes a key written into
        // every returned row.
        if (input.Rows == null || input.Rows.Any(row => row is null) || !FixedPriceRules.Fields.Contains(input.Target)) throw new ArgumentException("Fiyat atama hedefi veya satırları geçersiz.");
        var margin = FixedPriceRules.Parse(input.Margin);
        var extra = FixedPriceRules.Parse(input.Extra);
        return new
        {
            rows = input.Rows.Select(row =>
            {
                var item = new Dictionary<string, string>(row);
                // A row without a last purchase price is treated as 0.
                var purchase = FixedPriceRules.Parse(row.GetValueOrDefault("SonAlisGirisFiyati") ?? "0");
                var suggested = FixedPriceRules.Suggest(purchase, margin);
                item["OneriFiyat"] = suggested.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The row's own OneriFiyat is used when it was sent; otherwise the suggestion just
                // computed is used, then extra is applied; invariant culture keeps a dot as the
                // decimal separator.
                if (input.Assign) item[input.Target] = FixedPriceRules.Assign(FixedPriceRules.Parse(row.GetValueOrDefault("OneriFiyat") ?? item["OneriFiyat"]), extra).ToString(System.Globalization.CultureInfo.InvariantCulture);
                return item;
            }).ToArray()
        };
    }

    internal async Task<(byte[] Bytes, string Content)?> GalleryPicture(int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Malzeme kimliği geçersiz.");
        // In demo mode the caller gets null instead of an exception.
        if (Demo) return null;
        var access = await Access(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new SqlMaterialNavigationReader(settings).GalleryPicture(c, null, menu.SirketNo, id, access, ct);
    }

    internal async Task<object> Fifo(int id, DateOnly? date, string? warehouse, decimal? interest, bool recalculate, CancellationToken ct)
    {
        if (Demo || id <= 0) throw new CardRuleException("FIFO için kayıtlı malzeme seçin.", 409);
        // Without a date, today in Turkey Standard Time is used rather than the server's local
        // day.
        var day = date ?? DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time"));
        // 1753 is the earliest year SQL Server's datetime type accepts.
        if (day.Year < 1753 || day == DateOnly.MaxValue || warehouse?.Length > 100) throw new CardRuleException("Maliyet filtresi geçersiz.");
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "1-2-14");
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Single throws unless exactly one row comes back, so a missing user or company row ends
        // the request.
        var flags = (await SqlRowReader.Read(system, null, "SELECT u.DigerYetkiFiyatTutarsalAlanlarKapali,s.AylikValorFaizOrani FROM dbo.Kullanicilar u CROSS JOIN dbo.Sirketler s WHERE u.ID=@user AND s.ID=@company", settings.CommandTimeoutSeconds, ct, ("@user", menu.AktifKullanici.Id), ("@company", menu.AktifSirket.Id))).Single();
        // Admins skip the check that hides monetary fields.
        if (!menu.AktifKullanici.Admin && flags["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) throw new ErpAccessDeniedException();
        var path = Path.Combine(AppContext.BaseDirectory, "Configuration");
        var guard = new MaterialRelatedSourceRules(path);
        // The guard is verified before any company data is read and again after the calculation,
        // right before material-fifo.json is read from the same folder.
        guard.Verify();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var material = await Row(c, null, id, access, false, ct);
        var warehouses = await SqlRowReader.Read(c, null, "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        // A chosen warehouse must appear in the company's warehouse list; an empty filter skips
        // the check.
        if (!string.IsNullOrEmpty(warehouse) && !warehouses.Any(w => w["code"]?.ToString() == warehouse)) throw new CardRuleException("Seçilen ambar şirket kapsamında değil.");
        // Movements up to 23:59:59 on the chosen day are included.
        var rows = await new SqlMaterialStockReader(settings).Rows(c, menu.SirketNo, access, id, day.ToDateTime(new TimeOnly(23, 59, 59)), ct, true);
        var currencies = await SqlRowReader.Read(c, null, "SELECT DovizTuru,[MerkezBankasıKodu] code FROM dbo.Dovizturleri", settings.CommandTimeoutSeconds, ct);
        foreach (var row in rows)
        {
            // Rows whose currency has no match in Dovizturleri are labelled TRY.
            row["DovizTuruYazi"] = currencies.FirstOrDefault(d => Equals(d["DovizTuru"], row["DovizTuru"]))?.GetValueOrDefault("code") ?? "TRY";
            row["Cari"] = "";
        }
        CustomerAccess? customers = null;
        // Customer access for 4-1-1 is optional: when it is denied, every Cari stays empty instead
        // of the request failing.
        try { customers = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "4-1-1"); } catch (ErpAccessDeniedException) { }
        if (customers is not null)
        {
            await using var lookup = new Microsoft.Data.SqlClient.SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
            lookup.Parameters.AddWithValue("@company", menu.SirketNo);
            // Only accounts inside the user's customer scope that have document lines for this
            // material are loaded.
            lookup.CommandText = "SELECT m.CariId,m.Kodu,m.Adi FROM dbo.Cariler m WHERE m.SirketKodu=@company AND " + Scope(lookup, customers, "m") + " AND EXISTS(SELECT 1 FROM dbo.BelgeDetaylari h WHERE h.MalzemeId=@material AND h.SirketKodu=@company AND h.CariHesapId=m.CariId)";
            lookup.Parameters.AddWithValue("@material", id);
            var accounts = await Read(lookup, ct);
            foreach (var row in rows)
            {
                // A null CariHesapId is compared as 0.
                var account = accounts.FirstOrDefault(x => Convert.ToInt32(x["CariId"]) == Convert.ToInt32(row["CariHesapId"] ?? 0));
                if (account is not null) row["Cari"] = account["Kodu"] + " - " + account["Adi"];
            }
        }
        // Without an explicit interest rate, the company's monthly rate is used, or 0 when it is
        // null.
        var result = MaterialFifoRules.Calculate(rows, day, warehouse, interest ?? Convert.ToDecimal(flags["AylikValorFaizOrani"] ?? 0m), recalculate);
        guard.Verify();
        using var columns = JsonDocument.Parse(System.IO.File.ReadAllText(Path.Combine(path, "material-fifo.json")));
        var fifoColumns = JsonSerializer.Deserialize<MaterialColumn[]>(columns.RootElement.GetProperty("columns"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        return new
        {
            result.Items,
            summary = new { balance = result.Balance, covered = result.Covered, total = result.Total, average = result.Average, funding = result.Funding, fundedTotal = result.FundedTotal, fundedAverage = result.FundedAverage, averageDays = result.AverageDays, monthlyInterest = result.MonthlyInterest },
            columns = fifoColumns,
            warehouses,
            date = day,
            material = new { id, code = material["Kodu"], name = material["Adi"], unit = material["Brm1"] }
        };
    }
}
