/*
 * Serves the accounting VAT report over HTTP: a GET returns the company scope, or a fixed demo
 * placeholder, and a POST turns a filter into report rows. The POST path validates the filter,
 * checks access under "13-3-4", opens the company connection and serializable transaction, and
 * hands both to AccountingVatStore. The store reads invoice headers and 191/391 dekont lines into
 * one list of AccountingVatDocument records. AccountingVatRules.Create then builds the report
 * table from that list, and AccountingAuditService.Wire shapes it for the response.
 */
namespace BrivoVel.Server;

using System.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

/// <summary>
/// Period VAT ledger composition. Invoice amounts are signed by their document type; dekont lines are normalised
/// from their general-ledger account and debit/credit side, with a zero-sign line carrying tax refused as a
/// taxpayer-correctable error. The complete result is read in one serializable transaction before the report
/// table is built.
/// </summary>
internal sealed class AccountingVatService(FormMenu menu, ErpDatabaseSettings settings,
                                           AccountingAuditService access)
{
    /// <summary>
    /// In demo mode this returns the placeholder at once, with no access check and no database
    /// work.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct)
    {
        if (access.Demo) return new { source = "demo", demo = true, company = "Örnek ortam" };
        (BankContext context, bool hidden) b = await access.Access("13-3-4", ct, true);
        return new { source = AccountingAuditService.Scope(b.context), demo = false, company = b.context.Company };
    }

    /// <summary>
    /// The filter is validated before the access check, so a malformed request fails without
    /// touching the database.
    /// </summary>
    internal async Task<object> Read(AccountingVatFilter f, CancellationToken ct)
    {
        AccountingVatRules.Validate(f);
        (BankContext context, bool hidden) b = await access.Access("13-3-4", ct, true);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Both store queries run inside this one transaction. If the store throws, CommitAsync is
        // skipped and disposing the uncommitted transaction rolls it back.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var table = await new AccountingVatStore(connection, transaction, b.context, settings.CommandTimeoutSeconds,
            b.hidden).Read(f, ct);
        await transaction.CommitAsync(ct);
        return new { source = AccountingAuditService.Scope(b.context), rows = AccountingAuditService.Wire(table) };
    }

    /// <summary>
    /// Both routes share a path. GET serves the options and POST binds the filter from the body,
    /// and both go through AccountingAuditService.Result.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/accounting-vat", (AccountingVatService s, CancellationToken ct) =>
            AccountingAuditService.Result(() => s.Options(ct)));
        app.MapPost("/api/accounting-vat", (AccountingVatFilter f, AccountingVatService s, CancellationToken ct) =>
            AccountingAuditService.Result(() => s.Read(f, ct)));
    }
}

internal sealed class AccountingVatStore(SqlConnection connection, SqlTransaction transaction,
                                         BankContext context, int timeout, bool hidden)
{
    internal async Task<ReportDataTable> Read(AccountingVatFilter f, CancellationToken ct)
    {
        // Validation repeats here so the store also holds its rules when it is called without the
        // service.
        AccountingVatRules.Validate(f);
        var guard = new AccountingAuditStore(connection, transaction, context, timeout, hidden);

        // Column names are matched case-insensitively so guard.Scope can build its filter from the
        // columns each table actually has.
        async Task<HashSet<string>> Columns(string table) => (await SqlRecordSchema.Read(connection, transaction, table,
            timeout, ct)).Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var result = new List<AccountingVatDocument>();
        // This customer fragment on alias c is reused by the invoice join and by the dekont NOT
        // EXISTS check.
        var customerScope = guard.Scope("c", await Columns("Cariler"), true);
        // The end bound is exclusive, one day after To at midnight. For example, To = 31 March
        // gives 1 April 00:00, so every time on 31 March passes Tarih<@end.
        var end = f.To.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var args = guard.Args(("@from", (object)f.From.ToDateTime(TimeOnly.MinValue)), ("@end", (object)end));

        if (f.Source is "all" or "invoice")
        {
            // Only active documents (Durumu=0) of types 1–10 are read. A document without a
            // customer is kept, but one with a customer needs a joined row inside the customer
            // scope.
            var invoiceCompanyCulture = guard.Scope("b", await Columns("Belgeler"), false);
            var invoices = await SqlRowReader.Read(connection, transaction, $"""
                SELECT b.BelgeId,b.Turu,b.Tarih,b.No,b.BelgeNo,b.Net,b.Kdv,b.TevfikatTutar,b.IhracKayitliKdv,
                       b.Efatura,b.Earsivfatura,b.Aciklama,
                       COALESCE(c.Adi,b.PerakendeCariAdi,N'') CariAdi
                FROM dbo.Belgeler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu
                WHERE b.SirketKodu=@company AND b.Tarih>=@from AND b.Tarih<@end AND b.Durumu=0
                 AND b.Turu IN (1,2,3,4,5,6,7,8,9,10) AND {invoiceCompanyCulture}
                 AND (COALESCE(b.CariId,0)=0 OR c.CariId IS NOT NULL AND {customerScope})
                ORDER BY b.Tarih,b.BelgeId
                """, timeout, ct, args);
            foreach (var r in invoices)
            {
                // The sign from InvoiceType multiplies net, VAT, withholding and export VAT alike.
                // For example, sign -1 and Kdv 180 give -180.
                var (side, sign) = AccountingVatRules.InvoiceType(Q(r, "Turu"));
                // The channel takes e-invoice first, then e-archive, and falls back to paper.
                result.Add(new("invoice", Q(r, "BelgeId"), Q(r, "Turu"), (DateTime)r["Tarih"], S(r, "No"), S(r, "BelgeNo"),
                    S(r, "CariAdi"),
                    r["Efatura"] is true ? "e-invoice" : r["Earsivfatura"] is true ? "e-archive" : "paper",
                    side, sign * N(r, "Net"), sign * N(r, "Kdv"), sign * N(r, "TevfikatTutar"),
                    sign * N(r, "IhracKayitliKdv"), S(r, "Aciklama")));
            }
        }
        if (f.Source is "all" or "dekont")
        {
            var scope = guard.Scope("h", await Columns("DekontFisleri"), false);
            var lineColumns = await Columns("DekontHareketleri");
            var lineScope = guard.Scope("d", lineColumns, false);
            // A whole voucher is dropped when any of its lines names a customer that is missing or
            // outside the customer scope.
            var dekontLines = await SqlRowReader.Read(connection, transaction, $"""
                SELECT h.Id,h.Turu,h.Tarih,h.No,h.BelgeNo,h.Aciklama,d.Id LineId,d.KalemKodu,d.KdvOrani,d.Borc,
                       d.Alacak,d.TryTutar,d.Tutar,d.DovizTuru,d.DovizKuru
                FROM dbo.DekontFisleri h JOIN dbo.DekontHareketleri d ON d.DekontId=h.Id AND d.SirketKodu=h.SirketKodu
                WHERE h.SirketKodu=@company AND h.Tarih>=@from AND h.Tarih<@end AND h.Durumu=0 AND {scope}
                 AND {lineScope} AND d.KalemTuru=3 AND LEFT(d.KalemKodu,3) IN (N'191',N'391')
                 AND NOT EXISTS (SELECT 1 FROM dbo.DekontHareketleri x LEFT JOIN dbo.Cariler c
                       ON c.CariId=x.CariId AND c.SirketKodu=x.SirketKodu
                     WHERE x.DekontId=h.Id AND x.SirketKodu=h.SirketKodu AND COALESCE(x.CariId,0)>0
                       AND (c.CariId IS NULL OR NOT({customerScope})))
                ORDER BY h.Tarih,h.Id,d.Id
                """, timeout, ct, args);
            foreach (var r in dekontLines)
            {
                // The SQL prefix test on 191/391 is coarse, so each account code is checked again
                // with AccountingPeriodBalance.Descendant before it is used.
                if (!AccountingPeriodBalance.Descendant(S(r, "KalemKodu"), "191") &&
                    !AccountingPeriodBalance.Descendant(S(r, "KalemKodu"), "391")) continue;
                var purchase = S(r, "KalemKodu").StartsWith("191", StringComparison.Ordinal);
                var debit = N(r, "Borc");
                var credit = N(r, "Alacak");
                // The TRY amount is preferred; when it is zero, the line's own amount is used
                // instead.
                var tax = N(r, "TryTutar");
                if (tax == 0) tax = N(r, "Tutar");
                // Purchase VAT (191) counts positive on the debit side and sale VAT (391) on the
                // credit side. For example, a 391 line with Borc 50 and Alacak 0 gives 0-50, so
                // the sign is -1.
                var normalSign = purchase ? Math.Sign(debit - credit) : Math.Sign(credit - debit);
                // A line with tax but equal debit and credit has no direction and is rejected with
                // 409. A line with zero tax passes and adds zero.
                if (normalSign == 0 && tax != 0)
                    throw new CardRuleException("Dekont KDV satırının borç/alacak yönü belirlenemiyor: " + S(r, "No"),
                        409, null);
                // Dekont lines carry no tax base (null), zero withholding and zero export VAT.
                result.Add(new("dekont", Q(r, "Id"), Q(r, "Turu"), (DateTime)r["Tarih"], S(r, "No"), S(r, "BelgeNo"),
                    "", "paper", purchase ? "purchase" : "sale", null, normalSign * tax, 0, 0,
                    S(r, "KalemKodu") + " · " + S(r, "Aciklama") + " · Matrah ayrıştırılmadı"));
            }
        }
        // Invoices come before dekont lines in the list, each group in its query's date order.
        return AccountingVatRules.Create(result, f);
    }

    /// <summary>
    /// A missing key or a null value gives an empty string.
    /// </summary>
    internal static string S(Dictionary<string, object?> r, string k) =>
        Convert.ToString(r.GetValueOrDefault(k)) ?? "";

    /// <summary>
    /// A missing key or a null value gives 0.
    /// </summary>
    internal static decimal N(Dictionary<string, object?> r, string k) =>
        Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0m);

    /// <summary>
    /// A missing key or a null value gives 0.
    /// </summary>
    internal static int Q(Dictionary<string, object?> r, string k) =>
        Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
}
