/*
 * Loads and saves bank definition rows and bank account rows, always filtered to the context
 * company, with the definitions flag choosing the table and field list throughout. Open reads one
 * row, taking update locks when it runs inside a transaction, and CheckSession compares the
 * caller's scope and version with that row. Save converts and checks the submitted values, then in
 * one serializable transaction reloads the old row and checks for duplicate codes. For accounts it
 * also checks the referenced bank, currency, department and accounting codes and stamps audit
 * fields. It then validates against the table schema, writes, logs and commits.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The timeout is passed to every query the store runs.
/// </summary>
sealed class BankCardStore(SqlConnection connection, BankContext context, int timeout) {
    /// <summary>
    /// Save requires input keys to be exactly this set; the account projection below adds
    /// department and audit columns that only the server fills.
    /// </summary>
    internal static readonly string[] DefinitionFields = ["Kodu", "Adi", "Aktif", "WebSite", "EntegrasyonId"];
    internal static readonly string[] AccountFields = ["HesapKodu", "HesapAdi", "BankaId", "HesapTuru", "Iban", "Sube", "SubeKodu",
        "HesapNo", "DovizTuru", "KrediLimiti", "TeminatTutari", "Il", "Ilce", "Aktif", "OzelKodu", "YetkiKodu",
        "EntegrasyonId", "MuhasebeKoduNakit", "MuhasebeKoduCek", "MuhasebeKoduSenet", "MuhasebeKoduVisa", "MuhasebeKoduKredi",
        "MuhasebeKoduKesilenCek", "MuhasebeKoduMasraf", "MuhasebeNazimHesap"];

    internal static string Table(bool definitions) => definitions ? "Bankalar" : "BankaHesaplari";

    /// <summary>
    /// Projection(true) gives "ID, SirketKodu,Kodu,Adi,Aktif,WebSite,EntegrasyonId".
    /// </summary>
    internal static string Projection(bool definitions) => "ID, SirketKodu," + string.Join(',',
        definitions ? DefinitionFields
            : [.. AccountFields, "BolumKodu", "EkleyenKullaniciAdiSoyadi", "EkleyenKullaniciId", "EklemeZamani",
                "DuzeltenKullaniciAdiSoyadi", "DuzeltenKullaniciId", "DuzeltmeZamani"]);

    /// <summary>
    /// A missing key converts to an empty string, so a row with no YetkiKodu is open to everyone;
    /// the indexer in the last test is reached only when the key holds text.
    /// </summary>
    internal bool CanAccess(Dictionary<string, object> row) => context.Access.Unrestricted
        || string.IsNullOrEmpty(Convert.ToString(row.GetValueOrDefault("YetkiKodu")))
        || context.Access.Codes.Contains(Convert.ToString(row["YetkiKodu"])!);

    internal Task<List<Dictionary<string, object>>> Rows(string sql, SqlTransaction? transaction, CancellationToken ct, params (string, object?)[] args)
        => SqlRowReader.Read(connection, transaction, sql, timeout, ct, args);

    /// <summary>
    /// Id 0 returns an empty dictionary for a new card. A row that is missing or belongs to another
    /// company throws the same access error as a forbidden row. Inside a transaction,
    /// UPDLOCK,HOLDLOCK keeps the row locked until commit.
    /// </summary>
    internal async Task<Dictionary<string, object>> Open(bool definitions, int id, SqlTransaction? transaction, CancellationToken ct) {
        if (id < 0) throw new ArgumentException("Banka seçimi geçersiz.");
        if (id == 0) return [];
        string sql = $"SELECT {Projection(definitions)} FROM dbo.{Table(definitions)} {(transaction == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE ID=@id AND SirketKodu=@company";
        var row = (await Rows(sql, transaction, ct, ("@id", id), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!definitions && !CanAccess(row)) throw new ErpAccessDeniedException();
        return row;
    }

    internal void CheckSession(BankCardSave input, Dictionary<string, object> old) {
        // The scope must match "UserId:Company:CompanyId" from when the card was opened, so a
        // changed login or company gets 409.
        if (input.Scope != $"{context.UserId}:{context.Company}:{context.CompanyId}") throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Kaydı yeniden açın.", 409);
        // For a new card, old is the empty dictionary returned by Open.
        if (input.Version != CashCardStore.Version(old)) throw new CardRuleException("Kayıt başka bir kullanıcı tarafından değiştirildi. Yeniden açın.", 409);
    }

    /// <summary>
    /// verifySource runs once before any work and again just before commit, so a failure at either
    /// point stops the save.
    /// </summary>
    internal async Task<int> Save(bool definitions, BankCardSave input, string department, CancellationToken ct, Action? verifySource = null) {
        verifySource?.Invoke();
        var fields = definitions ? DefinitionFields : AccountFields;
        // Dictionary keys are distinct, so an equal count plus no foreign keys means every
        // required field is present.
        if (input.Values == null || input.Values.Count != fields.Length || input.Values.Keys.Except(fields).Any()) throw new ArgumentException("Banka kartı alanları geçersiz veya eksik.");
        var values = new Dictionary<string, object?>();
        foreach (var pair in input.Values) {
            string text = pair.Value ?? "";
            if (text.Length > 4000) throw new ArgumentException("Alan çok uzun: " + pair.Key);
            if (pair.Key == "Aktif") {
                if (!bool.TryParse(text, out var active)) throw new ArgumentException("Aktiflik geçersiz.");
                values[pair.Key] = active;
            } else if (pair.Key is "BankaId" or "DovizTuru" or "HesapTuru") {
                // BankaId and DovizTuru must be at least 1, HesapTuru may be 0 up to
                // AccountTypes.Length-1, and DovizTuru is capped at 32767; "0" passes for
                // HesapTuru but fails for BankaId.
                if (!int.TryParse(text, out var selectedId) || selectedId < 0
                    || (pair.Key != "HesapTuru" && selectedId == 0) || (pair.Key == "HesapTuru" && selectedId >= BankRules.AccountTypes.Length)
                    || (pair.Key == "DovizTuru" && selectedId > 32767)) throw new ArgumentException("Seçim geçersiz: " + pair.Key);
                values[pair.Key] = selectedId;
            } else if (pair.Key is "KrediLimiti" or "TeminatTutari") {
                // Only a sign and a decimal point are allowed: "-1500.25" parses, while "1,500.25"
                // fails.
                if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount))
                    throw new ArgumentException("Tutar geçersiz: " + pair.Key);
                values[pair.Key] = amount;
            } else values[pair.Key] = text;
        }
        string code = definitions ? "Kodu" : "HesapKodu";
        if (string.IsNullOrWhiteSpace(Convert.ToString(values[code]))) throw new ArgumentException("Banka kodu boş olamaz.");
        DbTransaction tx = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)tx;
        try {
            var old = await Open(definitions, input.Id, t, ct);
            CheckSession(input, old);
            // The range lock keeps the code reserved so another transaction cannot insert the same
            // code before this one commits.
            var duplicate = await Rows($"SELECT ID FROM dbo.{Table(definitions)} WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{code}]=@code AND ID<>@id",
                t, ct, ("@company", context.Company), ("@code", values[code]), ("@id", input.Id));
            if (duplicate.Count > 0) throw new CardRuleException("Bu kod başka bir kartta kullanılıyor.", 409);
            if (!definitions) {
                // The new values are checked too, so a user cannot set a YetkiKodu outside their
                // own codes.
                if (!CanAccess(values)) throw new ErpAccessDeniedException();
                var banks = await Rows("SELECT ID FROM dbo.Bankalar WITH(HOLDLOCK) WHERE SirketKodu=@company AND ID=@id", t, ct,
                    ("@company", context.Company), ("@id", values["BankaId"]));
                if (banks.Count != 1) throw new ArgumentException("Şirkete ait banka seçin.");
                // The currency is looked up without a company filter.
                var currency = await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id", t, ct, ("@id", values["DovizTuru"]));
                if (currency.Count != 1) throw new ArgumentException("Geçerli bir döviz seçin.");
                var dep = await Rows("SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@code", t, ct,
                    ("@company", context.Company), ("@code", department));
                if (dep.Count != 1 || (!context.Access.Unrestricted && !context.Access.Departments.Contains(department))) throw new ErpAccessDeniedException();
                foreach (var pair in values.Where(p => p.Key.StartsWith("Muhasebe") && !string.IsNullOrWhiteSpace(Convert.ToString(p.Value)))) {
                    // The query fetches every code that starts with the value, so the check below
                    // can see any child codes.
                    var accounts = await Rows("SELECT Kod FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND LEFT(Kod,LEN(@code))=@code", t, ct,
                        ("@company", context.Company), ("@code", pair.Value));
                    string account = Convert.ToString(pair.Value)!;
                    // The value must exist and be a leaf. For "120", a code "120.01" rejects it
                    // because '.' follows the prefix, but "1200" does not, because '0' is not a
                    // separator.
                    if (!accounts.Any(r => Convert.ToString(r["Kod"]) == account)
                        || accounts.Any(r => Convert.ToString(r["Kod"])!.Length > account.Length && ".,- ()*_".Contains(Convert.ToString(r["Kod"])![account.Length])))
                        throw new ArgumentException("Geçerli bir alt muhasebe hesabı seçin: " + pair.Key);
                }
                values["BolumKodu"] = department;
                // New cards get insert stamps and edits get update stamps; the other pair is left
                // out of values.
                values[input.Id == 0 ? "EklemeZamani" : "DuzeltmeZamani"] = DateTime.Now;
                values[input.Id == 0 ? "EkleyenKullaniciId" : "DuzeltenKullaniciId"] = context.UserId;
                values[input.Id == 0 ? "EkleyenKullaniciAdiSoyadi" : "DuzeltenKullaniciAdiSoyadi"] = context.UserName + " · Web App";
            }
            // SirketKodu is set after all checks, so submitted values can never supply it.
            values["SirketKodu"] = context.Company;
            // The flag tells the schema check whether this is an insert.
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, t, Table(definitions), timeout, ct), values, input.Id == 0);
            int id = await SqlRecordWriter.Write(connection, t, Table(definitions), "ID", input.Id, values, timeout, ct);
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 7, 0, id,
                definitions ? "Banka tanımı" : "Banka hesabı", input.Id == 0, ct);
            // If this throws, the commit is skipped and the finally block disposes the uncommitted
            // transaction, which rolls back every write.
            verifySource?.Invoke();
            await ((DbTransaction)t).CommitAsync(ct);
            return id;
        } finally {
            t?.Dispose();
        }
    }
}
