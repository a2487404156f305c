/*
 * Chart-of-accounts endpoints on program 13-1-1: list, open, save, delete, standard plan creation,
 * and preview or correction of account types. Each method checks Access for the permission its
 * action needs and passes the work to a new AccountPlanStore on a company connection.
 */
extern alias Platform;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Data.SqlClient;
using ExcelDataReader;
using Platform::BrivoVel.Application;
using Quantum.Shared;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherService
{
    internal async Task<object> PlanList(int status, int mode, CancellationToken ct)
    {
        // Demo mode returns an empty list, an empty scope and all capabilities off.
        if (Demo) return new { items = Array.Empty<object>(), demo = true, scope = "", capabilities = new { admin = false, add = false, edit = false, delete = false } };
        var ctx = await Access("Oku", ct, "13-1-1");
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var items = await new AccountPlanStore(c, ctx, settings.CommandTimeoutSeconds, VerifyAccountPlan).List(status, mode, ct);
        return new
        {
            items,
            demo = false,
            scope = ctx.Scope,
            capabilities = new
            {
                admin = ctx.Admin,
                add = await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Ekle", ct, "13-1-1"),
                edit = await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Duzenle", ct, "13-1-1"),
                delete = await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Cikar", ct, "13-1-1")
            }
        };
    }

    internal async Task<object> PlanOpen(int id, bool inspect, bool copy, CancellationToken ct)
    {
        // Inspect needs Oku; copying or a new account (id 0) needs Ekle; anything else needs
        // Duzenle.
        var ctx = await Access(inspect ? "Oku" : copy || id == 0 ? "Ekle" : "Duzenle", ct, "13-1-1");
        // A new account returns an empty shape without a database call.
        if (id == 0) return new { acc = (object?)null, belgeKod = "", scope = ctx.Scope };
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new AccountPlanStore(c, ctx, settings.CommandTimeoutSeconds, VerifyAccountPlan).Open(id, ct);
    }

    internal async Task<object> PlanSave(AccountPlanSave input, CancellationToken ct)
    {
        // A positive id is an edit and needs Duzenle; zero or negative ids need Ekle.
        var ctx = await Access(input.Id > 0 ? "Duzenle" : "Ekle", ct, "13-1-1");
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new AccountPlanStore(c, ctx, settings.CommandTimeoutSeconds, VerifyAccountPlan).Save(input, ct);
    }

    internal async Task<object> PlanDelete(AccountPlanDelete input, CancellationToken ct)
    {
        var ctx = await Access("Cikar", ct, "13-1-1");
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new AccountPlanStore(c, ctx, settings.CommandTimeoutSeconds, VerifyAccountPlan).Delete(input, ct);
    }

    internal async Task<object> PlanStandard(AccountPlanStandard input, CancellationToken ct)
    {
        var ctx = await Access("Oku", ct, "13-1-1");
        // Creating the standard plan is limited to admins, on top of read access.
        if (!ctx.Admin) throw new ErpAccessDeniedException();
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new AccountPlanStore(c, ctx, settings.CommandTimeoutSeconds, VerifyAccountPlan).CreateStandard(input, ct);
    }

    internal async Task<object> PlanTypes(AccountPlanTypes? input, CancellationToken ct)
    {
        var ctx = await Access("Oku", ct, "13-1-1");
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = new AccountPlanStore(c, ctx, settings.CommandTimeoutSeconds, VerifyAccountPlan);
        // Without input the store previews type corrections; with input it applies them.
        return input == null ? await store.PreviewTypes(ct) : await store.CorrectTypes(input, ct);
    }
}
