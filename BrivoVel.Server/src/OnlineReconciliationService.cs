/*
 * Serves the online reconciliation screens by checking permissions and then handing each request
 * to an OnlineReconciliationStore opened on the company database. Every internal entry point first
 * calls Demand, which needs read permission plus the permission for the requested operation. In
 * demo mode, listings return empty results and the other calls throw. Mutating calls pass the
 * store a callback that re-runs program authorization inside the store's own transaction. The
 * Scope string ties a client's request to the user and company it was opened under.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server.Online;

namespace BrivoVel.Server;

internal sealed class OnlineReconciliationService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration config,
    IReportRenderer renderer)
{
    /// <summary>
    /// Demo mode applies when the ERP database settings are not configured, or when the
    /// configuration key Platform:ForceDemo is true.
    /// </summary>
    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Combines user id, company id and company number, so a client that opened a screen under one
    /// user or company cannot write under another. Write and Command compare the scope the client
    /// echoes back against this value.
    /// </summary>
    string Scope => Demo
        ? "demo:online-reconciliation"
        : $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:online-reconciliation";

    /// <summary>
    /// In demo mode only "Oku" (read) is granted. Otherwise the menu is loaded first, and a missing
    /// user or missing company access throws instead of returning false. The answer comes from the
    /// mode's program right. In "templates" mode, read is also granted through program "25-5".
    /// </summary>
    async Task<bool> Permission(string mode, string operation, CancellationToken ct)
    {
        var def = OnlineReconciliationCatalog.Mode(mode);
        if (Demo) return operation == "Oku";
        await menu.YukleAsync(ct);
        if (menu.AktifKullanici == null || !await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(menu.AktifKullanici, operation, ct, def.Program) ||
            (mode == "templates" && operation == "Oku" && await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "25-5"));
    }
    async Task Demand(string mode, string operation, CancellationToken ct)
    {
        // Always checks read first, so a user with "Ekle" but no "Oku" is still denied. When
        // operation is "Oku", the same check simply runs twice.
        if (!await Permission(mode, "Oku", ct) || !await Permission(mode, operation, ct)) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Builds a store for the given open connection. The customer scope is fetched again on each
    /// call.
    /// </summary>
    async Task<OnlineReconciliationStore> Store(SqlConnection c, CancellationToken ct)
    {
        return new OnlineReconciliationStore(
            c,
            menu.SirketNo,
            menu.AktifKullanici.Id,
            menu.AktifKullanici.DisplayName,
            Scope,
            await identities.CustomerScopeAsync(menu.AktifKullanici, menu.SirketNo, ct),
            settings.CommandTimeoutSeconds
        );
    }
    /// <summary>
    /// Used as the callback that stores invoke with their own transaction tx, so the program right
    /// is checked inside the same transaction as the change.
    /// </summary>
    async Task Authorize(
        SqlConnection c,
        SqlTransaction? tx,
        string mode,
        string operation,
        CancellationToken ct,
        CustomerAccess? expected = null
    )
    {
        await using var system = menu.SistemBaglantisiOlustur();
        await ErpProgramAuthorization.Demand(
            c,
            tx,
            system.Database,
            menu.AktifKullanici.Id,
            menu.SirketNo,
            OnlineReconciliationCatalog.Mode(mode).Program,
            operation,
            settings.CommandTimeoutSeconds,
            ct
        );
        // The HOLDLOCK read keeps the user's authority-code rows locked until tx ends, so they
        // cannot change between Verify and commit. The rows read are not used.
        if (expected is not null)
        {
            // Quotes the system database name as an identifier by doubling any ']'. For example,
            // "Sys]X" becomes "[Sys]]X].dbo.".
            var database = "[" + system.Database.Replace("]", "]]") + "].dbo.";
            await SqlRowReader.Read(
                c,
                tx,
                "SELECT YetkiKodu FROM " +
                database +
                "KullaniciYetkiKodlari WITH(HOLDLOCK) WHERE KullaniciId=@user",
                settings.CommandTimeoutSeconds,
                ct,
                ("@user", menu.AktifKullanici.Id)
            );
            await ErpScopeRefresh.Verify(identities, menu.AktifKullanici.Id, menu.SirketNo, OnlineReconciliationCatalog.Mode(mode).Program, operation, expected, ct);
        }
    }
    /// <summary>
    /// Row colouring defaults to on in demo mode, when the Kullanicilar table lacks the
    /// RenkliSatirUygulansin column, or when no row or a non-bool value comes back.
    /// </summary>
    async Task<bool> ColoredRows(CancellationToken ct)
    {
        if (Demo) return true;
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var columns = await SqlRecordSchema.Read(system, null, "Kullanicilar", settings.CommandTimeoutSeconds, ct);
        if (!columns.Any(c => OnlineReconciliationStore.Text(c, "name") == "RenkliSatirUygulansin")) return true;
        var rows = await SqlRowReader.Read(system, null, "SELECT RenkliSatirUygulansin FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
        // Only an explicit false turns colouring off. A false value fails the "is not bool" test
        // and returns applied, which is false. A missing row or null value returns true.
        return rows.SingleOrDefault()?.GetValueOrDefault("RenkliSatirUygulansin") is not bool applied || applied;
    }
    internal async Task<object> List(string mode, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        // These flags are for the client UI and are all false in demo mode. Each flag is a
        // separate Permission call, which reloads the menu each time.
        var permissions = new { Ekle = !Demo && await Permission(mode, "Ekle", ct), Duzenle = !Demo && await Permission(mode, "Duzenle", ct), Cikar = !Demo && await Permission(mode, "Cikar", ct) };
        var def = OnlineReconciliationCatalog.Mode(mode);
        // Demo mode still returns the catalog columns so the grid can render, with no rows.
        if (Demo) return new { def, scope = Scope, permissions, demo = true, rowColors = true, columns = OnlineReconciliationCatalog.Columns(mode), rows = new object[] { } };
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new { def, scope = Scope, permissions, demo = false, rowColors = await ColoredRows(ct), columns = OnlineReconciliationCatalog.Columns(mode), rows = await (await Store(c, ct)).List(mode, ct) };
    }
    internal async Task<object?> Open(string mode, int id, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo) throw new CardRuleException("Örnek ortamda ERP kaydı bulunmuyor.", 404);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await (await Store(c, ct)).Open(mode, id, ct);
    }
    internal async Task<object> Write(string mode, string action, OnlineWrite input, CancellationToken ct)
    {
        // "prepare" needs only read. Any positive Id, or "settings" mode, needs Duzenle. Otherwise
        // Ekle is needed. For example, a customer-mode create with Id 0 requires Ekle.
        await Demand(mode, action == "prepare" ? "Oku" : input.Id > 0 || mode == "settings" ? "Duzenle" : "Ekle", ct);
        if (Demo) throw new ErpAccessDeniedException();
        // A scope mismatch yields 409, telling the client to reopen the screen.
        if (input.Scope != Scope) throw new CardRuleException("Oturum değişti; ekranı yeniden açın.", 409);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        // Unknown actions still pass Demand with Ekle or Duzenle before the 400 is thrown.
        // "create" returns the new ids, and "save" returns the reconciliation id.
        return action switch
        {
            "prepare" => await store.Prepare(mode, input, ct),
            "create" => (object)new { ids = await store.Create(mode, input, (tx, op) => Authorize(c, tx, mode, op, ct, store.Access), ct) },
            "save" => new { mutabakatId = await store.Save(mode, input, (tx, op) => Authorize(c, tx, mode, op, ct, store.Access), ct) },
            _ => throw new CardRuleException("Komut geçersiz.", 400)
        };
    }
    internal async Task<object> Command(string mode, OnlineCommand input, CancellationToken ct)
    {
        // "delete" maps to Cikar and "copy" to Ekle. Every other action, including mail-send,
        // web-* and call-*, requires Duzenle.
        await Demand(mode, input.Action == "delete" ? "Cikar" : input.Action == "copy" ? "Ekle" : "Duzenle", ct);
        // Unlike Write, demo mode and a scope mismatch both surface here as access denied rather
        // than 409.
        if (Demo || input.Scope != Scope) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        // Mail and web actions go to Send, which uses the report renderer to produce documents.
        if (input.Action == "mail-send" || input.Action.StartsWith("web-", StringComparison.Ordinal))
            return await store.Send(mode, input, renderer, (tx, op) => Authorize(c, tx, mode, op, ct, store.Access), ct);
        if (input.Action.StartsWith("call-", StringComparison.Ordinal))
        {
            await using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            // Single throws unless exactly one company row matches. The tax number VNo is used,
            // falling back to TckNo when VNo is empty. Together with the connection's data source
            // and the company number, it forms the source-system identifier for the call API.
            var company = (await SqlRowReader.Read(system, null, "SELECT VNo,TckNo FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
            var tax = OnlineReconciliationStore.Text(company, "VNo");
            if (tax == "") tax = OnlineReconciliationStore.Text(company, "TckNo");
            return await store.Call(mode, input, AramaMutabakatApiIstemcisi.SourceSystemBirlestir(c.DataSource, tax, menu.SirketNo), (tx, op) => Authorize(c, tx, mode, op, ct, store.Access), ct);
        }
        // All remaining actions go to the generic store command, and a plain ok is returned.
        await store.Command(mode, input, (tx, op) => Authorize(c, tx, mode, op, ct, store.Access), ct);
        return new { ok = true };
    }
    internal async Task<object> Transcript(string mode, int id, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo) throw new CardRuleException("Kayıt bulunamadı.", 404);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Derives the source-system identifier the same way as the call-* branch of Command.
        var company = (await SqlRowReader.Read(system, null, "SELECT VNo,TckNo FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        var tax = OnlineReconciliationStore.Text(company, "VNo");
        if (tax == "") tax = OnlineReconciliationStore.Text(company, "TckNo");
        return await (await Store(c, ct)).Transcript(mode, id, ct, AramaMutabakatApiIstemcisi.SourceSystemBirlestir(c.DataSource, tax, menu.SirketNo));
    }
    internal async Task<object> EmailBook(string mode, OnlineEmailWrite? input, CancellationToken ct)
    {
        // Only these three modes have an e-mail book. Any other mode is rejected before any
        // permission lookup.
        if (mode is not ("customer" or "babs" or "other"))
            throw new CardRuleException("E-posta rehberi modu geçersiz.", 400);
        // A null input is a read. Any input is an update and needs Duzenle.
        await Demand(mode, input is null ? "Oku" : "Duzenle", ct);
        if (Demo) return new { scope = Scope, rows = Array.Empty<object>(), writable = false };
        // An update additionally requires the customer write right.
        if (input is not null && !await identities.CanWriteCustomerAsync(menu.AktifKullanici, true, ct)) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        if (input is null)
        {
            var rows = await store.EmailBook(ct);
            return new
            {
                rows,
                writable = await identities.CanWriteCustomerAsync(menu.AktifKullanici, true, ct) &&
                    await Permission(mode, "Duzenle", ct),
            };
        }
        await store.UpdateEmails(
            mode,
            input,
            async (tx, op) =>
            {
                // Inside the update transaction, both the mode's program and program "4-1-1" must
                // allow the operation.
                await Authorize(c, tx, mode, op, ct, store.Access);
                await using var system = menu.SistemBaglantisiOlustur();
                await ErpProgramAuthorization.Demand(
                    c,
                    tx,
                    system.Database,
                    menu.AktifKullanici.Id,
                    menu.SirketNo,
                    "4-1-1",
                    op,
                    settings.CommandTimeoutSeconds,
                    ct
                );
            },
            ct
        );
        return new { ok = true };
    }
    /// <summary>
    /// Always works in "other" mode, so its permission comes from that mode's program.
    /// </summary>
    internal async Task<object> OtherDetails(CancellationToken ct)
    {
        await Demand("other", "Oku", ct);
        if (Demo) return new { scope = Scope, rows = Array.Empty<object>() };
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await (await Store(c, ct)).OtherDetails(ct);
    }
    internal async Task<object> Test(CancellationToken ct)
    {
        // A connection test needs only read permission on settings.
        await Demand("settings", "Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        // Settings are stored as record 0 of "settings" mode and mapped onto the API parameter
        // object.
        var p = OnlineReconciliationStore.Dto<BrivoVel.Server.Online.OnlineMutabakatParametreleri>(await store.Record("settings", 0, null, ct));
        using var api = new AramaMutabakatApiIstemcisi(p.AramaApiAdresi, p.AramaTenantId, p.AramaWriterKey);
        // On failure a fixed message is returned instead of the health check's own message.
        return api.SaglikKontrolu(out var message) ? new { ok = true, message } : new { ok = false, message = "Bağlantı testi başarısız. Servis adresi ve bağlantı tanımlarını kontrol edin." };
    }
    internal async Task<(byte[] bytes, string contentType, string name)> File(string mode, int id, string kind, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo) throw new CardRuleException("Dosya bulunamadı.", 404);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        // The pattern binds as mode is ("customer" or "babs"). A stored document is served from
        // the file branch below. When the stored bytes are missing or empty, a PDF is rendered on
        // the fly.
        if (kind == "document" && mode is "customer" or "babs")
        {
            var r = await store.Record(mode, id, null, ct);
            if (r.GetValueOrDefault("MutabakatDosya") is not byte[] { Length: > 0 })
                return (await store.Pdf(mode, r, null, renderer, ct), "application/pdf", "Mutabakat.pdf");
        }
        // Recordings are returned as WAV, named after the record id. For example, id 42 gives
        // "Arama-42.wav".
        if (kind == "recording") return (await store.Recording(mode, id, ct), "audio/wav", "Arama-" + id + ".wav");
        // Any other kind, including stored documents, is resolved by the store.
        return await store.File(mode, id, kind, ct);
    }
}
