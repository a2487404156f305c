/*
 * Runs a price, discount, due-date and risk control on one order inside a single serializable
 * transaction and keeps the order's warning rows in step with the result. ControlOrder gets the
 * order header through the caller's authorize callback, locks the lines and existing warnings, and
 * returns early when the order is not open for control or was already controlled. Otherwise it
 * builds warnings from customer debt and risk plus per-line checks, matches them against the
 * stored rows, writes the unapproved details to the header and logs the run. The returned count
 * and CurrentWarnings both reflect unapproved warnings after the run.
 */
namespace BrivoVel.Server;

using Contracts;
using BrivoVel.Application;
using ExcelDataReader;
using ImageMagick;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Session;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using System.Xml.Serialization;
using System.Xml.XPath;

sealed class OrderControlStore(SqlConnection connection, string company, int timeout, CustomerAccess access, int module = 2, int program = 1, Func<SqlCommand, string> customerScope = null)
{
    SqlConnection db = connection;
    string companyCode = company;
    int commandTimeout = timeout;
    CustomerAccess customerAccess = access;
    int moduleId = module;
    int programId = program;
    Func<SqlCommand, string> customerFilter = customerScope;
    /// <summary>
    /// Empty until ControlOrder runs; it is set first to the stored rows, and after a full control
    /// to the rows read back once reconciliation is done.
    /// </summary>
    internal IReadOnlyList<Dictionary<string, object>> CurrentWarnings { get; private set; } = [];

    Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction t, CancellationToken ct, params (string Name, object Value)[] args) => SqlRowReader.Read(db, t, sql, commandTimeout, ct, args);
    /// <summary>
    /// The access filter comes from customerFilter when given, else from SqlAccessScope with alias
    /// "c". A customer outside that scope and a missing customer both raise
    /// ErpAccessDeniedException.
    /// </summary>
    async Task<Dictionary<string, object?>> Customer(SqlTransaction t, int id, CancellationToken ct)
    { using var command = new SqlCommand { Connection = db, Transaction = t, CommandTimeout = commandTimeout }; var scope = customerFilter?.Invoke(command) ?? SqlAccessScope.Customer(command, customerAccess, "c"); command.CommandText = "SELECT c.* FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.CariId=@id AND c.SirketKodu=@company AND " + scope; command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@company", companyCode); return (await SqlRowReader.Read(command, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException(); }
    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps these rows locked until the transaction ends, so no other run
    /// can change them while they are reconciled.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Warnings(int id, SqlTransaction t, CancellationToken ct) => Rows("SELECT * FROM dbo.SiparisUyarilari WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id ORDER BY Id", t, ct, ("@id", id));
    /// <summary>
    /// Joins the non-blank details with " | ", e.g. "A", " ", "B" gives "A | B". Text over 500
    /// characters is cut to 497 plus "...", exactly 500.
    /// </summary>
    internal static string WarningSummary(IEnumerable<string> details)
    {
        var value = string.Join(" | ", details.Where(detail => !string.IsNullOrWhiteSpace(detail)));
        return value.Length <= 500 ? value : value[..497] + "...";
    }
    Task Log(SqlTransaction t, int user, string name, int id, string text, bool added, CancellationToken ct)
        => ErpBusinessLog.Write(db, t, commandTimeout, companyCode, user, name, moduleId, programId, id, text, added, ct);
    internal async Task<int> ControlOrder(int id, Dictionary<string, object?> options, int user, string name, CancellationToken ct, Func<SqlTransaction, Task<Dictionary<string, object?>>> authorize, Func<Task> reauthorize = null, bool skipApproved = false)
    {
        // If an exception leaves the transaction uncommitted, disposing it rolls back all warning
        // and header writes.
        using var t = (SqlTransaction)(await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct));
        // The header from authorize must match this id and company and have Turu 2, or the whole
        // control is refused.
        var h = await authorize(t);
        if (MobileOrderValues.Integer(h, "SiparisId") != id || MobileOrderValues.Text(h, "SirketKodu") != companyCode || MobileOrderValues.Integer(h, "Turu") != 2)
            throw new ErpAccessDeniedException();
        var lines = await Rows("SELECT * FROM dbo.SiparisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id ORDER BY ID", t, ct, ("@id", id));
        var old = await Warnings(id, t, ct);
        CurrentWarnings = old;
        // A line with another non-empty company code, or a non-null Turu other than 2, rejects the
        // whole order.
        if (lines.Any(l => { var c = MobileOrderValues.Text(l, "SirketKodu"); return ((!string.IsNullOrEmpty(c)) && c != companyCode) || (l.GetValueOrDefault("Turu") is not null and not System.DBNull && MobileOrderValues.Integer(l, "Turu") != 2); }))
            throw new ErpAccessDeniedException();
        // A non-zero Durumu always skips. With Durumu 0, the order is skipped only when
        // skipApproved is set and Onaylandi is true.
        bool skip = MobileOrderValues.Integer(h, "Durumu") == 0 ? (skipApproved && h.GetValueOrDefault("Onaylandi") is true) : true;
        // A null or non-zero GerceklesmeDurumu, or any realized quantity on a line, also ends the
        // run with 0 and no warning changes.
        if (skip || h.GetValueOrDefault("GerceklesmeDurumu") is null or System.DBNull || MobileOrderValues.Integer(h, "GerceklesmeDurumu") != 0 || lines.Any(l => MobileOrderValues.Number(l, "GerceklesenMiktar") > 0 || MobileOrderValues.Number(l, "GerceklesenAnaMiktar") > 0))
        { if (reauthorize is not null) await reauthorize(); await t.CommitAsync(ct); return 0; }
        // An order that was already controlled is not re-checked when it has warnings or a blank
        // block text. A controlled order with no warnings but a leftover block text falls through
        // to a full control.
        if (h.GetValueOrDefault("SiparisKontroluYapildi") is true && (old.Count > 0 || string.IsNullOrWhiteSpace(MobileOrderValues.Text(h, "SonSiparisSevkEngeli"))))
        {
            var message = WarningSummary(old.Where(w => w.GetValueOrDefault("UyariOnaylandi") is not true).Select(w => MobileOrderValues.Text(w, "UyariDetay")));
            if (MobileOrderValues.Text(h, "SonSiparisSevkEngeli") != message)
            {
                // An empty summary is stored as NULL, not an empty string.
                await Rows("UPDATE dbo.Siparisler SET SonSiparisSevkEngeli=@message WHERE SiparisId=@id", t, ct, ("@message", message.Length == 0 ? null : message), ("@id", id));
                await Log(t, user, name, id, "Sipariş uyarıları sevk engeliyle eşitlendi", false, ct);
            }
            if (reauthorize is not null) await reauthorize();
            await t.CommitAsync(ct);
            return old.Count(w => w.GetValueOrDefault("UyariOnaylandi") is not true);
        }
        Dictionary<string, object?> customer = null;
        var warnings = new List<MobileOrderWarning>();
        var customerId = MobileOrderValues.Integer(h, "CariId");
        // Without a customer id, customer stays null and pricing and conditions are read without
        // one.
        if (customerId > 0)
        {
            customer = await Customer(t, customerId, ct);
            // Only movements with a non-zero GirisCikisKodu count, in date-then-ID order, and
            // their age is measured against today.
            var movements = await Rows("SELECT ID,Tarih,Vade,Borc,Alacak FROM dbo.CariHareketleri WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company AND GirisCikisKodu IS NOT NULL AND GirisCikisKodu<>0 ORDER BY Tarih,ID", t, ct, ("@id", h["CariId"]), ("@company", companyCode));
            var age = MobileOrderControlRules.Debt(movements.Select(y => new MobileControlMovement(MobileOrderValues.Integer(y, "ID"), y.GetValueOrDefault("Tarih") as DateTime?, y.GetValueOrDefault("Vade") as DateTime?, MobileOrderValues.Number(y, "Borc"), MobileOrderValues.Number(y, "Alacak"))), DateTime.Today);
            // The risk figure is read only when the customer has a positive risk limit. Otherwise
            // it is 0.
            var risk = MobileOrderValues.Number(customer, "Risklimit") > 0 ? await CustomerRiskReader.OrderControl(db, t, companyCode, MobileOrderValues.Integer(customer, "CariId"), commandTimeout, ct) : 0m;
            warnings.AddRange(MobileOrderControlRules.Customer(age, customer.GetValueOrDefault("IslemTarihiKilitlenecek") is true, MobileOrderValues.Integer(customer, "IslemTarihiKilitGunSayisi"), customer.GetValueOrDefault("VadeTarihiKilitlenecek") is true, MobileOrderValues.Integer(customer, "VadeTarihiGunSayisi"), options.GetValueOrDefault("SiparisIslemTarihiGecKontrolu") is true, options.GetValueOrDefault("SiparisVadeTarihiGecKontrolu") is true, MobileOrderValues.Integer(options, "SiparisIslemTarihiGecGunSayisi"), MobileOrderValues.Number(customer, "Risklimit"), risk));
        }
        var conditions = new ErpOrderConditions(db, companyCode, commandTimeout, t);
        var pricing = new ErpPricingService(db, companyCode, commandTimeout);
        foreach (var l in lines)
        {
            // Lines with no material, or whose material is not found for this company, are
            // skipped. A material outside the caller's access scope refuses the whole order.
            if (MobileOrderValues.Integer(l, "MalzemeId") <= 0) continue;
            var mm = (await Rows("SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", t, ct, ("@id", l["MalzemeId"]), ("@company", companyCode))).SingleOrDefault();
            if (mm is null) continue;
            if (!MaterialCardRules.InScope(customerAccess.Unrestricted, customerAccess.Codes, customerAccess.Departments, MobileOrderValues.Text(mm, "YetkiKodu"), MobileOrderValues.Text(mm, "BolumKodu"))) throw new ErpAccessDeniedException();
            // The date falls back from the line to the header to today, with the time part
            // dropped.
            var date = ((l.GetValueOrDefault("Tarih") as DateTime?) ?? (h.GetValueOrDefault("Tarih") as DateTime?) ?? DateTime.Today).Date;
            var price = await pricing.OrderControlQuote(mm, customer, options, date, MobileOrderValues.Integer(l, "VaryantMalzemeTabloId"), t, ct);
            // Conditions are read twice: once for this customer and once with no customer. Both
            // are passed to the line rules.
            var condition = await conditions.Read("sales", date, mm, customer, ct);
            var supplier = await conditions.Read("sales", date, mm, null, ct);
            // A missing or non-positive multiplier counts as 1. E.g. a quote of 10 with BrmCarpani
            // 12 is compared as 120 against the line's price, which is DovizBirimFiyat or else
            // BrmFiyati.
            var unit = MobileOrderValues.Number(l, "BrmCarpani"); if (unit <= 0) unit = 1;
            var original = MobileOrderValues.Number(l, "DovizBirimFiyat"); if (original <= 0) original = MobileOrderValues.Number(l, "BrmFiyati");
            var lineName = (MobileOrderValues.Text(mm, "Kodu") + " " + MobileOrderValues.Text(mm, "Adi")).Trim(); if (lineName.Length == 0) lineName = "Kalem " + l["ID"];
            warnings.AddRange(MobileOrderControlRules.Line(MobileOrderValues.Integer(l, "ID"), lineName, original, price.Price * unit, price.Source, Enumerable.Range(1, 6).Select(i => MobileOrderValues.Number(l, "Isk" + i)).ToArray(), condition, supplier, customerId));
        }
        // One timestamp is shared by every written warning and the header's control time.
        var used = new HashSet<int>(); var now = DateTime.Now;
        foreach (var w in warnings)
        {
            // Each stored row can match only one new warning, by code and line id; a warning with
            // no line compares as 0.
            var previous = old.FirstOrDefault(o => !used.Contains(MobileOrderValues.Integer(o, "Id")) && MobileOrderValues.Text(o, "UyariKodu") == w.Code && MobileOrderValues.Integer(o, "SiparisDetayId") == w.Line.GetValueOrDefault());
            // A match with the same detail is left untouched, keeping its approval. A match with a
            // changed detail is rewritten below.
            if (previous is not null) { used.Add(MobileOrderValues.Integer(previous, "Id")); if (MobileOrderValues.Text(previous, "UyariDetay") == w.Detail) continue; }
            var values = new Dictionary<string, object> { ["SiparisId"] = id, ["SiparisDetayId"] = w.Line, ["UyariKodu"] = w.Code, ["UyariBaslik"] = w.Title, ["UyariDetay"] = w.Detail, ["UyariTarihi"] = now, ["UyariOnaylandi"] = false };
            // A rewritten warning loses its earlier approval, so it counts as unapproved again.
            if (previous is not null) { values["UyariOnaylayan"] = null; values["UyariOnayZamani"] = null; }
            var meta = await SqlRecordSchema.Read(db, t, "SiparisUyarilari", commandTimeout, ct);
            // The last argument is true for inserts, i.e. when no stored row matched.
            SqlRecordSchema.Validate(meta, values, previous is null);
            // Id 0 inserts a new row; otherwise the matched row is updated.
            await SqlRecordWriter.Write(db, t, "SiparisUyarilari", "Id", previous is null ? 0 : MobileOrderValues.Integer(previous, "Id"), values, commandTimeout, ct);
        }
        // Stored warnings that no new warning matched are no longer produced, so they are deleted.
        foreach (var o in old.Where(o => !used.Contains(MobileOrderValues.Integer(o, "Id"))))
            await Rows("DELETE dbo.SiparisUyarilari WHERE Id=@id AND SiparisId=@order", t, ct, ("@id", o["Id"]), ("@order", id));
        // Read back so kept approvals and new rows both appear in the summary and the count.
        var current = await Warnings(id, t, ct); CurrentWarnings = current;
        var summary = WarningSummary(current.Where(w => w.GetValueOrDefault("UyariOnaylandi") is not true).Select(w => MobileOrderValues.Text(w, "UyariDetay")));
        await Rows("UPDATE dbo.Siparisler SET SiparisKontroluYapildi=1,SiparisKontrolZamani=@now,SonSiparisSevkEngeli=@message WHERE SiparisId=@id", t, ct, ("@id", id), ("@now", now), ("@message", summary.Length == 0 ? null : summary));
        await Log(t, user, name, id, "Sipariş fiyat/iskonto/vade/risk kontrolü yapıldı", false, ct);
        // Every successful path calls reauthorize just before commit, while the locks are still
        // held.
        if (reauthorize is not null) await reauthorize();
        await t.CommitAsync(ct);
        return current.Count(w => w.GetValueOrDefault("UyariOnaylandi") is not true);
    }
}
