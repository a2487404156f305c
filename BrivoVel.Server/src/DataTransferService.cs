/*
 * Entry points for data transfer, each first passing Demand, which checks the platform setup, the
 * active user and access to the current company. Commands that write also check the matching add,
 * edit or remove permission before opening a company connection. The work then goes to a store or
 * reader. Company transfer settings, workbook upload, spreadsheet import, lookup context and
 * invoice XML export each use their own command code. Protectors get distinct purpose strings per
 * store, so a token issued by one feature cannot be opened by another.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class DataTransferService
{
    private FormMenu menu;

    private ErpIdentityService identities;

    private ErpDatabaseSettings settings;

    private Microsoft.Extensions.Configuration.IConfiguration config;

    private IDataProtectionProvider protection;

    public DataTransferService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, IDataProtectionProvider protection)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        this.config = config;
        this.protection = protection;
    }

    /// <summary>
    /// Gate called by every entry point: returns 409 without a configured ERP connection or when
    /// demo mode is forced, loads the menu to find the active user and company, and denies when the
    /// user may not use that company. The CustomersAsync result is not kept here; callers that need
    /// it call again.
    /// </summary>
    internal async Task<ErpIdentity> Demand(string code, CancellationToken ct)
    {
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Veri aktarımı için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }
        await menu.YukleAsync(ct);
        ErpIdentity user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        bool flag = await identities.CanUseCompanyAsync(user, menu.SirketNo, ct);
        if (!flag)
        {
            throw new ErpAccessDeniedException();
        }
        await identities.CustomersAsync(user, menu.SirketNo, ct, code);
        return user;
    }

    internal async Task<object> Companies(CancellationToken ct)
    {
        ErpIdentity user = await Demand("98-012", ct);
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Permission flags are returned with the rows so the client can offer actions;
        // SaveCompanies checks them again itself.
        return new
        {
            rows = await Store(c, user).List(ct),
            ekle = await identities.CustomerPermission(user, "Ekle", ct, "98-012"),
            duzenle = await identities.CustomerPermission(user, "Duzenle", ct, "98-012"),
            cikar = await identities.CustomerPermission(user, "Cikar", ct, "98-012")
        };
    }

    internal async Task<object> SaveCompanies(TransferCompanyCommand input, CancellationToken ct)
    {
        ErpIdentity user = await Demand("98-012", ct);
        DataTransferRules.ValidateCompanies(input);
        // New items (Id 0) need Ekle, existing ones need Duzenle, and any deletion needs Cikar;
        // e.g. Ids 0 and 5 with one deleted id check Ekle, Duzenle and Cikar once each.
        string[] permissions = input.Items.Select((TransferCompanyEdit r) => r.Id == 0 ? "Ekle" : "Duzenle").Concat((input.DeletedIds?.Count ?? 0) > 0 ? new string[1] { "Cikar" } : Array.Empty<string>()).Distinct()
            .ToArray();
        foreach (string perm in permissions)
        {
            bool flag = await identities.CustomerPermission(user, perm, ct, "98-012");
            if (!flag)
            {
                throw new ErpAccessDeniedException();
            }
        }
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, user).Save(input, ct);
    }

    private DataTransferCompanyStore Store(SqlConnection c, ErpIdentity user)
    {
        // The company store gets its own protector purpose, separate from the Excel import one.
        return new DataTransferCompanyStore(c, settings.CommandTimeoutSeconds, menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, protection.CreateProtector("Quantum.DataTransfer.Companies.v1"));
    }

    internal async Task<object> ReadWorkbook(HttpRequest request, CancellationToken ct)
    {
        await Demand("98-001", ct);
        IFormCollection form = await request.ReadFormAsync(ct);
        IFormFile file = form.Files.GetFile("file") ?? throw new ArgumentException("Excel dosyası seçin.");
        // 20971520 bytes is 20 × 1024 × 1024, the 20 MB limit named in the message.
        if (file.Length <= 0 || file.Length > 20971520)
        {
            throw new ArgumentException("Excel dosyası boş veya 20 MB sınırını aşıyor.");
        }
        // The extension is lowercased, so .XLSX is accepted.
        string name = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (!(name == ".xls" || name == ".xlsx"))
        {
            throw new ArgumentException(".xls veya .xlsx dosyası seçin.");
        }
        MemoryStream stream = new MemoryStream();
        try
        {
            await file.CopyToAsync(stream, ct);
            // The copy leaves the position at the end, so it is reset before the reader starts.
            stream.Position = 0L;
            return DataTransferWorkbookReader.Read(stream);
        }
        finally
        {
            stream.Dispose();
        }
    }

    internal async Task<object> Excel(DataTransferExcelCommand input, bool execute, CancellationToken ct)
    {
        ErpIdentity user = await Demand("98-001", ct);
        // Ekle is required for both preview and execute, before any database work.
        bool flag = await identities.CustomerPermission(user, "Ekle", ct, "98-001");
        if (!flag)
        {
            throw new ErpAccessDeniedException();
        }
        CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, "98-001");
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new DataTransferExcelStore(c, settings.CommandTimeoutSeconds, menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access, protection.CreateProtector("Quantum.DataTransfer.Excel.v1")).Run(input, execute, ct);
    }

    internal async Task<object> Context(string code, CancellationToken ct)
    {
        // Only these three command codes are accepted; the code also decides which lists are
        // loaded below.
        if (!(code == "98-001" || code == "98-004" || code == "98-013"))
        {
            throw new ArgumentException("Veri aktarım komutu geçersiz.");
        }
        ErpIdentity user = await Demand(code, ct);
        CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, code);
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        List<Dictionary<string, object?>> departments = await SqlRowReader.Read(c, null, "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", settings.CommandTimeoutSeconds, ct, ("@company", (object)menu.SirketNo));
        if (!access.Unrestricted)
        {
            // Restricted users see only the departments listed in their access.
            departments = departments.Where((Dictionary<string, object?> r) => access.Departments.Contains(Convert.ToString(r["code"]))).ToList();
        }
        // Warehouses are loaded for every accepted code except 98-013, and categories only for
        // 98-013.
        List<Dictionary<string, object?>> warehouses = ((code == "98-013") ? new List<Dictionary<string, object?>>() : (await SqlRowReader.Read(c, null, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", settings.CommandTimeoutSeconds, ct, ("@company", (object)menu.SirketNo))));
        List<Dictionary<string, object?>> list = ((code != "98-013") ? new List<Dictionary<string, object?>>() : (await SqlRowReader.Read(c, null, "SELECT Kategorikodu code,Adi name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company ORDER BY Kategorikodu", settings.CommandTimeoutSeconds, ct, ("@company", (object)menu.SirketNo))));
        return new
        {
            departments,
            warehouses,
            categories = list,
            canCreate = await identities.CustomerPermission(user, "Ekle", ct, code)
        };
    }

    internal async Task<object> ExportXml(DataTransferXmlExportCommand input, CancellationToken ct)
    {
        ErpIdentity user = await Demand("98-013", ct);
        CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, "98-013");
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        byte[] value = await new DataTransferXmlExportStore(c, settings.CommandTimeoutSeconds, menu.SirketNo, user, access).Export(input, ct);
        // The file name carries the local time as year_month_day__hour_minute_second.
        return Results.File(value, "application/xml", $"QuantumErp_Fatura_{DateTime.Now:yyyy_MM_dd__HH_mm_ss}.xml");
    }
}
