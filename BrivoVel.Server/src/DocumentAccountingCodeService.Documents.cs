/*
 * Lists the documents of one kind that the current user may pick for code editing. It searches
 * document numbers, then checks each candidate with the same access and load rules the editor
 * uses. Everything runs on one connection and serializable transaction, which the per-row checks
 * reuse. Denied rows are dropped silently, while posted or rule-blocked rows add a deduplicated
 * warning.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;

namespace BrivoVel.Server;

sealed partial class DocumentAccountingCodeService
{
    internal async Task<object> Documents(string kind, string search, CancellationToken ct)
    {
        DocumentAccountingKind parsed = Kind(kind);
        DocumentAccountingDefinition definition = DocumentAccountingDefinition.Get(parsed, 0);
        // The length limit is checked before the demo check and before the menu is loaded.
        if (search.Length > 80) throw new ArgumentException("Belge araması en fazla 80 karakter olabilir.");
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Örnek ortamda belge muhasebe kodları kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // An empty term matches every document; otherwise the number is matched anywhere in the
        // text. LIKE wildcards are escaped, so "10_A" becomes "%10[_]A%" and the underscore is
        // matched literally.
        string query =
            $"SELECT [{definition.Key}] Id,No,Tarih FROM dbo.[{definition.Table}] WITH(HOLDLOCK) WHERE SirketKodu=@company " +
            $"AND (@term=N'' OR No LIKE @search) ORDER BY Tarih DESC,[{definition.Key}] DESC";
        var candidates = await SqlRowReader.Read(c, t, query, settings.CommandTimeoutSeconds, ct,
            ("@company", menu.SirketNo), ("@term", search),
            ("@search", "%" + search.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%"));
        Sirketler company = await Company(ct);
        var items = new List<object>();
        var warnings = new HashSet<string>();
        foreach (var row in candidates)
        {
            // The loop stops once more than 100 items have been collected, so at most 101 are
            // returned, and truncated is true exactly in that case.
            if (items.Count > 100) break;
            int id = Convert.ToInt32(row["Id"]);
            // Passing c and t makes Access reuse this connection and transaction instead of
            // opening its own.
            try
            {
                (DocumentAccountingDefinition boundMode, BankContext boundContext) = await Access(parsed, id, false, ct, c, t);
                var store = new DocumentAccountingCodeStore(c, t, boundContext, settings.CommandTimeoutSeconds);
                // Loading throws for documents that cannot be edited. A redirect is kept only if
                // the user may also open the linked invoice.
                try { _ = await store.Load(boundMode, id, company, ct, false, true); }
                catch (DocumentAccountingRedirectException target)
                {
                    (_, _) = await Access(DocumentAccountingKind.Invoice, target.Id, false, ct, c, t);
                }
                items.Add(new { id, no = row["No"], date = row["Tarih"] });
            }
            catch (ErpAccessDeniedException) { }
            catch (DocumentAccountingPostedException e) { warnings.Add(e.Message); }
            catch (CardRuleException e) when (e.Status == 409) { warnings.Add(e.Message); }
        }
        // The commit ends the transaction and releases the range locks taken by the candidate
        // query.
        await t.CommitAsync(ct);
        return new
        {
            items, warnings, truncated = items.Count > 100,
            note = "Yetkili kayıtlar incelenir. Sonuçları belge numarasıyla daraltın; kilitli, gizli ve muhasebeleşmiş belgeler seçime sunulmaz."
        };
    }
}
