using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed partial class ChequeReceiptStore
{
    /// <summary>
    /// Handles four actions: "validate" returns the line's own values after the rule and customer
    /// checks, "currency" reloads the rate for the date, and "foreign" and "rate" recompute with
    /// the rate on the line. Any other action is rejected, but only after the currency check.
    /// </summary>
    internal async Task<object> LineValues(Application.ChequeReceiptLine line, string action, DateTime date, CancellationToken ct)
    {
        // The currency id must match exactly one row before any action runs, so an unknown
        // currency fails even for "validate".
        var currency = await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct, ("@id", line.CurrencyId));
        if (currency.Count != 1) throw new ArgumentException("Geçerli döviz türü seçin.");
        if (action == "validate")
        {
            Application.ChequeReceiptRules.DemandLine(line);
            foreach (var id in line.Splits?.Select(s => s.CustomerId).Distinct() ?? [])
                await this.Customer(id, ct);
            return new
            {
                RateText = line.Rate.ToString(CultureInfo.InvariantCulture),
                AmountText = line.Amount.ToString(CultureInfo.InvariantCulture)
            };
        }
        var rate = line.Rate;
        if (action == "currency")
        {
            var erpRate = await ErpCurrencyRateReader.Read(agru, null, agrv.Bank.Company, line.CurrencyId, date.Date, false, 5, agrw, ct);
            rate = erpRate.Value;
        }
        else if (action is not "foreign" and not "rate") throw new ArgumentException("Çek kalemi hesabı geçersiz.");
        // With no foreign amount the entered Amount is kept. Otherwise Amount is rate × foreign
        // amount, and a zero rate counts as 1: rate 32.5 and 100 foreign give 3250, rate 0 and 100
        // foreign give 100.
        var amount = line.ForeignAmount == 0 ? line.Amount : (rate == 0 ? 1 : rate) * line.ForeignAmount;
        return new
        {
            RateText = rate.ToString(CultureInfo.InvariantCulture),
            AmountText = amount.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Reads and locks one card of the company. A missing row and a hidden card without rights both
    /// raise ErpAccessDeniedException, so callers cannot tell them apart.
    /// </summary>
    private async Task<Dictionary<string, object?>> Card(int id, Application.ChequeReceiptMode mode, CancellationToken ct)
    {
        var rows = await Rows($"SELECT * FROM dbo.[{mode.Cards}] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", agrv.Bank.Company));
        var card = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (B(card, "GizliBelge") && !agrv.CanHidden) throw new ErpAccessDeniedException();
        // Each non-zero customer on the card, giver or receiver, goes through Customer, so the
        // card is only returned if both pass.
        foreach (var customerId in new[] { I(card, "VerenCariId"), I(card, "VerilenCariId") }.Where(v => v > 0).Distinct())
            await this.Customer(customerId, ct);
        return card;
    }

    /// <summary>
    /// Builds the concurrency token from the scope, the card row, its movements and its split rows.
    /// A change to any of these changes the token.
    /// </summary>
    private async Task<string> CardVersion(Dictionary<string, object?> card, Application.ChequeReceiptMode mode, CancellationToken ct)
    {
        var history = await Rows("SELECT * FROM dbo.CekSenetHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE CekSenetId=@id AND " +
            ChequeMovementSql.Predicate(mode.Note) + " ORDER BY Id", ct,
            ("@id", I(card, "Id")), ("@cheque", !mode.Note));
        // The @guid<>N'' test makes an empty split guid match no rows, instead of every split row
        // whose Guid is empty.
        var splits = await Rows($"SELECT * FROM dbo.[{mode.SplitTable}] WITH(UPDLOCK,HOLDLOCK) WHERE @guid<>N'' AND Guid=@guid ORDER BY Id", ct,
            ("@guid", S(card, mode.SplitGuid)));
        return Version(new { agrv.Scope, Table = mode.Cards, Card = card, History = history, Splits = splits });
    }

    internal async Task<object> Cards(string search, int type, CancellationToken ct, int operation = 0, int liveBankId = 0)
    {
        DemandType(type);
        if (search.Length > 100) throw new ArgumentException("Arama çok uzun.");
        var selected = Application.ChequeOperationMode.Supported(type)
            ? Application.ChequeOperationMode.Get(type, operation)
            : null;
        // Operation slips list cards through the outgoing mode: 12 for note types (above 10), 2
        // for cheque types.
        var mode = Application.ChequeReceiptMode.Get(
            selected == null ? type : type > 10 ? 12 : 2);
        if (mode.Incoming) throw new ArgumentException("Portföyden çıkış bordrosu seçin.");
        var selection = Application.ChequeReceiptSelection.For(type, operation);
        var cards = await Rows(
            $$"""
            SELECT * FROM dbo.[{{mode.Cards}}] WHERE SirketKodu=@company
            AND (@cardType=0 OR Tur=@cardType)
            AND Durumu IN(SELECT value FROM {{SqlXmlList.Rows("@statuses")}})
            AND (@search=N'' OR CHARINDEX(@search,No)>0 OR CHARINDEX(@search,SeriNo)>0 OR CHARINDEX(@search,BorcluAdi)>0)
            ORDER BY Vade,Id
            """, ct, ("@company", agrv.Bank.Company), ("@search", search),
            ("@cardType", selection.InlineType),
            ("@statuses", SqlXmlList.Serialize(selection.InlineStatuses)));
        // With a live bank, only cards sent for collection to an account of that same bank remain.
        // Type 4 is not filtered.
        if (liveBankId > 0)
        {
            var liveBank = await Bank(liveBankId, ct);
            // Type 13 also gets company notes with Tur=1 and Durumu=6. These rows skip the status
            // and search filter of the main query.
            if (type is 13)
                cards.AddRange(await Rows(
                    "SELECT * FROM dbo.Senetler WHERE SirketKodu=@company AND Tur=1 AND " +
                    "Durumu=6 AND (@search=N'' OR CHARINDEX(@search,No)>0 OR CHARINDEX(@search,SeriNo)>0 OR CHARINDEX(@search,BorcluAdi)>0)",
                    ct, ("@company", agrv.Bank.Company), ("@search", search)));
            var eligible = new List<Dictionary<string, object?>>();
            foreach (var card in cards)
            {
                if (type != 4)
                {
                    var state = I(card, "Durumu");
                    // Only states 3 and 6 pass, and type 3 accepts only 3. A card whose collection
                    // account Bank rejects is dropped, not reported.
                    if (state is not (3 or 6) || type == 3 && I(card, "Durumu") != 3) continue;
                    try
                    {
                        var liveCardBank = await Bank(I(card, "TahsileCikilanBankaHesapId"), ct);
                        if (I(liveCardBank, "BankaId") <= 0 || I(liveCardBank, "BankaId") != I(liveBank, "BankaId")) continue;
                    }
                    catch (ErpAccessDeniedException) { continue; }
                }
                eligible.Add(card);
            }
            cards = eligible;
        }
        var visible = new List<object>();
        foreach (var card in cards)
        {
            // At most 101 cards are returned. Cards rejected by Card below do not count toward
            // this cap.
            if (visible.Count >= 101) break;
            try
            {
                // Reloads each card through Card so the hidden-document and customer rules apply.
                // A denied card is left out silently.
                _ = await Card(I(card, "Id"), mode, ct);
                visible.Add(new
                {
                    Id = I(card, "Id"),
                    No = S(card, "No"),
                    Debtor = S(card, "BorcluAdi"),
                    Bank = S(card, "Banka"),
                    SerialNumber = S(card, "SeriNo"),
                    Status = Application.ChequeWorkspaceRules.Status(I(card, "Durumu"), mode.Note),
                    Due = card.GetValueOrDefault("Vade"),
                    AmountText = N(card, "Tutar").ToString(CultureInfo.InvariantCulture),
                    Currency = I(card, "DovizTuru")
                });
            }
            catch (ErpAccessDeniedException) { }
        }
        return new { Cards = visible };
    }

    internal Task<object> CardInfo(int id, DateTime date, int type, CancellationToken ct) => Atomic(async () =>
    {
        DemandType(type);
        var mode = Application.ChequeReceiptMode.Get(Application.ChequeOperationMode.Supported(type) ? type > 10 ? 12 : 2 : type);
        var card = await Card(id, mode, ct);
        DemandGuideType(type, card);
        // The view is a copy, so the recalculated rate and amount are shown but never stored.
        // CardVersion hashes the stored row.
        var view = new Dictionary<string, object?>(card);
        var currency = I(card, "DovizTuru");
        // Currency 1 is shown with rate 1 and its foreign amount equal to Tutar.
        if (currency == 1)
        {
            view["DovizKuru"] = 1m;
            view["DovizTutari"] = N(card, "Tutar");
        }
        else
        {
            var erp = await ErpCurrencyRateReader.Read(agru, tx, agrv.Bank.Company, currency, date, true, 10, agrw, ct);
            // If the ERP rate for the date is 0, the card's stored rate is used. Tutar is
            // recomputed only when the card has a foreign amount: rate 30 and 200 foreign give
            // 6000.
            var rate = erp.Value == 0 ? N(card, "DovizKuru") : erp.Value;
            view["DovizKuru"] = rate;
            if (N(card, "DovizTutari") != 0)
                view["Tutar"] = (rate == 0 ? 1 : rate) * N(card, "DovizTutari");
        }
        var splits = await Rows($"SELECT p.*,c.Kodu code,c.Adi name FROM dbo.[{mode.SplitTable}] p LEFT JOIN dbo.Cariler c ON c.CariId=p.CariId WHERE @guid<>N'' AND p.Guid=@guid ORDER BY p.Id",
            ct, ("@guid", S(card, mode.SplitGuid)));
        foreach (var customerId in splits.Select(s => I(s, "CariId")).Distinct())
            await this.Customer(customerId, ct);
        return new
        {
            Card = Wire(view),
            Version = await CardVersion(card, mode, ct),
            Splits = splits.Select(Wire)
        };
    }, ct);

    internal Task<object> Calculate(Application.ChequeReceiptInput input, CancellationToken ct) => Atomic(async () =>
    {
        var first = Application.ChequeOperationMode.Get(input.Type, input.Operation);
        foreach (var id in input.Lines.Select(l => l.CustomerId).Distinct())
            await this.Customer(id, ct);
        // Customer payments are calculated only. No linked-document, card or workspace checks run,
        // and there is no maturity or posting.
        if (first.CustomerPayment)
        {
            return new
            {
                Result = Application.ChequeReceiptCalculator.Calculate(first, input.Lines, input.ExistingCheckCount, agrv.DocumentCharge, agrv.MonthlyInterestRate, agrv.MonthlyValorRate, agrv.PayableTax),
                Maturity = (double?)null,
                Postings = Array.Empty<object>()
            };
        }
        DemandSave(input); await RequireWorkspaceRead(ct);
        // Linked documents are locked and must all belong to the company. IN ignores repeated ids,
        // so a duplicate id also fails the count check below.
        var docs = await Rows($"SELECT ID,Tarih FROM dbo.[{first.DocumentTable}] WITH(UPDLOCK,HOLDLOCK) WHERE ID IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND SirketKodu=@company ORDER BY ID",
            ct, ("@ids", SqlXmlList.Serialize(input.LinkedDocumentIds)), ("@company", agrv.Bank.Company));
        if (docs.Count != input.LinkedDocumentIds.Length)
            throw new Application.CardRuleException(Application.CardFailure.Invalid("Bankaya hareketi eksik.", ["LinkedDocumentIds is invalid"]), 409);
        // Every linked document must carry exactly the slip date.
        if (docs.Any(d => Convert.ToDateTime(d["Tarih"]) != input.Date))
            throw new Application.CardRuleException("Bankaya işlem ile bordro tarihi aynı olmalıdır.", 409);
        var mode = Application.ChequeReceiptMode.Get(input.Type);
        var cardIds = input.Lines.Select(l => l.CardId).ToArray();
        var cardRows = await Rows($"SELECT Id,Durumu FROM dbo.[{mode.Cards}] WITH(UPDLOCK,HOLDLOCK) WHERE Id IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND SirketKodu=@company ORDER BY Id",
            ct, ("@ids", SqlXmlList.Serialize(cardIds)), ("@company", agrv.Bank.Company));
        // A duplicate card id on two lines also fails here, for the same reason as the documents.
        if (cardRows.Count != cardIds.Length)
            throw new Application.CardRuleException(Application.CardFailure.Invalid("Kart seçimi geçersiz.", ["Cards is invalid"]), 409);
        var storedStates = cardRows.ToDictionary(r => I(r, "Id"), r => I(r, "Durumu"));
        DemandAlignment(input, storedStates);
        // Only a new slip with no workspace version skips loading the graph.
        var graph = input.WorkspaceVersion is null && input.BordroId == 0
            ? new Graph([], [], [], [], [], [], [])
            : await Graph(input.BordroId, ct);
        // An edited slip is checked twice for dates: Reversible checks the stored date,
        // DateUnlocked here checks the new one.
        if (input.BordroId > 0)
        {
            DemandWorkspace(input, graph, mode);
            await this.Reversible(graph, ct);
            await this.DateUnlocked(input.Date, ct);
        }
        var result = Application.ChequeReceiptCalculator.Calculate(
            first, input.Lines, input.ExistingCheckCount, agrv.DocumentCharge, agrv.MonthlyInterestRate, agrv.MonthlyValorRate, agrv.PayableTax);
        var maturity = first.CustomerPayment ? null : await Maturity(input, ct);
        var postings = await Postings(input, ct);
        return new { Result = result, Maturity = maturity?.Value, Postings = postings.Select(p => new
        {
            lineNo = p.LineNo, kind = (int)p.Kind, debit = p.AccountDebit, credit = p.AccountCredit,
            amountText = p.Amount.ToString(CultureInfo.InvariantCulture), debitCurrencyId = p.DebitCurrencyId,
            debitForex = p.DebitForeignAmount.ToString(CultureInfo.InvariantCulture), creditCurrencyId = p.CreditCurrencyId,
            creditForex = p.CreditForeignAmount.ToString(CultureInfo.InvariantCulture), description = p.Description,
            detail = p.DetailText, accountCode = p.AccountCode, dimensionName = p.AccountName,
            debitName = p.DebitAccountName, creditName = p.CreditAccountName
        }) };
    }, ct);

    /// <summary>
    /// Returns null unless the type is 1, 2, 11 or 12 and a customer is set.
    /// </summary>
    private async Task<Application.ChequeMaturityResult?> Maturity(Application.ChequeReceiptInput input, CancellationToken ct)
    {
        if (input.Type is not (1 or 2 or 11 or 12) || input.CustomerId <= 0) return null;
        var movements = await Rows("SELECT * FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id ORDER BY Tarih DESC",
            ct, ("@company", agrv.Bank.Company), ("@id", input.CustomerId));
        // One out-of-scope or hidden movement without rights denies the whole result instead of
        // being skipped, so the average never comes from a partial history.
        if (movements.Any(m => !Scoped(m) || B(m, "GizliBelge") && !agrv.CanHidden))
            throw new ErpAccessDeniedException();
        var history = movements.Select(m => new Application.ChequeMaturityMovement(
            m.GetValueOrDefault("Tarih") as DateTime? ?? throw new Application.CardRuleException("Cari ortalama vade için hareket tarihi eksik.", 409),
            m.GetValueOrDefault("Vade") as DateTime?, N(m, "Borc"), N(m, "Alacak"))).ToArray();
        return Application.ChequeReceiptMaturity.Calculate(DateTime.Today,
            Application.ChequeReceiptRules.AverageDueInstant(input),
            input.Lines.Sum(l => l.Amount), history, agrv.MonthlyValorRate);
    }

    private async Task<Dictionary<string, object?>> Bank(int id, CancellationToken ct)
    {
        // A missing account and an out-of-scope account both raise ErpAccessDeniedException.
        var row = (await Rows("SELECT * FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", agrv.Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return Scoped(row) ? row : throw new ErpAccessDeniedException();
    }

    private async Task DateUnlocked(DateTime date, CancellationToken ct)
    {
        // A row for module -1 or 6 whose inclusive range covers the date blocks the change.
        var locks = await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) " +
            "WHERE SirketKodu=@company AND KitlenenModul IN(-1,6) AND Baslangic<=@date AND Bitis>=@date",
            ct, ("@company", agrv.Bank.Company), ("@date", date));
        if (locks.Count > 0)
            throw new Application.CardRuleException("Çek/senet bordrosu tarihi kilitli dönemdedir.", 409);
    }

    /// <summary>
    /// Every rule here must pass before DeleteFinancial removes rows, because the deletions do no
    /// checks of their own.
    /// </summary>
    private async Task Reversible(Graph g, CancellationToken ct)
    {
        await DateUnlocked(Convert.ToDateTime(g.Header["Tarih"]), ct);
        // A slip already posted to accounting, by flag or by voucher id, must be unposted first.
        if (B(g.Header, "Muhasebelesti") || I(g.Header, "MuhasebeFisId") > 0)
            throw new Application.CardRuleException("Önce bağlı muhasebe fişini kaldırın.", 409);
        foreach (var line in g.Lines)
        {
            var card = g.Cards.Single(c => I(c, "Id") == I(line, "CekSenetId"));
            var backward = Application.ChequeMovementStateRules.Expected(
                I(g.Header, "Turu"), I(g.Header, "IslemBordroTuru"), B(g.Header, "Teminat"),
                line.GetValueOrDefault("SonrakiDurumu") is null ? null : I(line, "SonrakiDurumu"));
            // The card must still be in the state this slip left it. No movement from another slip
            // may come after this line's movement.
            if (I(card, "Durumu") != backward || g.History.Any(h => I(h, "CekSenetId") == I(card, "Id") &&
                I(h, "BordroId") != I(g.Header, "ID") && Application.ChequeMovementStateRules.Later(
                    I(line, "Id"), line.GetValueOrDefault("Tarih") as DateTime?, I(h, "Id"), h.GetValueOrDefault("Tarih") as DateTime?)))
                throw new Application.CardRuleException("Kart üzerinde sonraki işlem var. Önce sonraki işlemleri geri alın.", 409);
        }
        foreach (var m in g.Movements)
        {
            // A customer movement counts as untouched only when its open amount equals the larger
            // of Borc and Alacak, so any partial closing blocks the change.
            if (N(m, "AcikTutar") != Math.Max(N(m, "Borc"), N(m, "Alacak")) || B(m, "Onaylandi") || B(m, "Kilitlendi"))
                throw new Application.CardRuleException("Cari hareket kapatılmış, onaylı veya kilitli.", 409);
            await SqlRecordReferenceGuard.DemandNone(agru, tx, agrw, "CariHareketleri", "ID", I(m, "ID"),
                ["CariHareketId", "KarsiIslemCariHareketId", "CariHareketBorcId", "CariHareketAlacakId"],
                (_, _, _) => false, ct);
        }
        foreach (var b in g.Banks)
        {
            await Bank(I(b, "BankaId"), ct);
            if (B(b, "Muhasebelesti") || B(b, "Onaylandi") || B(b, "Kilitlendi"))
                throw new Application.CardRuleException("Bağlı banka hareketi korunuyor.", 409);
            // References from CekSenetHareketleri.BankHarId are allowed, because this slip's own
            // movements hold that link.
            await SqlRecordReferenceGuard.DemandNone(agru, tx, agrw, "BankaHareketleri", "ID", I(b, "ID"),
                ["BankaHareketId", "BankHarId", "KarsiIslemId"],
                (schema, table, column) => schema == "dbo" && table == "CekSenetHareketleri" && column == "BankHarId", ct);
        }
    }

    private async Task<Application.ChequeReceiptPosting[]> OperationPostings(Application.ChequeReceiptInput input, Application.ChequeOperationMode mode, CancellationToken ct)
    {
        // Only when customer posting is enabled, a customer is set and Status is 0.
        if (!mode.CustomerPostingEnabled || input.CustomerId <= 0 || input.Status != 0)
            return [];
        // Posts as the incoming type (11 for notes, 1 for cheques) with splits removed, so every
        // amount goes to the slip's main customer.
        var bank = input with
        {
            Type = mode.Note ? 11 : 1,
            Lines = input.Lines.Select(l => l with { Splits = null }).ToArray()
        };
        return await Postings(bank, ct);
    }

    internal Task<object> SaveOperation(Application.ChequeReceiptInput input, CancellationToken ct, Func<SqlTransaction, int, CancellationToken, Task>? beforeCommit = null, ChequeBankSettlement? settlement = null) => Atomic(async () =>
    {
        var first = Application.ChequeOperationMode.Get(input.Type, input.Operation);
        DemandSave(input); await RequireWorkspaceRead(ct); DemandType(input.Type);
        foreach (var id in input.Lines.Select(l => l.CustomerId).Distinct())
            await this.Customer(id, ct);
        var mode = Application.ChequeReceiptMode.Get(first.CustomerPayment ? 12 : first.Note ? 2 : input.Type);
        var docs = await Rows($"SELECT ID,Tarih FROM dbo.[{first.DocumentTable}] WITH(UPDLOCK,HOLDLOCK) WHERE ID IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND SirketKodu=@company ORDER BY ID",
            ct, ("@ids", SqlXmlList.Serialize(input.LinkedDocumentIds)), ("@company", agrv.Bank.Company));
        if (docs.Count != input.LinkedDocumentIds.Length) throw new Application.CardRuleException(Application.CardFailure.Invalid("Bankaya hareketi eksik.", ["LinkedDocumentIds is invalid"]), 409);
        if (docs.Any(d => Convert.ToDateTime(d["Tarih"]) != input.Date))
            throw new Application.CardRuleException("Bankaya işlem ile bordro tarihi aynı olmalıdır.", 409);
        // A linked bank document already referenced by another record is refused, so one bank
        // movement feeds at most one slip.
        foreach (var id in docs.Select(d => I(d, "ID")))
            await SqlRecordReferenceGuard.DemandNone(agru, tx, agrw, first.DocumentTable, "ID", id,
                ["BankaHareketId", "BankHarId", "KarsiIslemId"], (_, _, _) => false, ct);
        // Customer payment cards always live in Senetler, whatever the mode.
        var cardTable = first.CustomerPayment ? "Senetler" : mode.Cards;
        var ids = input.Lines.Select(l => l.CardId).ToArray();
        var cardRows = await Rows($"SELECT Id,Durumu FROM dbo.[{cardTable}] WITH(UPDLOCK,HOLDLOCK) WHERE Id IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND SirketKodu=@company ORDER BY Id",
            ct, ("@ids", SqlXmlList.Serialize(ids)), ("@company", agrv.Bank.Company));
        if (cardRows.Count != ids.Length) throw new Application.CardRuleException(Application.CardFailure.Invalid("Kart seçimi geçersiz.", ["Cards is invalid"]), 409);
        var cardStates = cardRows.ToDictionary(r => I(r, "Id"), r => I(r, "Durumu"));
        DemandAlignment(input, cardStates);
        var graph = input.WorkspaceVersion is null && input.BordroId == 0 ? new Graph([], [], [], [], [], [], []) : await Graph(input.BordroId, ct);
        var result = Application.ChequeReceiptCalculator.Calculate(first, input.Lines, input.ExistingCheckCount, agrv.DocumentCharge, agrv.MonthlyInterestRate, agrv.MonthlyValorRate, agrv.PayableTax);
        int headerId;
        if (input.BordroId == 0)
        {
            if (input.WithHeaderMovements) await DemandNumber(11, ct);
            var columns = new Dictionary<string, object?>
            {
                ["ModulId"] = 6, ["Turu"] = input.Type, ["IslemBordroTuru"] = first.Operation, ["CariId"] = input.CustomerId,
                ["Tarih"] = input.Date, ["RaporDonem"] = input.Date.Year, ["Banka"] = first.Operation == 5 ? input.BankName : (first.ExternalOperation ? agrv.OperationBank == 0 ? agrv.Bank.Id : agrv.OperationBank : 0),
                ["Aktarildi"] = false, ["MuhasebelestirilsinMi"] = input.WithHeaderMovements && agrv.VoucherOnCollection == 2,
                ["Muhasebelesti"] = false, ["FaizOrani"] = 0.0, ["FaizAlindi"] = false, ["KarsilikToplam"] = result.ChequeTotal - result.ValorTotal + result.PayableTax,
                ["BelgeGideri"] = Math.Max(result.DocumentCharge, 0), ["ValorGideri"] = result.ValorTotal, ["Valor"] = Math.Max(agrv.MonthlyValorRate, 0),
                ["ToplamFaiz"] = result.FaizAmount, ["ToplamBsmv"] = result.BSMVAmount + result.OIVAmount, ["Masraflar"] = 0.0,
                ["YenidenSiniflandirma"] = false, ["Aciklama"] = input.Explanation, ["GizliBelge"] = input.Hidden,
                ["KayitzamanliCariBakiyeTutari"] = result.RecordedBalance, ["KayitzamanliCariBakiyeTutariTahsilat"] = 0.0,
                ["FaizKdv"] = result.OIVAmount, ["DevirIslemi"] = false, ["HesaplananFaizKdv"] = result.OIVAmount,
                ["Onaylandi"] = false, ["Kilitlendi"] = false, ["PesinFaizTutari"] = 0.0, ["PesinFaizKdv"] = 0.0,
                ["GercekZararFarki"] = input.Date.Date < DateTime.Today && result.MaturityGap > 0
            }.Concat(result.AverageMaturity is { } mature ? new Dictionary<string, object?> { ["VadeTarihi"] = mature } : new Dictionary<string, object?>()).ToDictionary(p => p.Key, p => p.Value);
            headerId = await InsertReturningId("CekSenetBordrosu", columns, ct);
        }
        else
        {
            // The order matters: check the workspace, check reversibility and dates, refuse a
            // change of bank strategy, and only then delete and rewrite.
            DemandWorkspace(input, graph, mode);
            await this.Reversible(graph, ct);
            await this.DateUnlocked(input.Date, ct);
            // A saved slip cannot switch between having and not having bank movements.
            if (input.WithHeaderMovements != graph.Banks.Count > 0) throw new Application.CardRuleException("Banka stratejisi değişmiş. Bordroyu yeniden açın.", 409);
            await this.DeleteFinancial(graph, ct);
            await Write("CekSenetBordrosu", "ID", input.BordroId, new Dictionary<string, object?>
            {
                ["Turu"] = input.Type, ["IslemBordroTuru"] = first.Operation, ["CariId"] = input.CustomerId, ["Tarih"] = input.Date,
                ["Banka"] = first.Operation == 5 ? input.BankName : first.ExternalOperation ? agrv.OperationBank == 0 ? agrv.Bank.Id : agrv.OperationBank : 0,
                ["MuhasebelestirilsinMi"] = input.WithHeaderMovements && agrv.VoucherOnCollection == 2,
                ["Muhasebelesti"] = false, ["MuhasebeFisId"] = 0, ["FaizOrani"] = 0.0, ["FaizAlindi"] = false,
                ["KarsilikToplam"] = result.ChequeTotal - result.ValorTotal + result.PayableTax, ["BelgeGideri"] = Math.Max(result.DocumentCharge, 0),
                ["ValorGideri"] = result.ValorTotal, ["Valor"] = Math.Max(agrv.MonthlyValorRate, 0), ["ToplamFaiz"] = result.FaizAmount,
                ["ToplamBsmv"] = result.BSMVAmount + result.OIVAmount, ["Masraflar"] = 0.0, ["YenidenSiniflandirma"] = false,
                ["Aciklama"] = input.Explanation, ["GizliBelge"] = input.Hidden,
                ["KayitzamanliCariBakiyeTutari"] = result.RecordedBalance, ["KayitzamanliCariBakiyeTutariTahsilat"] = 0.0,
                ["FaizKdv"] = result.OIVAmount, ["HesaplananFaizKdv"] = result.OIVAmount, ["GercekZararFarki"] = input.Date.Date < DateTime.Today && result.MaturityGap > 0,
                ["VadeTarihi"] = (object?)result.AverageMaturity
            }.ToDictionary(p => p.Key, p => p.Value), ct, false);
            headerId = input.BordroId;
        }
        foreach (var line in input.Lines)
        {
            // Vade and BelgeNo of the new movement come from this graph row, so a line whose card
            // is not in the graph is rejected.
            var before = graph.Cards.SingleOrDefault(c => I(c, "Id") == line.CardId) ?? throw new Application.CardRuleException("Kart seçimi değişti. Yeniden açın.", 409);
            int nextState;
            // A state the rules cannot resolve is reported as a conflict with later movements.
            try { nextState = first.NextState ?? Application.ChequeMovementStateRules.Resolve(input.Type, first.Operation, B(before, "Teminat"), input.Status); }
            catch (InvalidOperationException) { throw new Application.CardRuleException("Kart üzerinde sonraki işlem var. Önce sonraki işlemleri geri alın.", 409); }
            if (!first.CustomerPayment && Application.ChequeMovementStateRules.ConflictingLater(nextState,
                    graph.History.Where(h => I(h, "CekSenetId") == line.CardId).Select(h => (Application.MovementClock.Get(I(h, "Id"), h["Tarih"] as DateTime?), I(h, "HareketTuru")))))
                throw new Application.CardRuleException("Kart üzerinde daha sonraki işlem var. Önce sonraki işlemi geri alın.", 409);
            int appendOid;
            // A non-zero MovementOid re-saves this slip's latest movement for the card. OID, date,
            // type, operation and next state must all still match, and its OID is reused.
            if (line.MovementOid != 0)
            {
                var last = graph.LatestHistory.SingleOrDefault(h => I(h, "CekSenetId") == line.CardId && I(h, "BordroId") == input.BordroId)
                    ?? throw new Application.CardRuleException("Çek/senet hareket bağlantısı kopmuş. Sonraki işlemleri görüntüleyip devam edin.", 409);
                if (I(last, "OID") != line.MovementOid || Convert.ToDateTime(last["BordroTarih"]) != input.Date || I(last, "BordroTuru") != input.Type || I(last, "BordroIslemBordroTuru") != first.Operation || I(last, "HareketTuru") != nextState)
                    throw new Application.CardRuleException("Çek/senet hareket bağlantısı kopmuş. Sonraki işlemleri görüntüleyip devam edin.", 409);
                appendOid = I(last, "OID");
            }
            else appendOid = (graph.History.Count(h => I(h, "CekSenetId") == line.CardId) == 0 ? await NextSequence($"ErpExpected_CekSenetHareket_{line.CardId}", tx!, agrw, ct) - 1 : graph.ReserveHistoryOid(line.CardId));
            var movement = new Dictionary<string, object?> {
                ["CekSenetId"] = line.CardId, ["HareketTuru"] = nextState, ["Tarih"] = input.Date, ["Vade"] = first.ChangeDue ? line.SerialNumber : before["Vade"],
                ["Tutar"] = line.Amount, ["DovizTuru"] = line.CurrencyId, ["DovizKuru"] = line.Rate, ["DovizTutari"] = line.ForeignAmount,
                ["Muhasebelesti"] = false, ["Fisid"] = 0, ["FaizOrani"] = 0.0, ["FaizTutari"] = 0.0, ["FaizBSMVOrani"] = 0.0,
                ["FaizBSMVTutari"] = 0.0, ["Aciklama"] = input.Explanation, ["BelgeNo"] = before["No"],
                ["VerilenCariId"] = first.Operation is 6 or 7 ? null : (object?)input.CustomerId, ["BordroId"] = input.BordroId, ["BordroTuru"] = input.Type,
                ["BankHarId"] = first.Operation == 1 ? null : (object?)I(docs.First(), "ID"), ["HareketCariId"] = first.ChangeCustomer && line.SecondaryCustomerId > 0 ? line.SecondaryCustomerId : input.CustomerId,
                ["GizliBelge"] = input.Hidden
            }.ToDictionary(p => p.Key, p => p.Value);
            var oid = await InsertReturningId("CekSenetHareketleri", movement, ct);
            await Execute(Sql.UpdateRaw("dbo.[" + mode.SplitTable + "]", "Guid", "@guid", line.SplitGuid.Length != 0), ct,
                ("@guid", line.SplitGuid));
            foreach (var split in line.Splits ?? [])
            {
                var splitValues = new Dictionary<string, object?>
                {
                    ["CariId"] = split.CustomerId,
                    ["CariKarsilikTutari"] = split.CustomerCounterpartAmount,
                    ["Guid"] = split.SplitGuid.Length == 0 ? line.SplitGuid : split.SplitGuid,
                    ["CekSenetHareketId"] = first.CustomerPayment ? 0 : (object?)oid,
                    ["CekSenetId"] = first.CustomerPayment ? (object?)line.CardId : null,
                    ["BordroID"] = input.BordroId,
                    ["BordroTuru"] = input.Type,
                    ["BordroIslemBordroTuru"] = first.Operation
                };
                if (first.CustomerPayment)
                    splitValues["CekSenetHareketId"] = 0;
                await Insert(first.CustomerPayment ? "SenetMusteriHareketleri" : mode.SplitTable, splitValues, ct);
            }
            // The collection account is kept only for external operations and operation 5. Every
            // other operation clears it.
            var card = new Dictionary<string, object?> { ["TahsileCikilanBankaHesapId"] = first.ExternalOperation || first.Operation == 5 ? input.BankAccountId : (object?)null, ["Durumu"] = nextState };
            if (first.ChangeCustomer)
            {
                // Operation 6 clears the giving customer; other customer-changing operations set
                // it to the slip customer. Operation 7 clears the receiver, and type 14 notes take
                // the line's secondary customer.
                if (first.Operation == 6) card["VerenCariId"] = null;
                else card["VerenCariId"] = input.CustomerId;
                if (first.Operation == 7) card["VerilenCariId"] = null;
                else if (first.Note && input.Type == 14) card["VerilenCariId"] = line.SecondaryCustomerId;
            }
            await Write(cardTable, "Id", line.CardId, card, ct);
        }
        // Without a settlement, an edited slip is guarded before postings. With a settlement, the
        // guard runs after postings and beforeCommit.
        if (input.BordroId > 0 && input.WithHeaderMovements && settlement == null)
            await OperationPersistence.Guard(agru, tx!, agrw, headerId, ct);
        if (input.WithHeaderMovements)
        {
            foreach (var posting in mode.LedgerKinds.Select(kind => Application.ChequeLedgerPosting.Build(
                new Application.ChequeLedgerRequest(headerId, kind, input.CustomerId, agrv.Bank.Company, first.Note && (input.Type == 14 || kind is Application.ChequeLedgerKind.BankCard) ? agrv.OperationBank : agrv.Bank.Id, input.BankAccountId, input.BankName, input.Date, result, input.Hidden, agrv.DebtorCheckPosting, agrv.DebtorBondPosting, agrv.CheckDueDateOnIssue, input.VoucherStatus),
                docs.Select(d => I(d, "ID")), input.Status, input.BordroId == 0 ? 0 : I(graph.Header, "FisId"))))
            {
                await Execute("DELETE dbo.BankaHareketleri WHERE BordroId=@id AND BankaModul=6 AND Turu=@type AND BordroIslemBordroTuru=@operation AND SirketKodu=@company",
                    ct, ("@id", headerId), ("@type", input.Type), ("@operation", first.Operation), ("@company", agrv.Bank.Company));
                foreach (var values in posting.BankRows)
                    await Insert("BankaHareketleri", values, ct);
                foreach (var values in posting.CustomerRows)
                    await Insert("CariHareketleri", values, ct);
            }
            // Passes the real header id so the postings of a new slip point at it.
            var operationPostings = await OperationPostings(input with { BordroId = headerId }, first, ct);
            foreach (var posting in operationPostings)
            {
                foreach (var values in posting.CustomerRows)
                    await Insert("CariHareketleri", values, ct);
            }
        }
        // Runs on the slip's transaction before commit, so its writes commit together with the
        // slip.
        if (beforeCommit != null) await beforeCommit(tx!, headerId, ct);
        if (input.WithHeaderMovements && settlement != null)
            await OperationPersistence.Guard(agru, tx!, agrw, headerId, ct);
        await tx!.CommitAsync(ct);
        // The version is read after commit, so it reflects the stored rows.
        return new { Saved = true, Id = headerId, WorkspaceVersion = await Version(headerId, ct) };
    }, ct);

    private async Task RestoreCard(string table, Dictionary<string, object?> card, Dictionary<string, object?> line, CancellationToken ct)
    {
        var values = new Dictionary<string, object?>();
        if (line.GetValueOrDefault("OncekiDurum") is not null) values["Durumu"] = line["OncekiDurum"];
        // When the restored state, or else the current one, is 0, the collection account and the
        // receiving customer are cleared.
        if (Convert.ToInt32(values.GetValueOrDefault("Durumu") ?? card.GetValueOrDefault("Durumu") ?? 0) == 0)
        {
            values["TahsileCikilanBankaHesapId"] = null; values["VerilenCariId"] = null;
        }
        // Nothing is written when the line has no previous state and the card is not at state 0.
        if (values.Count > 0) await Write(table, "Id", I(card, "Id"), values, ct, false);
    }

    private async Task DeleteFinancial(Graph graph, CancellationToken ct)
    {
        foreach (var bank in graph.Banks)
            await Execute("DELETE dbo.BankaHareketleri WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(bank, "ID")), ("@company", agrv.Bank.Company));
        // Removes the slip's module-6 customer movements and all its cheque movements,
        // company-scoped like the bank rows.
        await Execute("DELETE dbo.CariHareketleri WHERE HareketModul=6 AND HareketBelgeId=@id AND SirketKodu=@company; DELETE dbo.CekSenetHareketleri WHERE BordroId=@id AND SirketKodu=@company",
            ct, ("@id", I(graph.Header, "ID")), ("@company", agrv.Bank.Company));
    }

    /// <summary>
    /// Unknown types give an empty name.
    /// </summary>
    internal static string TypeName(int type) => type switch
    {
        1 => "Çek Giriş Bordrosu (Müşteri Çeki)",
        2 => "Çek Çıkış Bordrosu (Borç Çeki)",
        3 => "Müşteri Çeki İşlem Bordrosu",
        4 => "Borç Çeki İşlem Bordrosu",
        11 => "Senet Giriş Bordrosu (Müşteri Senedi)",
        12 => "Senet Çıkış Bordrosu (Borç Senedi)",
        13 => "Müşteri Senedi İşlem Bordrosu",
        14 => "Borç Senedi İşlem Bordrosu",
        _ => ""
    };

    /// <summary>
    /// Types 4 and 14 name only operations 1 and 2. For types 3 and 13, operation 3 depends on
    /// cheque or note, and 6 and 7 stay blank for note reports.
    /// </summary>
    internal static string OperationName(int type, int operation, bool noteReport) => type is 4 or 14 ? operation switch
    {
        1 => "Tahsil",
        2 => "İade",
        _ => ""
    } : type is 3 or 13 ? operation switch
    {
        1 => "Müşteride Tahsil",
        2 => "Müşteriye Pörtföyden İade",
        3 => type == 3 ? "Banka Tahsil Hesabına Çek Çıkışı" : "Banka Tahsil Hesabına Senet Çıkışı",
        4 => "Banka Tahsil",
        5 => "Bankada Karşılığı Yok.",
        6 when !noteReport => "Bankada Pörtföye İade.",
        7 when !noteReport => "Cirodan İade.",
        _ => ""
    } : "";
}
