/*
 * Gates every collateral operation against the ERP: a screen mode is mapped to a program code,
 * then the active user, company, permissions and department are checked and company posting
 * settings are read from the system database into a CollateralContext. With and Read then open a
 * company connection and hand a CollateralStore built from that context to the actual work.
 * Command chooses the permission from the action and adds an accounting-department check for
 * accounting actions, while Posting also checks the user's amount-field restriction and resolves a
 * payment plan to its credit before posting.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CollateralService {
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly IConfiguration config;

    public CollateralService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config) {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        this.config = config;
    }

    /// <summary>
    /// Demo mode applies when the ERP database is not configured or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The returned code is the program key for permission checks; an unknown mode throws
    /// ArgumentException, which the endpoints turn into 400.
    /// </summary>
    internal static string Program(string mode) => mode switch {
        "guarantees" => "4-1-14",
        "credits" => "4-1-20",
        "payment" => "4-2-25",
        "plans" => "4-2-26",
        _ => throw new ArgumentException("Teminat ekranı geçersiz.")
    };

    /// <summary>
    /// Program runs first, so an invalid mode fails before the demo check, and in demo mode a 409
    /// CardRuleException is thrown. The user needs company access plus both "Oku" and the requested
    /// permission, and unless their customer scope is unrestricted, their current department (empty
    /// when none) must be in it.
    /// </summary>
    private async Task<CollateralContext> Access(string mode, string permission, CancellationToken ct) {
        string code = Program(mode);
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek ERP kayıt işlemleri kapalıdır.", 409, null);
        await menu.YukleAsync(ct);
        ErpIdentity user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)
            || !await identities.CustomerPermission(user, "Oku", ct, program: code)
            || !await identities.CustomerPermission(user, permission, ct, program: code))
                throw new ErpAccessDeniedException();
        CustomerAccess customers = await identities.CustomersAsync(user, menu.SirketNo, ct, code);
        string department = menu.BolumNo ?? "";
        if (!customers.Unrestricted && !customers.Departments.Contains(department))
            throw new ErpAccessDeniedException();
        // The system connection is used only for the company settings row and is disposed when
        // this method returns.
        await using SqlConnection c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var settingsRow = (await SqlRowReader.Read(c, null, """
SELECT GizliBelgeYapisiFiiliGercekSeklindeOlsun,MuhasebelestirmeAnindaYuvarlamaYapilsin,MuhasebelestirmeYuvarlamaMetodu,MuhasebelestirmeYuvarlamaFarkHesabiBorc
FROM dbo.Sirketler WHERE ID=@id
""", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket!.Id))).Single();
        var bank = new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, customers);
        // The flags count as set only when the column holds boolean true; a null rounding method
        // becomes 0.
        return new CollateralContext(bank, department,
            settingsRow["MuhasebelestirmeAnindaYuvarlamaYapilsin"] is true,
            Convert.ToInt32(settingsRow["MuhasebelestirmeYuvarlamaMetodu"] ?? 0),
            settingsRow["MuhasebelestirmeYuvarlamaFarkHesabiBorc"] as string,
            settingsRow["GizliBelgeYapisiFiiliGercekSeklindeOlsun"] is true);
    }

    /// <summary>
    /// Access runs before the company connection is opened, so a denied request never opens it. The
    /// connection is disposed only after work's task completes, so the store must not be used
    /// beyond that task.
    /// </summary>
    internal async Task<object> With(string mode, string permission, Func<CollateralStore, Task<object>> work, CancellationToken ct) {
        CollateralContext context = await Access(mode, permission, ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await work(new CollateralStore(c, context, settings.CommandTimeoutSeconds));
    }

    internal async Task<object> Read(string mode, CancellationToken ct) {
        string program = Program(mode);
        // Demo mode returns an empty list with every permission false instead of calling Access,
        // which would throw 409.
        if (Demo) return new {
            demo = true,
            scope = "demo",
            rows = Array.Empty<object>(),
            fields = CollateralFields.For(mode),
            permissions = new { add = false, edit = false, delete = false, accountAdd = false, accountDelete = false }
        };
        CollateralContext access = await Access(mode, "Oku", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        ErpIdentity user = menu.AktifKullanici!;
        // Add, edit and delete flags are checked against the screen's program, while the two
        // account flags use program "13-2-1".
        return new {
            demo = false,
            scope = access.Scope,
            rows = await new CollateralStore(c, access, settings.CommandTimeoutSeconds).List(mode, ct),
            fields = CollateralFields.For(mode),
            permissions = new {
                add = await identities.CustomerPermission(user, "Ekle", ct, program: program),
                edit = await identities.CustomerPermission(user, "Duzenle", ct, program: program),
                delete = await identities.CustomerPermission(user, "Cikar", ct, program: program),
                accountAdd = await identities.CustomerPermission(user, "Ekle", ct, program: "13-2-1"),
                accountDelete = await identities.CustomerPermission(user, "Cikar", ct, program: "13-2-1")
            }
        };
    }

    internal async Task<object> Command(string mode, string action, CollateralCommand input, CancellationToken ct) {
        // delete and delete-payment need "Cikar", pay needs "Ekle", post and unpost accounting
        // need only "Oku", and every other action needs "Duzenle".
        string permission = action is "delete" or "delete-payment" ? "Cikar" : action == "pay" ? "Ekle" :
            action is "post-accounting" or "unpost-accounting" ? "Oku" : "Duzenle";
        // Accounting actions, or any command that removes accounting, also require the accounting
        // department: "Ekle" for posting, "Cikar" otherwise. Access therefore runs twice here,
        // once for this guard and again inside With.
        if (action is "post-accounting" or "unpost-accounting" || input.RemoveAccounting) {
            CollateralContext guard = await Access(mode, permission, ct);
            await DemandAccountingDepartment(guard, action == "post-accounting" ? "Ekle" : "Cikar", ct);
        }
        if (action == "pay" && mode != "payment") throw new ArgumentException("Ödeme kayıt ekranından yapılmalıdır.");
        return await With(mode, permission, async s => new { id = await s.Command(mode, action, input, ct) }, ct);
    }

    /// <summary>
    /// Maps a posting code to the stage numbers Posting uses: 1 to 3 for credit stages and 4 for
    /// payment-plan postings.
    /// </summary>
    internal static int PostingStage(string code) => code switch {
        "ACILIS" => 1,
        "KESINLESME" => 2,
        "BEYANNAME" => 3,
        "ODEME" => 4,
        _ => throw new ArgumentException("Akreditif muhasebe aşaması geçersiz.")
    };

    /// <summary>
    /// Repeats the Access permission and department pattern for program "13-2-1", but against the
    /// department already recorded in the collateral context.
    /// </summary>
    private async Task DemandAccountingDepartment(CollateralContext context, string permission, CancellationToken ct) {
        ErpIdentity user = menu.AktifKullanici!;
        if (!await identities.CustomerPermission(user, "Oku", ct, program: "13-2-1")
            || !await identities.CustomerPermission(user, permission, ct, program: "13-2-1"))
                throw new ErpAccessDeniedException();
        CustomerAccess customers = await identities.CustomersAsync(user, menu.SirketNo, ct, "13-2-1");
        if (!customers.Unrestricted && !customers.Departments.Contains(context.Department))
            throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Reading and saving both demand accounting "Ekle". Stage 4 is authorised against the plans
    /// screen, and stages 1 to 3 against credits.
    /// </summary>
    internal async Task<object> Posting(int stage, int id, CollateralPostingSave? input, CancellationToken ct) {
        CollateralStore.Stage(stage);
        CollateralContext context = await Access(stage == 4 ? "plans" : "credits", "Oku", ct);
        await DemandAccountingDepartment(context, "Ekle", ct);
        await using SqlConnection system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var userRows = await SqlRowReader.Read(system, null,
            "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", context.Bank.UserId));
        // Admins skip this check; anyone else needs exactly one user row without the
        // amount-fields-closed flag set.
        if (!menu.AktifKullanici!.Admin && (userRows.Count != 1
            || (userRows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed)))
                throw new ErpAccessDeniedException();
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        int creditId = id;
        // For stage 4 the id is a payment-plan id. It is resolved to its credit only when that
        // credit belongs to the current company, otherwise the request is denied with 403.
        if (stage == 4) {
            var owner = await SqlRowReader.Read(c, null,
                "SELECT p.AkreditifId FROM dbo.AkreditifOdemePlani p JOIN dbo.Akreditifler a ON a.Id=p.AkreditifId AND a.SirketKodu=@company WHERE p.Id=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Bank.Company));
            if (owner.Count != 1) throw new ErpAccessDeniedException();
            creditId = Convert.ToInt32(owner[0]["AkreditifId"]);
        }
        // For example, plan 57 of credit 12 calls Posting(12, 4, 57, ...), while stages 1 to 3
        // pass the credit id and plan id 0.
        return await new CollateralStore(c, context, settings.CommandTimeoutSeconds).Posting(creditId, stage, stage == 4 ? id : 0, input, ct);
    }
}
