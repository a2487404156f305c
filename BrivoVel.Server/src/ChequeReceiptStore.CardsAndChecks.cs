/*
 * Reads and checks cheque and note cards, bank accounts and customer movements for a receipt
 * workspace, always filtered by the current company. LineValues previews a line's rate and amount,
 * Cards lists the cards an operation may pick, and CardInfo loads one card with a converted amount
 * and its splits. Card and Bank throw ErpAccessDeniedException when a row is missing, out of scope
 * or hidden, and Cards catches it so those rows are skipped instead of failing. Many reads take
 * UPDLOCK/HOLDLOCK, so the rows stay fixed until the enclosing transaction ends. Reversible checks
 * whether a posted receipt described by a Graph may be undone, and DeleteFinancial removes that
 * receipt's movements.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed partial class ChequeReceiptStore
{
    /// <summary>
    /// Dispatches on action: "validate" checks the line and every split customer and echoes the
    /// given values, "currency" swaps in the ERP rate for the date, "foreign" and "rate" keep
    /// line.Rate, and any other action throws.
    /// </summary>
    internal async Task<object> LineValues(Application.ChequeReceiptLine line, string action, DateTime date, CancellationToken ct)
    {
        // Runs for every action: the currency id must match exactly one row, so an unknown
        // currency is rejected before any other work.
        var currency = await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct, ("@id", line.CurrencyId));
        if (currency.Count != 1) throw new ArgumentException("Geçerli döviz türü seçin.");
        if (action == "validate")
        {
            Application.ChequeReceiptRules.DemandLine(line);
            // A null Splits list gives an empty sequence, and Distinct makes each customer get
            // checked only once.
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
            // Only the date part is passed, and the transaction argument is null here, whereas
            // CardInfo passes tx.
            var erpRate = await ErpCurrencyRateReader.Read(connection, null, context.Bank.Company, line.CurrencyId, date.Date, false, 5, timeout, ct);
            rate = erpRate.Value;
        }
        else if (action is not "foreign" and not "rate") throw new ArgumentException("Çek kalemi hesabı geçersiz.");
        // A zero foreign amount keeps the entered Amount, and a zero rate counts as 1. For
        // example, rate 32.5 × foreign 100 gives 3250, and rate 0 × foreign 250 gives 250.
        var amount = line.ForeignAmount == 0 ? line.Amount : (rate == 0 ? 1 : rate) * line.ForeignAmount;
        return new
        {
            RateText = rate.ToString(CultureInfo.InvariantCulture),
            AmountText = amount.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Loads one card from the mode's card table under update locks. A missing row, or a hidden
    /// card when the context lacks CanHidden, is denied. Each positive giver or receiver customer
    /// id, deduplicated, is then passed through Customer.
    /// </summary>
    private async Task<Dictionary<string, object?>> Card(int id, Application.ChequeReceiptMode mode, CancellationToken ct)
    {
        var rows = await Rows($"SELECT * FROM dbo.[{mode.Cards}] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", context.Bank.Company));
        var card = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (B(card, "GizliBelge") && !context.CanHidden) throw new ErpAccessDeniedException();
        foreach (var customerId in new[] { I(card, "VerenCariId"), I(card, "VerilenCariId") }.Where(v => v > 0).Distinct())
            await this.Customer(customerId, ct);
        return card;
    }

    private async Task<string> CardVersion(Dictionary<string, object?> card, Application.ChequeReceiptMode mode, CancellationToken ct)
    {
        // Reads the card's movement history with the predicate for the mode. @cheque is the
        // inverse of mode.Note, and Id ordering keeps the sequence stable for the version.
        var history = await Rows("SELECT * FROM dbo.CekSenetHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE CekSenetId=@id AND " +
            ChequeMovementSql.Predicate(mode.Note) + " ORDER BY Id", ct,
            ("@id", I(card, "Id")), ("@cheque", !mode.Note));
        // The @guid<>N'' guard makes a card with an empty split guid return no splits instead of
        // every unlinked split row.
        var splits = await Rows($"SELECT * FROM dbo.[{mode.SplitTable}] WITH(UPDLOCK,HOLDLOCK) WHERE @guid<>N'' AND Guid=@guid ORDER BY Id", ct,
            ("@guid", S(card, mode.SplitGuid)));
        // The version covers the scope, the table name, the raw card, the history and the splits,
        // so a change to any of them gives a different input.
        return Version(new { context.Scope, Table = mode.Cards, Card = card, History = history, Splits = splits });
    }

    /// <summary>
    /// Operation types map to card mode 12 when above 10 and to mode 2 otherwise, and other types
    /// use their own mode. For example, type 13 with operation 3 reads mode 12 cards. Incoming
    /// modes are refused.
    /// </summary>
    internal async Task<object> Cards(string search, int type, CancellationToken ct, int operation = 0, int liveBankId = 0)
    {
        DemandType(type);
        // Searches longer than 100 characters are rejected. An empty search matches every card
        // through the @search=N'' branch.
        if (search.Length > 100) throw new ArgumentException("Arama çok uzun.");
        var selected = Application.ChequeOperationMode.Supported(type)
            ? Application.ChequeOperationMode.Get(type, operation)
            : null;
        var mode = Application.ChequeReceiptMode.Get(
            selected == null ? type : type > 10 ? 12 : 2);
        if (mode.Incoming) throw new ArgumentException("Portföyden çıkış bordrosu seçin.");
        var selection = Application.ChequeReceiptSelection.For(type, operation);
        // A @cardType of 0 turns off the Tur filter. The allowed statuses come from the selection
        // and are passed as a serialized XML list.
        var cards = await Rows(
            $$"""
            SELECT * FROM dbo.[{{mode.Cards}}] WHERE SirketKodu=@company
            AND (@cardType=0 OR Tur=@cardType)
            AND Durumu IN(SELECT value FROM {{SqlXmlList.Rows("@statuses")}})
            AND (@search=N'' OR CHARINDEX(@search,No)>0 OR CHARINDEX(@search,SeriNo)>0 OR CHARINDEX(@search,BorcluAdi)>0)
            ORDER BY Vade,Id
            """, ct, ("@company", context.Bank.Company), ("@search", search),
            ("@cardType", selection.InlineType),
            ("@statuses", SqlXmlList.Serialize(selection.InlineStatuses)));
        // With a live bank, its account must pass Bank first. For type 13, Senetler rows with
        // Tur=1 and Durumu=6 that match the search are appended without the status-list filter.
        if (liveBankId > 0)
        {
            var liveBank = await Bank(liveBankId, ct);
            if (type is 13)
                cards.AddRange(await Rows(
                    "SELECT * FROM dbo.Senetler WHERE SirketKodu=@company AND Tur=1 AND " +
                    "Durumu=6 AND (@search=N'' OR CHARINDEX(@search,No)>0 OR CHARINDEX(@search,SeriNo)>0 OR CHARINDEX(@search,BorcluAdi)>0)",
                    ct, ("@company", context.Bank.Company), ("@search", search)));
            var eligible = new List<Dictionary<string, object?>>();
            foreach (var card in cards)
            {
                if (type != 4)
                {
                    var state = I(card, "Durumu");
                    // && binds tighter than ||, so states other than 3 or 6 are always dropped,
                    // and type 3 also drops state 6. For example, state 6 is kept for type 13 and
                    // skipped for type 3.
                    if (state is not (3 or 6) || type == 3 && I(card, "Durumu") != 3) continue;
                    try
                    {
                        // The card must have been sent to an account of the same positive BankaId
                        // as the live bank. A collection account that Bank denies skips the card.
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
            // The loop stops once 101 entries are collected.
            if (visible.Count >= 101) break;
            try
            {
                // Re-reads the card under locks and access checks and discards the returned row.
                // Denied cards are left out without error.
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

    /// <summary>
    /// Runs inside Atomic, so the locked reads and the version come from one transaction. The mode
    /// mapping matches Cards, and DemandGuideType then checks the card against the requested type.
    /// </summary>
    internal Task<object> CardInfo(int id, DateTime date, int type, CancellationToken ct) => Atomic<object>(async () =>
    {
        DemandType(type);
        var mode = Application.ChequeReceiptMode.Get(Application.ChequeOperationMode.Supported(type) ? type > 10 ? 12 : 2 : type);
        var card = await Card(id, mode, ct);
        DemandGuideType(type, card);
        // Changes go into a copy, so CardVersion still hashes the stored card values.
        var view = new Dictionary<string, object?>(card);
        var currency = I(card, "DovizTuru");
        // Currency 1 forces rate 1 and copies Tutar into DovizTutari. For other currencies, an ERP
        // rate of 0 falls back to the stored DovizKuru. For example, stored rate 30 with
        // DovizTutari 100 gives Tutar 3000.
        if (currency == 1)
        {
            view["DovizKuru"] = 1m;
            view["DovizTutari"] = N(card, "Tutar");
        }
        else
        {
            var erp = await ErpCurrencyRateReader.Read(connection, tx, context.Bank.Company, currency, date, true, 10, timeout, ct);
            var rate = erp.Value == 0 ? N(card, "DovizKuru") : erp.Value;
            view["DovizKuru"] = rate;
            if (N(card, "DovizTutari") != 0)
                view["Tutar"] = (rate == 0 ? 1 : rate) * N(card, "DovizTutari");
        }
        // The LEFT JOIN keeps splits whose customer row is absent, with null code and name, and
        // every split customer is then checked once.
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

    /// <summary>
    /// Returns null unless the type is 1, 2, 11 or 12 and a customer is set. A single out-of-scope
    /// or unpermitted hidden movement denies the whole calculation.
    /// </summary>
    private async Task<Application.ChequeMaturityResult?> Maturity(Application.ChequeReceiptInput input, CancellationToken ct)
    {
        if (input.Type is not (1 or 2 or 11 or 12) || input.CustomerId <= 0) return null;
        var movements = await Rows("SELECT * FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id ORDER BY Tarih DESC",
            ct, ("@company", context.Bank.Company), ("@id", input.CustomerId));
        if (movements.Any(m => !Scoped(m) || B(m, "GizliBelge") && !context.CanHidden))
            throw new ErpAccessDeniedException();
        var history = movements.Select(m => new Application.ChequeMaturityMovement(
            m.GetValueOrDefault("Tarih") as DateTime? ?? throw new Application.CardRuleException("Cari ortalama vade için hareket tarihi eksik.", 409),
            m.GetValueOrDefault("Vade") as DateTime?, N(m, "Borc"), N(m, "Alacak"))).ToArray();
        return Application.ChequeReceiptMaturity.Calculate(DateTime.Today,
            Application.ChequeReceiptRules.AverageDueInstant(input),
            input.Lines.Sum(l => l.Amount), history, context.MonthlyValorRate);
    }

    /// <summary>
    /// Looks up a bank account by ID within the company. Both a missing row and a row that fails
    /// Scoped raise ErpAccessDeniedException.
    /// </summary>
    private async Task<Dictionary<string, object?>> Bank(int id, CancellationToken ct)
    {
        var row = (await Rows("SELECT * FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", context.Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return Scoped(row) ? row : throw new ErpAccessDeniedException();
    }

    private async Task DateUnlocked(DateTime date, CancellationToken ct)
    {
        // Any lock row for module -1 or 6 whose range covers the date, inclusive at both ends,
        // blocks the receipt with a 409.
        var locks = await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) " +
            "WHERE SirketKodu=@company AND KitlenenModul IN(-1,6) AND Baslangic<=@date AND Bitis>=@date",
            ct, ("@company", context.Bank.Company), ("@date", date));
        if (locks.Count > 0)
            throw new Application.CardRuleException("Çek/senet bordrosu tarihi kilitli dönemdedir.", 409);
    }

    private async Task Reversible(Graph g, CancellationToken ct)
    {
        // Undoing a receipt requires an unlocked date and no linked accounting slip.
        await DateUnlocked(Convert.ToDateTime(g.Header["Tarih"]), ct);
        if (B(g.Header, "Muhasebelesti") || I(g.Header, "MuhasebeFisId") > 0)
            throw new Application.CardRuleException("Önce bağlı muhasebe fişini kaldırın.", 409);
        foreach (var line in g.Lines)
        {
            // Single throws unless the graph holds exactly one card for the line.
            var card = g.Cards.Single(c => I(c, "Id") == I(line, "CekSenetId"));
            var backward = Application.ChequeMovementStateRules.Expected(
                I(g.Header, "Turu"), I(g.Header, "IslemBordroTuru"), B(g.Header, "Teminat"),
                line.GetValueOrDefault("SonrakiDurumu") is null ? null : I(line, "SonrakiDurumu"));
            // The card must sit at the state the rules expect this line to have produced. A
            // movement of the same card on another receipt that Later reports after this line also
            // blocks the reversal.
            if (I(card, "Durumu") != backward || g.History.Any(h => I(h, "CekSenetId") == I(card, "Id") &&
                I(h, "BordroId") != I(g.Header, "ID") && Application.ChequeMovementStateRules.Later(
                    I(line, "Id"), line.GetValueOrDefault("Tarih") as DateTime?, I(h, "Id"), h.GetValueOrDefault("Tarih") as DateTime?)))
                throw new Application.CardRuleException("Kart üzerinde sonraki işlem var. Önce sonraki işlemleri geri alın.", 409);
        }
        foreach (var m in g.Movements)
        {
            // The open amount must equal the larger of debit and credit, so nothing has been
            // closed against it. For example, Borc 500 with AcikTutar 200 is refused.
            if (N(m, "AcikTutar") != Math.Max(N(m, "Borc"), N(m, "Alacak")) || B(m, "Onaylandi") || B(m, "Kilitlendi"))
                throw new Application.CardRuleException("Cari hareket kapatılmış, onaylı veya kilitli.", 409);
            // The predicate here returns false for every column, while the bank check below
            // returns true only for dbo.CekSenetHareketleri.BankHarId.
            await SqlRecordReferenceGuard.DemandNone(connection, tx, timeout, "CariHareketleri", "ID", I(m, "ID"),
                ["CariHareketId", "KarsiIslemCariHareketId", "CariHareketBorcId", "CariHareketAlacakId"],
                (_, _, _) => false, ct);
        }
        foreach (var b in g.Banks)
        {
            // Serves only as an access check: the row is discarded, and a missing or out-of-scope
            // account throws.
            await Bank(I(b, "BankaId"), ct);
            if (B(b, "Muhasebelesti") || B(b, "Onaylandi") || B(b, "Kilitlendi"))
                throw new Application.CardRuleException("Bağlı banka hareketi korunuyor.", 409);
            await SqlRecordReferenceGuard.DemandNone(connection, tx, timeout, "BankaHareketleri", "ID", I(b, "ID"),
                ["BankaHareketId", "BankHarId", "KarsiIslemId"],
                (schema, table, column) => schema == "dbo" && table == "CekSenetHareketleri" && column == "BankHarId", ct);
        }
    }

    private async Task<Application.ChequeReceiptPosting[]> OperationPostings(Application.ChequeReceiptInput input, Application.ChequeOperationMode mode, CancellationToken ct)
    {
        // Returns no postings when customer posting is off, no customer is set, or Status is
        // nonzero. Otherwise the input is posted as an entry receipt, type 11 for notes and 1 for
        // cheques, with all splits removed.
        if (!mode.CustomerPostingEnabled || input.CustomerId <= 0 || input.Status != 0)
            return [];
        var bank = input with
        {
            Type = mode.Note ? 11 : 1,
            Lines = input.Lines.Select(l => l with { Splits = null }).ToArray()
        };
        return await Postings(bank, ct);
    }

    private async Task RestoreCard(string table, Dictionary<string, object?> card, Dictionary<string, object?> line, CancellationToken ct)
    {
        var values = new Dictionary<string, object?>();
        // Durumu is restored from the line's OncekiDurum when present. If the resulting status is
        // 0, the collection account and receiver customer are cleared. For example, a null
        // OncekiDurum on a card at 0 clears both.
        if (line.GetValueOrDefault("OncekiDurum") is not null) values["Durumu"] = line["OncekiDurum"];
        if (Convert.ToInt32(values.GetValueOrDefault("Durumu") ?? card.GetValueOrDefault("Durumu") ?? 0) == 0)
        {
            values["TahsileCikilanBankaHesapId"] = null; values["VerilenCariId"] = null;
        }
        // The card is written only when at least one value was set.
        if (values.Count > 0) await Write(table, "Id", I(card, "Id"), values, ct, false);
    }

    private async Task DeleteFinancial(Graph graph, CancellationToken ct)
    {
        // Bank movements are deleted one by one by ID. Then customer movements of module 6 tied to
        // this header and the receipt's cheque movements are deleted in one batch, all limited to
        // the company.
        foreach (var bank in graph.Banks)
            await Execute("DELETE dbo.BankaHareketleri WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(bank, "ID")), ("@company", context.Bank.Company));
        await Execute("DELETE dbo.CariHareketleri WHERE HareketModul=6 AND HareketBelgeId=@id AND SirketKodu=@company; DELETE dbo.CekSenetHareketleri WHERE BordroId=@id AND SirketKodu=@company",
            ct, ("@id", I(graph.Header, "ID")), ("@company", context.Bank.Company));
    }

    /// <summary>
    /// Types outside 1–4 and 11–14 give an empty name.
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
    /// Types 4 and 14 name operations 1–2, and types 3 and 13 name 1–7, where operation 3's wording
    /// depends on the type. Operations 6 and 7 are named only when noteReport is false, and every
    /// other combination gives an empty string.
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
