/*
 * Serves the quote editor's lookups and deletion: material line defaults, numbering options,
 * exchange rates, a customer financial summary, delete preview and delete, record history, and a
 * checked quote graph for invoice conversion. CustomerSummary, DeletePreview, Delete and
 * RecordInfo each open a serializable transaction on the shared connection, read or write, and
 * commit. InvoiceConversionGraph and TradeLabels work inside a transaction the caller owns.
 * DeletePreview and Delete share DeleteIssues, and Delete also compares the version the preview
 * returned with a freshly read graph. TradeReferences opens its own repeatable-read transaction
 * only when it is given none.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class QuoteEditorStore
{
    internal async Task<object> Material(int id, int customerId, DateTime date, CancellationToken ct, int unitSequence = 0, int variant = 0)
    {
        Dictionary<string, object> card = await Cards.Reference(false, id, null, false, ct);
        // Only an "Aktif" value that is a bool false rejects the material; a missing or non-bool
        // value lets it through.
        if (card.GetValueOrDefault("Aktif") is bool active && !active) throw new CardRuleException("Malzeme aktif değil.", 400);
        // A customerId of zero or less leaves customer null, and the payment-code and pricing
        // steps below accept that.
        Dictionary<string, object>? customer = customerId <= 0 ? null : await Cards.Reference(true, customerId, null, true, ct);

        if (N(card, "Turu") == 5) throw new ErpAccessDeniedException();
        InvoiceUnit[] units = InvoiceUnits.Read(card);
        if (units.Length == 0) throw new CardRuleException("Malzemenin geçerli birimi yok.", 400);

        // Variant 0 skips this check; any positive variant must match exactly one row tied to this
        // material and company.
        if (variant > 0 && (await Rows(null,
            "SELECT Id FROM dbo.MalzemeVaryantTablosu WHERE Id=@id AND MalzemeId=@material AND SirketKodu=@company",
            ct, ("@id", variant), ("@material", id))).Count != 1) throw new ErpAccessDeniedException();

        InvoiceUnit unit;
        // With no requested sequence, the company option picks the largest unit: Brm3Carpan above
        // 1 gives 3, else Brm2Carpan above 1 gives 2, else 1. For example, Brm3Carpan 1 and
        // Brm2Carpan 12 select sequence 2. If that sequence is not among the units, the first unit
        // is used. A requested sequence must match a unit or an ArgumentException is thrown.
        if (unitSequence <= 0)
        {
            unit = context.CompanyOptions.GetValueOrDefault("FaturaIrsaliyeSiparisTeklifteEnBuyukBrmGelsin") is bool largest && largest
                ? units.SingleOrDefault(u => u.Sequence == (N(card, "Brm3Carpan") > 1 ? 3 : N(card, "Brm2Carpan") > 1 ? 2 : 1)) ?? units.First()
                : units.First();
        }
        else unit = units.SingleOrDefault(u => u.Sequence == unitSequence) ?? throw new ArgumentException("Malzeme birimi geçersiz.");

        // The unit is resolved first because its factor feeds the price quote. Price precision
        // comes from the quote-line table.
        ErpPriceQuote price = await new ErpPricingService(connection, context.Company, timeout).Quote(
            card, customer, context.CompanyOptions, mode.Kind, date, unit.Factor, await ErpPricePrecision.Read(connection, "TeklifDetaylari", ct), ct, ErpPricePurpose.Quote, variant);
        ErpOrderConditionResult conditions = await new ErpOrderConditions(connection, context.Company, timeout).ReadResult(mode.Kind, date, card, customer, ct, false);
        // Payment code precedence: the order conditions' payment, then the customer's OdemeKodu,
        // then the material card's OdemeKodu.
        string paymentCode = !string.IsNullOrEmpty(conditions.Payment) ? conditions.Payment : customer is not null && !string.IsNullOrEmpty(S(customer, "OdemeKodu")) ? S(customer, "OdemeKodu") : S(card, "OdemeKodu");
        // Takes the lowest-ID payment type that is company-specific or shared (null or empty
        // company). If nothing matches, payment stays null and paymentId becomes 0.
        Dictionary<string, object>? payment = string.IsNullOrEmpty(paymentCode) ? null : (await Rows(null,
            "SELECT TOP(1) ID FROM dbo.OdemeTipleri WHERE (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') AND OdemeKodu=@code ORDER BY ID",
            ct, ("@code", paymentCode))).FirstOrDefault();

        // Copies every measurement field from the card, with null for fields the card lacks.
        Dictionary<string, object?> defaults = InvoiceLineMeasurements.Fields.ToDictionary(f => f, f => card.GetValueOrDefault(f));
        // These locals feed the anonymous object below by projection. Their names become the
        // property names, so renaming one changes the returned shape.
        int id1 = id;
        string code = S(card, "Kodu");
        string name = S(card, "Adi");
        string location = await SqlMaterialLookupReader.FixedLocation(connection, null, card, timeout, ct);
        int material = id1;
        string materialCode = code;
        string materialName = name;
        string fixedLocation = location;
        string version = CardRecordValues.Version(card);
        object units1 = ExactUnits(card);
        // The invariant culture keeps "." as the decimal separator whatever the server culture is,
        // so 12.5 becomes "12.5".
        string[] discounts = conditions.Discounts.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray();
        int paymentId = payment is null ? 0 : (int)N(payment, "ID");
        // Reads the five list prices FiyatS1..FiyatS5 when mode.Type is 2, otherwise
        // FiyatA1..FiyatA5.
        string[] prices = Enumerable.Range(1, 5).Select(i => N(card, (mode.Type == 2 ? "FiyatS" : "FiyatA") + i).ToString(CultureInfo.InvariantCulture)).ToArray();
        int selectedUnit = unit.Sequence;
        // When mode.Type is 2 the tax comes from Kdv, otherwise from AlisKdv.
        decimal tax = N(card, mode.Type == 2 ? "Kdv" : "AlisKdv");
        var currentPrice = new { Price = price.Price.ToString(CultureInfo.InvariantCulture), price.Source, CurrencyId = price.CurrencyId, price.DefaultCurrency, ExchangeRate = price.ExchangeRate.ToString(CultureInfo.InvariantCulture), OriginalPrice = price.OriginalPrice.ToString(CultureInfo.InvariantCulture) };
        Dictionary<string, object?> defaults1 = defaults;
        bool measurementCalculates = card.GetValueOrDefault("OlcuMiktarHesaplasin") is bool measurements && measurements;
        string tev = S(card, "TevkifatKodu");
        bool storageLot = card.GetValueOrDefault("TeknikServisTakipli") is bool tech && tech;
        // Only true for mode.Type 2 with the company option set to true.
        bool exitSerial = mode.Type == 2 && (context.CompanyOptions.GetValueOrDefault("CikistaSeriSadeceSecilsin") is bool choose && choose);
        return new {
            material, materialCode, materialName, fixedLocation, version, units = units1,
            discounts, paymentId, prices, unitSequence = selectedUnit, tax, currentPrice,
            defaults = defaults1, measurementCalculates, tev, storageLot, exitSerial
        };
    }

    internal Task<ErpNumberOption[]> Numbers(string department, CancellationToken ct)
    {
        // Unrestricted users skip the check. Everyone else must have the department in their
        // allowed list.
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        return ErpNumbering.Read(connection, null, new ErpNumberScope(context.Company, context.UserId, department, 14, (int)mode.Type), ct);
    }

    internal async Task<object> Rate(int currency, DateTime date, CancellationToken ct)
    {
        // Currency 1 returns a rate of 1 without any lookup.
        if (currency == 1) return new { Rate = 1m };
        // Reads the sales or purchase rate-type option depending on mode.Type. A missing option
        // counts as 1, which means buying, and any other number means not buying. A non-numeric
        // value makes Convert.ToInt32 throw.
        bool buying = Convert.ToInt32(context.CompanyOptions.GetValueOrDefault(mode.Type == 2 ? "SatisFaturalariKurTipi" : "AlisFaturalariKurTipi") ?? 1) == 1;
        var result = await new ErpPricingService(connection, context.Company, timeout).Rate(currency, date, buying, ct);
        return new { Rate = result.Item1 };
    }

    internal async Task<object> CustomerSummary(int id, CancellationToken ct)
    {
        // The card, movements and planned-payment risk are all read in one serializable
        // transaction, so the balance and limit come from a single consistent state.
        await using DbTransaction owner = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        SqlTransaction t = (SqlTransaction)owner;
        Dictionary<string, object> card = await Cards.Reference(true, id, t, false, ct);
        // A currency of zero or less is treated as 1.
        int currency = Math.Max(1, (int)N(card, "DovizTuru"));
        List<Dictionary<string, object>> codes = await Rows(t, "SELECT MerkezBankasıKodu code FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct, ("@id", currency));
        Dictionary<string, object>? code = codes.FirstOrDefault();
        // When prices are hidden, only the currency, its lock flag and the salesperson are
        // returned. The transaction is committed before returning.
        if (!PricesVisible)
        {
            await t.CommitAsync(ct);
            return new { CurrencyId = currency, CurrencyLocked = card.GetValueOrDefault("DovizTuruKilitli") is bool foreignLocked && foreignLocked, SalespersonId = (int)N(card, "PlasiyerId"), BalancesVisible = false };
        }
        List<Dictionary<string, object>> reconciliationRows = await Rows(t, "SELECT ID,Tarih,Vade,Borc,Alacak,AcikTutar,DovizTutar,DovizKuru,GirisCikisKodu,Turu,No,Aciklama FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id ORDER BY Tarih,ID", ct, ("@id", id));
        // Each movement's amount is Borc + Alacak. Every movement carries the same central-bank
        // code taken from the customer's currency.
        CustomerFinancialMovement[] movements = reconciliationRows.Select(r => new CustomerFinancialMovement((int)N(r, "ID"), r.GetValueOrDefault("Tarih") as DateTime?, r.GetValueOrDefault("Vade") as DateTime?, N(r, "Borc"), N(r, "Alacak"),
            N(r, "Borc") + N(r, "Alacak"), N(r, "AcikTutar"), N(r, "DovizTutar"), N(r, "DovizKuru"), (int)N(r, "GirisCikisKodu"), S(code ?? [], "code"),
            S(r, "No"), S(r, "Aciklama"), (int)N(r, "Turu"))).ToArray();
        // For a foreign currency, a debit row adds its foreign amount and a credit row subtracts
        // it; otherwise Borc minus Alacak is summed. Rows (100, 0, foreign 10) and (0, 40, foreign
        // 4) give 6 for currency 2 and 60 for currency 1.
        decimal balance = currency > 1
            ? movements.Sum(r => r.Debit > 0 ? r.ForeignAmount : r.Credit > 0 ? -r.ForeignAmount : 0)
            : movements.Sum(r => r.Debit - r.Credit);
        // The risk is read in the foreign currency when the customer's currency is above 1, so it
        // matches the balance's units.
        decimal risk = await CustomerRiskReader.PlannedPaymentRisk(connection, t, context.Company, id, timeout, ct, currency > 1);
        DateTime due = CustomerFinancialRules.AverageDue(movements, DateTime.Today);
        await t.CommitAsync(ct);
        // LimitDelta is Risklimit minus risk, so a limit of 5000 with a risk of 1200 gives 3800.
        // The average due date is always computed but only returned when the company option is on.
        return new
        {
            CurrencyId = currency,
            FinancialCurrency = S(code ?? [], "code"),
            CurrencyLocked = card.GetValueOrDefault("DovizTuruKilitli") is bool currencyLocked && currencyLocked,
            SalespersonId = (int)N(card, "PlasiyerId"),
            Balance = balance,
            LimitDelta = N(card, "Risklimit") - risk,
            RiskAllowUpgrade = true,
            Due = context.CompanyOptions.GetValueOrDefault("BelgelerdeOrtalamaVadeGorunsun") is bool v && v ? due : null as DateTime?,
            Aging = CustomerFinancialRules.Aging(movements, DateTime.Today, true)
        };
    }

    /// <summary>
    /// Returns at most two messages: one when the header's GerceklesmeDurumu is 1, and one for the
    /// first linked line. The loop stops at the first linked line.
    /// </summary>
    private async Task<List<string>> DeleteIssues(QuoteEditorGraph graph, SqlTransaction t, CancellationToken ct)
    {
        List<string> issues = [];
        if (N(graph.Header, "GerceklesmeDurumu") == 1) issues.Add("Teklif siparişe dönüşmüş; silinemez.");
        foreach (Dictionary<string, object> line in graph.Lines) if (await Linked(line, t, ct)) { issues.Add("Teklif kalemi sipariş/fatura veya başka bir kayda bağlı; silinemez."); break; }
        return issues;
    }

    /// <summary>
    /// The returned Version is what Delete later requires back, which ties a delete to the state
    /// the user previewed.
    /// </summary>
    internal async Task<object> DeletePreview(int id, CancellationToken ct)
    {
        await using DbTransaction owner = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        SqlTransaction t = (SqlTransaction)owner;
        QuoteEditorGraph graph = await Graph(id, t, ct);
        List<string> issues = await DeleteIssues(graph, t, ct);
        await t.CommitAsync(ct);
        return new { Version = graph.Version, QuoteNo = S(graph.Header, "No"), graph.Lines.Count, Images = graph.Documents.Count, CanDelete = issues.Count == 0, Issues = issues };
    }

    internal async Task<object> Delete(int id, QuoteRecordAction input, CancellationToken ct, Func<Task>? reauthorize = null)
    {
        // A delete needs an explicit confirmation and the version from the preview.
        if (!input.Confirmed || string.IsNullOrEmpty(input.Version)) throw new ArgumentException("Silme onayı ve kayıt sürümü gereklidir.");
        await using DbTransaction owner = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        SqlTransaction t = (SqlTransaction)owner;
        QuoteEditorGraph graph = await Graph(id, t, ct);
        // Any change to the quote or its related records since the preview changes the version and
        // aborts with 409.
        if (graph.Version != input.Version) throw new CardRuleException("Teklif veya bağlı kayıtlar değişti. Silme önizlemesini yeniden açın.", 409);
        List<string> issues = await DeleteIssues(graph, t, ct);
        if (issues.Count > 0) throw new CardRuleException(string.Join(" ", issues), 409);

        // Deletes documents, then lines, then the header in one batch. @@ROWCOUNT reflects only
        // the header delete, so anything other than one row throws. The uncommitted transaction is
        // then rolled back when it is disposed, which undoes the earlier deletes too.
        await using (SqlCommand command = new("DELETE dbo.TeklifDokuman WHERE BelgeId=@id;DELETE dbo.TeklifDetaylari WHERE TeklifId=@id AND SirketKodu=@company AND Turu=@type;DELETE dbo.Teklifler WHERE TeklifId=@id AND SirketKodu=@company AND Turu=@type;SELECT @@ROWCOUNT;", connection, t) { CommandTimeout = timeout })
        { command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@company", context.Company); command.Parameters.AddWithValue("@type", mode.Type);
          if (Convert.ToInt32(await command.ExecuteScalarAsync(ct)) != 1) throw new CardRuleException("Teklif değişti; silme işlemi geri alındı.", 409); }
        // The audit entry is written in the same transaction, using the header and lines read
        // before the delete.
        await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 3, mode.Type == 1 ? 2 : 3, id, mode.Name + " sildi · No: " + S(graph.Header, "No"), false, ct, true,
            RecordAuditHtml.Create(mode.Name, graph.Header, graph.Lines, context.Company, context.UserName + " · Web App"));
        // Runs after the delete and log but before commit, so a failure here rolls the whole
        // delete back.
        if (reauthorize is not null) await reauthorize();
        await t.CommitAsync(ct);
        return new { id = id, deleted = true };
    }

    private async Task<List<Dictionary<string, object>>> TradeReferences(SqlTransaction? transaction, string target, string search, int id, CancellationToken ct)
    {
        // With no caller transaction, this opens a repeatable-read one, recurses with it and
        // commits.
        if (transaction is null)
        {
            await using DbTransaction owned = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
            List<Dictionary<string, object>> rows = await TradeReferences((SqlTransaction)owned, target, search, id, ct);
            await owned.CommitAsync(ct);
            return rows;
        }
        return await ForeignTradeReferenceReader.Read(connection, transaction, timeout, context.Company, context.Access, target, search, id, ct);
    }

    private async Task<object> TradeLabels(QuoteEditorGraph graph, SqlTransaction transaction, CancellationToken ct)
    {
        async Task<string> label(string table, string column)
        {
            // A missing, non-numeric or non-positive id yields an empty label. Otherwise the first
            // matching reference's trimmed Aciklama is used.
            if (!int.TryParse(DocumentTradeLink.Read(graph.Header).GetValueOrDefault(column)?.ToString(), out int id) || id <= 0) return "";
            List<Dictionary<string, object>> rows = await TradeReferences(transaction, table, "", id, ct);
            return rows.FirstOrDefault()?.GetValueOrDefault("Aciklama")?.ToString()?.Trim() ?? "";
        }
        return new { Exports = await label("exports", "IhracatId"), Imports = await label("imports", "IthalatId") };
    }

    internal async Task<object> RecordInfo(int id, int page, string search, int log, CancellationToken ct)
    {
        if (!PricesVisible) throw new ErpAccessDeniedException();
        await using DbTransaction owner = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        SqlTransaction t = (SqlTransaction)owner;
        QuoteEditorGraph graph = await Graph(id, t, ct);
        // A positive log returns that single history entry's detail; otherwise a page of history
        // filtered by search is returned. Both use the graph loaded first.
        var result = log > 0
            ? (object)await SqlDocumentHistory.Detail(connection, context.Company, 3, 3, id, log, context.Admin, "", timeout, ct, t)
            : await SqlDocumentHistory.Read(connection, context.Company, 3, 3, id, page, search, graph.Header, timeout, ct, t);
        await t.CommitAsync(ct);
        return result;
    }

    internal async Task<QuoteEditorGraph> InvoiceConversionGraph(SqlTransaction t, int id, CancellationToken ct)
    {
        // Runs entirely in the caller's transaction, so the locks taken here last until the caller
        // commits or rolls back.
        if (!PricesVisible) throw new ErpAccessDeniedException();
        QuoteEditorGraph graph = await Graph(id, t, ct);
        Dictionary<string, object> header = graph.Header;
        // A missing date, or one before 1753 (the lower bound of SQL Server datetime), is
        // rejected.
        if (header.GetValueOrDefault("Tarih") is not DateTime quoteDate || quoteDate.Year < 1753)
            throw new CardRuleException("Teklif tarihi geçersiz; önce teklifte tarihi düzeltin.", 409);
        // HOLDLOCK keeps the matching lock-period range locked for the caller's transaction, so a
        // period covering this date cannot be added before the conversion finishes.
        List<Dictionary<string, object>> locked = await Rows(t, "SELECT KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,14) AND Baslangic<=@date AND Bitis>=@date",
            ct, ("@date", quoteDate));
        if (locked.Count > 0) throw new CardRuleException("Teklif tarihi kilitli dönemdedir.", 409);
        // A Durumu above 0 blocks conversion, as does a GerceklesmeDurumu of 3.
        if (N(header, "Durumu") > 0) throw new CardRuleException("Teklif durumu geçerli değil; bu teklif faturalanamaz.", 409);
        if (N(header, "GerceklesmeDurumu") == 3) throw new CardRuleException("Teklifin tamamı faturalanmış.", 409);
        Dictionary<string, object> tradeLink = DocumentTradeLink.Read(header);
        // Each linked export or import record must resolve to exactly one accessible reference,
        // otherwise access is denied.
        foreach ((string column, string target) in new[] { ("IhracatId", "exports"), ("IthalatId", "imports") })
            if (N(tradeLink, column) > 0 && (await TradeReferences(t, target, "", (int)N(tradeLink, column), ct)).Count != 1) throw new ErpAccessDeniedException();
        foreach (Dictionary<string, object> line in graph.Lines)
        {
            // Inactive materials only block lines that still have quantity left to invoice.
            if (N(line, "Miktar") > N(line, "GerceklesenMiktar"))
            {
                Dictionary<string, object> material = await Cards.Reference(false, (int)N(line, "MalzemeId"), t, false, ct);
                if (material.GetValueOrDefault("Aktif") is bool active && !active)
                    throw new CardRuleException($"{S(material, "Kodu")}: teklifte kullanım dışı malzeme var.", 409);
            }
            // The remaining quantities are stored on each line for the caller. Miktar 10 with
            // GerceklesenMiktar 4 gives 6. The value is not clamped at zero.
            decimal availableQuantity = N(line, "Miktar") - N(line, "GerceklesenMiktar");
            decimal availableMain = N(line, "AnaMiktari") - N(line, "GerceklesenAnaMiktar");
            line["WebAvailableQuantity"] = availableQuantity;
            line["WebAvailableMain"] = availableMain;
        }
        return graph;
    }
}
