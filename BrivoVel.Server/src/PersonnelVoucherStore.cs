/*
 * Reads, versions, saves and deletes one company's personnel movement vouchers in SQL Server. It
 * also maintains the bank movements, cash vouchers and service invoices it derives from each
 * voucher line. The SQL written here runs through Read, which adds the company parameter, and
 * results are filtered through the caller's CustomerAccess by department and authorization code.
 * Save and Delete each open a serializable transaction and compare a caller-supplied token from
 * Version with the current state. They then remove linked records through ClearLinked before
 * writing or deleting the header, logging and committing. Passing a transaction to Row, Lines or
 * Version adds UPDLOCK/HOLDLOCK hints, so the checked rows stay fixed until commit.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Each instance is bound to one connection, company, user and access set. The warnings list is
/// created only in the constructor, so an instance reused for several saves keeps the warnings from
/// earlier calls.
/// </summary>
internal sealed class PersonnelVoucherStore
{
    private readonly SqlConnection connection;
    private readonly string company;
    /// <summary>
    /// Command timeout handed unchanged to every SQL helper call made here.
    /// </summary>
    private readonly int timeout;
    private readonly CustomerAccess access;
    /// <summary>
    /// User id that Write stamps as creator on inserts, and that numbering and the business log
    /// also receive.
    /// </summary>
    private readonly int user;
    /// <summary>
    /// User display name; on inserts Write stores it with " · Web App" appended as the creator
    /// name.
    /// </summary>
    private readonly string name;
    /// <summary>
    /// Called by DeleteInvoices with each linked BelgeId. When it is null and the voucher has
    /// linked invoices, the delete throws a CardRuleException before removing any of them.
    /// </summary>
    private readonly Func<SqlConnection, SqlTransaction?, int, CancellationToken, Task>? deleteInvoice;
    /// <summary>
    /// When true, Save writes one bank movement for the whole voucher total with line id 0. When
    /// false, it writes one movement per saved line.
    /// </summary>
    private readonly bool singleBank;
    /// <summary>
    /// Filled by ServiceInvoice when a non-payroll line's person card has no usable material code,
    /// so that line gets no invoice but the save continues.
    /// </summary>
    internal readonly List<string> warnings;

    public PersonnelVoucherStore(
        SqlConnection c,
        string company,
        int timeout,
        CustomerAccess access,
        int user,
        string name,
        Func<SqlConnection, SqlTransaction?, int, CancellationToken, Task>? deleteInvoice = null,
        bool singleBank = false)
    {
        connection = c;
        this.company = company;
        this.timeout = timeout;
        this.access = access;
        this.user = user;
        this.name = name;
        this.deleteInvoice = deleteInvoice;
        this.singleBank = singleBank;
        warnings = [];
    }

    private Task<List<Dictionary<string, object>>> Read(string sql, SqlTransaction? tx, CancellationToken ct, params (string, object?)[] args)
        => SqlRowReader.Read(connection, tx, sql, timeout, ct, [.. args.Concat([new("@company", company)])]);

    /// <summary>
    /// Converts the value to string, with null becoming empty, and checks it against the allowed
    /// departments unless access is unrestricted. With Departments {"A"}, "A" passes and null
    /// passes only if the set holds the empty string.
    /// </summary>
    private bool Department(object? value)
        => access.Unrestricted || access.Departments.Contains(Convert.ToString(value) ?? "");

    /// <summary>
    /// A blank or whitespace department on an account counts as unrestricted. Any other value goes
    /// through the normal department check.
    /// </summary>
    private bool AccountDepartment(object? value)
        => string.IsNullOrWhiteSpace(Convert.ToString(value)) || Department(value);

    /// <summary>
    /// A null or empty authorization code passes for everyone. A non-empty code needs unrestricted
    /// access or membership in Codes. Unlike AccountDepartment, a whitespace-only value is not
    /// treated as empty here.
    /// </summary>
    private bool Code(object? value)
        => access.Unrestricted
        || string.IsNullOrEmpty(Convert.ToString(value))
        || access.Codes.Contains(Convert.ToString(value));

    /// <summary>
    /// Reads every header of the company joined to its department name, then filters in memory by
    /// department access. Each row also gets an id key and the type title from
    /// PersonnelVoucherRules. The inner join leaves out vouchers whose department row is missing.
    /// </summary>
    internal async Task<List<Dictionary<string, object>>> List(CancellationToken ct)
        => (await Read(
            """
            SELECT f.*,b.Adi Bolum
            FROM dbo.PersonelHareketFisleri f
            INNER JOIN dbo.Bolumler b ON b.SirketKodu=f.SirketKodu AND b.BolumKodu=f.BolumKodu
            WHERE f.SirketKodu=@company
            ORDER BY f.ID
            """, null, ct))
            .Where(r => Department(r["BolumKodu"]))
            .Select(r =>
            {
                r["id"] = r["ID"];
                r["TurAdi"] = PersonnelVoucherRules.Title(Convert.ToInt32(r["Turu"]));
                return r;
            }).ToList();

    /// <summary>
    /// Loads one header by id within the company. A missing row and a forbidden department raise
    /// the same ErpAccessDeniedException, so callers cannot tell whether the id exists under
    /// another department. With a transaction, the row stays update-locked until commit.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Row(int id, SqlTransaction? tx, CancellationToken ct)
    {
        var row = (await Read(
            $"""
             SELECT * FROM dbo.PersonelHareketFisleri {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")}
             WHERE ID=@id AND SirketKodu=@company
             """, tx, ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!Department(row["BolumKodu"])) throw new ErpAccessDeniedException();
        return row;
    }

    /// <summary>
    /// Returns the voucher's module 18 lines with the person's code, full name and a Bakiye summed
    /// over all of that person's movements, not just this voucher's. Example: Borc 100 and Alacak
    /// 40 elsewhere plus a 50 debit line here gives Bakiye 110. Only the line table receives the
    /// lock hint.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Lines(int id, SqlTransaction? tx, CancellationToken ct)
        => Read(
            $"""
             SELECT h.*,p.Kodu,CONCAT(p.Adi,N' ',p.Soyad) Adi,
                (SELECT SUM(ISNULL(b.Borc,0)-ISNULL(b.Alacak,0)) FROM dbo.PersonelHareketleri b WHERE b.SirketKodu=@company AND b.PersonelId=p.PersonelId) Bakiye
             FROM dbo.PersonelHareketleri h {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")}
             INNER JOIN dbo.Personel p ON p.PersonelId=h.PersonelId AND p.SirketKodu=h.SirketKodu
             WHERE h.SirketKodu=@company AND h.HareketBelgeId=@id AND h.HareketModul=18
             ORDER BY h.ID
             """, tx, ct, ("@id", id));

    /// <summary>
    /// Builds the concurrency token from the header, its lines, linked bank movements, cash
    /// vouchers, invoices and invoice lines. Save and Delete compare it with the token the client
    /// sent. It also rechecks every bank account and cash box those links use, so a voucher is
    /// refused once any linked account falls outside the user's codes or departments.
    /// </summary>
    internal async Task<string> Version(int id, SqlTransaction? tx, CancellationToken ct)
    {
        var row = await Row(id, tx, ct);
        var lines = await Lines(id, tx, ct);
        var hint = tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
        // Bank movements link in three ways: directly through PersonelFisId, as module 18
        // documents of this voucher, or through one of its line ids. ClearLinked and Delete use
        // the same predicate, so the token covers exactly the rows they remove.
        var bank = await Read(
            $"""
             SELECT * FROM dbo.BankaHareketleri {hint}
             WHERE SirketKodu=@company
             AND (PersonelFisId=@id
             OR (HareketBelgeId=@id AND HareketModul=18)
             OR PersonelFisHareketId IN(SELECT ID FROM dbo.PersonelHareketleri WHERE SirketKodu=@company AND HareketBelgeId=@id AND HareketModul=18))
             ORDER BY ID
             """, tx, ct, ("@id", id));
        // Counts only type 80 cash vouchers whose PersonelFisDetayId is one of this voucher's line
        // ids.
        var cash = await Read(
            $"""
             SELECT * FROM dbo.KasaFisleri {hint}
             WHERE SirketKodu=@company AND Turu=80
             AND PersonelFisDetayId IN(SELECT ID FROM dbo.PersonelHareketleri WHERE SirketKodu=@company AND HareketBelgeId=@id AND HareketModul=18)
             ORDER BY ID
             """, tx, ct, ("@id", id));
        var invoices = await Read(
            $"SELECT * FROM dbo.Belgeler {hint} WHERE SirketKodu=@company AND PersonelFisId=@id ORDER BY BelgeId",
            tx, ct, ("@id", id));
        // Each distinct bank account is checked once. An account row that no longer exists is
        // treated like a forbidden one.
        foreach (var account in bank.Select(r => Convert.ToInt32(r["BankaId"])).Distinct())
        {
            var current = (await Read(
                "SELECT YetkiKodu,BolumKodu FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@account AND SirketKodu=@company",
                tx, ct, ("@account", account))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!Code(current["YetkiKodu"]) || !AccountDepartment(current["BolumKodu"])) throw new ErpAccessDeniedException();
        }
        // Cash boxes are checked by authorization code only. Unlike bank accounts, they have no
        // department test.
        foreach (var account in cash.Select(r => Convert.ToInt32(r["KasaId"])).Distinct())
        {
            var current = (await Read("SELECT YetkiKodu FROM dbo.KasaKartlari WITH(HOLDLOCK) WHERE ID=@account AND SirketKodu=@company", tx, ct, ("@account", account))).SingleOrDefault()
                ?? throw new ErpAccessDeniedException();
            if (!Code(current["YetkiKodu"])) throw new ErpAccessDeniedException();
        }
        // Invoice lines are found through their invoice header's PersonelFisId, so they are
        // covered even though they carry no direct voucher link.
        var invoiceLines = await Read(
            $"SELECT d.* FROM dbo.BelgeDetaylari d {hint} INNER JOIN dbo.Belgeler h ON h.BelgeId=d.BelgeId AND h.SirketKodu=d.SirketKodu WHERE h.SirketKodu=@company AND h.PersonelFisId=@id ORDER BY d.ID",
            tx, ct, ("@id", id));
        // Each section is reduced separately and then combined under fixed keys, so a change in
        // any section changes the combined token.
        return CardRecordValues.Version(new Dictionary<string, object?>
        {
            ["header"] = CardRecordValues.Version(row),
            ["lines"] = PersonnelWorkspaceStore.ChildrenVersion(lines),
            ["bank"] = PersonnelWorkspaceStore.ChildrenVersion(bank),
            ["cash"] = PersonnelWorkspaceStore.ChildrenVersion(cash),
            ["invoices"] = PersonnelWorkspaceStore.ChildrenVersion(invoices),
            ["invoiceLines"] = PersonnelWorkspaceStore.ChildrenVersion(invoiceLines),
        });
    }

    /// <summary>
    /// Serves picker lists for persons, cash boxes, bank accounts and departments. The kind picks
    /// fixed table and column names from the switch, so only those literals reach the SQL text, and
    /// any other kind throws ArgumentException. The search text is applied in memory and never
    /// enters the query.
    /// </summary>
    internal async Task<object> Lookups(string kind, string? search, CancellationToken ct)
    {
        var (table, key, code, name) = kind switch
        {
            "person" => ("Personel", "PersonelId", "Kodu", "CONCAT(Adi,N' ',Soyad)"),
            "cash" => ("KasaKartlari", "ID", "KasaKodu", "Adi"),
            "bank" => ("BankaHesaplari", "ID", "HesapKodu", "HesapAdi"),
            "department" => ("Bolumler", "ID", "BolumKodu", "Adi"),
            _ => throw new ArgumentException("Seçim listesi geçersiz."),
        };
        // Only person lookups get a balance column, computed like the one in Lines, over all of
        // the person's movements.
        var extra = kind == "person"
            ? ",(SELECT SUM(ISNULL(h.Borc,0)-ISNULL(h.Alacak,0)) FROM dbo.PersonelHareketleri h WHERE h.PersonelId=Personel.PersonelId AND h.SirketKodu=@company) Bakiye"
            : "";
        // Fetches every row of the company in code order. The 100-row cap further down applies
        // only after the access, active and search filters.
        var rows = await Read(
            $"SELECT *,[{key}] id,[{code}] code,{name} name{extra} FROM dbo.[{table}] WHERE SirketKodu=@company ORDER BY [{code}],[{key}]", null, ct);
        // Departments are filtered by code, cash boxes by authorization code, and bank accounts by
        // code and department. Persons are kept only when Aktif is exactly true, so null drops
        // them. Search is a case-insensitive substring test on "code name"; for example "ali"
        // matches code P01 named Ali Kaya.
        return new
        {
            values = rows.Where(r => kind != "department" || Department(r["code"]))
                .Where(r => kind is not ("cash" or "bank") || (Code(r.GetValueOrDefault("YetkiKodu")) && (kind != "bank" || AccountDepartment(r.GetValueOrDefault("BolumKodu")))))
                .Where(r => kind != "person" || r["Aktif"] is true)
                .Where(r => string.IsNullOrWhiteSpace(search)
                    || (Convert.ToString(r["code"]) + " " + Convert.ToString(r["name"])).Contains(search, StringComparison.CurrentCultureIgnoreCase))
                .Take(100)
                .Select(r => new { id = r["id"], code = r["code"], name = r["name"], balance = r.GetValueOrDefault("Bakiye") }),
        };
    }

    /// <summary>
    /// Reads the table schema and, on inserts (id 0), adds creator id, name and time only for
    /// columns the table has. It then validates and writes. Updates never set creator fields. The
    /// passed dictionary is modified in place, and the result of SqlRecordWriter.Write is what Save
    /// uses as the voucher id.
    /// </summary>
    private async Task<int> Write(string table, string key, int id, Dictionary<string, object?> values, SqlTransaction? tx, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(connection, tx, table, timeout, ct);
        foreach (var (field, value) in new (string, object?)[]
        {
            ("EkleyenKullaniciId", user),
            ("EkleyenKullaniciAdiSoyadi", name + " · Web App"),
            ("EklemeZamani", DateTime.Now),
        })
        {
            if (id == 0 && schema.Any(r => Equals(r["name"], field))) values[field] = value;
        }
        // The insert flag tells validation whether this is a new row or an update of id.
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, table, key, id, values, timeout, ct);
    }

    /// <summary>
    /// Takes the first standard-mode numbering template for the module, operation and department,
    /// consumes it within tx and returns its preview as the assigned number. With no standard
    /// template it throws a CardRuleException.
    /// </summary>
    private async Task<string> Number(int module, int operation, string department, SqlTransaction? tx, CancellationToken ct)
    {
        var scope = new ErpNumberScope(company, user, department, module, operation);
        var options = await ErpNumbering.Read(connection, tx, scope, ct, true);
        var option = options.FirstOrDefault(n => n.Mode == "standard")
            ?? throw new CardRuleException("ERP standart numara şablonu tanımlı değil.");
        await ErpNumbering.Consume(connection, tx, scope, option.Mode, option.Id, option.Preview, ct);
        return option.Preview;
    }

    /// <summary>
    /// Locks the ids of invoices linked to the voucher, then passes each to the injected callback
    /// in BelgeId order. With no linked invoices nothing is called. With invoices and no callback,
    /// it throws on the first one before any is deleted.
    /// </summary>
    private async Task DeleteInvoices(int id, SqlTransaction? tx, CancellationToken ct)
    {
        var invoices = await Read(
            "SELECT BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND PersonelFisId=@id ORDER BY BelgeId",
            tx, ct, ("@id", id));
        foreach (var invoice in invoices)
        {
            if (deleteInvoice is null) throw new CardRuleException("Bağlı faturaların ortak silme servisi kullanılamıyor.");
            await deleteInvoice(connection, tx, Convert.ToInt32(invoice["BelgeId"]), ct);
        }
    }

    /// <summary>
    /// Creates or extends a service invoice for one saved line. Type 5 builds one invoice for the
    /// whole voucher and caches its id in the header under __ServiceInvoiceId, so later lines only
    /// add details to it. Types 6 to 9 create a separate invoice per line with a single detail.
    /// </summary>
    private async Task ServiceInvoice(
        Dictionary<string, object?> h,
        Dictionary<string, object?> line,
        Dictionary<string, object?> person,
        SqlTransaction tx,
        CancellationToken ct,
        PersonnelVoucherSave? input = null)
    {
        var type = Convert.ToInt32(h["Turu"]);
        // Type 5 is treated as payroll: it skips the single material lookup and takes its details
        // from the per-field table below.
        var payroll = type == 5;
        var amount = Convert.ToDecimal(line["Tutar"]);
        var invoice = PersonnelVoucherSource.InvoiceDefaults();
        // Type 6 uses the person card's HizmetKoduMaas material, and the other non-payroll types
        // use HizmetKoduDiger.
        var materialField = type == 6 ? "HizmetKoduMaas" : "HizmetKoduDiger";
        var material = payroll ? 0 : await MaterialId(materialField);
        // For a non-payroll line, a missing material is not an error. The line stays saved, a
        // warning is recorded and no invoice is written for it.
        if (!payroll && material == 0)
        {
            warnings.Add(Convert.ToString(person["Kodu"]) + " · " + materialField + " tanımlı olmadığı için bu satırın hizmet faturası oluşturulmadı.");
            return;
        }
        // For payroll, the first line finds no cached id and creates the invoice. Every later line
        // of the same save reuses it.
        var invoiceId = payroll ? Convert.ToInt32(h.GetValueOrDefault("__ServiceInvoiceId") ?? 0) : 0;
        if (invoiceId == 0)
        {
            // The invoice number comes from module 3 operation 4 numbering in the voucher's
            // department.
            var no = await Number(3, 4, Convert.ToString(h["BolumKodu"])!, tx, ct);
            invoice["No"] = no;
            invoice["Ozelkod"] = "Personel Fişi " + h["No"] + (payroll ? "" : " - " + person["Kodu"]);
            invoice["Aciklama"] = "Personel Hakediş Fişi  ( " + h["No"] + " )" + (payroll ? "" : " - " + person["Adi"]);
            invoice["GizliBelge"] = h.GetValueOrDefault("GizliBelge") ?? false;
            invoice["PersonelId"] = payroll ? 0 : person["PersonelId"];
            invoice["PersonelFisId"] = h["ID"];
            invoice["SirketKodu"] = company;
            invoice["BolumKodu"] = h["BolumKodu"];
            invoice["BelgeNo"] = h.GetValueOrDefault("BelgeNo");
            invoice["Tarih"] = h["Tarih"];
            invoice["Vade"] = h["Tarih"];
            Dictionary<string, object?>? current = null;
            // Payroll invoices get no counterparty account. Other lines look up the account whose
            // Kodu equals the person's code.
            if (!payroll)
            {
                var currents = await Read(
                    "SELECT CariId,YetkiKodu,BolumKodu FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",
                    tx, ct, ("@code", person["Kodu"]));
                current = currents.FirstOrDefault();
            }
            // A matching account outside the user's codes or departments aborts the whole save. No
            // match at all leaves CariId at 0.
            if (current is not null && (!Code(current["YetkiKodu"]) || !Department(current["BolumKodu"]))) throw new ErpAccessDeniedException();
            invoice["CariId"] = current?["CariId"] ?? 0;
            // Payroll invoice totals start at the header total. A per-line invoice starts at the
            // line amount.
            foreach (var field in new[] { "Brut", "Net", "GenelToplam", "DovizGenelToplam" })
                invoice[field] = payroll ? h["Tutar"] : amount;
            invoiceId = await Write("Belgeler", "BelgeId", 0, invoice, tx, ct);
            // Writing the id back into the header dictionary is what lets the next payroll line
            // take the reuse branch.
            if (payroll) h["__ServiceInvoiceId"] = invoiceId;
            await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 3, 4, invoiceId,
                "Personel fişinden alınan hizmet faturası oluştur", true, ct);
        }
        else
        {
            // Re-reading the existing payroll invoice supplies its current GenelToplam, which the
            // deduction step below adds to.
            var currents = await Read(
                "SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",
                tx, ct, ("@id", invoiceId));
            invoice = currents.Single();
        }
        // The cost center is matched by the person card's MasrafMerkeziKodu. When none matches,
        // details get MasrafMerkeziId 0.
        var costs = await Read(
            "SELECT Id FROM dbo.MasrafMerkezleri WITH(HOLDLOCK) WHERE Kodu=@code AND SirketKodu=@company",
            tx, ct, ("@code", person.GetValueOrDefault("MasrafMerkeziKodu")));
        var cost = costs.FirstOrDefault();
        // Non-payroll lines get one detail for the line amount, with the description chosen by
        // type. Type 6 falls through to the last branch.
        if (!payroll) { await AddDetail(amount, material, type == 7 ? "Personel Prim" : type == 8 ? "Personel Ek Ödeme" : type == 9 ? "Personel Muhtelif" : "Personel Ücret"); return; }
        // Maps each payroll line field to the person-card material field and description for its
        // detail. Tax rows depend on the matching input flag. Employee and employer social
        // security rows depend on the social security flag. All other rows are always included.
        var rows = new (string Field, string MaterialField, string Description, bool Selected)[]
        {
            ("NetMaasi","HizmetKoduMaas","Normal Ücret",true),
            ("YillikIzınTutar","HizmetKoduYillikIzin","Yıllık İzin Ücret",true),
            ("GenelTatilUcret","HizmetKoduHaftaTatili","Tatil Günleri Ücret",true),
            ("GelirVergisiTutar","HizmetKoduGelirVergisi","Gelir Vergisi Tutarı",input?.IncomeTax == true),
            ("SgkTutar","HizmetKoduSgk","Sgk İşçi Tutar",input?.SocialSecurity == true),
            ("SgkIsverenTutar","HizmetKoduSgkIsveren","Sgk İşveren Tutar",input?.SocialSecurity == true),
            ("SgkIssizlikIsveren","HizmetKoduIssizlikIsveren","Sgk İşsizlik İşveren Tutar",input?.SocialSecurity == true),
            ("DamgaVergisiTutar","HizmetKoduDamgaVergisi","Damga Ver Tutar",input?.StampTax == true),
            ("PrimTutar","HizmetKoduDiger","Diğer Prim Vs Ödeme Tutar",true),
            ("FazlaMesaiTutar","HizmetKoduFazlaCalisma","Fazla Çalışma Tutar",true),
            ("KidemTazminati","HizmetKoduKidem","Kıdem Tazminat Tutar",true),
            ("IhbarTazminati","HizmetKoduIhbar","İhbar Tazminat Tutar",true),
            ("AgiTutari","HizmetKoduAgi","Agi Tutar",true),
            ("Kesinti1","HizmetKoduKesinti1","Kesinti 1 Tutar",true),
            ("Kesinti2","HizmetKoduKesinti2","Kesinti 2 Tutar",true),
            ("Kesinti3","HizmetKoduKesinti3","Kesinti 3 Tutar",true),
        };
        // Zero amounts and unselected rows are skipped. A selected non-zero row whose material
        // code finds nothing makes AddDetail throw, which ends the save before commit.
        foreach (var (field, mf, description, selected) in rows)
        {
            var detailAmount = Convert.ToDecimal(line.GetValueOrDefault(field) ?? 0);
            if (selected && detailAmount != 0)
                await AddDetail(detailAmount, await MaterialId(mf), description);
        }
        // Included income tax, stamp tax and employer social security amounts are added to the
        // invoice totals, but the employee Sgk amount is not. Example: GenelToplam 1000 with
        // income tax 150 and stamp tax 10 selected writes 1160 to all four total fields. Each
        // later payroll line adds its own amounts on top.
        var deductions = (input?.IncomeTax == true ? Convert.ToDecimal(line.GetValueOrDefault("GelirVergisiTutar") ?? 0) : 0)
            + (input?.StampTax == true ? Convert.ToDecimal(line.GetValueOrDefault("DamgaVergisiTutar") ?? 0) : 0)
            + (input?.SocialSecurity == true ? Convert.ToDecimal(line.GetValueOrDefault("SgkIsverenTutar") ?? 0)
                + Convert.ToDecimal(line.GetValueOrDefault("SgkIssizlikIsveren") ?? 0) : 0);
        if (deductions != 0)
        {
            var total = Convert.ToDecimal(invoice["GenelToplam"]) + deductions;
            await Write("Belgeler", "BelgeId", invoiceId,
                new Dictionary<string, object?> { ["GenelToplam"] = total, ["Brut"] = total, ["Net"] = total, ["DovizGenelToplam"] = total },
                tx, ct);
        }

        // Resolves a material id from the code stored in the given person-card field. No match
        // returns 0. A match outside the user's codes throws.
        async Task<int> MaterialId(string field)
        {
            var materials = await Read(
                "SELECT MalzemeId,YetkiKodu FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",
                tx, ct, ("@code", person.GetValueOrDefault(field)));
            if (materials.Count == 0) return 0;
            if (!Code(materials[0]["YetkiKodu"])) throw new ErpAccessDeniedException();
            return Convert.ToInt32(materials[0]["MalzemeId"]);
        }

        // Writes one detail line on the current invoice. A material id of 0 or less throws with a
        // message that names the description.
        async Task AddDetail(decimal value, int materialId, string description)
        {
            if (materialId <= 0)
                throw new CardRuleException(description + " için personel kartının hizmet kodu bulunamadı. Hizmet faturası oluşturulamadı; fiş kaydı geri alındı.");
            var materials = await Read("SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material", tx, ct, ("@material", materialId));
            var material = materials.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!Code(material.GetValueOrDefault("YetkiKodu"))) throw new ErpAccessDeniedException();
            // Uses the material's unit with sequence 1. Single throws unless exactly one such unit
            // exists.
            var unit = InvoiceUnits.Read(material).Single(u => u.Sequence == 1);
            // Resolves that unit for quantity 1 at unit price value, so the amount fields below
            // equal value.
            var selected = InvoiceUnits.Resolve(material, new(0, materialId, unit.Name, 1m, value, 0m, [0m,0,0,0,0,0], "", 1, 1m));
            var detail = PersonnelVoucherSource.LineDefaults();
            foreach (var f in new[] { "BrmFiyati","Brut","DovizBirimFiyat","DovizGenelTutar","GenelTutar","Net" }) detail[f] = value;
            detail["Brm"] = selected.Name;
            detail["BrmSira"] = selected.Sequence;
            detail["BrmCarpani"] = selected.Factor;
            // Department, company, number, date and hidden flag are copied from the invoice
            // header, whether it was just built or re-read.
            foreach (var f in new[] { "BolumKodu", "SirketKodu", "No", "Tarih", "GizliBelge" })
                detail[f] = invoice.GetValueOrDefault(f);
            detail["BelgeId"] = invoiceId;
            detail["Turu"] = 4;
            detail["KayitTarihi"] = invoice["Tarih"];
            detail["CariHesapId"] = invoice["CariId"];
            detail["CariHesapSubeId"] = 0;
            detail["PersonelId"] = person["PersonelId"];
            detail["MalzemeId"] = materialId;
            detail["MasrafMerkeziId"] = cost?["Id"] ?? 0;
            detail["Aciklama"] = description + " " + person["Adi"];
            await Write("BelgeDetaylari", "ID", 0, detail, tx, ct);
        }
    }

    /// <summary>
    /// Validates the input and checks the version of an existing voucher under lock. It merges the
    /// parsed header over the stored row, assigns or checks the number and rejects duplicates. It
    /// then checks the cash box, bank account and persons, rewrites all linked records from scratch
    /// and returns the voucher id.
    /// </summary>
    internal async Task<int> Save(PersonnelVoucherSave input, CancellationToken ct)
    {
        // Rejects negative ids, unknown types, missing values or lines, more than 10000 lines, and
        // null lines or documents before any database work.
        if (input.Id < 0 || !PersonnelVoucherRules.Types.Contains(input.Type) || input.Values is null || input.Lines is null || input.Lines.Length > 10000 || input.Lines.Any(r => r is null) || input.Documents?.Any(d => d is null) == true)
            throw new ArgumentException("Personel fişi geçersiz.");
        // Everything below runs in this serializable transaction. Any exception before CommitAsync
        // leaves it uncommitted when it is disposed.
        using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // A new voucher starts from an empty row, so the merge and the BordroFisId check see no
        // stored values.
        var old = input.Id == 0 ? [] : await Row(input.Id, tx, ct);
        // An existing voucher must still match the client's token, and its type cannot change.
        if (input.Id > 0 && (await Version(input.Id, tx, ct) != input.Version || Convert.ToInt32(old["Turu"]) != input.Type))
            throw new CardRuleException("Personel fişi veya bağlı kayıtları değişti. Yeniden açın.");
        // Vouchers produced from the payroll module cannot be saved here.
        if (Convert.ToInt32(old.GetValueOrDefault("BordroFisId") ?? 0) > 0)
            throw new CardRuleException("Bu fiş puantaj modülünden oluşturulmuş. İlgili puantaj kaydından işlem yapın.");
        var fields = PersonnelVoucherRules.Header;
        var header = PersonnelRules.Parse(fields, input.Values);
        // Parsed values override stored ones, and columns the client did not send keep their
        // stored values.
        var mergedHeader = new Dictionary<string, object?>(old);
        foreach (var item in header) mergedHeader[item.Key] = item.Value;
        header = mergedHeader;
        var department = Convert.ToString(header.GetValueOrDefault("BolumKodu")) ?? "";
        // The department must be allowed for the user and must exist for the company. Either
        // failure reports access denied.
        if (!Department(department) || (await Read("SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department", tx, ct, ("@department", department))).Count == 0)
            throw new ErpAccessDeniedException();
        // SQL Server's datetime type cannot hold years before 1753.
        if (header.GetValueOrDefault("Tarih") is not DateTime date || date.Year < 1753)
            throw new ArgumentException("Fiş tarihi geçersiz.");
        // The related month must be 1 to 12, and the status must be 0 or 1.
        if (Convert.ToInt32(header.GetValueOrDefault("IlgiliAy")) is < 1 or > 12
            || Convert.ToInt32(header.GetValueOrDefault("Durumu")) is < 0 or > 1)
            throw new ArgumentException("İlgili ay veya belge durumu geçersiz.");
        var number = Convert.ToString(header.GetValueOrDefault("No")) ?? "";
        // A blank number takes the next standard number. On a new voucher, a typed number equal to
        // the current standard preview is consumed as if it had been assigned automatically. Any
        // other typed number is kept as given.
        if (string.IsNullOrWhiteSpace(number)) number = await Number(18, input.Type, department, tx, ct);
        else if (input.Id == 0)
        {
            var scope = new ErpNumberScope(company, user, department, 18, input.Type);
            var standard = (await ErpNumbering.Read(connection, tx, scope, ct, true))
                .FirstOrDefault(n => n.Mode == "standard" && n.Preview == number);
            if (standard is not null) await ErpNumbering.Consume(connection, tx, scope, standard.Mode, standard.Id, number, ct);
        }
        // Same number and type on another voucher is a duplicate. With id 0 the ID<>@id test
        // excludes no saved voucher.
        var duplicate = await Read(
            "SELECT ID FROM dbo.PersonelHareketFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND Turu=@type AND ID<>@id",
            tx, ct, ("@number", number), ("@type", input.Type), ("@id", input.Id));
        if (duplicate.Count > 0) throw new CardRuleException("Bu numaralı personel fişi zaten kayıtlı.");
        if (input.Cash && !PersonnelVoucherRules.Cash(input.Type)) throw new ArgumentException("Bu fiş türü kasaya aktarılmaz.");
        var cashId = Convert.ToInt32(header.GetValueOrDefault("KasaId") ?? 0);
        var bankId = Convert.ToInt32(header.GetValueOrDefault("BankaHesapId") ?? 0);
        Dictionary<string, object?>? cash = null;
        // When Cash is set, a missing or zero KasaId finds no row and is refused.
        if (input.Cash)
        {
            var rows = await Read("SELECT * FROM dbo.KasaKartlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", tx, ct, ("@id", cashId));
            cash = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!Code(cash["YetkiKodu"])) throw new ErpAccessDeniedException();
        }
        Dictionary<string, object?>? bank = null;
        // The bank link is optional. A bank type with no BankaHesapId writes no bank movements.
        if (PersonnelVoucherRules.Bank(input.Type) && bankId > 0)
        {
            var rows = await Read("SELECT * FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", tx, ct, ("@id", bankId));
            bank = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!Code(bank["YetkiKodu"]) || !AccountDepartment(bank["BolumKodu"])) throw new ErpAccessDeniedException();
        }
        var lines = new List<(Dictionary<string, object?> Line, Dictionary<string, object?> Person)>();
        foreach (var raw in input.Lines)
        {
            // Each line is parsed with the field list for this voucher type.
            var line = PersonnelRules.Parse(PersonnelVoucherRules.LineFields(input.Type), raw);
            var personId = Convert.ToInt32(line.GetValueOrDefault("PersonelId"));
            var people = await Read("SELECT * FROM dbo.Personel WITH(HOLDLOCK) WHERE PersonelId=@id AND SirketKodu=@company", tx, ct, ("@id", personId));
            // An unknown person id is reported as access denied.
            var person = people.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Normalize runs before the zero check, so its result decides whether the line is
            // kept.
            PersonnelVoucherRules.Normalize(input.Type, Convert.ToInt32(header["Durumu"]), line);
            // Zero-amount lines are dropped without an error.
            if (Convert.ToDecimal(line["Tutar"]) == 0) continue;
            line["Vade"] = line.GetValueOrDefault("Vade") ?? date;
            lines.Add((line, person));
        }
        // The header total is the sum of the kept lines. For type 91 it must be zero; for example,
        // lines of 500 and -500 pass.
        var total = lines.Sum(l => Convert.ToDecimal(l.Line["Tutar"]));
        if (input.Type == 91 && total != 0) throw new CardRuleException("Virman fişinin toplamı sıfır olmalıdır.", 400);
        if (input.ServiceInvoice && input.Type is not (5 or 6 or 7 or 8 or 9))
            throw new ArgumentException("Bu fiş türünde alınan hizmet faturası oluşturulmaz.");
        header["SirketKodu"] = company;
        header["Turu"] = (short)input.Type;
        header["Tutar"] = total;
        header["No"] = number;
        // KasaId is forced to 0 when the voucher is not sent to the cash box.
        header["KasaId"] = input.Cash ? cashId : 0;
        // Writes only fields from the header rule list plus the three computed columns. Other
        // stored columns carried in by the merge are left out of the write.
        var writeValues = header
            .Where(p => fields.Any(f => f.Key == p.Key) || new[] { "SirketKodu", "Turu", "Tutar" }.Contains(p.Key))
            .ToDictionary();
        // Old lines, bank rows and cash rows are deleted before the header write. Invoices are
        // deleted only when this save creates new ones, so a save without ServiceInvoice keeps the
        // existing invoices.
        if (input.Id > 0) await ClearLinked(input.Id, tx, ct, input.ServiceInvoice);
        var id = await Write("PersonelHareketFisleri", "ID", input.Id, writeValues, tx, ct);
        // The header needs its id before Bank and ServiceInvoice build their links.
        header["ID"] = id;
        foreach (var item in lines)
        {
            var line = item.Line;
            var person = item.Person;
            line["SirketKodu"] = company;
            line["BolumKodu"] = department;
            line["HareketBelgeId"] = id;
            line["HareketModul"] = 18;
            line["Turu"] = input.Type;
            line["Tarih"] = date;
            line["No"] = number;
            line["KayitTarihi"] = DateTime.Now;
            line["DovizTuru"] = 1;
            line["DovizTutar"] = 0m;
            line["DovizKuru"] = 0m;
            // Every line is inserted fresh, and its new id links the cash and bank rows created
            // for it.
            var lineId = await Write("PersonelHareketleri", "ID", 0, line, tx, ct);
            if (input.Cash) await Cash(header, line, person, lineId, tx, ct);
            if (bank is not null && !singleBank)
                await Bank(header, Convert.ToDecimal(line["Tutar"]), lineId, Convert.ToString(person["Adi"]) ?? "", tx, ct);
            if (input.ServiceInvoice) await ServiceInvoice(header, line, person, tx, ct, input);
        }
        // In single-bank mode, one movement carries the voucher total with line id 0 and an empty
        // person name.
        if (bank is not null && singleBank)
            await Bank(header, total, 0, "", tx, ct);
        if (input.Documents is not null)
        {
            // The attachment store checks ownership through Row, so attachments are saved under
            // the same department access rule as the voucher.
            var attachments = new PersonnelAttachmentStore(connection, company, timeout,
                (owner, value, token) => Row(owner, value, token), "Personel fişi belgesi", false, true);
            foreach (var document in input.Documents)
                await attachments.Save(new(id, 0, input.Scope, "", document.Name, document.Description, document.Content), false, user, name, tx, ct);
        }
        // The last flag marks the log entry as a creation only when the input id was 0.
        await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, input.Type, id,
            "Personel hareket fişi kaydet", input.Id == 0, ct);
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// Types 1 and 2 are receipts into the cash box and are debited. Every other type is credited.
    /// Toplam and DovizToplami both take the line amount.
    /// </summary>
    private async Task Cash(Dictionary<string, object?> h, Dictionary<string, object?> line, Dictionary<string, object?> person, int lineId, SqlTransaction tx, CancellationToken ct)
    {
        // Types 1 and 2 take their number from module 4 operation 1, and every other type from
        // operation 2.
        var type = Convert.ToInt32(h["Turu"]);
        var amount = Convert.ToDecimal(line["Tutar"]);
        var incoming = type is 1 or 2;
        var cash = new Dictionary<string, object?>
        {
            ["No"] = await Number(4, incoming ? 1 : 2, Convert.ToString(h["BolumKodu"])!, tx, ct),
            ["Ozelkod"] = "Personel Fişi " + h["No"],
            ["Turu"] = 80,
            ["Aciklama"] = (type == 1 ? "Personelden Tahsilat " : type == 2 ? "Personelden Maaş Avans İadesi " : "Personele Ödenen ") + person["Adi"] + "  ( " + h["No"] + " )",
            ["Borc"] = incoming ? amount : 0m,
            ["Alacak"] = incoming ? 0m : amount,
            ["GizliBelge"] = h.GetValueOrDefault("GizliBelge") ?? false,
            ["PlasiyerId"] = 0,
            ["SirketKodu"] = company,
            ["BolumKodu"] = h["BolumKodu"],
            ["BelgeNo"] = h.GetValueOrDefault("BelgeNo"),
            ["Tarih"] = h["Tarih"],
            ["Toplam"] = amount,
            ["CariFisId"] = 0,
            ["CariId"] = 0,
            ["DovizToplami"] = amount,
            ["DovizTuru"] = 0,
            ["Durumu"] = 0,
            ["EkAciklama"] = line.GetValueOrDefault("Aciklama"),
            ["KasaId"] = h["KasaId"],
            ["PersonelFisDetayId"] = lineId,
        };
        // Inserted as a type 80 row linked through PersonelFisDetayId, which is how Version,
        // ClearLinked and Delete find it again.
        await Write("KasaFisleri", "ID", 0, cash, tx, ct);
    }

    private async Task Bank(Dictionary<string, object?> h, decimal amount, int lineId, string person, SqlTransaction tx, CancellationToken ct)
    {
        var type = Convert.ToInt32(h["Turu"]);
        // Types 3 and 22 are incoming: Borc receives the amount and GirisCikisKodu is 1. Every
        // other type is outgoing, with Alacak and -1.
        var incoming = type is 3 or 22;
        // Unlisted types fall back to 72 like 12 and 13. For example, type 21 maps to 74 but still
        // uses the outgoing description.
        var bankType = type switch { 12 => 72, 13 => 72, 3 => 73, 21 => 74, 22 => 75, _ => 72 };
        var detail = type switch { 12 => " Personele Ödeme Maaş Yatırma", 13 => " Personele Ödeme Avans Yatırma", 3 => " Bankaya Gelen Personel Maaş Avans İadesi", 22 => " Bankaya Personelden Gelen Havale/Eft", _ => " Personele Gönderilen Havale/Eft" };
        var values = new Dictionary<string, object?>
        {
            ["Aciklama"] = detail + " (" + person + ")",
            ["Alacak"] = incoming ? 0m : amount,
            ["Borc"] = incoming ? amount : 0m,
            ["Turu"] = bankType,
            ["GirisCikisKodu"] = incoming ? 1 : -1,
            ["BankaFisId"] = 0,
            ["BankaId"] = h["BankaHesapId"],
            ["BolumKodu"] = h["BolumKodu"],
            ["CariHesapNo"] = "",
            ["CariIban"] = "",
            ["CariId"] = 0,
            ["DovizKuru"] = 1m,
            ["DovizTuru"] = 1,
            ["DovizTutar"] = amount,
            ["GirisBankaId"] = 0,
            ["HareketBelgeId"] = h["ID"],
            ["HareketModul"] = 18,
            ["KasaId"] = 0,
            ["KayitTarihi"] = DateTime.Now,
            ["Komisyon"] = 0m,
            ["No"] = h["No"],
            ["PersonelFisHareketId"] = lineId,
            ["PersonelFisId"] = h["ID"],
            ["PlasiyerId"] = 0,
            ["SirketKodu"] = company,
            ["Tarih"] = h["Tarih"],
            ["Tutar"] = amount,
            ["VirmanSatirHareketi"] = false,
            ["VisaPosCozuldu"] = false,
            ["VisaPosId"] = 0,
        };
        // The movement is linked by voucher id, module 18 and line id, matching all three branches
        // of the predicate used by Version and ClearLinked.
        await Write("BankaHareketleri", "ID", 0, values, tx, ct);
    }

    /// <summary>
    /// Deletes bank movements first, then cash vouchers, then lines. The first two locate their
    /// rows through the line ids, so deleting lines first would leave them behind. Linked invoices
    /// are deleted afterwards only when requested.
    /// </summary>
    private async Task ClearLinked(int id, SqlTransaction tx, CancellationToken ct, bool invoices)
    {
        await Read(
            """
            DELETE dbo.BankaHareketleri WHERE SirketKodu=@company AND (PersonelFisId=@id OR (HareketBelgeId=@id AND HareketModul=18) OR PersonelFisHareketId IN(SELECT ID FROM dbo.PersonelHareketleri WHERE SirketKodu=@company AND HareketBelgeId=@id AND HareketModul=18));
            DELETE dbo.KasaFisleri WHERE SirketKodu=@company AND Turu=80 AND PersonelFisDetayId IN(SELECT ID FROM dbo.PersonelHareketleri WHERE SirketKodu=@company AND HareketBelgeId=@id AND HareketModul=18);
            DELETE dbo.PersonelHareketleri WHERE SirketKodu=@company AND HareketBelgeId=@id AND HareketModul=18
            """, tx, ct, ("@id", id));
        if (invoices) await DeleteInvoices(id, tx, ct);
    }

    /// <summary>
    /// Checks the version under lock and refuses payroll-generated vouchers. It then removes
    /// attachments, linked records, invoices and the header, and logs a summary of the deleted
    /// voucher.
    /// </summary>
    internal async Task Delete(PersonnelVoucherCommand input, CancellationToken ct)
    {
        using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var row = await Row(input.Id, tx, ct);
        if (await Version(input.Id, tx, ct) != input.Version) throw new CardRuleException("Fiş veya bağlı kayıtlar değişti. Yeniden açın.");
        if (Convert.ToInt32(row.GetValueOrDefault("BordroFisId") ?? 0) > 0)
            throw new CardRuleException("Bu fiş puantaj modülünden oluşturulmuş. Puantaj kaydını silerek çıkarabilirsiniz.");
        // Cash and bank names are collected before ClearLinked, because afterwards these joins
        // find nothing to report in the log.
        var cashRows = await Read(
            """
            SELECT DISTINCT k.KasaKodu,k.Adi FROM dbo.KasaKartlari k INNER JOIN dbo.KasaFisleri f ON f.KasaId=k.ID AND f.SirketKodu=k.SirketKodu
            WHERE k.SirketKodu=@company AND f.Turu=80 AND f.PersonelFisDetayId IN(SELECT ID FROM dbo.PersonelHareketleri WHERE SirketKodu=@company AND HareketBelgeId=@id AND HareketModul=18)
            """, tx, ct, ("@id", input.Id));
        var bankRows = await Read(
            """
            SELECT DISTINCT a.HesapKodu,a.HesapAdi FROM dbo.BankaHesaplari a INNER JOIN dbo.BankaHareketleri h ON h.BankaId=a.ID AND h.SirketKodu=a.SirketKodu
            WHERE a.SirketKodu=@company AND (h.PersonelFisId=@id OR (h.HareketBelgeId=@id AND h.HareketModul=18)
            OR h.PersonelFisHareketId IN(SELECT ID FROM dbo.PersonelHareketleri WHERE SirketKodu=@company AND HareketBelgeId=@id AND HareketModul=18))
            """, tx, ct, ("@id", input.Id));
        var cashNames = string.Join(", ", cashRows.Select(r => ErpBusinessLog.RecordName(r["KasaKodu"], r["Adi"])));
        var bankNames = string.Join(", ", bankRows.Select(r => ErpBusinessLog.RecordName(r["HesapKodu"], r["HesapAdi"])));
        var attachments = new PersonnelAttachmentStore(connection, company, timeout,
            (id, value, token) => Row(id, value, token), "Personel fişi belgesi", false, true);
        // Each attachment is deleted through Save with the delete flag and its current version.
        foreach (var item in await attachments.List(input.Id, tx, ct))
            await attachments.Save(new(input.Id, Convert.ToInt32(item["Id"]), input.Scope, Convert.ToString(item["version"]), "", "", ""), true, user, name, tx, ct);
        await ClearLinked(input.Id, tx, ct, true);
        await Read("DELETE dbo.PersonelHareketFisleri WHERE ID=@id AND SirketKodu=@company", tx, ct, ("@id", input.Id));
        // The log document is built from the row read before deletion. Aciklama is omitted when
        // GizliBelge is true.
        await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18,
            Convert.ToInt32(row["Turu"]), input.Id, "Personel hareket fişi sil", false, ct, true, null,
            ErpBusinessLog.Document(row["Tarih"], row["No"], PersonnelVoucherRules.Title(Convert.ToInt32(row["Turu"])),
                Convert.ToDecimal(row["Tutar"]), null, cashNames, bankNames,
                row.GetValueOrDefault("GizliBelge") is true ? null : row.GetValueOrDefault("Aciklama"), "Tutar (TL)"));
        await tx.CommitAsync(ct);
    }
}
