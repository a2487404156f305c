/*
 * Runs invoice maintenance actions (payment refresh, type conversion, VAT split and line merge)
 * inside the caller's connection and transaction. It also resolves quantities calculated from
 * measurements, loads mixed-package components and suggests invoice numbers. Maintenance works on
 * copies of the cancellation state's header, lines and movements. InvoiceMaintenanceRules mutates
 * those copies, the changed columns are written back row by row, and header changes go back to the
 * caller through the values dictionary. Rows read for maintenance are taken
 * WITH(UPDLOCK,HOLDLOCK), so they stay locked until the caller's transaction ends. Rows from
 * another company are filtered out by SirketKodu in SQL or rejected with ErpAccessDeniedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Returns false when the action does not apply to this invoice and true otherwise. False
    /// covers a -all payment on a non-candidate, a conversion from the wrong source type, or a
    /// conversion of a posted invoice.
    /// </summary>
    private async Task<bool> ApplyMaintenance(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, string kind, string action, Dictionary<string, object?> values, CancellationToken ct)
    {
        var h = new Dictionary<string, object?>(state.Header);
        int id = (int)N(h, "BelgeId"), type = (int)N(h, "Turu");
        // Only lines whose Turu equals the header Turu take part, and only movements whose Turu is
        // that value plus 20. For example, header Turu 3 selects movements with Turu 23. Working
        // on copies leaves the state dictionaries untouched while the rules mutate them.
        var lines = state.Lines.Where(l => N(l, "Turu") == type).Select(l => new Dictionary<string, object?>(l)).ToList();
        var movements = state.Movements.Where(m => N(m, "Turu") == type + 20).Select(m => new Dictionary<string, object?>(m)).ToList();
        // Nested and movement rows are target-company evidence, not blindly trusted payload.
        if (state.Lines.Any(l => S(l, "SirketKodu") != menu.SirketNo) || state.Movements.Any(m => S(m, "SirketKodu") != menu.SirketNo)) throw new ErpAccessDeniedException();
        if (action.StartsWith("payment", StringComparison.Ordinal))
        {
            // With the -all suffix, an invoice that PaymentCandidate rejects is skipped with false
            // rather than processed.
            if (action.EndsWith("-all", StringComparison.Ordinal) && !InvoiceMaintenanceRules.PaymentCandidate(h)) return false;
            // Locks the material cards of detail rows with Turu below 10 until the transaction
            // ends. A card belonging to another company aborts with access denied.
            var materials = await Rows(c, t, "SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu<10) ORDER BY MalzemeId", ct, ("@id", id));
            if (materials.Any(m => S(m, "SirketKodu") != menu.SirketNo)) throw new ErpAccessDeniedException();
            var g = await Rows(c, t, "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", (int)N(h, "CariId")), ("@company", menu.SirketNo));
            // SingleOrDefault gives null when no customer of this company matches, and
            // RefreshPayment then receives an empty payment code.
            var customer = g.SingleOrDefault();
            var i = await Rows(c, t, "SELECT * FROM dbo.OdemeTipleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY ID", ct, ("@company", menu.SirketNo));
            var definitions = i;
            // A line whose OdemeId points at a payment definition this company lacks stops the
            // action with 409 before anything is written. A zero or missing OdemeId is exempt.
            if (lines.Any(l => N(l, "OdemeId") is { } pid && pid > 0 && !definitions.Any(d => N(d, "ID") == pid))) throw new CardRuleException("Kalemin mevcut ödeme tanımı bu şirkette bulunamadı.", 409);
            // The last argument is true when the action name contains "empty".
            var due = InvoiceMaintenanceRules.RefreshPayment(h, lines, materials.ToDictionary(m => (int)N(m, "MalzemeId")), customer == null ? "" : S(customer, "OdemeKodu"), definitions, action.Contains("empty", StringComparison.Ordinal));
            values["Vade"] = due;
            foreach (var l in lines) await WriteSourceEntity(c, t, "BelgeDetaylari", "ID", (int)N(l, "ID"), new Dictionary<string, object?> { ["OdemeId"] = l.GetValueOrDefault("OdemeId") }, ct);
            foreach (var m in state.Movements.Where(m => N(m, "Turu") == type + 20)) await WriteSourceEntity(c, t, "CariHareketleri", "ID", (int)N(m, "ID"), new Dictionary<string, object?> { ["Vade"] = due }, ct);
            var movementIds = state.Movements.Where(m => N(m, "Turu") == type + 20).Select(m => N(m, "ID")).ToHashSet();
            // Settlement rows get the new due date only when their CariHareketId is one of the
            // selected movements. A settlement row from another company throws access denied.
            foreach (var settlement in await PaymentMovementRows(c, t, id, ct)) { if (S(settlement, "SirketKodu") != menu.SirketNo) throw new ErpAccessDeniedException(); if (movementIds.Contains(N(settlement, "CariHareketId"))) await Write(c, t, "OdemeHareketleri", "ID", (int)N(settlement, "ID"), new Dictionary<string, object?> { ["Vade"] = due }, ct); }
        }
        else if (action.StartsWith("convert-", StringComparison.Ordinal))
        {
            var (from, target) = InvoiceMaintenanceRules.Conversion(action);
            // A conversion whose source type differs from the invoice's Turu changes nothing and
            // returns false.
            if (type != from) return false;
            // The date lock is demanded before the posting check, so an invoice dated in a locked
            // period fails even if it would otherwise be skipped as posted.
            await ErpDocumentDateLock.Demand(c, t, menu.SirketNo, 38, (DateTime)h["Tarih"]!, "ERP bakım dönüşümü", settings.CommandTimeoutSeconds, ct);
            if (HasPosting(h)) return false;
            // Authorization is checked against the target invoice kind, not the source kind.
            string targetKind = await InvoiceKind(target, ct); string action2 = targetKind; await Authorize(action2, true, ct);
            InvoiceMaintenanceRules.ConvertType(action, h, lines, movements);
            values["Turu"] = target;
            foreach (var l in lines) await WriteSourceEntity(c, t, "BelgeDetaylari", "ID", (int)N(l, "ID"), new Dictionary<string, object?> { ["Turu"] = target, ["GirisCikisKodu"] = l.GetValueOrDefault("GirisCikisKodu") }, ct);
            // For convert-service, Borc, Alacak and AcikTutar are written as left by ConvertType,
            // and GirisCikisKodu is set to -1. Other conversions only move the movement's Turu to
            // target plus 20.
            foreach (var m in movements) await WriteSourceEntity(c, t, "CariHareketleri", "ID", (int)N(m, "ID"), action == "convert-service" ? new Dictionary<string, object?> { ["Turu"] = target + 20, ["Borc"] = m["Borc"], ["Alacak"] = m["Alacak"], ["GirisCikisKodu"] = -1, ["AcikTutar"] = m["AcikTutar"] } : new Dictionary<string, object?> { ["Turu"] = target + 20 }, ct);
        }
        else if (action is "vat" or "vat-selected")
        {
            var materials = await Rows(c, t, "SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu<10) ORDER BY MalzemeId", ct, ("@id", id));
            if (materials.Any(m => S(m, "SirketKodu") != menu.SirketNo)) throw new ErpAccessDeniedException();
            // SplitVat reprices the lines from the material cards and returns header columns,
            // which are copied into values. "vat" and "vat-selected" follow the same path here.
            foreach (var kv in InvoiceMaintenanceRules.SplitVat(type, lines, materials.ToDictionary(m => (int)N(m, "MalzemeId")))) values[kv.Key] = kv.Value;
            foreach (var line in lines) await WriteSourceEntity(c, t, "BelgeDetaylari", "ID", (int)N(line, "ID"), new[] { "BrmFiyati", "Net", "Brut", "Kdv", "KdvOran", "IskTutari" }.ToDictionary(k => k, k => line.GetValueOrDefault(k)), ct);
        }
        else if (action == "merge")
        {
            // Merging is refused with 409 for an invoice that is posted or already sent to GİB.
            if (HasPosting(h) || Present(h.GetValueOrDefault("GibeGonderildi"))) throw new CardRuleException("Muhasebeleşmiş veya GİB'e gönderilmiş faturanın kalemleri birleştirilemez.", 409);
            // Merge returns the rows that disappear. The remaining lines carry the merged
            // MergeAmounts columns.
            var materials = InvoiceMaintenanceRules.Merge(lines);
            // Each row to be deleted is checked for referencing rows through BelgeDetayId or
            // BelgeDetaylariId before anything is written. A referenced row therefore stops the
            // merge with nothing changed.
            foreach (var l in materials) await SqlRecordReferenceGuard.DemandNone(c, t, settings.CommandTimeoutSeconds, "BelgeDetaylari", "ID", (int)N(l, "ID"), new[] { "BelgeDetayId", "BelgeDetaylariId" }, (_, _, _) => false, ct);
            foreach (var line in lines.Except(materials)) await WriteSourceEntity(c, t, "BelgeDetaylari", "ID", (int)N(line, "ID"), InvoiceMaintenanceRules.MergeAmounts.ToDictionary(k => k, k => line.GetValueOrDefault(k)), ct);
            // Deletes run only after the remaining lines have been updated.
            foreach (var line in materials) await DeleteCancellationRow(c, t, "BelgeDetaylari", (int)N(line, "ID"), ct);
        }
        return true;
    }
    /// <summary>Resolve only measurement-calculated melrolia quantities.</summary>
    private async Task<InvoiceEditInput> ResolveMeasurements(SqlConnection c, SqlTransaction t, InvoiceEditInput input, CustomerAccess access, CancellationToken ct)
    {
        // Without a flagged line the input comes back unchanged, and no measurement data is read.
        if (!input.Lines.Any(l => l.Extra?.CalculateFromMeasurements == true)) return input;
        var materials = await DocumentMeasurementReader.Read(c, t, menu.SirketNo, access, input.Lines.Where(l => l.Extra?.CalculateFromMeasurements == true).Select(l => l.MaterialId), settings.CommandTimeoutSeconds, ct);
        var ordinary = new List<InvoiceLineInput>();
        foreach (var line in input.Lines)
        {
            // Measurements are validated on every line, whether or not it is flagged.
            var x = line.Extra; InvoiceLineMeasurements.Validate(x?.Measurements, "Fatura");
            if (x?.CalculateFromMeasurements != true) { ordinary.Add(line); continue; }
            var m = materials[line.MaterialId];
            // A flagged line keeps all its other fields. Only Quantity is replaced, by a value
            // resolved from the material's measurement data and the entered quantity. Line order
            // is preserved.
            ordinary.Add(line with { Quantity = InvoiceLineMeasurements.Resolve(m, x.Measurements, line.Quantity) });
        }
        return input with { Lines = ordinary.ToArray() };
    }
    /// <summary>
    /// Pairs amount lines with input lines by index, so amounts.Lines must follow the order of
    /// input.Lines and be no longer. A flagged line that has measurements gets them attached as
    /// LineMeasurements.
    /// </summary>
    private static InvoiceAmounts MeasurementAmounts(InvoiceEditInput input, InvoiceAmounts amounts) => amounts with { Lines = amounts.Lines.Select((l, i) => input.Lines[i].Extra?.CalculateFromMeasurements == true && input.Lines[i].Extra!.Measurements is { } m ? l with { LineMeasurements = m } : l).ToArray() };
    internal async Task<object> MixedPackage(string kind, int id, bool dispatch, CancellationToken ct)
    {
        // Dispatch callers authorize through DispatchAuthorize; other callers need lookup rights
        // for the kind first.
        if (!dispatch) await AuthorizeLookup(kind, ct);
        var access = dispatch ? await DispatchAuthorize(kind, "lookup", ct) : Demo ? new CustomerAccess(true, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<short>()) : await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Program(kind));
        // Demo mode returns an empty package of type 0 without opening a connection.
        if (Demo) return new { Type = 0, Components = Array.Empty<MixedPackageComponent>() };
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Component rows are loaded through FetchRow as well, so components pass the same company,
        // service-card and access checks as the root row.
        Task<Dictionary<string, object?>> Load(int rowId) => FetchRow(c, access, rowId, ct);
        var row = await Load(id); int type = (int)N(row, "Turu");
        var m = await DocumentMixedPackageStore.Components(c, null, menu.SirketNo, row, settings.CommandTimeoutSeconds, new Func<int, Task<Dictionary<string, object?>>>(Load), r => MaterialView(r, 5), ct);
        return new { Type = type, Components = m };
    }
    private async Task<object?> NumberCheck(SqlConnection c, string number, DateTime? date, bool eligible, CancellationToken ct)
    {
        // Only a 16-character number with a date is checked. Any other input, including a null
        // number, returns null.
        if (!eligible || number?.Length != 16 || date is null) return null;
        // 1753 is the lowest year the SQL Server datetime type accepts.
        if (date.Value.Year < 1753) throw new ArgumentException("Numara kontrol tarihi geçersiz.");
        // The first three characters select the series; for example, ABC0000000000042 reads the
        // latest document of series ABC.
        var latest = await InvoiceNumberSuggestionStore.Read(c, menu.SirketNo, number[..3], settings.CommandTimeoutSeconds, ct);
        if (latest is not null)
        {
            // If the latest document lies outside the user's sales scope, the result is a
            // non-suggestion, so its number and date are not revealed.
            try { await Scope("sales", latest.Id, ct); }
            catch (ErpAccessDeniedException) { return new { Suggested = false, Number = (string?)$"Serideki son belgenin numara/tarih bilgisi yetki kapsamınız dışında." }; }
            if (latest.Date is null) return new { Suggested = false, Number = (string?)"Serideki son belgenin tarihi geçersiz. ERP kaydını kontrol edin." };
        }
        // Today is taken in Turkey time, so the suggestion does not depend on the server's time
        // zone.
        var erpToday = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time");
        var suggestion = InvoiceNumberSuggestions.Create(number, date.Value, latest?.Number, latest?.Date, erpToday);
        return new { Suggested = true, suggestion.Number, suggestion.Date };
    }
    /// <summary>
    /// One material card of the active company under the user's card access; a missing, service
    /// (Turu 5) or hidden card is refused as access denied.
    /// </summary>
    private async Task<Dictionary<string, object?>> FetchRow(SqlConnection c, CustomerAccess access, int id, CancellationToken ct)
    {
        // ISNULL lets a card with a null Turu count as 0 and pass the filter. SingleOrDefault
        // throws if more than one row matches.
        var row = (await Rows(c, null, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company AND ISNULL(Turu,0)<>5", ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        EnsureRecordAccess(row, access, false);
        return row;
    }
}
