/*
 * Runs production panel commands and quality or auto-control measurements against the shared SQL
 * connection. Each entry point opens its own transaction and reloads the order, stage and optional
 * serial-lot state through PanelRead. It then rejects stale client data by comparing versions and
 * writes through Write and Exec. It records an audit entry through PanelAudit before committing.
 * The transaction is disposed in a finally block, so any exception thrown before the commit rolls
 * back every write made by that call. PanelMeasurementRead builds the snapshot used both when a
 * measurement form is opened and when it is saved, so the save re-checks the data the client was
 * shown.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Xml.Serialization;
using ExcelDataReader;
using ImageMagick;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Net.Http.Headers;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class ProductionDocumentStore
{
    /// <summary>
    /// Handles one panel action, chosen by input.Action and returning { passed = true }.
    /// "serial-add" creates a serial lot. The three delete actions remove a serial, a personnel
    /// work record or an auto-control result. Every other action is a preparation or production
    /// start or stop that goes through PanelTransition.
    /// </summary>
    internal async Task<object> PanelCommand(ProductionPanelCommand input, CancellationToken ct)
    {
        Scope(input.Scope);
        // A null Personnel array passes this check, and the later steps treat it as empty. More
        // than 1000 entries, or a negative machine id, is rejected before the transaction opens.
        if (input.Personnel is { Length: > 1000 } || input.Machine < 0) throw new ArgumentException("Üretim girdileri geçersiz.");
        // Serializable isolation, together with the UPDLOCK,HOLDLOCK reads below, keeps the locks
        // on every row and range read until the commit. Concurrent commands on the same order
        // therefore run one after another.
        var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        try
        {
            var state = await PanelRead(input.Order, input.Stage, input.Serial, t, ct);
            PanelCheck(state, input.Version);
            if (state.Order.GetValueOrDefault("Kapatildi") is true) throw new CardRuleException("İş emri kapatılmış. Yeniden yükleyin.");
            // When the order has this flag set, timing and running flags live on the selected
            // UretimSeriLot row rather than on the stage row.
            bool serial = state.Order.GetValueOrDefault("MiktarBasinaLotveKaliteKontrololsun") is true;
            if (input.Action == "serial-add")
            {
                if (string.IsNullOrWhiteSpace(input.Number)) throw new ArgumentException("Seri Lot No Girilmemiş!");
                // Under serializable isolation the range lock stops two concurrent requests from
                // both finding no row and inserting the same number on one order.
                if ((await Rows(t, "SELECT Id FROM dbo.UretimSeriLot WITH(UPDLOCK,HOLDLOCK) WHERE IsEmriId=@id AND SeriLotNo=@no", ct, ("@id", input.Order), ("@no", input.Number))).Count > 0) throw new CardRuleException("İlgili iş emrinde seri/lot no zaten kayıtlı.");
                await Write(t, "UretimSeriLot", "Id", 0, new() { ["IsEmriId"] = input.Order, ["MalzemeId"] = I(state.Order, "MalzemeId"), ["KaliteKontrolId"] = I(state.Order, "KaliteKontrolId"), ["KaliteKontrolEdildi"] = false, ["SeriLotNo"] = input.Number, ["Miktar"] = input.Quantity, ["Tamamlandi"] = false, ["UretimId"] = 0, ["IsEmriAsamaId"] = 0 }, ct);
            }
            else if (input.Action is "serial-delete" or "personnel-delete" or "auto-delete")
            {
                // The permission and the explicit confirmation are checked before any row is
                // looked up, for all three delete actions.
                if (!context.CanDeleteSerial) throw new ErpAccessDeniedException();
                if (!input.Confirmed) throw new ArgumentException("Silme onayı gerekiyor.");
                string extra;
                if (input.Action == "serial-delete")
                {
                    if (state.Serial is null) throw new ArgumentException("Seri/lot seçin.");
                    // This per-row version check is separate from the panel version checked by
                    // PanelCheck, so an edit to the lot itself since loading also blocks the
                    // delete.
                    if (PanelRecordVersion(state.Serial) != input.RecordVersion) throw new CardRuleException("Seri/lot değişti. Yeniden yükleyin.");
                    extra = S(state.Serial, "SeriLotNo") + " · Miktar: " + N(state.Serial, "Miktar");
                    // Filtering on the order as well means a serial id belonging to another order
                    // deletes nothing.
                    await Exec(t, "DELETE dbo.UretimSeriLot WHERE Id=@id AND IsEmriId=@order", ct, ("@id", input.Serial), ("@order", input.Order));
                }
                else if (input.Action == "personnel-delete")
                {
                    var rows = await Rows(t, "SELECT p.*,n.Kodu,n.Adi FROM dbo.UretimAsamalariPersonel p WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Personel n ON n.PersonelId=p.PersonelId AND n.SirketKodu=@c WHERE p.Id=@id AND p.IsEmriAsamaId=@stage", ct, ("@id", input.Record), ("@stage", input.Stage), ("@c", context.Company));
                    var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                    if (PanelRecordVersion(row) != input.RecordVersion) throw new CardRuleException("Personel çalışması değişti. Yeniden yükleyin.");
                    extra = S(row, "Kodu") + " · " + S(row, "Adi");
                    await Exec(t, "DELETE dbo.UretimAsamalariPersonel WHERE Id=@id", ct, ("@id", input.Record));
                }
                else
                {
                    var rows = await Rows(t, "SELECT * FROM dbo.UretimOtoKontrolSonuc WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND IsEmriId=@order", ct, ("@id", input.Record), ("@order", input.Order));
                    var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                    if (PanelRecordVersion(row) != input.RecordVersion) throw new CardRuleException("Oto kontrol sonucu değişti. Yeniden yükleyin.");
                    extra = "Oto Son Kontrol " + input.Record + " · " + S(row, "DetayliNot");
                    // The detail rows go first, in the same batch, so no detail is left pointing
                    // at a removed result header.
                    await Exec(t, "DELETE dbo.UretimOtoKontrolSonucDetaylari WHERE OtoKontrolSonucId=@id; DELETE dbo.UretimOtoKontrolSonuc WHERE Id=@id", ct, ("@id", input.Record));
                }
                // Delete actions audit with the flag set and a text describing the removed row,
                // then commit and return here, skipping the common audit at the end.
                await PanelAudit(t, state, input.Action, ct, true, extra);
                await t.CommitAsync(ct);
                return new { passed = true };
            }
            else
            {
                // The transition check and the machine check both run before any write, so a
                // rejected action changes nothing.
                PanelTransition(state, input.Action, input.Machine, input.Personnel?.Length ?? 0);
                await PanelMachine(input.Machine, t, ct);
                // current and table pick the row whose running flag and times change: the serial
                // lot row in serial mode, otherwise the stage row.
                var current = serial ? state.Serial! : state.Stage;
                string table = serial ? "UretimSeriLot" : "UretimIsEmriAsamalari";
                int id = I(current, "Id");
                // One local timestamp is shared by every column this command writes, so related
                // start and end fields match exactly.
                var now = DateTime.Now;
                if (input.Action == "prepare-start")
                {
                    // The two tables name the preparation start column differently, so the key is
                    // chosen by mode.
                    var values = new Dictionary<string, object?> { ["HazirlikCalisiyor"] = true, [serial ? "HazirlikBaslama" : "HazirlikBaslangicZamani"] = now };
                    if (serial)
                    {
                        values["IsEmriAsamaId"] = input.Stage;
                        // In serial mode the preparation start is also stamped on the
                        // UretimAsamalari run that PanelWork returns.
                        int work = await PanelWork(state, t, ct, true);
                        await Write(t, "UretimAsamalari", "Id", work, new() { ["HazirlikBaslangicZamani"] = now }, ct);
                    }
                    await Write(t, table, "Id", id, values, ct);
                }
                else if (input.Action == "prepare-stop")
                {
                    var values = new Dictionary<string, object?> { ["HazirlikCalisiyor"] = false, [serial ? "HazirlikBitis" : "HazirlikBitisZamani"] = now };
                    // The stage's active machine is updated in both modes, not just in serial
                    // mode.
                    await Write(t, "UretimIsEmriAsamalari", "Id", input.Stage, new() { ["AktifMakineId"] = input.Machine }, ct);
                    if (serial)
                    {
                        if (current.GetValueOrDefault("HazirlikBaslama") is not DateTime started) throw new CardRuleException("Hazırlık başlangıcı bulunamadı.");
                        // Preparation time accumulates across cycles. With a stored 10 and Minutes
                        // returning 25, the new total is 35.
                        decimal total = N(current, "ToplamHazirlikDk") + ProductionPanelRules.Minutes(started, now);
                        values["ToplamHazirlikDk"] = total;
                        values["AktifMakineId"] = input.Machine;
                        values["IsEmriAsamaId"] = input.Stage;
                        int work = await PanelWork(state, t, ct, true);
                        await Write(t, "UretimAsamalari", "Id", work, new() { ["HazirlikBitisZamani"] = now, ["HazirlikToplamDakika"] = total }, ct);
                        await PanelPersonnel(input.Personnel ?? [], work, state, now, t, ct, false);
                    }
                    await Write(t, table, "Id", id, values, ct);
                }
                else if (input.Action == "production-start")
                {
                    // Without serials, each production start creates a new UretimAsamalari run
                    // linked to the order and stage. With serials, the run comes from PanelWork.
                    int work = serial ? await PanelWork(state, t, ct, true)
                        : await Write(t, "UretimAsamalari", "Id", 0, new() { ["AsamaId"] = I(state.Stage, "AsamaId"), ["AsamaIsEmriId"] = input.Stage, ["IsEmriId"] = input.Order }, ct);
                    var values = new Dictionary<string, object?> { ["UretimCalisiyor"] = true, [serial ? "UretimBaslama" : "UretimBaslamaZamani"] = now };
                    // A serial that already has a production start keeps it, so resuming counts
                    // from the first start rather than from now.
                    var started = serial && current.GetValueOrDefault("UretimBaslama") is DateTime begun ? begun : now;
                    var job = new Dictionary<string, object?> { ["BaslamaZamani"] = started, ["DurumKodu"] = 1, ["DurumYazi"] = "Üretiliyor..", ["MakineId"] = input.Machine };
                    if (!serial)
                    {
                        job["HazirlikBaslangicZamani"] = current.GetValueOrDefault("HazirlikBaslangicZamani");
                        job["HazirlikBitisZamani"] = current.GetValueOrDefault("HazirlikBitisZamani");
                        // The preparation minutes are stored only when both preparation times are
                        // dates. Otherwise the run gets no preparation total.
                        if (job["HazirlikBaslangicZamani"] is DateTime prepareStarted && job["HazirlikBitisZamani"] is DateTime prepareEnded) job["HazirlikToplamDakika"] = ProductionPanelRules.Minutes(prepareStarted, prepareEnded);
                    }
                    await Write(t, "UretimAsamalari", "Id", work, job, ct);
                    await Write(t, table, "Id", id, values, ct);
                    await PanelPersonnel(input.Personnel ?? [], work, state, started, t, ct, serial);
                }
                else if (input.Action == "production-stop")
                {
                    if (input.StopReason is < 0 or > 3) throw new ArgumentException("Durma nedeni geçersiz.");
                    int work = await PanelWork(state, t, ct, false);
                    // The run row is re-read with update locks so its start time and machine are
                    // read under this transaction.
                    var lock_ = await Rows(t, "SELECT * FROM dbo.UretimAsamalari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id", ct, ("@id", work));
                    var job = lock_.Single();
                    if ((serial ? current.GetValueOrDefault("UretimBaslama") : job.GetValueOrDefault("BaslamaZamani")) is not DateTime started) throw new CardRuleException("Üretim başlangıcı bulunamadı.");
                    // In serial mode the elapsed minutes are added to the serial's earlier total.
                    // Without serials only this run's minutes are stored.
                    decimal total = ProductionPanelRules.Minutes(started, now) + (serial ? N(current, "ToplamUretimDk") : 0);
                    await Write(t, "UretimAsamalari", "Id", work, new() { ["BitisZamani"] = now, ["ToplamDakika"] = total, ["DurumKodu"] = input.StopReason + 3, ["DurumYazi"] = ProductionPanelRules.StopReasons[input.StopReason], ["DetayliNot"] = input.Note }, ct);
                    var values = new Dictionary<string, object?> { ["UretimCalisiyor"] = false };
                    if (serial) { values["UretimBitis"] = now; values["ToplamUretimDk"] = total; values["IsEmriAsamaId"] = input.Stage; }
                    await Write(t, table, "Id", id, values, ct);
                    // Every personnel entry on this run gets the run's start, or the computed
                    // start if the run has none, and now as its end.
                    await Exec(t, "UPDATE dbo.UretimAsamalariPersonel SET BaslamaZamani=@start,BitisTarihi=@end WHERE UretimAsamaId=@work",
                        ct, ("@start", job.GetValueOrDefault("BaslamaZamani") ?? started), ("@end", now), ("@work", work));
                    // A breakdown report is written only without serials, for stop reason 1, when
                    // the client asked for it and the run has a machine. That machine is validated
                    // again first.
                    if (!serial && input.StopReason == 1 && input.ReportBreakdown && I(job, "MakineId") > 0)
                    {
                        await PanelMachine(I(job, "MakineId"), t, ct);
                        await Write(t, "MakineDurmalari", "Id", 0, new()
                        {
                            ["MakineId"] = I(job, "MakineId"),
                            ["Tarih"] = now,
                            ["DurmaZamani"] = now,
                            ["DurmaNedeni"] = "Otomatik Üretimden Raporlanan Emir no :" + S(state.Order, "No") + " Raporlayan Kullanıcı : " + context.Name + " · Web App"
                        }, ct);
                    }
                }
            }
            // The common audit for every non-delete action, with no extra text.
            await PanelAudit(t, state, input.Action, ct, false, null);
            await t.CommitAsync(ct);
            return new { passed = true };
        }
        finally { await t.DisposeAsync(); }
    }

    /// <summary>
    /// Loads the panel state, the result row, the control definitions and any saved values for
    /// "quality" or "auto". It enforces ownership on each referenced row and throws access denied
    /// when one does not belong to this order, serial or company.
    /// </summary>
    async Task<PanelMeasurementSnapshot> PanelMeasurementRead(string kind, int order, int stage, int serial, int record, SqlTransaction t, CancellationToken ct)
    {
        if (kind is not ("quality" or "auto")) throw new ArgumentException("Kontrol türü geçersiz.");
        var panel = await PanelRead(order, stage, serial, t, ct);
        Dictionary<string, object?> result;
        if (kind == "quality")
        {
            // With a record id the given result is loaded. Otherwise the lowest-id result of the
            // serial on this order is used.
            var resultRows = await Rows(t, record > 0
                ? "SELECT * FROM dbo.UretimKaliteKontrolSonuc WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND IsEmriId=@order"
                : "SELECT * FROM dbo.UretimKaliteKontrolSonuc WITH(UPDLOCK,HOLDLOCK) WHERE UretimSeriLotId=@serial AND IsEmriId=@order ORDER BY Id",
                ct, ("@id", record), ("@order", order), ("@serial", serial));
            result = resultRows.FirstOrDefault() ?? throw new CardRuleException("Önce üretim yapılmalı.");
            // These ownership checks run in turn: the serial must match, a linked production must
            // belong to this order, and a linked lot must be of this company and the order's
            // material.
            if (serial > 0 && I(result, "UretimSeriLotId") != serial) throw new ErpAccessDeniedException();
            if (I(result, "UretimId") > 0)
            {
                var production = await Reference("Uretimler", "UretimId", I(result, "UretimId"), t, ct);
                if (I(production, "IsEmriId") != order) throw new ErpAccessDeniedException();
            }
            if (I(result, "LotId") > 0)
            {
                var lot = await Rows(t, "SELECT ID FROM dbo.TBL_DEPO_LOTURUNYERI WITH(HOLDLOCK) WHERE ID=@id AND FIRMA=@c AND MalzemeID=@material", ct, ("@id", I(result, "LotId")), ("@c", context.Company), ("@material", I(panel.Order, "MalzemeId")));
                if (lot.Count != 1) throw new ErpAccessDeniedException();
            }
            // The criteria reference is looked up only for its checks, and its return value is
            // discarded.
            await Reference("UretimKaliteKontrolKriterleri", "Id", I(result, "KaliteKontrolId"), t, ct);
        }
        else
        {
            var rows = record > 0 ? await Rows(t, "SELECT * FROM dbo.UretimOtoKontrolSonuc WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND IsEmriId=@order", ct, ("@id", record), ("@order", order)) : [];
            // Record 0 yields an empty result, which means a new auto-control result that has no
            // Id yet.
            result = rows.SingleOrDefault() ?? (record > 0 ? throw new ErpAccessDeniedException() : new());
        }
        var definitions = await Rows(t, kind == "auto"
            ? "SELECT * FROM dbo.UretimReceteAsamaOtoKontrolDetaylari WITH(HOLDLOCK) WHERE AsamaId=@id ORDER BY Id"
            : "SELECT * FROM dbo.UretimKaliteKontrolDetaylari WITH(HOLDLOCK) WHERE KaliteKontrolId=@id ORDER BY Id",
            ct, ("@id", kind == "auto" ? (record > 0 ? I(result, "AsamaId") : I(panel.Stage, "AsamaId")) : I(result, "KaliteKontrolId")));
        // A definition with an empty company code is accepted, while any other code must equal the
        // current company.
        if (definitions.Any(r => S(r, "SirketKodu") != "" && S(r, "SirketKodu") != context.Company)) throw new ErpAccessDeniedException();
        // A result without a positive Id has no saved details, so the previous values are empty.
        var values = I(result, "Id") > 0 ? await Rows(t, kind == "auto"
            ? "SELECT * FROM dbo.UretimOtoKontrolSonucDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE OtoKontrolSonucId=@id ORDER BY Id"
            : "SELECT * FROM dbo.UretimKaliteKontrolSonucDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE KaliteKontrolSonucId=@id ORDER BY Id",
            ct, ("@id", I(result, "Id"))) : [];
        // Auto detail rows are given a KaliteKontrolDetayId copied from AsamaOtoKontrolDetayId, so
        // callers match values to definitions with one key for both kinds.
        if (kind == "auto") foreach (var v in values) v["KaliteKontrolDetayId"] = I(v, "AsamaOtoKontrolDetayId");
        return new(panel, result, definitions, values);
    }

    /// <summary>
    /// Returns the snapshot and its version for display without writing. The commit ends the
    /// RepeatableRead transaction and releases its locks.
    /// </summary>
    internal async Task<object> PanelMeasurementOpen(string kind, int order, int stage, int serial, int record, CancellationToken ct)
    {
        var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var t = (SqlTransaction)transaction;
        try
        {
            var snapshot = await PanelMeasurementRead(kind, order, stage, serial, record, t, ct);
            // A new auto check is refused here if the panel state does not allow it, before the
            // form is shown.
            if (kind == "auto" && record == 0) PanelTransition(snapshot.Panel, "auto", 0, 0);
            await t.CommitAsync(ct);
            return new { version = snapshot.Version, result = snapshot.Result, definitions = snapshot.Definitions, previous = snapshot.Previous };
        }
        finally { await t.DisposeAsync(); }
    }

    /// <summary>
    /// Saves one measurement set and returns whether every item passed. The snapshot is re-read
    /// under serializable isolation and must carry the version the client received from
    /// PanelMeasurementOpen.
    /// </summary>
    internal async Task<object> PanelMeasurementSave(string kind, ProductionPanelMeasurement input, CancellationToken ct)
    {
        Scope(input.Scope);
        var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        try
        {
            var snapshot = await PanelMeasurementRead(kind, input.Order, input.Stage, input.Serial, input.Record, t, ct);
            if (snapshot.Version != input.Version) throw new CardRuleException("Kontrol sonucu, tanımı veya üretim durumu değişti. Yeniden açın.");
            if (kind == "auto")
            {
                // An existing auto result can only be reviewed. Saving always creates a new auto
                // result.
                if (input.Record > 0) throw new ArgumentException("Oto son kontrol sonucu inceleme modundadır.");
                PanelTransition(snapshot.Panel, "auto", 0, 0);
            }
            if (input.Values is null || input.Values.Any(v => v is null) || input.Values.Length != snapshot.Definitions.Count || input.Values.Select(v => v.Id).Distinct().Count() != snapshot.Definitions.Count) throw new ArgumentException("Kontrol ölçümlerini tamamlayın.");
            // Auto saves insert a new header with quantity 1 and no production. Quality saves
            // reuse the existing result's id.
            int id = kind == "auto" ? await Write(t, "UretimOtoKontrolSonuc", "Id", 0, new() { ["AsamaId"] = I(snapshot.Panel.Stage, "AsamaId"), ["UretimId"] = 0, ["Miktar"] = 1m, ["IsEmriId"] = input.Order, ["UretimSeriLotId"] = input.Serial }, ct) : I(snapshot.Result, "Id");
            // Quality details are replaced rather than appended, so saving again leaves only the
            // latest measurements.
            if (kind != "auto") await Exec(t, "DELETE dbo.UretimKaliteKontrolSonucDetaylari WHERE KaliteKontrolSonucId=@id", ct, ("@id", id));
            bool passed = true;
            foreach (var d in snapshot.Definitions)
            {
                var v = input.Values.SingleOrDefault(v => v.Id == I(d, "Id")) ?? throw new ArgumentException("Kontrol maddesi geçersiz.");
                int type = I(d, "Turu");
                bool ok = QualityControl.Evaluate(type, v.Value, N(d, "AralikDegerBasi"), N(d, "AralikDegerSonu"), N(d, "KesinDeger"), N(d, "KesinDegerSapma"));
                // The overall verdict is the AND of all items, so with no definitions it stays
                // true.
                passed &= ok;
                var values = new Dictionary<string, object?>
                {
                    ["Deger"] = v.Value,
                    ["Uygun"] = ok,
                    ["Txt"] = type == 0 ? S(d, ok ? "OnayTxt" : "RedTxt") : "",
                    ["Birim"] = S(d, "Birim"),
                    ["Aciklama"] = S(d, "Aciklama"),
                    ["KullaniciAdiSoyadi"] = context.Name + " · Web App",
                    ["Turu"] = type,
                    [kind == "auto" ? "AsamaOtoKontrolDetayId" : "KaliteKontrolDetayId"] = I(d, "Id"),
                    [kind == "auto" ? "AsamaOtoKontrolId" : "KaliteKontrolId"] = kind == "auto" ? I(snapshot.Panel.Stage, "AsamaId") : I(snapshot.Result, "KaliteKontrolId"),
                    [kind == "auto" ? "OtoKontrolSonucId" : "KaliteKontrolSonucId"] = id
                };
                if (input.Serial > 0) values["SeriLotId"] = input.Serial;
                await Write(t, kind == "auto" ? "UretimOtoKontrolSonucDetaylari" : "UretimKaliteKontrolSonucDetaylari", "Id", 0, values, ct);
            }
            // The header is updated after its details with the time, the user, the note and the
            // overall verdict.
            await Write(t, kind == "auto" ? "UretimOtoKontrolSonuc" : "UretimKaliteKontrolSonuc", "Id", id, new() { ["KontrolZamani"] = DateTime.Now, ["KontrolEdenKullaniciAdiSoyadi"] = context.Name + " · Web App", ["DetayliNot"] = input.Note, ["KaliteKontrolGecti"] = passed }, ct);
            await PanelAudit(t, snapshot.Panel, kind == "auto" ? "Oto Son Kontrol" : "Kalite Kontrol", ct, false, null);
            await t.CommitAsync(ct);
            return new { passed };
        }
        finally { await t.DisposeAsync(); }
    }
}
