/*
 * Loads, shows and saves CRM opportunity records from dbo.CrmFirsatlar. Access is checked through
 * the linked customer or meeting, not through the opportunity row itself. Open reads the row, then
 * re-reads its customer (with company and access filters) or its meeting, so a row the caller may
 * not see surfaces as ErpAccessDeniedException. Card and Save share that path. Save runs it inside
 * one serializable transaction with update locks, then validates, writes and logs before
 * committing. Attachment, MapAddress and MeetingChoices reuse the same customer and meeting
 * lookups for read-only helpers.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CrmOpportunityStore
{
    private SqlConnection _connection;
    private string _company;
    private int _timeout;
    private CustomerAccess _access;

    public CrmOpportunityStore(SqlConnection connection, string company, int timeout, CustomerAccess access)
    {
        _connection = connection;
        _company = company;
        _timeout = timeout;
        _access = access;
    }

    /// <summary>
    /// Builds a new CrmLocalStore on each access, sharing this store's connection, company, timeout
    /// and access; nothing is cached between calls.
    /// </summary>
    private CrmLocalStore Meetings => new(_connection, _company, _timeout, _access);

    /// <summary>
    /// Reads one customer limited to the current company and the access scope. An absent row,
    /// whether missing or filtered out, throws ErpAccessDeniedException, and SingleOrDefault throws
    /// if more than one row matches.
    /// </summary>
    private async Task<Dictionary<string, object?>> Customer(int id, SqlTransaction? tx, CancellationToken ct)
    {
        using var q = new SqlCommand { Connection = _connection, Transaction = tx, CommandTimeout = _timeout };
        string scope = SqlAccessScope.Customer(q, _access, "c");
        // Lock hints are added only inside a transaction, so Save holds the customer row until
        // commit while Card and other reads take no update locks. The scope fragment is built
        // against alias c on the same command.
        q.CommandText = "SELECT c.CariId,c.Kodu,c.Adi,c.Adres,c.Il,c.Ilce FROM dbo.Cariler c " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ")
            + "WHERE c.CariId=@id AND c.SirketKodu=@company AND " + scope;
        q.Parameters.AddWithValue("@id", id);
        q.Parameters.AddWithValue("@company", _company);
        return (await SqlRowReader.Read(q, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    internal async Task DemandParent(string origin, int parent, SqlTransaction? tx, CancellationToken ct)
    {
        // Only a meeting origin is checked; any other origin passes without a lookup. The result
        // is discarded, so the call matters only for its checks and exceptions.
        if (origin == "meeting") await Meetings.Open("meetings", parent, tx, ct);
    }

    /// <summary>
    /// The opportunity query has no company or access filter; access is enforced through the linked
    /// record. A positive CariHesapId checks the customer, otherwise the meeting in
    /// PotansiyelMusteriId is opened.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Open(int id, SqlTransaction? tx, CancellationToken ct)
    {
        var rows = await Meetings.Rows(
            tx,
            "SELECT * FROM dbo.CrmFirsatlar " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE Id=@id",
            ct,
            ("@id", id));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Convert.ToInt32 turns a missing or NULL CariHesapId into 0, which falls through to the
        // meeting branch.
        if (Convert.ToInt32(row.GetValueOrDefault("CariHesapId")) > 0)
            await Customer(Convert.ToInt32(row["CariHesapId"]), tx, ct);
        else
        {
            var meeting = await Meetings.Open(
                "meetings",
                Convert.ToInt32(row.GetValueOrDefault("PotansiyelMusteriId")),
                tx,
                ct);
            // Copies the meeting's _companyVersion into the returned row when present, so callers
            // see it alongside the opportunity columns.
            if (meeting.TryGetValue("_companyVersion", out object? version))
                row["_companyVersion"] = version;
        }
        return row;
    }

    /// <summary>
    /// Id 0 yields a blank card for a new opportunity; the parent is checked first either way.
    /// </summary>
    internal async Task<object> Card(int id, string origin, int parent, CancellationToken ct)
    {
        CrmOpportunity.Context(origin, parent, id);
        await DemandParent(origin, parent, null, ct);
        var row = id == 0 ? new() : await Open(id, null, ct);
        int customer = Convert.ToInt32(row.GetValueOrDefault("CariHesapId"));
        int meeting = Convert.ToInt32(row.GetValueOrDefault("PotansiyelMusteriId"));
        // A new opportunity opened from meeting 7 starts linked to meeting 7.
        if (id == 0 && origin == "meeting") meeting = parent;
        // At most one label is loaded: the customer's Adi when a customer is set, otherwise the
        // meeting's CariAdi when a meeting is set.
        string? customerLabel = customer > 0 ? Convert.ToString((await Customer(customer, null, ct))["Adi"]) : "";
        string? meetingLabel = customer <= 0 && meeting > 0
            ? Convert.ToString((await Meetings.Open("meetings", meeting, null, ct)).GetValueOrDefault("CariAdi"))
            : "";
        // Customer wins over meeting, and with neither set link defaults to customer with both ids
        // 0. For customer 0 and meeting 5, link is meeting and meetingId is 5. targetRevenue uses
        // the invariant culture and is 0 when null; file is the attachment's byte count, not its
        // content.
        return new
        {
            id,
            title = id <= 0
                ? "CRM Fırsat"
                : "CRM Fırsat — " + (row.GetValueOrDefault("FırsatKonusu") ?? (object)id),
            version = CardRecordValues.Version(row),
            link = customer > 0 ? "customer" : meeting > 0 ? "meeting" : "customer",
            customerId = customer > 0 ? customer : 0,
            meetingId = customer > 0 ? 0 : Math.Max(0, meeting),
            customerName = customerLabel,
            meetingName = meetingLabel,
            subject = Convert.ToString(row.GetValueOrDefault("FırsatKonusu")) ?? "",
            details = Convert.ToString(row.GetValueOrDefault("Detay")) ?? "",
            targetRevenue = Convert.ToString(
                row.GetValueOrDefault("HedefCiro") ?? 0,
                System.Globalization.CultureInfo.InvariantCulture),
            lat = row.GetValueOrDefault("KonumLat"),
            lon = row.GetValueOrDefault("KonumLan"),
            file = (row.GetValueOrDefault("Ek") as byte[])?.Length ?? 0
        };
    }

    /// <summary>
    /// Everything from the parent check to the log entry runs in one serializable transaction. Any
    /// exception skips the commit, and disposing the uncommitted transaction rolls it back.
    /// </summary>
    internal async Task<int> Save(CrmOpportunitySave input, int user, string name, CancellationToken ct)
    {
        CrmOpportunity.Context(input.Origin, input.Parent, input.Id);
        var tx = (SqlTransaction)await _connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);
        Dictionary<string, object?> values;
        string? label;
        try
        {
            await DemandParent(input.Origin, input.Parent, tx, ct);
            // Reading the existing row inside the transaction takes update locks on it and on its
            // linked customer until commit.
            var row = input.Id == 0 ? new() : await Open(input.Id, tx, ct);
            CrmLocalStore.Check(row, input.Version);
            // The stored attachment bytes are passed to Parse alongside the input.
            values = CrmOpportunity.Parse(input, row.GetValueOrDefault("Ek") as byte[]);
            // The link target is loaded inside the transaction, so an unreachable customer or
            // meeting aborts the save before any write.
            var linked = input.Link == "customer"
                ? await Customer(input.CustomerId, tx, ct)
                : await Meetings.Open("meetings", input.MeetingId, tx, ct);
            label = Convert.ToString(linked.GetValueOrDefault(input.Link == "customer" ? "Adi" : "CariAdi"));
            // Schema validation is told whether this is an insert.
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection, tx, "CrmFirsatlar", _timeout, ct), values, input.Id == 0);
            // Write returns the record id, which the log entry uses instead of input.Id, since
            // that is 0 for new records.
            int id = await SqlRecordWriter.Write(_connection, tx, "CrmFirsatlar", "Id", input.Id, values, _timeout, ct);
            await ErpBusinessLog.Write(
                _connection,
                tx,
                _timeout,
                _company,
                user,
                name,
                26,
                1,
                id,
                input.Id == 0 ? "CRM Fırsat Eklendi" : "CRM Fırsat Güncellendi",
                input.Id == 0,
                ct,
                false,
                null,
                ErpBusinessLog.Fields(
                    ("Konu", values["FırsatKonusu"]),
                    ("Bağlantı", label),
                    ("Hedef Ciro", values["HedefCiro"]),
                    ("Kayıt ID", id)));
            // Commit is the last step; the id is returned only after it succeeds.
            await tx.CommitAsync(ct);
            return id;
        }
        finally
        {
            tx?.Dispose();
        }
    }

    internal async Task<byte[]> Attachment(int id, string version, CancellationToken ct)
    {
        var row = await Open(id, null, ct);
        CrmLocalStore.Check(row, version);
        // A row without attachment bytes gives an empty array rather than null.
        return row.GetValueOrDefault("Ek") as byte[] ?? [];
    }

    internal async Task<string> MapAddress(string link, int id, CancellationToken ct)
    {
        // Any link other than customer or meeting is rejected with ArgumentException.
        var row = link switch
        {
            "customer" => await Customer(id, null, ct),
            "meeting" => await Meetings.Open("meetings", id, null, ct),
            _ => throw new ArgumentException("Bağlantı türü geçersiz.")
        };
        // Missing address parts become empty strings before formatting.
        return CustomerMapRules.Address(
            Convert.ToString(row.GetValueOrDefault("Adres")) ?? "",
            Convert.ToString(row.GetValueOrDefault("Il")) ?? "",
            Convert.ToString(row.GetValueOrDefault("Ilce")) ?? "");
    }

    internal async Task<object> MeetingChoices(string search, CancellationToken ct)
    {
        // Searches longer than 100 characters are rejected before any rows are loaded.
        if (search.Length > 100) throw new ArgumentException(
            "Görüşme araması en fazla 100 karakter olabilir.");
        // All meetings are loaded and filtered in memory. An empty search keeps every row;
        // otherwise a row matches when any of the four fields contains the search, ignoring case
        // under the current culture.
        var rows = await Meetings.List("meetings", ct);
        return new
        {
            data = rows
                .Where(row => search.Length == 0 || new[] { "CariAdi", "Tel", "Konu", "GorusulenKisi" }
                    .Any(field => Convert.ToString(row.GetValueOrDefault(field))
                        ?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true))
                .OrderByDescending(row => row.GetValueOrDefault("Tarih") as DateTime?)
                .ThenByDescending(row => Convert.ToInt32(row["Id"]))
                .Select(row => new
                {
                    id = row["Id"],
                    meetingDate = row.GetValueOrDefault("Tarih"),
                    customer = row.GetValueOrDefault("CariAdi"),
                    phone = row.GetValueOrDefault("Tel"),
                    subject = row.GetValueOrDefault("Konu"),
                    contact = row.GetValueOrDefault("GorusulenKisi")
                })
                .ToArray()
        };
    }
}
