/*
 * Guards the shared transfer/EFT voucher types 1 to 6 and prepares bank voucher report data for
 * printing.
 */
namespace BrivoVel.Application;

public static class BankVoucherDocumentRules
{
    public static void DemandType(int type) { if (type is < 1 or > 6) throw new ArgumentException("Bu işlem ortak havale/EFT fişleri için kullanılabilir."); }
    public static void DemandCopy(int type, bool invoiceModule)
    {
        DemandType(type);
        // The type is checked first, so an out-of-range type fails with ArgumentException even
        // when the voucher is linked to the invoice module.
        if (invoiceModule) throw new CardRuleException("Fatura modülüne bağlı banka fişi kendi belge ekranından kopyalanmalıdır.", 409);
    }

    public static ReportDataSnapshot ForPrint(ReportDataSnapshot snapshot) => snapshot with
    {
        Tables = snapshot.Tables.Select(t => t.Name == "BankaFisi" ? t with
        {
            Rows = t.Rows.Select(r =>
            {
                var values = new Dictionary<string, object?>(r);
                // Rows are copied, so only the returned snapshot carries the new count. A missing
                // or null count becomes 1, and overflow throws.
                values["YazdirilmaSayisi"] = checked(Convert.ToInt32(values.GetValueOrDefault("YazdirilmaSayisi") ?? 0) + 1);
                return values;
            }).ToArray()
        } : t).ToArray()
    };
}
