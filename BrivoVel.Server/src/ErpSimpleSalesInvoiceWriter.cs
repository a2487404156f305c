/*
 * Writes one imported invoice inside a transaction that the caller supplies. It checks the input
 * and company ownership, takes the date lock and payment term, and picks a number when none is
 * given. It then checks for a duplicate number, inserts the Belgeler header with zero totals, and
 * inserts one BelgeDetaylari row per line while adding up the amounts. After the lines it writes
 * the totals back to the header and adds a CariHareketleri movement for a real customer. Finally
 * it logs the action and reads the saved header back. The connection, context and timeout are
 * shared by every query; any exception leaves rollback to the caller.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Writes imported invoices with their lines and customer movement into the ERP tables.
internal sealed class ErpSimpleSalesInvoiceWriter(SqlConnection db, SimpleInvoiceWriteContext context, int timeout)
{
    private readonly SqlConnection Db = db;
    private readonly SimpleInvoiceWriteContext Context = context;
    private readonly int Timeout = timeout;

    /// <summary>
    /// Looks up payment row ID 0 through Payment, so the same company rules apply.
    /// </summary>
    internal static async Task<Dictionary<string, object>> DefaultPayment(SqlConnection db, SqlTransaction t, string company, int timeout, CancellationToken ct)
        => await Payment(db, t, company, 0, timeout, ct);

    internal static async Task<Dictionary<string, object>?> Payment(SqlConnection db, SqlTransaction t, string company, int id, int timeout, CancellationToken ct)
    {
        // HOLDLOCK holds the payment row until the transaction ends, so its Gun value cannot
        // change before the invoice is stored.
        var row = (await SqlRowReader.Read(db, t, "SELECT ID,SirketKodu,Gun FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE ID=@id", timeout, ct, ("@id", id)))
            .SingleOrDefault();
        // A row owned by another company is rejected. The exception is row 0 with an empty company
        // code, which counts as shared: id 0 with "" passes, but id 5 with "" under company "X" is
        // denied. If no row is found, the method returns null.
        if (row != null && S(row, "SirketKodu") != company && (id != 0 || S(row, "SirketKodu") != ""))
            throw new ErpAccessDeniedException();
        // A null Gun would break both Due and the OdemeGun header column, so it is rejected here.
        if (row != null && row.GetValueOrDefault("Gun") == null)
            throw new CardRuleException("ERP ödeme tanımının gün değeri boş. Kaynak yardımcı bu tanımla kayıt yapamıyor.");
        return row;
    }

    /// <summary>
    /// Without a payment row the rules receive a null day count; otherwise Gun is converted to int.
    /// </summary>
    internal static DateTime Due(DateTime date, DateTime supplied, Dictionary<string, object>? payment)
        => ErpSimpleInvoiceRules.Due(date, supplied, payment == null ? null : Convert.ToInt32(payment["Gun"]));

    /// <summary>
    /// A missing or null field reads as an empty string, which the company comparisons rely on.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object> r, string field) => Convert.ToString(r.GetValueOrDefault(field)) ?? "";

    /// <summary>
    /// A missing or null field reads as 0, so an absent CariId turns into customer 0 and the
    /// movement insert is skipped.
    /// </summary>
    private static int I(IReadOnlyDictionary<string, object> r, string field) => r.GetValueOrDefault(field) == null ? 0 : Convert.ToInt32(r[field]);

    private Task<List<Dictionary<string,object>>> Rows(SqlTransaction t, string sql, CancellationToken ct, params (string key, object? value)[] args)
        => SqlRowReader.Read(Db, t, sql, Timeout, ct, args);

    /// <summary>
    /// Reads the table's column schema, checks the values against it, then writes with key 0. The
    /// returned int is used as the new BelgeId for the detail rows.
    /// </summary>
    private async Task<int> Insert(string table, string key, Dictionary<string, object?> values, SqlTransaction t, CancellationToken ct)
    {
        var columns = await SqlRecordSchema.Read(Db, t, table, Timeout, ct);
        SqlRecordSchema.Validate(columns, values, true);
        return await SqlRecordWriter.Write(Db, t, table, key, 0, values, Timeout, ct);
    }

    /// <summary>
    /// Here c is the customer row, w is the fallback warehouse and company holds the company flags.
    /// The method returns an anonymous result built from the header as read back.
    /// </summary>
    internal async Task<object> Write(SimpleInvoiceDocument f, Dictionary<string, object> c, Dictionary<string, object> w, Dictionary<string, object> company, SqlTransaction t, CancellationToken ct)
    {
        // A rate above zero also guards every later division by f.Rate, and the line count must
        // stay between 1 and 99999.
        if (f.PaymentId < 0 || f.SalespersonId < 0 || f.ProjectId < 0 || f.CustomerBranchId < 0 || f.Lines.Length == 0 || f.Lines.Length > 99999 || f.Currency <= 0 || f.Rate <= 0) throw new ArgumentException("Kaynak fatura kalemleri veya döviz bilgisi geçersiz.");
        // The customer, the fallback warehouse, each line's material and any line-specific
        // warehouse must all carry the context company code.
        if (S(c, "SirketKodu") != Context.Company || S(w, "SirketKodu") != Context.Company || f.Lines.Any(l => S(l.Material, "SirketKodu") != Context.Company || l.Warehouse != null && S(l.Warehouse, "SirketKodu") != Context.Company)) throw new ErpAccessDeniedException();
        // The date lock is taken before any row is written, so a locked period stops the whole
        // invoice.
        await ErpDocumentDateLock.Demand(Db, t, Context.Company, 3, f.Date, "Fatura", Timeout, ct);
        // The stored due date follows the invoice date plus the payment term's days.
        var defaultPayment = await Payment(Db, t, Context.Company, f.PaymentId, Timeout, ct);
        // Replaces only Due on a copy of the record; later code uses the new f.
        f = f with { Due = Due(f.Date, f.Due, defaultPayment) };
        // Header timestamps are stored in Turkey time.
        var now = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time");
        var user = Context.UserName + " · Web App";
        // The header warehouse is taken from the last line: lines with warehouses A then null give
        // w's ID.
        var customerId = I(c, "CariId"); var warehouseId = I(f.Lines[^1].Warehouse ?? w, "ID");
        var outgoing = ErpSimpleInvoiceRules.Outgoing(f.Type);
        // Direction -1 for outgoing and 1 otherwise; it fills GirisCikisKodu on both the lines and
        // the movement.
        var direction = outgoing ? -1 : 1;
        var number = f.Number;
        // Both flags must be the boolean true; null or any other type counts as false.
        var efatura = company.GetValueOrDefault("EfaturaKullanicisi") is true && c.GetValueOrDefault("Efatura") is true;
        if (string.IsNullOrEmpty(number))
        {
            // Outgoing invoices use dynamic numbering for e-invoices. They also use it
            // under e-archive when the customer has both tax fields present and at least one of
            // them filled.
            var dynamicAllowed = outgoing
                && (efatura || company.GetValueOrDefault("EarsivKullanicisi") is true
                    && c.GetValueOrDefault("VergiNo") != null && c.GetValueOrDefault("TckNo") != null && (S(c, "VergiNo") != "" || S(c, "TckNo") != ""));
            // Dynamic numbering uses scope kind 16 with subtype 1 for e-invoice and 2 otherwise;
            // standard numbering uses kind 3 with the invoice type.
            var scope = new ErpNumberScope(Context.Company, Context.UserId, Context.Department, dynamicAllowed ? 16 : 3, dynamicAllowed ? efatura ? 1 : 2 : f.Type);
            var options = await ErpNumbering.Read(Db, t, scope, ct, true);
            // A dynamic template owned by the current user is preferred, then the first standard
            // one; if neither exists the write stops.
            var selected = options.FirstOrDefault(n => n.Mode == "dynamic" && n.UserId == Context.UserId) ?? options.FirstOrDefault(n => n.Mode == "standard") ?? throw new CardRuleException("Fatura numarası için ERP şablonu bulunamadı.");
            // The previewed number is consumed in the same transaction, so a rollback also
            // releases it.
            number = selected.Preview; await ErpNumbering.Consume(Db, t, scope, selected.Mode, selected.Id, number, ct);
        }
        // Table locks keep this duplicate check safe against concurrent writes.
        var duplicate = f.CheckDuplicateNumber && (await Rows(t, "SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@number AND (@purchase=0 OR CariId=@customer) AND (@daily=0 OR CAST(Tarih AS date)=@day)", ct,
            ("@company", Context.Company), ("@number", number), ("@type", f.Type), ("@purchase", f.Type >= 5 && !f.NumberPerCustomer ? 0 : 1), ("@customer", customerId), ("@daily", f.NumberPerDate ? 1 : 0), ("@day", f.Date.Date))).Count > 0;
        // With @purchase 0 (type 5 or more without NumberPerCustomer) the number must be unique
        // across all customers; otherwise only within this customer. @daily narrows the check to
        // the same calendar day.
        if (duplicate) throw new CardRuleException("Aynı numaralı fatura zaten var.");
        var description = f.Description;
        // The header totals start at zero and are overwritten once all lines are summed.
        // Earsivfatura is set only when the invoice is not an e-invoice.
        var header = new Dictionary<string, object?>
        {
            ["Muhasebelesti"] = false, ["EklemeZamani"] = now, ["EkleyenKullaniciAdiSoyadi"] = user, ["EkleyenKullaniciId"] = Context.UserId,
            ["BelgeNo"] = f.Reference, ["Efatura"] = efatura, ["EfaturaSenaryo"] = efatura ? c.GetValueOrDefault("EfaturaSenaryo") : null,
            ["EfaturaSenaryoText"] = efatura ? c.GetValueOrDefault("EfaturaSenaryoText") : null, ["Eirsaliye"] = false, ["Earsivfatura"] = !efatura && company.GetValueOrDefault("EarsivKullanicisi") is true,
            ["GizliBelge"] = false, ["CariId"] = customerId, ["CariSubeId"] = f.CustomerBranchId, ["DovizTuru"] = f.Currency, ["DovizKuru"] = f.Rate, ["BankaId"] = 0, ["Banka"] = false,
            ["PersonelId"] = 0, ["Durumu"] = 0, ["EkKdv"] = 0m, ["Aciklama"] = description, ["GenelIskTutar1"] = 0m, ["GenelIsk1"] = 0m, ["IhracKayitli"] = false, ["IhracKayitliKdv"] = 0m,
            ["TevfikatTutar"] = 0m, ["Masraf"] = 0m, ["No"] = number, ["Ozelkod"] = "Aktarım", ["SirketKodu"] = Context.Company, ["Tarih"] = f.Date, ["Turu"] = f.Type,
            ["MiktarBrutKg"] = 0m, ["MiktarNetKg"] = 0m, ["MiktarHacimDs"] = 0m, ["Pesin"] = false, ["Vade"] = f.Due, ["BolumKodu"] = Context.Department, ["BankaHareketId"] = 0,
            ["Personel"] = false, ["PersonelFisId"] = 0, ["PersonelHareketId"] = 0, ["GvStopajTutari"] = 0m, ["SgkPrimKesintisiTutari"] = 0m, ["BorsaTescilUcretTutari"] = 0m,
            ["PlasiyerId"] = f.SalespersonId, ["AmbarId"] = warehouseId
        };
        // OdemeGun is set only when a payment row exists.
        if (defaultPayment != null) header["OdemeGun"] = defaultPayment["Gun"];
        var id = await Insert("Belgeler", "BelgeId", header, t, ct);
        decimal gross = 0, discount = 0, net = 0, tax = 0, extra = 0;
        for (var index = 0; index < f.Lines.Length; index++)
        {
            // A line without its own warehouse falls back to w, both for the row's AmbarKodu.
            var line = f.Lines[index].Line; var m = f.Lines[index].Material; var lineWarehouse = f.Lines[index].Warehouse ?? w;
            var quantity = line.Quantity;
            // An explicit UnitSequence above 0 is kept. Otherwise a blank unit or one equal to the
            // material's Brm1 gives sequence 1, and any other unit name gives 0.
            var unit = InvoiceUnits.Resolve(m, new InvoiceLineInput(UnitSequence: line.UnitSequence > 0 ? line.UnitSequence : string.IsNullOrWhiteSpace(line.Unit) || line.Unit == S(m, "Brm1") ? 1 : 0, UnitFactor: line.UnitFactor, Unit: line.Unit, MaterialId: I(m, "MalzemeId"), Quantity: quantity, Price: line.Price, Vat: line.Vat, Discounts: line.Discounts, Id: 0));
            var amounts = ErpSimpleInvoiceRules.Amounts(line);
            // AnaMiktari is the quantity in the base unit, e.g. 3 × factor 12 = 36. Currency
            // values divide by the rate, e.g. price 100 at rate 20 gives 5.
            var row = new Dictionary<string, object?>
            {
                ["TeknikServisMalzemeId"] = 0, ["MalzemeId"] = I(m, "MalzemeId"), ["Tarih"] = f.Date, ["No"] = number, ["GizliBelge"] = false, ["AnaMiktari"] = quantity * unit.Factor, ["BelgeId"] = id,
                ["BolumKodu"] = Context.Department, ["Brm"] = unit.Name, ["BrmCarpani"] = unit.Factor, ["BrmFiyati"] = amounts.Price, ["KdvOran"] = line.Vat, ["BrmSira"] = unit.Sequence,
                ["Aciklama"] = line.Description, ["DetayAciklama"] = line.DetailDescription, ["Brut"] = amounts.Gross, ["EkKdv"] = 0m, ["PlasiyerId"] = f.SalespersonId, ["PersonelId"] = 0,
                ["CariHesapId"] = customerId, ["CariHesapSubeId"] = f.CustomerBranchId,
                ["ProjeId"] = f.ProjectId, ["GirisCikisKodu"] = direction, ["IskTutari"] = amounts.Discount, ["Net"] = amounts.Net, ["Masraf"] = 0m, ["Miktar"] = quantity, ["Kdv"] = amounts.Tax,
                ["BorsaTescilUcretOrani"] = 0m, ["SgkPrimKesintisiOrani"] = 0m, ["GvStopajOrani"] = 0m, ["GenelIsk1"] = 0m, ["GenelIskTutar1"] = 0m, ["GenelTutar"] = amounts.Total,
                ["IsTanimId"] = 0, ["IsTanimKalemDetayId"] = 0, ["SirketKodu"] = Context.Company, ["Turu"] = f.Type, ["TevfikatPay"] = 0m, ["TevfikatPayda"] = 0m,
                ["TevfikatTutar"] = 0m, ["EkVergiTutari"] = amounts.ExtraTax, ["EkVergiKdvOrani"] = 0m, ["EkVergiOrani"] = line.ExtraTaxRate > 0 ? line.ExtraTaxRate : 0m, ["EkVergiKodu"] = line.ExtraTaxRate > 0 ? line.ExtraTaxCode : null,
                ["DovizTuru"] = f.Currency, ["DovizKuru"] = f.Rate, ["DovizBirimFiyat"] = line.Price / f.Rate, ["DovizGenelTutar"] = amounts.Total / f.Rate, ["OdemeId"] = 0, ["AmbarKodu"] = S(lineWarehouse, "AmbarKodu")
            };
            // Fills columns Isk1–Isk6 and their amounts, so both discount arrays need at least six
            // entries.
            for (var n = 1; n <= 6; n++) { row["Isk" + n] = line.Discounts[n - 1]; row["Isk" + n + "Tutar"] = amounts.Discounts[n - 1]; }
            // With automatic exemption enabled, a line with a 100% first discount gets exemption code 250.
            if ((company.GetValueOrDefault("EfaturaKismiIstisnaOtoYapilsin") is true || company.GetValueOrDefault("EfaturaTamIstisnaOtoYapilsin") is true) && line.Discounts[0] >= 100) row["KdvMuafiyetKodu"] = "250";
            await Insert("BelgeDetaylari", "ID", row, t, ct);
            // The running sums feed the header update and the customer movement.
            gross += amounts.Gross; discount += amounts.Discount; net += amounts.Net; tax += amounts.Tax; extra += amounts.ExtraTax;
        }
        // Gross and discount are not added; net 100, tax 20 and extra 5 give 125.
        var total = net + tax + extra;
        // The update goes straight through the writer by BelgeId, without the schema check that
        // Insert performs.
        await SqlRecordWriter.Write(Db, t, "Belgeler", "BelgeId", id, new() { ["Brut"] = gross, ["Isk"] = discount, ["Net"] = net, ["Kdv"] = tax, ["GenelToplam"] = total, ["EkVergiTutari"] = extra, ["DovizGenelToplam"] = total / f.Rate }, Timeout, ct);
        // Customer 0 gets no movement. Outgoing invoices post the total as Borc and incoming ones
        // as Alacak, with the full total left open.
        if (customerId > 0) await Insert("CariHareketleri", "ID", new() {
            ["Aciklama"] = description, ["DovizTutar"] = total / f.Rate, ["BolumKodu"] = Context.Department, ["CariId"] = customerId, ["HareketBelgeId"] = id, ["HareketModul"] = 3, ["SirketKodu"] = Context.Company,
            ["Turu"] = ErpSimpleInvoiceRules.MovementType(f.Type), ["Tutar"] = total, ["Tarih"] = f.Date, ["KayitTarihi"] = now, ["No"] = number, ["DovizKuru"] = f.Rate, ["DovizTuru"] = f.Currency,
            ["Vade"] = f.Due, ["PlasiyerId"] = f.SalespersonId, ["ProjeId"] = f.ProjectId, ["BelgeOzelKodu"] = "Aktarım", ["BelgeNo"] = number,
            ["AmbarId"] = warehouseId, ["GirisCikisKodu"] = direction, ["Alacak"] = outgoing ? 0m : total, ["Borc"] = outgoing ? total : 0m,
            ["AcikTutar"] = total, ["GizliBelge"] = false, ["KaydedenKullanici"] = user
        }, t, ct);
        await ErpBusinessLog.Write(Db, t, Timeout, Context.Company, Context.UserId, Context.LoginName, 3, 0, id, f.AuditTitle, true, ct);
        // The read filters by company too; a missing row throws, so the caller's transaction is
        // not committed.
        var saved = (await Rows(t, "SELECT No,GenelToplam FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", Context.Company))).SingleOrDefault() ?? throw new CardRuleException("Kaydedilen ERP faturası doğrulanamadı; işlem geri alındı.");
        return new { uepk = id, number = S(saved, "No"), total = Convert.ToDecimal(saved["GenelToplam"]), credit = false, message = "Aktarıldı. ERP belge id " + id.ToString() };
    }
}

/// <summary>
/// Shared conversions from SQL row dictionaries that read null and DBNull as zero or empty.
/// </summary>
internal static class ErpSqlValues
{
    /// <summary>
    /// Parses with the invariant culture, so a decimal point is read the same on every server
    /// locale.
    /// </summary>
    internal static decimal N(IReadOnlyDictionary<string, object> row, string field) => row.GetValueOrDefault(field) is null or DBNull ? 0 : Convert.ToDecimal(row[field], CultureInfo.InvariantCulture);
    /// <summary>
    /// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
    /// </summary>
    internal static int I(IReadOnlyDictionary<string, object> row, string field) => (int)N(row, field);
    internal static string S(IReadOnlyDictionary<string, object> row, string field) => Convert.ToString(row.GetValueOrDefault(field), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// True for the boolean true or any non-zero non-string value; strings, null and DBNull give
    /// false.
    /// </summary>
    internal static bool B(IReadOnlyDictionary<string, object> row, string field) => row.GetValueOrDefault(field) is true || row.GetValueOrDefault(field) is not (null or DBNull or string) && N(row, field) != 0;
}
