using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OutgoingInvoiceService
{
    /// <summary>
    /// The document's ERP send flags and its web send operation; with remote set, the provider's
    /// own status of the sent invoice as the e-invoice bridge's outgoingStatus answers it.
    /// </summary>
    internal async Task<object> Status(string kind, int id, bool asset, bool remote, CancellationToken ct)
    {
        // Prepare runs with an empty version and build off, so only the access check and the
        // snapshot run. No versions are compared and no UBL is generated.
        var work = await Prepare(kind, new OutgoingDocumentInput(id, asset, "", null), ct, false);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await EnsureOutgoingStore(c, ct);
        var operation = await Operation(c, null, kind, id, asset, ct);
        object? provider = null;
        if (remote)
        {
            // Remote status is read only for e-invoices.
            if (kind == "archive") throw new ArgumentException("E-arşiv belgesinin entegratör durumu bu sorguyla okunmaz.");
            var uuid = operation is null ? "" : Convert.ToString(operation.GetValueOrDefault("InvoiceUuid")) ?? "";
            if (uuid.Length == 0) throw new CardRuleException("Gönderim kimliği bulunamadı; entegratör durumu sorgulanamaz.", 404);
            // The query uses the UUID stored on the web operation.
            provider = await Transport.Execute(ElectronicProviderConfiguration.Resolve(work.Company, false) with { Operation = "outgoingStatus", Uuid = uuid }, ct);
        }
        return new
        {
            id, asset, sent = B(work.Header, "GibeGonderildi"), statusText = S(work.Header, "EfaturaDurumYazi"),
            state = operation?.GetValueOrDefault("State"), uuid = operation?.GetValueOrDefault("InvoiceUuid"), updatedAt = operation?.GetValueOrDefault("UpdatedAt"), provider
        };
    }
}
