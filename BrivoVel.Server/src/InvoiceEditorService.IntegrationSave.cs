/*
 * Saves an invoice that comes from an integration, inside the caller's connection and transaction,
 * and gives it an ERP number first when the input has none. When the number is empty, it loads the
 * customer row under HOLDLOCK and uses customer and company flags to choose a numbering scope. It
 * then takes the first standard template that has a preview, consumes it, and writes that preview
 * into the input. Both entry points resolve the document kind before passing the input to Save.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using GroupKey = System.ValueTuple<int, int>;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    internal async Task<InvoiceSaveReceipt> SaveIntegrationInvoice(InvoiceEditInput input, SqlConnection c, SqlTransaction tx, string program, CancellationToken ct, int[]? warehouses = null)
    {
        input = input with { Kind = await DocumentListKind(input.Type, ct) };
        if (string.IsNullOrEmpty(input.Number))
        {
            var write = await CaptureWriteAuthority(input.Kind, false, ct, program);
            // Single throws unless exactly one customer row matches both the id and the company,
            // and HOLDLOCK keeps that range locked until tx ends.
            var customer = (await Rows(c, tx, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct,
                ("@id", input.CustomerId), ("@company", menu.SirketNo))).Single();
            // For the three listed program codes, the customer flag counts only if the company
            // option is also present; any other program relies on the customer flag alone.
            var efatura = Present(customer.GetValueOrDefault("Efatura")) &&
                (program is not ("98-014-12" or "98-014-04" or "98-014-06") || Present(write.CompanyOptions.GetValueOrDefault("EfaturaKullanicisi")));
            var forceSeries = InvoiceDocumentTypes.Sales(input.Type) &&
                (efatura || Present(write.CompanyOptions.GetValueOrDefault("EarsivKullanicisi"))) &&
                customer.GetValueOrDefault("VergiNo") is not null &&
                customer.GetValueOrDefault("TckNo") is not null &&
                (S(customer, "Email") != "" || S(customer, "EAddress") != "");
            // A forced series uses scope value 16, with subtype 1 when efatura holds and 2
            // otherwise; every other case uses 3 with the invoice type.
            var scope = new ErpNumberScope(menu.SirketNo, write.User.Id, input.Department, forceSeries ? 16 : 3,
                forceSeries ? (efatura ? 1 : 2) : input.Type);
            var options = await ErpNumbering.Read(c, tx, scope, ct, true);
            // Options whose mode is not "standard", or whose preview is empty, are skipped; if
            // none is left, the save stops with a 409.
            var selected = options.FirstOrDefault(n => n.Mode == "standard" && n.Preview != "")
                ?? throw new CardRuleException("XML numarası boş ve uygun ERP numara şablonu bulunamadı.", 409);
            await ErpNumbering.Consume(c, tx, scope, selected.Mode, selected.Id, selected.Preview, ct);
            input = input with
            {
                Number = selected.Preview,
                NumberingMode = "manual",
                NumberTemplateId = 0,
            };
        }
        return (InvoiceSaveReceipt)await Save(input, ct, false, null, c, tx, null, warehouses, program);
    }

    internal async Task<InvoiceSaveReceipt> SaveMelrolia(InvoiceEditInput input, SqlConnection db, SqlTransaction tx, int[] warehouses, CancellationToken ct)
    {
        input = input with { Kind = await DocumentListKind(input.Type, ct) };
        // Passes a fixed program code and the caller's warehouse list into the shared integration
        // path.
        return await SaveIntegrationInvoice(input, db, tx, "98-014-05", ct, warehouses);
    }
}
