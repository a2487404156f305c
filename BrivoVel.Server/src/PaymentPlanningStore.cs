using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Planned payment slips (dbo.PlanliOdemeFisi, lines in dbo.PlanliOdemeDetayi) and the reads the
/// payment planning, payment report and ERP calendar forms share. Every query gets @company and
/// the user's access lists (@codes, @departments, @types), which the Scope predicates read.
/// </summary>
internal sealed class PaymentPlanningStore(SqlConnection connection, int timeout, PaymentPlanningContext context)
{
    internal SqlFinancialReportScope Scope(SqlTransaction? t) => new(connection, t, context.Access, timeout);

    internal Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, t, sql, timeout, ct, [.. args, ("@company", context.Company), ("@codes", JsonSerializer.Serialize(context.Access.Codes)),
            ("@departments", JsonSerializer.Serialize(context.Access.Departments)), ("@types", JsonSerializer.Serialize(context.Access.HiddenTypes))]);

    /// <summary>
    /// Decimals are sent as invariant text so no precision is lost on the way to the client.
    /// </summary>
    internal static Dictionary<string, object?> Exact(Dictionary<string, object?> row) => row.ToDictionary(p => p.Key, p => p.Value is decimal d ? (object?)d.ToString(CultureInfo.InvariantCulture) : p.Value);

    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct)
    {
        using var t = connection.BeginTransaction(IsolationLevel.RepeatableRead);
        var where = await Scope(t).Where("PlanliOdemeFisi", "f", ct);
        var rows = await Rows(t, "SELECT f.*,c.Kodu CariKodu,c.Adi CariAdi,(SELECT SUM(d.Tutar) FROM dbo.PlanliOdemeDetayi d WHERE d.PlanliOdemeFisId=f.Id) Toplam FROM dbo.PlanliOdemeFisi f LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company WHERE " + where + " ORDER BY f.Tarih DESC,f.Id DESC", ct);
        await t.CommitAsync(ct);
        return rows.Select(Exact).ToList();
    }

    /// <summary>
    /// Id 0 gives a blank slip dated today. The version covers the header and every line, so any
    /// change by another session makes a later save fail with 409.
    /// </summary>
    internal async Task<object> Open(int id, CancellationToken ct, bool editable)
    {
        using var t = connection.BeginTransaction(IsolationLevel.RepeatableRead);
        var (header, lines) = id == 0
            ? (new Dictionary<string, object?> { ["Id"] = 0, ["No"] = "", ["Tarih"] = DateTime.Today, ["CariId"] = 0, ["ToplamLimit"] = 0m, ["KartHesapKesimGunu"] = 0, ["KartOdemeGunFarki"] = 0, ["Aciklama"] = "" }, new List<Dictionary<string, object?>>())
            : await Slip(id, t, false, ct);
        var currencies = await Rows(t, "SELECT DovizTuru id,MerkezBankasıKodu code,Aciklama name FROM dbo.Dovizturleri ORDER BY DovizTuru", ct);
        await t.CommitAsync(ct);
        return new { record = Exact(header), lines = lines.Select(Exact), version = id == 0 ? "" : Version(header, lines), editable, currencies, scope = context.Scope };
    }

    internal async Task<object> CustomerInfo(int id, CancellationToken ct)
    {
        using var t = connection.BeginTransaction(IsolationLevel.RepeatableRead);
        var customer = await Customer(id, t, ct);
        var balance = await Rows(t, "SELECT COALESCE(SUM(h.Borc-h.Alacak),0) Bakiye FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@id", ct, ("@id", id));
        await t.CommitAsync(ct);
        return new { customer = Exact(customer), balance = Exact(balance.Single()) };
    }

    /// <summary>
    /// At most 50 visible customers whose code or name contains the text; LIKE wildcards in the
    /// text are matched literally.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Lookup(string search, CancellationToken ct)
    {
        using var t = connection.BeginTransaction(IsolationLevel.RepeatableRead);
        var where = await Scope(t).Where("Cariler", "c", ct);
        var rows = await Rows(t, "SELECT TOP(50) c.CariId id,c.Kodu code,c.Adi name FROM dbo.Cariler c WHERE " + where + " AND (c.Kodu LIKE @pattern OR c.Adi LIKE @pattern) ORDER BY c.Kodu", ct,
            ("@pattern", "%" + search.Trim().Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%"));
        await t.CommitAsync(ct);
        return rows;
    }

    /// <summary>
    /// Saves or deletes one slip in a serializable transaction. An existing slip must still match
    /// the version it was opened with. Saving replaces its lines with the lines sent; lines
    /// without an amount are left out.
    /// </summary>
    internal async Task<int> Execute(PaymentPlanCommand input, CancellationToken ct)
    {
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti. Formu yeniden açın.", 409);
        using var t = connection.BeginTransaction(IsolationLevel.Serializable);
        var id = input.Id;
        if (id > 0)
        {
            var (header, lines) = await Slip(id, t, true, ct);
            if (input.Version != Version(header, lines)) throw new CardRuleException("Fiş başka bir oturumda değişti. Yeniden açın.", 409);
        }
        if (input.Action == "delete")
        {
            await Rows(t, "DELETE dbo.PlanliOdemeDetayi WHERE PlanliOdemeFisId=@id", ct, ("@id", id));
            await Rows(t, "DELETE dbo.PlanliOdemeFisi WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id));
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 0, 0, id, "Ödeme planlama fişi sil", false, ct, true);
            await t.CommitAsync(ct);
            return id;
        }
        await Customer(input.CariId, t, ct);
        var values = new Dictionary<string, object?>
        {
            ["SirketKodu"] = context.Company, ["No"] = input.No!.Trim(), ["Tarih"] = input.Tarih.Date, ["CariId"] = input.CariId, ["ToplamLimit"] = input.ToplamLimit,
            ["KartHesapKesimGunu"] = input.KartHesapKesimGunu, ["KartOdemeGunFarki"] = input.KartOdemeGunFarki, ["Aciklama"] = input.Description ?? ""
        };
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, t, "PlanliOdemeFisi", timeout, ct), values, id == 0);
        id = await SqlRecordWriter.Write(connection, t, "PlanliOdemeFisi", "Id", id, values, timeout, ct);
        await Rows(t, "DELETE dbo.PlanliOdemeDetayi WHERE PlanliOdemeFisId=@id", ct, ("@id", id));
        var schema = await SqlRecordSchema.Read(connection, t, "PlanliOdemeDetayi", timeout, ct);
        foreach (var line in input.Lines.Where(l => l.Tutar > 0 || l.DovizTutar > 0).Select(PaymentPlanningRules.Normalize))
        {
            var row = new Dictionary<string, object?>
            {
                ["PlanliOdemeFisId"] = id, ["Vade"] = line.Vade.Date, ["DovizTutar"] = line.DovizTutar, ["DovizTuru"] = line.DovizTuru,
                ["DovizKuru"] = line.DovizKuru, ["Tutar"] = line.Tutar, ["Aciklama"] = line.Aciklama ?? ""
            };
            SqlRecordSchema.Validate(schema, row, true);
            await SqlRecordWriter.Write(connection, t, "PlanliOdemeDetayi", "Id", 0, row, timeout, ct);
        }
        await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 0, 0, id, "Ödeme planlama fişi kaydet", input.Id == 0, ct);
        await t.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// A slip outside the company or the user's access, or a missing one, is refused as access
    /// denied. For a write the rows stay locked until the transaction ends.
    /// </summary>
    private async Task<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines)> Slip(int id, SqlTransaction t, bool write, CancellationToken ct)
    {
        var lockHint = write ? " WITH(UPDLOCK,HOLDLOCK)" : "";
        var where = await Scope(t).Where("PlanliOdemeFisi", "f", ct);
        var header = (await Rows(t, "SELECT f.* FROM dbo.PlanliOdemeFisi f" + lockHint + " WHERE f.Id=@id AND " + where, ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var lines = await Rows(t, "SELECT d.* FROM dbo.PlanliOdemeDetayi d" + lockHint + " WHERE d.PlanliOdemeFisId=@id ORDER BY d.Vade,d.Id", ct, ("@id", id));
        return (header, lines);
    }

    private async Task<Dictionary<string, object?>> Customer(int id, SqlTransaction t, CancellationToken ct)
    {
        var where = await Scope(t).Where("Cariler", "c", ct);
        return (await Rows(t, "SELECT c.CariId,c.Kodu,c.Adi FROM dbo.Cariler c WHERE c.CariId=@id AND " + where, ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    private static string Version(Dictionary<string, object?> header, List<Dictionary<string, object?>> lines) =>
        CardRecordValues.Version(new Dictionary<string, object?> { ["header"] = CardRecordValues.Version(header), ["lines"] = string.Join('|', lines.Select(l => CardRecordValues.Version(l))) });
}
