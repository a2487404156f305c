/*
 * Serves the consignment screens: money records (list, open, save, commands), dispatch preparation
 * and saving, and material outstanding/tracking queries. Nearly every entry point first calls
 * Access, which blocks demo mode, loads the menu, checks company access and program permissions,
 * and returns the context handed to the store. The store then runs on a fresh company connection.
 * Scope joins the active user, company and company number, and calls that write compare the
 * client's copy through Check. Material queries drop every column outside an allow-list, and price
 * columns are allowed only when the user's price-hiding flag is off.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed class ConsignmentService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    /// <summary>
    /// Demo mode is on when the ERP database is not configured or the ForceDemo setting is true.
    /// </summary>
    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}:consignment";
    /// <summary>
    /// The checks run in this order: demo block first, then YukleAsync so the active user and
    /// company are loaded, then company access, then both the read right and the requested action
    /// on the program. Program 1-2-17 read has two fallbacks: read permission on 4-2-32, then the
    /// user's own YetkiEmanetIslemleri flag. The result carries company number, company id, user
    /// id, display name and the user's customer scope.
    /// </summary>
    async Task<BankContext> Access(string program, string action, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda emanet kayıt işlemleri kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct))
            throw new ErpAccessDeniedException();
        var allowed = await identities.CustomerPermission(user, "Oku", ct, program) && await identities.CustomerPermission(user, action, ct, program);
        if (!allowed && program == "1-2-17" && action == "Oku") allowed = await identities.CustomerPermission(user, "Oku", ct, "4-2-32");
        if (!allowed && program == "1-2-17" && action == "Oku")
        {
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            var rows = await SqlRowReader.Read(system, null, "SELECT YetkiEmanetIslemleri FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
            // Access is granted only when exactly one user row exists and the flag is boolean
            // true; a null or missing value keeps it denied.
            allowed = rows.Count == 1 && rows[0].GetValueOrDefault("YetkiEmanetIslemleri") is true;
        }
        if (!allowed) throw new ErpAccessDeniedException();
        return new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, await identities.CustomerScopeAsync(user, menu.SirketNo, ct));
    }
    /// <summary>
    /// Check is only called after Access, because Scope reads the active user and company that
    /// YukleAsync has just loaded. A client whose scope was built for another user or company gets
    /// a 409 asking to reopen the screen.
    /// </summary>
    void Check(string scope)
    {
        if (scope != Scope) throw new CardRuleException("Kullanıcı veya şirket değişti. Emanet ekranını yeniden açın.", 409);
    }
    internal async Task<object> Money(bool unapproved, CancellationToken ct)
    {
        // Demo mode returns an empty list with every access flag false without calling Access,
        // which would throw in demo mode.
        if (Demo) return new { rows = Array.Empty<object>(), demo = true, scope = "demo", access = new { save = false, open = false, del = false } };
        var context = await Access("4-4-2", "Oku", ct);
        using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var rows = (await new ConsignmentMoneyStore(sql, context, settings.CommandTimeoutSeconds).List(unapproved, ct))
            .Select(r =>
            {
                // Each row is copied with an ordinal comparer, so the added lowercase "id" sits
                // beside "Id" as a separate key and the store's row is left untouched.
                var wire = new Dictionary<string, object?>(r, StringComparer.Ordinal);
                wire["id"] = r["Id"];
                return wire;
            })
            .Select(PalletReportStore.Wire);
        return new
        {
            rows = rows,
            demo = false,
            scope = Scope,
            access = new { save = true, open = true, del = await identities.CustomerPermission(menu.AktifKullanici!, "Cikar", ct, "4-4-2") },
        };
    }
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        // Id 0 opens a blank record dated today with zero debit and credit and an empty version;
        // positive ids load the stored row and its version.
        if (id < 0) throw new ArgumentException("Emanet kimliği geçersiz.");
        var context = await Access("4-4-2", "Oku", ct);
        using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var row = id == 0
            ? new() { ["Tarih"] = DateTime.Today, ["Borc"] = 0m, ["Alacak"] = 0m, ["Aciklama"] = "" }
            : await new ConsignmentMoneyStore(sql, context, settings.CommandTimeoutSeconds).Row(id, null, ct);
        return new { id, scope = Scope, version = id == 0 ? "" : CardRecordValues.Version(row), value = PalletReportStore.Wire(row) };
    }
    internal async Task<object> Save(ConsignmentMoneySave input, CancellationToken ct)
    {
        if (input.Id < 0) throw new ArgumentException("Emanet kimliği geçersiz.");
        // Saving needs only read permission on 4-4-2, and the scope check makes sure the record
        // was opened by the current user and company.
        var context = await Access("4-4-2", "Oku", ct);
        Check(input.Scope);
        using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        return new { id = await new ConsignmentMoneyStore(sql, context, settings.CommandTimeoutSeconds).Save(input, ct) };
    }
    internal async Task<object> Command(ConsignmentCommand input, CancellationToken ct)
    {
        if (input.Id <= 0) throw new ArgumentException("Emanet seçin.");
        // A delete action needs the Cikar right on 4-4-2; every other action needs read permission
        // only.
        var context = await Access("4-4-2", input.Action == "delete" ? "Cikar" : "Oku", ct);
        Check(input.Scope);
        using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        await new ConsignmentMoneyStore(sql, context, settings.CommandTimeoutSeconds).Command(input, ct);
        return new { value = true };
    }
    /// <summary>
    /// Reads the active company's e-dispatch flags from the system database. Anything other than
    /// exactly one row is treated as access denied, and each flag is true only when the column
    /// holds boolean true.
    /// </summary>
    async Task<ConsignmentDispatchCompany> DispatchCompany(CancellationToken ct)
    {
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null,
            "SELECT EirsaliyeKullanicisi,TumIrsaliyelerEirsaliyeDuzenlenecek FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket!.Id));
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        return new(rows[0]["EirsaliyeKullanicisi"] is true,
            rows[0]["TumIrsaliyelerEirsaliyeDuzenlenecek"] is true);
    }
    internal async Task<object> PrepareDispatch(int[] ids, CancellationToken ct)
    {
        var context = await Access("1-2-7", "Oku", ct);
        // The null check comes after Access, so a caller without permission gets access denied
        // before any input error.
        if (ids is null) throw new ArgumentException("Sevk edilecek satırları seçin.");
        var company = await DispatchCompany(ct);
        using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        return await new ConsignmentDispatchStore(sql, context, settings.CommandTimeoutSeconds)
            .Preview(ids, company, Scope, ct);
    }
    internal async Task<object> DispatchSerials(int id, CancellationToken ct)
    {
        var context = await Access("1-2-7", "Oku", ct);
        using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var store = new ConsignmentDispatchStore(sql, context, settings.CommandTimeoutSeconds);
        // Sources is asked for the single id and its first entry is used; EnsureCustomer runs
        // before the serials are read.
        var source = (await store.Sources([id], null, ct))[0];
        await store.EnsureCustomer(source, ct);
        return new { rows = await store.Serials(source, null, ct) };
    }
    internal async Task<object> DispatchNumber(string number, int year, CancellationToken ct)
    {
        var context = await Access("1-2-7", "Oku", ct);
        // The number must be exactly 16 characters and the year within the SQL Server datetime
        // range 1753 to 9999. Only the first three characters are passed on, and only companies
        // whose dispatches are all electronic may ask for a number.
        if (number.Length != 16 || year is < 1753 or > 9999) throw new ArgumentException("Seri veya tarih geçersiz.");
        var company = await DispatchCompany(ct);
        if (!company.AllElectronic) throw new ErpAccessDeniedException();
        using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        return await new ConsignmentDispatchStore(sql, context, settings.CommandTimeoutSeconds)
            .SuggestNumber(number[..3], year, ct);
    }
    internal async Task<object> SaveDispatch(ConsignmentDispatchInput input, CancellationToken ct)
    {
        var context = await Access("1-2-7", "Oku", ct);
        Check(input.Scope);
        var company = await DispatchCompany(ct);
        using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        return new { id = await new ConsignmentDispatchStore(sql, context, settings.CommandTimeoutSeconds).Save(input, company, ct) };
    }
    internal async Task<object> MaterialInvoice(int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Önce bir emanet kaydı seçin.");
        var context = await Access("1-2-7", "Oku", ct);
        using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var timeout = settings.CommandTimeoutSeconds;
        // Reads the outstanding row for this id with no material, customer or date filter. No row
        // means access denied, and SingleOrDefault throws if more than one row comes back.
        var row = (await new ConsignmentMaterialStore(sql, context, timeout).Read(
            "outstanding", 0, 0, null, null, ct, id)).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        var documentType = Convert.ToInt32(row.GetValueOrDefault("Turu") ?? 0);
        var invoiceId = Convert.ToInt32(row.GetValueOrDefault("WebInvoiceId") ?? 0);
        // A linked invoice must have a positive id and an editable document type that matches the
        // stored invoice type; otherwise the answer is 404.
        if (invoiceId <= 0 || !InvoiceDocumentTypes.Editable(documentType)
            || documentType != Convert.ToInt32(row.GetValueOrDefault("WebInvoiceType") ?? 0))
            throw new CardRuleException("Emanet satırına bağlı fatura bulunamadı.", 404);
        var kind = await InvoiceEditorService.InvoiceKind(menu, timeout, documentType, ct);
        return new { id = invoiceId, type = documentType, kind };
    }
    internal async Task<object> Materials(string kind, int materialId, int customerId, DateTime? from, DateTime? to, CancellationToken ct)
    {
        // Comparisons with a null date are false, so an open range passes. A to-date on the last
        // representable day is rejected along with years before 1753. Validation runs before the
        // demo check, so bad input is refused even in demo mode.
        if (kind is not ("outstanding" or "tracking") || materialId < 0 || customerId < 0 || from > to
            || from?.Year < 1753
            || to?.Year < 1753
            || to?.Date == DateTime.MaxValue.Date)
            throw new ArgumentException("Emanet sorgusu geçersiz.");
        if (Demo) return new { rows = Array.Empty<object>(), demo = true, totals = new { balance = "0", movement = "0", remaining = "0" } };
        // Outstanding queries need program 1-2-7; tracking needs 1-2-17, which gets the fallbacks
        // in Access.
        var context = await Access(kind == "outstanding" ? "1-2-7" : "1-2-17", "Oku", ct);
        if (customerId > 0)
        {
            // A customer filter is accepted only if the customer reader, filtering on id equal to
            // customerId, returns exactly one visible customer; otherwise access is denied.
            var customer = await new SqlCustomerReader(menu, settings).ReadAsync(new(null, 1, 1, "all", "all",
                null, null, "code", false, null, null, null, JsonSerializer.Serialize(new[]
                {
                    new { field = "id", @operator = "eq", value = customerId.ToString() },
                }), null, null), ct);
            if (customer.Items.Count != 1) throw new ErpAccessDeniedException();
        }
        using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var rows = await new ConsignmentMaterialStore(sql, context, settings.CommandTimeoutSeconds).Read(
            kind, materialId, customerId, from, to, ct);
        var price = false;
        // Admins skip the lookup, so price stays false and price columns stay visible. For others,
        // true means price fields are hidden.
        if (!menu.AktifKullanici!.Admin)
        {
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            var privacy = await SqlRowReader.Read(system, null,
                "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
            if (privacy.Count != 1) throw new ErpAccessDeniedException();
            price = privacy[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true;
        }
        // Rows are copied into ordinal dictionaries so the aliases added below and the removed
        // columns do not touch the store's lists, and "ID" and "id" remain distinct keys.
        rows = rows.Select(r => new Dictionary<string, object?>(r, StringComparer.Ordinal)).ToList();
        foreach (var row in rows)
        {
            row["TuruSozel"] = ConsignmentType(Convert.ToInt32(row.GetValueOrDefault("Turu") ?? 0));
            row["id"] = row["ID"];
            row["KalanEmanet"] = row["Kalan"];
            row["KalanEmanetBrm"] = row["KalanBrm"];
        }
        // Missing or null values count as zero in the sums.
        decimal Sum(string key) => rows.Sum(r => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0));
        // Tracking totals use received minus sent quantities; outstanding totals use consigned
        // minus shipped. For example, Emanet 10 and 4 with Sevk 3 gives balance 14, movement 3 and
        // remaining 11.
        var balance = Sum(kind == "tracking" ? "EmaneteAlinan" : "Emanet");
        var sale = Sum(kind == "tracking" ? "GonderilenMiktar" : "Sevk");
        var remaining = balance - sale;
        var allowed = new HashSet<string>(new[]
        {
            "ID", "id", "Tarih", "No", "Turu", "TuruSozel", "GizliBelge", "Aciklama",
            "MalzemeId", "CariId", "BelgeId", "IrsaliyeId", "HareketModul", "BolumKodu",
            "Bolum", "MKodu", "MAdi", "CKodu", "CAdi", "PKodu", "PAdi", "AmbarKodu",
            "AmbarAdi", "Giren", "Cikan", "Emanet", "Sevk", "EmanetBrm", "SevkBrm",
            "Kalan", "KalanBrm", "KalanEmanet", "KalanEmanetBrm", "EmaneteAlinan",
            "GonderilenMiktar", "MBrm1", "Brm", "BrmSira", "GirisCikisKodu",
            "TeknikServisTakipli", "MalzemeSeriGuid", "FisGenelAciklama", "BelgeOzelKodu",
            "IrsaliyeOzelKodu", "MasmerKodu", "MasmerAdi", "KarsiMasmerKodu",
            "KarsiMasmerAdi", "LotNo", "LotPartiNo", "ProjeKodu", "ProjeAdi",
            "Kategorikodu", "AltKategorikodu", "GrupKodu", "KayitTarihi", "AnaMiktariGC",
        }, StringComparer.Ordinal);
        // Price and discount columns join the allow-list only when the user's price-hiding flag is
        // off.
        if (!price) allowed.UnionWith(["MasrafDahilNetBrmMaliyeti", "Brut", "Net", "EkKdv",
            "GenelTutar", "BrmFiyati", "NetAnaBrmFiyat", "NetBrmFiyat",
            "YansiyanDisTicaretMasraflari", "YansiyanDisTicaretMasraflariFiyat",
            "YansiyanFiyatFarkiHizmetBedeliGelirleri",
            "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat", "Isk1", "Isk2", "Isk3", "Isk4",
            "Isk5", "Isk6", "Isk7"]);
        // The keys are snapshotted with ToArray because removing entries while enumerating Keys
        // would throw.
        foreach (var row in rows)
            foreach (var key in row.Keys.Where(k => !allowed.Contains(k)).ToArray()) row.Remove(key);
        // Totals are written with the invariant culture, so 11.5 is always sent as "11.5" whatever
        // the server culture.
        return new
        {
            rows = rows.Select(PalletReportStore.Wire),
            demo = false,
            price,
            totals = new
            {
                balance = balance.ToString(System.Globalization.CultureInfo.InvariantCulture),
                movement = sale.ToString(System.Globalization.CultureInfo.InvariantCulture),
                remaining = remaining.ToString(System.Globalization.CultureInfo.InvariantCulture),
            },
        };
    }
    /// <summary>
    /// Maps a document type code to its Turkish display name; unlisted codes such as 5 or 10 give
    /// an empty string.
    /// </summary>
    internal static string ConsignmentType(int type) => type switch
    {
        1 => "Alım Faturası",
        2 => "Müstahsil Alım Faturası",
        3 => "Toptan Satış İade Faturası",
        4 => "Alınan Hizmet Faturası",
        6 => "Alım İade Faturası",
        7 => "Perakende Satış Fişi",
        8 => "Toptan Satış Faturası",
        9 => "Verilen Hizmet Faturası",
        11 => "Alım İrsaliyesi",
        12 => "Konsinye Alım İrsaliyesi",
        13 => "Toptan Satış İade İrsaliyesi",
        15 => "Konsinye Alım İade İrsaliyesi",
        16 => "Alım İade İrsaliyesi",
        17 => "Konsinye Satış İrsaliyesi",
        18 => "Satış İrsaliyesi",
        20 => "Ambar Depolar Arası Transfer Fişi",
        21 => "Sayım Fazlası Fişi (Depo Girişi)",
        22 => "Sayım Eksiği Fişi (Depo Çıkışı)",
        25 => "Sarf Fişi",
        26 => "Üretimden Giriş Fişi",
        27 => "Fire Fişi",
        90 => "Devirden Giriş Fişi",
        _ => "",
    };
}
