/*
 * Saves a cheque or note operation receipt as one unit of work run through Atomic, with every
 * query and write sharing the class's connection and tx. It first validates access, scope, the
 * hidden flag, department, date, customer, salesperson, number uniqueness and every line's card
 * against the mode chosen from type and operation. When editing, it then restores cards dropped
 * from the receipt and deletes the receipt's financial rows. Next it writes the header, updates
 * each card, optionally adds a bank movement, and writes card history and customer ledger entries.
 * Attachments, number consumption, the business log and the optional beforeCommit callback run
 * last. The validation loop fills the card list in line order, and the write loop reads it back by
 * index.
 */
using System.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ChequeReceiptStore
{
    /// <summary>
    /// An optional settlement replaces the line amounts with its own amount, foreign amount and
    /// rate in the totals and postings. beforeCommit runs after every write, receiving the same
    /// transaction and the saved receipt id.
    /// </summary>
    internal Task<object> SaveOperation(ChequeReceiptInput input, CancellationToken ct, Func<SqlTransaction, int, CancellationToken, Task>? beforeCommit = null, ChequeBankSettlement? settlement = null) => Atomic<object>(async () =>
    {
        DemandType(input.Type);
        // admin is called here before any validation and again just before the result is returned.
        admin();
        // The mode picked by type and operation drives every later branch through flags such as
        // Note, Debt, BankPosting and CustomerSelected.
        var mode = ChequeOperationMode.Get(input.Type, input.Operation);
        mode.Demand(input);
        // Rejects a receipt whose scope differs from the context's, or one marked hidden when the
        // context lacks hidden rights.
        if (input.Scope != context.Scope || (input.Hidden == true && !context.CanHidden))
        {
            throw new ErpAccessDeniedException();
        }
        if (settlement != null)
        {
            // A settlement is accepted only for a new, non-hidden, status-0, bank-posting receipt
            // with one line and a chosen bank, and its amounts must match exactly in decimal
            // terms: 100 × 32.5 = 3250 passes, while an amount of 3250.01 is rejected.
            var valid = input.Id == 0 && mode.BankPosting && input.Lines.Length == 1 && input.Status == 0
                && input.Hidden != true
                && input.BankId > 0 && settlement.Rate > 0m && settlement.Amount == settlement.ForeignAmount * settlement.Rate;
            if (!valid)
            {
                throw new ArgumentException("Banka tahsil/ödeme tutarları geçersiz.");
            }
        }

        // Optimistic concurrency check: the client's version must match the one computed from the
        // stored receipt, or from null for a new receipt. A stale edit gets a 409.
        var existing = input.Id > 0 ? await Read(input.Id, ct) : null;
        if (input.Version != Version(existing))
        {
            throw new CardRuleException("Bordro veya bağlı kayıtları değişti. Yeniden açın.", 409, null);
        }
        // Editing cannot change the stored type or operation of a receipt.
        if (existing != null && (I(existing.Header, "Turu") != input.Type || I(existing.Header, "IslemBordroTuru") != input.Operation))
        {
            throw new ErpAccessDeniedException();
        }
        if (!context.CanHidden)
        {
            // Without hidden rights, the submitted flag must equal the stored one exactly. A new
            // receipt must send false, and a stored flag that is not a bool must be sent as null.
            var stored = existing == null ? (bool?)false : existing.Header.GetValueOrDefault("GizliBelge") as bool?;
            if (input.Hidden != stored)
            {
                throw new ErpAccessDeniedException();
            }
        }
        // A null Hidden marks a shared document, which needs ActualVisibility. The one exception
        // is an existing receipt whose stored flag is already null.
        if (input.Hidden == null && !context.ActualVisibility && (existing == null || existing.Header.GetValueOrDefault("GizliBelge") != null))
        {
            throw new ArgumentException("Ortak belge için fiili/gerçek belge yapısı açık olmalıdır.");
        }
        // The department must be in the user's bank access list, unless access is unrestricted. It
        // must also match exactly one Bolumler row for the company.
        if (!context.Bank.Access.Unrestricted && !context.Bank.Access.Departments.Contains(input.Department))
        {
            throw new ErpAccessDeniedException();
        }
        var departments = await Rows("SELECT ID FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@dept", ct, ("@company", context.Bank.Company), ("@dept", input.Department));
        if (departments.Count != 1)
        {
            throw new ErpAccessDeniedException();
        }
        await DateUnlocked(input.Date, ct);
        if (input.CustomerId > 0)
        {
            await Customer(input.CustomerId, ct);
        }
        var bank = input.BankId > 0 ? await Bank(input.BankId, ct) : null;
        // The salesperson requirement applies only in customer-selected modes. Debt modes and
        // operation 7 use the outgoing setting, and all other operations use the incoming one.
        if (mode.CustomerSelected && (mode.Debt || input.Operation == 7 ? context.RequireSalespersonOut : context.RequireSalespersonIn) && input.SalespersonId == 0)
        {
            throw new ArgumentException("Satış Tems(Plasiyer) seçimi zorunludur.");
        }
        if (input.SalespersonId > 0)
        {
            var salespeople = await Rows("SELECT PlasiyerId FROM dbo.Plasiyer WHERE PlasiyerId=@id AND SirketKodu=@company", ct, ("@id", input.SalespersonId), ("@company", context.Bank.Company));
            if (salespeople.Count != 1)
            {
                throw new ErpAccessDeniedException();
            }
        }
        // UPDLOCK and HOLDLOCK keep the key range locked until the transaction ends, so a
        // concurrent save using the same number waits here. The receipt's own ID is excluded so
        // that it can keep its number.
        var duplicates = await Rows("SELECT ID FROM dbo.CekSenetBordrolari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@number AND ID<>@id", ct, ("@company", context.Bank.Company), ("@type", input.Type), ("@number", input.Number.Trim()), ("@id", input.Id));
        if (duplicates.Count > 0)
        {
            throw new CardRuleException("Bu numarada bordro kayıtlı.", 409, null);
        }
        if (existing != null)
        {
            // Reversible is awaited before any rows are restored or deleted.
            await Reversible(existing, ct);
        }

        // Cards are looked up and versioned with receipt mode 12 for notes and 2 for cheques.
        var receiptMode = ChequeReceiptMode.Get(mode.Note ? 12 : 2);
        var cards = new List<Dictionary<string, object>>();
        var bankMismatch = false;
        foreach (var line in input.Lines)
        {
            var card = await Card(line.CardId, receiptMode, ct);
            if (!mode.AllowedCardTypes.Contains(I(card, "Tur")))
            {
                throw new ArgumentException("Seçilen kartın türü bordroya uygun değil.");
            }
            // A previous line means the card is already on the stored receipt. For such cards the
            // guide type, status and version checks are skipped. SingleOrDefault throws if the
            // stored receipt holds the card twice.
            var previous = existing?.Lines.SingleOrDefault(x => I(x, "CekSenetId") == line.CardId);
            if (previous == null)
            {
                DemandGuideType(input.Type, card);
                // As an exception, a note in status 6 passes under a settlement even when 6 is not
                // in the mode's allowed statuses.
                if (!mode.AllowedStatuses.Contains(I(card, "Durumu")) && (settlement == null || !mode.Note || I(card, "Durumu") != 6))
                {
                    throw new CardRuleException("Kart durumu seçilen işlem için uygun değil.", 409, null);
                }
                var cardVersion = line.CardVersion;
                if (cardVersion != await CardVersion(card, receiptMode, ct))
                {
                    throw new CardRuleException("Seçilen kart değişti. Rehberden yeniden seçin.", 409, null);
                }
            }
            // The expected foreign amount is the previous line's nonzero value. Otherwise it is
            // the card's Tutar for a new line in currency 1 (a card with Tutar 500 requires
            // ForeignAmount 500), and otherwise the card's DovizTutari.
            var foreignAmount = previous != null && N(previous, "DovizTutari") != 0m
                ? N(previous, "DovizTutari")
                : line.CurrencyId == 1 && previous == null ? N(card, "Tutar") : N(card, "DovizTutari");
            var principal = previous != null && N(previous, "Tutar") != 0m ? N(previous, "Tutar") : N(card, "Tutar");
            // Currency, foreign amount and due date (compared by date only) must match the card,
            // and a card without a Vade date is rejected. Amount must equal the principal or
            // ForeignAmount × Rate, with rate 0 counted as 1: foreign 100 at rate 0 accepts 100.
            if (line.CurrencyId != I(card, "DovizTuru") || line.ForeignAmount != foreignAmount
                || card.GetValueOrDefault("Vade") is not DateTime due || line.DueDate.Date != due.Date
                || (line.Amount != principal && line.Amount != line.ForeignAmount * (line.Rate == 0m ? 1m : line.Rate)))
            {
                throw new ArgumentException("İşlem bordrosunda kartın vadesi, döviz türü ve anaparası değiştirilemez; tutar yalnız döviz kuruyla hesaplanır.");
            }
            // Both the giving and the receiving customer on the card are checked, skipping zero
            // ids and checking a repeated id once.
            foreach (var customerId in new[] { I(card, "VerenCariId"), I(card, "VerilenCariId") }.Where(id => id > 0).Distinct())
            {
                await Customer(customerId, ct);
            }
            if (line.ProjectId > 0)
            {
                var projects = await Rows("SELECT Id FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company", ct, ("@id", line.ProjectId), ("@company", context.Bank.Company));
                if (projects.Count != 1)
                {
                    throw new ErpAccessDeniedException();
                }
            }
            var currencies = await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct, ("@id", line.CurrencyId));
            if (currencies.Count != 1)
            {
                throw new ArgumentException("Kalem döviz türü geçersiz.");
            }
            // For type 3 with operation 4 or 6, the card's collection account is compared with the
            // chosen bank. Bank ids are compared when both accounts have one, otherwise the
            // account ids are. The mismatch flag accumulates over all lines.
            if (!mode.Note && input.Type == 3 && (input.Operation is 4 or 6) && bank != null && I(card, "TahsileCikilanBankaHesapId") > 0)
            {
                var collectionBank = await Bank(I(card, "TahsileCikilanBankaHesapId"), ct);
                bankMismatch |= collectionBank.GetValueOrDefault("BankaId") != null && bank.GetValueOrDefault("BankaId") != null
                    ? I(collectionBank, "BankaId") != I(bank, "BankaId")
                    : I(collectionBank, "ID") != I(bank, "ID");
            }
            if (settlement != null)
            {
                // A settled collection requires a card in status 3, or status 3 or 6 for notes.
                // The card's collection account must belong to the same positive bank id as the
                // chosen account. Debt settlements skip this check.
                if (!mode.Debt)
                {
                    if (I(card, "Durumu") is not (3 or 6) || (!mode.Note && I(card, "Durumu") != 3))
                    {
                        throw new CardRuleException("Canlı tahsilat için tahsile verilmiş kart seçin.", 409, null);
                    }
                    var collectionBank = await Bank(I(card, "TahsileCikilanBankaHesapId"), ct);
                    if (bank == null || I(collectionBank, "BankaId") <= 0 || I(collectionBank, "BankaId") != I(bank, "BankaId"))
                    {
                        throw new CardRuleException("Kartın tahsile verildiği banka canlı hesabın bankasıyla aynı olmalıdır.", 409, null);
                    }
                }
                if (settlement.CurrencyId != I(card, "DovizTuru"))
                {
                    throw new ArgumentException("Bu web akışında banka ile çek/senet arasında çapraz döviz dönüşümü henüz desteklenmiyor.");
                }
                // For local currency (id 1 or less) the settlement's foreign amount is compared
                // with the card's Tutar. For other currencies it is compared with the absolute
                // DovizTutari, or with the absolute Tutar when DovizTutari is zero.
                BankLiveContextRules.DemandChequeDifference(settlement.ForeignAmount, settlement.CurrencyId <= 1
                    ? N(card, "Tutar")
                    : N(card, "DovizTutari") != 0m ? Math.Abs(N(card, "DovizTutari")) : Math.Abs(N(card, "Tutar")));
            }
            cards.Add(card);
        }
        // A mismatch needs explicit confirmation, and the confirmation is noted in the business
        // log below.
        if (bankMismatch && !input.BankMismatchConfirmed)
        {
            throw new CardRuleException("Tahsile çıkılan banka ile seçilen banka uyuşmuyor. Banka uyuşmazlığını onaylayarak yeniden kaydedin.", 409, null);
        }
        if (existing != null)
        {
            // Cards on the stored receipt that are absent from the input are restored using their
            // old line. Single throws if no line references such a card. The receipt's old
            // financial rows are then deleted and rewritten below.
            foreach (var old in existing.Cards.Where(c => !input.Lines.Any(l => l.CardId == I(c, "Id"))))
            {
                var oldLine = existing.Lines.Single(l => I(l, "CekSenetId") == I(old, "Id"));
                await RestoreCard(mode.Cards, old, oldLine, ct);
            }
            await DeleteFinancial(existing, ct);
        }

        // One timestamp is shared by the header, the card updates, the bank movements and the
        // ledger entries.
        var now = DateTime.Now;
        var user = WebAppAudit.UserLabel(context.Bank.UserName);
        // The header total comes from the settlement amount when one is given, otherwise from the
        // rounded line total.
        var total = settlement == null ? ChequeReceiptRules.Total(input, context.TotalScale) : settlement.Amount;
        var averageDue = ChequeReceiptRules.AverageDue(input);
        var header = new Dictionary<string, object>
        {
            { "SirketKodu", context.Bank.Company },
            { "BolumKodu", input.Department },
            { "Turu", (short)input.Type },
            { "IslemBordroTuru", input.Operation },
            { "CariId", input.CustomerId },
            { "BankaId", input.BankId },
            { "PlasiyerId", input.SalespersonId },
            { "No", input.Number.Trim() },
            { "Tarih", input.Date },
            { "BelgeNo", input.DocumentNumber },
            { "Ozelkod", input.SpecialCode },
            { "Aciklama", input.Description },
            { "GizliAciklama", input.PrivateDescription },
            { "Durumu", (short)input.Status },
            { "GizliBelge", input.Hidden },
            { "Teminat", input.Collateral },
            { "Tutar", total },
            { "BordroOrtVade", averageDue }
        };
        // A new receipt fills the insert audit columns and an edit fills the update columns, so
        // the original creator columns are left untouched.
        header[existing == null ? "EklemeZamani" : "DuzeltmeZamani"] = now;
        header[existing == null ? "EkleyenKullaniciId" : "DuzeltenKullaniciId"] = context.Bank.UserId;
        header[existing == null ? "EkleyenKullaniciAdiSoyadi" : "DuzeltenKullaniciAdiSoyadi"] = user;
        // The returned id links every movement, history row, ledger entry and log entry written
        // afterwards.
        var receiptId = await Write("CekSenetBordrolari", "ID", input.Id, header, ct, true);

        for (var index = 0; index < input.Lines.Length; index++)
        {
            var line = input.Lines[index];
            // Index access relies on the validation loop having added exactly one card per line,
            // in the same order.
            var card = cards[index];
            var previous = existing?.Lines.SingleOrDefault(x => I(x, "CekSenetId") == line.CardId);
            // Every line gets the same next status, derived only from the mode and the collateral
            // flag.
            var status = mode.NextStatus(input.Collateral);
            var update = new Dictionary<string, object>
            {
                { "Durumu", (short)status },
                { "Tutar", line.Amount },
                { "DovizTutari", line.ForeignAmount },
                { "DovizKuru", line.Rate },
                { "DovizTuru", line.CurrencyId },
                { "ProjeId", line.ProjectId },
                { "DuzeltenKullaniciId", context.Bank.UserId },
                { "DuzeltenKullaniciAdiSoyadi", user },
                { "DuzeltmeZamani", now }
            };
            // Operation 3 records the collection account and clears the receiving customer.
            // Operation 6 keeps the account only for notes. Operation 7 clears both.
            if (input.Operation == 3)
            {
                update["TahsileCikilanBankaHesapId"] = input.BankId;
                update["VerilenCariId"] = 0;
            }
            if (input.Operation == 6)
            {
                update["TahsileCikilanBankaHesapId"] = mode.Note ? input.BankId : 0;
            }
            if (input.Operation == 7)
            {
                update["VerilenCariId"] = 0;
                update["TahsileCikilanBankaHesapId"] = 0;
            }
            await Write(mode.Cards, "Id", line.CardId, update, ct, true);

            var bankMovementId = 0;
            // Without a settlement, a zero foreign amount falls back to the amount and the rate is
            // derived from them. Amount 3250 with foreign 100 gives rate 32.5. Amount 3250 with
            // foreign 0 gives foreign 3250 and rate 1.
            var lineAmount = settlement == null ? line.Amount : settlement.Amount;
            var lineForeign = settlement == null ? (line.ForeignAmount == 0m ? lineAmount : line.ForeignAmount) : settlement.ForeignAmount;
            var lineRate = settlement == null ? (lineForeign == 0m ? 0m : lineAmount / lineForeign) : settlement.Rate;
            if (mode.BankPosting)
            {
                // With no bank on the receipt, the card's collection account is used, and it is
                // validated through Bank before posting.
                var bankId = input.BankId > 0 ? input.BankId : I(card, "TahsileCikilanBankaHesapId");
                await Bank(bankId, ct);
                var movement = new Dictionary<string, object>
                {
                    { "SirketKodu", context.Bank.Company },
                    { "BolumKodu", input.Department },
                    { "BankaId", bankId },
                    { "HareketModul", 6 },
                    { "HareketBelgeId", receiptId },
                    { "Turu", (short)mode.BankMovementType },
                    { "GirisCikisKodu", (short)(mode.Debt ? -1 : 1) },
                    { "Tarih", input.Date },
                    { "No", input.Number.Trim() },
                    { "Tutar", lineAmount },
                    { "Borc", mode.Debt ? 0m : lineAmount },
                    { "Alacak", mode.Debt ? lineAmount : 0m },
                    { "DovizTuru", (short)line.CurrencyId },
                    { "DovizTutar", lineForeign },
                    { "DovizKuru", lineRate },
                    { "ProjeId", line.ProjectId },
                    { "GizliBelge", input.Hidden },
                    { "Aciklama", string.Concat(line.Number, " Nolu ", mode.Debt ? "Borç " : "Müşteri ", mode.Note ? "Senedinin " : "Çekinin ", mode.Debt ? "Ödenmesi" : "Tahsili") },
                    { "GizliAciklama", input.PrivateDescription },
                    { "KayitTarihi", existing?.Header.GetValueOrDefault("EklemeZamani") ?? now },
                    { "DuzenlemeTarihi", now },
                    { "Komisyon", 0m },
                    { "BankaFisId", 0 },
                    { "CariId", 0 },
                    { "KasaId", 0 },
                    { "VisaPosId", 0 },
                    { "CariHesapNo", "" },
                    { "CariIban", "" }
                };
                // bankMovementId stays 0 when the mode does not post to a bank, and the history
                // row then stores null.
                bankMovementId = await Write("BankaHareketleri", "ID", 0, movement, ct, true);
            }

            // The history row's Tutar, DovizTutari and BankHarId repeat the bank movement's
            // amounts and id, so both record the same amounts.
            var history = new Dictionary<string, object>
            {
                { "SirketKodu", context.Bank.Company },
                { "BolumKodu", input.Department },
                { "BordroId", receiptId },
                { "CekSenetId", line.CardId },
                { "CekSenetTuru", card.GetValueOrDefault("Tur") },
                { "Cek", !mode.Note },
                { "Senet", mode.Note },
                { "OncekiDurum", previous?.GetValueOrDefault("OncekiDurum") ?? card.GetValueOrDefault("Durumu") },
                { "SonrakiDurumu", (short)status },
                { "Tarih", input.Date },
                { "CariId", mode.BankSelected ? null : input.CustomerId },
                { "PlasiyerId", input.SalespersonId },
                { "ProjeId", line.ProjectId },
                { "Tutar", lineAmount },
                { "DovizTutari", lineForeign },
                { "DovizTuru", line.CurrencyId },
                { "BankaId", mode.HistoryBank(input.BankId, I(card, "TahsileCikilanBankaHesapId"), line.BankId, input.Collateral) },
                { "BankHarId", bankMovementId == 0 ? null : bankMovementId },
                { "Banka", line.Bank },
                { "BankaHesapNo", line.BankAccount },
                { "BankaIBAN", line.Iban },
                { "BorcluAdi", line.Debtor },
                { "BorcluVergiNoTckNo", line.TaxNumber },
                { "Aciklama", line.Description },
                { "Tur", (short)input.Type }
            };
            await Write("CekSenetHareketleri", "Id", 0, history, ct, true);
        }

        // && binds tighter than ||, so detailed is true when the context asks for it, or when a
        // cheque line uses any currency other than 1.
        var detailed = context.Detailed || !mode.Note && input.Lines.Any(l => l.CurrencyId != 1);
        // posting.Item1 is the movement type, Item2 picks debit (true) or credit, and Item3 is the
        // in/out code.
        var posting = mode.CustomerPosting(detailed);
        var prefix = string.Concat(TypeName(input.Type), " ", ChequeWorkspaceRules.Operation(input.Operation, mode.Note, mode.Debt, input.Collateral), " ");
        // One ledger entry is written per item returned by OperationPostings, and each entry is
        // fully open (AcikTutar equals Tutar).
        foreach (var item in await OperationPostings(input, mode, ct))
        {
            var entry = new Dictionary<string, object>
            {
                { "SirketKodu", context.Bank.Company },
                { "BolumKodu", input.Department },
                { "CariId", item.CustomerId },
                { "HareketModul", 6 },
                { "HareketBelgeId", receiptId },
                { "Turu", (short)posting.Item1 },
                { "GirisCikisKodu", (short)posting.Item3 },
                { "No", input.Number.Trim() },
                { "BelgeNo", input.Number.Trim() },
                { "BelgeOzelKodu", input.SpecialCode },
                { "Tarih", input.Date },
                { "Vade", item.DueDate },
                { "Tutar", item.Amount },
                { "Borc", posting.Item2 ? item.Amount : 0m },
                { "Alacak", posting.Item2 ? 0m : item.Amount },
                { "AcikTutar", item.Amount },
                { "DovizTuru", item.CurrencyId },
                { "DovizTutar", item.ForeignAmount },
                { "DovizKuru", item.Rate },
                { "ProjeId", item.ProjectId },
                { "PlasiyerId", input.SalespersonId },
                { "GizliBelge", input.Hidden },
                { "Aciklama", string.Concat(prefix, input.Description) },
                { "GizliAciklama", string.Concat(prefix, input.PrivateDescription) },
                { "AmbarId", -1 },
                { "KayitTarihi", existing?.Header.GetValueOrDefault("EklemeZamani") ?? now },
                { "KaydedenKullanici", WebAppAudit.UserLabel(existing == null ? context.Bank.UserName : S(existing.Header, "EkleyenKullaniciAdiSoyadi")) },
                { "DegistirmeTarihi", now },
                { "DegistirenKullanici", user }
            };
            await Write("CariHareketleri", "ID", 0, entry, ct, true);
        }

        await SaveAttachments(input, receiptId, ct);
        // A number is consumed only for a new receipt whose numbering mode is not manual.
        if (input.Id == 0 && input.NumberMode != "manual")
        {
            await ErpNumbering.Consume(connection, tx, new ErpNumberScope(context.Bank.Company, context.Bank.UserId, input.Department, 6, input.Type), input.NumberMode, input.NumberTemplateId, input.Number.Trim(), ct, false);
        }
        // Edits pass the previous receipt's rendering to the log so the change can be compared.
        await ErpBusinessLog.Write(connection, tx, timeout, context.Bank.Company, context.Bank.UserId, context.Bank.UserName, 6, 2, receiptId,
            string.Concat(input.Id == 0 ? "İşlem bordrosu eklendi" : "İşlem bordrosu düzenlendi", " · No: ", input.Number, bankMismatch ? " · Banka uyuşmazlığı kullanıcı tarafından onaylandı" : ""),
            input.Id == 0, ct, false, existing == null ? null : PreviousHtml(existing), null, null);
        // beforeCommit sees all rows written so far in the same transaction, and an exception from
        // it propagates out of this delegate.
        if (beforeCommit != null)
        {
            await beforeCommit(tx, receiptId, ct);
        }
        admin();
        return SaveReceipt(receiptId, input, total, averageDue);
    }, ct);
}
