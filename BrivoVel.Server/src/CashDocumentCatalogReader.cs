/*
 * Loads the lookup lists a cash document editor needs for one company and returns them in one
 * anonymous object. Each list comes from its own SQL query through the local Rows helper.
 * Customers, banks, cash boxes and credit cards are then narrowed by the caller's department and
 * authority-code permissions from CashWriteContext. When sourceReceipt is true, most lists are
 * returned empty, projects and salespeople are narrowed by status, and type 1 is the only type
 * offered.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class CashDocumentCatalogReader
{
    /// <summary>
    /// A non-null sourceDepartments is returned as departments exactly as given, and the department
    /// permission filter is not applied to it.
    /// </summary>
    internal static async Task<object> Read(SqlConnection c, CashWriteContext context, int timeout, CancellationToken ct,
        bool sourceReceipt = false, object[]? sourceDepartments = null)
    {
        var departments = await Rows(
            "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu");
        var customers = sourceReceipt
            ? []
            : await Rows(
            "SELECT TOP(2001) CariId id,Kodu code,Adi name,YetkiKodu authorityCode FROM dbo.Cariler WHERE SirketKodu=@company AND (Aktif=1 OR Aktif IS NULL) ORDER BY Kodu");
        // TOP(2001) reads one row past the limit to detect an oversized customer list. In that
        // case no customers are sent at all: 2001 rows fetched gives an empty list.
        if (customers.Count > 2000)
        {
            customers = [];
        }
        var banks = sourceReceipt
            ? []
            : await Rows(
            "SELECT ID id,HesapKodu code,HesapAdi name,BolumKodu department,DovizTuru currencyId FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND (Aktif=1 OR Aktif IS NULL) ORDER BY HesapKodu");
        var cash = sourceReceipt
            ? []
            : await Rows(
            "SELECT ID id,KasaKodu code,Adi name,YetkiKodu authorityCode,DovizTuru currencyId FROM dbo.KasaKartlari WHERE SirketKodu=@company AND Aktif=1 ORDER BY KasaKodu");
        // In source-receipt mode the status filter is inserted before ORDER BY, so only projects
        // with Durumu=0 are listed.
        var projects = await Rows(
            "SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company" +
            (sourceReceipt ? " AND Durumu=0" : "") + " ORDER BY Kodu");
        // ISNULL(Aktif,1)=1 keeps salespeople whose Aktif is 1 or null.
        var salespeople = await Rows(
            "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company" +
            (sourceReceipt ? " AND ISNULL(Aktif,1)=1" : "") + " ORDER BY Adi");
        var accounts = sourceReceipt
            ? []
            : await Rows(
            "SELECT Id id,Kod code,Adi name FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company ORDER BY Kod");
        var currencies =
            await Rows(
            "SELECT DovizTuru id,[MerkezBankasıKodu] name FROM dbo.Dovizturleri ORDER BY DovizTuru");
        var creditCards = sourceReceipt
            ? []
            : await Rows(
            "SELECT k.Id id,k.KartAdi name,k.YetkiKodu authorityCode,b.BolumKodu department FROM dbo.KrediKartlari k JOIN dbo.BankaHesaplari b ON b.ID=k.BankaHesapId AND b.SirketKodu=k.SirketKodu WHERE k.SirketKodu=@company ORDER BY k.KartAdi");
        var cheques = sourceReceipt
            ? []
            : await Rows(
            "SELECT Id id,No code,BorcluAdi name,Tur type,Durumu status,COALESCE(NULLIF(DovizTutari,0),Tutar) amount,DovizTuru currencyId FROM dbo.Cekler WHERE SirketKodu=@company AND Durumu IN(0,1) ORDER BY No");
        // The amount is the currency amount when it is non-zero, otherwise Tutar, minus any
        // partial collection. For example, DovizTutari 0, Tutar 500 and ParcaliTahsilati 200 give
        // 300.
        var securities = sourceReceipt
            ? []
            : await Rows(
            "SELECT Id id,No code,BorcluAdi name,Tur type,Durumu status,COALESCE(NULLIF(DovizTutari,0),Tutar)-COALESCE(ParcaliTahsilati,0) amount,DovizTuru currencyId FROM dbo.Senetler WHERE SirketKodu=@company AND Durumu IN(0,1) ORDER BY No");
        sourceDepartments ??= departments.Where(row => context.CanDepartment(row["code"])).Select(row => (object)row).ToArray();
        // These Where filters run lazily over lists that are already loaded, so they are evaluated
        // when the result is enumerated. Cheques, securities, projects and accounts are not
        // filtered.
        var visibleCustomers = customers.Where(r => context.CanCode(r["authorityCode"]));
        var visibleBanks = banks.Where(r => context.CanDepartment(r["department"]));
        var visibleCash = cash.Where(r => context.CanCode(r["authorityCode"]));
        // A credit card is shown only if both its authority code and its bank account's department
        // are permitted.
        var visibleCards = creditCards.Where(r => context.CanCode(r["authorityCode"]) && context.CanDepartment(r["department"]));
        // cashNumberLimit is 16 when LimitNumber is set and null otherwise. canLockCash is granted
        // to admins or to users with LockCash.
        return new
        {
            departments = sourceDepartments, customers = visibleCustomers, banks = visibleBanks, cash = visibleCash,
            projects, salespeople, accounts, currencies, cheques = cheques, securities, creditCards = visibleCards,
            types = sourceReceipt ? [1] : CashDocumentRules.Types,
            canBankFee = context.CanHidden, bankFeeDefault = context.HiddenDefault, bankFeeTriState = context.TriState,
            cashNumberLimit = context.LimitNumber ? 16 : (int?)null, sourceReceipt,
            projectRequired = context.ProjectRequired, salespersonRequired = context.SalespersonRequired,
            purchaseSalespersonRequired = context.PurchaseSalespersonRequired, canUserAccount = context.Admin,
            canLockCash = context.Admin || context.LockCash
        };

        // Every query awaits SqlRowReader.Read, one after another, on the same connection, timeout
        // and token. Each query binds @company to context.Company, which limits every list to that
        // company.
        async Task<List<Dictionary<string, object?>>> Rows(string sql) =>
            await SqlRowReader.Read(c, null, sql, timeout, ct, ("@company", context.Company));
    }
}
