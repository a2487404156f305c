/*
 * Loads one company's source documents and accounting postings for one calendar month into an
 * AccountingControlSnapshot, reading every table through a single reflection-driven reader. Load
 * runs its reads in a fixed order: source tables, payment plans, bank movements, posting details,
 * posting headers, all details of those headers, existence sets, then customers. Each later step
 * builds its ID lists from lists that earlier steps stored in the shared snapshot, so reordering
 * the reads changes what is loaded. Read refuses tables whose schema lacks a snapshot column or
 * SirketKodu, and it adds access filters unless access is unrestricted.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingControl;

namespace BrivoVel.Server;

internal sealed class AccountingControlStore(SqlConnection connection, SqlTransaction? transaction,
    BankContext context, int timeout)
{
    /// <summary>
    /// Each store owns one snapshot; Load fills it and returns it.
    /// </summary>
    private readonly AccountingControlSnapshot snapshot = new();

    /// <summary>
    /// Each entry holds the table, its key column and the code matched against KaynakBelgeTuru.
    /// Codes 10 and 13 each cover two tables, so grouping by code merges their IDs.
    /// </summary>
    internal static readonly (string Table, string Key, int Source)[] Sources =
    [
        ("Belgeler","BelgeId",3), ("KasaFisleri","ID",4), ("BankaFisleri","ID",7),
        ("CekSenetBordrolari","ID",6), ("MalzemeFisleri","Id",1),
        ("CariHareketFisleri","ID",2), ("KrediKartHarcama","HarcamaId",8),
        ("DemirbasBelgeleri","BelgeId",10), ("DemirbasAmortisman","Id",10),
        ("DekontFisleri","Id",38), ("Akreditifler","Id",13),
        ("AkreditifOdemePlani","Id",13)
    ];

    /// <summary>
    /// Holds each List&lt;T&gt; property of the snapshot by name; Read and Records index this, so a
    /// table name without a matching property throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> Tables = typeof(AccountingControlSnapshot)
        .GetProperties().Where(p => p.PropertyType.IsGenericType &&
            p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)).ToDictionary(p => p.Name);

    /// <summary>
    /// Returns the list that the table's last Read stored, so it is meaningful only after that
    /// Read.
    /// </summary>
    private IEnumerable<object> Records(string table) =>
        ((System.Collections.IEnumerable)Tables[table].GetValue(snapshot)!).Cast<object>();

    /// <summary>
    /// A missing property or a null value yields 0, which later steps drop with id &gt; 0.
    /// </summary>
    private static int Int(object row, string field) =>
        Convert.ToInt32(row.GetType().GetProperty(field)?.GetValue(row) ?? 0);

    private static string In(string column, string parameter) =>
        $"{column} IN(SELECT value FROM {SqlXmlList.Rows(parameter)})";

    private async Task Read(string table, string predicate, CancellationToken ct,
        params (string Name, object Value)[] parameters)
    {
        var target = Tables[table];
        // The selected columns are exactly the element type's properties, so a new property needs
        // a matching column.
        var type = target.PropertyType.GetGenericArguments()[0];
        var props = type.GetProperties();

        var schema = await SqlRecordSchema.Read(connection, transaction, table, timeout, ct);
        var fields = schema.Select(r => Convert.ToString(r["name"])!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = props.Where(p => !fields.Contains(p.Name)).Select(p => p.Name).ToArray();
        // Reports every missing column at once as a 409 error.
        if (missing.Length != 0)
            throw new CardRuleException(table + " kontrol ekranı şeması güncel değil. Eksik alanlar: " +
                string.Join(", ", missing), 409, null);
        // Every query filters on h.SirketKodu, so a table without it is rejected.
        if (!fields.Contains("SirketKodu"))
            throw new CardRuleException(table + " şirket kapsamı doğrulanamadı.", 409, null);

        var access = "";
        // Posting tables and BankaHareketleri are never narrowed by access. Rows with a null or
        // empty BolumKodu or YetkiKodu always pass. The department filter needs a non-empty list,
        // but the code filter is added whatever the size of Codes.
        if (!context.Access.Unrestricted && table is not("MuhasebeFisleri" or "MuhasebeFisDetaylari" or "BankaHareketleri"))
        {
            if (fields.Contains("BolumKodu") && context.Access.Departments.Count > 0)
                access += " AND (NULLIF(h.BolumKodu,N'') IS NULL OR " + In("h.BolumKodu", "@departments") + ")";
            if (fields.Contains("YetkiKodu"))
                access += " AND (NULLIF(h.YetkiKodu,N'') IS NULL OR " + In("h.YetkiKodu", "@codes") + ")";
            // A null Turu counts as 0 when checked against the hidden types.
            if (table == "Cariler")
                access += " AND COALESCE(h.Turu,0) NOT IN(SELECT value FROM " + SqlXmlList.Rows("@hiddenTypes") + ")";
        }

        // Caller parameters come first. The four shared parameters are bound on every call,
        // whether or not the SQL uses them.
        var values = parameters.Concat([
            ("@company", context.Company),
            ("@departments", SqlXmlList.Serialize(context.Access.Departments)),
            ("@codes", SqlXmlList.Serialize(context.Access.Codes)),
            ("@hiddenTypes", SqlXmlList.Serialize(context.Access.HiddenTypes))]).ToArray();
        // The predicate is wrapped in parentheses so that its OR branches cannot bypass the
        // company filter.
        var rows = await SqlRowReader.Read(connection, transaction,
            $"SELECT {string.Join(',', props.Select(p => "h.[" + p.Name + "]"))} FROM dbo.[{table}] h WHERE h.SirketKodu=@company AND ({predicate}){access}",
            timeout, ct, values);
        var list = (System.Collections.IList)Activator.CreateInstance(target.PropertyType)!;
        foreach (var raw in rows)
        {
            var item = Activator.CreateInstance(type)!;
            foreach (var p in props)
            {
                var value = raw[p.Name];
                // Null and DBNull leave the property at its default. Other values are converted to
                // the underlying type of a Nullable property, so an int? column converts to int.
                if (value is not null and not DBNull)
                    p.SetValue(item, Convert.ChangeType(value,
                        Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
                        CultureInfo.InvariantCulture));
            }
            list.Add(item);
        }
        // Replaces the whole list, so a second Read of the same table discards the first result.
        target.SetValue(snapshot, list);
    }

    internal async Task<AccountingControlSnapshot> Load(int year, int month, CancellationToken ct)
    {
        var start = new DateTime(year, month, 1);
        // The end bound is exclusive; for month 12, AddMonths rolls over to January of the next
        // year.
        var end = start.AddMonths(1);
        foreach (var source in Sources.Where(s => s.Table != "AkreditifOdemePlani"))
        {
            // Letters of credit are loaded whatever their date.
            var date = source.Table == "Akreditifler" ? "1=1" : "h.Tarih>=@start AND h.Tarih<@end";
            // A row outside the month is still loaded when a detail with the same module code and
            // key belongs to an in-month header whose Durumu is 0 or null.
            var posting = "EXISTS(SELECT 1 FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId " +
                "AND f.SirketKodu=@company WHERE d.SirketKodu=@company AND f.Tarih>=@start AND f.Tarih<@end " +
                "AND COALESCE(f.Durumu,0)=0 AND d.KaynakBelgeTuru=@module AND d.KaynakBelgeReferans=h.[" + source.Key + "])";
            await Read(source.Table, "(" + date + ") OR " + posting, ct,
                ("@start", start), ("@end", end), ("@module", source.Source));
        }
        // Only plans of this company's letters of credit with a paid amount above 0 are loaded.
        await Read("AkreditifOdemePlani", "EXISTS(SELECT 1 FROM dbo.Akreditifler a WHERE a.Id=h.AkreditifId AND a.SirketKodu=@company) AND (COALESCE(h.OdenenTutar,0)>0)", ct);
        var bankIds = snapshot.BankaFisleri.Select(b => b.ID);
        // Loads movements of the loaded bank slips plus movements named by the plans; a null plan
        // reference becomes 0.
        await Read("BankaHareketleri", In("h.BankaFisId", "@bankIds") + " OR " + In("h.ID", "@paymentIds"), ct,
            ("@bankIds", SqlXmlList.Serialize(bankIds)),
            ("@paymentIds", SqlXmlList.Serialize(
                snapshot.AkreditifOdemePlani.Select(p => p.OdemeBankaHareketId ?? 0))));
        var branches = new List<string>();
        var bindings = new List<(string, object)> { ("@start", start), ("@end", end) };
        // One OR branch per code; for example, code 10 binds the IDs of both DemirbasBelgeleri and
        // DemirbasAmortisman as @sources10.
        foreach (var group in Sources.GroupBy(s => s.Source))
        {
            var parameter = "@sources" + group.Key;
            branches.Add($"(h.KaynakBelgeTuru={group.Key} AND {In("h.KaynakBelgeReferans", parameter)})");
            bindings.Add((parameter, SqlXmlList.Serialize(
                group.SelectMany(s => Records(s.Table).Select(r => Int(r, s.Key))).Distinct())));
        }
        var ownership = string.Join(" OR ", branches);
        await Read("MuhasebeFisDetaylari", "(" + ownership + ") OR EXISTS(SELECT 1 FROM dbo.MuhasebeFisleri f " +
            "WHERE f.Id=h.FisId AND f.SirketKodu=@company AND f.Tarih>=@start AND f.Tarih<@end)", ct, [.. bindings]);

        // Gathers header IDs from every source property whose name contains MuhasebeFisId, plus
        // bank movement and detail header IDs.
        var freshPostings = Sources.SelectMany(s => Records(s.Table).SelectMany(r =>
                r.GetType().GetProperties().Where(p => p.Name.Contains("MuhasebeFisId", StringComparison.Ordinal))
                    .Select(p => Convert.ToInt32(p.GetValue(r) ?? 0)))).Concat(
                    snapshot.BankaHareketleri.Select(h => h.MuhasebeFisId ?? 0)).Concat(
                    snapshot.MuhasebeFisDetaylari.Select(d => d.FisId ?? 0)).Where(id => id > 0).Distinct();
        // Also loads type-7 headers with the fixed description whose Aciklama4 equals the No of a
        // type-7 bank slip.
        await Read("MuhasebeFisleri", $"(h.Tarih>=@start AND h.Tarih<@end) OR {In("h.Id", "@postings")} " +
            $"OR (h.KaynakTuru=7 AND h.Aciklama3=N'Kredi Kartı Visa Blokaj Çözülmesi' AND {In("h.Aciklama4", "@visaNumbers")})",
            ct, ("@start", start), ("@end", end), ("@postings", SqlXmlList.Serialize(freshPostings)),
            ("@visaNumbers", SqlXmlList.Serialize(snapshot.BankaFisleri
                .Where(b => b.Turu == 7).Select(b => b.No ?? ""))));
        var postingIds = snapshot.MuhasebeFisDetaylari.Select(d => d.FisId ?? 0)
            .Concat(snapshot.MuhasebeFisleri.Select(f => f.Id)).Distinct();
        // Replaces the earlier detail list with every line of every loaded header, including
        // headers found only by the previous read.
        await Read("MuhasebeFisDetaylari", In("h.FisId", "@postings"), ct,
            ("@postings", SqlXmlList.Serialize(postingIds)));
        foreach (var group in Sources.GroupBy(s => s.Source))
        {
            // For each code, collects the references that still have a row in any table of that
            // code; a code with no references gets an empty set without a query.
            var references = snapshot.MuhasebeFisDetaylari.Where(d => d.KaynakBelgeTuru == group.Key)
                .Select(d => d.KaynakBelgeReferans ?? 0).Where(id => id > 0).Distinct().ToArray();
            var existing = new HashSet<int>();
            if (references.Length != 0) foreach (var source in group)
            {
                var rows = await SqlRowReader.Read(connection, transaction,
                    $"SELECT h.[{source.Key}] Id FROM dbo.[{source.Table}] h WHERE h.SirketKodu=@company " +
                    $"AND {In("h.[" + source.Key + "]", "@references")}", timeout, ct,
                    ("@company", context.Company), ("@references", SqlXmlList.Serialize(references)));
                foreach (var row in rows) existing.Add(Convert.ToInt32(row["Id"]));
            }
            snapshot.ExistingSources[group.Key] = existing;
        }
        // Tables without a CariId column contribute 0, which is dropped.
        var customers = Sources.SelectMany(s => Records(s.Table).Select(r => Int(r, "CariId")))
            .Where(id => id > 0).Distinct();
        await Read("Cariler", In("h.CariId", "@customers"), ct, ("@customers", SqlXmlList.Serialize(customers)));
        return snapshot;
    }
}
