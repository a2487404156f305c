/*
 * Runs edit, delete or unpost on a source record that has been posted to accounting, for the
 * active user and company. It loads the menu state, checks company access, then reads the record's
 * Turu so it can refine the record definition, check permissions and check which types can be
 * edited. User and company flags from the system database go into a PostedRecordContext, and the
 * work is handed to PostedRecordStore.Execute. That call gets callbacks that lazily build an
 * AccountingVoucherStore to preview and remove the linked accounting voucher, and a callback that
 * inspects the record's owner rows.
 */
using System.Data;
using BrivoVel.Application;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;

internal sealed class PostedRecordService(
    FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    IConfiguration config, AccountingVoucherService accounting, AccountingVoucherSourceRules accountingSource,
    IWebHostEnvironment environment, IHttpContextAccessor? http = null)
{
    private readonly FormMenu menu = menu;
    private readonly ErpIdentityService identities = identities;
    private readonly ErpDatabaseSettings settings = settings;
    private readonly IConfiguration config = config;
    private readonly AccountingVoucherService accounting = accounting;
    private readonly AccountingVoucherSourceRules accountingSource = accountingSource;
    private readonly IHttpContextAccessor? http = http;
    internal async Task<object> Execute(string kind, int id, string? operation, PostedRecordCommand? command, CancellationToken ct)
    {
        // Only these three operations pass, and the id must be positive.
        if (id <= 0 || operation is not ("edit" or "delete" or "unpost")) throw new ArgumentException("Kaynak kayıt/işlem seçimi geçersiz.");
        // A kind-only definition supplies the table and key for the lookup below, and it is
        // replaced once Turu is known.
        var mode = PostedRecordDefinition.Get(kind);
        // In demo or unconfigured mode a read-only call gets a demo result, while a call with a
        // command is refused with 409.
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo"))
        {
            if (command is not null) throw new CardRuleException("Örnek ortamda muhasebe kaldırma kapalıdır.", 409);
            return new { Ok = false, Demo = true };
        }
        await menu.YukleAsync(ct);
        ErpIdentity user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        AccountingVoucherContext? accountingContext = null;
        // The voucher context is fetched with the "Cikar" permission on the first call and cached.
        // Later calls reuse it but build a new store on the same connection.
        async Task<AccountingVoucherStore> Store()
            => new(c, accountingContext ??= await accounting.CustomerSourceAccess("Cikar", ct), settings.CommandTimeoutSeconds, accountingSource.Verify);
        // This is set by the owners callback, and the preview callback passes whatever it holds at
        // that time, 0 until then.
        int directPosting = 0;
        await c.OpenAsync(ct);
        // CompanyCard and FixedAssetDepreciation select a constant 0 as Turu. A missing row or a
        // row from another company is reported as denied access, not as not found.
        Dictionary<string, object?>? h = (await SqlRowReader.Read(c, null, $"SELECT {(kind is "CompanyCard" or "FixedAssetDepreciation" ? "0 Turu" : "Turu")} FROM dbo.[{mode.Table}] WHERE [{mode.Key}]=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        mode = PostedRecordDefinition.Get(kind, Convert.ToInt32(h["Turu"] ?? 0));
        if (kind == "Cheque")
        {
            // A cheque's program comes from the request context and its type, and delete is
            // permitted only under program "4-2-4".
            var program = ChequeAccessOrigin.Program(http?.HttpContext, Convert.ToInt32(h["Turu"] ?? 0));
            if (program != "4-2-4" && operation == "delete") throw new ErpAccessDeniedException();
            mode = mode with { Program = program };
        }
        // Both "Oku" and either "Cikar" (delete) or "Duzenle" (edit and unpost) must be granted.
        foreach (var permission in new[] { "Oku", operation == "delete" ? "Cikar" : "Duzenle" })
            if (!await identities.CustomerPermission(user, permission, ct, mode.PermissionProgram(Convert.ToInt32(h["Turu"] ?? 0), operation, permission))) throw new ErpAccessDeniedException();
        if (operation == "edit")
        {
            // Edit is allowed only for types with a web editor. For example, Invoice types 2, 5
            // and 10 always pass, and Dekont passes only type 1. The check runs before any change,
            // so nothing has been removed yet.
            var allowed = kind switch
            {
                "Invoice" => Convert.ToInt32(h["Turu"] ?? 0) is 2 or 5 or 10 || InvoiceDocumentTypes.Editable(Convert.ToInt32(h["Turu"] ?? 0)),
                "Bank" => BankVoucherRules.Writable(Convert.ToInt32(h["Turu"] ?? 0)),
                "Cash" => CashDocumentRules.Types.Contains(Convert.ToInt32(h["Turu"] ?? 0)),
                "Customer" => CustomerVoucherRules.Types.Contains(Convert.ToInt32(h["Turu"] ?? 0)),
                "Cheque" => ChequeReceiptMode.Supported(Convert.ToInt32(h["Turu"] ?? 0)) || ChequeOperationMode.Supported(Convert.ToInt32(h["Turu"] ?? 0)),
                "Dekont" => Convert.ToInt32(h["Turu"] ?? 0) == 1,
                _ => true
            };
            if (!allowed) throw new CardRuleException("Bu kayıt türünün web düzenleyicisi henüz aktarılmadı. Muhasebe kaydı kaldırılmadı.", 409);
        }
        CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, mode.Program);
        using SqlConnection system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Single throws if no Kullanicilar row exists for the user.
        var user1 = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali,MuhasebelesmisKayitlariDegistirebilsin,OnaylanmisKayitlariDegistirebilsin FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        // Non-admins with the price and amount fields restriction are refused for every kind
        // except cheques.
        if (kind != "Cheque" && !user.Admin && user1.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        var company = (await SqlRowReader.Read(system, null, "SELECT MuhasebeFisiSilmeUyarisiGelmesinDirekSilsin FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        PostedRecordContext context = new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access, user.Admin || (user1.GetValueOrDefault("GizliBelgeKullanimi") is true), user.Admin, user1.GetValueOrDefault("OnaylanmisKayitlariDegistirebilsin") is true);
        var store = new PostedRecordStore(c, context, settings.CommandTimeoutSeconds);
        // Unpost triggers the voucher access check up front, so a denial is raised before the
        // store starts.
        if (operation == "unpost") await Store();
        // Preview passes the id only for Customer type 85. Keeping the voucher requires the
        // posted-record edit flag, an edit, and either Bank types 54 or 59 or an invoice that
        // CanPreserve. Direct deletion follows the company setting only for deletes or cheques.
        return await store.Execute(mode, id, operation, async (posting, t) =>
        {
            var accountingStore = await Store();
            return await accountingStore.PreviewSourcePosting(posting, t, ct, kind == "Customer" && Convert.ToInt32(h["Turu"] ?? 0) == 85 ? id : null, directPosting);
        }, async (posting, t) =>
        {
            var accountingStore = await Store();
            await accountingStore.RemoveSourcePosting(posting.Id, posting.Version, t, ct);
        }, ct, command, user1.GetValueOrDefault("MuhasebelesmisKayitlariDegistirebilsin") is true && (operation == "edit" && ((kind == "Bank" && Convert.ToInt32(h["Turu"] ?? 0) is 54 or 59) || (kind == "Invoice" && PostedInvoiceRules.CanPreserve(Convert.ToInt32(h["Turu"] ?? 0), true)))), operation == "delete" || kind == "Cheque" ? company.GetValueOrDefault("MuhasebeFisiSilmeUyarisiGelmesinDirekSilsin") is true : false, async owners =>
        {
            // The accounting voucher id is read from the first owner's header.
            directPosting = Convert.ToInt32(owners[0].Header.GetValueOrDefault("MuhasebeFisId") ?? 0);
            // Only bank edits and deletes go on to check linked invoices.
            if (kind != "Bank" || operation == "unpost") return;
            foreach (var owner in owners.Where(o => o.Table == "Belgeler"))
            {
                // Each linked Belgeler row needs "Oku" plus "Cikar" or "Duzenle" under the invoice
                // program for its own Turu.
                string invoiceProgram = PostedRecordDefinition.Get("Invoice", Convert.ToInt32(owner.Header.GetValueOrDefault("Turu") ?? 0)).Program;
                foreach (string permission in new[] { "Oku", operation == "delete" ? "Cikar" : "Duzenle" })
                    if (!await identities.CustomerPermission(user, permission, ct, invoiceProgram)) throw new ErpAccessDeniedException();
            }
        });
    }
}
