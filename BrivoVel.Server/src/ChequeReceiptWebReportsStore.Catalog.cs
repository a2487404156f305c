
/*
 * Builds tabular report data for a cheque or promissory-note receipt, and defines the save payload
 * and the loaded receipt graph. Report runs inside Atomic: it checks admin access, reads the
 * receipt graph, resolves the customer and the bank account, then turns each receipt line and its
 * card into one row. The catalog's column order sets which field lands where. Admin access is
 * checked again before the snapshot is returned.
 */
namespace BrivoVel.Server;

internal sealed partial class ChequeReceiptStore
{
    /// <summary>
    /// The words callback renders an amount as text. It is used per card and, for cheques, once
    /// more for the header total.
    /// </summary>
    internal Task<BrivoVel.Application.ReportDataSnapshot> Report(int id, bool notes, ReportDataCatalog catalog, Func<decimal, string> words, CancellationToken ct) => Atomic(async () =>
    {
        admin();
        var g = await Read(id, ct);
        var h = g.Header;
        var type = I(h, "Turu");
        // Note receipts must have type 11–14 and cheque receipts type 1–4. A mismatch throws
        // before any row is built.
        if ((notes && type is not (11 or 12 or 13 or 14)) || (!notes && type is not (1 or 2 or 3 or 4))) throw new ArgumentException("Bordro ile çek/senet çıktı türü uyuşmuyor.");
        var customer = I(h, "CariId") > 0 ? await Customer(I(h, "CariId"), ct) : [];
        // The bank lookup is limited to the context company, and a missing row is treated as
        // access denied. A zero BankaId gives an empty dictionary, which must still pass Scoped.
        var bank = I(h, "BankaId") > 0
            ? (await Rows("SELECT * FROM dbo.BankaHesaplari WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(h, "BankaId")), ("@company", context.Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException()
            : [];
        if (!Scoped(bank)) throw new ErpAccessDeniedException();
        var table = notes ? "SenetBordrosu" : "CekBordrosu"; var columns = catalog.Table("DataSetFinans", table, []).Columns; var rows = new List<Dictionary<string, object?>>();
        foreach (var movement in g.Lines)
        {
            // One mismatched line aborts the whole report, so a partial row list is never
            // returned.
            if (!B(movement, notes ? "Senet" : "Cek")) throw new BrivoVel.Application.CardRuleException("Bordro satırının çek/senet bayrağı uyuşmuyor; kısmi çıktı oluşturulmadı.", 409, null);
            // Single throws if no card, or more than one card, matches the line's CekSenetId.
            var card = g.Cards.Single(c => I(c, "Id") == I(movement, "CekSenetId"));
            if (card.GetValueOrDefault("Tutar") is null) throw new BrivoVel.Application.CardRuleException("Bordrodaki kartın tutarı tanımlı değil.", 409, null);
            Dictionary<string, object?> row = new();
            // Columns are addressed by index. Notes need at least 19 catalog columns and cheques
            // need 30.
            void put(int i, object? value) => row[columns[i].Name] = value;
            put(0, h.GetValueOrDefault("No")); put(1, h.GetValueOrDefault("Tarih")); put(2, TypeName(type)); put(3, S(customer, "Kodu")); put(4, S(customer, "Adi")); put(5, S(bank, "HesapKodu")); put(6, S(bank, "HesapAdi"));
            put(7, card.GetValueOrDefault("No")); put(8, card.GetValueOrDefault("Vade")); put(9, card.GetValueOrDefault("Tutar")); put(10, card.GetValueOrDefault("DovizTutari"));
            // Notes keep the numeric currency type as an invariant string. Cheques look up the
            // central-bank code and fall back to "TRY" when no row exists.
            if (notes) { put(11, I(card, "DovizTuru").ToString(System.Globalization.CultureInfo.InvariantCulture)); } else { var currency = (await Rows("SELECT [MerkezBankasıKodu] code FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct, ("@id", I(card, "DovizTuru")))).SingleOrDefault(); put(11, currency is null ? "TRY" : S(currency, "code")); }
            put(12, card.GetValueOrDefault("BorcluAdi")); put(13, card.GetValueOrDefault("BorcluVergiNoTckNo")); put(14, card.GetValueOrDefault("SeriNo")); put(15, card.GetValueOrDefault("OdemeYeri")); put(16, words(N(card, "Tutar")));
            if (notes) { put(17, h.GetValueOrDefault("Aciklama")); put(18, OperationName(type, I(h, "IslemBordroTuru"), true)); }
            else { put(17, card.GetValueOrDefault("Banka")); put(18, card.GetValueOrDefault("BorcluAdi")); put(19, h.GetValueOrDefault("BordroOrtVade")); put(20, h.GetValueOrDefault("CariOrtVade")); put(21, h.GetValueOrDefault("ValorGun")); put(22, h.GetValueOrDefault("ValorTutar")); put(23, card.GetValueOrDefault("BankaHesapNo")); put(24, S(customer, "Adres")); put(25, S(customer, "Il")); put(26, S(customer, "Ilce")); put(27, h.GetValueOrDefault("Tutar") is null ? null : words(N(h, "Tutar"))); put(28, h.GetValueOrDefault("Aciklama")); put(29, OperationName(type, I(h, "IslemBordroTuru"), false)); }
            rows.Add(row);
        }
        admin();
        return new BrivoVel.Application.ReportDataSnapshot("DataSetFinans", table, notes ? "XtraReportSenetBordrosu" : "XtraReportCekBordrosu", [catalog.Table("DataSetFinans", table, rows)]);
    }, ct);

    /// <summary>
    /// AccountingPrompt is true only when the context flag is set, Status is 0 and Hidden is not
    /// true. A null Hidden counts as visible.
    /// </summary>
    private object SaveReceipt(int id, BrivoVel.Application.ChequeReceiptInput input, decimal total, DateTime? due)
            => new
            {
                Id = id,
                Number = input.Number.Trim(),
                Total = total,
                Due = due,
                AccountingPrompt = context.AccountingPrompt && input.Status == 0 && input.Hidden != true,
                Owner = $"{context.Bank.UserId}:{context.Bank.CompanyId}"
            };

    private sealed record Graph(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, List<Dictionary<string, object?>> Cards,
            List<Dictionary<string, object?>> Movements, List<Dictionary<string, object?>> History, List<Dictionary<string, object?>> Splits,
            List<Dictionary<string, object?>> Banks, List<Dictionary<string, object?>> Documents)
    { }
}
