/*
 * Serves a cheque and promissory-note workspace from SQL Server. It opens, lists, saves and runs
 * commands on card rows in Cekler or Senetler and on their movement rows in CekSenetHareketleri,
 * and it also builds tracking, status-review, bank-audit, record-history and print data. Most
 * entry points run inside Atomic, which opens a serializable transaction and keeps it in the tx
 * field so each Rows, Execute and Write call inside joins it. Visibility is applied in memory
 * after each query through Scoped, CustomerVisible and Visible, and a denied row raises
 * ErpAccessDeniedException. Optimistic concurrency rests on Version, a hash that the client echoes
 * back and that Session compares before any write.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ChequeWorkspaceStore(SqlConnection connection, ChequeWorkspaceContext context,
    int timeout, Action verify)
{
    SqlConnection db = connection;
    ChequeWorkspaceContext workspace = context;
    int commandTimeout = timeout;
    /// <summary>
    /// Supplied callback, called at the start and end of mutating operations; an exception it
    /// throws inside Atomic rolls the whole transaction back.
    /// </summary>
    Action verifyAccess = verify;
    /// <summary>
    /// Current transaction, set only while an Atomic body runs and cleared in its finally block.
    /// Methods called outside Atomic (Numbers, Customers, TrackingOptions) therefore run their
    /// commands with no transaction.
    /// </summary>
    SqlTransaction? tx;

    /// <summary>
    /// A missing key or null value yields 0; any other value goes through Convert.ToInt32, so a
    /// stored short 2 or a decimal 2 both read as 2.
    /// </summary>
    static int I(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    /// <summary>
    /// Same null-to-zero rule as I, converted with the invariant culture so the result does not
    /// depend on the server locale.
    /// </summary>
    static decimal N(Dictionary<string, object?> r, string k)
    {
        return Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// A missing key or null value becomes "", which is why callers can test S(...) == "" for "no
    /// department" or "no code".
    /// </summary>
    static string S(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Only a boxed true counts; null, false and any non-bool value all read as false, so a
    /// tri-state GizliBelge of null behaves as not hidden here.
    /// </summary>
    static bool B(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is true;
    /// <summary>
    /// Hex SHA-256 of the JSON form of the value, so the same data always gives the same string and
    /// any changed column gives a different one. Version(null) is the fixed version for a card that
    /// does not exist yet.
    /// </summary>
    static string Version(object? value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// Copies a row and turns every decimal into an invariant string, keeping its scale: 1234.50m
    /// becomes "1234.50" rather than a JSON number. Other values are passed through unchanged.
    /// </summary>
    static Dictionary<string, object?> Wire(Dictionary<string, object?> row)
    {
        return row.ToDictionary(p => p.Key, p => p.Value is decimal value ? (object)value.ToString(CultureInfo.InvariantCulture) : p.Value);
    }

    /// <summary>
    /// Each query joins the current tx, if any, and uses the shared command timeout; parameters are
    /// passed as name/value tuples.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct,
        params (string N, object? V)[] args) => SqlRowReader.Read(db, tx, sql, commandTimeout, ct, args);
    /// <summary>
    /// Null argument values are sent as DBNull so SQL receives NULL; the affected row count is
    /// ignored.
    /// </summary>
    async Task Execute(string sql, CancellationToken ct, params (string N, object? V)[] args)
    {
        using var q = new SqlCommand(sql, db, tx) { CommandTimeout = commandTimeout };
        foreach (var (n, v) in args) q.Parameters.AddWithValue(n, v ?? DBNull.Value);
        await q.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Runs f inside one serializable transaction and commits only after f completes. Any exception
    /// rolls back and is rethrown. The rollback uses CancellationToken.None so a cancelled request
    /// is still undone. The finally block clears tx even on failure, so later calls do not reuse a
    /// finished transaction.
    /// </summary>
    async Task<T> Atomic<T>(Func<Task<T>> f, CancellationToken ct)
    {
        using var t = db.BeginTransaction(IsolationLevel.Serializable);
        tx = t;
        try { var v = await f(); await t.CommitAsync(ct); return v; }
        catch { await t.RollbackAsync(CancellationToken.None); throw; }
        finally { tx = null; }
    }

    /// <summary>
    /// An unrestricted access profile sees every row. Otherwise a row passes when its BolumKodu is
    /// empty or in Departments, and its YetkiKodu is empty or in Codes. Example: BolumKodu "A" with
    /// Departments ["B"] fails, whatever YetkiKodu holds.
    /// </summary>
    bool Scoped(Dictionary<string, object?> r) => workspace.Bank.Access.Unrestricted
        || ((S(r, "BolumKodu") == "" || workspace.Bank.Access.Departments.Contains(S(r, "BolumKodu")))
            && (S(r, "YetkiKodu") == "" || workspace.Bank.Access.Codes.Contains(S(r, "YetkiKodu"))));
    /// <summary>
    /// Customer rows also need their Turu, read as a short, to be absent from HiddenTypes; an
    /// unrestricted profile skips that test as well.
    /// </summary>
    bool CustomerVisible(Dictionary<string, object?> r) => Scoped(r)
        && (workspace.Bank.Access.Unrestricted || !workspace.Bank.Access.HiddenTypes.Contains((short)I(r, "Turu")));
    /// <summary>
    /// A row flagged GizliBelge true is visible only when the receipt settings allow hidden
    /// documents; false or null count as not hidden.
    /// </summary>
    bool Visible(Dictionary<string, object?> r) => Scoped(r) && (!B(r, "GizliBelge") || workspace.Receipt.CanHidden);
    /// <summary>
    /// Only these two constant table names are ever interpolated into SQL through this helper.
    /// </summary>
    static string Table(bool note) => note ? "Senetler" : "Cekler";

    /// <summary>
    /// An id of 0 or less means "no customer" and passes. HOLDLOCK keeps the read row stable until
    /// the transaction ends. A missing row and an invisible row both deny access, so the caller
    /// cannot tell them apart.
    /// </summary>
    async Task Customer(int id, CancellationToken ct)
    {
        if (id <= 0) return; var r = (await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", workspace.Bank.Company))).SingleOrDefault();
        if (r is null || !CustomerVisible(r)) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Bank accounts use the same pattern as Customer but only the Scoped test, since accounts
    /// carry no customer type.
    /// </summary>
    async Task Bank(int id, CancellationToken ct)
    {
        if (id <= 0) return; var r = (await Rows("SELECT * FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", workspace.Bank.Company))).SingleOrDefault();
        if (r is null || !Scoped(r)) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Loads one card with update and range locks so it cannot change before commit. A missing or
    /// invisible card is denied the same way. The giver customer, the receiver customer and the
    /// collection bank account are then each checked, and any failure denies the whole card.
    /// </summary>
    async Task<Dictionary<string, object?>> Card(bool note, int id, CancellationToken ct)
    {
        var r = (await Rows($"SELECT * FROM dbo.{Table(note)} WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct,
            ("@id", id), ("@company", workspace.Bank.Company))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        if (!Visible(r)) throw new ErpAccessDeniedException();
        await Customer(I(r, "VerenCariId"), ct); await Customer(I(r, "VerilenCariId"), ct); await Bank(I(r, "TahsileCikilanBankaHesapId"), ct);
        return r;
    }
    /// <summary>
    /// Movements of one card, limited by ChequeMovementSql.Predicate to the cheque or note side and
    /// ordered by Id; locked like the card itself.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> History(bool note, int id, CancellationToken ct) =>
        await Rows("SELECT * FROM dbo.CekSenetHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE CekSenetId=@id AND "
            + ChequeMovementSql.Predicate(note) + " ORDER BY Id", ct, ("@id", id));
    /// <summary>
    /// Checks each movement before hashing. The movement must belong to the current company and be
    /// visible, its customer must be visible, and its bank must be visible when SonrakiDurumu is 2
    /// or 3. The version then covers the scope, the note flag, every card column and every movement
    /// column, so a change to any of them makes a client's saved version stale.
    /// </summary>
    async Task<string> CardVersion(bool note, Dictionary<string, object?> card, CancellationToken ct)
    {
        var history = await History(note, I(card, "Id"), ct);
        foreach (var h in history)
        {
            if (S(h, "SirketKodu") != workspace.Bank.Company || !Visible(h)) throw new ErpAccessDeniedException();
            await Customer(I(h, "CariId"), ct);
            if (I(h, "SonrakiDurumu") is 2 or 3) await Bank(I(h, "BankaId"), ct);
        }
        return Version(new { workspace.Scope, note, card, history });
    }

    /// <summary>
    /// Reads the column schema and, when generated is set, lets SqlErpDecimalConversion.Generated
    /// adjust the values. The values are validated with id == 0 marking an insert before
    /// SqlRecordWriter writes them with key column "Id". The resulting id is returned, which Save
    /// uses for new cards.
    /// </summary>
    async Task<int> Write(string table, int id, Dictionary<string, object?> values, CancellationToken ct, bool generated = false)
    {
        var columns = await SqlRecordSchema.Read(db, tx, table, commandTimeout, ct);
        if (generated) values = SqlErpDecimalConversion.Generated(columns, values);
        SqlRecordSchema.Validate(columns, values, id == 0);
        return await SqlRecordWriter.Write(db, tx, table, "Id", id, values, commandTimeout, ct);
    }
    /// <summary>
    /// A scope mismatch is treated as denied access; a version mismatch raises a CardRuleException
    /// telling the user to reopen the form.
    /// </summary>
    void Session(string scope, string expected, string version)
    {
        if (scope != workspace.Scope) throw new ErpAccessDeniedException();
        if (expected != version) throw new CardRuleException("Kart veya bağlı hareketleri değişmiş. Formu yeniden açın.");
    }
    /// <summary>
    /// Log text is "Senet " or "Çek " plus the action, written inside the current transaction, so a
    /// later rollback also drops the log row.
    /// </summary>
    Task Log(bool note, int id, string action, bool added, CancellationToken ct, bool deleted = false) => ErpBusinessLog.Write(db, tx, commandTimeout, workspace.Bank.Company, workspace.Bank.UserId, workspace.Bank.UserName, 6, 0, id, (note ? "Senet " : "Çek ") + action, added, ct, deleted);

    /// <summary>
    /// An id of 0 opens a blank card of the requested type, while a positive id loads a stored card
    /// through Card with all its access checks. A negative id, or a type other than 1 or 2, is
    /// rejected.
    /// </summary>
    internal Task<object> Open(bool note, int id, int type, bool copy, CancellationToken ct) => Atomic<object>(async () =>
    {
        if (id < 0 || type is not (1 or 2)) throw new ArgumentException("Kart türü geçersiz.");
        // Default GizliBelge for a new card: true when hidden documents are allowed and default to
        // hidden; null when hidden is allowed and actual visibility is on; otherwise false.
        var card = id > 0 ? await Card(note, id, ct) : new Dictionary<string, object?> { ["No"] = "", ["Tur"] = type, ["Durumu"] = 0, ["DovizTuru"] = 1, ["Tutar"] = decimal.Zero, ["DovizTutari"] = decimal.Zero, ["DovizKuru"] = decimal.Zero, ["Vade"] = DateTime.Today, ["Ciro"] = false, ["GizliBelge"] = workspace.Receipt.CanHidden && workspace.Receipt.DefaultHidden ? true : workspace.Receipt.CanHidden && workspace.Receipt.ActualVisibility ? null : false };
        // For a stored card the requested type is replaced by its Tur, so the response always
        // reflects the saved type.
        type = I(card, "Tur");
        var history = id > 0 ? await History(note, id, ct) : [];
        // The amount is locked only for a stored card that is not being copied; AmountLocked
        // decides from whether history exists, the Ciro flag and the status.
        var locked = id > 0 && !copy && ChequeWorkspaceRules.AmountLocked(history.Count > 0, B(card, "Ciro"), I(card, "Durumu"));
        var projects = await Rows("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu", ct, ("@company", workspace.Bank.Company));
        var currencies = await Rows("SELECT DovizTuru id,Aciklama name,MerkezBankasıKodu code FROM dbo.Dovizturleri ORDER BY DovizTuru", ct);
        var banks = note ? [] : await Rows("SELECT ID id,Kodu code,Adi name FROM dbo.Bankalar WHERE SirketKodu=@company ORDER BY Kodu", ct, ("@company", workspace.Bank.Company));
        var customerId = I(card, type == 1 ? "VerenCariId" : "VerilenCariId");
        var customer = customerId > 0
            ? (await Rows("SELECT CariId id,Kodu code,Adi name FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customerId), ("@company", workspace.Bank.Company))).SingleOrDefault()
            : null;
        // A copy is returned with id 0 and the version of null, which is exactly what Save expects
        // for a new card, so saving a copy inserts a new row.
        return new
        {
            id = copy ? 0 : id,
            type,
            scope = workspace.Scope,
            version = copy ? Version(null) : id > 0 ? await CardVersion(note, card, ct) : Version(null),
            card = Wire(card),
            customerId,
            customer,
            projects,
            currencies,
            banks,
            locked,
            lockStatus = id > 0 && !copy && workspace.LockStatus,
            workspace.Receipt.CanHidden,
            workspace.Receipt.ActualVisibility
        };
    }, ct);
    internal Task<object> Numbers(bool note, int type, CancellationToken ct) => NumbersCore(note, type, ct);
    /// <summary>
    /// Runs outside any transaction (null is passed explicitly). The numbering scope code is type +
    /// 22 for notes and type + 20 for cheques: type 1 note gives 23, type 2 cheque gives 22. Save
    /// uses the same formula when consuming a number.
    /// </summary>
    async Task<object> NumbersCore(bool note, int type, CancellationToken ct)
    {
        if (type is not (1 or 2)) throw new ArgumentException("Kart türü geçersiz.");
        var options = await ErpNumbering.Read(db, null, new ErpNumberScope(workspace.Bank.Company, workspace.Bank.UserId, workspace.Receipt.DefaultDepartment, 6, type + (note ? 22 : 20)), ct);
        return new { options };
    }
    /// <summary>
    /// Delegates to CustomerLookupReader with the company, the access profile and the search text,
    /// outside any transaction.
    /// </summary>
    internal async Task<object> Customers(string search, CancellationToken ct)
    {
        var rows = await CustomerLookupReader.Read(db, workspace.Bank.Company, workspace.Bank.Access, search, commandTimeout, ct,
            false, true, false);
        return new { rows };
    }

    internal Task<object> List(string mode, int type, int cardId, CancellationToken ct) => Atomic(() => ListCore(mode, type, cardId, ct), ct);
    /// <summary>
    /// Called directly by Report and TrackingCore so that they share their own transaction. mode
    /// chooses cheques or notes, and whether receipts, movements or cards are returned. A cardId of
    /// 0 means all cards; a positive cardId narrows the queries to that card.
    /// </summary>
    private async Task<object> ListCore(string mode, int type, int cardId, CancellationToken ct)
    {
        ChequeWorkspaceRules.Program(mode);
        if (type is not (1 or 2) || cardId < 0) throw new ArgumentException("Kart seçimi geçersiz.");
        var note = ChequeWorkspaceRules.Note(mode);
        // Loads every company customer and keeps only visible ones keyed by CariId. Later,
        // ContainsKey on this dictionary is the visibility test for any referenced customer.
        // ToDictionary throws if two rows share a key.
        var customers = (await Rows("SELECT * FROM dbo.Cariler WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company)))
            .Where(CustomerVisible).ToDictionary(r => I(r, "CariId"));
        // Bank accounts are filtered by Scoped and keyed by ID, for the same ContainsKey
        // visibility test.
        var banks = (await Rows("SELECT * FROM dbo.BankaHesaplari WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company)))
            .Where(Scoped).ToDictionary(r => I(r, "ID"));
        var projects = (await Rows("SELECT * FROM dbo.ProjeKodlari WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company))).ToDictionary(r => I(r, "Id"));
        var people = (await Rows("SELECT * FROM dbo.Plasiyer WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company))).ToDictionary(r => I(r, "PlasiyerId"));
        var departments = (await Rows("SELECT * FROM dbo.Bolumler WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company))).ToDictionary(r => S(r, "BolumKodu"));
        // Currencies are grouped first, so a repeated DovizTuru keeps its first row instead of
        // making ToDictionary throw.
        var currencies = (await Rows("SELECT * FROM dbo.Dovizturleri", ct)).GroupBy(r => I(r, "DovizTuru")).ToDictionary(g => g.Key, g => g.First());
        // Receipt headers survive only if visible, with a visible or absent customer, and with a
        // visible bank when SonrakiDurumu is 2 or 3 and BankaId is positive.
        var headers = (await Rows("SELECT * FROM dbo.CekSenetBordrolari WHERE SirketKodu=@company ORDER BY Tarih,ID", ct, ("@company", workspace.Bank.Company)))
            .Where(r => Visible(r) && (I(r, "CariId") <= 0 || customers.ContainsKey(I(r, "CariId"))) && (I(r, "SonrakiDurumu") is not (2 or 3) || I(r, "BankaId") <= 0 || banks.ContainsKey(I(r, "BankaId"))))
            .ToDictionary(r => I(r, "ID"));
        // Receipts mode returns the filtered headers with display labels. DurumuYazi is one text
        // for Durumu 0 and another for any other value. IslemBordrosuTuru is "n-" followed by the
        // operation text when IslemBordroTuru is positive, using flags from Turu > 10, Turu 4 or
        // 14, and Teminat.
        if (mode == "receipts") return new { rows = headers.Values.Select(h => { var d = Wire(h); d["id"] = I(h, "ID"); d["CariAdi"] = Label(customers, I(h, "CariId"), "Adi"); d["CariKodu"] = Label(customers, I(h, "CariId"), "Kodu"); d["TurAdi"] = ChequeWorkspaceRules.ReceiptType(I(h, "Turu")); d["DurumKodu"] = h.GetValueOrDefault("Durumu"); d["DurumuYazi"] = I(h, "Durumu") == 0 ? "Geçerli" : "İptal Edildi"; d["Bolum"] = departments.TryGetValue(S(h, "BolumKodu"), out var a) ? S(a, "Adi") : ""; d["BankaAdi"] = Label(banks, I(h, "BankaId"), "HesapAdi"); d["BankaKodu"] = Label(banks, I(h, "BankaId"), "HesapKodu"); d["IslemBordrosuTuru"] = I(h, "IslemBordroTuru") > 0 ? I(h, "IslemBordroTuru") + "-" + ChequeWorkspaceRules.Operation(I(h, "IslemBordroTuru"), I(h, "Turu") > 10, I(h, "Turu") is 4 or 14, B(h, "Teminat")) : ""; return d; }).ToArray(), workspace.Scope };
        // Cards drop out when invisible or when they point to an invisible giver, receiver or
        // collection bank. The (@id=0 OR Id=@id) clause serves both the all-cards and the
        // single-card case with one query.
        var cards = (await Rows($"SELECT * FROM dbo.{Table(note)} WHERE SirketKodu=@company AND (@id=0 OR Id=@id) ORDER BY Vade,Id", ct,
            ("@company", workspace.Bank.Company), ("@id", cardId)))
            .Where(r => Visible(r) && (I(r, "VerenCariId") <= 0 || customers.ContainsKey(I(r, "VerenCariId"))) && (I(r, "VerilenCariId") <= 0 || customers.ContainsKey(I(r, "VerilenCariId")))
                && (I(r, "TahsileCikilanBankaHesapId") <= 0 || banks.ContainsKey(I(r, "TahsileCikilanBankaHesapId"))))
            .ToDictionary(r => I(r, "Id"));
        // History is ordered by Tarih then Id, and the per-card lookups further down rely on that
        // order.
        var history = await Rows($"SELECT * FROM dbo.CekSenetHareketleri WHERE SirketKodu=@company AND {ChequeMovementSql.Predicate(note)} AND (@id=0 OR CekSenetId=@id) ORDER BY Tarih,Id", ct,
            ("@company", workspace.Bank.Company), ("@id", cardId));
        // A card is blocked when any of its movements is invisible, has an invisible customer or
        // bank, or references a receipt header that was filtered out. Example: if card 7 has one
        // movement on a hidden header, card 7 and all of its movements disappear from every mode
        // below.
        var blocked = history.Where(r => !(Visible(r) && (I(r, "CariId") <= 0 || customers.ContainsKey(I(r, "CariId"))) && (I(r, "SonrakiDurumu") is not (2 or 3) || I(r, "BankaId") <= 0 || banks.ContainsKey(I(r, "BankaId"))))
            || I(r, "BordroId") > 0 && !headers.ContainsKey(I(r, "BordroId"))).Select(r => I(r, "CekSenetId")).ToHashSet();
        foreach (var id in blocked) cards.Remove(id);
        // Asking for a specific card that was filtered out raises denied access instead of
        // returning an empty list.
        if (cardId > 0 && !cards.ContainsKey(cardId)) throw new ErpAccessDeniedException();
        // Trimming history to surviving cards guarantees that the cards[...] lookup in movements
        // mode always finds its card.
        history = history.Where(h => cards.ContainsKey(I(h, "CekSenetId"))).ToList();
        // Movements mode lists note movements (Senet flag or Tur 16) or cheque movements (Cek
        // flag) and joins card, customer, bank, person, project and department labels.
        // BordroTurAdi falls back from the header's receipt type, to a fixed text for Tur 16, to
        // another for CirodaTahsilKaydi, to "".
        if (mode.EndsWith("-movements", StringComparison.Ordinal)) return new { rows = history.Where(h => note ? B(h, "Senet") || I(h, "Tur") == 16 : B(h, "Cek")).Select(h => { var c = cards[I(h, "CekSenetId")]; var d = Wire(h); d["id"] = I(h, "Id"); d["No"] = c.GetValueOrDefault("No"); d[note ? "SenetNo" : "CekNo"] = c.GetValueOrDefault("No"); d["CKodu"] = Label(customers, I(h, "CariId"), "Kodu"); d["CAdi"] = Label(customers, I(h, "CariId"), "Adi"); d["Banka"] = Label(banks, I(h, "BankaId"), "HesapAdi"); d["PKodu"] = Label(people, I(h, "PlasiyerId"), "Kodu"); d["PAdi"] = Label(people, I(h, "PlasiyerId"), "Adi"); d["ProjeKodu"] = Label(projects, I(h, "ProjeId"), "Kodu"); d["ProjeAdi"] = Label(projects, I(h, "ProjeId"), "Adi"); d["Bolum"] = departments.TryGetValue(S(h, "BolumKodu"), out var b) ? S(b, "Adi") : ""; d["BordroTurAdi"] = headers.TryGetValue(I(h, "BordroId"), out var b2) ? ChequeWorkspaceRules.ReceiptType(I(b2, "Turu")) : I(h, "Tur") == 16 ? "Parçalı Senet Tahsilatı" : B(h, "CirodaTahsilKaydi") ? "Ciroda Tahsil" : ""; d["TuruSozel"] = ChequeWorkspaceRules.CardType(I(c, "Tur"), note); d["Turu"] = h.GetValueOrDefault("Tur"); d["Durumu"] = ChequeWorkspaceRules.Status(I(h, "SonrakiDurumu"), note); d["OncekiDurumu"] = h.GetValueOrDefault("OncekiDurum") == null ? "" : ChequeWorkspaceRules.Status(I(h, "OncekiDurum"), note); d["Tutar"] = N(c, "Tutar").ToString(CultureInfo.InvariantCulture); d["Vade"] = c.GetValueOrDefault("Vade"); d["GizliBelge"] = c.GetValueOrDefault("GizliBelge"); return d; }).ToArray(), workspace.Scope };
        // Cards mode returns only cards of the requested type; the other type remains in cards, so
        // the lawyer list at the end still sees it.
        var rows = cards.Values.Where(c => I(c, "Tur") == type).Select(c =>
        {
            var d = Wire(c);
            // The stored image is removed from list rows to keep the payload small; Open returns
            // it with the full card.
            d.Remove("Resim");
            d["id"] = I(c, "Id");
            d["Secim"] = false;
            d["DurumuSozel"] = ChequeWorkspaceRules.Status(I(c, "Durumu"), note);
            d["TuruSozel"] = ChequeWorkspaceRules.CardType(I(c, "Tur"), note);
            d["DovizturuSozel"] = Label(currencies, I(c, "DovizTuru"), "MerkezBankasıKodu");
            d["ProjeKodu"] = Label(projects, I(c, "ProjeId"), "Kodu");
            d["ProjeAdi"] = Label(projects, I(c, "ProjeId"), "Adi");
            d["AlinanHesap"] = Label(customers, I(c, "VerenCariId"), "Adi");
            d["AlinanHesapCariKodu"] = Label(customers, I(c, "VerenCariId"), "Kodu");
            d["CariKodu"] = d["AlinanHesapCariKodu"];
            d["ZimmetPlasiyer"] = Label(people, I(c, "ZimmetPlasiyerId"), "Adi");
            // move keeps the Tarih,Id order of history, so each FirstOrDefault below picks the
            // earliest matching movement: first entry (status 0), first transfer (1 to 3), first
            // status 1, first status 2 or 3.
            var move = history.Where(h => I(h, "CekSenetId") == I(c, "Id")).ToArray();
            var old = move.FirstOrDefault(h => I(h, "SonrakiDurumu") == 0);
            var transfer = move.FirstOrDefault(h => I(h, "SonrakiDurumu") is > 0 and < 4);
            var paid = move.FirstOrDefault(h => I(h, "SonrakiDurumu") == 1);
            var collection = move.FirstOrDefault(h => I(h, "SonrakiDurumu") is 2 or 3);
            d["AlinanHesapEski"] = old is null ? "" : Label(customers, I(old, "CariId"), "Adi");
            d["GirisTarihi"] = old?.GetValueOrDefault("Tarih");
            d["CikisTarihi"] = transfer?.GetValueOrDefault("Tarih");
            // Type 2 cards and cards with Durumu 1 show the receiver customer. Durumu 2 or 3 show
            // the collection bank account. Any other case shows "".
            d["VerilenHesap"] = I(c, "Tur") == 2 || I(c, "Durumu") == 1 ? Label(customers, I(c, "VerilenCariId"), "Adi") : I(c, "Durumu") is 2 or 3 ? Label(banks, I(c, "TahsileCikilanBankaHesapId"), "HesapAdi") : "";
            d["VerilenHesapCari"] = paid is null ? "" : Label(customers, I(paid, "CariId"), "Adi");
            d["VerilenHesapCariKodu"] = paid is null ? "" : Label(customers, I(paid, "CariId"), "Kodu");
            d["VerilenHesapBanka"] = collection is null ? "" : Label(banks, I(collection, "BankaId"), "HesapAdi");
            // Remaining amount is Tutar minus ParcaliTahsilati, for example 1000 − 250 = "750".
            d["KalanTutar"] = (N(c, "Tutar") - N(c, "ParcaliTahsilati")).ToString(CultureInfo.InvariantCulture);
            // The representative comes from the salesperson linked to the giver customer, and is
            // only filled when that customer is visible.
            if (customers.TryGetValue(I(c, "VerenCariId"), out var x)) { d["TemsilciKodu"] = Label(people, I(x, "PlasiyerId"), "Kodu"); d["TemsilciAdi"] = Label(people, I(x, "PlasiyerId"), "Adi"); }
            return d;
        }).ToArray();
        // The guide carries the rows, the scope, all salespeople, the distinct non-empty lawyer
        // names from every loaded card, and the admin flag.
        return new ChequeCardGuide(rows, workspace.Scope, people.Values.Select(p => new { id = I(p, "PlasiyerId"), code = S(p, "Kodu"), name = S(p, "Adi") }).ToArray(), cards.Values.Select(c => S(c, "ZimmetlenenAvukat")).Where(s => s != "").Distinct().ToArray(), workspace.Admin);
    }

    /// <summary>
    /// Only these constant fragments are ever concatenated into the log queries. An unknown mode
    /// yields "1=0", which matches no log rows.
    /// </summary>
    static string LogPredicate(string mode) => mode switch
    {
        "receipts" => "(ProgramNo=2 OR ProgramNo=1 AND (Header LIKE N'Çek Bordrosu%' OR Header LIKE N'Senet Bordrosu%' OR Header LIKE N'Web App · Çek/senet bordrosu%'))",
        "notes" => "(ProgramNo IN(0,1) AND (Header LIKE N'Senet %' OR Header LIKE N'Web App · Senet %') AND Header NOT LIKE N'Senet Bordrosu%' AND Header NOT LIKE N'Web App · Senet Bordrosu%')",
        "cheques" => "(ProgramNo=0 AND (Header LIKE N'Çek %' OR Header LIKE N'Web App · Çek %') AND Header NOT LIKE N'Çek Bordrosu%' AND Header NOT LIKE N'Web App · Çek Bordrosu%')",
        _ => "1=0",
    };

    /// <summary>
    /// Card and CardVersion run only for their access checks on the card and its movements; their
    /// results are not returned.
    /// </summary>
    internal Task<object> Related(bool note, int id, string kind, CancellationToken ct) => Atomic<object>(async () =>
    {
        var card = await Card(note, id, ct); await CardVersion(note, card, ct);
        if (kind == "splits")
        {
            // Split rows are matched by the card's split guid. The @guid<>N'' test keeps a card
            // with an empty guid from matching every split that also has an empty Guid.
            var rows = await Rows($"SELECT p.*,c.Kodu CariKodu,c.Adi CariAdi,j.Kodu ProjeKodu,j.Adi ProjeAdi FROM dbo.{(note ? "SenetParcalama" : "CekParcalama")} p LEFT JOIN dbo.Cariler c ON c.CariId=p.CariId AND c.SirketKodu=@company LEFT JOIN dbo.ProjeKodlari j ON j.Id=p.ProjeId AND j.SirketKodu=@company WHERE @guid<>N'' AND p.Guid=@guid ORDER BY p.Id", ct, ("@company", workspace.Bank.Company), ("@guid", S(card, note ? "SenetParcaGuid" : "CekParcaGuid")));
            // Each split's customer is checked, and one invisible customer denies the whole
            // request.
            foreach (var r in rows) await Customer(I(r, "CariId"), ct);
            return new { rows = rows.Select(r => { var d = Wire(r); d["id"] = I(r, "Id"); return d; }), columns = new[] { new { field = "CariKodu", label = "Cari Kodu", width = 150, type = "text" }, new { field = "CariAdi", label = "Cari Adı", width = 240, type = "text" }, new { field = "ProjeKodu", label = "Proje Kodu", width = 140, type = "text" }, new { field = "ProjeAdi", label = "Proje Adı", width = 200, type = "text" }, new { field = "DovizTutar", label = "Dağıtılan TRY", width = 140, type = "number" } } };
        }
        // Any kind other than "splits" must be "parts", and only notes support it.
        if (!note || kind != "parts") throw new ArgumentException("Bağlı kart görünümü geçersiz.");
        // A partial collection reaches its customer through the linked CariHareketFisleri row, so
        // the customer check below uses that joined CariId.
        var parts = await Rows("SELECT p.*,c.Kodu CariKodu,c.Adi CariAdi,f.CariId FROM dbo.ParcaliSenetTahsilati p LEFT JOIN dbo.CariHareketFisleri f ON f.ID=p.CariFisId AND f.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company WHERE p.SenetId=@id AND p.SirketKodu=@company ORDER BY p.Tarih,p.Id", ct, ("@company", workspace.Bank.Company), ("@id", id));
        foreach (var r in parts) await Customer(I(r, "CariId"), ct);
        // The card summary reports the balance as Tutar minus ParcaliTahsilati, formatted
        // invariantly like the amount.
        return new { card = new { no = S(card, "No"), customer = S(card, "BorcluAdi"), due = card.GetValueOrDefault("Vade"), amount = N(card, "Tutar").ToString(CultureInfo.InvariantCulture), balance = (N(card, "Tutar") - N(card, "ParcaliTahsilati")).ToString(CultureInfo.InvariantCulture) }, rows = parts.Select(r => { var d = Wire(r); d["id"] = I(r, "Id"); return d; }), columns = new[] { new { field = "Tarih", label = "Tarih", width = 130, type = "date" }, new { field = "TahsilatTutari", label = "Tahsilat Tutarı", width = 150, type = "number" }, new { field = "OncekiSenetTutari", label = "Önceki Senet Tutarı", width = 170, type = "number" }, new { field = "KalanTutar", label = "Kalan Tutar", width = 150, type = "number" } } };
    }, ct);
    internal Task<object> RecordInfo(string mode, int id, int page, string search, CancellationToken ct) => Atomic(() => RecordInfoCore(mode, id, page, search, ct), ct);
    /// <summary>
    /// page must be 1 to 100000 and search at most 100 characters. Receipts, cheques and notes are
    /// access-checked and then matched to log rows by mode. Any other mode is treated as a movement
    /// and returns only its date.
    /// </summary>
    private async Task<object> RecordInfoCore(string mode, int id, int page, string search, CancellationToken ct)
    {
        if (page < 1 || page > 100000 || search.Length > 100) throw new ArgumentException("Kayıt geçmişi sorgusu geçersiz.");
        Dictionary<string, object?> card; int[] programs;
        if (mode == "receipts")
        {
            // Receipt access is delegated to ChequeReceiptStore, which shares this connection and
            // the current transaction.
            await new ChequeReceiptStore(db, workspace.Receipt, commandTimeout, verifyAccess).DemandRecordAccess(id, tx, ct);
            var h = (await Rows("SELECT * FROM dbo.CekSenetBordrolari WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", workspace.Bank.Company))).SingleOrDefault()
                ?? throw new ErpAccessDeniedException();
            card = h; if (!Visible(h)) throw new ErpAccessDeniedException();
            await Customer(I(h, "CariId"), ct); await Bank(I(h, "BankaId"), ct); programs = [1, 2];
        }
        else if (mode is "cheques" or "notes")
        {
            // Cheque and note records reuse Card and CardVersion so a log lookup requires the same
            // visibility as opening the card.
            var note = mode == "notes"; card = await Card(note, id, ct); await CardVersion(note, card, ct); programs = note ? [0, 1] : [0];
        }
        else
        {
            // Movement modes check the movement, its customer and its parent card, then return
            // only the movement date with no log rows.
            var note = ChequeWorkspaceRules.Note(mode);
            var movement = (await Rows("SELECT * FROM dbo.CekSenetHareketleri WHERE Id=@id AND SirketKodu=@company AND " + ChequeMovementSql.Predicate(note), ct,
                ("@id", id), ("@company", workspace.Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!Visible(movement)) throw new ErpAccessDeniedException();
            await Customer(I(movement, "CariId"), ct);
            await Card(note, I(movement, "CekSenetId"), ct);
            return new { createdBy = (object?)null, createdAt = movement.GetValueOrDefault("Tarih"), updatedBy = (object?)null, updatedAt = (object?)null, logs = Array.Empty<object>(), count = 0, missingBefore = false };
        }
        // Logs are limited by company, module 6, the mode's header predicate and the record id. An
        // empty search matches everything; otherwise the text must appear in Header or Details.
        // Results come newest first.
        var logs = await Rows("SELECT ID id,Tarih date,Header description,Details details,KullaniciAdiSoyadi [user],Ekleme,Degistirme FROM dbo.Log WHERE SirketKodu=@company AND ModuleNo=6 AND " + LogPredicate(mode) + " AND KayitId=@id AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+COALESCE(CONVERT(nvarchar(max),Details),N''))>0) ORDER BY Tarih DESC,ID DESC", ct,
            ("@company", workspace.Bank.Company), ("@id", id), ("@programs", JsonSerializer.Serialize(programs)), ("@search", search));
        // Because logs are newest first, LastOrDefault finds the oldest insert entry and
        // FirstOrDefault the newest change entry.
        var created = logs.LastOrDefault(l => B(l, "Ekleme")); var updated = logs.FirstOrDefault(l => B(l, "Degistirme"));
        // Audit columns on the record win, and log entries fill in only when those columns are
        // null. Pages hold 50 entries, so page 3 skips 100.
        return new { createdBy = card.GetValueOrDefault("EkleyenKullaniciAdiSoyadi") ?? created?.GetValueOrDefault("user"), createdAt = card.GetValueOrDefault("EklemeZamani") ?? created?.GetValueOrDefault("date"),
            updatedBy = card.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi") ?? updated?.GetValueOrDefault("user"), updatedAt = card.GetValueOrDefault("DuzeltmeZamani") ?? updated?.GetValueOrDefault("date"),
            logs = logs.Skip((page - 1) * 50).Take(50), count = logs.Count, missingBefore = false };
    }
    /// <summary>
    /// RecordInfoCore runs first purely for its access checks, with page 1 and no search.
    /// </summary>
    internal Task<object> RecordInfoDetail(string mode, int id, int logId, CancellationToken ct) => Atomic<object>(async () =>
    {
        await RecordInfoCore(mode, id, 1, "", ct);
        int[] programs = mode == "receipts" ? [1, 2] : mode == "cheques" ? [0] : mode == "notes" ? [0, 1] : [];
        // The log row must match both the record and the mode predicate, otherwise access is
        // denied; this stops reading a log entry through another record's id.
        var l = (await Rows("SELECT Header description,Details details,OncekiHaliHtml FROM dbo.Log WHERE ID=@log AND KayitId=@id AND SirketKodu=@company AND ModuleNo=6 AND " + LogPredicate(mode), ct, ("@log", logId), ("@id", id), ("@company", workspace.Bank.Company), ("@programs", JsonSerializer.Serialize(programs)))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // The before-image is decoded only when the column holds bytes; otherwise beforeHtml is
        // null.
        var before = l.GetValueOrDefault("OncekiHaliHtml") as byte[]; return new { description = S(l, "description"), details = S(l, "details"), beforeHtml = before is null ? null : RecordAuditHtml.Decode(before) };
    }, ct);

    /// <summary>
    /// Builds print data for 1 to 100 selected cards. Type 11 is treated as notes and type 5 as
    /// cheques. The ids come from ChequeIds, or else from a positive DocumentId.
    /// </summary>
    internal Task<ReportDataSnapshot> Report(ReportPrintFilter input, ReportDataCatalog catalog, Func<decimal, string> words, CancellationToken ct) => Atomic(async () =>
    {
        verifyAccess();
        var note = input.Type == 11; var selected = input.ChequeIds ?? (input.DocumentId > 0 ? [input.DocumentId] : Array.Empty<int>());
        // Every other filter must be at its neutral value, and ids must be positive and distinct;
        // for example [4, 4] is rejected.
        if (input.Module != 6 || input.Type is not (5 or 11) || selected.Length is < 1 or > 100
            || selected.Any(id => id <= 0) || selected.Distinct().Count() != selected.Length || input.CustomerId != 0
            || input.Visibility != "all" || (input.CashIds?.Length ?? 0) > 0 || (input.MaterialIds?.Length ?? 0) > 0
            || (input.ProjectIds?.Length ?? 0) > 0 || (input.Departments?.Length ?? 0) > 0)
            throw new ArgumentException("Matbu çıktı için çek/senet seçin; ek filtre uygulanamaz.");
        // Both card types are loaded through ListCore, so only cards visible in the list can be
        // printed, and each keeps the labels that ListCore computed.
        var first = (ChequeCardGuide)await ListCore(note ? "notes" : "cheques", 1, 0, ct);
        var second = (ChequeCardGuide)await ListCore(note ? "notes" : "cheques", 2, 0, ct);
        var cards = first.Items.Concat(second.Items).ToDictionary(ex => I(ex, "Id"));
        // A single selected id that is not in the visible lists denies the whole report.
        if (selected.Any(id => !cards.ContainsKey(id))) throw new ErpAccessDeniedException();
        if (!note)
        {
            var fields = new[] { "Aciklama", "Banka", "BankaHesapNo", "BankaIBAN", "BankaId", "BorcluAdi", "BorcluVergiNoTckNo", "Ciro", "DovizTuru", "DovizTutari", "Id", "No", "OdemeYeri", "Ozelkod", "SeriNo", "Tur", "TahsileCikilanBankaHesapId", "GizliBelge", "Vade", "Tutar", "DovizturuSozel", "TuruSozel", "DurumuSozel", "AlinanHesap", "AlinanHesapEski", "GirisTarihi", "CikisTarihi", "VerilenHesap", "DovizKuru", "Durumu", "VerilenHesapCari", "VerilenHesapBanka", "ZimmetPlasiyer", "ZimmetAciklamasi" };
            // Column types follow the field names: dates, decimals, booleans and ints get their
            // own types and every other field is a string. An extra GizliDurumu text column is
            // appended.
            var dataColumns = fields.Select(f => new ReportDataColumn(f, f is "Vade" or "GirisTarihi" or "CikisTarihi" ? "dateTime" : f is "Tutar" or "DovizTutari" or "DovizKuru" ? "decimal" : f is "Ciro" or "GizliBelge" ? "boolean" : f is "Id" or "Tur" or "Durumu" or "DovizTuru" or "BankaId" or "TahsileCikilanBankaHesapId" ? "int" : "string")).Append(new ReportDataColumn("GizliDurumu", "string")).ToArray();
            var output = selected.Select(id => { var c = cards[id]; var r = fields.ToDictionary(f => f, f => c.GetValueOrDefault(f)); r["GizliDurumu"] = B(c, "GizliBelge") ? "Gizli Belge" : "Normal"; return r; }).ToArray();
            return new ReportDataSnapshot("CekMatbu", "Table1", "XtraReportBosSerbestRapor", [new ReportDataTable("Table1", dataColumns, output)]);
        }
        // Note rows are filled by ordinal position in the catalog's Senetler column list, so the
        // indexes below must match that table's column order.
        var defs = catalog.Table("DataSetFinans", "Senetler", Array.Empty<Dictionary<string, object?>>()).Columns;
        var senetRows = new List<Dictionary<string, object?>>();
        foreach (var id in selected)
        {
            var c = cards[id];
            var row = new Dictionary<string, object?>();
            void set(int index, object? value) => row[defs[index].Name] = value;
            foreach (var (field, ordinal) in new[] { ("No", 0), ("Ozelkod", 1), ("Vade", 2), ("Tutar", 3), ("DovizTutari", 4), ("BorcluAdi", 6), ("BorcluVergiNoTckNo", 7), ("SeriNo", 8), ("Aciklama", 9), ("OdemeYeri", 10), ("Kefil1", 11), ("Kefil2", 12) })
                set(ordinal, c.GetValueOrDefault(field));
            set(5, c.GetValueOrDefault("DovizturuSozel"));
            set(13, words(N(c, "Tutar")));
            // The amount is formatted with two decimals and split at the point: 1234.5 becomes
            // "1234.50", giving "1234" and "50".
            var parts = N(c, "Tutar").ToString("F2", CultureInfo.InvariantCulture).Split('.'); set(14, parts[0]); set(15, parts[1]);
            var history = await History(true, id, ct);
            // Customer details come from the receipt of the first movement with Tur 11 or 12
            // (history is ordered by Id), and only when that movement has a receipt id.
            if (history.FirstOrDefault(h => I(h, "Tur") is 11 or 12) is { } receipt && I(receipt, "BordroId") > 0)
            {
                var headers = await Rows("SELECT * FROM dbo.CekSenetBordrolari WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(receipt, "BordroId")), ("@company", workspace.Bank.Company));
                // The receipt header must exist exactly once and be visible, otherwise the report
                // is denied.
                var h = headers; if (h.Count != 1 || !Visible(h[0])) throw new ErpAccessDeniedException();
                var customerId = I(h[0], "CariId"); await Customer(customerId, ct);
                var customers = await Rows("SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customerId), ("@company", workspace.Bank.Company));
                var customer = customers.SingleOrDefault();
                if (customer is not null)
                {
                    set(16, S(customer, "Adi")); set(17, S(customer, "Adres")); set(18, S(customer, "Kodu")); set(19, S(customer, "TckNo"));
                }
            }
            set(20, c.GetValueOrDefault("VerilenHesap")); set(21, c.GetValueOrDefault("AlinanHesap"));
            senetRows.Add(row);
        }
        // Access is checked again after all reads, before the snapshot is returned.
        verifyAccess();
        return new ReportDataSnapshot("DataSetFinans", "Senetler", "XtraReportSenet", [catalog.Table("DataSetFinans", "Senetler", senetRows)]);
    }, ct);
    /// <summary>
    /// Scans every card of the kind and returns those whose stored status differs from the status
    /// ChequeStatusReview expects from the movements.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Review(bool note, CancellationToken ct)
    {
        var rows = await Rows("SELECT * FROM dbo." + Table(note) + " WHERE SirketKodu=@company ORDER BY Id", ct, ("@company", workspace.Bank.Company));
        List<Dictionary<string, object?>> result = [];
        foreach (var card in rows)
        {
            try
            {
                // Card and CardVersion re-apply all visibility checks; a denied card is caught
                // below and simply left out of the result.
                await Card(note, I(card, "Id"), ct);
                var history = await History(note, I(card, "Id"), ct);
                var version = await CardVersion(note, card, ct);
                var finding = ChequeStatusReview.Inspect(note, history.Select(h => new ChequeStatusEvidence(I(h, "Id"), h.GetValueOrDefault("Tarih") as DateTime?, h.GetValueOrDefault("SonrakiDurumu") is null ? null : I(h, "SonrakiDurumu"), B(h, "Cek"), B(h, "Senet"), I(h, "Tur"))));
                // A card is skipped when no status is expected or when its status already matches.
                // A card whose Durumu is null is always reported if a status is expected.
                if (finding.Expected == null || card.GetValueOrDefault("Durumu") != null && I(card, "Durumu") == finding.Expected) continue;
                // A card with invalid chronology is listed with a warning and CanRepair false.
                // Each row carries the card version, so the review hash below changes when any
                // card or movement changes.
                result.Add(new() { ["id"] = I(card, "Id"), ["No"] = S(card, "No"), ["BorcluAdi"] = S(card, "BorcluAdi"), ["Current"] = ChequeWorkspaceRules.Status(I(card, "Durumu"), note), ["Expected"] = ChequeWorkspaceRules.Status(finding.Expected.Value, note), ["ExpectedCode"] = finding.Expected.Value, ["Warning"] = finding.InvalidChronology ? "Son hareket daha eski tarihe işlenmiş; otomatik düzeltilemez." : "", ["CanRepair"] = !finding.InvalidChronology, ["Version"] = version });
            }
            catch (ErpAccessDeniedException) { }
        }
        return result;
    }
    /// <summary>
    /// With no input, only the review is returned. With input, the client's version must equal the
    /// hash of the freshly rebuilt review, so the repair applies only to the exact list the user
    /// saw.
    /// </summary>
    internal Task<object> StatusReview(bool note, ChequeStatusRepair? input, CancellationToken ct) => Atomic<object>(async () =>
    {
        var rows = await Review(note, ct); var version = Version(rows);
        if (input is null) return new { scope = workspace.Scope, version, rows, admin = workspace.Admin };
        if (!workspace.Admin || input.Scope != workspace.Scope) throw new ErpAccessDeniedException();
        if (input.Version != version) throw new CardRuleException("Kartlar veya hareketleri değişti. Durum kontrolünü yenileyin.");
        // Between 1 and 1000 distinct ids are required.
        if (input.Ids is not { Length: > 0 and <= 1000 } || input.Ids.Distinct().Count() != input.Ids.Length) throw new ArgumentException("Düzeltilecek kartları seçin.");
        verifyAccess();
        foreach (var id in input.Ids)
        {
            // An id that is not in the current review (hidden or already correct) denies the whole
            // repair, and the transaction rolls back.
            var row = rows.SingleOrDefault(r => I(r, "id") == id) ?? throw new ErpAccessDeniedException();
            if (row["CanRepair"] is not true) throw new CardRuleException("Tarih sırası bozuk kart otomatik düzeltilemez.");
            // Only Durumu is written, as a short, using the expected code stored in the review
            // row.
            await Write(Table(note), id, new() { ["Durumu"] = (short)I(row, "ExpectedCode") }, ct);
            await Log(note, id, "durumu hareket tarihine göre düzeltildi · No: " + S(row, "No") + " · " + S(row, "Current") + " → " + S(row, "Expected"), false, ct);
        }
        verifyAccess();
        return new { repaired = input.Ids.Length };
    }, ct);

    /// <summary>
    /// Matches pasted bank lines against visible type-1 notes by due date and amount, and returns
    /// one item per parsed line plus error messages for lines that could not be parsed.
    /// </summary>
    internal Task<object> BankAudit(ChequeBankAudit input, CancellationToken ct) => Atomic<object>(async () =>
    {
        // The limit is counted in characters of the pasted text.
        if (input.Text is null || input.Text.Length > 1_048_576) throw new ArgumentException("Banka listesini en fazla 1 MB metin olarak yapıştırın.");
        // Carriage returns are removed so both CRLF and LF line ends work, and blank lines are
        // dropped before the 1000-line limit is applied.
        var lines = input.Text.Replace("\r", "").Split('\n').Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        if (lines.Length > 1000) throw new ArgumentException("Tek seferde en fazla 1000 satır denetlenebilir.");
        // The tr-TR culture is used for dates, amounts and upper-casing, so an amount of
        // "1.234,56" parses as 1234.56.
        var tr = CultureInfo.GetCultureInfo("tr-TR"); List<object> items = []; List<string> errors = [];
        var customers = (await Rows("SELECT * FROM dbo.Cariler WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company))).Where(CustomerVisible).ToDictionary(c => I(c, "CariId"));
        // Candidates are visible type-1 notes whose giver customer is visible or absent.
        var cards = (await Rows("SELECT * FROM dbo.Senetler WHERE SirketKodu=@company AND Tur=1", ct, ("@company", workspace.Bank.Company))).Where(c => Visible(c) && (I(c, "VerenCariId") <= 0 || customers.ContainsKey(I(c, "VerenCariId")))).ToArray();
        var people = (await Rows("SELECT * FROM dbo.Plasiyer WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company))).ToDictionary(c => I(c, "PlasiyerId"));
        var projects = (await Rows("SELECT * FROM dbo.ProjeKodlari WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company))).ToDictionary(c => I(c, "Id"));
        for (int k = 0; k < lines.Length; k++)
        {
            var p = lines[k].Split('\t');
            // Each line must have at least 7 tab-separated columns, with the due date in column 3
            // and the amount in column 6. A bad line adds a 1-based error such as "3. satırda…"
            // and is skipped.
            if (p.Length < 7 || !DateTime.TryParse(p[2], tr, DateTimeStyles.None, out var due) || !decimal.TryParse(p[5], NumberStyles.Number, tr, out var amount)) { errors.Add($"{k + 1}. satırda vade, tutar veya 7 sütunlu banka biçimi geçersiz."); continue; }
            var name = p[0].ToUpper(tr);
            // A candidate needs an exactly equal Vade and Tutar; a Vade with a time part never
            // equals a parsed plain date.
            var exact = cards.Where(c => c.GetValueOrDefault("Vade") is DateTime d && d == due && N(c, "Tutar") == amount).ToArray();
            var match = exact.Length == 1 ? exact[0] : null;
            // With several exact matches, each is scored by the number of words shared between the
            // line's name and the giver customer's upper-cased name. The highest score wins and
            // ties keep the earlier card. If every score is 0, no match is chosen and the item
            // shows "Bulunamadı".
            if (exact.Length > 1)
            {
                var best = 0;
                foreach (var c in exact)
                {
                    if (!customers.TryGetValue(I(c, "VerenCariId"), out var x)) continue;
                    var score = name.Split(' ').Intersect(S(x, "Adi").ToUpper(tr).Split(' ')).Count(); if (score > best) { match = c; best = score; }
                }
            }
            var customer = (Dictionary<string, object?>?)null; if (match is not null) customers.TryGetValue(I(match, "VerenCariId"), out customer);
            var person = (Dictionary<string, object?>?)null; if (customer is not null) people.TryGetValue(I(customer, "PlasiyerId"), out person);
            var project = (Dictionary<string, object?>?)null; if (match is not null) projects.TryGetValue(I(match, "ProjeId"), out project);
            // Item ids are 1-based line numbers. The note number and branch come straight from
            // columns 2 and 7 of the pasted line.
            items.Add(new Dictionary<string, object?> { ["id"] = k + 1, ["CariKodu"] = customer is null ? "" : S(customer, "Kodu"), ["CariAdi"] = name, ["No"] = match is null ? "Bulunamadı" : S(match, "No"), ["Vade"] = due, ["Tutar"] = amount.ToString(CultureInfo.InvariantCulture), ["TemsilciKodu"] = person is null ? "" : S(person, "Kodu"), ["TemsilciAdi"] = person is null ? "" : S(person, "Adi"), ["ProjeKodu"] = project is null ? "" : S(project, "Kodu"), ["ProjeAdi"] = project is null ? "" : S(project, "Adi"), ["SenetNo"] = p[1], ["Banka"] = "", ["BankaSube"] = p[6] });
        }
        return new { items, errors };
    }, ct);

    /// <summary>
    /// Inserts (Id 0) or updates one card from string field values after strict parsing and rule
    /// checks, then consumes a document number for new cards and logs the change.
    /// </summary>
    internal Task<object> Save(bool note, ChequeCardInput input, CancellationToken ct) => Atomic<object>(async () =>
    {
        verifyAccess();
        // Values must contain exactly the fields in ChequeWorkspaceRules.Fields(note): the count
        // must match and no extra key is allowed.
        if (input.Id < 0 || input.Type is not (1 or 2) || input.CustomerId < 0 || input.Values is null
            || input.Values.Count != ChequeWorkspaceRules.Fields(note).Length
            || input.Values.Keys.Except(ChequeWorkspaceRules.Fields(note)).Any()) throw new ArgumentException("Kart alanları eksik veya geçersiz.");
        var old = input.Id > 0 ? await Card(note, input.Id, ct) : null;
        // A new card must come with Version(null), which is what Open returns for new and copied
        // cards; an existing card must match its current CardVersion.
        Session(input.Scope, old is null ? Version(null) : await CardVersion(note, old, ct), input.Version);
        // The type of a stored card cannot change.
        if (old is not null && I(old, "Tur") != input.Type) throw new ErpAccessDeniedException();
        await Customer(input.CustomerId, ct);
        // The schema is read so each value can be parsed according to its SQL column type.
        var columns = await SqlRecordSchema.Read(db, tx, Table(note), commandTimeout, ct); var values = new Dictionary<string, object?>();
        foreach (var field in ChequeWorkspaceRules.Fields(note))
        {
            // Every expected field must exist as a column, otherwise saving stops with a rule
            // error.
            var raw = input.Values[field]; var c = columns.SingleOrDefault(c => S(c, "name") == field) ?? throw new CardRuleException("ERP kart alanı bulunamadı: " + field);
            var t = S(c, "type");
            // The image field takes base64 text; empty means no image.
            if (field == "Resim")
            {
                if (string.IsNullOrEmpty(raw)) values[field] = null;
                else
                {
                    byte[] image;
                    try { image = System.Convert.FromBase64String(raw); } catch (FormatException) { throw new ArgumentException("Kart resmi geçersiz."); }
                    // The decoded image must be 8 bytes to 8 MB and start with one of four fixed
                    // byte signatures, matching the four formats named in the error text.
                    if (image.Length > 8_388_608 || image.Length < 8 || !image[..4].SequenceEqual<byte>([137, 80, 78, 71]) && !image[..2].SequenceEqual<byte>([255, 216]) && !image[..3].SequenceEqual<byte>([71, 73, 70]) && !image[..2].SequenceEqual<byte>([66, 77])) throw new ArgumentException("Kart resmi PNG, JPEG, GIF veya BMP ve en fazla 8 MB olmalıdır.");
                    values[field] = image;
                }
            }
            else if (t == "bit")
            {
                if (raw == null)
                {
                    if (field != "GizliBelge") throw new ArgumentException("İşaret alanı geçersiz: " + field);
                    values[field] = null;
                }
                else if (!bool.TryParse(raw, out var b)) throw new ArgumentException("İşaret alanı geçersiz: " + field);
                else values[field] = b;
            }
            else if (t is "decimal" or "numeric" or "money" or "smallmoney")
            {
                // Only a leading sign and a decimal point are allowed, invariantly: "-12.50"
                // passes, while "1,234.5" is rejected.
                if (!decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n)) throw new ArgumentException("Tutar geçersiz: " + field); values[field] = n;
            }
            else if (t is "int" or "smallint" or "tinyint")
            {
                // A null integer becomes 0 and negatives are rejected. smallint columns are
                // narrowed with checked, so 40000 throws OverflowException and rolls back.
                if (!int.TryParse(raw ?? "0", out var n) || n < 0) throw new ArgumentException("Seçim geçersiz: " + field); values[field] = t == "smallint" ? checked((short)n) : n;
            }
            else if (t.Contains("date"))
            {
                // Blank dates become null. Other dates must parse invariantly and fall between
                // 1753-01-01 and the year 9998.
                if (string.IsNullOrWhiteSpace(raw)) values[field] = null;
                else if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d >= new DateTime(1753, 1, 1) && d.Year < 9999) values[field] = d;
                else throw new ArgumentException("Tarih geçersiz: " + field);
            }
            else values[field] = raw ?? "";
        }
        // The number is trimmed and may not be empty; the trimmed value is the one saved and
        // checked for uniqueness.
        var number = S(values, "No").Trim(); if (number == "") throw new ArgumentException("Portföy No boş olamaz."); values["No"] = number;
        // The number must be unique per company and type, excluding this card. The lock hints hold
        // the checked range until commit, so another transaction cannot insert the same number in
        // between.
        if ((await Rows("SELECT Id FROM dbo." + Table(note) + " WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Tur=@type AND No=@number AND Id<>@id", ct,
            ("@company", workspace.Bank.Company), ("@type", input.Type), ("@number", number), ("@id", input.Id))).Count > 0)
            throw new CardRuleException("Portföy No başka bir kartta kullanılmış.");
        // An empty status label from ChequeWorkspaceRules.Status marks an unknown status code.
        if (ChequeWorkspaceRules.Status(I(values, "Durumu"), note) == "") throw new ArgumentException("Kart durumu geçersiz.");
        // Without the hidden-document right, a user can neither set GizliBelge to true nor change
        // it on an existing card.
        if (!workspace.Receipt.CanHidden && values.GetValueOrDefault("GizliBelge") is true || !workspace.Receipt.CanHidden && old is not null && !Equals(values.GetValueOrDefault("GizliBelge"), old.GetValueOrDefault("GizliBelge"))) throw new ErpAccessDeniedException();
        // A null (shared) GizliBelge needs actual visibility to be enabled, unless the existing
        // card was already null and stays that way.
        if (values.GetValueOrDefault("GizliBelge") == null && !workspace.Receipt.ActualVisibility && (old == null || old.GetValueOrDefault("GizliBelge") != null)) throw new ArgumentException("Ortak belge seçimi için fiili/gerçek belge yapısı açık olmalıdır.");
        var currency = I(values, "DovizTuru"); if ((await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct, ("@id", currency))).Count != 1) throw new ArgumentException("Döviz türü geçersiz.");
        if (I(values, "ProjeId") > 0 && (await Rows("SELECT Id FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(values, "ProjeId")), ("@company", workspace.Bank.Company))).Count != 1) throw new ErpAccessDeniedException();
        if (!note && I(values, "BankaId") > 0 && (await Rows("SELECT ID FROM dbo.Bankalar WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(values, "BankaId")), ("@company", workspace.Bank.Company))).Count != 1) throw new ErpAccessDeniedException();
        // Locking uses the stored card and its history, not the submitted values.
        var locked = old is not null && ChequeWorkspaceRules.AmountLocked((await History(note, input.Id, ct)).Count > 0, B(old, "Ciro"), I(old, "Durumu"));
        // A locked card keeps its currency type and foreign amount. For a local-currency card
        // (DovizTuru 1 or less) it also keeps Tutar and the rate.
        if (locked && old is not null)
        {
            values["DovizTuru"] = old.GetValueOrDefault("DovizTuru"); values["DovizTutari"] = old.GetValueOrDefault("DovizTutari");
            if (I(old, "DovizTuru") <= 1) { values["Tutar"] = old.GetValueOrDefault("Tutar"); values["DovizKuru"] = old.GetValueOrDefault("DovizKuru"); }
        }
        // Tutar is recomputed by CardAmount from the submitted or kept currency fields, except on
        // a locked local-currency card, whose stored Tutar stays.
        if (!locked || I(old!, "DovizTuru") > 1) values["Tutar"] = ChequeWorkspaceRules.CardAmount(N(values, "Tutar"), I(values, "DovizTuru"), N(values, "DovizTutari"), N(values, "DovizKuru"));
        // When status editing is locked in this workspace, an existing card keeps its stored
        // Durumu whatever was submitted.
        if (old is not null && workspace.LockStatus) values["Durumu"] = old.GetValueOrDefault("Durumu");
        // Company and type are forced server-side. The customer goes to the giver column for type
        // 1 and the receiver column for type 2, and the other column is cleared.
        values["SirketKodu"] = workspace.Bank.Company; values["Tur"] = (short)input.Type; values[input.Type == 1 ? "VerenCariId" : "VerilenCariId"] = input.CustomerId;
        values[input.Type == 1 ? "VerilenCariId" : "VerenCariId"] = 0;
        if (note) values["Pul"] = decimal.Zero;
        // New cards fill the Ekleyen* columns and EklemeZamani; updates fill the Duzelten* columns
        // and DuzeltmeZamani.
        var prefix = old is null ? "Ekleyen" : "Duzelten"; values[prefix + "KullaniciId"] = workspace.Bank.UserId; values[prefix + "KullaniciAdiSoyadi"] = WebAppAudit.UserLabel(workspace.Bank.UserName); values[old is null ? "EklemeZamani" : "DuzeltmeZamani"] = DateTime.Now;
        var id = await Write(Table(note), input.Id, values, ct, true);
        // A number is consumed only for a new card whose number mode is not "manual", using the
        // same scope code as Numbers.
        if (input.Id == 0 && input.NumberMode != "manual") await ErpNumbering.Consume(db, tx, new ErpNumberScope(workspace.Bank.Company, workspace.Bank.UserId, workspace.Receipt.DefaultDepartment, 6, input.Type + (note ? 22 : 20)), input.NumberMode, input.NumberTemplateId, number, ct);
        await Log(note, id, (input.Id == 0 ? "kartı eklendi" : "kartı düzenlendi") + " · No: " + number, input.Id == 0, ct);
        verifyAccess(); return new { id, number };
    }, ct);

    /// <summary>
    /// Runs one card action after the version check. Every action except delete ends with an
    /// audit-column write and a log entry.
    /// </summary>
    internal Task<object> Command(bool note, ChequeCardCommand input, CancellationToken ct) => Atomic<object>(async () =>
    {
        // verifyAccess runs before the card is loaded, and the client version must match before
        // any action runs.
        verifyAccess(); var card = await Card(note, input.Id, ct); Session(input.Scope, await CardVersion(note, card, ct), input.Version);
        var history = await History(note, input.Id, ct);
        var values = new Dictionary<string, object?>();
        switch (input.Action)
        {
            // Delete is allowed only when the card has no movement of its own kind (Senet flag or
            // Tur 16 for notes, Cek flag for cheques). It returns early, so no audit-column write
            // follows.
            case "delete":
                if (history.Any(h => note ? B(h, "Senet") || I(h, "Tur") == 16 : B(h, "Cek"))) throw new CardRuleException("Hareket görmüş kart silinemez.");
                await Execute("DELETE dbo." + Table(note) + " WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.Id), ("@company", workspace.Bank.Company));
                await Log(note, input.Id, "kartı silindi · No: " + S(card, "No"), false, ct, true);
                verifyAccess(); return new { id = input.Id };
            case "assign":
                // The salesperson must exist in the current company.
                if (input.PersonId <= 0 || (await Rows("SELECT PlasiyerId FROM dbo.Plasiyer WHERE PlasiyerId=@id AND SirketKodu=@company", ct, ("@id", input.PersonId), ("@company", workspace.Bank.Company))).Count != 1) throw new ArgumentException("Satış Tems(Plasiyer) seçin.");
                values["ZimmetPlasiyerId"] = input.PersonId; values["ZimmetAciklamasi"] = input.Description; break;
            case "unassign":
                // Unassigning keeps the earlier assignment note and appends a cancellation line
                // dated in dd.MM.yyyy format.
                values["ZimmetPlasiyerId"] = 0; values["ZimmetAciklamasi"] = S(card, "ZimmetAciklamasi") + " \n Zimmet İptal Edildi." + DateTime.Now.ToString("dd.MM.yyyy"); break;
            case "lawyer":
                // Lawyer assignment exists only for notes and needs a non-blank lawyer name.
                if (!note || string.IsNullOrWhiteSpace(input.Lawyer)) throw new ArgumentException("Avukat seçin veya adını girin.");
                values["AvukatZimmetlendi"] = true; values["ZimmetlenenAvukat"] = input.Lawyer; values["ZimmetAciklamasi"] = input.Description; values["AvukatCikisTarihi"] = DateTime.Now; break;
            case "endorsement-collect":
                // Requires the card's current Durumu to be 1. A movement from that status to 8,
                // flagged CirodaTahsilKaydi, is inserted, and the card's Durumu becomes 8.
                if (I(card, "Durumu") != 1) throw new CardRuleException("Ciroda tahsil için kart durumu Ciro Edildi olmalıdır.");
                await Write("CekSenetHareketleri", 0, new() { ["SirketKodu"] = workspace.Bank.Company, ["CekSenetId"] = input.Id, ["CekSenetTuru"] = card.GetValueOrDefault("Tur"), ["Cek"] = !note, ["Senet"] = note, ["Aciklama"] = "Cirodan Tahsil Edildi.", ["OncekiDurum"] = card.GetValueOrDefault("Durumu"), ["SonrakiDurumu"] = (short)8, ["Tarih"] = DateTime.Now, ["SonDurum"] = true, ["Tutar"] = card.GetValueOrDefault("Tutar"), ["DovizTuru"] = card.GetValueOrDefault("DovizTuru"), ["DovizTutari"] = card.GetValueOrDefault("DovizTutari"), ["CirodaTahsilKaydi"] = true }, ct);
                values["Durumu"] = (short)8; break;
            case "endorsement-undo":
                // Undo finds the first flagged movement and refuses while any movement counts as
                // later by ChequeMovementStateRules.Later. It then restores that movement's
                // previous status and deletes the movement.
                var movement = history.FirstOrDefault(h => B(h, "CirodaTahsilKaydi")) ?? throw new CardRuleException("Ciroda tahsil kaydı bulunamadı.");
                if (history.Any(h => ChequeMovementStateRules.Later(I(movement, "Id"), movement.GetValueOrDefault("Tarih") as DateTime?, I(h, "Id"), h.GetValueOrDefault("Tarih") as DateTime?))) throw new CardRuleException("Önce sonraki çek/senet işlemlerini geri alın.");
                values["Durumu"] = movement.GetValueOrDefault("OncekiDurum");
                await Execute("DELETE dbo.CekSenetHareketleri WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(movement, "Id")), ("@company", workspace.Bank.Company));
                break;
            default: throw new ArgumentException("Kart komutu geçersiz.");
        }
        values["DuzeltenKullaniciId"] = workspace.Bank.UserId; values["DuzeltenKullaniciAdiSoyadi"] = WebAppAudit.UserLabel(workspace.Bank.UserName); values["DuzeltmeZamani"] = DateTime.Now;
        await Write(Table(note), input.Id, values, ct);
        await Log(note, input.Id, "kart işlemi · " + input.Action + " · No: " + S(card, "No"), false, ct);
        verifyAccess();
        return new { id = input.Id };
    }, ct);

    /// <summary>
    /// Runs two separate transactions. It first builds the partial-notes tracking snapshot with a
    /// fixed filter and requires the note to be in it, then returns the note's partial collections
    /// through Related.
    /// </summary>
    internal async Task<object> TrackingParts(int id, CancellationToken ct)
    {
        var snapshot = (ChequeTrackingSnapshot)await Tracking("partial-notes", new(DateOnly.FromDateTime(DateTime.Today), Array.Empty<int>(), Array.Empty<int>(), 0, "all", 2, true, true, true, true, true, 0, false), ct);
        if (!snapshot.Items.Any(r => I(r, "Id") == id)) throw new ErpAccessDeniedException();
        return await Related(true, id, "parts", ct);
    }
    /// <summary>
    /// Reads salespeople and active projects without a transaction, plus the hidden-document flags
    /// the tracking screen needs.
    /// </summary>
    internal async Task<object> TrackingOptions(CancellationToken ct)
    {
        var people = await Rows("SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu", ct, ("@company", workspace.Bank.Company));
        var projects = await Rows("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu", ct, ("@company", workspace.Bank.Company));
        return new { people, projects, showHidden = workspace.Receipt.CanHidden, actualVisibility = workspace.Receipt.ActualVisibility };
    }
    internal Task<object> Tracking(string mode, ChequeTrackingFilter filter, CancellationToken ct) => Atomic<object>(async () =>
    {
        return await TrackingCore(mode, filter, ct);
    }, ct);
    /// <summary>
    /// Builds tracking rows for a mode from the ListCore card lists. Partial-notes mode lists
    /// collections per note; rediscount mode computes interest and net value; other modes report
    /// each card's status as of f.Date from its latest movement up to that day.
    /// </summary>
    private async Task<ChequeTrackingSnapshot> TrackingCore(string mode, ChequeTrackingFilter f, CancellationToken ct)
    {
        // ChequeTrackingRules.Validate checks the mode and filter first, and asking for hidden
        // documents without the right is denied.
        ChequeTrackingRules.Validate(mode, f); if (f.Visibility == "hidden" && !workspace.Receipt.CanHidden) throw new ErpAccessDeniedException();
        List<(bool Note, Dictionary<string, object?> Card)> cards = [];
        foreach (var note in mode == "partial-notes" ? new[] { true } : new[] { false, true })
            foreach (var type in new[] { 1, 2 })
            {
                // Filter type codes are the card type plus 10 for notes: cheque types are 1 and 2,
                // note types 11 and 12.
                if (mode != "partial-notes" && !f.Types.Contains(type + (note ? 10 : 0))) continue;
                var guide = (ChequeCardGuide)await ListCore(note ? "notes" : "cheques", type, 0, ct);
                cards.AddRange(guide.Items.Select(c => (note, c)));
            }
        var projects = await Rows("SELECT Id,Kodu,Adi,Durumu FROM dbo.ProjeKodlari WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company));
        var people = await Rows("SELECT PlasiyerId,Kodu,Adi FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu", ct, ("@company", workspace.Bank.Company));
        var allCustomers = await Rows("SELECT * FROM dbo.Cariler WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company));
        var customers = allCustomers.Where(CustomerVisible).ToDictionary(c => I(c, "CariId"));
        var allBanks = await Rows("SELECT * FROM dbo.BankaHesaplari WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company));
        var banks = allBanks.Where(Scoped).ToDictionary(c => I(c, "ID"));
        var accounts = (await Rows("SELECT * FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company", ct, ("@company", workspace.Bank.Company))).Where(Scoped).ToDictionary(c => I(c, "Id"));
        // Movements up to the end of f.Date (strictly before the next midnight), newest first, so
        // the first movement per card below is its state on that date.
        var history = mode == "partial-notes" ? [] : await Rows("SELECT * FROM dbo.CekSenetHareketleri WHERE SirketKodu=@company AND Tarih<@until ORDER BY Tarih DESC,Id DESC", ct, ("@company", workspace.Bank.Company), ("@until", f.Date.AddDays(1).ToDateTime(TimeOnly.MinValue)));
        var collections = mode == "partial-notes" ? await Rows("SELECT t.* FROM dbo.ParcaliSenetTahsilati t JOIN dbo.Senetler s ON s.Id=t.SenetId WHERE s.SirketKodu=@company ORDER BY t.Tarih,t.Id", ct, ("@company", workspace.Bank.Company)) : [];
        var blockedNotes = new HashSet<int>();
        if (mode == "partial-notes")
        {
            // A note is blocked when any of its collections is invisible or carries a different
            // non-empty company.
            foreach (var r in collections) if (!Visible(r) || S(r, "SirketKodu") != "" && S(r, "SirketKodu") != workspace.Bank.Company) blockedNotes.Add(I(r, "SenetId"));
            // For collections linked to CariHareketFisleri or KasaFisleri, the visible document
            // ids are computed with the financial report scope and the hidden flag. A collection
            // pointing to any other document blocks its note.
            foreach (var (field, table) in new[] { ("CariFisId", "CariHareketFisleri"), ("KasaFisId", "KasaFisleri") })
            {
                // The scope query is skipped when no collection references that table.
                if (!collections.Any(p => I(p, field) > 0)) continue;
                var scopes = new SqlFinancialReportScope(db, tx, workspace.Bank.Access, commandTimeout, SqlXmlList.Rows);
                var filter2 = await scopes.Where(table, "d", ct);
                var audit = await Rows($"SELECT d.ID FROM dbo.{table} d WHERE {filter2} AND (@hidden=1 OR ISNULL(d.GizliBelge,0)=0)", ct,
                    ("@company", workspace.Bank.Company), ("@hidden", workspace.Receipt.CanHidden), ("@codes", SqlXmlList.Serialize(workspace.Bank.Access.Codes)),
                    ("@departments", SqlXmlList.Serialize(workspace.Bank.Access.Departments)), ("@types", SqlXmlList.Serialize(workspace.Bank.Access.HiddenTypes)));
                var visible = audit.Select(d => I(d, "ID")).ToHashSet();
                foreach (var r in collections)
                    if (I(r, field) > 0 && !visible.Contains(I(r, field))) blockedNotes.Add(I(r, "SenetId"));
            }
        }
        decimal? auto = null; if (mode == "rediscount")
        {
            // Uses the newest rate row that starts on or before f.Date. f.InterestType picks one
            // of four rate columns by index, and a missing row or a null rate stops the report.
            var rates = await Rows("SELECT TOP(1) * FROM dbo.FaizOranlari WHERE BaslangicTarih<=@date ORDER BY BaslangicTarih DESC", ct, ("@date", f.Date.ToDateTime(TimeOnly.MinValue)));
            var rateField = new[] { "GeccelikFaizOraniAlis", "GeccelikFaizOraniSatis", "ReeskontOrani", "AvansFaizOrani" }[f.InterestType]; if (rates.Count == 0 || rates[0].GetValueOrDefault(rateField) == null) throw new CardRuleException("Reeskont faiz oranı bulunamadı. Faiz Oranları tablosunu kontrol ediniz."); auto = N(rates[0], rateField);
        }
        List<Dictionary<string, object?>> rows = [];
        foreach (var (note, c) in cards)
        {
            if (mode == "partial-notes")
            {
                // Partial-notes rows skip blocked notes, notes not assigned to a salesperson,
                // closed notes, and notes of a different salesperson when one is filtered.
                if (blockedNotes.Contains(I(c, "Id")) || I(c, "ZimmetPlasiyerId") <= 0 || B(c, "ParcaliKapandi") || f.PersonId > 0 && I(c, "ZimmetPlasiyerId") != f.PersonId) continue;
                var parts = collections.Where(p => I(p, "SenetId") == I(c, "Id")).ToArray();
                // Paid comes from the collection rows, or from ParcaliTahsilati when there are
                // none. Example: Tutar 1000 with collections 300 and 200 leaves a balance of 500.
                decimal paid = parts.Length == 0 ? N(c, "ParcaliTahsilati") : parts.Sum(p => N(p, "TahsilatTutari"));
                var balance = N(c, "Tutar") - paid; if (f.RemainingOnly && balance <= 0) continue;
                var add = new Dictionary<string, object?> { ["id"] = I(c, "Id"), ["Id"] = I(c, "Id"), ["Plasiyer"] = S(c, "ZimmetPlasiyer"), ["SenetNo"] = c.GetValueOrDefault("No"), ["Vade"] = c.GetValueOrDefault("Vade"), ["Borclu"] = c.GetValueOrDefault("BorcluAdi"), ["Tutar"] = N(c, "Tutar"), ["KalanTutar"] = balance, ["Durumu"] = ChequeWorkspaceRules.Status(I(c, "Durumu"), true), ["Parts"] = parts.Take(9).Select(p => new { id = I(p, "Id"), amount = N(p, "TahsilatTutari").ToString(CultureInfo.InvariantCulture), approved = B(p, "TahsilatiOnaylandi") }).ToArray() };
                // Only the first nine collections are shown, as Alinan1 to Alinan9; slots beyond
                // the collection count are null. TrackingCommand uses the same limit of nine.
                for (int i = 0; i < 9; i++) add["Alinan" + (i + 1)] = i < parts.Length ? N(parts[i], "TahsilatTutari") : null;
                rows.Add(add);
                continue;
            }
            if (f.ProjectId > 0 && I(c, "ProjeId") != f.ProjectId || !ChequeTrackingRules.Visibility(c.GetValueOrDefault("GizliBelge") as bool?, f.Visibility, workspace.Receipt.CanHidden, workspace.Receipt.ActualVisibility, mode == "status-report")) continue;
            var move = history.Where(h => I(h, "CekSenetId") == I(c, "Id") && B(h, note ? "Senet" : "Cek")).ToArray();
            var last = move.FirstOrDefault();
            // to is null when the card has no movement up to the date, or when its last movement
            // has no next status.
            var to = last?.GetValueOrDefault("SonrakiDurumu") == null ? (int?)null : Convert.ToInt32(last["SonrakiDurumu"]);
            if (mode == "rediscount")
            {
                // Rediscount needs a fixed entry date on or before f.Date. Without a movement, the
                // status falls back to the card's Durumu, then to 0 for type 1, otherwise null.
                var issued = DateOf(c, "SabitGirisTarihi"); if (issued is null || DateOnly.FromDateTime(issued.Value) > f.Date) continue;
                to ??= c.GetValueOrDefault("Durumu") is { } current ? Convert.ToInt32(current) : I(c, "Tur") == 1 ? 0 : (int?)null;
                if (!ChequeTrackingRules.RediscountIncluded(I(c, "Tur") + (note ? 10 : 0), to, f)) continue;
                var due = DateOf(c, "Vade");
                // Rediscount returns the interest and the net value from the amount, the rate, the
                // due date and f.Date. The net value goes to the payable column for type 2 and the
                // receivable column for type 1.
                var pair = ChequeTrackingRules.Rediscount(N(c, "Tutar"), auto!.Value, due is { } dueDate ? DateOnly.FromDateTime(dueDate) : null, f.Date);
                rows.Add(new() { ["id"] = (note ? "s" : "c") + I(c, "Id"), ["Id"] = I(c, "Id"), ["CekMi"] = !note, ["Turu"] = I(c, "Tur") == 2 ? note ? "Kendi Borç Senedimiz" : "Kendi Borç Çekimiz" : ChequeWorkspaceRules.CardType(1, note), ["Vade"] = due, ["Tutar"] = N(c, "Tutar"), ["Borçlu"] = c.GetValueOrDefault("BorcluAdi"), ["Banka-OYeri"] = c.GetValueOrDefault(note ? "OdemeYeri" : "Banka"), ["Faiz"] = pair.Item1, ["NetDeger"] = pair.Item2, ["NetDegerBorc"] = I(c, "Tur") == 2 ? pair.Item2 : decimal.Zero, ["NetDegerAlacak"] = I(c, "Tur") == 1 ? pair.Item2 : decimal.Zero, ["Son Durumu"] = to is 0 ? "Bekliyor" : to is null ? "" : ChequeWorkspaceRules.Status(to.Value, true), ["Portföy No"] = c.GetValueOrDefault("No"), ["Seri No"] = c.GetValueOrDefault("SeriNo") });
            }
            else if (last is not null && to is { } status && f.Statuses.Contains(status))
            {
                var customerId = I(c, "Tur") == 2 ? I(c, "VerilenCariId") : I(c, "VerenCariId");
                // The bank comes from the last movement when it has one, else from the card's
                // collection bank; an invisible bank or accounting account drops the row.
                var bankValue = last.GetValueOrDefault("BankaId"); var bankId = bankValue is null ? I(c, "TahsileCikilanBankaHesapId") : Convert.ToInt32(bankValue);
                if (bankId > 0 && !banks.ContainsKey(bankId)) continue;
                var accountId = I(last, "MuhasebeHesapId"); if (accountId > 0 && !accounts.ContainsKey(accountId)) continue;
                var item = new Dictionary<string, object?>
                {
                    ["id"] = (note ? "s" : "c") + I(c, "Id"), ["Id"] = I(c, "Id"), ["CekMi"] = !note, ["TuruSozel"] = ChequeWorkspaceRules.CardType(I(c, "Tur"), note),
                    ["Belge"] = I(c, "Tur") == 1 ? note ? "AS" : "AC" : note ? "BS" : "BC", ["PortfoyTur"] = to switch { 0 => "Portföy", 1 => "Ciro", 2 or 3 or 6 => "Banka Hesap", _ => ChequeWorkspaceRules.Status(to.Value, false) }, ["TarihtekiDurum"] = to,
                    ["TarihtekiDurumSozel"] = ChequeWorkspaceRules.Status(to.Value, note), ["GuncelDurumSozel"] = ChequeWorkspaceRules.Status(I(c, "Durumu"), note),
                    ["GizliBelgeDurumu"] = B(c, "GizliBelge") ? "Gizli" : c.GetValueOrDefault("GizliBelge") is bool and false ? "Normal" : "Ortak",
                    ["CariKodu"] = MapLabel(customers, customerId, "Kodu"), ["CariUnvan"] = MapLabel(customers, customerId, "Adi"), ["HesapKodu"] = MapLabel(accounts, accountId, "Kod"), ["Hesap"] = MapLabel(accounts, accountId, "Adi"),
                    ["CariPortfoyKodu"] = MapLabel(customers, I(c, "VerenCariId"), "Kodu"), ["CariPortfoyAdi"] = MapLabel(customers, I(c, "VerenCariId"), "Adi"),
                    ["TahsilattanAlinan"] = to is 2 or 3 or 6 ? (MapLabel(banks, bankId, "HesapKodu") + " " + MapLabel(banks, bankId, "HesapAdi")).Trim() : "", ["PortfoyKodu"] = c.GetValueOrDefault("Ozelkod"),
                    ["Banka"] = note ? S(c, "OdemeYeri") : string.IsNullOrWhiteSpace(S(c, "Banka")) ? S(c, "OdemeYeri") : S(c, "Banka"), ["BankaSube"] = note ? "" : (S(c, "BankaSubeKodu") + " " + S(c, "BankaSubeAdi")).Trim(), ["Kesideci"] = note ? "" : S(c, "Kesideci"), ["DovizCinsineDonen"] = N(c, "Tutar"), ["DovizelAltHesap"] = "TL",
                    ["IlkGirisTarihi"] = move.LastOrDefault(h => h.GetValueOrDefault("SonrakiDurumu") is { } next && Convert.ToInt32(next) == 0)?.GetValueOrDefault("Tarih") ?? c.GetValueOrDefault("SabitGirisTarihi"),
                    ["SonHareketTarihi"] = last.GetValueOrDefault("Tarih")
                };
                foreach (var field in new[] { "No", "SeriNo", "Vade", "Tutar", "DovizTutari", "DovizturuSozel", "DovizKuru", "GizliBelge", "BorcluAdi", "ProjeKodu", "ProjeAdi", "Aciklama" })
                    item[field] = c.GetValueOrDefault(field);
                rows.Add(item);
            }
        }
        // The snapshot version hashes the scope, the listed cards and the collection rows (empty
        // outside partial-notes); TrackingCommand compares it against a rebuilt snapshot.
        return new ChequeTrackingSnapshot(rows.Select(Wire).ToArray(), workspace.Scope, Version(new { workspace.Scope, cards = cards.Select(c => new { c.Note, c.Card }), history = (object)collections }),
            people.Select(p => new { id = I(p, "PlasiyerId"), code = S(p, "Kodu"), name = S(p, "Adi") }).ToArray(), projects.Where(p => I(p, "Durumu") == 0).Select(p => new { id = I(p, "Id"), code = S(p, "Kodu"), name = S(p, "Adi") }).ToArray(),
            auto, workspace.Receipt.CanHidden, workspace.Receipt.ActualVisibility);
    }
    internal Task<object> TrackingCommand(ChequeTrackingCommand input, CancellationToken ct) => Atomic<object>(async () =>
    {
        // Action must be approve, unapprove or close, with 1 to 500 distinct positive ids.
        if (input.Action is not ("approve" or "unapprove" or "close") || input.Ids is not { Length: >= 1 and <= 500 }
            || input.Ids.Any(i => i <= 0) || input.Ids.Distinct().Count() != input.Ids.Length) throw new ArgumentException("İşlem ve seçim geçersiz.");
        // The snapshot is rebuilt with the client's filter inside this transaction, so a changed
        // card or collection makes Session reject the stale selection.
        var snapshot = await TrackingCore("partial-notes", input.Filter, ct);
        Session(input.Scope, input.Version, snapshot.Version);
        var ids = input.Ids.ToHashSet();
        var rows = snapshot.Items.Where(r => ids.Contains(I(r, "Id"))).ToArray();
        var parts = await Rows("SELECT t.* FROM dbo.ParcaliSenetTahsilati t WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Senetler s ON s.Id=t.SenetId WHERE s.SirketKodu=@company ORDER BY t.Tarih,t.Id", ct, ("@company", workspace.Bank.Company));
        // Selectable collections are only the first nine per listed note, in the same Tarih,Id
        // order as the snapshot, so only collections the user could see can be approved.
        var selected = snapshot.Items.SelectMany(r => parts.Where(p => I(p, "SenetId") == I(r, "Id")).Take(9)).Where(p => ids.Contains(I(p, "Id"))).ToArray();
        // Close ids are note ids, while approve and unapprove ids are collection ids. Every id
        // must resolve, otherwise nothing is changed.
        if (input.Action == "close" ? rows.Length != ids.Count : selected.Length != ids.Count) throw new ErpAccessDeniedException();
        foreach (var r in input.Action == "close" ? rows : selected)
        {
            var id = I(r, input.Action == "close" ? "Id" : "SenetId");
            // Card re-checks the note with locks before each change.
            _ = await Card(true, id, ct);
            // Approve stores true, the user name with a " · Web App" suffix and the current time;
            // unapprove stores false and clears the name and the time.
            if (input.Action == "close")
                await Write("Senetler", id, new() { ["ParcaliKapandi"] = true, ["DuzeltenKullaniciId"] = workspace.Bank.UserId, ["DuzeltenKullaniciAdiSoyadi"] = WebAppAudit.UserLabel(workspace.Bank.UserName), ["DuzeltmeZamani"] = DateTime.Now }, ct);
            else
                await Execute("UPDATE dbo.ParcaliSenetTahsilati SET TahsilatiOnaylandi=@approved,TahsilatOnaylayan=@name,TahsilatOnayZamani=@date WHERE Id=@id AND SenetId=@note", ct, ("@approved", input.Action == "approve"), ("@name", input.Action == "approve" ? workspace.Bank.UserName + " · Web App" : null), ("@date", input.Action == "approve" ? (object?)DateTime.Now : null), ("@id", I(r, "Id")), ("@note", id));
            await Log(true, id, input.Action == "close" ? "Senet Parçalı Kapandı" : input.Action == "approve" ? "Parçalı Senet Tahsilatı Onaylandı · Tahsilat ID: " + I(r, "Id") : "Parçalı Senet Tahsilatı Onayı Geri Alındı · Tahsilat ID: " + I(r, "Id"), false, ct);
        }
        verifyAccess();
        return new { changed = true };
    }, ct);

    /// <summary>
    /// Returns the field of the row with the given id, or "" when the id is missing, for example 0
    /// or filtered out as invisible.
    /// </summary>
    internal static string Label(Dictionary<int, Dictionary<string, object?>> source, int id, string field = "Adi") => source.TryGetValue(id, out var v) ? S(v, field) : "";
    internal static string MapLabel(Dictionary<int, Dictionary<string, object?>> map, int id, string field) => map.TryGetValue(id, out var v) ? S(v, field) : "";
    /// <summary>
    /// Only a stored DateTime counts; null or any other type yields null.
    /// </summary>
    internal static DateTime? DateOf(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is DateTime d ? d : null;
}
