using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

// Calculate and SaveOperation as first written in ChequeReceiptStore.CardsAndChecks.cs, for another slip model (bank documents, customer payments);
// the built copies are Calculate in ChequeReceiptStore.Calculate.cs and SaveOperation in ChequeReceiptStore.Admin.cs.
internal sealed partial class ChequeReceiptStore
{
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
                Result = Application.ChequeReceiptCalculator.Calculate(first, input.Lines, input.ExistingCheckCount, context.DocumentCharge, context.MonthlyInterestRate, context.MonthlyValorRate, context.PayableTax),
                Maturity = (double?)null,
                Postings = Array.Empty<object>()
            };
        }
        DemandSave(input); await RequireWorkspaceRead(ct);
        // Linked documents are locked and must all belong to the company. IN ignores repeated ids,
        // so a duplicate id also fails the count check below.
        var docs = await Rows($"SELECT ID,Tarih FROM dbo.[{first.DocumentTable}] WITH(UPDLOCK,HOLDLOCK) WHERE ID IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND SirketKodu=@company ORDER BY ID",
            ct, ("@ids", SqlXmlList.Serialize(input.LinkedDocumentIds)), ("@company", context.Bank.Company));
        if (docs.Count != input.LinkedDocumentIds.Length)
            throw new Application.CardRuleException(Application.CardFailure.Invalid("Bankaya hareketi eksik.", ["LinkedDocumentIds is invalid"]), 409);
        // Every linked document must carry exactly the slip date.
        if (docs.Any(d => Convert.ToDateTime(d["Tarih"]) != input.Date))
            throw new Application.CardRuleException("Bankaya işlem ile bordro tarihi aynı olmalıdır.", 409);
        var mode = Application.ChequeReceiptMode.Get(input.Type);
        var cardIds = input.Lines.Select(l => l.CardId).ToArray();
        var cardRows = await Rows($"SELECT Id,Durumu FROM dbo.[{mode.Cards}] WITH(UPDLOCK,HOLDLOCK) WHERE Id IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND SirketKodu=@company ORDER BY Id",
            ct, ("@ids", SqlXmlList.Serialize(cardIds)), ("@company", context.Bank.Company));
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
            first, input.Lines, input.ExistingCheckCount, context.DocumentCharge, context.MonthlyInterestRate, context.MonthlyValorRate, context.PayableTax);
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

    internal Task<object> SaveOperation(Application.ChequeReceiptInput input, CancellationToken ct, Func<SqlTransaction, int, CancellationToken, Task>? beforeCommit = null, ChequeBankSettlement? settlement = null) => Atomic(async () =>
    {
        var first = Application.ChequeOperationMode.Get(input.Type, input.Operation);
        DemandSave(input); await RequireWorkspaceRead(ct); DemandType(input.Type);
        foreach (var id in input.Lines.Select(l => l.CustomerId).Distinct())
            await this.Customer(id, ct);
        var mode = Application.ChequeReceiptMode.Get(first.CustomerPayment ? 12 : first.Note ? 2 : input.Type);
        var docs = await Rows($"SELECT ID,Tarih FROM dbo.[{first.DocumentTable}] WITH(UPDLOCK,HOLDLOCK) WHERE ID IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND SirketKodu=@company ORDER BY ID",
            ct, ("@ids", SqlXmlList.Serialize(input.LinkedDocumentIds)), ("@company", context.Bank.Company));
        if (docs.Count != input.LinkedDocumentIds.Length) throw new Application.CardRuleException(Application.CardFailure.Invalid("Bankaya hareketi eksik.", ["LinkedDocumentIds is invalid"]), 409);
        if (docs.Any(d => Convert.ToDateTime(d["Tarih"]) != input.Date))
            throw new Application.CardRuleException("Bankaya işlem ile bordro tarihi aynı olmalıdır.", 409);
        // A linked bank document already referenced by another record is refused, so one bank
        // movement feeds at most one slip.
        foreach (var id in docs.Select(d => I(d, "ID")))
            await SqlRecordReferenceGuard.DemandNone(connection, tx, timeout, first.DocumentTable, "ID", id,
                ["BankaHareketId", "BankHarId", "KarsiIslemId"], (_, _, _) => false, ct);
        // Customer payment cards always live in Senetler, whatever the mode.
        var cardTable = first.CustomerPayment ? "Senetler" : mode.Cards;
        var ids = input.Lines.Select(l => l.CardId).ToArray();
        var cardRows = await Rows($"SELECT Id,Durumu FROM dbo.[{cardTable}] WITH(UPDLOCK,HOLDLOCK) WHERE Id IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND SirketKodu=@company ORDER BY Id",
            ct, ("@ids", SqlXmlList.Serialize(ids)), ("@company", context.Bank.Company));
        if (cardRows.Count != ids.Length) throw new Application.CardRuleException(Application.CardFailure.Invalid("Kart seçimi geçersiz.", ["Cards is invalid"]), 409);
        var cardStates = cardRows.ToDictionary(r => I(r, "Id"), r => I(r, "Durumu"));
        DemandAlignment(input, cardStates);
        var graph = input.WorkspaceVersion is null && input.BordroId == 0 ? new Graph([], [], [], [], [], [], []) : await Graph(input.BordroId, ct);
        var result = Application.ChequeReceiptCalculator.Calculate(first, input.Lines, input.ExistingCheckCount, context.DocumentCharge, context.MonthlyInterestRate, context.MonthlyValorRate, context.PayableTax);
        int headerId;
        if (input.BordroId == 0)
        {
            if (input.WithHeaderMovements) await DemandNumber(11, ct);
            var columns = new Dictionary<string, object?>
            {
                ["ModulId"] = 6, ["Turu"] = input.Type, ["IslemBordroTuru"] = first.Operation, ["CariId"] = input.CustomerId,
                ["Tarih"] = input.Date, ["RaporDonem"] = input.Date.Year, ["Banka"] = first.Operation == 5 ? input.BankName : (first.ExternalOperation ? context.OperationBank == 0 ? context.Bank.Id : context.OperationBank : 0),
                ["Aktarildi"] = false, ["MuhasebelestirilsinMi"] = input.WithHeaderMovements && context.VoucherOnCollection == 2,
                ["Muhasebelesti"] = false, ["FaizOrani"] = 0.0, ["FaizAlindi"] = false, ["KarsilikToplam"] = result.ChequeTotal - result.ValorTotal + result.PayableTax,
                ["BelgeGideri"] = Math.Max(result.DocumentCharge, 0), ["ValorGideri"] = result.ValorTotal, ["Valor"] = Math.Max(context.MonthlyValorRate, 0),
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
                ["Banka"] = first.Operation == 5 ? input.BankName : first.ExternalOperation ? context.OperationBank == 0 ? context.Bank.Id : context.OperationBank : 0,
                ["MuhasebelestirilsinMi"] = input.WithHeaderMovements && context.VoucherOnCollection == 2,
                ["Muhasebelesti"] = false, ["MuhasebeFisId"] = 0, ["FaizOrani"] = 0.0, ["FaizAlindi"] = false,
                ["KarsilikToplam"] = result.ChequeTotal - result.ValorTotal + result.PayableTax, ["BelgeGideri"] = Math.Max(result.DocumentCharge, 0),
                ["ValorGideri"] = result.ValorTotal, ["Valor"] = Math.Max(context.MonthlyValorRate, 0), ["ToplamFaiz"] = result.FaizAmount,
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
            else appendOid = (graph.History.Count(h => I(h, "CekSenetId") == line.CardId) == 0 ? await NextSequence($"ErpExpected_CekSenetHareket_{line.CardId}", tx!, timeout, ct) - 1 : graph.ReserveHistoryOid(line.CardId));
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
            await OperationPersistence.Guard(connection, tx!, timeout, headerId, ct);
        if (input.WithHeaderMovements)
        {
            foreach (var posting in mode.LedgerKinds.Select(kind => Application.ChequeLedgerPosting.Build(
                new Application.ChequeLedgerRequest(headerId, kind, input.CustomerId, context.Bank.Company, first.Note && (input.Type == 14 || kind is Application.ChequeLedgerKind.BankCard) ? context.OperationBank : context.Bank.Id, input.BankAccountId, input.BankName, input.Date, result, input.Hidden, context.DebtorCheckPosting, context.DebtorBondPosting, context.CheckDueDateOnIssue, input.VoucherStatus),
                docs.Select(d => I(d, "ID")), input.Status, input.BordroId == 0 ? 0 : I(graph.Header, "FisId"))))
            {
                await Execute("DELETE dbo.BankaHareketleri WHERE BordroId=@id AND BankaModul=6 AND Turu=@type AND BordroIslemBordroTuru=@operation AND SirketKodu=@company",
                    ct, ("@id", headerId), ("@type", input.Type), ("@operation", first.Operation), ("@company", context.Bank.Company));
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
            await OperationPersistence.Guard(connection, tx!, timeout, headerId, ct);
        await tx!.CommitAsync(ct);
        // The version is read after commit, so it reflects the stored rows.
        return new { Saved = true, Id = headerId, WorkspaceVersion = await Version(headerId, ct) };
    }, ct);
}
