using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OrderSaveStore
{
    /// <summary>
    /// Writes an order (header, lines, serial links, quote and package links, attachments) in one
    /// transaction. With a shared transaction the caller commits; linkedSave runs inside it after
    /// the order is written. A resend of the same RequestId returns the stored order.
    /// </summary>
    internal async Task<OrderSaveReceipt> Save(OrderSaveInput input, CancellationToken ct, Func<Task> reauthorize, SqlTransaction? sharedTransaction = null, Func<SqlTransaction, int, Task>? linkedSave = null)
    {
        // Input rules are checked before a transaction is opened.
        OrderSaveRules.Validate(input, amountCalculator);
        // A request built for another scope is refused outright.
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        var mode = OrderDocumentTypes.Get(input.Kind); mobileApprovalWorkflow = input.MobileApproval;
        // Serializable, so the uniqueness and reference reads below hold until commit.
        var owned = sharedTransaction is null ? (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct) : null;
        var t = sharedTransaction ?? owned!;
        try
        {
            // The token and digest in the log row are what a resend of the same request is found by.
            string token = "Request:Order:" + input.RequestId.ToString("N"), digest = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(input)));
            // The app lock is keyed by scope and RequestId and owned by the transaction, so it is
            // released at commit or rollback. Two sends of one request run one after the other,
            // and the second sees the first one's log row.
            await using (var gate = new SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;SELECT @r;", connection, t) { CommandTimeout = timeout })
            {
                gate.Parameters.AddWithValue("@key", "Order:" + context.Scope + ":" + input.RequestId);
                // sp_getapplock returns a negative code when the lock was not granted within 15000
                // ms.
                if (Convert.ToInt32(await gate.ExecuteScalarAsync(ct)) < 0) throw new CardRuleException("Sipariş isteği başka bir oturumda işleniyor.", 409);
            }
            // TOP(1) with newest first means SingleOrDefault never sees more than one row. The
            // match is limited to this company and user.
            if ((await Rows(t, "SELECT TOP(1) KayitId,Details FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND ModuleNo=3 AND ProgramNo=2 AND Header LIKE N'Web App%' AND CHARINDEX(@token,Details)>0 ORDER BY Tarih DESC", ct, ("@company", context.Company), ("@user", context.UserId), ("@token", token))).SingleOrDefault() is { } duplicate)
            {
                // Same token with a different digest means the payload changed. Any field of the
                // serialized input changes the SHA-256.
                if (!S(duplicate, "Details").Contains("SHA256:" + digest, StringComparison.Ordinal)) throw new CardRuleException("Aynı kayıt isteği farklı içerikle tekrar gönderildi.", 409);
                var saved = await ReadHeader(t, input.Kind, (int)N(duplicate, "KayitId"), ct);
                await reauthorize(); if (owned is not null) await owned.CommitAsync(ct);
                // The third value is true only on this replay path. reauthorize still runs before
                // the commit.
                return new((int)N(saved, "SiparisId"), S(saved, "No"), true);
            }
            OrderGraph? graph = null;
            if (input.Id > 0)
            {
                // An edit must carry the version of the graph it was built from.
                graph = await LoadGraph(t, input.Kind, input.Id, ct); DemandVersion(graph, input.Version);
                await ValidateEditable(t, graph, false, ct); await ValidateEditLines(t, graph, input, ct);
            }
            // A copy source is checked against CopyVersion as well, though nothing from it is
            // written here.
            if (input.CopyFromId > 0) { var copied = await LoadGraph(t, input.Kind, input.CopyFromId, ct); DemandVersion(copied, input.CopyVersion); await ValidateEditable(t, copied, true, ct); }
            await LockedDate(t, input.Date, ct);
            // Restricted users need an allowed department. The authorization code is checked only
            // when it is non-empty.
            if (!context.Access.Unrestricted && (!context.Access.Departments.Contains(input.Department) || input.AuthorizationCode != "" && !context.Access.Codes.Contains(input.AuthorizationCode))) throw new ErpAccessDeniedException();
            // Exactly one department row must match. None or several are refused.
            if (await Rows(t, "SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department", ct, ("@company", context.Company), ("@department", input.Department)) is not [_]) throw new ErpAccessDeniedException();
            var warehouse = (await Rows(t, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND ID=@id", ct, ("@company", context.Company), ("@id", input.WarehouseId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // A CustomerId of zero or below skips the customer check.
            if (input.CustomerId > 0)
            {
                var customer = (await Rows(t, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", input.CustomerId), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                // An inactive customer may stay on an order that already has it.
                Card(customer, true, graph is null || N(graph.Header, "CariId") != input.CustomerId);
            }
            // input is replaced so that the rest of the method, including the Currency! use below,
            // sees the resolved currencies.
            input = ResolveCurrencies(input, graph); await ValidateCurrencies(t, input, ct);
            // Order numbers are unique per company and type. The current order is excluded so an
            // edit can keep its number.
            if (await Rows(t, "SELECT SiparisId FROM dbo.Siparisler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@number AND SiparisId<>@id", ct, ("@company", context.Company), ("@type", mode.Type), ("@number", input.Number), ("@id", input.Id)) is [_, ..]) throw new CardRuleException("Bu numaralı kayıtlı bir sipariş var. Numarasını değiştirin.", 409);
            var amounts = (amountCalculator ?? OrderCalculations.Calculate)(new OrderDraft(input.Kind, input.Lines, input.VatIncluded, input.Currency!.Rate, input.Id, input.Currency));
            string actor = context.UserName + " · Web App"; var now = DateTime.Now;
            // GerceklesmeDurumu is written only for a new order, so an edit keeps the stored
            // value.
            var header = new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["Turu"] = mode.Type, ["No"] = input.Number, ["Tarih"] = input.Date, ["IstenilenTeslimTarihi"] = input.DeliveryDate, ["BolumKodu"] = input.Department, ["AmbarId"] = input.WarehouseId, ["CariId"] = input.CustomerId, ["CariSubeId"] = input.ShippingBranchId, ["PlasiyerId"] = input.SalespersonId, ["BelgeNo"] = input.DocumentNumber, ["Ozelkod"] = input.SpecialCode, ["YetkiKodu"] = input.AuthorizationCode, ["Aciklama"] = input.Description, ["GizliAciklama"] = input.PrivateDescription, ["Durumu"] = input.Status, ["OdemePlanlandi"] = input.PaymentPlanned, ["OdemePlanlananTarih"] = input.PlannedPaymentDate, ["Brut"] = amounts.Gross, ["Isk"] = amounts.Discount, ["Net"] = amounts.Net, ["Kdv"] = amounts.Tax, ["TevfikatTutar"] = amounts.Withholding, ["GenelToplam"] = amounts.Total, ["DovizTuru"] = input.Currency.Type, ["DovizKuru"] = input.Currency.Rate, ["DovizGenelToplam"] = amounts.CurrencyTotal, ["DisTicaret"] = input.ForeignTrade, ["IhracatId"] = input.ExportId, ["IthalatId"] = input.ImportId };
            // GizliBelge is left untouched when Hidden is null.
            if (input.Hidden is { } hidden) header["GizliBelge"] = hidden;
            if (graph is null)
            {
                // Only a new order consumes a number.
                await ErpNumbering.Consume(connection, t, new ErpNumberScope(context.Company, context.UserId, input.Department, 5, mode.Type), input.NumberingMode, input.NumberTemplateId, input.Number, ct);
                if (input.NumberingMode == "dynamic") header["DinamikNumaraSablonuId"] = input.NumberTemplateId;
                header["GerceklesmeDurumu"] = 0; header["EkleyenKullaniciId"] = context.UserId; header["EkleyenKullaniciAdiSoyadi"] = actor; header["EklemeZamani"] = now;
            }
            else { header["DuzeltenKullaniciId"] = context.UserId; header["DuzeltenKullaniciAdiSoyadi"] = actor; header["DuzeltmeZamani"] = now; }
            // The header is written before the lines because they need its id.
            int id = await Write(t, "Siparisler", "SiparisId", header, ct, false, input.Id);
            // Each material card is read once per save, however many lines use it.
            var materials = new Dictionary<int, Dictionary<string, object?>>();
            for (int i = 0; i < input.Lines.Length; i++)
            {
                var l = input.Lines[i]; var c = amounts.Lines[i]; var currency = l.Currency ?? input.Currency;
                // Positive ids were already matched to stored lines by ValidateEditLines.
                var previous = l.Id > 0 ? graph!.Lines.Single(o => N(o, "ID") == l.Id) : null;
                if (!materials.TryGetValue(l.MaterialId, out var card)) materials[l.MaterialId] = card = (await Rows(t, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", l.MaterialId), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                // An inactive material may stay on a line that already has it.
                Card(card, false, previous is null || N(previous, "MalzemeId") != l.MaterialId);
                var serials = await ResolveOrderSerials(t, l, card, previous, ct); var production = await ResolveProductionSerial(t, l, card, previous, ct);
                // An existing serial group id is kept. A new one is made only when serials are
                // given, otherwise it stays empty.
                var guid = previous is not null && S(previous, "MalzemeSeriGuid") != "" ? S(previous, "MalzemeSeriGuid") : serials.Length > 0 ? Guid.NewGuid().ToString() : "";
                // As in the quote write, GirisCikisKodu is -1 on a valid sales line, 1 on a valid purchase line and 0 when cancelled.
                var detail = new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["SiparisId"] = id, ["BolumKodu"] = input.Department, ["Turu"] = mode.Type, ["Tarih"] = input.Date, ["No"] = input.Number, ["MalzemeId"] = l.MaterialId, ["AmbarKodu"] = S(warehouse, "AmbarKodu"), ["Miktar"] = l.Quantity, ["AnaMiktari"] = l.Quantity * l.UnitFactor, ["Brm"] = l.Unit, ["BrmSira"] = l.UnitSequence, ["BrmCarpani"] = l.UnitFactor, ["BrmFiyati"] = c.UnitPrice, ["Brut"] = c.Gross, ["IskTutari"] = c.Discount, ["Net"] = c.Net, ["KdvOran"] = l.Vat, ["Kdv"] = c.Tax, ["GenelTutar"] = c.Total, ["TevkifatKodu"] = l.WithholdingCode, ["TevfikatPay"] = l.WithholdingPay, ["TevfikatPayda"] = l.WithholdingDenominator, ["TevfikatTutar"] = c.Withholding, ["Aciklama"] = l.Description, ["DetayAciklama"] = l.DetailDescription, ["DovizTuru"] = currency!.Type, ["DovizKuru"] = currency.Rate, ["DovizBirimFiyat"] = c.CurrencyPrice, ["DovizGenelTutar"] = c.CurrencyTotal, ["ProjeId"] = l.ProjectId, ["MasrafMerkeziId"] = l.CostCenterId, ["IsTanimId"] = l.WorkId, ["OdemeId"] = l.PaymentId, ["TeknikServisMalzemeId"] = serials.Length > 0 ? serials[0] : l.SerialId ?? (previous is null ? 0 : (int)N(previous, "TeknikServisMalzemeId")), ["MalzemeUretimSeriNoIdBaglantisi"] = production, ["MalzemeSeriGuid"] = guid, ["VaryantMalzemeTabloId"] = l.VariantId, ["VaryantMalzemeBarkodu"] = l.VariantBarcode, ["PlasiyerId"] = input.SalespersonId, ["RezerveEdilsin"] = l.Reserved, ["GirisCikisKodu"] = input.Status == 0 ? mode.Type == 2 ? -1 : 1 : 0, ["GerceklesenMiktar"] = previous?.GetValueOrDefault("GerceklesenMiktar") ?? 0m, ["GerceklesenAnaMiktar"] = previous?.GetValueOrDefault("GerceklesenAnaMiktar") ?? 0m };
                // Discounts[0] to [5] fill Isk1 to Isk6.
                for (int d = 0; d < 6; d++) detail["Isk" + (d + 1)] = l.Discounts[d];
                if (l.Measurements is not null) foreach (var pair in l.Measurements) detail[pair.Key] = pair.Value;
                int lineId = await Write(t, "SiparisDetaylari", "ID", detail, ct, true, l.Id);
                // Also runs when serials were cleared from a line that had a group, so the old
                // links are rewritten. The position passed is 1-based.
                if (serials.Length > 0 || previous is not null && S(previous, "MalzemeSeriGuid") != "") await WriteOrderSerials(t, detail, lineId, id, i + 1, serials, previous, ct);
            }
            // Stored lines missing from the input were checked by ValidateEditLines and are removed
            // with their serial links.
            foreach (var old in graph?.Lines.Where(o => !input.Lines.Any(l => l.Id == N(o, "ID"))) ?? []) { await RemoveOrderSerials(t, old, ct); await DeleteOwned(t, "SiparisDetaylari", "ID", (int)N(old, "ID"), ct); }
            // Quote links are applied only when editing.
            if (graph is not null) await ApplyQuote(t, graph, input, ct);
            await UpdateOrderPackages(t, input, ct);
            await DocumentAttachmentStore.Save(connection, t, timeout, "SiparisDokuman", id, context.UserId, context.Scope, input.Attachments, graph?.Documents ?? [], ct);
            // linkedSave runs in the same transaction after the order and attachments are written
            // and before the log row.
            if (linkedSave is not null) await linkedSave(t, id);
            // The total uses the invariant culture, so the text in Details is the same on every
            // server.
            await Write(t, "Log", "Id", new Dictionary<string, object?> { ["Tarih"] = now, ["Header"] = "Web App · " + mode.Title + (sourceImport ? " aktarıldı" : graph is null ? " eklendi" : " güncellendi"), ["Details"] = "Web App · Sipariş No: " + input.Number + " · Genel Toplam: " + amounts.Total.ToString(System.Globalization.CultureInfo.InvariantCulture) + " · Kalem Sayısı: " + input.Lines.Length + " · " + token + " · SHA256:" + digest, ["KullaniciId"] = context.UserId, ["KullaniciAdiSoyadi"] = actor, ["SirketKodu"] = context.Company, ["ModuleNo"] = 3, ["ProgramNo"] = 2, ["KayitId"] = id, ["Ekleme"] = graph is null, ["Degistirme"] = graph is not null, ["Silme"] = false, ["OncekiHaliHtml"] = graph is null ? null : RecordAuditHtml.Create("Sipariş", graph.Header, graph.Lines, context.Company, actor) }, ct);
            // The source rules and the permissions are checked again just before commit.
            verifySource(); await reauthorize(); if (owned is not null) await owned.CommitAsync(ct);
            // False marks a fresh save, as opposed to a replayed one.
            return new(id, input.Number, false);
        }
        catch { if (owned is not null) await Rollback(owned); throw; }
        finally { if (owned is not null) await owned.DisposeAsync(); }
    }
}
