/*
 * Gates and serves every personnel-voucher operation (listing, opening, numbering, saving,
 * deleting, payroll breakdowns, person assignment and attached documents) for the active user and
 * company. Each operation first calls Demand with the permission it needs. Demand returns the
 * customer access and a company cash-payment flag, and the operation passes both into a
 * PersonnelVoucherStore or PersonnelAttachmentStore built on a fresh company connection. Mutating
 * calls also pass the client's Scope string through CheckScope. A request prepared under another
 * user or company session is then refused with 409 before any database work.
 */
using System.Data;
using System.IO;
using BrivoVel.Application;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application.PersonnelPayroll;

namespace BrivoVel.Server;

/// <summary>
/// Holds no per-request state of its own; the active user, company and department all come from the
/// injected FormMenu after Demand has loaded it.
/// </summary>
internal sealed class PersonnelVoucherService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, InvoiceEditorService invoices)
{
    /// <summary>
    /// Program code used for every customer-permission check in this class, except the separate
    /// "7-3-1" check in Summary.
    /// </summary>
    private const string Program = "7-2-1";
    /// <summary>
    /// Session fingerprint of user id, company id and a fixed suffix, e.g. user 5 in company 3
    /// gives "5:3:personnel-vouchers"; List and Open hand it to the client, and later calls must
    /// echo it back.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:personnel-vouchers";

    /// <summary>
    /// Authorises a request and returns the customer access plus whether the company books
    /// personnel bank movements as a single record; any failed check throws
    /// ErpAccessDeniedException.
    /// </summary>
    private async Task<(CustomerAccess Customer, bool CashPayment)> Demand(string action, CancellationToken ct)
    {
        // Refuses before touching the menu when the database is not configured or the platform is
        // forced into demo mode.
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new ErpAccessDeniedException();
        // The menu must be loaded before AktifKullanici and SirketNo are read below.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Requires company access, read permission and the requested action; when action is "Oku"
        // the same permission is simply checked twice.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(user, "Oku", ct, Program) ||
            !await identities.CustomerPermission(user, action, ct, Program)) throw new ErpAccessDeniedException();
        // Users and companies live in the system database, so this uses the system connection
        // rather than the company one.
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var user_ = await SqlRowReader.Read(c, null, "SELECT PersonelMaasBilgisiVeHareketGoremez FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
        // Denies access when the user row is not found exactly once or when the user is barred
        // from seeing personnel salary data.
        if (user_.Count != 1 || user_[0]["PersonelMaasBilgisiVeHareketGoremez"] is true) throw new ErpAccessDeniedException();
        var company = await SqlRowReader.Read(c, null, "SELECT PersonelBankaHareketiTekKayittaAktarilsin FROM dbo.Sirketler WHERE SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        // A missing company row yields false for the cash flag; more than one matching row makes
        // SingleOrDefault throw.
        return (await identities.CustomersAsync(user, menu.SirketNo, ct, Program), company.SingleOrDefault()?.GetValueOrDefault("PersonelBankaHareketiTekKayittaAktarilsin") is true);
    }

    /// <summary>
    /// Compares the client-sent scope with the current one and answers 409 so the client reopens
    /// the voucher.
    /// </summary>
    private void CheckScope(string scope) { if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Fişi yeniden açın.", 409); }

    /// <summary>
    /// Reports add, edit and delete rights for the client's buttons; it performs no Demand itself
    /// and relies on the caller having done so.
    /// </summary>
    private async Task<object> Permissions(CancellationToken ct)
    {
        var add = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, Program);
        var edit = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, Program);
        var delete = await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, Program);
        return new { add, edit, delete };
    }

    internal async Task<object> Number(PersonnelVoucherNumber input, CancellationToken ct)
    {
        // Asking for a number on an existing voucher needs edit rights; a new voucher needs add
        // rights.
        var context = await Demand(input.Id > 0 ? "Duzenle" : "Ekle", ct);
        CheckScope(input.Scope);
        // Restricted customers may only number vouchers in departments listed in their access.
        if (input.Id < 0 || !PersonnelVoucherRules.Types.Contains(input.Type) || string.IsNullOrWhiteSpace(input.Department) || !context.Customer.Unrestricted && !context.Customer.Departments.Contains(input.Department)) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps the read, consume and re-read of the number sequence atomic
        // against concurrent requests.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // For an existing voucher the stored type must match the requested one, so a number from
        // another type's sequence cannot be taken.
        if (input.Id > 0 && Convert.ToInt32((await Store(c, context).Row(input.Id, tx, ct))["Turu"]!) != input.Type) throw new ErpAccessDeniedException();
        var scope = new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, input.Department, 18, input.Type);
        // Only the "standard" numbering template is used; without one the request fails with 409.
        var current = (await ErpNumbering.Read(c, tx, scope, ct, true)).FirstOrDefault(n => n.Mode == "standard") ?? throw new CardRuleException("Standart numara şablonu bulunamadı.", 409);
        await ErpNumbering.Consume(c, tx, scope, current.Mode, current.Id, current.Preview, ct);
        // Re-reads the same template after Consume and returns its preview as it stands after
        // consumption.
        var next = (await ErpNumbering.Read(c, tx, scope, ct, true)).First(n => n.Id == current.Id && n.Mode == current.Mode);
        // The business log row is written inside the transaction, so it is rolled back together
        // with the number if commit is not reached.
        await ErpBusinessLog.Write(c, tx, settings.CommandTimeoutSeconds, menu.SirketNo, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, 18, input.Type, current.Id, "Personel fişi yeni numara ver", false, ct);
        await tx.CommitAsync(ct);
        return new { no = next.Preview };
    }

    internal async Task<object> Calculate(PersonnelVoucherCalculation input, CancellationToken ct)
    {
        await Demand("Oku", ct);
        CheckScope(input.Scope);
        // Year bounds stay inside the SQL Server datetime range, which starts at 1753.
        if (input.PersonId <= 0 || input.Month is <1 or >12 || input.Year is < 1753 or > 9998 || input.Values == null) throw new ArgumentException("Puantaj hesabı geçersiz.");
        // Only the decimal columns of the type-5 line layout are parsed; a null value becomes 0.
        var values = PersonnelRules.Parse(PersonnelVoucherRules.LineFields(5).Where(f => f.Kind == "decimal").ToArray(), input.Values).ToDictionary(p => p.Key, p => Convert.ToDecimal(p.Value ?? 0));
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var payroll = await new PersonnelStore(c, menu.SirketNo, settings.CommandTimeoutSeconds).Payroll(input.PersonId, input.Month, input.Year, null, ct);
        return new { values = PersonnelVoucherPayroll.Breakdown(payroll, input.PersonId, input.Month, input.Year, values) };
    }

    /// <summary>
    /// The list response also carries the scope and the permission flags the client needs for later
    /// calls.
    /// </summary>
    internal async Task<object> List(CancellationToken ct)
    {
        var context = await Demand("Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Store(c, context).List(ct);
        var newTypes = PersonnelVoucherRules.NewTypes.Select(type => new { type, title = PersonnelVoucherRules.Title(type), newRecord = true });
        // Four legacy invoice types are offered with newRecord false beside the types that can be
        // created here.
        var legacy = new (int Type, string Title)[] { (51, "Personelden Alım Faturası"), (54, "Personelden Alınan Hizmet Faturası"), (58, "Personele Satış Faturası"), (59, "Personele Verilen Hizmet Faturası") }.Select(m => new { type = m.Type, title = m.Title, newRecord = false });
        return new { rows, types = newTypes.Concat(legacy), scope = Scope, permissions = await Permissions(ct) };
    }

    internal async Task<object> Open(int id, int type, bool copy, CancellationToken ct)
    {
        if (id < 0) throw new ArgumentException("Fiş kimliği geçersiz.");
        // Uses non-short-circuit OR; a new voucher or a copy requires add rights, while viewing
        // needs only read.
        var context = await Demand(id == 0 | copy ? "Ekle" : "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, context);
        // A new voucher defaults its department to the menu's department, then the user's default,
        // then an empty string.
        var row = id == 0
            ? new Dictionary<string, object?> { ["Turu"] = type, ["Tarih"] = DateTime.Today, ["IlgiliAy"] = DateTime.Today.Month, ["Durumu"] = 0, ["BolumKodu"] = menu.BolumNo ?? menu.AktifKullanici.DefaultDepartmentCode ?? "", ["GizliBelge"] = false }
            : await store.Row(id, null, ct);
        // For existing vouchers the stored type replaces the type parameter, so the caller cannot
        // relabel a record.
        type = Convert.ToInt32(row["Turu"]!);
        if (!PersonnelVoucherRules.Types.Contains(type)) throw new CardRuleException("Bu eski fiş türünün kayıt modu henüz doğrulanmadı.", 409);
        var department = Convert.ToString(row["BolumKodu"]) ?? "";
        var numbers = await ErpNumbering.Read(c, null, new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, department, 18, type), ct);
        // New vouchers and copies only show a preview number; the sequence is consumed separately
        // through Number.
        if (id == 0 | copy) row["No"] = numbers.FirstOrDefault(n => n.Mode == "standard")?.Preview ?? "";
        // A copy keeps the source voucher's lines because id is still positive here.
        var lines = id == 0 ? new List<Dictionary<string, object?>>() : await store.Lines(id, null, ct);
        // A copy is returned with id 0 and an empty version, so saving it creates a new record.
        return new
        {
            id = copy ? 0 : id, type, title = PersonnelVoucherRules.Title(type), amountMode = PersonnelVoucherRules.AmountMode(type), scope = Scope,
            version = id > 0 && !copy ? await store.Version(id, null, ct) : "", row = CardRecordValues.Text(row), lines = lines.Select(CardRecordValues.Text),
            fields = PersonnelVoucherRules.Header, columns = PersonnelVoucherRules.LineFields(type), numbers = numbers.Where(n => n.Mode == "standard"),
            readOnly = id > 0 && !copy && (!await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, Program) || Convert.ToInt32(row.GetValueOrDefault("BordroFisId") ?? 0) > 0),
            cash = id == 0 | copy ? PersonnelVoucherRules.Cash(type) : Convert.ToInt32(row.GetValueOrDefault("KasaId") ?? 0) > 0
        };
    }

    internal async Task<object> Save(PersonnelVoucherSave input, CancellationToken ct)
    {
        var context = await Demand(input.Id == 0 ? "Ekle" : "Duzenle", ct);
        CheckScope(input.Scope);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, context);
        // Warnings are read from the store after Save completes, so they reflect that save.
        return new { id = await store.Save(input, ct), warnings = store.warnings };
    }

    internal async Task<object> Delete(PersonnelVoucherCommand input, CancellationToken ct)
    {
        var context = await Demand("Cikar", ct);
        CheckScope(input.Scope);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c, context).Delete(input, ct);
        return new { ok = true };
    }

    internal async Task<object> Lookup(string kind, string search, CancellationToken ct)
    {
        var context = await Demand("Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, context).Lookups(kind, search, ct);
    }

    /// <summary>
    /// Builds a store for one connection and request, passing the linked-invoice delete callback
    /// and the cash-payment flag from Demand.
    /// </summary>
    private PersonnelVoucherStore Store(SqlConnection c, (CustomerAccess Customer, bool CashPayment) context) =>
        new PersonnelVoucherStore(c, menu.SirketNo, settings.CommandTimeoutSeconds, context.Customer, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, invoices.DeletePersonnelLinkedInvoice, context.CashPayment);

    private PersonnelAttachmentStore Documents(SqlConnection c, (CustomerAccess Customer, bool CashPayment) context) =>
        new PersonnelAttachmentStore(c, menu.SirketNo, settings.CommandTimeoutSeconds, async (id, tx, ct) => { await Store(c, context).Row(id, tx, ct); }, "Personel fişi belgesi", false, true);

    internal async Task<object> Assign(PersonnelVoucherAssignment input, CancellationToken ct)
    {
        await Demand("Oku", ct);
        CheckScope(input.Scope);
        // WageType may be null, which means no wage-type filter; the person list is capped at
        // 10000 ids.
        if (!PersonnelVoucherRules.Types.Contains(input.Type) || input.PersonIds == null || input.PersonIds.Length > 10000 || input.Month is < 1 or > 12 || input.Year is < 1753 or > 9998 || input.WageType is < 0 or > 3) throw new ArgumentException("Personel atama isteği geçersiz.");
        if (input.Action is not ("all" or "salary" or "premium" or "balance" or "prorate" or "extra" or "premiumPersons" or "extraPersons")) throw new ArgumentException("Personel atama komutu geçersiz.");
        // Balance assignment is refused for voucher types below 10.
        if (input.Action == "balance" && input.Type < 10) throw new CardRuleException("Alacak bakiyesi atama bu fiş türünde kullanılamaz.");
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var people = await SqlRowReader.Read(c, null, "SELECT * FROM dbo.Personel WHERE SirketKodu=@company ORDER BY Kodu,PersonelId", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        // Adding actions ignore PersonIds and pick every active person, filtered by wage type when
        // one is given.
        bool adding = input.Action is "all" or "premiumPersons" or "extraPersons";
        // Other actions require every requested id to belong to this company; a single unknown id
        // denies the whole request.
        if (!adding && input.PersonIds.Any(id => !people.Any(p => Convert.ToInt32(p["PersonelId"]) == id))) throw new ErpAccessDeniedException();
        people = people.Where(p => adding ? p["Aktif"] is true && (!input.WageType.HasValue || Convert.ToInt32(p.GetValueOrDefault("UcretTuru")) == input.WageType) : input.PersonIds.Contains(Convert.ToInt32(p["PersonelId"]))).ToList();
        // Balance per person is total debit minus total credit, with nulls counted as 0.
        var balances = input.Action == "balance" ? await SqlRowReader.Read(c, null, "SELECT PersonelId,SUM(ISNULL(Borc,0)-ISNULL(Alacak,0)) Balance FROM dbo.PersonelHareketleri WHERE SirketKodu=@company GROUP BY PersonelId", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo)) : [];
        var rows = new List<Dictionary<string, object?>>();
        foreach (var person in people)
        {
            static decimal Dec(string key, Dictionary<string, object?> a) => Convert.ToDecimal(a.GetValueOrDefault(key) ?? 0);
            decimal premium = Dec("TanimliPrim1", person) + Dec("TanimliPrim2", person) + Dec("TanimliPrim3", person);
            decimal extra = Dec("TanimliEkOdeme1", person) + Dec("TanimliEkOdeme2", person) + Dec("TanimliEkOdeme3", person);
            // premiumPersons and extraPersons skip people with no positive defined premium or
            // extra payment.
            if (input.Action == "premiumPersons" && Dec("TanimliPrim1", person) <= 0 && Dec("TanimliPrim2", person) <= 0 && Dec("TanimliPrim3", person) <= 0) continue;
            if (input.Action == "extraPersons" && Dec("TanimliEkOdeme1", person) <= 0 && Dec("TanimliEkOdeme2", person) <= 0 && Dec("TanimliEkOdeme3", person) <= 0) continue;
            int id = Convert.ToInt32(person["PersonelId"]);
            // Amount is null for "all", premiumPersons and extraPersons. For "balance", only a
            // credit balance is returned as a positive amount: debit 100 and credit 250 give -150,
            // so 150.
            decimal? Amount = input.Action switch
            {
                "salary" => Dec("Maasi", person),
                "premium" => premium,
                "extra" => extra,
                "prorate" => PersonnelVoucherPayroll.Prorated(Dec("Maasi", person), person.GetValueOrDefault("IseBaslangicTarihi") as DateTime?, person.GetValueOrDefault("AyrilmaTarihi") as DateTime?, input.Year, input.Month),
                "balance" => balances.FirstOrDefault(b => Convert.ToInt32(b["PersonelId"]) == id)?.GetValueOrDefault("Balance") is decimal balance && balance < 0 ? -balance : null,
                _ => null
            };
            // Full name is first name and surname joined by a space; a null part becomes an empty
            // string.
            rows.Add(new Dictionary<string, object?> { ["PersonelId"] = id, ["Kodu"] = person["Kodu"], ["Adi"] = Convert.ToString(person["Adi"]) + " " + Convert.ToString(person["Soyad"]), ["Tutar"] = Amount });
        }
        return new { rows };
    }

    internal async Task<object> Documents(int id, CancellationToken ct)
    {
        var context = await Demand("Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new
        {
            rows = await Documents(c, context).List(id, null, ct)
        };
    }

    internal async Task<IResult> Download(int id, int document, CancellationToken ct)
    {
        var context = await Demand("Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var row = await Documents(c, context).Document(id, document, null, ct);
        // The path is stripped from the stored file name, a null name falls back to a fixed name,
        // and non-byte content is sent as an empty file.
        return Results.File(row.GetValueOrDefault("Belge") as byte[] ?? [], "application/octet-stream", Path.GetFileName(Convert.ToString(row["DosyaAdi"])) ?? "personel-fisi-belgesi");
    }

    internal async Task<object> SaveDocument(PersonnelDocumentSave input, bool delete, CancellationToken ct)
    {
        // Deleting a document needs delete rights; adding or changing one needs edit rights.
        var context = await Demand(delete ? "Cikar" : "Duzenle", ct);
        CheckScope(input.Scope);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Documents(c, context).Save(input, delete, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return new { ok = true };
    }

    internal async Task<object> Codes(PersonnelVoucherCodes input, CancellationToken ct)
    {
        await Demand("Oku", ct);
        CheckScope(input.Scope);
        if (input.Codes == null || input.Codes.Length > 10000) throw new ArgumentException("Personel kod listesi geçersiz.");
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = new List<Dictionary<string, object?>>();
        // Runs one query per code; the first code without a single active match throws and
        // discards the rows collected so far. Duplicate codes yield duplicate rows.
        foreach (var code in input.Codes)
        {
            rows.Add((await SqlRowReader.Read(c, null, "SELECT PersonelId,Kodu,CONCAT(Adi,N' ',Soyad) Adi FROM dbo.Personel WHERE SirketKodu=@company AND Kodu=@code AND Aktif=1", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@code", code))).SingleOrDefault() ?? throw new CardRuleException(code + " kodlu aktif personel bulunamadı."));
        }
        return new { rows };
    }

    internal async Task<object> Summary(int id, CancellationToken ct)
    {
        await Demand("Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The balance subquery sums debit minus credit for this person; a person outside the
        // active company is treated as access denied.
        var row = (await SqlRowReader.Read(c, null, "SELECT Kodu,Adi,Maasi,MaasAciklama,TanimliEkOdeme1,TanimliEkOdeme1Aciklama,TanimliEkOdeme2,TanimliEkOdeme2Aciklama,TanimliPrim1,TanimliPrim1Aciklama,TanimliPrim2,TanimliPrim2Aciklama,IseBaslangicTarihi,SigortaBaslangicTarihi,(SELECT SUM(ISNULL(h.Borc,0)-ISNULL(h.Alacak,0)) FROM dbo.PersonelHareketleri h WHERE h.SirketKodu=@company AND h.PersonelId=p.PersonelId) Bakiye FROM dbo.Personel p WHERE PersonelId=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // The published flag reports read permission on program "7-3-1", separate from this
        // voucher program.
        return new { id, row, published = await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "7-3-1") };
    }
}
