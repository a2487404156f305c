/*
 * Supports the dispatch-note editor: it writes audit and number-warning log rows, gates and
 * assembles printouts, previews totals, cost and average due date, wraps saving, and reads linked
 * files, weighings and attachments. Most methods first call DispatchAuthorize with "read" or
 * "lookup" and keep every query scoped to menu.SirketNo. Writers take the caller's connection and
 * transaction, so their rows commit or roll back with the caller's work. DispatchChildren and
 * DispatchChildrenVersion are meant to be used together: the first loads child rows in a fixed
 * order, and the second turns them into a hex fingerprint.
 */
namespace BrivoVel.Server;

using System.Security.Cryptography;
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Builds one Log row for a dispatch action. The details text comes from the locked stored row,
    /// or from the passed header when no row matches the id and company. The previous-state HTML is
    /// always built from the header and lines the caller passes in.
    /// </summary>
    private async Task DispatchLog(SqlConnection c, SqlTransaction t, int id, string action, Dictionary<string, object> header, List<Dictionary<string, object>> lines, CancellationToken ct)
    {
        // Lock the owned root before reading its company and current business values.
        var current = (await Rows(c, t, "SELECT * FROM dbo.MalzemeFisleri WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? header;
        // A zero or missing CariId skips the customer lookup, so the Cari field is logged as null.
        var customerId = N(current, "CariId");
        var replacementCustomer = customerId > 0 ? (await Rows(c, t, "SELECT Kodu,Adi FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customerId), ("@company", menu.SirketNo))).SingleOrDefault() : null;

        var details = "Web App · " + ErpBusinessLog.Fields(("İşlem", "İrsaliye " + action), ("İrsaliye No", current.GetValueOrDefault("No")), ("İrsaliye Tarihi", current.GetValueOrDefault("Tarih")), ("Cari", replacementCustomer is null ? null : ErpBusinessLog.RecordName(replacementCustomer.GetValueOrDefault("Kodu"), replacementCustomer.GetValueOrDefault("Adi"))), ("Genel Toplam (TL)", current.GetValueOrDefault("GenelToplam")), ("Açıklama", current.GetValueOrDefault("Aciklama")));
        var actor = menu.AktifKullanici;
        // Exactly one of the three action flags is true. For example, "ekledi" sets Ekleme,
        // "sildi" sets Silme, and any other action string sets Degistirme.
        await Write(c, t, "Log", "ID", 0, new() { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · İrsaliye " + action, ["Details"] = details, ["KullaniciId"] = actor.Id, ["KullaniciAdiSoyadi"] = actor.DisplayName + " · Web App", ["SirketKodu"] = menu.SirketNo, ["ModuleNo"] = 3, ["ProgramNo"] = 1, ["KayitId"] = id, ["Ekleme"] = action == "ekledi", ["Silme"] = action == "sildi", ["Degistirme"] = action != "ekledi" && action != "sildi", ["OncekiHaliHtml"] = BrivoVel.Application.RecordAuditHtml.Create("İrsaliye önceki hali", header, lines, menu.SirketNo, actor.DisplayName + " · Web App") }, ct);
    }

    /// <summary>
    /// Collects number warnings for this company, number, date and record, then passes them with
    /// the caller's approval value to RequireConfirmation. The string that call returns is passed
    /// back to the caller unchanged. Passing checkChronology as false is forwarded to the warning
    /// rules.
    /// </summary>
    private async Task<string> CheckDispatchNumber(SqlConnection c, SqlTransaction t, string number, DateTime date, int id, string? approval, CancellationToken ct, bool checkChronology = true)
    {
        var warnings = await ErpElectronicDispatchNumberRules.Warnings(c, t, menu.SirketNo, number, date, id, settings.CommandTimeoutSeconds, ct, checkChronology);
        return ErpElectronicDispatchNumberRules.RequireConfirmation(menu.SirketNo, menu.AktifKullanici.Id, id, number, warnings, approval);
    }

    /// <summary>
    /// Returns the write task without awaiting it, so the caller must await it before committing or
    /// disposing the transaction.
    /// </summary>
    private Task LogDispatchNumber(SqlConnection c, SqlTransaction t, int id, string warning, CancellationToken ct)
    {
        var actor = menu.AktifKullanici;
        return ErpBusinessLog.Write(c, t, settings.CommandTimeoutSeconds, menu.SirketNo, actor.Id, actor.DisplayName, 3, 0, id, warning, false, ct);
    }

/// <summary>
/// Checks read permission before validating the id. It then opens a system-database connection and
/// denies any non-admin whose user row has DigerYetkiFiyatTutarsalAlanlarKapali present. Admins
/// skip that lookup.
/// </summary>
internal async Task DispatchPrintAccess(string kind, int id, CancellationToken ct)
        {
            await DispatchAuthorize(kind, "read", ct);
            if (id <= 0) throw new ArgumentException("İrsaliye seçin.");
            using var c = menu.SistemBaglantisiOlustur();
            await c.OpenAsync(ct);
            if (!menu.AktifKullanici.Admin && (await Rows(c, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", menu.AktifKullanici.Id))).Any(r => Present(r.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali")))) throw new ErpAccessDeniedException();
        }

/// <summary>
/// Authorization runs twice here: once inside DispatchPrintAccess, and once more to get the access
/// scope that DispatchRecord needs.
/// </summary>
internal async Task<(Dictionary<string, object?> H, List<Dictionary<string, object?>> Lines)> DispatchPrintRecord(SqlConnection c, SqlTransaction? t, string kind, int id, CancellationToken ct)
        {
            await DispatchPrintAccess(kind, id, ct);
            var access = await DispatchAuthorize(kind, "read", ct);
            var (h, lines) = await DispatchRecord(c, t, kind, id, access, ct);
            int invoice = (int)N(h, "FaturaId");
            // Each stock line must belong to this document. When the dispatch is linked to an
            // invoice, a line needs BelgeId equal to the invoice and IrsaliyeId equal to id.
            // Otherwise it needs the header's Turu and BelgeId equal to id. For example, with no
            // invoice, Turu 7 and id 42, a line with Turu 7 and BelgeId 42 passes.
            if (lines.Any(l => invoice > 0 ? N(l, "BelgeId") != invoice || N(l, "IrsaliyeId") != id : N(l, "Turu") != N(h, "Turu") || N(l, "BelgeId") != id)) throw new CardRuleException("İrsaliye stok satırlarının belge sahipliği uyuşmuyor; çıktı hazırlanmadı.", 409);
            // A linked invoice must match exactly one Belgeler row with the same company, customer
            // and mapped invoice type. Otherwise the print is denied.
            if (invoice > 0 && (await Rows(c, t, "SELECT BelgeId FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company AND CariId=@customer AND Turu=@type", ct, ("@id", invoice), ("@company", menu.SirketNo), ("@customer", (int)N(h, "CariId")), ("@type", DispatchDocumentTypes.InvoiceType((int)N(h, "Turu"))))).Count != 1) throw new ErpAccessDeniedException();
            return (h, lines);
        }

/// <summary>
/// The totals come from pure calculation. Outside Demo mode, currencies and extras are validated,
/// and the average due date is recalculated with no old lines. Only admins get cost and profit; for
/// example, Net 1000 and cost 750 give Profit 250.
/// </summary>
internal async Task<InvoiceAmounts> DispatchCalculate(DispatchEditInput request, CancellationToken ct)
        {
            await DispatchAuthorize(request.Document.Kind, "lookup", ct);
            var amounts = DispatchCalculations.Calculate(request);
            if (!Demo) { using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await ValidateCurrencies(c, null, request.Document, ct); await ValidateExtras(c, null, request.Document, ct, DispatchDocumentTypes.Program(request.Document.Kind)); var normalized = await DispatchPayments(c, null, request.Document, [], amounts, ct); amounts = amounts with { AverageDueDate = normalized.DueDate }; }
            if (!Demo && menu.AktifKullanici.Admin) { var cost = await DispatchPreviewCost(request.Document, ct); return amounts with { Cost = cost, Profit = amounts.Net - cost }; }
            return amounts;
        }

/// <summary>
/// The warning-log label joins id and number, so id 15 with number "A001" gives "15:A001".
/// </summary>
internal async Task<object> DispatchSave(DispatchEditInput request, CancellationToken ct, bool rollbackOnly = false, SqlConnection? batchConnection = null, SqlTransaction? batchTransaction = null, string? importProgram = null) =>
            await WithWarningLog(() => SaveAsync(request, ct, importProgram, batchConnection, batchTransaction, rollbackOnly), rollbackOnly, "İrsaliye", request.Document.Id + ":" + request.Document.Number);

/// <summary>
/// amounts.Lines is read by index, so it must have been calculated from the same lines in the same
/// order. A line with no PaymentId counts as 0.
/// </summary>
private async Task<InvoiceEditInput> DispatchPayments(SqlConnection c, SqlTransaction? t, InvoiceEditInput input, List<Dictionary<string, object?>> oldLines, InvoiceAmounts amounts, CancellationToken ct)
        {
            var resolved = await ResolvePaymentInput(c, t, input, oldLines, ct);
            input = resolved.Item1;
            var dueDate = InvoicePaymentPlanning.DispatchAverage(input.Date, input.Lines.Select((line, index) => new InvoicePaymentPlanLine(line.PaymentId ?? 0, amounts.Lines[index].Total)).ToArray(), resolved.Item2);
            return input with { DueDate = dueDate };
        }

        /// <summary>
        /// Each distinct material is loaded once and checked against the lookup scope before its
        /// units are resolved. The user's MaliyetleriHesaplama flag, read from the system database,
        /// is passed to InvoiceCost as a bool.
        /// </summary>
        private async Task<decimal> DispatchPreviewCost(InvoiceEditInput input, CancellationToken ct)
        {
            var access = await DispatchAuthorize(input.Kind, "lookup", ct);
            using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            // This transaction is never committed, so it rolls back when it is disposed.
            using var t = (SqlTransaction)await c.BeginTransactionAsync(ct);
            var materials = new Dictionary<int, Dictionary<string, object?>>();
            // A missing material and an out-of-scope material both raise the same access-denied
            // error.
            foreach (var id in input.Lines.Select(l => l.MaterialId).Distinct()) { var material = (await Rows(c, t, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException(); if (!RecordInScope(access, material)) throw new ErpAccessDeniedException(); materials[id] = material; }
            var units = input.Lines.Select(l => InvoiceUnits.Resolve(materials[l.MaterialId], l)).ToArray();
            using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
            var admin = (await Rows(system, null, "SELECT MaliyetleriHesaplama FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", menu.AktifKullanici.Id))).Single();
            return await InvoiceCost(c, t, input, units, Present(admin.GetValueOrDefault("MaliyetleriHesaplama")), ct);
        }

        private async Task<(List<Dictionary<string, object?>> Files, List<Dictionary<string, object?>> Weights)> DispatchChildren(SqlConnection c, SqlTransaction? t, int id, CancellationToken ct)
        {
            // Id 0 stands for an unsaved dispatch, which has no children.
            if (id == 0) return ([], []);
            // Inside a transaction, the child rows are update-locked and held until the
            // transaction ends.
            string hint = t == null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
            // Only the size and SHA-256 of each file body are read, not the bytes. TOP(101) is
            // enough to detect the 100-row limit.
            var files = await Rows(c, t, "SELECT TOP(101) Id,Aciklama,DosyaAdi,DosyaTuru,Uzanti,KullaniciId,DATALENGTH(Belge) Size,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) ContentHash FROM dbo.MalzemeFisiDokuman" + hint + " WHERE FisId=@id ORDER BY Id", ct, ("@id", id));
            var weights = await Rows(c, t, "SELECT TOP(101) w.*,k.KantarAdi WebKantarAdi,p.Plaka WebPlaka,p.Adi WebAdi,p.Soyadi WebSoyadi,p.Tel WebTel,m.Adi WebMalzeme,cu.Adi WebCari FROM dbo.KantarTartim w" + hint + " LEFT JOIN dbo.Kantarlar k ON k.Id=w.KantarId LEFT JOIN dbo.TasiyiciPersoneller p ON p.Id=w.TasiyiciId AND p.SirketKodu=@company LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=w.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler cu ON cu.CariId=w.CariId AND cu.SirketKodu=@company WHERE w.IrsaliyeId=@id ORDER BY w.Id", ct, ("@id", id), ("@company", menu.SirketNo));
            // With TOP(101), a count of 101 means more than 100 rows exist, and the request fails
            // with a 409.
            if (files.Count > 100 || weights.Count > 100) throw new CardRuleException("İrsaliye bağlı kayıt sınırını aşıyor.", 409);
            // A weighing with an empty SirketKodu is accepted. Only one that names a different
            // company is denied.
            if (weights.Any(w => !string.IsNullOrEmpty(S(w, "SirketKodu")) && S(w, "SirketKodu") != menu.SirketNo)) throw new ErpAccessDeniedException();
            return (files, weights);
        }

        /// <summary>
        /// Any change in a selected column, or in the row order, changes this fingerprint. The
        /// queries fix the order by Id.
        /// </summary>
        private static string DispatchChildrenVersion(List<Dictionary<string, object?>> files, List<Dictionary<string, object?>> weights) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { files, weights })));

        internal async Task<(byte[] Bytes, string FileName)> DispatchAttachment(string kind, int id, int fileId, CancellationToken ct)
        {
            var access = await DispatchAuthorize(kind, "read", ct);
            using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            // The dispatch record is loaded with the read scope first, and the file row must then
            // have FisId equal to that id.
            await DispatchRecord(c, null, kind, id, access, ct);
            var row = (await Rows(c, null, "SELECT DosyaAdi,Belge FROM dbo.MalzemeFisiDokuman WHERE Id=@file AND FisId=@id", ct, ("@file", fileId), ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // 20971520 bytes is 20 × 1024 × 1024. A null body or any body over that size fails
            // with a 409.
            var bytes = row.GetValueOrDefault("Belge") as byte[]; if (bytes == null || bytes.Length > 20971520) throw new CardRuleException("Belge eki yok veya20 MB sınırını aşıyor.", 409);
            // Path.GetFileName removes any directory part from the stored file name.
            return (bytes, Path.GetFileName(S(row, "DosyaAdi")));
        }

/// <summary>
/// A dispatch is eligible only when Turu is 7, 8 or 9 and neither GibeGonderildi nor GizliBelge is
/// present.
/// </summary>
private static bool ElectronicCheckEligible(Dictionary<string, object?> h) => N(h, "Turu") is 7 or 8 or 9 && !Present(h.GetValueOrDefault("GibeGonderildi")) && !Present(h.GetValueOrDefault("GizliBelge"));
}
