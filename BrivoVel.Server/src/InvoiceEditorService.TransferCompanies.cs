/*
 * Returns the companies from menu.YetkiliSirketlerAsync as id, code and name, with the active
 * company's id, after Authorize, a demo-mode refusal with status 409, and Scope for the given
 * invoice.
 */
namespace BrivoVel.Server;

using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed partial class InvoiceEditorService
{
    internal async Task<object> InvoiceTransferCompanies(string kind, int id, CancellationToken ct)
    {
        await Authorize(kind, false, ct);
        if (Demo)
        {
            throw new CardRuleException("Örnek ortamda şirket aktarımı yapılmaz.", 409, null);
        }

        // Scope runs only outside demo mode, and before the company lookup.
        await Scope(kind, id, ct);
        var companies = await menu.YetkiliSirketlerAsync(ct);
        return new
        {
            companies = companies.Select(c => new
            {
                id = c.Id,
                code = c.Code,
                name = c.Name
            }),
            activeCompanyId = menu.AktifSirket.Id
        };
    }
}
