/*
 * Serves the receipt screens for one company and one document type: listing, opening, calculating,
 * saving, deleting, posting, printing and audit lookups over a header row in dbo.Belgeler, its
 * detail lines, its customer movements and its payment rows. Operations that read or change a
 * stored receipt run inside Atomic, which opens a serializable transaction and parks it in the
 * shared tx field so that Rows, Execute, Write and Date all enlist in it. Read loads that whole
 * graph under update locks and checks that every linked row belongs to it. Version hashes the
 * loaded graph, and Save, Delete, Post, RecordPrint and Merchant refuse to act when the client's
 * hash differs. Access to headers, customers and materials goes through Scoped, Customer and the
 * context's bank access settings.
 */
using System.Data;
using System.Globalization;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The connection is used by every query and must already be open, because BeginTransaction on a
/// closed SqlConnection throws. The timeout is applied to every command, and verify is invoked at
/// the start and end of several operations. If verify throws inside Atomic, the transaction rolls
/// back.
/// </summary>
internal sealed class ProducerReceiptStore(
    SqlConnection connection, ProducerReceiptContext context, int timeout,
    Action verify)
{
    /// <summary>
    /// Holds the transaction opened by Atomic for the duration of its action and is cleared in
    /// Atomic's finally block. Outside Atomic it is null, so List(int), Lookup, Calculate,
    /// AmountEdit and the other non-atomic readers run their commands without a transaction.
    /// </summary>
    private SqlTransaction? tx;

    /// <summary>
    /// Reads a column as an int. A missing key or a null value reads as 0, so callers treat 0 as
    /// "no link", as in the CariId and MuhasebeFisId checks.
    /// </summary>
    private static int I(Dictionary<string, object> r, string k) =>
        Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    /// <summary>
    /// Reads a column as a decimal with the invariant culture. A missing key or a null value reads
    /// as 0.
    /// </summary>
    private static decimal N(Dictionary<string, object> r, string k) =>
        Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads a column as an invariant-culture string. A missing key or a null value gives "", which
    /// the scope checks treat as "no restriction".
    /// </summary>
    private static string S(Dictionary<string, object> r, string k) =>
        Convert.ToString(r.GetValueOrDefault(k), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// True only when the stored value is a boxed bool true. A value such as 1 or "true" reads as
    /// false.
    /// </summary>
    private static bool B(Dictionary<string, object> r, string k)
        => r.GetValueOrDefault(k) is true;
    /// <summary>
    /// Builds the optimistic-concurrency token as an uppercase hex SHA-256 of the object's JSON.
    /// For a Graph, any changed column in the header, lines, movements or payments changes the
    /// hash, and so does a change in row order. Version(null) hashes the JSON "null", which gives
    /// one fixed value that new and copied receipts carry and that Save recomputes when Id is 0.
    /// </summary>
    private static string Version(object data) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(data)));
    /// <summary>
    /// Copies a row for the client and turns each decimal into its invariant string, so that
    /// 1234.50m is sent as "1234.50" with its scale intact. Every other value is passed through
    /// unchanged.
    /// </summary>
    private static object Wire(Dictionary<string, object> r) =>
        r.ToDictionary(p => p.Key, p =>
            p.Value is decimal x ? x.ToString(CultureInfo.InvariantCulture)
            : p.Value);

    /// <summary>
    /// Every row query goes through here so that it picks up the current tx, which is null outside
    /// Atomic, and the shared timeout.
    /// </summary>
    private Task<List<Dictionary<string, object>>> Rows(
        string sql, CancellationToken ct,
        params (string Name, object? Value)[] p) =>
        SqlRowReader.Read(connection, tx, sql, timeout, ct, p);

    /// <summary>
    /// Runs an action in a serializable transaction. Commit happens only if the action completes.
    /// Any exception rolls back and is rethrown. The rollback is not given the token, so a
    /// cancelled request still rolls back. The finally block resets tx even on failure, so later
    /// non-atomic calls do not pick up a disposed transaction.
    /// </summary>
    private async Task<T> Atomic<T>(Func<Task<T>> action, CancellationToken ct)
    {
        await using var transaction = connection.BeginTransaction(
            IsolationLevel.Serializable);
        // Publishing the transaction here makes every helper called by the action join it without
        // being passed it. SqlCommand requires the connection's pending transaction to be set on
        // each command.
        tx = transaction;
        try
        {
            var result = await action();
            await transaction.CommitAsync(ct);
            return result;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
        finally
        {
            tx = null;
        }
    }

    private async Task Execute(
        string sql, CancellationToken ct,
        params (string Name, object? Value)[] args)
    {
        await using var q = new SqlCommand(sql, connection, tx)
        {
            CommandTimeout = timeout,
        };
        foreach (var (name, value) in args)
            q.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Header-level access filter. Unrestricted users pass every row. For other users, the
    /// BolumKodu must be blank or listed in Departments, and the YetkiKodu must be blank or listed
    /// in Codes. For example, with Departments {A} and Codes {}, a row with BolumKodu A and
    /// YetkiKodu "" passes, while a row with YetkiKodu X fails.
    /// </summary>
    private bool Scoped(Dictionary<string, object> r) =>
        context.Bank.Access.Unrestricted ||
        ((S(r, "BolumKodu") == "" ||
              context.Bank.Access.Departments.Contains(S(r, "BolumKodu"))) &&
         (S(r, "YetkiKodu") == "" ||
              context.Bank.Access.Codes.Contains(S(r, "YetkiKodu"))));

    /// <summary>
    /// Loads a customer card of the current company with HOLDLOCK, so the row stays stable until
    /// the transaction ends. A missing row, a row that fails Scoped, or a customer whose Turu is in
    /// HiddenTypes for a restricted user all raise the same access-denied exception.
    /// </summary>
    private async Task<Dictionary<string, object>> Customer(
        int id, CancellationToken ct)
    {
        var rows = await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) " +
            "WHERE CariId=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", context.Bank.Company));
        // SingleOrDefault also throws if more than one card matches.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!Scoped(row) || (!context.Bank.Access.Unrestricted &&
                context.Bank.Access.HiddenTypes.Contains((short)I(row, "Turu"))))
            throw new ErpAccessDeniedException();
        return row;
    }

    /// <summary>
    /// Loads the receipt graph for the context's company and document type. A receipt of another
    /// type reads as not found. UPDLOCK and HOLDLOCK keep the header, lines, movements and payments
    /// locked until Atomic commits, so the Version computed from them stays valid for the rest of
    /// the transaction.
    /// </summary>
    private async Task<Graph> Read(int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Bir makbuz seçin.");
        var rows = await Rows("SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) " +
            "WHERE BelgeId=@id AND SirketKodu=@company AND Turu=@type",
            ct, ("@id", id), ("@company", context.Bank.Company),
            ("@type", context.DocumentType));
        var h = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Hidden receipts are refused unless the context allows hidden documents. The refusal uses
        // the same access-denied exception as a missing row.
        if (!Scoped(h) || (B(h, "GizliBelge") && !context.CanHidden))
            throw new ErpAccessDeniedException();
        // The customer is loaded only for its access checks, and the returned row is discarded. A
        // receipt with CariId 0 skips the check.
        if (I(h, "CariId") > 0) await Customer(I(h, "CariId"), ct);
        // Lines are fetched by BelgeId alone and then checked against company and type below.
        // ORDER BY ID keeps the row order stable, which the Version hash depends on.
        var lines = await Rows("SELECT * FROM dbo.BelgeDetaylari " +
            "WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id ORDER BY ID",
            ct, ("@id", id));
        if (lines.Any(l => S(l, "SirketKodu") != context.Bank.Company ||
                I(l, "Turu") != context.DocumentType))
            throw new CardRuleException("Makbuz kaleminin belge/şirket bağlantısı uyuşmuyor.");
        // Movements belonging to this receipt carry HareketModul 3 and a Turu of 20 plus the
        // document type, so document type 2 expects Turu 22. Save writes the same value.
        var movements = await Rows("SELECT * FROM dbo.CariHareketleri " +
            "WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=3 AND HareketBelgeId=@id " +
            "ORDER BY ID", ct, ("@id", id));
        if (movements.Any(m => S(m, "SirketKodu") != context.Bank.Company ||
                I(m, "Turu") != 20 + context.DocumentType ||
                I(m, "CariId") != I(h, "CariId")))
            throw new CardRuleException("Makbuz cari hareketinin bağlantısı uyuşmuyor.");
        // Payments are matched by ModulNo 3 and BelgeId. Each one must share the header's company
        // and customer, or the graph is rejected.
        var payments = await Rows("SELECT * FROM dbo.OdemeHareketleri " +
            "WITH(UPDLOCK,HOLDLOCK) WHERE ModulNo=3 AND BelgeId=@id ORDER BY ID",
            ct, ("@id", id));
        if (payments.Any(p => S(p, "SirketKodu") != context.Bank.Company ||
                I(p, "CariId") != I(h, "CariId")))
            throw new CardRuleException("Makbuz ödeme hareketinin bağlantısı uyuşmuyor.");
        return new(h, lines, movements, payments);
    }

    /// <summary>
    /// Returns a blocking message when the receipt links to cash, card, bank or personnel records,
    /// carries the Banka or Personel flags, has a line tied to an order or a technical-service
    /// material, or has a positive SpecialLines value. Otherwise it returns null. When lines is
    /// null the line test is false, which is why List(int) supplies SpecialLines from SQL instead.
    /// </summary>
    private string? ProfessionalGraphIssue(
        Dictionary<string, object> header,
        IEnumerable<Dictionary<string, object>>? lines = null)
    {
        if (new[]
        {
            "KasaHareketId", "PesinKartHarcamaId", "BankaHareketId",
            "PersonelHareketId"
        }.Any(f => I(header, f) > 0) || B(header, "Banka") ||
            B(header, "Personel") ||
            (lines?.Any(l => I(l, "SiparisId") > 0 ||
                I(l, "TeknikServisMalzemeId") > 0) ?? false) ||
            I(header, "SpecialLines") > 0)
            return "Bu makbuzun bağlı kasa/banka/personel/kart/sipariş/" +
                "teknik servis akışı henüz web makbuz adaptörüne aktarılmadı. " +
                "Kayıt değişikliği ve otomatik bağlı kayıt silme kapalıdır. " +
                "Bağlı kayıt desteği tamamlanmadan işlem yapılamaz.";
        return null;
    }

    /// <summary>
    /// Advances the number sequence for a department. When id is positive, the receipt is read
    /// first so that its date lock is enforced. Restricted users may only use their own
    /// departments. The current user's dynamic template wins over the standard one, and its preview
    /// number is passed to ErpNumbering.Consume. The options are then read again without template
    /// locks, and the entry with the same id and mode gives the next number.
    /// </summary>
    internal Task<object> RenewNumber(
        string department, bool electronic,
        CancellationToken ct, int id = 0) =>
        Atomic<object>(async () =>
        {
            // verify runs before any read and again after the log write, so a failure at either
            // point aborts the transaction.
            verify();
            if (id < 0) throw new ArgumentException("Makbuz seçimi geçersiz.");
            var graph = id > 0 ? await Read(id, ct) : null;
            if (graph is not null) await Date(
                Convert.ToDateTime(graph.Header["Tarih"]), ct);
            if (!context.Bank.Access.Unrestricted &&
                    !context.Bank.Access.Departments.Contains(department))
                throw new ErpAccessDeniedException();
            // The electronic flag selects the pair (16, 12) in place of (3, DocumentType), so
            // electronic and paper numbering use separate sequences.
            var scope = new ErpNumberScope(
                context.Bank.Company, context.Bank.UserId, department,
                electronic ? 16 : 3, electronic ? 12 : context.DocumentType);
            var options = await ErpNumbering.Read(
                connection, tx, scope, ct);
            var current =
                options.FirstOrDefault(o => o.Mode == "dynamic" &&
                    o.UserId == context.Bank.UserId) ??
                options.FirstOrDefault(o => o.Mode == "standard") ??
                throw new CardRuleException(
                    "Uygun numara şablonu bulunamadı.");
            await ErpNumbering.Consume(
                connection, tx, scope, current.Mode, current.Id,
                current.Preview, ct);
            var numbers = await ErpNumbering.Read(
                connection, tx, scope, ct, lockTemplates: false);
            // Single throws if the template consumed above is no longer listed. The exception
            // rolls the consumption back through Atomic.
            var selected = numbers.Single(o =>
                o.Id == current.Id && o.Mode == current.Mode);
            await ErpBusinessLog.Write(
                connection, tx, timeout, context.Bank.Company,
                context.Bank.UserId, context.Bank.UserName, 3, 5, 0,
                "Makbuz numarası yenilendi", false, ct);
            verify();
            // The mode is reported as manual when the requested electronic flag differs from the
            // context's, so the number is not later treated as a template number of the wrong
            // series.
            return new
            {
                number = selected.Preview,
                numberMode = electronic == context.Electronic
                    ? selected.Mode : "manual",
                numberTemplateId = selected.Id
            };
        }, ct);
    /// <summary>
    /// Counts a print request. The client's Version must still match. Because YazdirlimaSayisi is
    /// part of the hashed header, a successful print changes the receipt's Version, and the client
    /// must fetch a new one before saving or deleting. For example, a count of 2 becomes 3.
    /// </summary>
    internal Task<object> RecordPrint(
        int id, ReceiptCommand input, CancellationToken ct) =>
        Atomic<object>(async () =>
        {
            verify();
            var graph = await Read(id, ct);
            if (Version(graph) != input.Version)
                throw new CardRuleException("Makbuz değişti. Yeniden açın.");
            // A positive id makes Write update the existing header. Only the two listed columns
            // are sent.
            await Write("Belgeler", "BelgeId", id, new()
            {
                ["YazdirlimaSayisi"] = I(graph.Header, "YazdirlimaSayisi") + 1,
                ["YazdirmaZamani"] = DateTime.Now
            }, ct);
            await ErpBusinessLog.Write(
                connection, tx, timeout, context.Bank.Company,
                context.Bank.UserId, context.Bank.UserName, 3, 5, id,
                "Makbuz yazdırma istendi", false, ct);
            verify();
            return new { id };
        }, ct);

    /// <summary>
    /// Lists receipts of the context's document type, for professional contexts only. It runs
    /// outside Atomic, so no transaction or held locks apply. The year bounds keep both 1 January
    /// of the year and 1 January of the next year within SQL Server's datetime range and .NET
    /// DateTime, for example 9998 giving an upper bound in 9999.
    /// </summary>
    internal async Task<object> List(int year, CancellationToken ct)
    {
        if (!context.Professional || year is < 1753 or > 9998)
            throw new ArgumentException("Makbuz yılı geçersiz.");
        // The year filter is applied only when the company setting is a boxed true. Otherwise
        // @yearFilter is 0 and the SQL returns every year.
        bool yearFilter = context.Company.GetValueOrDefault(
            "FislerdeIlgiliYilSecenegiAktif") is bool enabled && enabled;
        // SpecialLines flags receipts with an order-linked or service-linked line, so
        // ProfessionalGraphIssue can see line links without loading lines. The JOIN to Bolumler is
        // an inner join, so a receipt whose department row is missing is left out of the list.
        var rows = await Rows("SELECT b.*,c.Kodu CariKodu,c.Adi CariAdi," +
            "c.Adi2 CariAdi2,d.MerkezBankasıKodu DovizTuruYazi," +
            "bo.Adi Bolum,p.Adi PlasiyerAdi,b.Durumu DurumKodu," +
            "CASE b.Durumu WHEN 0 THEN N'Geçerli' ELSE N'İptal Edildi' END " +
            "DurumuYazi,CASE WHEN b.YazdirlimaSayisi>0 THEN CAST(1 AS bit) " +
            "ELSE CAST(0 AS bit) END Yazdirildi,c.BolumKodu CariBolumKodu," +
            "c.YetkiKodu CariYetkiKodu,c.Turu CariTuru,CASE WHEN EXISTS(" +
            "SELECT 1 FROM dbo.BelgeDetaylari special WHERE " +
            "special.BelgeId=b.BelgeId AND special.SirketKodu=b.SirketKodu " +
            "AND (special.SiparisId>0 OR special.TeknikServisMalzemeId>0)) " +
            "THEN 1 ELSE 0 END SpecialLines " +
            "FROM dbo.Belgeler b " +
            "LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND " +
            "c.SirketKodu=b.SirketKodu " +
            "LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=b.DovizTuru " +
            "JOIN dbo.Bolumler bo ON bo.BolumKodu=b.BolumKodu AND " +
            "bo.SirketKodu=b.SirketKodu " +
            "LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=b.PlasiyerId AND " +
            "p.SirketKodu=b.SirketKodu " +
            "WHERE b.SirketKodu=@company AND b.Turu=@type AND " +
            "(@yearFilter=0 OR (b.Tarih>=@from AND b.Tarih<@to)) " +
            "ORDER BY b.BelgeId", ct, ("@company", context.Bank.Company),
            ("@type", context.DocumentType),
            ("@yearFilter", yearFilter), ("@from", new DateTime(year, 1, 1)),
            ("@to", new DateTime(year + 1, 1, 1)));
        // Applies the header scope and the hidden-document rule, then the customer scope from the
        // joined Cari columns. A receipt with no joined customer reads CariTuru as 0, so for
        // restricted users it passes only if HiddenTypes does not contain 0.
        return new
        {
            rows = rows
                .Where(r => Scoped(r) && (!B(r, "GizliBelge") ||
                    context.CanHidden) && (context.Bank.Access.Unrestricted ||
                        ((S(r, "CariBolumKodu") == "" ||
                            context.Bank.Access.Departments.Contains(
                                S(r, "CariBolumKodu"))) &&
                         (S(r, "CariYetkiKodu") == "" ||
                            context.Bank.Access.Codes.Contains(
                                S(r, "CariYetkiKodu"))) &&
                         !context.Bank.Access.HiddenTypes.Contains(
                             (short)I(r, "CariTuru")))))
                .Select(r =>
                {
                    r["id"] = I(r, "BelgeId");
                    r["TurAdi"] = ProfessionalReceiptMode.Get(
                        context.DocumentType).Title;
                    // Edit and delete reasons are computed from the header alone and so are
                    // identical. Line links come in only through SpecialLines.
                    r["editUnavailableReason"] = ProfessionalGraphIssue(r);
                    r["deleteUnavailableReason"] = ProfessionalGraphIssue(r);
                    return Wire(r);
                }).ToArray(),
            yearFilter
        };
    }

    /// <summary>
    /// Lists producer receipts (Turu 2 is fixed in the SQL) for a year, defaulting to the current
    /// year, newest first, inside a transaction. A receipt with CariId 0 is listed. Otherwise the
    /// joined CariKodu must be non-null, which means the customer exists in the same company, and
    /// it must pass the customer scope rules.
    /// </summary>
    internal Task<object> List(
        CancellationToken ct, int? year = null) =>
        Atomic<object>(async () =>
        {
            bool yearFilter = context.Company.GetValueOrDefault(
                "FislerdeIlgiliYilSecenegiAktif") is bool enabled && enabled;
            int selectedYear = year ?? DateTime.Today.Year;
            if (selectedYear is < 1753 or > 9998)
                throw new ArgumentException("Geçerli makbuz yılı seçin.");
            var rows = await Rows("SELECT b.*,c.Kodu CariKodu,c.Adi CariAdi," +
                "c.Adi2 CariAdi2,d.MerkezBankasıKodu DovizTuruYazi," +
                "bo.Adi Bolum,p.Adi PlasiyerAdi,cs.Adi Sube," +
                "bh.HesapKodu BankaKodu,bh.HesapAdi BankaAdi," +
                "pe.Kodu PersonelKodu,pe.Adi PersonelAdi,c.BolumKodu " +
                "CariBolumKodu,c.YetkiKodu CariYetkiKodu,c.Turu CariTuru " +
                "FROM dbo.Belgeler b " +
                "LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND " +
                "c.SirketKodu=b.SirketKodu " +
                "LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=b.DovizTuru " +
                "LEFT JOIN dbo.Bolumler bo ON bo.SirketKodu=b.SirketKodu AND " +
                "bo.BolumKodu=b.BolumKodu " +
                "LEFT JOIN dbo.Plasiyer p ON p.SirketKodu=b.SirketKodu AND " +
                "p.PlasiyerId=b.PlasiyerId " +
                "LEFT JOIN dbo.CariSube cs ON cs.CariId=b.CariId AND " +
                "cs.CariSubeId=b.CariSubeId " +
                "LEFT JOIN dbo.BankaHesaplari bh ON bh.SirketKodu=b.SirketKodu " +
                "AND bh.ID=b.BankaId " +
                "LEFT JOIN dbo.Personel pe ON pe.SirketKodu=b.SirketKodu AND " +
                "pe.PersonelId=b.PersonelId " +
                "WHERE b.SirketKodu=@company AND b.Turu=2 AND " +
                "(@yearFilter=0 OR (b.Tarih>=@from AND b.Tarih<@to)) " +
                "ORDER BY b.BelgeId DESC", ct, ("@company", context.Bank.Company),
                ("@yearFilter", yearFilter), ("@from", new DateTime(selectedYear, 1, 1)),
                ("@to", new DateTime(selectedYear + 1, 1, 1)));
            return new
            {
                rows = rows
                    .Where(h => Scoped(h) && (!B(h, "GizliBelge") ||
                        context.CanHidden) && (I(h, "CariId") == 0 ||
                        (h.GetValueOrDefault("CariKodu") != null &&
                        (context.Bank.Access.Unrestricted ||
                            ((S(h, "CariBolumKodu") == "" ||
                                context.Bank.Access.Departments.Contains(
                                    S(h, "CariBolumKodu"))) &&
                             (S(h, "CariYetkiKodu") == "" ||
                                context.Bank.Access.Codes.Contains(
                                    S(h, "CariYetkiKodu"))) &&
                             !context.Bank.Access.HiddenTypes.Contains(
                                 (short)I(h, "CariTuru")))))))
                    .Select(h =>
                    {
                        h["id"] = I(h, "BelgeId");
                        // The printed flag, status code and status text are derived here in C#
                        // instead of SQL, from YazdirlimaSayisi and Durumu. Status 0 reads as
                        // valid and any other value as cancelled.
                        h["Yazdirildi"] = I(h, "YazdirlimaSayisi") > 0;
                        h["DurumKodu"] = I(h, "Durumu");
                        h["TurAdi"] = "Müstahsil Makbuzu";
                        h["DurumuYazi"] = I(h, "Durumu") == 0
                            ? "Geçerli" : "İptal Edildi";
                        return Wire(h);
                    }).ToArray(),
                yearFilter,
                year = selectedYear
            };
        }, ct);

    /// <summary>
    /// Returns the receipt's audit stamps and a page of its log entries. Read is called first so
    /// that access and ownership are enforced before any log row is shown. Paging is done in memory
    /// at 50 rows a page: page 3 skips 100 rows and takes up to 50, while total counts every
    /// matching row.
    /// </summary>
    internal Task<object> RecordInfo(
        int id, int page, string search, CancellationToken ct) =>
        Atomic<object>(async () =>
        {
            if (page is < 1 or > 100000 || search.Length > 100)
                throw new ArgumentException("Kayıt bilgisi sorgusu geçersiz.");
            var graph = await Read(id, ct);
            // An empty search disables the text filter. Otherwise CHARINDEX looks for the text in
            // Header and Details joined by a space, with NULLs treated as empty.
            var rows = await Rows(
                "SELECT ID id,Tarih date,Header description,Details details," +
                "KullaniciAdiSoyadi [user] FROM dbo.Log WHERE " +
                "SirketKodu=@company AND ModuleNo=3 AND ProgramNo IN(0,5) " +
                "AND KayitId=@id AND (@search=N'' OR CHARINDEX(@search," +
                "COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+" +
                "COALESCE(CONVERT(nvarchar(max),Details),N''))>0) " +
                "ORDER BY Tarih DESC,ID DESC", ct,
                ("@company", context.Bank.Company), ("@id", id),
                ("@search", search));
            var h = graph.Header;
            return new
            {
                createdBy = h.GetValueOrDefault("EkleyenKullaniciAdiSoyadi"),
                createdAt = h.GetValueOrDefault("EklemeZamani"),
                editedBy = h.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi"),
                editedAt = h.GetValueOrDefault("DuzeltmeZamani"),
                log = rows.Skip((page - 1) * 50).Take(50),
                total = rows.Count,
                htmlSave = false
            };
        }, ct);

    /// <summary>
    /// Returns one log entry of the receipt. Read enforces access to the receipt, and the query
    /// requires the log row to belong to the same company and record, so an unrelated logId yields
    /// access denied.
    /// </summary>
    internal Task<object> RecordDetail(
        int id, int logId, CancellationToken ct) =>
        Atomic<object>(async () =>
        {
            await Read(id, ct);
            var rows = await Rows(
                "SELECT Header,Details,OncekiHaliHtml FROM dbo.Log WHERE " +
                "SirketKodu=@company AND ModuleNo=3 AND ProgramNo IN(0,5) " +
                "AND KayitId=@id AND ID=@log", ct,
                ("@company", context.Bank.Company), ("@id", id),
                ("@log", logId));
            var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            string header = S(row, "Header"), details = S(row, "Details");
            // Values that are not byte arrays, including a NULL column, become null. The
            // previous-state HTML is decoded only when bytes are present.
            byte[]? previous = row.GetValueOrDefault("OncekiHaliHtml") as byte[];
            return new
            {
                header,
                details,
                changes = previous is { Length: > 0 }
                    ? RecordAuditHtml.Decode(previous) : null
            };
        }, ct);

    /// <summary>
    /// Shows the issued e-receipt for a receipt. The matching row must be unique, must be marked as
    /// sent, and must hold non-empty XML. TOP(2) is enough to tell one match from several.
    /// </summary>
    internal Task<object> Electronic(int id, CancellationToken ct) =>
        Atomic<object>(async () =>
        {
            var graph = await Read(id, ct);
            var h = graph.Header;
            var issue = await Rows(
                "SELECT TOP(2) UUID,XmlUbl FROM dbo." +
                (context.Professional
                    ? "ESerbestMeslekMakbuzu" : "EMustahsilMakbuzu") +
                " WITH(HOLDLOCK) WHERE SirketKodu=@company AND No=@number " +
                "AND GibeGonderildi=1", ct,
                ("@company", context.Bank.Company), ("@number", S(h, "No")));
            // A count other than 1 covers both "none found" and "duplicate numbers". In either
            // case the document is not shown.
            if (issue.Count != 1 || issue[0].GetValueOrDefault("XmlUbl") is not
                    byte[] xml || xml.Length == 0)
                throw new CardRuleException(
                    "Tekil, GİB'e gönderilmiş kayıtlı e-Makbuz bulunamadı.");
            var documentIssue = issue[0];
            var document = IncomingInvoiceUbl.Load(
                IncomingInvoiceUbl.Decode(xml));
            var root = document.Root ?? throw new ArgumentException(
                "e-Makbuz XML boş.");
            // Matches the first direct child by local name, ignoring the XML namespace, and
            // returns "" when there is none.
            static string Value(XElement r, string name) =>
                r.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
            // The XML's ID must equal the receipt number, and its UUID must parse as a Guid equal
            // to the recorded UUID. A UUID that cannot be parsed fails the check in the same way
            // as a mismatch.
            if (Value(root, "ID") != S(h, "No") ||
                    !Guid.TryParse(Value(root, "UUID"), out var signedUuid) ||
                    !Guid.TryParse(S(documentIssue, "UUID"), out var recordedUuid) ||
                    signedUuid != recordedUuid)
                throw new CardRuleException(
                    "e-Makbuz numarası veya ETTN uyuşmuyor.");
            // When no embedded view is found, a plain HTML table is built listing every leaf
            // element except embedded binary objects. Every name and value passes through Esc, and
            // the doubled braces are literal CSS braces in the interpolated strings.
            string html = IncomingInvoiceViewer.Embedded(document) ??
                $"<!doctype html><meta charset='utf-8'><style>" +
                $"body{{font:14px Arial;padding:20px}}" +
                $"td,th{{border:1px solid #ccd;padding:6px}}" +
                $"table{{border-collapse:collapse;width:100%}}</style>" +
                $"<h1>e-Makbuz · {Esc(Value(root, "ID"))}</h1>" +
                $"<table><tr><th>UBL Alanı</th><th>Değer</th></tr>" +
                string.Concat(root.Descendants()
                    .Where(e => !e.HasElements &&
                        e.Name.LocalName != "EmbeddedDocumentBinaryObject")
                    .Select(e => $"<tr><td>{Esc(e.Name.LocalName)}</td>" +
                        $"<td>{Esc(e.Value)}</td></tr>")) + "</table>";
            return new { html };
        }, ct);

    internal static string Esc(string v) => System.Net.WebUtility.HtmlEncode(v);

    /// <summary>
    /// Returns the accounting voucher id linked to the receipt. Read enforces access, and a missing
    /// or zero MuhasebeFisId is reported as an error instead of returning 0.
    /// </summary>
    internal Task<object> RelatedAccounting(
        int id, CancellationToken ct) =>
        Atomic<object>(async () =>
        {
            var graph = await Read(id, ct);
            int voucher = I(graph.Header, "MuhasebeFisId");
            if (voucher <= 0) throw new CardRuleException(
                "Makbuzun bağlı muhasebe fişi bulunmuyor.");
            return new { voucher };
        }, ct);

    /// <summary>
    /// Throws at the first rule that blocks deletion. The rules are checked in order: linked flows,
    /// date lock, sent e-document, installments, posting, movement state, payment state, then
    /// outside references to lines, movements, payments and the header. Save repeats most of these
    /// checks before it rewrites the child rows.
    /// </summary>
    private async Task Deletable(Graph graph, CancellationToken ct)
    {
        verify();
        var h = graph.Header;
        if (ProfessionalGraphIssue(h, graph.Lines) is { } graphIssue)
            throw new CardRuleException(graphIssue);
        await Date(Convert.ToDateTime(h["Tarih"]), ct);
        // The header flag alone counts as sent. The e-document table is also checked for producer
        // receipts and for professional sales receipts, so professional purchase receipts rely on
        // the flag only.
        bool sent = B(h, "GibeGonderildi") ||
            ((!context.Professional || context.Sales) &&
                (await Rows($"SELECT TOP(1) Id FROM dbo." +
                    (context.Professional
                        ? "ESerbestMeslekMakbuzu" : "EMustahsilMakbuzu") +
                    " WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND GibeGonderildi=1",
                    ct, ("@company", context.Bank.Company),
                    ("@number", S(h, "No")))).Count > 0);
        if (sent) throw new CardRuleException("GİB'e gönderilmiş makbuz silinemez.");
        if (B(h, "Taksitlendirildi")) throw new CardRuleException(
            "Taksitlendirilmiş makbuzu silmek için taksitleri iptal edin.");
        if (B(h, "Muhasebelesti") || I(h, "MuhasebeFisId") > 0)
            throw new CardRuleException("Önce bağlı muhasebe fişini kaldırın.");
        // A movement must still be fully open. AcikTutar must equal Borc for sales or Alacak
        // otherwise, and the movement must be neither approved nor locked. For example, Borc 100
        // with AcikTutar 40 means 60 is already closed, so deletion is refused.
        foreach (var m in graph.Movements)
            if (N(m, "AcikTutar") != N(m, context.Sales ? "Borc" : "Alacak") ||
                    B(m, "Onaylandi") || B(m, "Kilitlendi"))
                throw new CardRuleException("Cari hareket kapanmış veya korunuyor.");
        if (graph.Payments.Any(p => N(p, "KapananTutar") != 0 ||
                N(p, "KapananDovizTutar") != 0 || I(p, "KarsiIslemId") > 0 ||
                I(p, "KarsiIslemCariHareketId") > 0))
            throw new CardRuleException("Ödeme hareketi kapatılmış veya eşleşmiş.");
        // No referencing column is exempted for lines, so any reference from these columns blocks
        // deletion.
        foreach (var line in graph.Lines)
            await SqlRecordReferenceGuard.DemandNone(
                connection, tx, timeout, "BelgeDetaylari", "ID", I(line, "ID"),
                ["BelgeDetayId", "KaynakBelgeDetayId", "FaturaDetayId"],
                (_, _, _) => false, ct);
        // The movement check exempts dbo.OdemeHareketleri.CariHareketId, the column by which this
        // receipt's own payment rows, written in Save, point at its movements. Delete removes
        // those rows together with the movements.
        foreach (var m in graph.Movements)
            await SqlRecordReferenceGuard.DemandNone(
                connection, tx, timeout, "CariHareketleri", "ID", I(m, "ID"),
                ["CariHareketId", "KarsiIslemCariHareketId", "CariHareketBorcId", "CariHareketAlacakId"],
                (schema, table, column) => schema == "dbo" &&
                    table == "OdemeHareketleri" && column == "CariHareketId",
                ct);
        foreach (var payment in graph.Payments)
            await SqlRecordReferenceGuard.DemandNone(
                connection, tx, timeout, "OdemeHareketleri", "ID",
                I(payment, "ID"), ["OdemeHareketId", "OdemeHareketleriId"],
                (_, _, _) => false, ct);
        // For the header, the exempted references are the receipt's own rows in Belgeler,
        // BelgeDetaylari and OdemeHareketleri, which Delete removes in the same batch.
        await SqlRecordReferenceGuard.DemandNone(
            connection, tx, timeout, "Belgeler", "BelgeId", I(h, "BelgeId"),
            ["BelgeId", "FaturaId", "FaturaBelgeId"],
            (schema, table, column) => schema == "dbo" && (
                (table == "Belgeler" && column == "BelgeId") ||
                (table == "BelgeDetaylari" && column == "BelgeId") ||
                (table == "OdemeHareketleri" && column == "BelgeId")), ct);
    }

    /// <summary>
    /// Runs the same Read and Deletable checks as Delete without changing data. It returns the
    /// Version that Delete must receive back, along with the archived and controlled flags for the
    /// confirmation prompt.
    /// </summary>
    internal Task<object> DeletePreview(int id, CancellationToken ct) =>
        Atomic<object>(async () =>
        {
            var graph = await Read(id, ct);
            await Deletable(graph, ct);
            return new
            {
                version = Version(graph), scope = context.Scope,
                number = S(graph.Header, "No"),
                archived = B(graph.Header, "Arsivlendi"),
                controlled = B(graph.Header, "KontrolEdildi")
            };
        }, ct);

    /// <summary>
    /// Deletes a receipt after explicit confirmation. The Version must match what the client saw,
    /// and Deletable runs again on the freshly locked graph, so a change since the preview is
    /// caught. The log records a text summary and an HTML snapshot of the header and lines as they
    /// were before deletion.
    /// </summary>
    internal Task<object> Delete(
        int id, ReceiptCommand input, CancellationToken ct) =>
        Atomic<object>(async () =>
        {
            if (!input.Confirmed)
                throw new ArgumentException("Açık silme onayı gerekir.");
            var graph = await Read(id, ct);
            if (Version(graph) != input.Version)
                throw new CardRuleException(
                    "Makbuz veya bağlı kayıtları değişti. Listeyi yenileyin.");
            await Deletable(graph, ct);
            // The customer is reloaded here for its code and name in the log text. This also
            // reapplies the customer access checks.
            var customer = I(graph.Header, "CariId") > 0
                ? await Customer(I(graph.Header, "CariId"), ct) : null;
            // When the currency row is missing, the amount label uses the numeric id instead. For
            // example, DovizTuru 3 gives "Tutar (Döviz #3)".
            var currency = (await Rows(
                "SELECT MerkezBankasıKodu FROM dbo.Dovizturleri WHERE " +
                "DovizTuru=@id", ct, ("@id", I(graph.Header, "DovizTuru")))).SingleOrDefault();
            string detail = ErpBusinessLog.Document(
                graph.Header.GetValueOrDefault("Tarih"), S(graph.Header, "No"),
                context.Professional
                    ? ProfessionalReceiptMode.Get(context.DocumentType).Title
                    : "Müstahsil Makbuzu", N(graph.Header, "GenelToplam"),
                customer == null ? null : ErpBusinessLog.RecordName(
                    S(customer, "Kodu"), S(customer, "Adi")), null, null,
                S(graph.Header, "Aciklama"), "Tutar (" + (currency == null
                    ? "Döviz #" + I(graph.Header, "DovizTuru") :
                        S(currency, "MerkezBankasıKodu")) + ")");
            // Child rows are deleted before the header: payments, then movements, then lines. All
            // four statements run in the current transaction, so a failure in any of them rolls
            // back the whole deletion.
            await Execute(
                "DELETE dbo.OdemeHareketleri WHERE SirketKodu=@company " +
                "AND ModulNo=3 AND BelgeId=@id;DELETE dbo.CariHareketleri " +
                "WHERE SirketKodu=@company AND HareketModul=3 AND " +
                "HareketBelgeId=@id;DELETE dbo.BelgeDetaylari WHERE " +
                "SirketKodu=@company AND Turu=@type AND BelgeId=@id;DELETE " +
                "dbo.Belgeler WHERE SirketKodu=@company AND Turu=@type AND " +
                "BelgeId=@id", ct, ("@company", context.Bank.Company),
                ("@id", id), ("@type", context.DocumentType));
            await ErpBusinessLog.Write(connection, tx, timeout,
                context.Bank.Company, context.Bank.UserId,
                context.Bank.UserName, 3, 5, id,
                (context.Professional
                    ? "Serbest meslek makbuzu silindi · "
                    : "Müstahsil makbuzu silindi · ") +
                S(graph.Header, "No"), false, ct, deleted: true,
                previousHtml: RecordAuditHtml.Create(
                    "Makbuz silme öncesi", graph.Header, graph.Lines,
                    context.Bank.Company,
                    WebAppAudit.UserLabel(context.Bank.UserName)),
                details: detail);
            // verify runs after the writes but before the commit. If it throws, Atomic rolls back
            // the deletion and the log entry.
            verify();
            return new { id, deleted = true };
        }, ct);

    /// <summary>
    /// Posts a receipt to accounting through the caller-supplied post delegate, which receives the
    /// open transaction and returns the voucher id. The receipt's Version must match, its date must
    /// be open, it must be valid (Durumu 0), and it must not already be posted. A hidden receipt
    /// can be posted only when the company setting GizliBelgeMuhasebelestirilsin is a boxed true.
    /// </summary>
    internal Task<object> Post(
        int id, ReceiptCommand input,
        Func<SqlTransaction, Task<int>> post, CancellationToken ct) =>
        Atomic<object>(async () =>
        {
            if (!input.Confirmed)
                throw new ArgumentException("Açık muhasebeleştirme onayı gerekir.");
            verify();
            var graph = await Read(id, ct);
            if (Version(graph) != input.Version)
                throw new CardRuleException("Makbuz veya bağlı kayıtlar değişti.");
            await Date(Convert.ToDateTime(graph.Header["Tarih"]), ct);
            if ((B(graph.Header, "GizliBelge") &&
                    !B(context.Company, "GizliBelgeMuhasebelestirilsin")) ||
                    I(graph.Header, "Durumu") != 0)
                throw new CardRuleException(
                    "Gizli veya iptal edilmiş makbuz muhasebeleştirilemez.");
            if (B(graph.Header, "Muhasebelesti") ||
                    I(graph.Header, "MuhasebeFisId") > 0)
                throw new CardRuleException("Makbuz zaten muhasebeleşmiş.");
            // tx is always set while Atomic runs its action. The throw only satisfies the nullable
            // type.
            int voucher = await post(tx ?? throw new InvalidOperationException());
            verify();
            return new { id, voucher };
        }, ct);

    /// <summary>
    /// Builds the edit form payload for an existing receipt, a copy of one, or a new receipt when
    /// id is 0. With inspect true the date lock and installment checks are skipped. A customer
    /// argument must match an existing receipt's customer. The HidePrices branch returns redacted
    /// header and lines, an empty version and no currencies.
    /// </summary>
    internal Task<object> Open(
        int id, int customer, CancellationToken ct,
        bool inspect = true, bool copy = false) =>
        Atomic<object>(async () =>
        {
            if (copy && id <= 0)
                throw new ArgumentException("Kopyalanacak makbuzu seçin.");
            var graph = id > 0 ? await Read(id, ct) : null;
            // Date lock and installment checks apply only when opening for editing, so a receipt
            // in a locked period can still be viewed.
            if (!inspect && graph is not null)
            {
                await Date(Convert.ToDateTime(graph.Header["Tarih"]), ct);
                InvoiceEditPolicy.DemandInstallments(
                    B(graph.Header, "Taksitlendirildi"));
            }
            if (graph is not null && customer > 0 &&
                    I(graph.Header, "CariId") != customer)
                throw new ArgumentException(
                    "Mevcut makbuz için farklı cari bağlamı kullanılamaz.");
            // The displayed customer comes from the argument when it is positive, otherwise from
            // the receipt. Either path goes through Customer and its access checks.
            var selected = customer > 0
                ? await Customer(customer, ct)
                : (graph is not null && I(graph.Header, "CariId") > 0
                    ? await Customer(I(graph.Header, "CariId"), ct)
                    : null);
            var departments = await Rows("SELECT BolumKodu code,Adi name " +
                "FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",
                ct, ("@company", context.Bank.Company));
            var visibleDepartments = departments
                .Where(r => context.Bank.Access.Unrestricted ||
                    context.Bank.Access.Departments.Contains(S(r, "code"))).ToArray();
            var warehouses = await Rows("SELECT ID id,AmbarKodu code,Adi name " +
                "FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",
                ct, ("@company", context.Bank.Company));
            var currencies = await Rows(
                "SELECT DovizTuru id,[MerkezBankasıKodu] code,Aciklama name " +
                "FROM dbo.Dovizturleri ORDER BY DovizTuru", ct);
            // Only producer contexts prefer the configured default department and warehouse.
            // Professional contexts, or a default that is not visible, fall back to the first row
            // in code order.
            var dept = !context.Professional
                ? visibleDepartments.FirstOrDefault(
                    d => S(d, "code") == context.DefaultDepartment) : null;
            dept ??= visibleDepartments.FirstOrDefault();
            var ware = !context.Professional
                ? warehouses.FirstOrDefault(
                    w => S(w, "code") == context.DefaultWarehouse) : null;
            ware ??= warehouses.FirstOrDefault();
            // A new receipt's header is built from defaults, including the context currency and a
            // rate of 0 for professional receipts or 1 otherwise.
            var header = graph?.Header ?? new()
            {
                ["No"] = "", ["Tarih"] = DateTime.Now, ["Vade"] = DateTime.Today,
                ["CariId"] = customer,
                ["BolumKodu"] = dept?.GetValueOrDefault("code"),
                ["AmbarId"] = ware?.GetValueOrDefault("id"),
                ["DovizTuru"] = context.CurrencyId,
                ["DovizKuru"] = context.Professional ? 0m : 1m,
                ["Durumu"] = 0,
                ["TuccarPlasiyerFaturasi"] = false,
                ["TuccarPlasiyerFaturasiCariEtkisiz"] = false
            };
            if (copy)
            {
                // The copy is made into a new dictionary, so clearing keys does not alter
                // graph.Header.
                header = new Dictionary<string, object>(header);
                foreach (var key in new[]
                {
                    "BelgeId", "MuhasebeFisId", "KasaHareketId",
                    "BankaHareketId", "PersonelHareketId",
                    "PesinKartHarcamaId", "YazdirlimaSayisi"
                })
                    header[key] = 0;
                foreach (var key in new[]
                {
                    "GibeGonderildi", "Muhasebelesti", "Arsivlendi",
                    "KontrolEdildi", "Taksitlendirildi"
                })
                    header[key] = false;
                header["No"] = "";
                header["YazdirmaZamani"] = null;
            }
            var lines = new List<object>();
            if (graph is not null)
                foreach (var line in graph.Lines)
                {
                    // Each line is copied before its code and name are added, so the graph rows
                    // stay untouched. A copy gets ID and BelgeId set to 0. A material that is not
                    // found leaves Kodu and Adi null.
                    var row = new Dictionary<string, object>(line);
                    if (copy) { row["ID"] = 0; row["BelgeId"] = 0; }
                    // Runs one material query per line.
                    var material = await Rows(
                        "SELECT Kodu,Adi FROM dbo.Malzemeler WHERE " +
                        "MalzemeId=@id AND SirketKodu=@company", ct,
                        ("@id", I(line, "MalzemeId")),
                        ("@company", context.Bank.Company));
                    var product = material.SingleOrDefault();
                    row["Kodu"] = product?.GetValueOrDefault("Kodu");
                    row["Adi"] = product?.GetValueOrDefault("Adi");
                    lines.Add(Wire(row));
                }
            // Active projects (Durumu 0) are loaded only for professional receipts. Producer
            // receipts get an empty list.
            var projects = context.Professional
                ? await Rows("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari " +
                    "WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu",
                    ct, ("@company", context.Bank.Company))
                : [];
            var owner = selected is null ? null : new
            {
                id = I(selected, "CariId"), code = S(selected, "Kodu"),
                name = S(selected, "Adi")
            };
            // The redacted payload carries an empty version. Save compares the version against a
            // 64-character hash, so a form opened this way cannot be saved.
            if (context.HidePrices)
                return new
                {
                    id, documentType = context.DocumentType, lockedForAmounts = false,
                    fields = InvoiceInspectionRules.Fields,
                    projects = projects.Select(r => new
                    {
                        id = I(r, "id"), code = S(r, "code"), name = S(r, "name")
                    }),
                    scope = context.Scope, version = "",
                    master = Wire((Dictionary<string, object>)
                        InvoiceInspectionRules.Redact(header)),
                    lines = lines.Select(item => (Dictionary<string, object>)
                        InvoiceInspectionRules.Redact((Dictionary<string, object>)item)),
                    customer = owner,
                    departments = visibleDepartments.Select(r => new
                    {
                        code = S(r, "code"), name = S(r, "name")
                    }),
                    warehouses = warehouses.Select(r => new
                    {
                        id = I(r, "id"), code = S(r, "code"), name = S(r, "name")
                    }),
                    currencies = Array.Empty<object>(),
                    scale = context.TotalScale,
                    electronic = context.Electronic
                };
            // A copy gets no edit warnings, because its sent, archived and controlled flags were
            // just cleared.
            IReadOnlyList<InvoiceEditWarning> warnings = copy ? [] :
                InvoiceEditPolicy.Warnings(B(header, "GibeGonderildi"),
                    B(header, "Arsivlendi"), B(header, "KontrolEdildi"));
            // Sums line quantities per unit text as invariant strings. For example, lines kg 10,
            // kg 5 and adet 3 give kg "15" and adet "3". The value is null for a new receipt.
            var unitTotals = graph?.Lines.GroupBy(l => S(l, "Brm")).ToDictionary(
                group => group.Key,
                group => group.Sum(l => N(l, "Miktar"))
                    .ToString(CultureInfo.InvariantCulture));
            // For a copy or a new receipt the version is Version(null), the same value Save
            // computes when the input Id is 0. For an existing receipt it is the hash of the graph
            // read above.
            return new
            {
                id, warnings,
                editUnavailableReason = copy || graph is null
                    ? null : ProfessionalGraphIssue(graph.Header, graph.Lines),
                documentType = context.DocumentType, unitTotals,
                projects = projects.Select(r => new
                {
                    id = I(r, "id"), code = S(r, "code"), name = S(r, "name")
                }),
                scope = context.Scope,
                version = Version(copy ? null! : graph!),
                master = Wire(header), lines,
                customer = owner,
                departments = visibleDepartments.Select(r => new
                {
                    code = S(r, "code"), name = S(r, "name")
                }),
                warehouses = warehouses.Select(r => new
                {
                    id = I(r, "id"), code = S(r, "code"), name = S(r, "name")
                }),
                currencies = currencies.Select(r => new
                {
                    id = I(r, "id"), code = S(r, "code"), name = S(r, "name")
                }),
                scale = context.TotalScale,
                electronic = context.Electronic
            };
        }, ct);

    /// <summary>
    /// Serves the picker lists outside any transaction. Customers are delegated to
    /// CustomerLookupReader. For materials, Turu 5 rows are always excluded and Turu 4 rows are
    /// allowed only in exact-code mode.
    /// </summary>
    internal async Task<object> Lookup(
        string kind, string search, CancellationToken ct)
    {
        if (search.Length > 100) throw new ArgumentException("Arama çok uzun.");
        if (kind == "customers")
        {
            var customerRows = await CustomerLookupReader.Read(
                connection, context.Bank.Company, context.Bank.Access, search, timeout,
                ct);
            return new { rows = customerRows };
        }
        if (kind is not ("materials" or "barcode" or "code"))
            throw new ArgumentException("Geçersiz rehber.");
        var barcode = kind == "barcode" ? await SqlMaterialBarcodeStore.Resolve(connection,
            context.Bank.Company, search, timeout, ct) : null;
        // The three modes share one statement. Code mode matches Kodu exactly. Barcode mode
        // matches the MalzemeId resolved from the barcode, or 0 when nothing resolved. Materials
        // mode matches a substring of Kodu or Adi, and an empty search matches every row.
        var rows = await Rows("SELECT *," + MaterialLookupPresentation.Columns("Malzemeler") +
            " FROM dbo.Malzemeler WHERE SirketKodu=@company AND Turu<>5 AND (@code=1 OR Turu<>4) " +
            "AND ((@code=1 AND Kodu=@search) OR (@code=0 AND ((@barcode=0 AND " +
            "(@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),Adi))>0)) " +
            "OR (@barcode=1 AND MalzemeId=@material)))) ORDER BY Kodu,MalzemeId", ct,
            ("@company", context.Bank.Company),
            ("@search", search), ("@code", kind == "code"), ("@barcode", kind == "barcode"),
            ("@material", barcode == null ? 0 : I(barcode, "MalzemeId")));
        // Rows are scope-filtered in memory and then capped at 101. The unit sequence and matched
        // barcode are filled in only for a barcode hit.
        var selected = rows.Where(Scoped).Take(101).Select(r => new
        {
            id = I(r, "MalzemeId"), code = S(r, "Kodu"), name = S(r, "Adi"),
            unit = S(r, "unit"), category = S(r, "category"),
            subCategory = S(r, "subcategory"), brand = S(r, "brand"),
            vat = N(r, "AlisKdv"), projectId = I(r, "ProjeId"),
            units = InvoiceUnits.Read(r), unitSequence = barcode == null ? 0 : I(barcode, "BirimSira"),
            matchedBarcode = kind == "barcode" ? search : ""
        });
        return new { rows = selected };
    }

    /// <summary>
    /// Lists the numbering options for a department without a transaction or template locks. The
    /// electronic pair of numbers mirrors RenewNumber and Save.
    /// </summary>
    internal async Task<object> Numbers(string department, CancellationToken ct)
    {
        if (!context.Bank.Access.Unrestricted &&
                !context.Bank.Access.Departments.Contains(department))
            throw new ErpAccessDeniedException();
        var options = await ErpNumbering.Read(connection, null,
            new ErpNumberScope(context.Bank.Company, context.Bank.UserId, department,
                context.Electronic ? 16 : 3,
                context.Electronic ? 12 : context.DocumentType), ct, lockTemplates: false);
        return new { rows = options };
    }

    /// <summary>
    /// Returns a currency rate only when the company setting AlisFaturalariKurTipi is 0 or 1. Any
    /// other value, or no setting, returns "0" with no date. Setting 0 is passed to the reader as
    /// true and setting 1 as false.
    /// </summary>
    internal async Task<object> Rate(
        int currency, DateTime date, CancellationToken ct)
    {
        if (!context.Company.TryGetValue("AlisFaturalariKurTipi", out var value) ||
            value == null || Convert.ToInt32(value) is not (0 or 1))
            return new { value = "0", date = (DateTime?)null };
        var rate = await ErpCurrencyRateReader.Read(connection, null,
            context.Bank.Company, currency, date.Date, Convert.ToInt32(value) == 0, 1,
            timeout, ct);
        return new
        {
            value = rate.Value.ToString(CultureInfo.InvariantCulture),
            date = rate.Date
        };
    }

    /// <summary>
    /// Returns a customer's balance and remaining risk after the Customer access checks. The
    /// balance sums Borc minus Alacak over the customer's movements, with NULLs counted as 0, and
    /// adds the department clause that DepartmentScope builds for restricted users. The debit
    /// figure is the risk limit minus the reported total: a limit of 10000 and a total of 2500 give
    /// "7500".
    /// </summary>
    internal async Task<object> CustomerInfo(int id, CancellationToken ct)
    {
        var card = await Customer(id, ct);
        var risk = await CustomerFinancialReader.CardRisk(
            connection, context.Bank.Company, id, "1", timeout, ct);
        await using var q = new SqlCommand
        {
            Connection = connection,
            CommandTimeout = timeout
        };
        var department = CustomerFinancialReader.DepartmentScope(
            q, context.Bank.Access.Unrestricted
                ? null : context.Bank.Access.Departments);
        q.Parameters.AddWithValue("@company", context.Bank.Company);
        q.Parameters.AddWithValue("@id", id);
        q.CommandText = "SELECT COALESCE(SUM(COALESCE(h.Borc,0)-" +
            "COALESCE(h.Alacak,0)),0) FROM dbo.CariHareketleri h " +
            "WHERE h.SirketKodu=@company AND h.CariId=@id" + department;
        var balance = Convert.ToDecimal(
            await q.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        return new
        {
            id, code = S(card, "Kodu"), title = S(card, "Adi"),
            balance = balance.ToString(CultureInfo.InvariantCulture),
            debit = (N(card, "Risklimit") - risk.GetValueOrDefault("Total"))
                .ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Prices one material unit. The material must be in the company, not Turu 5, and in scope. The
    /// unit is picked by its sequence number. The quote mode follows context.Sales, and the unit
    /// factor scales the price.
    /// </summary>
    internal async Task<object> Quote(
        int material, int sequence, DateTime date, CancellationToken ct)
    {
        var rows = await Rows("SELECT * FROM dbo.Malzemeler WHERE " +
            "MalzemeId=@id AND SirketKodu=@company AND Turu<>5", ct,
            ("@id", material), ("@company", context.Bank.Company));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!Scoped(row)) throw new ErpAccessDeniedException();
        var unit = InvoiceUnits.Read(row).SingleOrDefault(
            u => u.Sequence == sequence)
            ?? throw new ArgumentException("Geçerli malzeme birimi seçin.");
        int priceScale = await ErpPricePrecision.Read(
            connection, "BelgeDetaylari", ct, null);
        var quote = await new ErpPricingService(
            connection, context.Bank.Company, timeout).Quote(
            row, null, context.Company, context.Sales ? "sales" : "purchases",
            date, unit.Factor, priceScale, ct);
        return quote;
    }

    /// <summary>
    /// Returns a material's units and barcodes after the same existence and scope checks as Quote.
    /// </summary>
    internal async Task<object> MaterialInfo(int id, CancellationToken ct)
    {
        var rows = await Rows("SELECT * FROM dbo.Malzemeler WHERE " +
            "MalzemeId=@id AND SirketKodu=@company AND Turu<>5", ct,
            ("@id", id), ("@company", context.Bank.Company));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!Scoped(row)) throw new ErpAccessDeniedException();
        var barcodes = await Rows("SELECT ID,Barkod,BirimSira FROM dbo." +
            "MalzemeBarkodlari WHERE MalzemeId=@id AND SirketKodu=@company ORDER BY ID",
            ct, ("@id", id), ("@company", context.Bank.Company));
        return new { id, units = InvoiceUnits.Read(row), barcodes };
    }

    /// <summary>
    /// Switches the producer-only merchant flags and then saves the receipt. The first transaction
    /// rebuilds a ProducerReceiptInput from the stored graph. Save then opens a second transaction,
    /// rereads the receipt and compares command.Version again, so a change between the two
    /// transactions is still rejected.
    /// </summary>
    internal async Task<object> Merchant(
        int id, ReceiptMerchantCommand command, CancellationToken ct)
    {
        if (context.DocumentType != 2 ||
                command.Mode is not ("stock" or "customer" or "undo"))
            throw new ArgumentException("Müstahsil dönüşümü geçersiz.");
        var input = await Atomic(async () =>
        {
            var graph = await Read(id, ct);
            var h = graph.Header;
            if (Version(graph) != command.Version)
                throw new CardRuleException("Makbuz değişti. Listeyi yenileyin.");
            // Line values are copied from the stored rows, so the save recomputes the same
            // amounts. The last three arguments are given fixed blank or zero values.
            var lines = graph.Lines.Select(l => new ProducerReceiptLine(
                I(l, "ID"), I(l, "MalzemeId"), S(l, "Brm"), I(l, "BrmSira"),
                N(l, "BrmCarpani"), N(l, "Miktar"), N(l, "BrmFiyati"),
                N(l, "GvStopajOrani"), N(l, "MeraFonuOrani"),
                N(l, "SgkPrimKesintisiOrani"), N(l, "BorsaTescilUcretOrani"),
                S(l, "GvStopajKodu"), S(l, "KunyeNumarasi"), "", 0m, 0)).ToArray();
            // Mode stock sets the first flag and mode customer sets the second. Each keeps the
            // other flag's stored value, while undo clears both. For example, stock with a stored
            // second flag of true gives (true, true), and undo gives (false, false).
            return new ProducerReceiptInput(
                id, context.Scope, command.Version, S(h, "No"),
                Convert.ToDateTime(h["Tarih"]), S(h, "BolumKodu"),
                I(h, "AmbarId"), I(h, "CariId"), Convert.ToDateTime(h["Vade"]),
                I(h, "DovizTuru"), N(h, "DovizKuru"), N(h, "DovizGenelToplam"),
                S(h, "BelgeNo"), S(h, "Ozelkod"), S(h, "Aciklama"),
                I(h, "Durumu"),
                command.Mode == "stock" || (command.Mode != "undo" &&
                    B(h, "TuccarPlasiyerFaturasi")),
                command.Mode == "customer" || (command.Mode != "undo" &&
                    B(h, "TuccarPlasiyerFaturasiCariEtkisiz")),
                lines, "manual", 0, command.SentConfirmed,
                command.ArchiveConfirmed, command.ControlConfirmed, 2);
        }, ct);
        return await Save(input, ct);
    }

    /// <summary>
    /// Rounds half away from zero at the context's total scale. With scale 2, 2.345 becomes 2.35
    /// and -2.345 becomes -2.35.
    /// </summary>
    private decimal RoundTotal(decimal value) =>
        Math.Round(value, context.TotalScale, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Reads the table schema, optionally converts generated decimals to fit it, validates the
    /// values with the insert flag set when id is 0, and writes. Save uses the returned id as the
    /// new key after an insert.
    /// </summary>
    private async Task<int> Write(
        string table, string key, int id,
        Dictionary<string, object?> values, CancellationToken ct,
        bool generated = false)
    {
        var schema = await SqlRecordSchema.Read(connection, tx, table, timeout, ct);
        if (generated) values = SqlErpDecimalConversion.Generated(schema, values);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, table, key, id, values, timeout, ct);
    }

    /// <summary>
    /// Asks ErpDocumentDateLock to check the date for module 3 within the current transaction.
    /// </summary>
    private Task Date(DateTime date, CancellationToken ct) =>
        ErpDocumentDateLock.Demand(connection, tx, context.Bank.Company, 3, date,
            "Makbuz", timeout, ct);

    /// <summary>
    /// Validates and writes a receipt in one transaction. It rewrites the receipt's lines, customer
    /// movement and payment from the input instead of patching them: the old children are deleted,
    /// the header is inserted or updated, and new children are inserted. Numbering is consumed only
    /// for new receipts, and the log keeps a snapshot of the previous header and lines.
    /// </summary>
    internal Task<object> Save(ProducerReceiptInput input, CancellationToken ct) =>
        Atomic<object>(async () =>
        {
            input = ProducerReceiptRules.NormalizeUnits(input);
            verify();
            // Prepare runs before the header checks. It computes totals, weights and unit sums,
            // and checks that every material and project exists and is in scope.
            var prepared = await Prepare(input, ct);
            var totals = prepared.Totals;
            // Rejects a malformed header before any stored row is read: a negative id, a foreign
            // scope, a blank or over-long number, null text fields, a missing warehouse, a status
            // outside 0 and 1, or an unknown number mode.
            if (input.Id < 0 || input.Scope != context.Scope ||
                string.IsNullOrWhiteSpace(input.Number) ||
                input.Number.Length > 50 || input.Department is null ||
                input.CustomerId < 0 || input.WarehouseId <= 0 ||
                input.Status is < 0 or > 1 ||
                input.DocumentNumber is null || input.SpecialCode is null ||
                input.Description is null ||
                input.NumberMode is not ("manual" or "standard" or "dynamic"))
                throw new ArgumentException("Makbuz başlık bilgileri geçersiz.");
            var graph = input.Id > 0 ? await Read(input.Id, ct) : null;
            // For a new receipt this compares against Version(null), which Open sends for new and
            // copied forms.
            if (input.Version != Version(graph))
                throw new CardRuleException("Müstahsil makbuzu veya bağlı kayıtlar değişti. Formu yeniden açın.");
            if (!context.Bank.Access.Unrestricted &&
                    !context.Bank.Access.Departments.Contains(input.Department))
                throw new ErpAccessDeniedException();
            // The new date is checked here and the stored date below, so a receipt can neither be
            // moved into a locked period nor edited out of one.
            await Date(input.Date, ct);
            if (input.DueDate is { Year: < 1753 or >= 9999 })
                throw new ArgumentException("Makbuz vade tarihi geçersiz.");
            if (graph is not null)
            {
                if (ProfessionalGraphIssue(graph.Header, graph.Lines) is { } graphIssue)
                    throw new CardRuleException(graphIssue);
                await Date(Convert.ToDateTime(graph.Header["Tarih"]), ct);
                InvoiceEditPolicy.Demand(B(graph.Header, "GibeGonderildi"),
                    B(graph.Header, "Taksitlendirildi"), B(graph.Header, "Arsivlendi"),
                    B(graph.Header, "KontrolEdildi"),
                    new InvoiceEditAcknowledgements(input.SentConfirmed, input.ArchiveConfirmed,
                        input.ControlConfirmed));
            }
            // A posted receipt can be edited only with the special permission, and only if both
            // the payable total and the VAT stay within 0.01 of the stored values. For example,
            // stored 1000.00 against new 1000.01 passes, while 1000.02 fails.
            if (graph is { } locked && (B(locked.Header, "Muhasebelesti") ||
                    I(locked.Header, "MuhasebeFisId") > 0) &&
                    (!context.CanEditPosted || Math.Abs(totals.Payable - N(locked.Header, "GenelToplam")) > 0.01m ||
                     Math.Abs(totals.Vat - N(locked.Header, "Kdv")) > 0.01m))
                throw new CardRuleException("Muhasebeleşmiş makbuzda özel düzenleme yetkisi ve genel/KDV tutarı için ±0,01 sınırı gerekir.");
            // The comparison with true makes a null graph (a new receipt) skip this check.
            if (graph?.Payments.Any(p => N(p, "KapananTutar") != 0 || N(p, "KapananDovizTutar") != 0 ||
                    I(p, "KarsiIslemId") > 0 || I(p, "KarsiIslemCariHareketId") > 0) == true)
                throw new CardRuleException("Makbuz ödeme hareketi kapanmış veya eşleşmiş. Önce ilgili işlemi geri alın.");
            // The same movement rules as Deletable apply, because these movements are deleted and
            // recreated below.
            foreach (var m in graph?.Movements ?? [])
            {
                if (N(m, "AcikTutar") != N(m, context.Sales ? "Borc" : "Alacak") ||
                        B(m, "Onaylandi") || B(m, "Kilitlendi"))
                    throw new CardRuleException("Makbuz cari hareketi korunuyor veya kapatılmış.");
                await SqlRecordReferenceGuard.DemandNone(
                    connection, tx, timeout, "CariHareketleri", "ID", I(m, "ID"),
                    ["CariHareketId", "KarsiIslemCariHareketId", "CariHareketBorcId", "CariHareketAlacakId"],
                    (schema, table, column) => schema == "dbo" &&
                        table == "OdemeHareketleri" && column == "CariHareketId",
                    ct);
            }
            foreach (var l in graph?.Lines ?? [])
                await SqlRecordReferenceGuard.DemandNone(
                    connection, tx, timeout, "BelgeDetaylari", "ID", I(l, "ID"),
                    ["BelgeDetayId", "KaynakBelgeDetayId", "FaturaDetayId"],
                    (_, _, _) => false, ct);
            // The warehouse must belong to the company. Its AmbarKodu is copied onto every line.
            var map = (await Rows("SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) " +
                "WHERE ID=@id AND SirketKodu=@company", ct,
                ("@id", input.WarehouseId), ("@company", context.Bank.Company)))
                .SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if ((await Rows("SELECT ID FROM dbo.Bolumler WHERE BolumKodu=@code " +
                    "AND SirketKodu=@company", ct, ("@code", input.Department),
                    ("@company", context.Bank.Company))).Count != 1)
                throw new ErpAccessDeniedException();
            if (input.CustomerId > 0) await Customer(input.CustomerId, ct);
            if ((await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id",
                    ct, ("@id", input.CurrencyId))).Count != 1)
                throw new ArgumentException("Geçerli döviz türü seçin.");
            // The trimmed number must be unique within company and type, excluding this receipt
            // itself. Under serializable isolation the locks held on this range keep another
            // transaction from inserting the same number until commit.
            if ((await Rows("SELECT BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) " +
                    "WHERE SirketKodu=@company AND Turu=@type AND No=@number AND BelgeId<>@id",
                    ct, ("@company", context.Bank.Company), ("@number", input.Number.Trim()),
                    ("@id", input.Id), ("@type", context.DocumentType))).Count > 0)
                throw new CardRuleException("Bu numarada makbuz var.");
            // A positive line id must belong to this receipt. Old line ids are not reused, because
            // every line is inserted again with ID 0.
            foreach (var line in input.Lines)
                if (line.Id > 0 && (graph is null ||
                        !graph.Lines.Any(l => I(l, "ID") == line.Id)))
                    throw new ErpAccessDeniedException();
            var grossWeight = prepared.GrossWeight;
            var netWeight = prepared.NetWeight;
            var volume = prepared.Volume;
            if (graph is not null)
            {
                // The old payments, movements and lines are removed before the new ones are
                // written. The header is updated in place by Write.
                await Execute("DELETE dbo.OdemeHareketleri WHERE ModulNo=3 AND " +
                    "BelgeId=@id AND SirketKodu=@company;DELETE dbo.CariHareketleri WHERE " +
                    "HareketModul=3 AND HareketBelgeId=@id AND SirketKodu=@company;DELETE " +
                    "dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu=@type AND SirketKodu=@company",
                    ct, ("@id", input.Id), ("@company", context.Bank.Company),
                    ("@type", context.DocumentType));
            }
            var now = DateTime.Now;
            string userLabel = WebAppAudit.UserLabel(context.Bank.UserName);
            // On edit, the original creator is kept from the header. When that is blank the
            // current user is used instead, and either name is normalised by UserLabel.
            string createdBy = graph is null
                ? userLabel : S(graph.Header, "EkleyenKullaniciAdiSoyadi");
            if (string.IsNullOrWhiteSpace(createdBy)) createdBy = userLabel;
            else createdBy = WebAppAudit.UserLabel(createdBy);
            // For producer receipts Net is set equal to Gross. Discounts and exported VAT are
            // written as 0.
            var master = new Dictionary<string, object?>
            {
                ["Aciklama"] = input.Description, ["AmbarId"] = input.WarehouseId,
                ["BelgeNo"] = input.DocumentNumber,
                ["BolumKodu"] = input.Department,
                ["Brut"] = totals.Gross,
                ["Net"] = context.Professional ? totals.Net : totals.Gross, ["Kdv"] = totals.Vat,
                ["Isk"] = 0m, ["GvStopajTutari"] = totals.IncomeTax,
                ["MeraFonuTutari"] = totals.Pasture,
                ["SgkPrimKesintisiTutari"] = totals.SocialSecurity,
                ["BorsaTescilUcretTutari"] = totals.ExchangeRegistration,
                ["TuccarPlasiyerFaturasi"] = input.StockAndCustomerIneffective,
                ["TuccarPlasiyerFaturasiCariEtkisiz"] = input.CustomerIneffective,
                ["GenelToplam"] = totals.Payable, ["Durumu"] = (short)input.Status,
                ["DovizKuru"] = input.Rate,
                ["DovizTuru"] = (short)input.CurrencyId,
                ["DovizGenelToplam"] = totals.ForeignPayable,
                ["No"] = input.Number.Trim(), ["Ozelkod"] = input.SpecialCode,
                ["SirketKodu"] = context.Bank.Company, ["Tarih"] = input.Date,
                ["Turu"] = (short)context.DocumentType,
                ["MiktarBrutKg"] = grossWeight, ["MiktarNetKg"] = netWeight,
                ["MiktarHacimDs"] = volume, ["IhracKayitliKdv"] = 0m,
                ["CariId"] = input.CustomerId, ["Vade"] = input.DueDate.Date
            };
            // Creation stamps are written only on insert and edit stamps only on update, so an
            // edit keeps the original creator and time.
            if (graph is null)
            {
                master["EklemeZamani"] = now;
                master["EkleyenKullaniciId"] = context.Bank.UserId;
                master["EkleyenKullaniciAdiSoyadi"] = userLabel;
            }
            else
            {
                master["DuzeltmeZamani"] = now;
                master["DuzeltenKullaniciId"] = context.Bank.UserId;
                master["DuzeltenKullaniciAdiSoyadi"] = userLabel;
            }
            if (context.Professional)
            {
                master["Masraf"] = 0m;
                master["EkKdv"] = 0m;
                master["EkVergiTutari"] = 0m;
            }
            // Checks the input rate and foreign total against the Belgeler column definitions, and
            // each line's numeric inputs against BelgeDetaylari, before any insert.
            var schema = await SqlRecordSchema.Read(connection, tx, "Belgeler",
                timeout, ct);
            SqlRecordSchema.Validate(schema, new Dictionary<string, object?>()
            {
                ["DovizKuru"] = input.Rate, ["DovizGenelToplam"] = input.ForeignPayable
            }, false);
            var detailSchema = await SqlRecordSchema.Read(
                connection, tx, "BelgeDetaylari", timeout, ct);
            foreach (var l in input.Lines)
                SqlRecordSchema.Validate(detailSchema, new Dictionary<string, object?>()
                {
                    ["Miktar"] = l.Quantity, ["BrmFiyati"] = l.Price,
                    ["BrmCarpani"] = l.UnitFactor, ["KdvOran"] = l.VatRate,
                    ["GvStopajOrani"] = l.IncomeTaxRate,
                    ["MeraFonuOrani"] = l.PastureRate,
                    ["SgkPrimKesintisiOrani"] = l.SocialSecurityRate,
                    ["BorsaTescilUcretOrani"] = l.ExchangeRegistrationRate
                }, false);
            // A zero input Id makes this an insert. The returned id links the lines, movement and
            // payment written below.
            var id = await Write("Belgeler", "BelgeId", input.Id, master, ct, true);
            for (int index = 0; index < input.Lines.Length; index++)
            {
                var line = input.Lines[index];
                // The calculated line amounts are matched to the input lines by position.
                var amount = totals.Lines[index];
                // GirisCikisKodu is 1 only for a valid receipt that still affects stock, and 0
                // otherwise.
                var detail = new Dictionary<string, object?>
                {
                    ["MalzemeId"] = line.MaterialId, ["AmbarKodu"] = S(map, "AmbarKodu"),
                    ["Tarih"] = input.Date, ["No"] = input.Number.Trim(),
                    ["AnaMiktari"] = amount.BaseQuantity, ["BelgeId"] = id,
                    ["BolumKodu"] = input.Department, ["Brm"] = line.Unit,
                    ["BrmCarpani"] = line.UnitFactor, ["BrmFiyati"] = line.Price,
                    ["BrmSira"] = line.UnitSequence, ["Brut"] = amount.Gross,
                    ["GenelTutar"] = context.Professional ? amount.Payable : amount.Gross,
                    ["GirisCikisKodu"] = (short)(input.Status == 0 &&
                        !input.StockAndCustomerIneffective ? 1 : 0),
                    ["IskTutari"] = 0m, ["Kdv"] = amount.Vat, ["Masraf"] = 0m,
                    ["Miktar"] = line.Quantity, ["Net"] = amount.Gross,
                    ["SirketKodu"] = context.Bank.Company,
                    ["Turu"] = (short)context.DocumentType,
                    ["AmbarFisAltSatiri"] = false,
                    ["GvStopajOrani"] = line.IncomeTaxRate,
                    ["GvStopajTutari"] = amount.IncomeTax,
                    ["MeraFonuOrani"] = line.PastureRate,
                    ["MeraFonuTutari"] = amount.Pasture,
                    ["SgkPrimKesintisiOrani"] = line.SocialSecurityRate,
                    ["SgkPrimKesintisiTutari"] = amount.SocialSecurity,
                    ["BorsaTescilUcretOrani"] = line.ExchangeRegistrationRate,
                    ["BorsaTescilUcretTutari"] = amount.ExchangeRegistration,
                    ["KunyeNumarasi"] = line.TagNumber,
                    ["GvStopajKodu"] = line.IncomeTaxCode
                };
                // Discount columns Isk1 to Isk8 and Isk1Tutar to Isk8Tutar are all written as 0.
                for (int discount = 1; discount <= 8; discount++)
                {
                    detail["Isk" + discount] = 0m;
                    detail["Isk" + discount + "Tutar"] = 0m;
                }
                if (context.Professional)
                {
                    detail["Aciklama"] = line.Description;
                    detail["ProjeId"] = line.ProjectId > 0 ? line.ProjectId : null;
                    detail["KdvOran"] = line.VatRate;
                    detail["Net"] = amount.Gross;
                    // A rate of 0 keeps the domestic figures, with currency 1 and rate 1.
                    // Otherwise price and payable are divided by the rate. For example, a price of
                    // 500 at rate 25 gives 20.
                    detail["DovizBirimFiyat"] = input.Rate == 0
                        ? line.Price : line.Price / input.Rate;
                    detail["DovizGenelTutar"] = input.Rate == 0
                        ? amount.Payable : amount.Payable / input.Rate;
                    detail["DovizKuru"] = input.Rate == 0 ? 1m : input.Rate;
                    detail["DovizTuru"] = input.Rate == 0
                        ? 1 : input.CurrencyId;
                    detail["DovizliNavlunTutari"] = 0m;
                    detail["DovizliSigortaTutari"] = 0m;
                }
                await Write("BelgeDetaylari", "ID", 0, detail, ct, true);
            }
            // A customer movement is written only for a valid receipt with neither ineffective
            // flag. For professional receipts a customer is also required.
            if (input.Status == 0 && !input.StockAndCustomerIneffective &&
                    !input.CustomerIneffective && (!context.Professional || input.CustomerId > 0))
            {
                // The movement starts fully open, with AcikTutar equal to the payable amount on
                // the Borc side for sales or the Alacak side otherwise. This is the state that
                // Deletable and later Saves require.
                var customerMove = new Dictionary<string, object?>
                {
                    ["Aciklama"] = input.Description, ["DovizTutar"] = totals.ForeignPayable,
                    ["BolumKodu"] = input.Department, ["CariId"] = input.CustomerId,
                    ["HareketBelgeId"] = id, ["HareketModul"] = 3,
                    ["SirketKodu"] = context.Bank.Company,
                    ["Turu"] = (short)(20 + context.DocumentType), ["Tutar"] = totals.Payable,
                    ["Tarih"] = input.Date, ["KayitTarihi"] = graph?.Header.GetValueOrDefault("EklemeZamani") ?? now,
                    ["No"] = input.Number.Trim(), ["DovizKuru"] = input.Rate,
                    ["DovizTuru"] = (short)input.CurrencyId,
                    ["PlasiyerId"] = graph?.Header.GetValueOrDefault("PlasiyerId"),
                    ["BelgeOzelKodu"] = input.SpecialCode, ["BelgeNo"] = input.Number.Trim(),
                    ["AmbarId"] = input.WarehouseId,
                    ["GirisCikisKodu"] = (short)(context.Sales ? -1 : 1),
                    ["Alacak"] = context.Sales ? 0m : totals.Payable,
                    ["Borc"] = context.Sales ? totals.Payable : 0m,
                    ["AcikTutar"] = totals.Payable,
                    ["GizliBelge"] = graph?.Header.GetValueOrDefault("GizliBelge"),
                    ["KaydedenKullanici"] = createdBy,
                    ["DegistirmeTarihi"] = now, ["DegistirenKullanici"] = userLabel,
                    ["Vade"] = input.DueDate.Date
                };
                // The movement takes the project of the first line.
                if (context.Professional)
                    customerMove["ProjeId"] = input.Lines[0].ProjectId > 0
                        ? input.Lines[0].ProjectId : null;
                int cariId = await Write("CariHareketleri", "ID", 0, customerMove, ct, true);
                // The payment row carries zero amounts. It links the receipt to its new movement
                // through CariHareketId, which Deletable exempts from the reference check.
                await Write("OdemeHareketleri", "ID", 0, new()
                {
                    ["BelgeId"] = id, ["CariId"] = input.CustomerId, ["DovizTuru"] = 1,
                    ["DovizTutari"] = 0m, ["IslemTarihi"] = input.Date,
                    ["SirketKodu"] = context.Bank.Company, ["Tutar"] = 0m,
                    ["Vade"] = input.DueDate.Date, ["OdemeId"] = 0, ["ModulNo"] = 3,
                    ["CariHareketId"] = cariId, ["KarsiIslemId"] = 0,
                    ["KarsiIslemCariHareketId"] = 0
                }, ct, true);
            }
            // Manual numbers and edits of existing receipts do not consume a number template.
            if (input.Id == 0 && input.NumberMode != "manual")
                await ErpNumbering.Consume(connection, tx, new(
                    context.Bank.Company, context.Bank.UserId, input.Department,
                    context.Electronic ? 16 : 3,
                    context.Electronic ? 12 : context.DocumentType), input.NumberMode,
                    input.NumberTemplateId, input.Number.Trim(), ct);
            await ErpBusinessLog.Write(connection, tx, timeout, context.Bank.Company,
                context.Bank.UserId, context.Bank.UserName, 3, 5, id,
                (context.Professional ? "Serbest meslek makbuzu " : "Müstahsil makbuzu ") +
                    (input.Id == 0 ? "eklendi" : "düzenlendi"), input.Id == 0, ct,
                deleted: false,
                previousHtml: graph is null ? null : RecordAuditHtml.Create(
                    "Makbuz düzenleme öncesi", graph.Header, graph.Lines,
                    context.Bank.Company, userLabel));
            verify();
            return new { id, number = input.Number, totals };
        }, ct);

    /// <summary>
    /// Recomputes totals and validates the lines without writing anything. Save, Calculate and
    /// AmountEdit all use it. The input's document type must match the context, each line's
    /// material must load in one query and pass Scoped, and its unit must resolve.
    /// </summary>
    private async Task<Prepared> Prepare(
        ProducerReceiptInput input, CancellationToken ct)
    {
        input = ProducerReceiptRules.NormalizeUnits(input);
        if (input.DocumentType != context.DocumentType)
            throw new ErpAccessDeniedException();
        var totals = context.Professional
            ? ProfessionalReceiptRules.Calculate(input, context.TotalScale)
            : ProducerReceiptRules.Calculate(input, context.TotalScale);
        // The distinct material ids are passed as one XML list parameter, so a single query loads
        // every line's material.
        var materials = await Rows("SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) " +
            "WHERE SirketKodu=@company AND Turu<>5 AND MalzemeId IN" +
            $"(SELECT value FROM {SqlXmlList.Rows("@ids")})", ct,
            ("@company", context.Bank.Company),
            ("@ids", SqlXmlList.Serialize(input.Lines.Select(l => l.MaterialId).Distinct())));
        if (context.Professional)
            foreach (var id in input.Lines.Select(l => l.ProjectId).Where(id => id > 0).Distinct())
                if ((await Rows("SELECT Id FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE " +
                        "Id=@id AND SirketKodu=@company AND Durumu=0", ct, ("@id", id), ("@company", context.Bank.Company))).Count != 1)
                    throw new ErpAccessDeniedException();
        decimal gw = 0, nw = 0, vol = 0;
        var units = new Dictionary<string, decimal>();
        foreach (var line in input.Lines)
        {
            // A material that is missing, of Turu 5, or of another company is reported as access
            // denied.
            var m = materials.SingleOrDefault(r => I(r, "MalzemeId") == line.MaterialId) ??
                throw new ErpAccessDeniedException();
            if (!Scoped(m)) throw new ErpAccessDeniedException();
            InvoiceUnits.Resolve(m, new(line.Id, line.MaterialId, line.Unit, line.Quantity,
                line.Price, line.VatRate, [], "", line.UnitSequence, line.UnitFactor));
            // Weights and volume are read from the chosen unit's columns. For example, sequence 2
            // reads Brm2BrutKg, so a quantity of 10 at 1.5 adds 15.
            gw += N(m, $"Brm{line.UnitSequence}BrutKg") * line.Quantity;
            nw += N(m, $"Brm{line.UnitSequence}NetKg") * line.Quantity;
            vol += N(m, $"Brm{line.UnitSequence}Hacim") * line.Quantity;
            // Quantities are summed per unit text. These sums are not rounded, while the weights
            // and volume are rounded by RoundTotal.
            units[line.Unit] = units.GetValueOrDefault(line.Unit) + line.Quantity;
        }
        return new(totals, RoundTotal(gw), RoundTotal(nw), RoundTotal(vol), units);
    }

    /// <summary>
    /// Returns calculated totals for the form without a transaction or any write.
    /// </summary>
    internal async Task<object> Calculate(ProducerReceiptInput input, CancellationToken ct)
    {
        var prepared = await Prepare(input, ct);
        var totals = prepared.Totals;
        return new
        {
            lines = totals.Lines,
            gross = totals.Gross,
            incomeTax = totals.IncomeTax,
            pasture = totals.Pasture,
            socialSecurity = totals.SocialSecurity,
            exchangeRegistration = totals.ExchangeRegistration,
            payable = totals.Payable,
            foreignPayable = totals.ForeignPayable,
            vat = totals.Vat,
            net = totals.Net,
            grossWeight = prepared.GrossWeight,
            netWeight = prepared.NetWeight,
            volume = prepared.Volume,
            unitTotals = prepared.UnitTotals
        };
    }

    /// <summary>
    /// Converts an edited amount on one line back into an input value. Prepare validates the whole
    /// document first. For producer receipts, the payable field becomes a unit price. Otherwise the
    /// matching rate is derived and fitted to the BelgeDetaylari column definition.
    /// </summary>
    internal async Task<object> AmountEdit(
        ProducerReceiptAmountEdit input, CancellationToken ct)
    {
        await Prepare(input.Document, ct);
        if (input.Index < 0 || input.Index >= input.Document.Lines.Length)
            throw new ArgumentException("Kesinti satırı geçersiz.");
        var line = input.Document.Lines[input.Index];
        if (!context.Professional && input.Field == "payable")
            return new
            {
                field = "BrmFiyati",
                value = ProducerReceiptRules.PriceFromPayable(
                    line, input.Value).ToString(CultureInfo.InvariantCulture)
            };
        decimal rate = context.Professional
            ? ProfessionalReceiptRules.RateFromAmount(
                line, input.Field, input.Value)
            : ProducerReceiptRules.RateFromAmount(
                line, input.Field, input.Value);
        var schema = await SqlRecordSchema.Read(
            connection, tx, "BelgeDetaylari", timeout, ct);
        rate = SqlErpDecimalConversion.Column(schema, input.Field, rate);
        return new
        {
            field = input.Field,
            value = rate.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Fetches prices for up to 1000 distinct positive material ids, each checked for existence and
    /// scope. The last-purchase mode divides the latest stock-in purchase line's Net plus reflected
    /// costs, minus reflected income, by its base quantity. For example, (1000 + 100 - 50) / 10
    /// gives 105. No purchase, or a zero base quantity, gives 0.
    /// </summary>
    internal async Task<object> Prices(
        ProducerReceiptPriceRequest input, CancellationToken ct)
    {
        verify();
        if (input.MaterialIds is not { Length: >= 1 and <= 1000 } ||
                input.MaterialIds.Any(id => id <= 0) ||
                input.Mode is not ("sales" or "purchases" or "last-purchase"))
            throw new ArgumentException("Toplu fiyat isteği geçersiz.");
        int priceScale = await ErpPricePrecision.Read(
            connection, "BelgeDetaylari", ct, null);
        var pricing = new ErpPricingService(
            connection, context.Bank.Company, timeout);
        var prices = new Dictionary<int, string>();
        foreach (int id in input.MaterialIds.Distinct())
        {
            var rows = await Rows("SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) " +
                "WHERE MalzemeId=@id AND SirketKodu=@company AND Turu<>5", ct,
                ("@id", id), ("@company", context.Bank.Company));
            if (rows.SingleOrDefault() is not { } row)
                throw new ErpAccessDeniedException();
            if (!Scoped(row))
                throw new ErpAccessDeniedException();
            decimal price;
            if (input.Mode == "last-purchase")
            {
                var purchase = await Rows("SELECT TOP(1) CASE WHEN " +
                    "ISNULL(AnaMiktari,0)=0 THEN 0 ELSE (ISNULL(Net,0)+" +
                    "ISNULL(YansiyanAntrepoMasraflariNet,0)+" +
                    "ISNULL(YansiyanGiderlerNet,0)+" +
                    "ISNULL(YansiyanDisTicaretMasraflari,0)-" +
                    "ISNULL(YansiyanFiyatFarkiHizmetBedeliGelirleri,0))/" +
                    "AnaMiktari END Price FROM dbo.BelgeDetaylari " +
                    "WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id " +
                    "AND GirisCikisKodu=1 AND Turu=1 ORDER BY Tarih DESC,ID DESC",
                    ct, ("@company", context.Bank.Company),
                    ("@id", id));
                price = purchase.Count == 0 ? 0m : N(purchase[0], "Price");
            }
            else price = (await pricing.Quote(
                row, null, context.Company, input.Mode, input.Date, 1,
                priceScale, ct)).Price;
            prices[id] = price.ToString(CultureInfo.InvariantCulture);
        }
        verify();
        return new { prices };
    }

    /// <summary>
    /// The loaded receipt graph that Version serializes. Its property order and the ORDER BY
    /// clauses in Read fix the JSON, and so the hash.
    /// </summary>
    private sealed record Graph(
        Dictionary<string, object> Header,
        List<Dictionary<string, object>> Lines,
        List<Dictionary<string, object>> Movements,
        List<Dictionary<string, object>> Payments);

    /// <summary>
    /// Output of Prepare: calculated amounts, the rounded weights and volume, and the unrounded
    /// quantity totals per unit.
    /// </summary>
    private sealed record Prepared(
        ProducerReceiptAmounts Totals, decimal GrossWeight, decimal NetWeight,
        decimal Volume,
        IReadOnlyDictionary<string, decimal> UnitTotals);
}
