/*
 * Loads a production record with its lines inside one repeatable-read transaction and shapes it
 * for viewing, editing or copying. Copy reads the stored header and lines through Read, or starts
 * from a default header when id is not positive. It then enriches each line with material code,
 * name, units, line total and first barcode. Product, work order and recipe references are fetched
 * in the same transaction, and prices are hidden when the context forbids them. The transaction
 * commits before the result object is built.
 */
namespace BrivoVel.Server;

using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed partial class ProductionDocumentStore
{
    public async Task<object> Copy(int id, CancellationToken ct, bool inspect = false, bool component = false, bool copy = true)
    {
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var snapshot = id > 0 ? await Read(id, transaction, ct) : null;
        // Outside inspect mode, an existing record whose IsEmriId is zero or below is rejected
        // with status 409.
        if (!inspect && snapshot is not null && I(snapshot.Header, "IsEmriId") <= 0) throw new CardRuleException("Hızlı Üretim Kayıtları Düzenlenemez Kopyalanamaz!", 409, null);
        // A new record gets defaults: SktTarihi two years ahead, and Durumu 2 for component
        // production, otherwise 0.
        var header = snapshot is null ? new() { ["No"] = "", ["Tarih"] = DateTime.Now, ["SktTarihi"] = DateTime.Now.AddYears(2), ["Durumu"] = component ? 2 : 0, ["Miktar"] = 0m, ["GercekMiktar"] = 0m, ["Brm"] = "", ["BrmSira"] = 1, ["BrmCarpani"] = 1m, ["IsEmriId"] = 0, ["ReceteId"] = 0, ["MalzemeId"] = 0 } : new Dictionary<string, object?>(snapshot.Header);
        var lines = snapshot is null ? [] : snapshot.Lines.Select(r => new Dictionary<string, object?>(r)).ToList();
        foreach (var line in lines)
        {
            var material = await Material(I(line, "MalzemeId"), transaction, ct);
            line["Kodu"] = S(material, "Kodu");
            line["Adi"] = S(material, "Adi");
            line["units"] = InvoiceUnits.Read(material);
            // Line total is quantity times FIFO unit cost; for example, Miktar 4 and
            // FifoBrmMaliyet 2.5 give 10.
            line["SatirToplamTutar"] = N(line, "Miktar") * N(line, "FifoBrmMaliyet");
            // A BrmSira of 0 is looked up as unit 1, and an empty string is used when no barcode
            // row exists.
            line["Barkod"] = (await Rows(transaction, "SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WITH(HOLDLOCK) WHERE MalzemeId=@m AND BirimSira=@s ORDER BY ID", ct, ("@m", I(material, "MalzemeId")), ("@s", I(line, "BrmSira") == 0 ? 1 : I(line, "BrmSira"))))
                .FirstOrDefault()?.GetValueOrDefault("Barkod") ?? string.Empty;
            if (!context.CanPrices) HidePrices(line);
        }
        var product = I(header, "MalzemeId") > 0 ? await Material(I(header, "MalzemeId"), transaction, ct) : null;
        var units = product is null ? Array.Empty<object?>() : InvoiceUnits.Read(product).Cast<object?>().ToArray();
        var assignment = I(header, "IsEmriId") > 0 ? await Reference("UretimIsEmirleri", "IsEmriId", I(header, "IsEmriId"), transaction, ct) : null;
        var recipe = I(header, "ReceteId") > 0 ? await Reference("UretimReceteleri", "ReceteId", I(header, "ReceteId"), transaction, ct) : null;
        // Copying clears No, drops UretimId and zeroes each line ID, so the result carries none of
        // the source record's identifiers.
        if (copy) { header["No"] = ""; header.Remove("UretimId"); foreach (var copiedLine in lines) copiedLine["ID"] = 0; }
        if (!context.CanPrices) HidePrices(header);
        await transaction.CommitAsync(ct);
        // When copying, selected is 0 and copyOf holds the source id. Component is true if the
        // stored BilesenUretimi flag or the argument says so.
        return new { selected = copy ? 0 : id, version = copy ? null : snapshot?.Version, copyOf = copy ? id : 0, copyVersion = copy ? snapshot?.Version : null, component = (snapshot?.Header.GetValueOrDefault("BilesenUretimi") is true) || component, header, lines, quality = snapshot?.Quality ?? [], units, product = product is null ? null : new { code = S(product, "Kodu"), name = S(product, "Adi") }, assignment = assignment is null ? "" : S(assignment, "No"), finished = snapshot is not null && I(snapshot.Header, "Durumu") > 0, assoc = recipe is null ? null : RecipeInfo(recipe), locked = inspect };
    }
}
internal sealed record ProductionComponentInput(int[] Materials, decimal[] Quantities, decimal[] Factors);
internal sealed record ProductionComponentPlan(int Product, int Component, int Warehouse, decimal Quantity, decimal Factor, decimal? TargetAmount = null, DateTime? Date = null);
