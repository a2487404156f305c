/*
 * Entry points of the voucher screen: list, open, save, delete, batch operations, lookups,
 * numbering, balances and totals. Each method calls Access with the permission its action needs,
 * usually on the voucher program. It then opens a company connection and hands the work to
 * AccountingVoucherStore or to a direct query scoped to the context's company. Calculate only
 * computes totals after its access check, and the static helpers format values.
 */
extern alias Platform;
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Platform::BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherService
{
    /// <summary>
    /// Callers may pass a different program for the access check.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> PrintRows(int id, CancellationToken ct, string accessProgram = Program)
    {
        var ctx = await Access("Oku", ct, accessProgram);
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).PrintRows(id, ct);
    }

    internal async Task<object> Batch(AccountingVoucherBatch input, bool execute, CancellationToken ct)
    {
        // Delete batches need Cikar and every other operation Duzenle. Execute returns only ok,
        // while preview returns the store's result.
        var ctx = await Access(input.Operation == "delete" ? "Cikar" : "Duzenle", ct, Program);
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        if (execute) { await Store(c, ctx).BatchExecute(input, ct); return new { ok = true }; }
        return await Store(c, ctx).BatchPreview(input, ct);
    }

    internal async Task<object> AccountRead(string code, int? year, string currency, CancellationToken ct)
    {
        // A year switches the check to program 13-1-1; without a year, 13-2-2 is used.
        var ctx = await Access("Oku", ct, year.HasValue ? "13-1-1" : "13-2-2");
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).AccountRead(code, year, currency, ct);
    }

    internal async Task<object> List(CancellationToken ct)
    {
        // Demo mode returns an empty list with every capability off and no database access.
        if (Demo) return new { demo = true, items = Array.Empty<object>(), capabilities = new { add = false, edit = false, delete = false } };
        var ctx = await Access("Oku", ct, Program);
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var items = await Store(c, ctx).List(ct);
        // The capability flags reflect the user's add, edit and delete rights on the voucher
        // program.
        return new
        {
            demo = false,
            items,
            capabilities = new
            {
                admin = ctx.Admin,
                add = await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Ekle", ct, Program),
                edit = await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Duzenle", ct, Program),
                delete = await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Cikar", ct, Program)
            }
        };
    }

    internal async Task<object> Open(int id, bool inspect, bool copy, CancellationToken ct)
    {
        // Inspect needs Oku; copying or a new voucher (id 0) needs Ekle; anything else needs
        // Duzenle.
        var ctx = await Access(inspect ? "Oku" : copy || id == 0 ? "Ekle" : "Duzenle", ct, Program);
        // A new voucher returns an empty shape without touching the database.
        if (id == 0) return new { id = 0, voucher = (object?)null, lines = Array.Empty<object>(), number = "", scope = ctx.Scope, hidden = false, locked = false };
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).Open(id, inspect, copy, ct);
    }

    internal async Task<object> Catalog(CancellationToken ct)
    {
        var ctx = await Access("Oku", ct, Program);
        using var c = erpForm.SirketBaglantisiOlustur();
        // The helper is declared before the connection opens but only runs after OpenAsync.
        Task<List<Dictionary<string, object?>>> Read(string sql) => SqlRowReader.Read(c, null, sql, settings.CommandTimeoutSeconds, ct, ("@company", ctx.Company));
        await c.OpenAsync(ct);
        var departments = await Read("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu");
        var projects = await Read("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu");
        var costs = await Read("SELECT Id id,Kodu code,Adi name FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company ORDER BY Kodu");
        var currencies = await Read("SELECT DovizTuru id,MerkezBankasıKodu code,MerkezBankasıKodu name FROM dbo.Dovizturleri ORDER BY DovizTuru");
        var warehouses = await Read("SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu");
        // Departments are filtered by the context's department rights; the other lists cover the
        // whole company.
        return new
        {
            departments = departments.Where(d => ctx.Department(d["code"])),
            projects, costs, currencies, warehouses,
            types = AccountingVoucherRules.Types.Select(t => new { id = t.Key, text = t.Value }),
            documentTypes = AccountingVoucherCatalog.DocumentTypes,
            paymentTypes = AccountingVoucherCatalog.PaymentTypes,
            canHidden = ctx.CanHidden, triState = ctx.TriState, hiddenDefault = ctx.HiddenDefault
        };
    }

    internal async Task<object> Accounts(string search, CancellationToken ct)
    {
        // Search is capped at 100 characters, and an empty search matches every leaf account.
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var ctx = await Access("Oku", ct, Program);
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // At most 101 matches are returned. CHARINDEX searches the code and name joined by a
        // space.
        var items = await SqlRowReader.Read(c, null, "SELECT TOP(101) a.Id id,a.Kod code,a.Adi name FROM dbo.MuhasebeHesapPlani a WHERE a.SirketKodu=@company AND " + SqlCardCodeLookup.AccountingLeaf("a")
            + " AND (@search=N'' OR CHARINDEX(@search,a.Kod+N' '+a.Adi)>0) ORDER BY a.Kod,a.Id", settings.CommandTimeoutSeconds, ct, ("@company", ctx.Company), ("@search", search));
        return new { items };
    }

    internal async Task<object> Numbers(string department, int type, CancellationToken ct)
    {
        // Unknown voucher types fail before access is checked.
        if (!AccountingVoucherRules.Types.ContainsKey(type)) throw new ArgumentException("Fiş türü geçersiz.");
        var ctx = await Access("Ekle", ct, Program);
        // The department must be one the user is allowed to use.
        if (!ctx.Department(department)) throw new ErpAccessDeniedException();
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Numbers are read for this company, user, department, scope value 11 and the voucher
        // type.
        var items = await ErpNumbering.Read(c, null, new ErpNumberScope(ctx.Company, ctx.UserId, department, 11, type), ct);
        return new { items };
    }

    internal async Task<object> Balance(string code, bool? hidden, CancellationToken ct)
    {
        // Codes longer than 100 characters are rejected before access is checked.
        if (code.Length > 100) throw new ArgumentException("Hesap kodu çok uzun.");
        var ctx = await Access("Oku", ct, Program);
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).Balance(code, hidden, ct);
    }

    internal async Task<object> Save(AccountingVoucherSave input, CancellationToken ct)
    {
        // Id 0 is a new voucher and needs Ekle; any other id needs Duzenle.
        var ctx = await Access(input.Id == 0 ? "Ekle" : "Duzenle", ct, Program);
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new { id = await Store(c, ctx).Save(input, ct) };
    }

    internal async Task<object> DeletePreview(int id, CancellationToken ct)
    {
        var ctx = await Access("Cikar", ct, Program);
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).DeletePreview(id, ct);
    }

    internal async Task<object> Command(AccountingVoucherCommand input, bool delete, CancellationToken ct)
    {
        var ctx = await Access(delete ? "Cikar" : "Duzenle", ct, Program);
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The same endpoint either deletes or sets the checked flag, depending on delete.
        if (delete) await Store(c, ctx).Delete(input, ct); else await Store(c, ctx).SetChecked(input, ct);
        return new { ok = true };
    }

    internal async Task<object> Calculate(List<AccountingVoucherAmount>? lines, int? selected, CancellationToken ct)
    {
        // Access is checked only outside demo mode, so demo users can still calculate totals.
        if (!Demo) await Access("Oku", ct, Program);
        // Null lists and lists of more than 1000 lines are rejected.
        if (lines == null || lines.Count > 1000) throw new ArgumentException("Satır sayısı geçersiz.");
        var totals = AccountingVoucherRules.Calculate(lines);
        if (selected is int index)
        {
            // The selected index must fall inside the list; for example, with three lines index 2
            // is valid and 3 is not. The balancing debit and credit for that line are then
            // returned with the totals.
            if (index < 0 || index >= lines.Count) throw new ArgumentException("Satır seçin.");
            var line = AccountingVoucherRules.BalanceLine(lines[index], totals);
            return new
            {
                totals = TotalsWire(totals),
                debit = line.Debit.ToString(CultureInfo.InvariantCulture),
                credit = line.Credit.ToString(CultureInfo.InvariantCulture)
            };
        }
        return TotalsWire(totals);
    }

    internal static bool Flag(Dictionary<string, object?> r, string key)
    {
        // True only for a boxed true; missing keys, null, DBNull and false all give false.
        object? value = r.GetValueOrDefault(key); return value is true;
    }

    /// <summary>
    /// Amounts use the invariant culture, so the decimal separator is always a dot.
    /// </summary>
    internal static object TotalsWire(Platform::BrivoVel.Application.AccountingVoucherTotals t) => new
    {
        debit = t.Debit.ToString(CultureInfo.InvariantCulture),
        credit = t.Credit.ToString(CultureInfo.InvariantCulture),
        difference = t.Difference.ToString(CultureInfo.InvariantCulture)
    };
}
