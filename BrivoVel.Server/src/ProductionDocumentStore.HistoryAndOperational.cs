/*
 * Reads and deletes production records and answers price-history queries under the caller's
 * company, department and price rights. OperationalRead assembles one production record with its
 * operation, work order, linked vouchers, their detail lines and serial links. It throws
 * ErpAccessDeniedException on any company, department or ownership mismatch. OperationalList and
 * OperationalDelete each run inside their own Serializable transaction: listing skips records that
 * fail those checks, while deletion compares the snapshot version with the caller's, removes child
 * rows before the record, logs each step and commits last. The Panel methods load a work order,
 * stage, recipe stage and optional serial lot under locks and compare a version string.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionDocumentStore
{
    /// <summary>
    /// A shared recipe reports ratio 100 whatever Oran holds, so OrtakRecete true with Oran 40
    /// gives 100; only a boxed true counts, and false or DBNull falls back to Oran.
    /// </summary>
    object RecipeInfo(Dictionary<string, object> r)
    {
        int id = I(r, "ReceteId"); string no = S(r, "No");
        return new { id, no, ratio = r.GetValueOrDefault("OrtakRecete") is true ? 100m : N(r, "Oran"), wasteRatio = N(r, "FireOrani"), laborRatio = N(r, "IscilikMasrafOrani"), other1Ratio = N(r, "Diger1Oran"), other2Ratio = N(r, "Diger2Oran"), profitRatio = N(r, "KarlilikOran"), warehouseId = I(r, "AmbarId") };
    }
    internal async Task<object> History(string kind, MaterialMovementRequest input, ErpDatabaseSettings settings, MaterialMovementCatalog catalog, CancellationToken ct)
    {
        // The price right is checked before any input validation or database access.
        if (!context.CanPrices) throw new ErpAccessDeniedException();
        short[] types = MaterialPriceHistory.Types(kind);
        // MaterialId must be positive, CustomerId may be 0, Page starts at 1 and PageSize is 1 to
        // 100; a null Search passes because a null length is never greater than 100.
        if (input.MaterialId <= 0 || input.CustomerId < 0 || input.Page < 1 || input.PageSize is < 1 or > 100 || input.Search?.Length > 100) throw new ArgumentException("Fiyat geçmişi sorgusu geçersiz.");
        Dictionary<string, object> material = await Material(input.MaterialId, null, ct, false);
        // The with-expression forces Visibility to "all" on a copy, leaving the caller's request
        // unchanged; the reader is limited to the movement types derived from kind.
        var rows = await new SqlMaterialMovementReader(settings, catalog).Read(connection, context.Company, context.Access, false, false,
            input with { Visibility = "all" }, material, ct, false, types);
        // colorRows is true only when the policy entry is a boolean true; a missing or non-boolean
        // entry gives false.
        return new { rows, showActions = context.Admin, colorRows = context.Policy.GetValueOrDefault("ProductionColorRows") is bool b && b };
    }
    internal async Task<object> ChooseHistory(ProductionHistoryChoice input, CancellationToken ct)
    {
        if (!context.CanPrices) throw new ErpAccessDeniedException();
        // A copy of the policy with HidePrices off, so the chosen price is not masked; context.Policy
        // itself is left unchanged.
        Dictionary<string, object> policy = new(context.Policy) { ["HidePrices"] = false };
        // A placeholder line carries only the material, sequence and factor, with quantity 1 and
        // zeros or empty strings elsewhere, so the voucher store can price it.
        var line = new MaterialVoucherLine(0, input.MaterialId, 1, input.Sequence, 0, 1, 1, 0, "local", "", 0, 0, 0, 0, 0, "", null, "", null, "", null, null, 0, "", input.Factor, 0, 0, "", 0, false);
        // The price request is dated today, and the store's result is returned as is.
        return await new MaterialVoucherStore(connection, new MaterialVoucherContext(context.Company, context.CompanyId, context.UserId, context.Name, context.Admin, context.Access), timeout, policy, null).ChooseHistory(new MaterialVoucherHistorySelection(new MaterialVoucherPriceRequest(line, 0, DateTime.Today, 0, input.Kind), input.DetailId, input.Gross, input.Version), ct);
    }
    async Task<Dictionary<string, object>> OperationalOrder(int id, SqlTransaction? t, CancellationToken ct)
    {
        // Only the order is returned; the material lookup runs for any exception it raises on the
        // order's product.
        var order = await Reference("UrunAgacIsemirleri", "Id", id, t, ct);
        await Material(I(order, "MalzemeId"), t, ct, false);
        return order;
    }
    async Task<OperationalSnapshot> OperationalRead(int id, SqlTransaction? t, CancellationToken ct, bool forUpdate = false)
    {
        // With forUpdate, the record row is locked with UPDLOCK/HOLDLOCK for the rest of the
        // transaction before it is read; the returned rows are ignored.
        if (forUpdate) await Rows(t, "SELECT Id FROM dbo.UrunAgacIsemirleriOperasyonlariUretimleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@c", ct, ("@id", id), ("@c", context.Company));
        var record = await Reference("UrunAgacIsemirleriOperasyonlariUretimleri", "Id", id, t, ct);
        var order = await OperationalOrder(I(record, "UrunAgaciIsEmriId"), t, ct);
        var operation = await Reference("UrunAgacIsemirleriOperasyonlari", "Id", I(record, "UrunAgacIsemirleriOperasyonId"), t, ct);
        // The operation must belong to the same work order as the record; a mismatch is treated as
        // denied access.
        if (I(operation, "UrunAgaciIsEmriId") != I(order, "Id")) throw new ErpAccessDeniedException();
        var vouchers = new List<Dictionary<string, object>>();
        var lines = new List<Dictionary<string, object>>();
        var serials = new List<Dictionary<string, object>>();
        // The three voucher columns are read, non-positive ids are dropped and duplicates removed,
        // so ids 12, 0 and 12 yield one read of voucher 12.
        foreach (int voucherId in new[] { "OlusanSarfFisiId", "OlusanFireFisId", "OlusanUretimdenGirisFisId" }.Select(k => I(record, k)).Where(n => n > 0).Distinct())
        {
            var voucher = (await Rows(t, "SELECT * FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id", ct, ("@id", voucherId))).SingleOrDefault();
            // A voucher id with no row is skipped rather than failing the read.
            if (voucher is null) continue;
            if (S(voucher, "SirketKodu") != context.Company || !Department(S(voucher, "BolumKodu"))) throw new ErpAccessDeniedException();
            vouchers.Add(voucher);
            // Detail lines are matched on the voucher id and the voucher's own Turu, ordered by
            // ID.
            var detail = await Rows(t, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu=@type ORDER BY ID", ct, ("@id", voucherId), ("@type", I(voucher, "Turu")));
            foreach (var d in detail)
            {
                if (S(d, "SirketKodu") != context.Company || !Department(S(d, "BolumKodu"))) throw new ErpAccessDeniedException();
                await Material(I(d, "MalzemeId"), t, ct, false);
            }
            lines.AddRange(detail);
            // A serial link qualifies through the voucher itself or through one of its detail
            // lines; links are checked for company only, not department.
            var links = await Rows(t, "SELECT s.* FROM dbo.BelgeDetaySeriler s WITH(UPDLOCK,HOLDLOCK) WHERE (s.BelgeId=@id AND s.Turu=@type) OR s.BelgeDetayId IN(SELECT ID FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE BelgeId=@id AND Turu=@type) ORDER BY s.Id", ct, ("@id", voucherId), ("@type", I(voucher, "Turu")));
            foreach (var link in links)
            {
                if (S(link, "SirketKodu") != context.Company) throw new ErpAccessDeniedException();
                if (I(link, "MalzemeId") > 0) await Material(I(link, "MalzemeId"), t, ct, false);
            }
            serials.AddRange(links);
        }
        // Vouchers can share serial links, so duplicates are collapsed by Id, keeping the first
        // occurrence.
        return new(record, operation, order, vouchers, lines, serials.DistinctBy(r => I(r, "Id")).ToList());
    }
    internal async Task<object> OperationalList(string period, int orderId, CancellationToken ct)
    {
        if (orderId < 0) throw new ArgumentException("İş emri filtresi geçersiz.");
        // The period is computed from today's date in the Europe/Istanbul zone, not the server's
        // local date.
        DateTime today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").Date;
        var range = OperationalProductionRules.Period(period, today);
        // The order check and the listing read from one serializable snapshot that is committed
        // afterwards.
        using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        if (orderId > 0) await OperationalOrder(orderId, t, ct);
        var result = await OperationalListForTransaction(orderId, t, ct, range.Item1, range.Item2);
        await t.CommitAsync(ct);
        return result;
    }
    internal async Task<object> OperationalListForTransaction(int orderId, SqlTransaction? t, CancellationToken ct, DateTime? from = null, DateTime? until = null)
    {
        if (orderId > 0) await OperationalOrder(orderId, t, ct);
        // An order id of 0 lists every order; a null bound is open, from is inclusive and until is
        // exclusive.
        var records = await Rows(t, "SELECT Id FROM dbo.UrunAgacIsemirleriOperasyonlariUretimleri WHERE SirketKodu=@c AND (@o=0 OR UrunAgaciIsEmriId=@o) AND (@from IS NULL OR Tarih>=@from) AND (@until IS NULL OR Tarih<@until) ORDER BY Id", ct, ("@c", context.Company), ("@o", orderId), ("@from", from), ("@until", until));
        var result = new List<Dictionary<string, object>>();
        foreach (var v in records)
        {
            OperationalSnapshot snapshot;
            // Records failing an access check are silently left out; any other exception aborts
            // the whole list.
            try { snapshot = await OperationalRead(I(v, "Id"), t, ct); } catch (ErpAccessDeniedException) { continue; }
            var r = snapshot.Record;
            // The single seed row with only LEFT JOINs guarantees exactly one result row, so
            // Single succeeds even when every lookup misses and the names come back null.
            var detail = (await Rows(t, "SELECT o.No,o.Adi,m.Adi MakineTezgahAdi,p.Adi [PersonelAdı],u.AdiSoyadi Kullanici,ser.SeriNo,ser.SaseNo,ser.SeriNo2 FROM (SELECT 1 n) seed LEFT JOIN dbo.UretimOperasyonlari o ON o.Id=@op AND (o.SirketKodu=@c OR o.SirketKodu IS NULL) LEFT JOIN dbo.Makineler m ON m.Id=@m AND (m.SirketKodu=@c OR m.SirketKodu IS NULL) LEFT JOIN dbo.Personel p ON p.PersonelId=@p AND p.SirketKodu=@c LEFT JOIN dbo.Kullanicilar u ON u.ID=@u LEFT JOIN dbo.TeknikServisMalzemeler ser ON ser.Id=@ser AND ser.SirketKodu=@c", ct, ("@c", context.Company), ("@op", I(r, "OperasyonId")), ("@m", I(r, "MakineTezgahId")), ("@p", I(r, "PersonelId")), ("@u", I(r, "KullaniciId")), ("@ser", I(r, "TSSeriNoId")))).Single();
            var item = new Dictionary<string, object>(detail);
            // Record fields are written after the lookup columns, so they win on any shared key.
            foreach (string n in new[] { "Id", "Tarih", "TamamlananMiktar", "HazirlikSuresiDk", "GercekSureDk", "FireMiktari", "FireNedeni", "Aciklama", "PersonelId", "UrunAgacIsemirleriOperasyonId", "UrunAgaciIsEmriId" }) item[n] = r.GetValueOrDefault(n);
            item["IsemriNo"] = snapshot.Order.GetValueOrDefault("No");
            item["IsemriTarihi"] = snapshot.Order.GetValueOrDefault("Tarih");
            var material = await Material(I(snapshot.Order, "MalzemeId"), t, ct, false);
            item["UretilenUrun"] = material.GetValueOrDefault("Adi");
            item["SiraNo"] = snapshot.Operation.GetValueOrDefault("SiraNo");
            // This version is what a caller must send back for OperationalDelete to proceed.
            item["version"] = snapshot.Version;
            result.Add(item);
        }
        return result;
    }

    internal async Task<object> OperationalDelete(ProductionDocumentCommand input, CancellationToken ct)
    {
        // The scope check and an explicit confirmation come before the transaction opens.
        Scope(input.Scope); if (!input.Confirmed) throw new ArgumentException("Üretim silme onayı gerekiyor.");
        using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var snapshot = await OperationalRead(input.Id, t, ct, true);
        // Any change to the record or its linked rows since listing gives a 409 conflict.
        if (snapshot.Version != input.Version) throw new CardRuleException("Üretim veya bağlı kayıtları değişti. Listeyi yenileyin.", StatusCodes.Status409Conflict);
        // A production record on any operation of the same work order with a higher SiraNo blocks
        // deletion; TOP(1) is enough because only existence matters.
        var later = await Rows(t, "SELECT TOP(1) o.Id FROM dbo.UrunAgacIsemirleriOperasyonlari o WITH(UPDLOCK,HOLDLOCK) JOIN dbo.UrunAgacIsemirleriOperasyonlariUretimleri u WITH(UPDLOCK,HOLDLOCK) ON u.UrunAgacIsemirleriOperasyonId=o.Id WHERE o.UrunAgaciIsEmriId=@order AND o.SiraNo>@sequence", ct, ("@order", I(snapshot.Operation, "UrunAgaciIsEmriId")), ("@sequence", snapshot.Operation.GetValueOrDefault("SiraNo")));
        OperationalProductionRules.DemandDeletable(later.Count > 0);
        // Children go first: serial links, then detail lines, then vouchers, then the record
        // itself.
        foreach (var serial in snapshot.Serials) await Exec(t, "DELETE dbo.BelgeDetaySeriler WHERE Id=@id", ct, ("@id", I(serial, "Id")));
        foreach (var line in snapshot.Lines) await Exec(t, "DELETE dbo.BelgeDetaylari WHERE ID=@id", ct, ("@id", I(line, "ID")));
        foreach (var voucher in snapshot.Vouchers)
        {
            string? customerName = null;
            if (I(voucher, "CariId") > 0)
            {
                var customer = (await Rows(t, "SELECT Kodu,Adi,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@c", ct, ("@id", I(voucher, "CariId")), ("@c", context.Company))).SingleOrDefault();
                // The customer name enters the log only when the customer is within the user's
                // scope and its type is not hidden; otherwise it stays null.
                if (customer != null && MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes, context.Access.Departments, S(customer, "YetkiKodu"), S(customer, "BolumKodu")) && !context.Access.HiddenTypes.Contains((short)I(customer, "Turu"))) customerName = ErpBusinessLog.RecordName(customer.GetValueOrDefault("Kodu"), customer.GetValueOrDefault("Adi"));
            }
            await Exec(t, "DELETE dbo.MalzemeFisleri WHERE Id=@id", ct, ("@id", I(voucher, "Id")));
            // One log entry is written per deleted voucher; its description is left out when the
            // voucher is marked GizliBelge.
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 9, 13,
                I(voucher, "Id"), "Operasyonel Üretim Bağlı Fiş Sil", false, ct, true,
                null, ErpBusinessLog.Document(voucher.GetValueOrDefault("Tarih"), voucher.GetValueOrDefault("No"), MaterialVoucherRules.Mode(I(voucher, "Turu")).Title,
                    N(voucher, "Tutar"), customerName, null, null, voucher.GetValueOrDefault("GizliBelge") is true ? null : voucher.GetValueOrDefault("Aciklama"), "Tutar (TL)"), null);
        }
        await Exec(t, "DELETE dbo.UrunAgacIsemirleriOperasyonlariUretimleri WHERE Id=@id", ct, ("@id", input.Id));
        await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 9, 13, input.Id,
            "Ürün Ağacı Operasyonel Üretim Sil", false, ct, true, null,
            ErpBusinessLog.Fields(("Tarih", snapshot.Record.GetValueOrDefault("Tarih")), ("İş Emri No", snapshot.Order.GetValueOrDefault("No")),
                ("Operasyon Sırası", snapshot.Operation.GetValueOrDefault("SiraNo")), ("Tamamlanan Miktar", snapshot.Record.GetValueOrDefault("TamamlananMiktar")),
                ("Fire Miktarı", snapshot.Record.GetValueOrDefault("FireMiktari")), ("Açıklama", snapshot.Record.GetValueOrDefault("Aciklama"))), null);
        // Until this commit every delete and log write can be rolled back; an exception before it
        // leaves the transaction uncommitted.
        await t.CommitAsync(ct); return new { ok = true };
    }

    /// <summary>
    /// Display-only keys are dropped case-insensitively and the rest sorted by ordinal key, so
    /// column order and label changes do not alter the version.
    /// </summary>
    static string PanelRecordVersion(Dictionary<string, object> row)
        => SectoralDefinitionStore.Version(new SortedDictionary<string, object>(
            row.Where(p => !new[] { "version", "PersonelAdi", "SeriLotNoDisplay", "MalzemeAdı", "AktifAsama", "IsEmriAciklama", "IsEmriTarih", "IsemriNo", "Asama", "No", "Kodu", "Adi" }.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(p => p.Key, p => p.Value), StringComparer.Ordinal));
    async Task<Dictionary<string, object>> PanelOrder(int id, SqlTransaction? t, CancellationToken ct)
    {
        var order = await Reference("UretimIsEmirleri", "IsEmriId", id, t, ct);
        // The work order must fall within the user's authorization codes and departments.
        if (!MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes, context.Access.Departments, S(order, "YetkiKodu"), S(order, "BolumKodu"))) throw new ErpAccessDeniedException();
        await Material(I(order, "MalzemeId"), t, ct, false); return order;
    }
    async Task<PanelSnapshot> PanelRead(int order, int stage, int serial, SqlTransaction t, CancellationToken ct)
    {
        var o = await PanelOrder(order, t, ct);
        // The stage must belong to the given work order; a missing row is reported as denied
        // access rather than not found.
        var st = (await Rows(t, "SELECT * FROM dbo.UretimIsEmriAsamalari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND IsemriId=@order", ct, ("@id", stage), ("@order", order))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var recipe = (await Rows(t, "SELECT * FROM dbo.UretimReceteAsamalari WITH(HOLDLOCK) WHERE Id=@id", ct, ("@id", I(st, "AsamaId")))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Because && binds tighter than ||, an empty company code passes the company test, but the
        // department check applies to every recipe stage.
        if (S(recipe, "SirketKodu") != "" && S(recipe, "SirketKodu") != context.Company || !Department(S(recipe, "BolumKodu"))) throw new ErpAccessDeniedException();
        Dictionary<string, object>? s = null;
        // A serial lot is read only when serial is positive; it must belong to the order, and its
        // material must match the order's product.
        if (serial > 0) s = (await Rows(t, "SELECT * FROM dbo.UretimSeriLot WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND IsEmriId=@order", ct, ("@id", serial), ("@order", order))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (s is not null && I(s, "MalzemeId") != I(o, "MalzemeId")) throw new ErpAccessDeniedException();
        return new(o, st, recipe, s);
    }
    /// <summary>
    /// A version mismatch gives a 409 conflict asking the caller to reload.
    /// </summary>
    static void PanelCheck(PanelSnapshot s, string version)
    { if (s.Version != version) throw new CardRuleException("İş emri, aşama veya seri/lot değişti. Yeniden yükleyin.", StatusCodes.Status409Conflict); }
}
