/*
 * Serves two read paths for cheque and note receipts: downloading a file attached to a saved
 * receipt, and assembling everything an edit screen needs. Both start from the graph that Read
 * loads, so its access checks apply before any extra query runs. Editor combines that graph, or
 * defaults for a new receipt, with company-scoped lookup lists into one anonymous result.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ChequeReceiptStore {
    public async Task<object> Attachment(int id, int fileId, CancellationToken ct) {
        var ncr = await Read(id, ct);
        // A file is served only if its id appears in the receipt's own document list, so a valid
        // file id from another receipt is refused.
        if (!ncr.Documents.Any(d => I(d, "Id") == fileId)) throw new ErpAccessDeniedException();
        // Single throws unless exactly one row matches both the file id and the receipt id.
        var file = (await Rows("SELECT DosyaAdi,Belge FROM dbo.CekSenetBordroDokumanBelge WHERE Id=@file AND BelgeId=@id", ct, ("@id", id), ("@file", fileId))).Single();
        // Path.GetFileName drops any directory part of the stored name; missing or non-byte
        // content becomes an empty array.
        return new ChequeAttachmentFile(Path.GetFileName(S(file, "DosyaAdi")), file.GetValueOrDefault("Belge") as byte[] ?? Array.Empty<byte>());
    }
    public async Task<object> Editor(int id, int type, int operation, int customer, CancellationToken ct) {
        // Only positive ids are loaded; zero or negative means a new receipt built from the passed
        // type, operation and customer.
        Graph? ncr = id > 0 ? await Read(id, ct) : null;
        if (ncr is not null) {
            type = I(ncr.Header, "Turu"); operation = I(ncr.Header, "IslemBordroTuru");
            // A saved receipt's type, operation and customer override the arguments, and a
            // differing positive customer is refused.
            if (customer > 0 && customer != I(ncr.Header, "CariId")) throw new ErpAccessDeniedException();
            customer = I(ncr.Header, "CariId");
        } else if (!ChequeReceiptMode.Supported(type)) ChequeOperationMode.Get(type, operation);
        DemandType(type); var cari = customer > 0 ? await Customer(customer, ct) : null;
        // Departments are limited to those the bank access lists unless access is unrestricted;
        // the default department below is picked from this filtered list.
        var departments = (await Rows("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", context.Bank.Company))).Where(d => context.Bank.Access.Unrestricted || context.Bank.Access.Departments.Contains(S(d, "code"))).ToArray();
        var currencies = await Rows("SELECT DovizTuru id,[MerkezBankasıKodu] code,Aciklama name FROM dbo.Dovizturleri ORDER BY DovizTuru", ct);
        var plasiyers = await Rows("SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu", ct, ("@company", context.Bank.Company));
        var projects = await Rows("SELECT ID id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu", ct, ("@company", context.Bank.Company));
        var banks = (await Rows("SELECT * FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND HesapTuru IN(0,4) ORDER BY HesapKodu", ct, ("@company", context.Bank.Company))).Where(Scoped).Select(r => new { id = I(r, "ID"), code = S(r, "HesapKodu"), name = S(r, "HesapAdi"), accountNo = S(r, "HesapNo"), iban = S(r, "Iban"), branch = S(r, "Sube") });
        var cards = new List<object>();
        if (ncr is not null) {
            // Types 11 and above use the Senetler schema, lower ones Cekler; the same split picks
            // the bank fields copied further down.
            var splits = await SqlRecordSchema.Read(connection, tx, type >= 11 ? "Senetler" : "Cekler", timeout, ct);
            foreach (var l in ncr.Lines) {
                // Each line must match exactly one card by CekSenetId.
                var c = ncr.Cards.Single(c => I(c, "Id") == I(l, "CekSenetId"));
                // Non-zero line amounts override the card's; the rate is recomputed only when the
                // line has a foreign amount, e.g. Tutar 3000 and DovizTutari 100 give 30 before
                // column conversion, otherwise the card's rate is kept.
                var cline = new Dictionary<string, object?>(c) {
                    ["Tutar"] = N(l, "Tutar") != 0 ? l["Tutar"] : c.GetValueOrDefault("Tutar"),
                    ["DovizTutari"] = N(l, "DovizTutari") != 0 ? l["DovizTutari"] : c.GetValueOrDefault("DovizTutari"),
                    ["DovizKuru"] = N(l, "DovizTutari") != 0 ? SqlErpDecimalConversion.Column(splits, "DovizKuru", N(l, "Tutar") / N(l, "DovizTutari")) : c.GetValueOrDefault("DovizKuru"),
                    ["ProjeId"] = l.GetValueOrDefault("ProjeId")
                };
                if (type >= 11) foreach (var name in new[] { "Banka", "BankaId", "BankaHesapNo", "BankaIBAN" }) cline[name] = l.GetValueOrDefault(name);
                cards.Add(new { line = Wire(l), card = Wire(c), cariSplit = Wire(cline), splits = ncr.Splits.Where(c => I(c, "Id") == I(l, "CekSenetId")).Select(Wire) });
            }
        } var header = ncr?.Header ?? new Dictionary<string, object?> { ["Turu"] = type, ["No"] = "", ["Tarih"] = DateTime.Now, ["CariId"] = customer, ["BolumKodu"] = departments.FirstOrDefault(d => S(d, "code") == context.DefaultDepartment)?.GetValueOrDefault("code") ?? departments.FirstOrDefault()?.GetValueOrDefault("code"), ["Durumu"] = 0, ["GizliBelge"] = context.CanHidden && context.DefaultHidden ? true : context.CanHidden && context.ActualVisibility ? null : false, ["Teminat"] = false, ["PlasiyerId"] = cari?.GetValueOrDefault("PlasiyerId") };
        // For a new receipt the header gets an empty number, today's date and the customer's
        // plasiyer, and GizliBelge is true when hidden is allowed and default, null when allowed
        // with actual visibility, else false.
        return new { id, type, operation, mode = ChequeReceiptSelection.For(type, operation), scope = context.Scope, version = Version(ncr), header = Wire(header), customer = cari is null ? null : new { id = customer, code = S(cari, "Kodu"), name = S(cari, "Adi") }, cards, documents = ncr?.Documents.Select(d => new { id = I(d, "Id"), name = S(d, "DosyaAdi"), description = S(d, "Aciklama"), size = I(d, "Size") }), departments, currencies, plasiyers, projects, banks, extendedDetails = context.Detailed, actualVisibility = context.ActualVisibility, canHidden = context.CanHidden, bank = ChequeReceiptMode.Supported(type) || ChequeOperationMode.Supported(type) };
    }
}
