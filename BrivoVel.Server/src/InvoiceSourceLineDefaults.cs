/*
 * Turns database rows of invoice lines into typed line extras, and keeps order and quote detail
 * lines in step with the invoice lines that draw on them. When an invoice is saved or deleted, the
 * link store compares its earlier lines with its lines now in the database. It then reworks the
 * realized quantities of each linked source line, recomputes and stamps the status of each
 * affected header, and logs the change. All reads and writes use the caller's connection and
 * transaction, with rows locked as they are read.
 */
namespace BrivoVel.Server;

using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal static class InvoiceSourceLineDefaults
{
    /// <summary>
    /// Yields one entry per field in InvoiceLineMeasurements.Fields; a field absent from the row or
    /// holding null maps to null rather than zero.
    /// </summary>
    internal static IReadOnlyDictionary<string, decimal?> Measurements(IReadOnlyDictionary<string, object> row)
    {
        return InvoiceLineMeasurements.Fields.ToDictionary(f => f, f =>
        {
            var value = row.GetValueOrDefault(f);

            return value is null ? (decimal?)null : Convert.ToDecimal(value);
        });
    }

    /// <summary>
    /// Missing or null columns fall back to 0 for IDs and amounts and to an empty string for texts,
    /// so a sparse row still builds a full InvoiceLineExtra.
    /// </summary>
    internal static InvoiceLineExtra Read(IReadOnlyDictionary<string, object> row)
    {
        int I(string f) => Convert.ToInt32(row.GetValueOrDefault(f) ?? 0);

        string S(string f) => Convert.ToString(row.GetValueOrDefault(f)) ?? "";

        decimal N(string f) => Convert.ToDecimal(row.GetValueOrDefault(f) ?? 0);
        var project = I("ProjeId");
        var liability = I("IsTanimId");
        var budget = I("ButceId");
        var costCenter = I("MasrafMerkeziId");

        return new InvoiceLineExtra(project, liability, budget, S("TevkifatKodu"), N("TevfikatPay"), N("TevfikatPayda"), S("DetayAciklama"), S("Aciklama2"), S("Aciklama3"), S("Aciklama4"), S("Aciklama5"), S("OzelMusteriKodu"), S("GtipKodu"), S("KapCinsi"), costCenter, Measurements(row));
    }
}

internal sealed class InvoiceSourceLinkStore(SqlConnection c, SqlTransaction t, int timeout, string company, CustomerAccess access, int user, string userName)
{
    private static decimal N(Dictionary<string, object> r, string field) => Convert.ToDecimal(r.GetValueOrDefault(field) ?? 0);

    private Task<List<Dictionary<string, object>>> Rows(string sql, CancellationToken ct, params (string Name, object Value)[] args)
    {
        List<(string Name, object Value)> all = [("@company", company), ("@codes", JsonSerializer.Serialize(access.Codes)), ("@departments", JsonSerializer.Serialize(access.Departments)), ("@types", JsonSerializer.Serialize(access.HiddenTypes))];
        all.AddRange(args);

        return SqlRowReader.Read(c, t, sql, timeout, ct, [.. all]);
    }

    /// <summary>
    /// previous holds the invoice's lines before the change; current lines are read from the
    /// database, or taken as none when deleting. Deleting is allowed only for orders and throws for
    /// quotes, but only once some line is linked.
    /// </summary>
    internal async Task Update(List<Dictionary<string, object>> previous, int invoice, InvoiceSourceLinkKind kind, CancellationToken ct, bool deleting = false)
    {
        var order = kind == InvoiceSourceLinkKind.Order;

        var detail = order ? "SiparisDetaylari" : "TeklifDetaylari";

        var parent = order ? "Siparisler" : "Teklifler";

        var foreign = order ? "SiparisId" : "TeklifId";

        var title = order ? "Sipariş" : "Teklif";

        var current = deleting ? [] : await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company AND Turu<10", ct, ("@id", invoice));

        // Only lines with a positive source ID count; they are grouped by that ID and sorted
        // ascending, so source lines are locked in a fixed order.
        var links = previous.Concat(current).Where(r => N(r, foreign) > 0).GroupBy(r => (int)N(r, foreign)).OrderBy(g => g.Key).ToArray();

        if (links.Length == 0) return;

        if (deleting && !order) throw new ArgumentException("Silme ilişkisi yalnız kaynak ERP sipariş akışında tanımlıdır.");

        var affected = new HashSet<int>();

        var scope = await new SqlFinancialReportScope(c, t, access, timeout).Where(parent, "h", ct);

        foreach (var group in links)
        {
            // A source line outside the company or the user's report scope reads as missing and
            // raises an access-denied error.
            var source = (await Rows($"SELECT d.* FROM dbo.[{detail}] d WITH(UPDLOCK,HOLDLOCK) JOIN dbo.[{parent}] h WITH(UPDLOCK,HOLDLOCK) ON h.[{foreign}]=d.[{foreign}] WHERE d.ID=@id AND d.SirketKodu=@company AND ({scope})", ct, ("@id", group.Key))).SingleOrDefault() ?? throw new ErpAccessDeniedException();

            var previousForSource = current.Where(r => N(r, foreign) == group.Key).ToArray();

            var priorForSource = previous.Where(r => N(r, foreign) == group.Key).ToArray();

            Dictionary<string, object> values = new() { ["GerceklesenMiktar"] = N(source, "GerceklesenMiktar") - priorForSource.Sum(r => N(r, "Miktar")) + previousForSource.Sum(r => N(r, "Miktar")), ["GerceklesenAnaMiktar"] = N(source, "GerceklesenAnaMiktar") - priorForSource.Sum(r => N(r, "AnaMiktari")) + previousForSource.Sum(r => N(r, "AnaMiktari")) };

            // On delete the current sum is zero, so 10 - 4 gives 6; any negative result is raised
            // to 0.
            if (deleting)

                foreach (var key in new[] { "GerceklesenMiktar", "GerceklesenAnaMiktar" })

                    values[key] = Math.Max(0, Convert.ToDecimal(values[key]));

            SqlRecordSchema.Validate(await SqlRecordSchema.Read(c, t, detail, timeout, ct), values, false);

            await SqlRecordWriter.Write(c, t, detail, "ID", group.Key, values, timeout, ct);

            // Collects each source line's parent header ID, so each header is recomputed once.
            affected.Add((int)N(source, foreign));
        }

        foreach (var id in affected.Order())
        {
            var header = (await Rows($"SELECT Durumu,GerceklesmeDurumu FROM dbo.[{parent}] WITH(UPDLOCK,HOLDLOCK) WHERE [{foreign}]=@id AND SirketKodu=@company", ct, ("@id", id))).Single();

            var lines = await Rows($"SELECT AnaMiktari,GerceklesenAnaMiktar FROM dbo.[{detail}] WITH(UPDLOCK,HOLDLOCK) WHERE [{foreign}]=@id AND SirketKodu=@company", ct, ("@id", id));

            // Deletes and quotes always get a new status. An order keeps its status when that
            // status is 3 or 4, or when its Durumu is 3 or more.
            if (deleting || !order || (N(header, "GerceklesmeDurumu") is var status && status is not 3 and not 4 && N(header, "Durumu") < 3))
            {
                // Deleting gives 2 if any line still has a realized amount, else 0. A quote gets 3
                // only when it has lines and each is fully realized, else 4. An order gets 0 with
                // no lines, else the value from ShippingStatus.
                var gerceklesen = deleting ? lines.Any(r => N(r, "GerceklesenAnaMiktar") > 0) ? 2 : 0 : !order ? lines.Count > 0 && lines.All(r => N(r, "GerceklesenAnaMiktar") >= N(r, "AnaMiktari")) ? 3 : 4 : lines.Count == 0 ? 0 : OrderListCommandRules.ShippingStatus(lines.Select(r => ((decimal?)N(r, "AnaMiktari"), (decimal?)N(r, "GerceklesenAnaMiktar"))));

                await SqlRecordWriter.Write(c, t, parent, foreign, id, new() { ["GerceklesmeDurumu"] = gerceklesen, ["DuzeltenKullaniciId"] = user, ["DuzeltenKullaniciAdiSoyadi"] = userName + " · Web App", ["DuzeltmeZamani"] = DateTime.Now }, timeout, ct);
            }

            // The log entry is written for every affected header, even when its status was left as
            // it was.
            await ErpBusinessLog.Write(c, t, timeout, company, user, userName, 3, order ? 2 : 3, id, title + " gerçekleşmesi · Fatura " + (deleting ? "silme" : "düzenleme") + " ID: " + invoice, false, ct);
        }
    }
}

/// <summary>
/// LegacyLayoutId is 0 when not given.
/// </summary>
internal sealed record InvoiceTaxWorkspaceOpen(InvoiceTaxFilter Filter, int LegacyLayoutId = 0);
