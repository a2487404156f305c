/*
 * Reads, validates, saves, deletes and prints bank vouchers on one SQL Server connection. A
 * voucher is a header row in BankaFisleri, its movement rows in BankaHareketleri, and customer
 * movements in CariHareketleri that mirror the bank movements. Each entry point that touches the
 * database either opens a serializable transaction or joins the caller's, stores it in the shared
 * transaction field that Rows, Execute and Write read, and clears that field in a finally block.
 * Open and the previews hash the whole voucher graph into a version token, and Save and Delete
 * recompute that token and compare it before changing anything. GuardExisting decides whether a
 * stored voucher may still change, and type-specific helpers prepare, link and reverse DBS
 * records, POS resolutions and loan or card payments around the rewrite of movements.
 */
using System.Data;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
/// <summary>
/// The constructor takes the open connection, the user's company and permission context, and a
/// command timeout in seconds that every command uses. Open, Save and Delete call verifySource
/// before beginning work, and Save and Delete call it again just before committing. invoicePolicy
/// and verifyInvoiceSource are used only by the payment paths that handle linked expense invoices.
/// When they are absent, an all-false policy and verifySource take their place.
/// </summary>
sealed class BankVoucherStore(SqlConnection connection, BankVoucherContext context, int timeout,
    Action verifySource, BankInvoicePolicy? invoicePolicy = null, Action? verifyInvoiceSource = null) {
    /// <summary>
    /// Shorthand for the company, user and access data that scope every query below.
    /// </summary>
    BankContext Bank => context.Bank;
    /// <summary>
    /// Ambient transaction read by Rows, Execute and Write, and by the helper stores that receive
    /// it. It is null between calls: each entry point sets it after opening or receiving a
    /// transaction and resets it in finally. Concurrent calls on one instance would overwrite each
    /// other's value. StationDeletePreview, DeleteStationReceipt and SaveLinkedIncomingEft refuse
    /// to start while it is set.
    /// </summary>
    SqlTransaction? transaction;
    /// <summary>
    /// Id of a station-linked voucher that is being previewed or deleted. While it is nonzero,
    /// GuardExisting lets that one voucher through despite its EntegrasyonKaydi flag. Zero means no
    /// exemption.
    /// </summary>
    int deletingStationReceiptId;
    /// <summary>
    /// Totals the bank movements tied to a contract payment plan, inside the caller's transaction,
    /// which must belong to this connection. A nonpositive plan id is rejected. Each row must
    /// belong to the company and pass account and customer authorization. The result is the sum of
    /// Tutar plus the lowest movement ID, or (0, 0) when there are no rows. For example, rows 41
    /// (150) and 44 (50) give (200, 41).
    /// </summary>
    internal async Task<(decimal Total, int MovementId)> ContractPlanTotal(int plan, SqlTransaction tx, CancellationToken ct) {
        if (!ReferenceEquals(tx.Connection, connection) || plan <= 0)
            throw new ArgumentException("Sözleşme banka ödeme bağlantısı geçersiz.");
        // The caller owns tx. It is only borrowed here and cleared in finally, never committed.
        transaction = tx;
        try {
            var rows = await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SozlesmeOdemePlaniId=@plan ORDER BY ID",
                ct, ("@plan", plan));
            foreach (var row in rows) {
                if (S(row, "SirketKodu") != Bank.Company) throw new ErpAccessDeniedException();
                await Account(I(row, "BankaId"), false, ct);
                if (I(row, "CariId") > 0) await Customer(I(row, "CariId"), false, ct);
            }
            return (rows.Sum(row => N(row, "Tutar")), rows.Count == 0 ? 0 : I(rows[0], "ID"));
        } finally { transaction = null; }
    }
    /// <summary>
    /// Runs a query under whatever transaction is currently stored, with the shared timeout. Every
    /// read below goes through here, so the locks it takes belong to the active transaction.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct,
        params (string, object?)[] args) => SqlRowReader.Read(connection, transaction, sql, timeout, ct, args);
    /// <summary>
    /// Row accessors: a missing key or null value reads as 0. B is true only for an actual boolean
    /// true, so a null flag counts as false.
    /// </summary>
    static int I(Dictionary<string, object?> r, string key) => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0);
    static decimal N(Dictionary<string, object?> r, string key) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0);
    static bool B(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is true;
    /// <summary>
    /// A missing key yields an empty string, which is what company comparisons see for a row
    /// without SirketKodu.
    /// </summary>
    static string S(Dictionary<string, object?> r, string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? "";
    /// <summary>
    /// Optimistic-concurrency token: the value is JSON-serialized and hashed with SHA-256, giving a
    /// 64-character uppercase hex string. Any change in a field value, in row order or in
    /// dictionary key order changes the token. The empty object is the token used for a voucher
    /// that does not exist yet.
    /// </summary>
    static string Version(object value) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// Loads and locks the voucher header for the current company. The same
    /// ErpAccessDeniedException is raised for a missing row, a row from another company, a
    /// department the user cannot see, or a hidden document without CanHidden. The caller therefore
    /// cannot tell absence from denial.
    /// </summary>
    async Task<Dictionary<string, object?>> Header(int id, CancellationToken ct) {
        var rows = await Rows("SELECT * FROM dbo.BankaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", Bank.Company));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!context.Department(row["BolumKodu"]) || (B(row, "GizliBelge") && !context.CanHidden))
            throw new ErpAccessDeniedException();
        return row;
    }
    /// <summary>
    /// Loads and locks every movement of the voucher in ID order. Each row must be back-linked to
    /// the voucher (module 7 and HareketBelgeId equal to the voucher id) and belong to the company;
    /// a mismatch is a CardRuleException, not a denial. Each row's bank account must be visible,
    /// and so must its customer when one is set, though inactive ones are accepted here.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> Movements(int id, CancellationToken ct) {
        var rows = await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE BankaFisId=@id ORDER BY ID", ct, ("@id", id));
        foreach (var r in rows) {
            if (S(r, "SirketKodu") != Bank.Company || I(r, "HareketModul") != 7 || I(r, "HareketBelgeId") != id)
                throw new CardRuleException("Banka fişinin hareket ilişkileri uyuşmuyor.");
            await Account(I(r, "BankaId"), false, ct);
            if (I(r, "CariId") > 0) await Customer(I(r, "CariId"), false, ct);
        }
        return rows;
    }
    /// <summary>
    /// Collects the customer movements hanging off each bank movement. Their HareketBelgeId is the
    /// movement ID, not the voucher ID. The set is rejected if any row belongs to another company.
    /// An empty movement list returns an empty list without any query.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> Customers(List<Dictionary<string, object?>> movements,
        CancellationToken ct) {
        var result = new List<Dictionary<string, object?>>();
        foreach (var m in movements) result.AddRange(await Rows(
            "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=7 AND HareketBelgeId=@id ORDER BY ID",
            ct, ("@id", I(m, "ID"))));
        if (result.Any(r => S(r, "SirketKodu") != Bank.Company)) throw new CardRuleException("Cari hareket başka şirket kapsamında.");
        return result;
    }
    /// <summary>
    /// Builds the object that Version hashes: header, movements, customer movements and the DBS,
    /// payment and POS parts. Each of those parts is empty for voucher types it does not apply to.
    /// The parts are read one after another in a fixed order.
    /// </summary>
    async Task<object> Graph(int id, CancellationToken ct) {
        var header = await Header(id, ct);
        var items = await Movements(id, ct);
        return new { header, movements = items, customerMovements = await Customers(items, ct),
            dbsRecords = await DbsGraph(header, items, ct), payments = await PaymentGraph(header, items, ct),
            posMovements = await PosGraph(header, ct) };
    }
    /// <summary>
    /// Rejects dates before the 1753 lower bound of SQL Server datetime or in year 9999. It then
    /// fails if any ModulKitleme range for the company covering the date locks module 7 or -1.
    /// </summary>
    async Task GuardDate(DateTime date, CancellationToken ct) {
        if (date < new DateTime(1753, 1, 1) || date.Year >= 9999) throw new ArgumentException("Fiş tarihi geçersiz.");
        if ((await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(7,-1) AND Baslangic<=@date AND Bitis>=@date",
            ct, ("@company", Bank.Company), ("@date", date))).Count > 0)
            throw new CardRuleException("İlgili tarih banka modülü için kilitli.");
    }
    /// <summary>
    /// Loads a bank account of the current company and requires its YetkiKodu to pass context.Code;
    /// unknown and unauthorized accounts are both access-denied. With active true, an Aktif value
    /// of false is a rule error, while a null Aktif passes.
    /// </summary>
    async Task<Dictionary<string, object?>> Account(int id, bool active, CancellationToken ct) {
        var row = (await Rows("SELECT ID,HesapKodu,HesapAdi,Aktif,DovizTuru,YetkiKodu,BolumKodu FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!context.Code(row["YetkiKodu"])) throw new ErpAccessDeniedException();
        if (active && row["Aktif"] is false) throw new CardRuleException("Banka hesabı pasif.");
        return row;
    }
    /// <summary>
    /// Same pattern for customers, with one more block: customer types listed in HiddenTypes are
    /// denied unless access is unrestricted. With active true, an inactive customer or one whose
    /// Turu is 90 cannot be used. Callers pass active false when they only read existing
    /// references.
    /// </summary>
    async Task<Dictionary<string, object?>> Customer(int id, bool active, CancellationToken ct) {
        var row = (await Rows("SELECT CariId,Kodu,Adi,Aktif,YetkiKodu,BolumKodu,Turu,PlasiyerId FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!context.Code(row["YetkiKodu"]) || (!Bank.Access.Unrestricted && Bank.Access.HiddenTypes.Contains((short)I(row, "Turu"))))
            throw new ErpAccessDeniedException();
        if (active && (row["Aktif"] is false || I(row, "Turu") == 90)) throw new CardRuleException("Pasif veya arşiv cariyle yeni işlem yapılamaz.");
        return row;
    }
    /// <summary>
    /// Decides whether a stored voucher may be changed or deleted; Open, Save, Delete and
    /// StationDeletePreview call it with header and movements already locked. In order it checks:
    /// type and dates, the type 11 movement shape, accounting and source-module links, and
    /// per-movement locks and approvals. Then come the POS, payment and DBS structure, the
    /// one-to-one mirror between bank and customer movements, and that customer movements are still
    /// open. Last, no other table may reference the header, its customer movements or its
    /// movements.
    /// </summary>
    async Task GuardExisting(Dictionary<string, object?> header, List<Dictionary<string, object?>> movements, CancellationToken ct) {
        BankVoucherRules.Demand(I(header, "Turu"));
        await GuardDate(Convert.ToDateTime(header["Tarih"]), ct);
        // A type 11 voucher holds exactly one movement when Durumu is 0 and none otherwise. That
        // movement must have no customer, counter bank, counter flag or commission, and a positive
        // IslemFisiMuhasebeHesapId.
        if (I(header, "Turu") == 11 && (movements.Count != (I(header, "Durumu") == 0 ? 1 : 0) ||
            movements.Any(h => I(h, "CariId") != 0 || I(h, "GirisBankaId") != 0 ||
                B(h, "VirmanSatirHareketi") || N(h, "Komisyon") != 0 || I(h, "IslemFisiMuhasebeHesapId") <= 0)))
            throw new CardRuleException("İşlem fişinin hareket yapısı uyuşmuyor.");
        if (B(header, "Muhasebelesti") || I(header, "MuhasebeFisId") > 0)
            throw new CardRuleException("Muhasebeleşmiş fiş için önce ilgili muhasebe kaydı kaldırılmalıdır.");
        // Vouchers flagged for the invoice module or linked to an invoice or contract plan are
        // refused. Integration vouchers are refused too, except the one named by
        // deletingStationReceiptId during a station preview or delete.
        if (B(header, "FaturaModulu") || I(header, "BagliBelgeFaturaId") > 0 || I(header, "SozlesmeOdemePlaniId") > 0 ||
            (B(header, "EntegrasyonKaydi") && deletingStationReceiptId != I(header, "ID")))
            throw new CardRuleException("Fiş fatura, sözleşme veya banka entegrasyonuna bağlı; kaynak modülden işlem yapın.");
        foreach (var h in movements) {
            // KrediMasrafOdemeFaturasi links are tolerated only on type 10, and DbsKayitId links
            // only on types 51 and 52.
            if (I(h, "KrediMasrafOdemeFaturasi") > 0 && I(header, "Turu") != 10)
                throw new CardRuleException("Kredi masraf bağlantısı kaynak modüle ait.");
            var dbsMovement = I(h, "DbsKayitId") > 0;
            if (dbsMovement && I(header, "Turu") is not (51 or 52)) throw new CardRuleException("DBS bağlantısı bu fiş türüne ait değil.");
            // Each movement's own date must be unlocked as well. A voucher whose header date is
            // open but whose line falls in a locked range is still blocked.
            await GuardDate(Convert.ToDateTime(h["Tarih"]), ct);
            if (B(h, "Onaylandi") && !context.Admin && !context.ChangeApproved) throw new ErpAccessDeniedException();
            // Any one of the five listed flags set, or any of the seven listed link ids positive,
            // freezes the movement.
            if (new[] { "Kilitlendi", "EmaneteAlindi", "KurFarkiHareketineDonustu",
                "Muhasebelesti", "DisProgramaAktarim" }.Any(k => B(h, k)) || new[] {
                "MuhasebeFisId", "KrediKartiHarcamaFisId", "SozlesmeId", "SozlesmeOdemePlaniId",
                "VisaPosId", "CanliHareketId", "PersonelFisId" }.Any(k => I(h, k) > 0))
                throw new CardRuleException("Banka hareketi kilitli, onaylı bir bağlı işlem içeriyor veya kaynak modüle ait.");
        }
        // The POS and payment guards run for every type: the POS guard returns early for types
        // other than 7, and the payment guard checks other types for stray loan or card links. The
        // DBS guard is called only for types 51 and 52.
        await GuardPosExisting(header, movements, ct);
        await GuardPaymentExisting(header, movements, ct);
        if (I(header, "Turu") is 51 or 52) await GuardDbsExisting(header, movements, ct);
        var customers = await Customers(movements, ct);
        foreach (var h in movements) {
            var rows = customers.Where(r => I(r, "HareketBelgeId") == I(h, "ID")).ToArray();
            // Expected customer movements per bank movement: one for types 1–4, 51 and 52 when
            // Durumu is 0, otherwise none. The pattern binds as (1..4 or 51 or 52) && status 0.
            var expectedCustomers = I(header, "Turu") is >= 1 and <= 4 or 51 or 52 && I(header, "Durumu") == 0 ? 1 : 0;
            // The customer row must carry the same customer, Tutar and DovizTutar, and the mirror
            // of the bank side. For example, bank Borc 100 / Alacak 0 must pair with customer Borc
            // 0 / Alacak 100.
            if (rows.Length != expectedCustomers ||
                rows.Any(r => I(r, "CariId") != I(h, "CariId") || N(r, "Tutar") != N(h, "Tutar") ||
                    N(r, "DovizTutar") != N(h, "DovizTutar") || N(r, "Borc") != N(h, "Alacak") ||
                    N(r, "Alacak") != N(h, "Borc")))
                throw new CardRuleException("Fişin cari hareket bağlantısı beklenen yapıda değil.");
        }
        foreach (var c in customers) {
            // A customer movement blocks the change if it is partly or fully settled (AcikTutar
            // differs from Tutar), approved, or posted. The reference check then looks at the four
            // listed columns, with a predicate that returns false for every column.
            if (B(c, "Muhasebelesti") || B(c, "Onaylandi") || N(c, "AcikTutar") != N(c, "Tutar"))
                throw new CardRuleException("Cari hareket kapanmış, onaylanmış veya muhasebeleşmiş.");
            await SqlRecordReferenceGuard.DemandNone(connection, transaction, timeout, "CariHareketleri", "ID", I(c, "ID"),
                ["CariHareketId", "KarsiIslemCariHareketId", "CariHareketBorcId", "CariHareketAlacakId"],
                (_, _, _) => false, ct);
        }
        // For header references, the predicate returns true for the voucher's own movements
        // pointing back through BankaFisId. It also returns true for POS origin rows via
        // VisaPosVirmanFisId on type 7, KrediKartHarcamaDetay rows via OdemeBankaFisId on type 13,
        // and KrediOdemePlani rows via OdemeBankaHareketId on type 10. These are the links this
        // class writes and reverses itself.
        await SqlRecordReferenceGuard.DemandNone(connection, transaction, timeout, "BankaFisleri", "ID", I(header, "ID"),
            ["BankaFisId", "OdemeBankaFisId", "EslenenBankaFisId", "VisaPosVirmanFisId"],
            (s, t, c) => s == "dbo" && ((t == "BankaHareketleri" && (c == "BankaFisId" ||
                (I(header, "Turu") == 7 && c == "VisaPosVirmanFisId"))) ||
                (I(header, "Turu") == 13 && t == "KrediKartHarcamaDetay" && c == "OdemeBankaFisId") ||
                (I(header, "Turu") == 10 && t == "KrediOdemePlani" && c == "OdemeBankaHareketId")), ct);
        // Each movement is checked against the three listed referencing columns, with a predicate
        // that returns false for every column.
        foreach (var h in movements)
            await SqlRecordReferenceGuard.DemandNone(connection, transaction, timeout, "BankaHareketleri", "ID", I(h, "ID"),
                ["BankaHareketId", "OdemeBankaHareketId", "EslenenBankaHareketId"], (_, _, _) => false, ct);
    }
    /// <summary>
    /// Loads a voucher for the editor (id &gt; 0) or a blank editor for a type (id 0) inside a
    /// short serializable transaction. For an existing voucher the stored type replaces the type
    /// argument and the voucher must pass GuardExisting. Its version comes from the full graph, so
    /// Save can detect later changes. The transaction is committed even though nothing is written.
    /// </summary>
    internal async Task<object> Open(int id, int type, CancellationToken ct) {
        verifySource();
        using var owned = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        transaction = owned;
        try {
            var header = id > 0 ? await Header(id, ct) : null;
            type = header is null ? type : I(header, "Turu");
            BankVoucherRules.Demand(type);
            if (type is 54 or 59) throw new ArgumentException("Banka hizmet faturası ekranını kullanın.");
            var items = id > 0 ? await Movements(id, ct) : [];
            if (header is not null) await GuardExisting(header, items, ct);
            // The version is computed before the Web* hint fields below are added to the line
            // dictionaries. Those hints therefore never affect the token Save compares.
            var version = id == 0 ? Version(new { }) : Version(await Graph(id, ct));
            // Editor hints for type 10: every line gets WebCreateExpenseInvoice true if any
            // movement carries an expense invoice. WebLoanPlanId is the plan id only when exactly
            // one KrediOdemePlani row is linked to the voucher, else 0.
            if (type == 10 && id > 0) {
                var plans = await PaymentRows(type, id, ct);
                foreach (var h in items) { h["WebCreateExpenseInvoice"] = items.Any(h => I(h, "KrediMasrafOdemeFaturasi") > 0); h["WebLoanPlanId"] = plans.Count == 1 ? I(plans[0], "Id") : 0; }
            }
            // Type 13 lines get WebAutoAllocate true when any spending row is linked. Type 7 lines
            // get the POS origin id only when exactly one origin points at the voucher.
            if (type == 13 && id > 0) { var plans = await PaymentRows(type, id, ct); foreach (var h in items) h["WebAutoAllocate"] = plans.Count > 0; }
            if (type == 7 && id > 0) { var origins = await PosOrigins(id, ct); foreach (var h in items) h["WebPosMovementId"] = origins.Count == 1 ? I(origins[0], "ID") : 0; }
            await owned.CommitAsync(ct);
            return EditorResult(id, type, header, items, version);
        } finally { transaction = null; }
    }
    /// <summary>
    /// Validates the values against the table schema read in the current transaction; the third
    /// argument marks an insert when id is 0. It then inserts or updates by ID, and callers use the
    /// returned int as the row id. sourceReceipt switches to the source-receipt writer used by
    /// SaveLinkedIncomingEft.
    /// </summary>
    async Task<int> Write(string table, int id, Dictionary<string, object?> values,
        CancellationToken ct, bool sourceReceipt = false) {
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, transaction, table, timeout, ct), values, id == 0);
        return sourceReceipt
            ? await SqlRecordWriter.WriteSourceReceipt(connection, transaction, table, "ID", id, values, timeout, ct)
            : await SqlRecordWriter.Write(connection, transaction, table, "ID", id, values, timeout, ct); }
    /// <summary>
    /// Runs a non-query in the current transaction. Null parameter values are sent as DBNull.
    /// </summary>
    async Task Execute(string sql, CancellationToken ct, params (string, object?)[] args) {
        await using var c = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        foreach (var (k, v) in args) c.Parameters.AddWithValue(k, v ?? DBNull.Value);
        await c.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Deletes the customer movements of all given bank movements first, and only then the bank
    /// movements themselves. Bank rows are also matched on their owning voucher id and company.
    /// </summary>
    async Task Remove(List<Dictionary<string, object?>> items, CancellationToken ct) {
        foreach (var h in items) await Execute("DELETE dbo.CariHareketleri WHERE HareketModul=7 AND HareketBelgeId=@id AND SirketKodu=@company", ct, ("@id", I(h, "ID")), ("@company", Bank.Company));
        foreach (var h in items) await Execute("DELETE dbo.BankaHareketleri WHERE ID=@id AND BankaFisId=@voucher AND SirketKodu=@company", ct, ("@id", I(h, "ID")), ("@voucher", I(h, "BankaFisId")), ("@company", Bank.Company));
    }
    /// <summary>
    /// Inserts (Id 0) or rewrites a voucher and all derived rows. It validates the request, opens a
    /// serializable transaction or joins parent, re-reads and version-checks the stored voucher,
    /// then checks each line and settles its amounts. It writes the header, reverses the old DBS,
    /// payment and POS links, removes replaced movements, and writes new movements, counter
    /// movements and customer movements. With a parent the caller commits, and beforeCommit runs
    /// last inside the transaction. Returns the voucher id.
    /// </summary>
    internal async Task<int> Save(BankVoucherSave input, CancellationToken ct,
        Func<SqlTransaction, int, CancellationToken, Task>? beforeCommit = null, SqlTransaction? parent = null, bool financeQuickEntry = false) {
        // A request prepared under a different context.Scope is refused before any database work.
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket/dönem değişti; fişi yeniden açın.");
        BankVoucherRules.Demand(input.Type);
        // Header shape rules: Id not negative, Status 0 or 1, all text fields non-null, 1 to 1000
        // non-null lines, and a known number mode.
        if (input.Id < 0 || input.Status is not (0 or 1) ||
            input.Description is null || input.PrivateDescription is null || input.DocumentNumber is null || input.Lines is null ||
            input.Lines.Count is < 1 or > 1000 || input.Lines.Any(l => l is null) ||
            input.NumberMode is not ("manual" or "standard" or "dynamic"))
            throw new ArgumentException("Fiş başlığı, numarası veya kalemleri geçersiz.");
        // Types 7, 10, 13, 51 and 52 take exactly one line. Type 11 takes exactly one line with
        // zero commission.
        if (input.Type is 7 or 10 or 13 or 51 or 52 && input.Lines.Count != 1)
            throw new ArgumentException("Bu fiş türü tek ana hareket içerir.");
        if (input.Type == 11 && (input.Lines.Count != 1 || input.Lines[0].Commission != 0))
            throw new ArgumentException("İşlem fişi tek banka hareketi içerir; komisyon ayrı işlemle kaydedilmelidir.");
        if (!context.Department(input.Department) || input.Hidden is true && !context.CanHidden)
            throw new ErpAccessDeniedException();
        var number = BankVoucherRules.Number(input.Type, input.Number);
        verifySource();
        // owned is null when joining a parent, so only a transaction begun here is committed and
        // disposed here. The outer finally disposes it and the inner one clears the shared field.
        using var owned = parent is null ? (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct) : null;
        try {
        var tx = parent ?? owned!;
        transaction = tx;
        try {
            // The quick-entry flag is valid only for new type 11 vouchers. It relaxes the
            // accounting-account requirement further down.
            if (financeQuickEntry && (input.Id != 0 || input.Type != 11))
                throw new ArgumentException("Finans hızlı işlem türü geçersiz.");
            var old = input.Id > 0 ? await Header(input.Id, ct) : null;
            DocumentVisibilityRules.Demand(input.Hidden, old?.GetValueOrDefault("GizliBelge") as bool?,
                old is not null, context.CanHidden, context.TriState);
            // With LimitNumber, numbers longer than 16 characters are refused unless an existing
            // voucher keeps its stored number unchanged, so an older longer number survives edits.
            if (context.LimitNumber && number.Length > 16 && (old is null || S(old, "No") != number))
                throw new ArgumentException("Fiş numarası en fazla 16 karakter olabilir.");
            var oldItems = input.Id > 0 ? await Movements(input.Id, ct) : [];
            // Optimistic check: the graph is rehashed under locks and must equal the token handed
            // out by Open. A new voucher must send the empty-object token.
            if (input.Version != (old is null ? Version(new { }) : Version(await Graph(input.Id, ct))))
                throw new CardRuleException("Fiş veya bağlı kayıtlar değişti. Yeniden açın.");
            // The stored type cannot change, and the stored voucher must still pass GuardExisting
            // before it is overwritten.
            if (old is not null) {
                if (I(old, "Turu") != input.Type) throw new ArgumentException("Kayıtlı fiş türü değiştirilemez.");
                await GuardExisting(old, oldItems, ct);
            }
            await GuardDate(input.Date, ct);
            if ((await Rows("SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE BolumKodu=@dept AND SirketKodu=@company", ct,
                ("@dept", input.Department), ("@company", Bank.Company))).Count != 1)
                throw new ErpAccessDeniedException();
            // Number uniqueness per company and type, excluding the voucher itself. The update and
            // range locks hold until commit, so a concurrent save reading the same number range
            // would block.
            if ((await Rows("SELECT ID FROM dbo.BankaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no AND ID<>@id",
                ct, ("@company", Bank.Company), ("@type", input.Type), ("@no", number), ("@id", input.Id))).Count > 0)
                throw new CardRuleException("Bu tür ve numarada kayıtlı banka fişi var.");
            // A salesperson is required for types 1 and 3 under SalespersonRequired, and for types
            // 3 and 4 under PurchaseSalespersonRequired; type 3 can trigger either rule. Otherwise
            // an id of 0 is allowed, and Reference skips it.
            var salespersonRequired = input.Type is 1 or 3 && context.SalespersonRequired ||
                                      input.Type is 3 or 4 && context.PurchaseSalespersonRequired;
            if (salespersonRequired && input.SalespersonId <= 0) throw new ArgumentException("Satış Tems(Plasiyer) seçimi zorunludur.");
            await Reference("Plasiyer", "PlasiyerId", input.SalespersonId, ct);
            var values = new List<(BankVoucherLine Line, Dictionary<string, object?> Bank, Dictionary<string, object?>? Customer, DateTime Date, decimal Debit, decimal Credit, decimal Foreign)>();
            foreach (var line0 in input.Lines) {
                // A positive line Id must name a non-counter movement of the stored voucher, so
                // counter rows can never be edited directly. Commission and foreign amounts may
                // not be negative, and the rate must be positive.
                if (line0.Id < 0 || (line0.Id > 0 &&
                    oldItems.All(h => I(h, "ID") != line0.Id || B(h, "VirmanSatirHareketi"))) ||
                    line0.Commission < 0 || line0.ForeignAmount < 0 || line0.Rate <= 0 || line0.CounterForeignAmount < 0)
                    throw new ArgumentException("Kalem kimliği, komisyon veya döviz bilgisi geçersiz.");
                // Each line passes through the type-specific preparers, which may replace bank,
                // customer, rate or amount fields: DBS for 51/52, POS for 7, and loan or card
                // payment for 10/13. Lines of other types that carry DBS, POS or payment fields
                // are refused.
                var line = input.Type is 51 or 52 ? await PrepareDbs(input, line0, oldItems, ct) :
                    input.Type != 52 && line0.DbsRecordId != 0 ? throw new ArgumentException("Bu türde DBS kaydı kullanılamaz.") : line0;
                if (input.Type == 7) line = await PreparePos(input, line, ct);
                else if (line.PosMovementId != 0) throw new ArgumentException("Bu türde POS çözümü kullanılamaz.");
                if (input.Type is 10 or 13) line = await PreparePayment(input, line, ct);
                else if (line.LoanId != 0 || line.CardId != 0 || line.LoanPlanId != 0 || line.CreateExpenseInvoice)
                    throw new ArgumentException("Bu türde kredi/kart bağlantısı kullanılamaz.");
                var bank = await Account(line.BankId, true, ct);
                // Customers are loaded for types 1–4, 51 and 52. The active check applies only
                // when the customer is new to the voucher, so a line may keep a customer that has
                // since become inactive or type 90.
                var customer = input.Type is >= 1 and <= 4 or 51 or 52 ? await Customer(line.CustomerId,
                    oldItems.All(h => I(h, "CariId") != line.CustomerId), ct) : null;
                if (context.ProjectRequired && line.ProjectId <= 0) throw new ArgumentException("Her kalemde proje seçilmelidir.");
                await Reference("ProjeKodlari", "Id", line.ProjectId, ct);
                await Reference("Plasiyer", "PlasiyerId", line.SalespersonId, ct);
                // The currency must exist in Dovizturleri, and currency ids of 1 or less must use
                // rate 1.
                if ((await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id", ct, ("@id", line.CurrencyId))).Count != 1 ||
                    (line.CurrencyId <= 1 && line.Rate != 1))
                    throw new ArgumentException("İşlem döviz türü ve kurunu kontrol edin.");
                (decimal Debit, decimal Credit, decimal Foreign) amounts;
                // Type 11 lines book against a leaf accounting account instead of a customer or
                // counter bank. In quick entry an account id of 0 skips the existence requirement;
                // any other id must be a leaf of the company's plan. TransactionAmounts also
                // supplies the ForeignAmount stored on the line.
                if (input.Type == 11) {
                    if (line.CustomerId != 0 || line.CounterBankId != 0)
                        throw new ArgumentException("İşlem fişinde cari veya karşı banka seçilemez.");
                    if (!financeQuickEntry && line.AccountingAccountId <= 0)
                        throw new ArgumentException("Muhasebe alt hesabı seçilmelidir.");
                    var accountLeaf = SqlCardCodeLookup.AccountingLeaf("r");
                    var accounts = await Rows($"SELECT r.Id FROM dbo.MuhasebeHesapPlani r WITH(HOLDLOCK) WHERE r.Id=@id AND r.SirketKodu=@company AND {accountLeaf}",
                        ct, ("@id", line.AccountingAccountId), ("@company", Bank.Company));
                    if (!financeQuickEntry || line.AccountingAccountId != 0)
                        if (accounts.Count != 1) throw new ArgumentException("Muhasebe hesabı bu şirkette bulunamadı veya alt hesap değil.");
                    var (debit, credit, foreign, foreignAmount) = BankVoucherRules.TransactionAmounts(line.Debit, line.Credit, line.Rate);
                    amounts = (debit, credit, foreign);
                    line = line with { ForeignAmount = foreignAmount };
                } else {
                    if (line.AccountingAccountId != 0)
                        throw new ArgumentException("Bu fiş türünde işlem muhasebe hesabı kullanılamaz.");
                    // Other types take their debit/credit split and foreign value from
                    // BankVoucherRules.Amounts, by voucher type.
                    amounts = BankVoucherRules.Amounts(input.Type, line.Amount, line.Debit, line.Credit);
                }
                // With currency id 1 or less, the foreign amount is overwritten by the computed
                // Foreign value. Lines in another currency must supply a positive amount
                // themselves.
                if (line.CurrencyId <= 1) line = line with { ForeignAmount = amounts.Foreign };
                else if (line.ForeignAmount <= 0) throw new ArgumentException("Dövizli satırda döviz tutarı sıfırdan büyük olmalıdır.");
                // Types 5 and 6 use a counter bank account. It must differ from the main account,
                // be active and visible, and have an existing currency and a positive rate, with
                // rate 1 for currency ids of 1 or less.
                if (input.Type is 5 or 6) {
                    if (line.CounterBankId == line.BankId || line.CounterRate <= 0 ||
                        line.CounterCurrencyId <= 0 || (line.CounterCurrencyId <= 1 && line.CounterRate != 1))
                        throw new ArgumentException("Karşı banka hesabı ve kuru geçersiz.");
                    await Account(line.CounterBankId, true, ct);
                    if ((await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id", ct, ("@id", line.CounterCurrencyId))).Count != 1)
                        throw new ArgumentException("Karşı hesap dövizi geçersiz.");
                }
                // The counter foreign amount follows the same rule: derived for currency ids of 1
                // or less, otherwise required to be positive.
                if (input.Type is 5 or 6)
                    if (line.CounterCurrencyId <= 1) line = line with { CounterForeignAmount = amounts.Foreign };
                    else if (line.CounterForeignAmount <= 0) throw new ArgumentException("Karşı hesap döviz tutarı sıfırdan büyük olmalıdır.");
                // A per-line date is honored only when SpecialDate is on and the date is after
                // 1900 and less than two days ahead of now; otherwise the header date is used.
                // Either way, the chosen date must be unlocked.
                var date = context.SpecialDate && line.Date is { } lineDate && lineDate > new DateTime(1900, 1, 1) &&
                    lineDate < DateTime.Now.AddDays(2) ? lineDate : input.Date;
                await GuardDate(date, ct);
                values.Add((line, bank, customer, date, amounts.Debit, amounts.Credit, amounts.Foreign));
            }
            // Duplicate line ids are caught after the per-line checks. For example, two lines both
            // with Id 5 give 1 distinct id against 2 positive ids.
            if (input.Lines.Where(l => l.Id > 0).Select(l => l.Id).Distinct().Count() != input.Lines.Count(l => l.Id > 0))
                throw new ArgumentException("Kalem kimliği tekrarlanıyor.");
            var description = input.Description;
            // Only new vouchers get the automatic suffix: one "Banka Hesabı : …" segment per line,
            // plus the customer name when there is one. The result is cut to 499 characters only
            // when this option is on.
            if (input.Id == 0 && context.AutomaticDescription)
                description += " " + string.Join("", values.Select(v => "Banka Hesabı : " + S(v.Bank, "HesapAdi") + (v.Customer is null ? "" : " Cari Hesap : " + S(v.Customer, "Adi"))));
            if (description.Length > 499 && context.AutomaticDescription) description = description[..499];
            // Header Tutar is the sum of the per-line Foreign values. The audit columns switch
            // between the insert and edit names depending on Id, so an edit never overwrites the
            // creation stamp.
            var values0 = new Dictionary<string, object?> { ["SirketKodu"] = Bank.Company, ["BolumKodu"] = input.Department,
                ["Turu"] = (short)input.Type, ["No"] = number, ["Tarih"] = input.Date, ["BelgeNo"] = input.DocumentNumber,
                ["Aciklama"] = description, ["GizliAciklama"] = input.PrivateDescription, ["Durumu"] = (short)input.Status,
                ["GizliBelge"] = input.Hidden, ["PlasiyerId"] = input.SalespersonId,
                ["Tutar"] = values.Sum(v => v.Foreign), [input.Id == 0 ? "EklemeZamani" : "DuzeltmeZamani"] = DateTime.Now,
                [input.Id == 0 ? "EkleyenKullaniciId" : "DuzeltenKullaniciId"] = Bank.UserId,
                [input.Id == 0 ? "EkleyenKullaniciAdiSoyadi" : "DuzeltenKullaniciAdiSoyadi"] = Bank.UserName + " · Web App" };
            // For types 7–13, 51 and 52 the header also stores the first line's bank.
            if (input.Type is 7 or 8 or 9 or 10 or 11 or 12 or 13 or 51 or 52) values0["BankaId"] = values[0].Line.BankId;
            // The header is written first because its id becomes the BankaFisId and HareketBelgeId
            // of every movement.
            var id = await Write("BankaFisleri", input.Id, values0, ct);
            // Links held by the old state are released before old movements are deleted and new
            // ones written. DBS records are reopened, loan plans and card spending rows are reset,
            // any expense invoice is cancelled, and POS origins are unresolved. Each new line then
            // re-establishes its own links.
            if (input.Type is 51 or 52) await ReverseDbs(oldItems, ct);
            if (input.Type is 10 or 13 && input.Id > 0) await ReversePayments(input.Type, input.Id, ct);
            if (input.Type == 7) await ReversePos(input.Id, ct);
            // Customer movements of the old state are captured before Remove, so a movement kept
            // by Id can update its existing customer row instead of inserting a new one.
            var oldCustomers = await Customers(oldItems, ct);
            // When the new status is 1, all old movements of types 7–13, 51 and 52 are removed.
            // Otherwise every counter row is removed, plus any old movement whose ID is not among
            // the submitted line ids. Counter rows are therefore always rebuilt from scratch.
            await Remove(oldItems.Where(h => {
                if (input.Type is 7 or 8 or 9 or 10 or 11 or 12 or 13 or 51 or 52 && input.Status == 1) return true;
                return B(h, "VirmanSatirHareketi") || !input.Lines.Any(l => l.Id == I(h, "ID"));
            }).ToList(), ct);
            foreach (var (l, bankAccount, customer, date, debit, credit, foreign) in values) {
                var row = new Dictionary<string, object?> { ["SirketKodu"] = Bank.Company, ["BolumKodu"] = input.Department,
                    ["BankaId"] = l.BankId, ["CariId"] = customer is null ? 0 : l.CustomerId, ["BankaFisId"] = id,
                    ["HareketModul"] = (short)7, ["HareketBelgeId"] = id, ["Turu"] = (short)input.Type, ["No"] = number,
                    ["Tarih"] = date, ["Tutar"] = foreign, ["Borc"] = debit, ["Alacak"] = credit, ["Komisyon"] = l.Commission,
                    ["DovizTuru"] = (short)l.CurrencyId, ["DovizTutar"] = l.ForeignAmount, ["DovizKuru"] = l.Rate,
                    ["GirisBankaId"] = input.Type is 5 or 6 ? l.CounterBankId : 0, ["GirisBankaDovizTuru"] = input.Type is 5 or 6 ? (short)l.CounterCurrencyId : (short)0,
                    ["GirisBankaDovizTutar"] = l.CounterForeignAmount, ["GirisBankaDovizKuru"] = l.CounterRate, ["VirmanSatirHareketi"] = false,
                    ["Aciklama"] = l.Description, ["GizliAciklama"] = input.PrivateDescription, ["GizliBelge"] = input.Hidden,
                    ["ProjeId"] = l.ProjectId, ["PlasiyerId"] = l.SalespersonId, ["CariHesapNo"] = l.CustomerAccount, ["CariIban"] = l.CustomerIban,
                    ["KayitTarihi"] = DateTime.Now };
                // GirisCikisKodu for types 1–4: with Status 0 it is +1 for types 1 and 2 and −1
                // for types 3 and 4; with Status 1 it is 0.
                if (input.Type is >= 1 and <= 4) row["GirisCikisKodu"] = (short)(input.Status == 0 ? input.Type <= 2 ? 1 : -1 : 0);
                // Updated rows drop KayitTarihi, so the original insert time is kept, and get
                // DuzenlemeTarihi instead.
                if (l.Id > 0) { row.Remove("KayitTarihi"); row["DuzenlemeTarihi"] = DateTime.Now; }
                // For types 7, 10, 11, 13, 51 and 52, a Status of 1 writes no movement at all.
                // This matches the zero-movement shape that GuardExisting and the POS, payment and
                // DBS guards expect for such vouchers.
                if (input.Type == 7) {
                    if (input.Status == 1) continue;
                    row["GirisBankaId"] = l.CounterBankId; row["GirisCikisKodu"] = (short)-1;
                }
                if (input.Type is 10 or 13) {
                    if (input.Status == 1) continue;
                    row[input.Type == 10 ? "KrediId" : "KrediKartiId"] = input.Type == 10 ? l.LoanId : l.CardId;
                    row["GirisCikisKodu"] = (short)-1; row["GirisBankaId"] = l.CounterBankId;
                }
                if (input.Type == 11) {
                    if (input.Status == 1) continue;
                    row["IslemFisiMuhasebeHesapId"] = l.AccountingAccountId;
                    row["GirisCikisKodu"] = (short)-1;
                }
                // DBS lines record the DBS record and its definition and take direction +1 for 51
                // and −1 for 52. CloseDbs then removes the record's temporary customer movements
                // and marks it closed.
                if (input.Type is 51 or 52) {
                    if (input.Status == 1) continue;
                    var dbs = await Dbs(l.DbsRecordId, ct);
                    row["DbsKayitId"] = l.DbsRecordId; row["DbsTanimId"] = I(dbs, "TanimId");
                    row["GirisCikisKodu"] = input.Type == 51 ? (short)1 : (short)-1;
                    await CloseDbs(l.DbsRecordId, ct);
                }
                // Line Id 0 inserts a new movement; a positive Id updates the kept one.
                var movement = await Write("BankaHareketleri", l.Id, row, ct);
                // The matching old customer movement is found by the movement id. It is deleted
                // when Status is 1, because a nonzero status keeps no customer movement.
                var oldCustomer = oldCustomers.SingleOrDefault(c => I(c, "HareketBelgeId") == movement);
                if (input.Status != 0 && oldCustomer is not null)
                    await Execute("DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(oldCustomer, "ID")), ("@company", Bank.Company));
                // Types 5, 6, 7, 10 and 13 get a counter movement on the counter bank. It is a
                // copy of the main row with Borc and Alacak swapped, the counter currency fields,
                // and VirmanSatirHareketi set. Allocation runs first because an expense invoice
                // shrinks the counter amount.
                if (input.Type is 5 or 6 or 7 or 10 or 13) {
                    var expense = input.Type is 10 or 13 ? await AllocatePayment(input, id, l, ct) : null;
                    var counter = new Dictionary<string, object?>(row) { ["BankaId"] = l.CounterBankId, ["GirisBankaId"] = 0, ["Borc"] = credit,
                        ["Alacak"] = debit, ["DovizTuru"] = (short)l.CounterCurrencyId, ["DovizTutar"] = l.CounterForeignAmount,
                        ["DovizKuru"] = l.CounterRate, ["VirmanSatirHareketi"] = true };
                    if (input.Type is 7 or 10 or 13) counter["GirisCikisKodu"] = (short)1;
                    // POS resolution books the commission as a difference. For example, with
                    // credit 1000 and commission 18, the counter Borc is 982.
                    if (input.Type == 7) { counter["Borc"] = credit - l.Commission; counter["GirisCikisKodu"] = (short)1; }
                    // With an expense invoice, the counter carries only the net part, and a second
                    // counter row without KrediId carries the invoice total. For example, credit
                    // 1000 with an invoice total of 40 at rate 1 gives rows of 960 and 40, which
                    // together still equal the main Alacak that GuardPaymentExisting checks.
                    if (expense is not null) {
                        counter["Borc"] = credit - expense.Total; counter["Tutar"] = credit - expense.Total;
                        counter["DovizTutar"] = (credit - expense.Total) / l.Rate; counter["KrediMasrafOdemeFaturasi"] = expense.InvoiceId;
                    }
                    await Write("BankaHareketleri", 0, counter, ct);
                    if (expense is not null) await Write("BankaHareketleri", 0, new Dictionary<string, object?>(counter)
                        { ["KrediId"] = 0, ["KrediMasrafOdemeFaturasi"] = 0, ["Borc"] = expense.Total,
                            ["Tutar"] = expense.Total, ["DovizTutar"] = expense.Total / l.Rate }, ct);
                    if (input.Type == 7) await ResolvePos(id, l.PosMovementId, ct);
                }
                // Customer movements are written only for lines that have a customer, and only
                // when Status is 0.
                if (customer is null || input.Status != 0) continue;
                // Its Turu is 70 plus the voucher type for types 1–4 (3 → 73), and the type plus
                // 24 for 51/52 (51 → 75). GirisCikisKodu is +1 for types 1, 2 and 51. Borc and
                // Alacak mirror the bank row, and AcikTutar starts equal to Tutar, which
                // GuardExisting later requires.
                var customerMovement = new Dictionary<string, object?> { ["SirketKodu"] = Bank.Company, ["BolumKodu"] = input.Department, ["CariId"] = l.CustomerId,
                    ["HareketModul"] = (short)7, ["HareketBelgeId"] = movement, ["Turu"] = (short)(input.Type is 51 or 52 ? input.Type + 24 : 70 + input.Type),
                    ["GirisCikisKodu"] = (short)(input.Type is 1 or 2 or 51 ? 1 : -1), ["Borc"] = credit, ["Alacak"] = debit,
                    ["Tutar"] = foreign, ["AcikTutar"] = foreign, ["DovizTuru"] = (short)l.CurrencyId, ["DovizTutar"] = l.ForeignAmount,
                    ["DovizKuru"] = l.Rate, ["Tarih"] = date, ["Vade"] = date, ["No"] = number, ["BelgeNo"] = number,
                    ["BelgeOzelKodu"] = old?.GetValueOrDefault("Ozelkod"), ["AmbarId"] = -1,
                    ["GizliBelge"] = input.Hidden, ["ProjeId"] = l.ProjectId, ["PlasiyerId"] = l.SalespersonId,
                    ["Aciklama"] = BankRules.TypeName(input.Type) + " " + description + " " + l.Description,
                    ["GizliAciklama"] = BankRules.TypeName(input.Type) + " " + input.PrivateDescription + " " + l.Description,
                    ["KayitTarihi"] = DateTime.Now, ["KaydedenKullanici"] = Bank.UserName + " · Web App" };
                if (input.Type is 51 or 52) customerMovement["DbsKayitId"] = l.DbsRecordId;
                // When an existing customer movement is updated, the creator fields are dropped
                // and the editor fields set, so the original creator is kept.
                if (oldCustomer is not null) { customerMovement.Remove("KayitTarihi"); customerMovement.Remove("KaydedenKullanici"); customerMovement["DegistirmeTarihi"] = DateTime.Now; customerMovement["DegistirenKullanici"] = Bank.UserName + " · Web App"; }
                await Write("CariHareketleri", oldCustomer is null ? 0 : I(oldCustomer, "ID"), customerMovement, ct);
            }
            // A number is consumed only for new vouchers, after all rows are written. The last
            // argument is true only for type 2 in standard mode.
            if (input.Id == 0) await ErpNumbering.Consume(connection, tx, new(Bank.Company, Bank.UserId, input.Department, 7, input.Type), input.NumberMode, input.NumberTemplateId, number, ct, input.Type == 2 && input.NumberMode == "standard");
            // Type 10 vouchers that create or previously held an expense invoice also run the
            // invoice source check.
            if (input.Type == 10 && (input.Lines.Any(l => l.CreateExpenseInvoice) ||
                oldItems.Any(h => I(h, "KrediMasrafOdemeFaturasi") > 0))) (verifyInvoiceSource ?? verifySource)();
            await ErpBusinessLog.Write(connection, tx, timeout, Bank.Company, Bank.UserId, Bank.UserName, 7, input.Type, id,
                "Banka fişi · " + BankRules.TypeName(input.Type), input.Id == 0, ct);
            // beforeCommit sees the final voucher id inside the still-open transaction.
            // verifySource runs again after it, right before commit.
            if (beforeCommit is not null) await beforeCommit(tx, id, ct);
            verifySource();
            if (owned is not null) await owned.CommitAsync(ct);
            return id;
        } finally { transaction = null; }
        } finally { if (owned is not null) await owned.DisposeAsync(); }
    }
    /// <summary>
    /// Id 0 means none and passes. A negative id, or one not found exactly once in the company, is
    /// refused. The table and key names go into the SQL text; callers here pass only the fixed
    /// names Plasiyer and ProjeKodlari.
    /// </summary>
    async Task Reference(string table, string key, int id, CancellationToken ct) {
        if (id < 0 || (id > 0 && (await Rows($"SELECT [{key}] FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", Bank.Company))).Count != 1))
            throw new ArgumentException("Proje/plasiyer bu şirkette bulunamadı.");
    }
    /// <summary>
    /// A delete preview is Open with type 0, since the stored type replaces it for a positive id.
    /// It returns the version token that Delete expects.
    /// </summary>
    internal async Task<object> DeletePreview(int id, CancellationToken ct) => await Open(id, 0, ct);
    /// <summary>
    /// Deletes a voucher after the same version and GuardExisting checks that Save uses. Log
    /// details (bank names, customer names, total, and the description unless the voucher is
    /// hidden) are gathered before any delete. Then links are reversed, customer and bank movements
    /// removed, the header deleted and the deletion logged. With external, the caller commits.
    /// </summary>
    internal async Task Delete(BankVoucherCommand input, CancellationToken ct, SqlTransaction? external = null) {
        if (input.Id <= 0 || input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket/dönem değişti.");
        verifySource();
        using var owned = external is null ? (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct) : null;
        try {
            var tx = external ?? owned!;
            transaction = tx;
            try {
                var header = await Header(input.Id, ct);
                var movements = await Movements(input.Id, ct);
                if (input.Version != Version(await Graph(input.Id, ct)))
                    throw new CardRuleException("Fiş veya bağlı kayıtlar değişti; silmeyi yeniden başlatın.");
                await GuardExisting(header, movements, ct);
                var type = I(header, "Turu");
                var banks = await ErpBusinessLog.BankAccountNames(connection, tx, timeout, Bank.Company,
                    movements.Select(row => I(row, "BankaId")), context.Code, context.Department, ct);
                List<string> customers = [];
                foreach (var id in movements.Select(row => I(row, "CariId")).Where(id => id > 0).Distinct()) {
                    var row = await Customer(id, false, ct);
                    customers.Add(ErpBusinessLog.RecordName(row["Kodu"], row["Adi"]));
                }
                var details = ErpBusinessLog.Document(header["Tarih"], header["No"], BankRules.TypeName(type),
                    N(header, "Tutar"), string.Join(", ", customers), null, banks,
                    B(header, "GizliBelge") ? null : header.GetValueOrDefault("Aciklama"), "Tutar (TL)");
                if (type is 51 or 52) await ReverseDbs(movements, ct);
                if (type is 10 or 13) await ReversePayments(type, input.Id, ct);
                if (type == 7) await ReversePos(input.Id, ct);
                await Remove(movements, ct);
                await Execute("DELETE dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company", ct, ("@id", input.Id), ("@company", Bank.Company));
                await ErpBusinessLog.Write(connection, tx, timeout, Bank.Company, Bank.UserId, Bank.UserName, 7, type, input.Id,
                    "Banka fişi sildi", false, ct, true, null, details);
                verifySource(); if (owned is not null) await owned.CommitAsync(ct);
            } finally { transaction = null; }
        } finally { if (owned is not null) await owned.DisposeAsync(); }
    }
    /// <summary>
    /// Looks up a rate for the currency on the date and, failing that, on up to five earlier days,
    /// stopping rather than stepping below the 1753 bound. For a date D with no rate on D, D−1 or
    /// D−2 but one on D−3, the loop returns at day 3. If D through D−5 give no positive value, it
    /// returns (0, null), which PrepareDbs treats as an error.
    /// </summary>
    internal static async Task<ErpCurrencyRate> DbsRate(SqlConnection connection, SqlTransaction? transaction, string company,
        int currency, DateTime date, int timeout, CancellationToken ct) {
        for (var day = 0; day <= 5 && date.Date >= new DateTime(1753, 1, 1).AddDays(day); day++) {
            var rates = await ErpCurrencyRateReader.Read(connection, transaction, company, currency, date.Date.AddDays(-day), false, 5, timeout, ct);
            if (rates.Value > 0) return rates;
        }
        return new(0, null);
    }
    /// <summary>
    /// Loads and locks a DBS record of the company. An unknown id is access-denied.
    /// </summary>
    async Task<Dictionary<string, object?>> Dbs(int id, CancellationToken ct) {
        var rows = await Rows("SELECT * FROM dbo.BankaDbsKayitlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", Bank.Company));
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// DBS records are added in ascending id order without duplicates, so the hashed graph is
    /// stable for types 51 and 52.
    /// </summary>
    async Task<object[]> DbsGraph(Dictionary<string, object?> header, List<Dictionary<string, object?>> items, CancellationToken ct) {
        if (I(header, "Turu") is not (51 or 52)) return [];
        List<object> result = [];
        foreach (var id in items.Select(h => I(h, "DbsKayitId")).Distinct().Order()) result.Add(await Dbs(id, ct));
        return [.. result];
    }
    /// <summary>
    /// A saved 51/52 voucher with status 0 has one movement, and its DBS record must still be
    /// closed. The record's Turu must equal the voucher type minus 50 (52 → 2), and its customer
    /// and definition must match the movement's. No other bank movement may point at the same
    /// record.
    /// </summary>
    async Task GuardDbsExisting(Dictionary<string, object?> header, List<Dictionary<string, object?>> items, CancellationToken ct) {
        if (items.Count != (I(header, "Durumu") == 0 ? 1 : 0))
            throw new CardRuleException("DBS fişinin hareket sayısı uyuşmuyor.");
        foreach (var h in items) {
            var dbs = await Dbs(I(h, "DbsKayitId"), ct);
            if (!B(dbs, "Kapandi") || I(dbs, "Turu") != I(header, "Turu") - 50 || I(dbs, "CariId") != I(h, "CariId") ||
                I(dbs, "TanimId") != I(h, "DbsTanimId") || B(h, "VirmanSatirHareketi"))
                throw new CardRuleException("DBS bağlantısı veya kapanış durumu değişmiş.");
            var exists = await Rows("SELECT ID FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE DbsKayitId=@dbs AND ID<>@id",
                ct, ("@dbs", I(dbs, "Id")), ("@id", I(h, "ID")));
            if (exists.Count > 0) throw new CardRuleException("DBS kaydına başka banka hareketi bağlı.");
        }
    }
    /// <summary>
    /// Fills a 51/52 line from its DBS record. The record's department must be visible and its Turu
    /// must match the voucher type minus 50. A closed record is accepted only if the stored voucher
    /// already uses it. The line's bank must be the definition's BankaHesapId, and commission,
    /// counter bank and accounting account must be empty.
    /// </summary>
    async Task<BankVoucherLine> PrepareDbs(BankVoucherSave input, BankVoucherLine line,
        List<Dictionary<string, object?>> oldItems, CancellationToken ct) {
        var dbs = await Dbs(line.DbsRecordId, ct);
        if (!context.Department(dbs["BolumKodu"])) throw new ErpAccessDeniedException();
        if (I(dbs, "Turu") != input.Type - 50 ||
            (B(dbs, "Kapandi") && !oldItems.Any(h => I(h, "DbsKayitId") == line.DbsRecordId)))
            throw new CardRuleException("DBS kaydı kapanmış veya fiş türüyle uyuşmuyor.");
        var rows = await Rows("SELECT * FROM dbo.BankaDbsTanimlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
            ct, ("@id", I(dbs, "TanimId")), ("@company", Bank.Company));
        var def = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (line.BankId != I(def, "BankaHesapId") || line.Commission != 0 || line.CounterBankId != 0 || line.AccountingAccountId != 0)
            throw new ArgumentException("DBS tanımındaki banka hesabı kullanılmalıdır; komisyon/karşı hesap girilemez.");
        if (line.ForeignAmount <= 0 || line.CurrencyId <= 0) throw new ArgumentException("DBS döviz türü ve tutarını kontrol edin.");
        // For status 1, only the customer is copied. Otherwise the rate is fetched for the header
        // date, and Amount becomes ForeignAmount × rate (for example, 250 × 32.5 = 8125),
        // replacing what the client sent.
        if (input.Status == 1) return line with { CustomerId = I(dbs, "CariId") };
        var rate = await DbsRate(connection, transaction, Bank.Company, line.CurrencyId, input.Date, timeout, ct);
        if (rate.Value <= 0) throw new CardRuleException("DBS için satış kuru bulunamadı. Fiş tarihi ve önceki beş günün ERP döviz kurlarını kontrol edin; kayıt yapılmadı.");
        return line with { CustomerId = I(dbs, "CariId"), Rate = rate.Value, Amount = line.ForeignAmount * rate.Value };
    }
    /// <summary>
    /// Reopens every distinct DBS record that the given movements reference.
    /// </summary>
    async Task ReverseDbs(List<Dictionary<string, object?>> items, CancellationToken ct) {
        foreach (var id in items.Select(h => I(h, "DbsKayitId")).Where(id => id > 0).Distinct())
            await Execute("UPDATE dbo.BankaDbsKayitlari SET Kapandi=0 WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", Bank.Company));
    }
    /// <summary>
    /// Before closing a DBS record, deletes the customer movements whose HareketBelgeId and
    /// DbsKayitId both equal the record id and whose Turu is 77 or 78. It refuses if any of them is
    /// in another company, approved, posted, partly settled, or referenced elsewhere. Then it sets
    /// Kapandi to 1.
    /// </summary>
    async Task CloseDbs(int id, CancellationToken ct) {
        var temporary = await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=7 AND HareketBelgeId=@id AND DbsKayitId=@id AND Turu IN(77,78)",
            ct, ("@id", id));
        foreach (var row in temporary) {
            if (S(row, "SirketKodu") != Bank.Company || B(row, "Onaylandi") || B(row, "Muhasebelesti") ||
                N(row, "AcikTutar") != N(row, "Tutar"))
                throw new CardRuleException("Geçici DBS cari hareketi bağlı/onaylı veya kapanmış.");
            await SqlRecordReferenceGuard.DemandNone(connection, transaction, timeout, "CariHareketleri", "ID", I(row, "ID"),
                ["CariHareketId", "KarsiIslemCariHareketId", "CariHareketBorcId", "CariHareketAlacakId"],
                (_, _, _) => false, ct);
            await Execute("DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(row, "ID")), ("@company", Bank.Company));
        }
        await Execute("UPDATE dbo.BankaDbsKayitlari SET Kapandi=1 WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", Bank.Company));
    }
    /// <summary>
    /// Returns a voucher either for viewing (copy false) or as the template of a new voucher (copy
    /// true). Each line is enriched with account, counter account and customer codes and names. A
    /// copy is cut down to the whitelisted header and line fields, gets an empty number, loses its
    /// counter rows, and has every line ID set to 0, so saving it creates fresh rows.
    /// </summary>
    internal async Task<object> OpenDocument(int id, bool copy, CancellationToken ct) {
        if (id <= 0) throw new ArgumentException("Kaynak banka fişini seçin.");
        using var owned = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var tx = owned;
        try {
            transaction = tx;
            var source = await Header(id, ct);
            var type = I(source, "Turu");
            BankVoucherDocumentRules.DemandType(type);
            // Copy permission is checked against the type and the FaturaModulu flag before any
            // line is read.
            if (copy) BankVoucherDocumentRules.DemandCopy(type, B(source, "FaturaModulu"));
            var items = await Movements(id, ct);
            var header = new Dictionary<string, object?>(source);
            foreach (var row in items) {
                var account = await Account(I(row, "BankaId"), false, ct);
                row["HesapKodu"] = account["HesapKodu"]; row["HesapAdi"] = account["HesapAdi"];
                if (I(row, "GirisBankaId") > 0) {
                    var counter = await Account(I(row, "GirisBankaId"), false, ct);
                    row["GirisHesapKodu"] = counter["HesapKodu"]; row["GirisHesapAdi"] = counter["HesapAdi"];
                }
                if (I(row, "CariId") > 0) {
                    var customer = await Customer(I(row, "CariId"), false, ct);
                    row["CariKodu"] = customer["Kodu"]; row["CariAdi"] = customer["Adi"];
                }
            }
            if (copy) {
                var headerFields = new HashSet<string>(["Turu", "Tarih", "BolumKodu", "BelgeNo", "PlasiyerId", "Durumu",
                    "Aciklama", "GizliAciklama", "GizliBelge"]);
                header = header.Where(p => headerFields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
                header["No"] = "";
                var lineFields = new HashSet<string>(["BankaId", "GirisBankaId", "CariId", "DovizTuru", "DovizKuru",
                    "DovizTutar", "Tutar", "Borc", "Alacak", "Komisyon", "GirisBankaDovizTuru", "GirisBankaDovizKuru",
                    "GirisBankaDovizTutar", "ProjeId", "PlasiyerId", "Tarih", "Aciklama", "CariHesapNo", "CariIban",
                    "HesapKodu", "HesapAdi", "GirisHesapKodu", "GirisHesapAdi", "CariKodu", "CariAdi"]);
                items = items.Where(r => !B(r, "VirmanSatirHareketi"))
                    .Select(r => r.Where(p => lineFields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value)).ToList();
                foreach (var row in items) row["ID"] = 0;
            }
            // A copy gets the empty-object version that a new voucher needs. For a view, the
            // version hashes the source header and the enriched lines. temporary is set only for
            // views, and lineage keeps the source id in both cases.
            var result = new { id = copy ? 0 : id, type, header = Culture(header), lines = items.Select(Culture).ToArray(),
                version = copy ? Version(new { }) : Version(new { header = source, lines = items }), scope = context.Scope,
                temporary = !copy, copy, lineage = id, canHidden = context.CanHidden, hiddenDefault = context.HiddenDefault,
                triState = context.TriState, specialDate = context.SpecialDate, projectRequired = context.ProjectRequired,
                accountingPrompt = context.AccountingPrompt, closingPrompt = context.ClosingPrompt };
            await owned.CommitAsync(ct);
            return result;
        } finally { transaction = null; }
    }
    /// <summary>
    /// Report rows: one per movement, joined to its header, bank account and currency, with
    /// HesapTuru codes 0–6 turned into text labels in SQL. RecordPrint hashes this table to detect
    /// changes between preparing and recording a print.
    /// </summary>
    async Task<ReportDataTable> PrintTable(int id, CancellationToken ct) => await SqlReportTable.Read(connection, transaction, "BankaFisi", """
        SELECT h.ID,h.Tarih,h.Tutar,h.Borc,h.Alacak,h.Aciklama,h.DovizKuru,h.DovizTuru,h.DovizTutar,h.Komisyon,
        f.EkAciklama,f.EklemeZamani,f.EkleyenKullaniciAdiSoyadi,f.DuzeltenKullaniciAdiSoyadi,f.DuzeltmeZamani,f.Muhasebelesti,f.MuhasebeFisId,
        f.ID FisId,f.Aciklama FisAciklama,f.No,f.BelgeNo,f.GizliBelge,f.YazdirilmaSayisi,f.Tutar FisToplami,
        b.BankaId,b.Aktif,b.BolumKodu,b.HesapAdi,b.HesapKodu,b.HesapNo,b.HesapTuru,b.Iban,b.Il,b.Ilce,b.KrediLimiti,b.Sube,b.SubeKodu,b.TeminatTutari,b.ID HesapId,b.OzelKodu,
        ISNULL(d.MerkezBankasıKodu,N'') DovizturuSozel,
        CASE b.HesapTuru WHEN 0 THEN N'Ticari Hesap' WHEN 1 THEN N'Kredi Hesabı' WHEN 2 THEN N'Kredi Kartına Bağlı Hesabı' WHEN 3 THEN N'Visa Blokaj Hesabı' WHEN 4 THEN N'Çek Tahsil Hesabı' WHEN 5 THEN N'Senet Tahsil Hesabı' WHEN 6 THEN N'Vadeli Hesap' ELSE N'' END TurAdi,
        b.SirketKodu,ISNULL(b.CanliBakiye,0) CanliBakiye,b.CanliBakiyeTarihi
        FROM dbo.BankaFisleri f WITH(HOLDLOCK) JOIN dbo.BankaHareketleri h WITH(HOLDLOCK) ON h.BankaFisId=f.ID
        LEFT JOIN dbo.BankaHesaplari b WITH(HOLDLOCK) ON b.ID=h.BankaId LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru
        WHERE f.ID=@id AND f.SirketKodu=@company ORDER BY h.ID
        """, timeout, ct, ("@id", id), ("@company", Bank.Company));
    /// <summary>
    /// Requires the voucher to be visible and of a printable type, to have at least one movement,
    /// and every movement's bank account to lie in a department the user may see.
    /// </summary>
    async Task DemandPrint(int id, CancellationToken ct) {
        var header = await Header(id, ct);
        BankVoucherDocumentRules.DemandType(I(header, "Turu"));
        var movements = await Movements(id, ct);
        if (movements.Count == 0) throw new CardRuleException("Banka fişinin baskı kalemi yok.");
        foreach (var movement in movements) {
            var account = await Account(I(movement, "BankaId"), false, ct);
            if (!context.Department(account["BolumKodu"])) throw new ErpAccessDeniedException();
        }
    }
    /// <summary>
    /// Reads print data under a serializable transaction that is committed without writing.
    /// </summary>
    internal async Task<ReportDataTable> PrintRows(int id, CancellationToken ct) {
        using var owned = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var tx = owned;
        try {
            transaction = tx;
            await DemandPrint(id, ct);
            var data = await PrintTable(id, ct);
            await owned.CommitAsync(ct);
            return data;
        } finally { transaction = null; }
    }
    /// <summary>
    /// Records a finished print only if the data is unchanged: the table is read again and both
    /// copies are hashed and compared. The print counter is then incremented, with a null counter
    /// becoming 1, and a log entry is written.
    /// </summary>
    internal async Task RecordPrint(int id, ReportDataTable expected, CancellationToken ct) {
        using var owned = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var tx = owned;
        try {
            transaction = tx;
            await DemandPrint(id, ct);
            var current = await PrintTable(id, ct);
            if (Version(current) != Version(expected))
                throw new CardRuleException("Fiş baskı hazırlanırken değişti; çıktıyı yeniden hazırlayın.");
            await Execute("UPDATE dbo.BankaFisleri SET YazdirilmaSayisi=ISNULL(YazdirilmaSayisi,0)+1 WHERE ID=@id AND SirketKodu=@company",
                ct, ("@id", id), ("@company", Bank.Company));
            await ErpBusinessLog.Write(connection, tx, timeout, Bank.Company, Bank.UserId, Bank.UserName, 7, 3, id,
                "Banka fişi yazdırma", false, ct);
            await owned.CommitAsync(ct);
        } finally { transaction = null; }
    }
    /// <summary>
    /// Editor payload: decimals are sent as invariant strings, and editableNumberLength is 16 under
    /// LimitNumber, otherwise null.
    /// </summary>
    object EditorResult(int id, int type, Dictionary<string, object?>? header, List<Dictionary<string, object?>> items, string version) =>
        new { id, type, header = header is null ? null : Culture(header), lines = items.Select(Culture), version, scope = context.Scope,
            blankNumber = BankVoucherRules.BlankNumberAllowed(type), editableNumberLength = context.LimitNumber ? 16 : null as int?,
            canHidden = context.CanHidden, hiddenDefault = context.HiddenDefault, triState = context.TriState,
            specialDate = context.SpecialDate,
            projectRequired = context.ProjectRequired, accountingPrompt = context.AccountingPrompt, closingPrompt = context.ClosingPrompt };
    /// <summary>
    /// Blank editor for a new voucher of a valid type, built without any database access.
    /// </summary>
    internal object Fresh(int type) { BankVoucherRules.Demand(type); return EditorResult(0, type, null, [], Version(new { })); }
    /// <summary>
    /// Saves a voucher inside the caller's transaction and uses beforeCommit to stamp fields Save
    /// does not write: Ozelkod and ProjeId on the header, and BelgeNo, BelgeOzelKodu and Vade on
    /// every customer movement. Quick-entry mode is on only for type 11.
    /// </summary>
    internal Task<int> CreateFinanceEntry(BankVoucherSave input, string specialCode, string documentNumber,
        int project, DateTime due, SqlTransaction parent, CancellationToken ct) => Save(input, ct, async (_, id, token) => {
            await Write("BankaFisleri", id, new Dictionary<string, object?> { ["Ozelkod"] = specialCode, ["ProjeId"] = project }, token);
            foreach (var row in await Movements(id, token))
                foreach (var customer in await Rows("SELECT ID FROM dbo.CariHareketleri WHERE SirketKodu=@company AND HareketModul=7 AND HareketBelgeId=@id", token,
                    ("@company", Bank.Company), ("@id", I(row, "ID"))))
                    await Write("CariHareketleri", I(customer, "ID"), new Dictionary<string, object?> {
                        ["BelgeNo"] = documentNumber, ["BelgeOzelKodu"] = specialCode, ["Vade"] = due }, token);
        }, parent, input.Type == 11);
    /// <summary>
    /// Previews the bank voucher linked to a station collection, inside the caller's transaction on
    /// this same connection. The link is resolved first, and its voucher id becomes the integration
    /// exemption so GuardExisting accepts it. The returned version is what the later delete must
    /// present. The transaction and the exemption are both reset afterwards.
    /// </summary>
    internal async Task<LinkedReceiptDelete> StationDeletePreview(int collectionId, SqlTransaction parent, CancellationToken ct) {
        if (transaction is not null || !ReferenceEquals(parent.Connection, connection))
            throw new InvalidOperationException("Bağlı fiş aynı transaction içinde okunmalıdır.");
        var link = await new StationBankReceiptLinks(connection, Bank.Company, timeout).Demand(collectionId, parent, ct);
        transaction = parent; deletingStationReceiptId = link.BankReceiptId;
        try {
            var header = await Header(link.BankReceiptId, ct);
            var movements = await Movements(link.BankReceiptId, ct);
            await GuardExisting(header, movements, ct);
            return new(link.BankReceiptId, 0, context.Scope, Version(await Graph(link.BankReceiptId, ct)));
        } finally { transaction = null; deletingStationReceiptId = 0; }
    }
    /// <summary>
    /// The voucher to delete must be the one linked to the collection. The exemption stays set only
    /// while Delete runs; Delete joins parent and leaves the commit to the caller.
    /// </summary>
    internal async Task DeleteStationReceipt(int collectionId, BankVoucherCommand input, SqlTransaction parent, CancellationToken ct) {
        if (transaction is not null || !ReferenceEquals(parent.Connection, connection))
            throw new InvalidOperationException("Bağlı fiş aynı transaction içinde silinmelidir.");
        var link = await new StationBankReceiptLinks(connection, Bank.Company, timeout).Demand(collectionId, parent, ct);
        if (link.BankReceiptId != input.Id) throw new ErpAccessDeniedException();
        deletingStationReceiptId = link.BankReceiptId;
        try { await Delete(input, ct, parent); }
        finally { deletingStationReceiptId = 0; }
    }
    /// <summary>
    /// Creates a type 2 voucher for a linked incoming EFT inside the caller's transaction. It
    /// writes one header flagged as an integration record, one bank movement debiting the bank
    /// account, and one open customer movement crediting the customer, all through the
    /// source-receipt writers. The date lock is checked directly, without GuardDate's range check,
    /// and the account does not have to be active.
    /// </summary>
    internal async Task<LinkedReceiptResult> SaveLinkedIncomingEft(LinkedEftReceipt input, SqlTransaction parent, CancellationToken ct) {
        if (transaction is not null) throw new InvalidOperationException("Bağlı banka işlemi zaten sürüyor.");
        SourceReceiptReferences.Demand(connection, parent, Bank.Access, input.Department, input.Hidden is true, context.CanHidden);
        transaction = parent;
        try {
            var locked = await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(7,-1) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", Bank.Company), ("@date", input.Date));
            if (locked.Count > 0) throw new CardRuleException("İlgili tarih banka modülü için kilitli.");
            await Account(input.BankId, false, ct);
            await SourceReceiptReferences.Customer(connection, parent, Bank.Company, Bank.Access, input.CustomerId, false, false, timeout, ct);
            var number = await SourceReceiptReferences.Number(connection, parent, new(Bank.Company, Bank.UserId, input.Department, 7, 2),
                input.Number, "BankaFisleri", "ID", timeout, ct, true);
            var now = DateTime.Now; var actor = Bank.UserName + " · Web App";
            var id = await Write("BankaFisleri", 0, new Dictionary<string, object?> { ["GizliBelge"] = input.Hidden,
                ["SirketKodu"] = Bank.Company, ["Tarih"] = input.Date, ["Aciklama"] = input.Description, ["BelgeNo"] = input.DocumentNumber,
                ["Durumu"] = (short)0, ["No"] = number, ["PlasiyerId"] = 0, ["Turu"] = (short)2, ["Tutar"] = input.Amount, ["BolumKodu"] = input.Department,
                ["EklemeZamani"] = now, ["EkleyenKullaniciAdiSoyadi"] = actor, ["EkleyenKullaniciId"] = Bank.UserId,
                ["EntegrasyonKaydi"] = true, ["SozlesmeOdemePlaniId"] = 0, ["ProjeId"] = input.ProjectId }, ct, sourceReceipt: true);
            var bankMovement = await Write("BankaHareketleri", 0, new Dictionary<string, object?> { ["BankaId"] = input.BankId,
                ["SozlesmePesinatOdemesi"] = false, ["SozlesmeId"] = 0, ["CariId"] = input.CustomerId, ["Aciklama"] = input.Description,
                ["DovizKuru"] = input.Rate, ["GirisBankaDovizKuru"] = input.Rate, ["GizliBelge"] = input.Hidden, ["Tutar"] = input.Amount,
                ["BankaFisId"] = id, ["BolumKodu"] = input.Department, ["SirketKodu"] = Bank.Company, ["PlasiyerId"] = 0,
                ["Tarih"] = input.Date, ["KayitTarihi"] = now, ["No"] = number, ["Turu"] = (short)2, ["HareketModul"] = 7,
                ["HareketBelgeId"] = id, ["Komisyon"] = input.Commission, ["DovizTuru"] = (short)input.CurrencyId,
                ["ProjeId"] = input.ProjectId, ["IslemFisiMuhasebeHesapId"] = 0, ["DovizTutar"] = input.ForeignAmount,
                ["GirisBankaDovizTutar"] = input.ForeignAmount, ["Borc"] = input.Amount, ["Alacak"] = 0m }, ct, sourceReceipt: true);
            // The customer row mirrors the bank row as Save does for type 2: Turu 72 (70 + 2),
            // direction +1, Alacak equal to the amount, and AcikTutar fully open.
            await SqlRecordWriter.WriteSourceReceipt(connection, parent, "CariHareketleri", "ID", 0, new Dictionary<string, object?> {
                ["Aciklama"] = BankRules.TypeName(2) + " " + input.Description, ["BolumKodu"] = input.Department, ["CariId"] = input.CustomerId,
                ["HareketBelgeId"] = bankMovement, ["HareketModul"] = 7, ["SirketKodu"] = Bank.Company, ["Turu"] = (short)72,
                ["Tutar"] = input.Amount, ["DovizTutar"] = input.ForeignAmount, ["DovizTuru"] = (short)input.CurrencyId, ["DovizKuru"] = input.Rate,
                ["ProjeId"] = input.ProjectId, ["PlasiyerId"] = 0, ["BelgeOzelKodu"] = null, ["BelgeNo"] = number, ["AmbarId"] = -1,
                ["GizliBelge"] = input.Hidden, ["Tarih"] = input.Date, ["Vade"] = input.Date, ["KayitTarihi"] = now,
                ["No"] = number, ["KaydedenKullanici"] = actor, ["GirisCikisKodu"] = (short)1, ["Alacak"] = input.Amount,
                ["Borc"] = 0m, ["AcikTutar"] = input.Amount }, timeout, ct);
            await ErpBusinessLog.Write(connection, parent, timeout, Bank.Company, Bank.UserId, Bank.UserName,
                7, 1, id, "Bağlı Gelen Eft fişi eklendi", true, ct);
            return new(id, number, bankMovement);
        } finally { transaction = null; }
    }
    /// <summary>
    /// Each call builds a new invoice store on the same connection. With no policy, all five
    /// permission flags are false, and invoice source verification falls back to verifySource.
    /// </summary>
    BankInvoiceStore InvoiceStore() => new(connection, context, invoicePolicy ?? new(false, false, false, false, false), timeout, verifyInvoiceSource ?? verifySource);
    /// <summary>
    /// Loads and locks the Kredi row for type 10 or the KrediKartlari row for type 13. The
    /// department is checked for type 10 and the authorization code for type 13, and the linked
    /// bank account must be visible.
    /// </summary>
    async Task<Dictionary<string, object?>> PaymentAccount(int type, int id, CancellationToken ct) {
        var table = type == 10 ? "Kredi" : "KrediKartlari";
        var row = (await Rows($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (type == 10 && !context.Department(row.GetValueOrDefault("BolumKodu")) ||
            type == 13 && !context.Code(row.GetValueOrDefault("YetkiKodu"))) throw new ErpAccessDeniedException();
        await Account(I(row, "BankaHesapId"), false, ct);
        return row;
    }
    /// <summary>
    /// Loan plan rows are linked through OdemeBankaHareketId and card spending rows through
    /// OdemeBankaFisId. In both cases the stored and queried value is the voucher id, as
    /// AllocatePayment writes it.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> PaymentRows(int type, int voucher, CancellationToken ct) =>
        type == 10
            ? await Rows("SELECT * FROM dbo.KrediOdemePlani WITH(UPDLOCK,HOLDLOCK) WHERE OdemeBankaHareketId=@id ORDER BY Id", ct, ("@id", voucher))
            : await Rows("SELECT * FROM dbo.KrediKartHarcamaDetay WITH(UPDLOCK,HOLDLOCK) WHERE OdemeBankaFisId=@id ORDER BY ID", ct, ("@id", voucher));
    /// <summary>
    /// The payment graph's first element is the list of linked plan or spending rows. It is
    /// followed by each distinct loan or card account in id order, then each linked expense invoice
    /// graph.
    /// </summary>
    async Task<object[]> PaymentGraph(Dictionary<string, object?> header, List<Dictionary<string, object?>> items, CancellationToken ct) {
        var type = I(header, "Turu"); if (type is not (10 or 13)) return [];
        var result = new List<object> { await PaymentRows(type, I(header, "ID"), ct) };
        foreach (var id in items.Select(r => I(r, type == 10 ? "KrediId" : "KrediKartiId")).Where(id=>id>0).Distinct().Order())
            result.Add(await PaymentAccount(type, id, ct));
        foreach (var id in items.Select(h => I(h, "KrediMasrafOdemeFaturasi")).Where(id => id > 0).Distinct())
            result.Add(await InvoiceStore().LinkedGraph(id, transaction, ct));
        return result.ToArray();
    }
    /// <summary>
    /// For types other than 10 and 13, this only checks that no movement carries loan or card
    /// links. A payment voucher may have at most one expense invoice, and type 13 none. With status
    /// 0 it needs a main row and one keyed counter, plus a second counter when an invoice exists (3
    /// rows instead of 2). With status 1 it needs none.
    /// </summary>
    async Task GuardPaymentExisting(Dictionary<string, object?> header, List<Dictionary<string, object?>> items, CancellationToken ct) {
        var type = I(header, "Turu");
        if (type is not (10 or 13)) {
            if (items.Any(h => I(h, "KrediId") > 0 || I(h, "KrediKartiId") > 0 ||
                I(h, "KrediOdemePlanıd") > 0)) throw new CardRuleException("Kredi/kart bağlantısı kaynak modüle ait.");
            return;
        }
        int[] expenseIds = [.. items.Select(h => I(h, "KrediMasrafOdemeFaturasi")).Where(id => id > 0).Distinct()];
        if (expenseIds.Length > 1 || (type == 13 && expenseIds.Length != 0)) throw new CardRuleException("Kredi masraf bağlantıları tutarsız.");
        if (items.Count != (I(header, "Durumu") == 0 ? expenseIds.Length != 0 ? 3 : 2 : 0))
            throw new CardRuleException("Ödeme fişinin çift hareketi uyuşmuyor.");
        if (items.Count > 0) {
            if (items.Count(r => !B(r, "VirmanSatirHareketi")) != 1 ||
                items.Count(r => B(r, "VirmanSatirHareketi") && I(r, type == 10 ? "KrediId" : "KrediKartiId") > 0) != 1)
                throw new CardRuleException("Ödeme karşı hareketinin sayısı tutarsız.");
            var main = items.Single(r => !B(r, "VirmanSatirHareketi"));
            var counter = items.Single(r => B(r, "VirmanSatirHareketi") && I(r, type == 10 ? "KrediId" : "KrediKartiId") > 0);
            var key = type == 10 ? "KrediId" : "KrediKartiId";
            var account = await PaymentAccount(type, I(main, key), ct);
            // The main row must be a pure credit, and the counters pure debits adding up to it.
            // Main Alacak 1000 requires counter Borc values summing to 1000 (for example 960 +
            // 40), and likewise for DovizTutar. The keyed counter must sit on the account's
            // BankaHesapId, and no row may carry a customer, a DBS link or commission.
            if (I(counter, key) != I(main, key) || I(counter, "BankaId") != I(account, "BankaHesapId") ||
                N(main, "Borc") != 0 || N(counter, "Alacak") != 0 ||
                N(main, "Alacak") != items.Where(h => B(h, "VirmanSatirHareketi")).Sum(h => N(h, "Borc")) ||
                N(main, "DovizTutar") != items.Where(h => B(h, "VirmanSatirHareketi")).Sum(h => N(h, "DovizTutar")) ||
                items.Any(r => I(r, "CariId") > 0 || I(r, "DbsKayitId") > 0 || N(r, "Komisyon") != 0))
                throw new CardRuleException("Ödeme hareketlerinin hesap/tutar ilişkileri uyuşmuyor.");
        }
        // The unkeyed counter must match the linked invoice's GenelToplam and BankaId.
        foreach (var id in expenseIds) {
            var invoice = await InvoiceStore().GuardLinked(id, I(header, "ID"), transaction, ct);
            var counter = items.Single(h => B(h, "VirmanSatirHareketi") && I(h, "KrediId") == 0);
            if (N(counter, "Borc") != N(invoice.Invoice, "GenelToplam") || I(counter, "BankaId") != I(invoice.Invoice, "BankaId"))
                throw new CardRuleException("Kredi hizmet faturası tutarı/hesabı uyuşmuyor.");
        }
        // Allocated amounts must add up to the main movement: in DovizTutar for type 10, or in
        // Tutar for type 13. A type 13 voucher without spending rows skips this check. Each row
        // must be unprotected, paid more than 0 and at most its installment or spending amount,
        // and belong to a loan or card that the voucher uses.
        var plans = await PaymentRows(type, I(header, "ID"), ct);
        if (items.Count > 0) {
            var main = items.Single(r => !B(r, "VirmanSatirHareketi"));
            if ((type == 10 || plans.Count > 0) && plans.Sum(r => N(r, "OdenenTutar")) != (type == 10 ? N(main, "DovizTutar") : N(main, "Tutar")))
                throw new CardRuleException("Ödeme dağılım toplamı banka hareketiyle uyuşmuyor.");
        }
        foreach (var plan in plans) {
            if ((type == 10 && (S(plan, "SirketKodu") != Bank.Company || !context.Department(plan.GetValueOrDefault("BolumKodu")) || B(plan, "HizmetFaturasiOlustu") != (expenseIds.Length != 0))) ||
                (type == 13 && (B(plan, "Onaylandi") || I(plan, "OdemeKasaId") > 0)))
                throw new CardRuleException("Ödeme planı korunmuş veya başka kayda bağlı.");
            if (N(plan, "OdenenTutar") <= 0 || N(plan, "OdenenTutar") > N(plan, type == 10 ? "TaksitTutari" : "Tutar"))
                throw new CardRuleException("Ödeme planı bağlantısı tutarsız.");
            var accountId = I(plan, type == 10 ? "KrediId" : "KrediKartId");
            if (!items.Any(h => I(h, type == 10 ? "KrediId" : "KrediKartiId") == accountId))
                throw new CardRuleException("Ödeme planı farklı hesaba bağlı.");
        }
    }
    /// <summary>
    /// Validates a loan or card payment line and fills its counter side from the loan's or card's
    /// own bank account, which must be active and differ from the paying account. Amount must equal
    /// ForeignAmount × Rate exactly (for example 100 × 30 = 3000), and a type 10 line must pay in
    /// the loan's currency. Expense invoices may be requested only on type 10, with the Add
    /// permission.
    /// </summary>
    async Task<BankVoucherLine> PreparePayment(BankVoucherSave input, BankVoucherLine line, CancellationToken ct) {
        if (line.CreateExpenseInvoice && (input.Type != 10 || invoicePolicy?.Add != true)) throw new ErpAccessDeniedException();
        if (line.CustomerId != 0 || line.Commission != 0 || line.DbsRecordId != 0 || line.AccountingAccountId != 0 ||
            input.Type == 10 && line.CardId != 0 || input.Type == 13 && (line.LoanId != 0 || line.LoanPlanId != 0))
            throw new ArgumentException("Ödeme fişinin bağlı alanları geçersiz.");
        var account = await PaymentAccount(input.Type, input.Type == 10 ? line.LoanId : line.CardId, ct);
        var destination = await Account(I(account, "BankaHesapId"), true, ct);
        if (line.BankId == I(destination, "ID") || line.Amount != line.ForeignAmount * line.Rate ||
            line.ForeignAmount <= 0)
            throw new ArgumentException("Ödeme hesabı veya kur/tutar ilişkisi geçersiz.");
        if (input.Type == 10 && I(account, "DovizTuru") != line.CurrencyId)
            throw new ArgumentException("Kredi dövizi ile ödeme dövizi aynı olmalıdır.");
        return line with { CounterBankId = I(destination, "ID"), CounterCurrencyId = line.CurrencyId, CounterRate = line.Rate,
            CounterForeignAmount = line.ForeignAmount };
    }
    /// <summary>
    /// For type 10, each linked expense invoice is guarded, the link is cleared on all of the
    /// voucher's movements, and the invoice is cancelled. Afterwards every linked plan or spending
    /// row is reset to unpaid and unlinked.
    /// </summary>
    async Task ReversePayments(int type, int voucher, CancellationToken ct) {
        if (type == 10 && voucher > 0) {
            foreach (var invoice in await Rows("SELECT DISTINCT KrediMasrafOdemeFaturasi Id FROM dbo.BankaHareketleri WHERE BankaFisId=@id AND KrediMasrafOdemeFaturasi>0", ct, ("@id", voucher))) {
                await InvoiceStore().GuardLinked(I(invoice, "Id"), voucher, transaction, ct);
                await Execute("UPDATE dbo.BankaHareketleri SET KrediMasrafOdemeFaturasi=0 WHERE BankaFisId=@id", ct, ("@id", voucher));
                await InvoiceStore().CancelLinked(I(invoice, "Id"), voucher, transaction, ct);
            }
        }
        foreach (var plan in await PaymentRows(type, voucher, ct)) if (type == 10)
            await Execute("UPDATE dbo.KrediOdemePlani SET OdenenTutar=0,OdemeBankaHareketId=0,HizmetFaturasiOlustu=0 WHERE Id=@id AND SirketKodu=@company",
                ct, ("@id", I(plan, "Id")), ("@company", Bank.Company));
        else await Execute("UPDATE dbo.KrediKartHarcamaDetay SET OdenenTutar=0,Odendi=0,OdemeBankaFisId=0 WHERE ID=@id",
            ct, ("@id", I(plan, "ID")));
    }
    /// <summary>
    /// Spreads the payment over open installments or unpaid spending rows, read in Vade then id
    /// order, and marks each touched row with the voucher id. Type 10 allocates ForeignAmount and
    /// may be restricted to one LoanPlanId; type 13 allocates Amount. With allocation turned off,
    /// type 10 is refused and type 13 books nothing.
    /// </summary>
    async Task<BankInvoiceResult?> AllocatePayment(BankVoucherSave input, int voucher, BankVoucherLine line, CancellationToken ct) {
        var type = input.Type;
        if (!line.AutoAllocate) {
            if (type == 10) throw new ArgumentException("Kredi taksit dağılımı kapatılamaz.");
            return null;
        }
        var rows = type == 10
            ? await Rows("SELECT * FROM dbo.KrediOdemePlani WITH(UPDLOCK,HOLDLOCK) WHERE KrediId=@id AND SirketKodu=@company AND ISNULL(TaksitTutari,0)>ISNULL(OdenenTutar,0) AND (@plan=0 OR Id=@plan) ORDER BY Vade,Id",
                ct, ("@id", line.LoanId), ("@company", Bank.Company), ("@plan", line.LoanPlanId))
            : await Rows("SELECT * FROM dbo.KrediKartHarcamaDetay WITH(UPDLOCK,HOLDLOCK) WHERE KrediKartId=@id AND ISNULL(Odendi,0)=0 ORDER BY Vade,ID",
                ct, ("@id", line.CardId));
        var plan = BankPaymentRules.Allocate(type == 10 ? line.ForeignAmount : line.Amount,
            rows.Select(r => new BankPaymentDue(I(r, type == 10 ? "Id" : "ID"), N(r, type == 10 ? "TaksitTutari" : "Tutar"), N(r, "OdenenTutar"))));
        decimal interest = 0, tax = 0;
        foreach (var allocation in plan) {
            var row = rows.Single(r => I(r, type == 10 ? "Id" : "ID") == allocation.Id);
            if ((type == 10 && (!context.Department(row["BolumKodu"]) || B(row, "HizmetFaturasiOlustu") || I(row, "OdemeBankaHareketId") > 0)) ||
                (type == 13 && (B(row, "Onaylandi") || I(row, "OdemeBankaFisId") > 0 || I(row, "OdemeKasaId") > 0)))
                throw new CardRuleException("Taksit başka ödemeye/faturaya bağlı veya onaylı.");
            // When an expense invoice is requested, each allocation is split into net interest and
            // tax, and the totals are accumulated across installments.
            if (type == 10 && line.CreateExpenseInvoice) {
                var split = BankServiceInvoiceRules.LoanExpense(allocation.Amount, N(row, "TaksitTutari"), N(row, "FaizTutari"), N(row, "VergiTutari"), line.Rate);
                interest += split.Net; tax += split.Tax;
            }
            if (type == 10) await Write("KrediOdemePlani", allocation.Id, new Dictionary<string, object?> { ["OdenenTutar"] = allocation.Amount,
                ["OdemeBankaHareketId"] = voucher }, ct);
            else await Write("KrediKartHarcamaDetay", allocation.Id, new Dictionary<string, object?> { ["OdenenTutar"] = allocation.Amount,
                ["Odendi"] = true, ["OdemeBankaFisId"] = voucher }, ct);
        }
        // No invoice is created unless type 10 requested one and the split produced a nonzero
        // interest or tax. That amount may not exceed the line amount.
        if (type != 10 || !line.CreateExpenseInvoice || interest + tax == 0) return null;
        if (interest + tax > line.Amount) throw new ArgumentException("Faiz/vergi tutarı ödeme toplamını aşamaz.");
        var loan = await PaymentAccount(10, line.LoanId, ct);
        List<BankServiceInvoiceLine> expenseLines = [];
        if (interest > 0) expenseLines.Add(new(I(loan, "HizmetKartiIdFaiz"), interest, 0, "Hizmet Kredi Faizi"));
        if (tax > 0) expenseLines.Add(new(I(loan, "HizmetKartiIdVergi"), tax, 0, "Hizmet Kredi Vergisi"));
        var options = await ErpNumbering.Read(connection, transaction, new(Bank.Company, Bank.UserId, input.Department, 3, 4), ct, true);
        var number = options.FirstOrDefault(n => !string.IsNullOrEmpty(n.Preview)) ??
            throw new CardRuleException("Alınan hizmet faturası için ERP numara şablonu tanımlayın.");
        // The expense warehouse defaults to the company's first warehouse with RehberSira 1,
        // otherwise the lowest ID. With no warehouse at all, the id reads as 0.
        var warehouseId = line.ExpenseWarehouseId > 0 ? line.ExpenseWarehouseId :
            I((await Rows("SELECT TOP(1) ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY CASE WHEN RehberSira=1 THEN 0 ELSE 1 END,ID",
                ct, ("@company", Bank.Company))).FirstOrDefault() ?? [], "ID");
        var invoice = await InvoiceStore().CreateInTransaction(new(0, 54, context.Scope, "", I(loan, "BankaHesapId"),
            input.Department, warehouseId, input.Date, number.Preview, number.Mode, number.Id, line.CurrencyId,
            line.Rate, input.Hidden, input.SalespersonId, line.ProjectId, line.ExpenseCostCenterId > 0
                ? line.ExpenseCostCenterId : I(loan, "MasrafMerkeziId"),
            S(loan, "Aciklama") + " Kredi Taksidi Faiz/Vergi Masrafları", "Kredi Masrafları", [.. expenseLines]), transaction, ct);
        // Once the invoice exists, every allocated installment is flagged as invoiced, which
        // GuardPaymentExisting later compares with the presence of the invoice link.
        foreach (var allocation in plan) await Execute("UPDATE dbo.KrediOdemePlani SET HizmetFaturasiOlustu=1 WHERE Id=@id AND SirketKodu=@company",
            ct, ("@id", allocation.Id), ("@company", Bank.Company));
        return invoice;
    }
    /// <summary>
    /// POS origin rows are the bank movements whose VisaPosVirmanFisId points at this voucher.
    /// </summary>
    Task<List<Dictionary<string, object?>>> PosOrigins(int voucher, CancellationToken ct) => Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE VisaPosVirmanFisId=@id ORDER BY ID", ct, ("@id", voucher));
    /// <summary>
    /// Loads a POS definition of the company. It requires both the authorization code and the
    /// department to be visible.
    /// </summary>
    async Task<Dictionary<string, object?>> PosDefinition(int id, CancellationToken ct) {
        var row = (await Rows("SELECT * FROM dbo.VisaPoslar WITH(HOLDLOCK) WHERE PosId=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!context.Code(row.GetValueOrDefault("YetkiKodu")) || !context.Department(row.GetValueOrDefault("BolumKodu"))) throw new ErpAccessDeniedException();
        return row;
    }
    /// <summary>
    /// The POS graph is the origin list followed by each origin's POS definition, and is empty for
    /// types other than 7.
    /// </summary>
    async Task<object[]> PosGraph(Dictionary<string, object?> header, CancellationToken ct) {
        if (I(header, "Turu") != 7) return [];
        var origins = await PosOrigins(I(header, "ID"), ct);
        var result = new List<object> { origins };
        foreach (var origin in origins) result.Add(await PosDefinition(I(origin, "VisaPosId"), ct));
        return result.ToArray();
    }
    /// <summary>
    /// Conditions for a movement to be resolved, or kept, as a POS origin: POS permission, matching
    /// company and department, a visible account, an unlocked date, and approval rights. It also
    /// needs none of the five lock flags, no accounting voucher, Turu 22, a positive amount booked
    /// wholly as Borc, and currency 1.
    /// </summary>
    async Task GuardPosOrigin(Dictionary<string, object?> row, CancellationToken ct) {
        if (!context.PosPermission) throw new ErpAccessDeniedException();
        if (S(row, "SirketKodu") != Bank.Company || !context.Department(row.GetValueOrDefault("BolumKodu"))) throw new ErpAccessDeniedException();
        await Account(I(row, "BankaId"), false, ct);
        await GuardDate(Convert.ToDateTime(row["Tarih"]), ct);
        if (B(row, "Onaylandi") && !context.Admin && !context.ChangeApproved) throw new ErpAccessDeniedException();
        if (new[] { "Kilitlendi", "EmaneteAlindi", "KurFarkiHareketineDonustu", "Muhasebelesti", "DisProgramaAktarim" }.Any(k => B(row, k)) ||
            I(row, "MuhasebeFisId") > 0 || I(row, "Turu") != 22 || N(row, "Alacak") != 0 || N(row, "Borc") != N(row, "Tutar") ||
            N(row, "Tutar") <= 0 || I(row, "DovizTuru") != 1)
            throw new CardRuleException("POS hareketi korunmuş veya çözüm kapsamı dışında.");
    }
    /// <summary>
    /// A cancelled type 7 voucher must have neither movements nor origins. An active one needs
    /// exactly one origin that is still marked resolved, and two movements, one of them a counter.
    /// </summary>
    async Task GuardPosExisting(Dictionary<string, object?> header, List<Dictionary<string, object?>> items, CancellationToken ct) {
        if (I(header, "Turu") != 7) return;
        var origins = await PosOrigins(I(header, "ID"), ct);
        if (I(header, "Durumu") == 1) {
            if (items.Count != 0 || origins.Count != 0) throw new CardRuleException("İptal POS çözümünün bağlantıları tutarsız.");
            return;
        }
        if (origins.Count != 1 || items.Count != 2 || items.Count(h => B(h, "VirmanSatirHareketi")) != 1)
            throw new CardRuleException("POS çözümünün kaynak/karşı hareketi tutarsız.");
        var source = origins[0]; await GuardPosOrigin(source, ct);
        if (!B(source, "VisaPosCozuldu")) throw new CardRuleException("POS çözümü geri alınmış.");
        var main = items.Single(h => !B(h, "VirmanSatirHareketi"));
        var counter = items.Single(h => B(h, "VirmanSatirHareketi"));
        var definition = await PosDefinition(I(source, "VisaPosId"), ct);
        // The main row sits on the POS account and credits the origin amount; the counter sits on
        // the resolution account and debits it net of commission. For example, an origin of 1000
        // with commission 18 needs main Alacak 1000 and counter Borc 982.
        if (I(main, "BankaId") != I(definition, "BankaHesapId") || I(counter, "BankaId") != I(definition, "BankaHesapCozumId") ||
            N(main, "Alacak") != N(source, "Tutar") || N(main, "Borc") != 0 || N(counter, "Alacak") != 0 ||
            N(counter, "Borc") != N(main, "Alacak") - N(main, "Komisyon") || items.Any(h => I(h, "CariId") > 0))
            throw new CardRuleException("POS çözüm tutarları veya hesapları uyuşmuyor.");
    }
    /// <summary>
    /// Builds a type 7 line from the POS origin movement. The bank, counter bank, currency, rate
    /// and amounts are forced from the origin and its POS definition, whose two accounts must both
    /// be active and distinct.
    /// </summary>
    async Task<BankVoucherLine> PreparePos(BankVoucherSave input, BankVoucherLine line, CancellationToken ct) {
        var source = (await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",
            ct, ("@id", line.PosMovementId), ("@company", Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        await GuardPosOrigin(source, ct);
        // An origin that is already resolved is accepted only when its VisaPosVirmanFisId equals
        // this voucher's id, which is the case when the same resolution is edited.
        if (B(source, "VisaPosCozuldu") || I(source, "VisaPosVirmanFisId") > 0) {
            if (I(source, "VisaPosVirmanFisId") != input.Id) throw new CardRuleException("POS hareketi zaten çözülmüş.");
        }
        var pos = await PosDefinition(I(source, "VisaPosId"), ct);
        if (pos.GetValueOrDefault("Aktif") is false) throw new CardRuleException("POS pasif.");
        await Account(I(pos, "BankaHesapId"), true, ct);
        await Account(I(pos, "BankaHesapCozumId"), true, ct);
        if (I(pos, "BankaHesapId") == I(pos, "BankaHesapCozumId") || I(source, "BankaId") != I(pos, "BankaHesapId") ||
            line.Amount != N(source, "Tutar") || line.CustomerId != 0 || line.DbsRecordId != 0 || line.AccountingAccountId != 0)
            throw new ArgumentException("POS kaynak hareketi, hesap veya tutarı uyuşmuyor.");
        // Commission is a percentage of the origin amount: 1000 × 1.8 / 100 = 18. It must lie
        // between 0 and the amount.
        var commission = N(source, "Tutar") * N(pos, "KomisyonOrani") / 100;
        if (commission < 0 || commission > N(source, "Tutar")) throw new ArgumentException("POS komisyon oranı geçersiz.");
        return line with { BankId = I(pos, "BankaHesapId"), CounterBankId = I(pos, "BankaHesapCozumId"),
            CurrencyId = 1, CounterCurrencyId = 1, Rate = 1, CounterRate = 1, ForeignAmount = N(source, "Tutar"),
            CounterForeignAmount = N(source, "Tutar"), Commission = commission };
    }
    /// <summary>
    /// Clears the resolution on every origin of the voucher. A new voucher (id 0) has no origins
    /// and returns at once.
    /// </summary>
    async Task ReversePos(int voucher, CancellationToken ct) {
        if (voucher <= 0) return;
        foreach (var origin in await PosOrigins(voucher, ct)) await Write("BankaHareketleri", I(origin, "ID"), new Dictionary<string, object?> {
            ["VisaPosCozuldu"] = false, ["VisaPosVirmanFisId"] = 0 }, ct);
    }
    /// <summary>
    /// Marks the origin as resolved by this voucher.
    /// </summary>
    Task<int> ResolvePos(int voucher, int source, CancellationToken ct) => Write("BankaHareketleri", source, new Dictionary<string, object?> {
        ["VisaPosCozuldu"] = true, ["VisaPosVirmanFisId"] = voucher }, ct);
    /// <summary>
    /// Inside the caller's transaction, requires the voucher to be visible and to have a movement
    /// for the customer, and the customer to be authorized.
    /// </summary>
    internal async Task DemandClosingCustomer(int voucher, int customer, SqlTransaction parent, CancellationToken ct) {
        transaction = parent;
        try { await Header(voucher, ct); var movements = await Movements(voucher, ct);
            if (movements.All(row => I(row, "CariId") != customer)) throw new ErpAccessDeniedException();
            await Customer(customer, false, ct); } finally { transaction = null; }
    }
    /// <summary>
    /// Deletes inside the caller's transaction by computing the current version itself and passing
    /// it to Delete. The version check therefore passes by construction, and only GuardExisting and
    /// the other rules can stop the delete.
    /// </summary>
    internal async Task DeleteInTransaction(int id, SqlTransaction tx, CancellationToken ct) {
        if (!ReferenceEquals(tx.Connection, connection)) throw new ArgumentException("İşlem bağlantısı uyuşmuyor.");
        transaction = tx; try { var version = Version(await Graph(id, ct)); await Delete(new(id, context.Scope, version), ct, tx); } finally { transaction = null; }
    }
    /// <summary>
    /// Copies a row with decimals turned into invariant-culture strings, so 1234.50m becomes
    /// "1234.50" whatever the server's culture; other values pass through.
    /// </summary>
    static Dictionary<string, object?> Culture(Dictionary<string, object?> r) => r.ToDictionary(p => p.Key, p =>
        p.Value is decimal value ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : p.Value);
}
