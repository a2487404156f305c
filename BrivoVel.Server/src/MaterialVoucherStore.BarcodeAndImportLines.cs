/*
 * Resolves a scanned barcode or material code to exactly one material and unit sequence, and lists
 * import-linked document lines with cost-inclusive pricing. ImportRows finds detail lines of type
 * 1 or 11 whose parent document carries an import id. ImportLines turns each of those rows into an
 * item and prices it through ImportAmount. All queries are limited to the current company and
 * scope.
 */
using System.Security.Cryptography;
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class MaterialVoucherStore
{
    /// <summary>
    /// The value is trimmed, and matched either as a material code (sequence 1) or as a barcode
    /// (its BirimSira, or 1). Only active materials outside types 4 and 5 match. Identical (id,
    /// sequence) pairs collapse into one, so a code and a barcode naming the same unit count once.
    /// Zero or several distinct pairs raise ArgumentException.
    /// </summary>
    internal async Task<object> Barcode(string value, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 100) throw new ArgumentException("Barkod veya malzeme kodu girin.");
        var choices = (await Rows(null, """
SELECT m.MalzemeId id,1 sequence FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu NOT IN(4,5) AND m.Kodu=@value
UNION SELECT m.MalzemeId id,COALESCE(b.BirimSira,1) sequence FROM dbo.Malzemeler m JOIN dbo.MalzemeBarkodlari b ON b.MalzemeId=m.MalzemeId WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu NOT IN(4,5) AND b.Barkod=@value
""", ct, new("@company", context.Company), new("@value", value.Trim())))
            .DistinctBy(r => (I(r, "id"), I(r, "sequence"))).ToArray();
        if (choices.Length != 1) throw new ArgumentException(choices.Length == 0 ? "Barkod veya malzeme kodu bulunamadı." : "Barkod birden fazla malzeme/birime bağlı; rehberden seçim yapın.");
        // The Material result is discarded; the call must complete without throwing before the
        // choice is returned.
        await Material(I(choices[0], "id"), null, ct);
        return new { materialId = I(choices[0], "id"), sequence = I(choices[0], "sequence") };
    }
    /// <summary>
    /// A materialId or importId of 0 turns that filter off. ResolvedImport comes from Belgeler for
    /// type 1 and from MalzemeFisleri for type 11, and only parents with Durumu 0 qualify. Rows are
    /// ordered newest first, with type 1 before type 11 on the same date.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> ImportRows(int materialId, int importId, CancellationToken ct, SqlTransaction? transaction = null) =>
        await Rows(transaction, $"""
SELECT d.*,CASE WHEN d.Turu=1 THEN b.IthalatId WHEN d.Turu=11 THEN f.IthalatId ELSE d.IthalatFisiId END ResolvedImport
FROM dbo.BelgeDetaylari d
LEFT JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND d.Turu=1 AND b.SirketKodu=@company AND b.Durumu=0
LEFT JOIN dbo.MalzemeFisleri f ON f.Id=d.BelgeId AND d.Turu=11 AND f.SirketKodu=@company AND f.Durumu=0
WHERE d.SirketKodu=@company AND (@material=0 OR d.MalzemeId=@material)
AND ((d.Turu=1 AND b.IthalatId>0) OR (d.Turu=11 AND f.IthalatId>0))
AND (@import=0 OR b.IthalatId=@import OR f.IthalatId=@import)
AND {MovementScope("d")} AND ((d.Turu=1 AND {MovementScope("b")}) OR (d.Turu=11 AND {MovementScope("f")}))
ORDER BY d.Tarih DESC,CASE WHEN d.Turu=1 THEN 0 ELSE 1 END,d.ID DESC
""", ct, new("@company", context.Company), new("@material", materialId), new("@import", importId));

    /// <summary>
    /// Throws ErpAccessDeniedException when the HidePrices policy is set. ImportLines catches it
    /// and drops that row.
    /// </summary>
    private async Task<object> ImportAmount(Dictionary<string, object> detail, decimal factor, CancellationToken ct)
    {
        if (B(policy, "HidePrices")) throw new ErpAccessDeniedException();
        var import = await Lookup(null, "DisTicaretIthalatFisleri", "Id", I(detail, "ResolvedImport"), ct, true);
        // The base quantity falls back to Miktar times BrmCarpani, and each of these counts as 1
        // when not positive. For example, Miktar 0 and BrmCarpani 2.5 give 2.5.
        decimal length = N(detail, "AnaMiktari"); if (length <= 0) length = (N(detail, "Miktar") > 0 ? N(detail, "Miktar") : 1) * (N(detail, "BrmCarpani") > 0 ? N(detail, "BrmCarpani") : 1); if (length <= 0) length = 1;
        decimal cost = N(detail, "Net") + N(detail, "YansiyanDisTicaretMasraflari") - N(detail, "YansiyanFiyatFarkiHizmetBedeliGelirleri") + N(detail, "YansiyanGiderlerNet") + N(detail, "YansiyanAntrepoMasraflariNet");
        decimal unit = N(detail, "Net") / length + N(detail, "YansiyanDisTicaretMasraflariFiyat") - N(detail, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat") + N(detail, "YansiyanGiderlerNetFiyat") + N(detail, "YansiyanAntrepoMasraflariFiyat");
        // For example, Net 1000, length 50 and zero per-unit charges give a unit of 20. If unit is
        // near zero, total cost / length is used instead.
        if (unit <= .0001m) unit = cost / length;
        int currency = I(detail, "DovizTuru");
        // A currency of 1 or less is replaced only by a lookup on the import's central-bank code
        // that yields a value above 1.
        if (currency <= 1) { var currencies = await Rows(null, "SELECT DovizTuru FROM dbo.Dovizturleri WHERE MerkezBankasıKodu=@code", ct, ("@code", S(import, "DovizTuru"))); var found = currencies.FirstOrDefault(); if (found is not null && I(found, "DovizTuru") > 1) currency = I(found, "DovizTuru"); }
        if (currency == 0) currency = 1;
        decimal rate = N(detail, "DovizKuru"); if (rate <= 0) rate = N(import, "DovizKuru"); if (rate <= 0) rate = 1;
        // sourceUnitAmount is the converted amount divided by rate. For example, unit 22, factor 1
        // and rate 2 give 11.
        return new { unitAmount = DecimalText(unit * factor), sourceUnitAmount = DecimalText(unit * factor / rate), currency, rate = DecimalText(rate), importId = I(detail, "ResolvedImport"), reference = InScope(import) ? string.Join(" · ", new[] { S(import, "No"), S(import, "CariHesapAdi") }.Where(s => s != "")) : "", note = "İthalat masraf dahil maliyet" };
    }

    internal async Task<object> ImportLines(int id, CancellationToken ct)
    {
        await Lookup(null, "DisTicaretIthalatFisleri", "Id", id, ct, true);
        var rows = await ImportRows(0, id, ct); var items = new List<object>();
        // Out-of-scope rows are skipped. A price-access denial drops only that row. Pricing treats
        // a non-positive factor as 1, while the factor field shows the raw value.
        foreach (var row in rows) { try { var material = await Material(I(row,"MalzemeId"), null, ct); if (InScope(row)) items.Add(new { ID = I(row,"ID"), materialId = I(row,"MalzemeId"), code = S(material,"Kodu"), name = S(material,"Adi"), quantity = DecimalText(N(row,"Miktar")>0?N(row,"Miktar"):1), sequence = I(row,"BrmSira")>0?I(row,"BrmSira"):1, units = InvoiceUnits.Read(material), description = S(row,"Aciklama"), providerDetailID = I(row,"ID"), factor = DecimalText(N(row,"BrmCarpani")), pricing = await ImportAmount(row, N(row,"BrmCarpani")>0?N(row,"BrmCarpani"):1, ct) }); } catch (ErpAccessDeniedException) { } }
        return new { items };
    }
    /// <summary>
    /// Returns a copy with Quantity recomputed from dimensions only when CalculateFromMeasurements
    /// is set.
    /// </summary>
    private static MaterialVoucherLine ResolveMeasurements(MaterialVoucherLine line, Dictionary<string, object> material) =>
        !line.CalculateFromMeasurements ? line : line with { Quantity = InvoiceLineMeasurements.Resolve(material, line.Dimensions?.ToDictionary(p => p.Key, p => (decimal?)p.Value), line.Quantity) };

    /// <summary>
    /// Maps a row onto T through a JSON round trip, so keys must match T's property names.
    /// </summary>
    private static T PostingRow<T>(Dictionary<string, object> row) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(row))!;
}
