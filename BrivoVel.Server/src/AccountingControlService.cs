/*
 * Serves GET /api/accounting-control, which runs the accounting-control engine for a month and
 * returns summary and document rows. In demo mode (no database configured, or Platform:ForceDemo
 * set) the engine runs on an empty snapshot with no company. Otherwise the user must be allowed to
 * use the active company, hold read permission for program 13-2-9, and, if not an admin, must not
 * have price and amount fields closed. Company data are loaded and evaluated inside a serializable
 * transaction. Map turns the known exceptions into HTTP problem responses.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Application.AccountingControl;

namespace BrivoVel.Server;

internal sealed class AccountingControlService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    IConfiguration configuration)
{
    private const string Program = "13-2-9";

    internal async Task<object> Open(int? year, int? month, CancellationToken ct)
    {
        var now = DateTime.Today;
        // A missing year or month defaults to today's.
        var y = year ?? now.Year;
        var m = month ?? now.Month;
        if (y < 1753 || y > 9998 || m is < 1 or > 12) throw new ArgumentException("Ay ve yıl seçiniz.");
        // In demo mode, company stays empty and proof and companyScope stay "demo".
        var demo = !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
        var company = "";
        var proof = "demo";
        var companyScope = "demo";
        var cashIds = new Dictionary<int, int>();
        AccountingControlResult result;
        if (demo)
        {
            result = new AccountingControlEngine("", [], false).Run(new(), y, m);
        }
        else
        {
            await menu.YukleAsync(ct);
            var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
            if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, Program))
                throw new ErpAccessDeniedException();
            company = menu.SirketNo;
            companyScope = user.Id + ":" + menu.AktifSirket.Id;
            var access = await identities.CustomersAsync(user, company, ct, Program);
            await using var sys = menu.SistemBaglantisiOlustur();
            await sys.OpenAsync(ct);
            if (!user.Admin)
            {
                var perm = await SqlRowReader.Read(sys, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
                // A missing user row also denies access, not only a true flag.
                if (perm.Count != 1 || perm[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
            }
            // The company row must match both the active ID and the company code, or access is
            // denied. Its GizliBelgeMuhasebelestirilsin flag is passed to the engine.
            var options = (await SqlRowReader.Read(
                sys,
                null,
                "SELECT GizliBelgeMuhasebelestirilsin FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",
                settings.CommandTimeoutSeconds,
                ct,
                ("@id", menu.AktifSirket.Id), ("@company", company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            var context = new BankContext(company, menu.AktifSirket.Id, user.Id, user.DisplayName, access);
            await using var cn = menu.SirketBaglantisiOlustur();
            await cn.OpenAsync(ct);
            await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
            var store = new AccountingControlStore(cn, tx, context, settings.CommandTimeoutSeconds);
            var snapshot = await store.Load(y, m, ct);
            // Maps each cash voucher ID to its KasaId, with NULL becoming 0. It is later used to
            // add cashId to KASA document rows.
            cashIds = snapshot.KasaFisleri.ToDictionary(k => k.ID, k => k.KasaId ?? 0);
            // Unrestricted users get an empty department list; restricted users get their own
            // departments.
            result = new AccountingControlEngine(company, access.Unrestricted ? [] : access.Departments, options.GetValueOrDefault("GizliBelgeMuhasebelestirilsin") is true)
                .Run(snapshot, y, m);
            await tx.CommitAsync(ct);
            // Hex SHA-256 of a JSON object holding the company code, company id and user id.
            proof = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { company, context.CompanyId, user.Id })));
        }
        return new { title = "Muhasebeleştirme Kontrol Ekranı", module = Program, company, proof, companyScope, demo, year = y, month = m, requiredPermission = !demo,
            hint = "Seçili belgenin muhasebe önizlemesini açıp muhasebeleştirebilirsiniz.",
            summary = result.Summary.Select(s => AccountingControlWire.Row(s, s.Anahtar)),
            documents = result.Documents.Select(s => { var row = AccountingControlWire.Row(s, s.Anahtar + ":" + s.KaynakId); if (s.ModulKodu == "KASA") row["cashId"] = cashIds.GetValueOrDefault(s.KaynakId); return row; }) };
    }

    internal static void Map(WebApplication app)
    {
        // Error number 1205 (deadlock victim) and 1222 (lock request timeout) map to 409. Other
        // SQL errors map to 503, and CardRuleException keeps its own status.
        app.MapGet("/api/accounting-control", async (int? year, int? month, AccountingControlService service, CancellationToken ct) =>
        {
            try { return Results.Ok(await service.Open(year, month, ct)); }
            catch (ArgumentException e) { return Results.Problem(statusCode: 400, detail: e.Message); }
            catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Muhasebeleştirme kontrol ekranı için yetkiniz bulunmuyor."); }
            catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
            catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
            catch (SqlException e) when (e.Number is 1205 or 1222) { return Results.Problem(statusCode: 409, detail: "Kayıtlar eşzamanlı değişiyor. Listeyi yeniden yükleyin."); }
            catch (SqlException) { return Results.Problem(statusCode: 503, detail: "Muhasebeleştirme kontrol kayıtları okunamadı. Şirket veritabanı şemasını kontrol edin."); }
        });
    }
}
