/*
 * Runs every producer or professional receipt request through one access check, then hands a newly
 * opened company connection to a ProducerReceiptStore that does the actual work. Access loads the
 * menu, checks the user's customer permission for the program code of the receipt type, and reads
 * the user and company rows from the system database. It also reads the total scale from a JSON
 * rules file. Type 2 selects the producer rules and program "3-2-5", while other types use the
 * professional rules. Deleting a type 2 receipt needs "Cikar" on program "3-2-1" instead.
 */
using System.Data.Common;
using System.Text.Json;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace BrivoVel.Server;

/// <summary>
/// Keeps no state beyond the injected services, so each call reads the menu, user, company and
/// rules file again.
/// </summary>
internal sealed class ProducerReceiptService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
{
    /// <summary>
    /// Every permission check in this class passes the code returned here, so the receipt type
    /// decides which program's permissions apply.
    /// </summary>
    static string Program(int type) => type == 2 ? "3-2-5" : ProfessionalReceiptMode.Get(type).Program;

    /// <summary>
    /// The inspection flag lets a user whose prices are hidden continue, but only for read-only
    /// viewing.
    /// </summary>
    async Task<ProducerReceiptContext> Access(string permission, CancellationToken ct, int type = 2, bool inspection = false)
    {
        // Refuses whenever the ERP database is not configured or Platform:ForceDemo is true,
        // before any database is touched.
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Örnek ortamda makbuz mali kayıt işlemi kapalıdır.");
        }

        // This must run first, because AktifKullanici, SirketNo and AktifSirket are read from the
        // loaded menu.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici;
        // The customer list returned here goes into the BankContext, which limits the store to the
        // customers that identities allows.
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, Program(type));
        if (!await identities.CustomerPermission(user, permission, ct, Program(type)))
        {
            throw new ErpAccessDeniedException();
        }

        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Single throws if the user row is missing or appears more than once.
        var current = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        // Admins never have prices hidden. For other users the column hides prices only when it
        // holds boolean true, so null or non-boolean values count as false.
        bool hidePrices = !user.Admin && current.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool hide && hide;
        // Among the callers in this class, only Open passes inspection as true, and only when
        // inspecting an existing receipt.
        if (hidePrices && !inspection)
        {
            throw new ErpAccessDeniedException();
        }

        var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        // The rules file is read from disk on every call, and the JsonDocument is disposed when
        // the method returns.
        using var rules = JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", type == 2 ? "producer-receipt-rules.json" : "professional-receipt-rules.json")));
        var scale = rules.RootElement.GetProperty("sourceDefaults").GetProperty("totalScale").GetInt32();
        // The scale must be between 0 and 8 inclusive. For example, 2 is accepted and 9 is
        // rejected.
        if (scale < 0 || scale > 8)
        {
            throw new CardRuleException("ERP makbuz toplam hassasiyeti geçersiz.");
        }

        var bank = new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access);
        // The currency falls back to 1 when the column value is null. Each boolean flag counts
        // only when it is boolean true. Admins may always use secret documents. Department and
        // warehouse codes become empty strings when null.
        return new ProducerReceiptContext(bank, Convert.ToInt32(company.GetValueOrDefault("DovizTuru") ?? 1), scale, company.GetValueOrDefault("EmustahsilKullanicisi") is bool emusta && emusta, Convert.ToString(current.GetValueOrDefault("AktifBolum")) ?? "", Convert.ToString(current.GetValueOrDefault("AktifAmbarKodu")) ?? "", company, current.GetValueOrDefault("MuhasebelesmisKayitlariDegistirebilsin") is bool edit && edit, user.Admin || current.GetValueOrDefault("GizliBelgeKullanimi") is bool secret && secret, type, hidePrices);
    }

    /// <summary>
    /// The check does not run here; it is passed to the store as a callback, so the store decides
    /// when the rules source is verified.
    /// </summary>
    void Verify(int type)
    {
        new MaterialRelatedSourceRules(Path.Combine(environment.ContentRootPath, "Configuration")).Verify(type == 2 ? "producer-receipt-rules.json" : "professional-receipt-rules.json", 10, "ERP makbuz kaynağı değişmiş veya doğrulanamıyor. Kaynak eşlemesi ve testler uyarlanmadan kayıt yapılamaz.");
    }

    /// <summary>
    /// Access runs, and may throw, before the company connection is opened. The connection is
    /// disposed once the action's task completes, so the action must finish all database work
    /// before returning.
    /// </summary>
    async Task<object> With(string permission, Func<ProducerReceiptStore, Task<object>> action, CancellationToken ct, int type = 2)
    {
        var context = await Access(permission, ct, type);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await action(new ProducerReceiptStore(connection, context, settings.CommandTimeoutSeconds, () => Verify(type)));
    }

    /// <summary>
    /// This overload always uses type 2. Add and edit are checked against "3-2-5" but delete
    /// against "3-2-1", matching WithDelete.
    /// </summary>
    internal Task<object> List(CancellationToken ct, int? year = null) => With("Oku", async s => (object)new { rows = await s.List(ct, year), permissions = new { add = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, Program(2)), edit = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, Program(2)), delete = await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, "3-2-1") } }, ct);
    /// <summary>
    /// Here all three permissions are checked against the program of the given type.
    /// </summary>
    internal async Task<object> List(int type, int year, CancellationToken ct)
    {
        var context = await Access("Oku", ct, type);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await new ProducerReceiptStore(connection, context, settings.CommandTimeoutSeconds, () => Verify(type)).List(year, ct);
        var user = menu.AktifKullanici;
        var program = Program(type);
        return new { rows, permissions = new { add = await identities.CustomerPermission(user, "Ekle", ct, program), edit = await identities.CustomerPermission(user, "Duzenle", ct, program), delete = await identities.CustomerPermission(user, "Cikar", ct, program) } };
    }
    /// <summary>
    /// A positive id means an existing receipt, so it needs Duzenle; otherwise it needs Ekle.
    /// </summary>
    internal Task<object> RenewNumber(int type, string department, bool electronic, CancellationToken ct, int id = 0) => With(id > 0 ? "Duzenle" : "Ekle", s => s.RenewNumber(department, electronic, ct, id), ct, type);
    /// <summary>
    /// Merchant always works on type 2 receipts.
    /// </summary>
    internal Task<object> Merchant(int id, ReceiptMerchantCommand input, CancellationToken ct) => With("Duzenle", s => s.Merchant(id, input, ct), ct);
    internal Task<object> RecordPrint(int type, int id, ReceiptCommand input, CancellationToken ct) => With("Oku", s => s.RecordPrint(id, input, ct), ct, type);
    /// <summary>
    /// A copy creates a new receipt, so it needs Ekle rather than Oku.
    /// </summary>
    internal Task<object> Copy(int type, int id, CancellationToken ct) => With("Ekle", s => s.Open(id, 0, ct, true, true), ct, type);
    internal Task<object> Electronic(int type, int id, CancellationToken ct) => With("Oku", s => s.Electronic(id, ct), ct, type);
    internal Task<object> RecordInfo(int type, int id, int page, string? search, CancellationToken ct) => With("Oku", s => s.RecordInfo(id, page, search, ct), ct, type);
    internal Task<object> RecordDetail(int type, int id, int logId, CancellationToken ct) => With("Oku", s => s.RecordDetail(id, logId, ct), ct, type);
    internal Task<object> RelatedAccounting(int type, int id, CancellationToken ct) => With("Oku", s => s.RelatedAccounting(id, ct), ct, type);
    internal Task<object> DeletePreview(int type, int id, CancellationToken ct) => WithDelete(type, s => s.DeletePreview(id, ct), ct);
    internal Task<object> Delete(int type, int id, ReceiptCommand input, CancellationToken ct) => WithDelete(type, s => s.Delete(id, input, ct), ct);
    /// <summary>
    /// For type 2, read access is checked first, then an explicit Cikar on "3-2-1", and With
    /// repeats the read check before running the action. Other types need Cikar on their own
    /// program.
    /// </summary>
    private async Task<object> WithDelete(int type, Func<ProducerReceiptStore, Task<object>> action, CancellationToken ct)
    {
        if (type == 2)
        {
            await Access("Oku", ct, type);
            if (!await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, "3-2-1")) { throw new ErpAccessDeniedException(); }
            return await With("Oku", action, ct, type);
        }

        return await With("Cikar", action, ct, type);
    }

    /// <summary>
    /// The accounting callback uses the same connection as the store, and the store supplies the
    /// transaction value t, so the invoice is posted inside the store's own database work.
    /// </summary>
    internal async Task<object> Post(int type, int id, ReceiptCommand input, DocumentAccountingCodeService accounting, CancellationToken ct)
    {
        var context = await Access("Duzenle", ct, type);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new ProducerReceiptStore(connection, context, settings.CommandTimeoutSeconds, () => Verify(type)).Post(id, input, t => accounting.PostInvoice(connection, t, context.Bank, id, context.Company, ct), ct);
    }
    /// <summary>
    /// Inspecting needs an existing receipt, so inspect with id 0 throws before any access check.
    /// Inspect needs Oku, an existing id needs Duzenle, and id 0 needs Ekle.
    /// </summary>
    internal async Task<object> Open(int id, int customer, bool inspect, CancellationToken ct, int type = 2)
    {
        if (inspect && id <= 0)
        {
            throw new ArgumentException("İncelemek için mevcut makbuz seçin.");
        }

        var context = await Access(inspect ? "Oku" : id > 0 ? "Duzenle" : "Ekle", ct, type, inspect);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new ProducerReceiptStore(connection, context, settings.CommandTimeoutSeconds, () => Verify(type)).Open(id, customer, ct, inspect);
    }
    internal Task<object> Lookup(string kind, string search, CancellationToken ct, int type = 2) => With("Oku", s => s.Lookup(kind, search, ct), ct, type);
    internal Task<object> Numbers(string department, CancellationToken ct, int type = 2) => With("Ekle", s => s.Numbers(department, ct), ct, type);
    internal Task<object> Rate(int currency, DateTime date, CancellationToken ct, int type = 2) => With("Oku", s => s.Rate(currency, date, ct), ct, type);
    internal Task<object> CustomerInfo(int id, CancellationToken ct, int type = 2) => With("Oku", s => s.CustomerInfo(id, ct), ct, type);
    internal Task<object> MaterialInfo(int id, CancellationToken ct, int type = 2) => With("Oku", s => s.MaterialInfo(id, ct), ct, type);
    internal Task<object> Quote(int material, int sequence, DateTime date, CancellationToken ct, int type = 2) => With("Oku", s => s.Quote(material, sequence, date, ct), ct, type);
    internal Task<object> Prices(ProducerReceiptPriceRequest input,CancellationToken ct,int type=2)=>With("Oku",s=>s.Prices(input,ct),ct,type);
    /// <summary>
    /// Calculate, AmountEdit and Save take the type from the input document, so their type
    /// parameter is not used.
    /// </summary>
    internal Task<object> Calculate(ProducerReceiptInput input, CancellationToken ct, int type = 2) => With("Oku", s => s.Calculate(input, ct), ct, input.DocumentType);
    internal Task<object> AmountEdit(ProducerReceiptAmountEdit input, CancellationToken ct, int type = 2)=>With("Oku",s=>s.AmountEdit(input,ct),ct,input.Document.DocumentType);
    /// <summary>
    /// An input with a positive Id updates an existing receipt and needs Duzenle; otherwise it
    /// needs Ekle.
    /// </summary>
    internal Task<object> Save(ProducerReceiptInput input, CancellationToken ct, int type = 2) => With(input.Id > 0 ? "Duzenle" : "Ekle", s => s.Save(input, ct), ct, input.DocumentType);
}
