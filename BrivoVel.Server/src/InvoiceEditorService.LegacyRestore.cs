/*
 * Decides whether a cancelled invoice can take the legacy restore path, and re-proves under SQL
 * locks in the caller's transaction that nothing changed meanwhile. ReadLegacyRestore screens the
 * header and the log table, and records whether a payment existed and which single plan is kept.
 * CancellationHeaderCurrencyValid and ValidateLegacyRestorePlan check the stored money and payment
 * plan before writing. DemandLegacyRestoreUnchanged and DemandLegacyPostingUnchanged re-read the
 * header, customer movement, plan and lines, and throw CardRuleException on any difference.
 * LegacyPartyPosting builds the posting used when a project must be chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;
using ErpCurrencies = BrivoVel.Application.InvoiceCurrencyRules;
using ErpConsignment = BrivoVel.Application.InvoiceConsignmentRules;
using ErpLegacyRestore = BrivoVel.Application.InvoiceLegacyRestoreRules;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Takes the caller's selection first, else the mapping's preselected project; null means the
    /// choice is ambiguous and the user must pick. The returned posting has no movement or plan
    /// rows and an "open" settlement. Its third argument repeats the project only for a bank party:
    /// project 12 gives (12, 12) for "bank" and (12, 0) for any other kind.
    /// </summary>
    static CancellationPosting LegacyPartyPosting(InvoiceCancellationState state, int? selection)
    {
        var mapping = state.LegacyParty ?? throw new ArgumentException("Eski iptal proje eşlemesi bulunamadı.");
        int? project = selection ?? mapping.Selected;
        if (project is null) throw new CardRuleException("Eski iptal kaydında birden fazla proje var. Geri alınacak hareket ve fiş için proje eşlemesini seçin.");
        // Because && binds tighter than ||, the project is rejected when it is negative or not
        // among the options. A non-required mapping also rejects anything other than its
        // preselected project, while a required mapping accepts any listed option.
        if (project < 0 || !mapping.Options.Any(o => N(o, "id") == project) || !mapping.Required && project != mapping.Selected) throw new ArgumentException("Eski iptal proje eşlemesi belgedeki geçerli projelerden seçilmelidir.");
        var party = state.Party;
        return new CancellationPosting([], [], new InvoiceSettlementInput("open"), new CancellationPartyPosting(
            party.Kind, project.Value, party.Kind == "bank" ? project.Value : 0, (int)N(state.Header, "PlasiyerId")));
    }
    /// <summary>
    /// Returns null unless the header has status 1, no party posting is present and the type is
    /// editable; type 7 also needs retail status 2.
    /// </summary>
    async Task<InvoiceLegacyRestoreState> ReadLegacyRestore(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, CancellationToken ct)
    {
        int kind = (int)N(state.Header, "Turu");
        if (N(state.Header, "Durumu") != 1 || state.Party is not null || !InvoiceDocumentTypes.Editable(kind) ||
            (kind == 7 && N(state.Header, "PerakendeDurumu") != 2)) return null;
        // A log entry with this header for the company and document means the cancellation went
        // through the web app path and is not treated as legacy; HOLDLOCK keeps this answer stable
        // until the transaction ends.
        if ((await Rows(c, t, "SELECT TOP(1) ID FROM dbo.Log WITH(HOLDLOCK) WHERE SirketKodu=@company AND ModuleNo=3 AND ProgramNo=0 AND KayitId=@id AND Header=N'Web App · Fatura iptal etti'",
            ct, ("@company", menu.SirketNo), ("@id", (int)N(state.Header, "BelgeId")))).Count > 0) return null;
        // An existing payment counts only when the settlement mode is not "open" and the
        // settlement has at least one row.
        bool payment = state.Settlement is { Input.Mode: not "open", Rows: { Count: > 0 } };
        // A plan ID is retained only when exactly one plan exists; 0 stands for none or several,
        // and several are later rejected by ValidateLegacyRestorePlan.
        int retained = state.Plans.Count == 1 ? (int)N(state.Plans[0], "ID") : 0;
        return new(payment, retained);
    }
    /// <summary>
    /// Passes the header currency and grand total, plus each line's currency and total, to the rule
    /// that decides whether they form one unambiguous single-currency distribution.
    /// </summary>
    static bool LegacySingleCurrencyTotals(InvoiceCancellationState state) =>
        ErpLegacyRestore.SingleCurrencyTotals(CurrencyOf(state.Header), N(state.Header, "GenelToplam"),
            state.Lines.Select(line => (CurrencyOf(line), N(line, "GenelTutar"))));
    /// <summary>
    /// Builds the customer movement the invoice would post and overrides its foreign amount with
    /// the header's foreign grand total. Each decimal then goes through the CariHareketleri column
    /// schema, so comparisons against stored rows use the stored form of the value.
    /// </summary>
    async Task<Dictionary<string, object>> CancellationExpectedMovement(SqlConnection c, SqlTransaction t, Dictionary<string, object> header, int id, CancellationToken ct)
    {
        var expected = CustomerMovement(header, id, DateTime.Now, ""); expected["DovizTutar"] = N(header, "DovizGenelToplam");
        var schema = await SqlRecordSchema.Read(c, t, "CariHareketleri", settings.CommandTimeoutSeconds, ct);
        foreach (var key in expected.Keys.ToArray()) if (expected[key] is decimal d) expected[key] = SqlRecordSchema.ComputedDecimal(schema, key, d);
        return expected;
    }
    async Task<bool> CancellationHeaderCurrencyValid(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, InvoiceCancellationInput input, CancellationToken ct)
    {
        var header = state.Header; var doc = CurrencyOf(header); decimal local = N(header, "GenelToplam"), foreign = N(header, "DovizGenelToplam");
        if (!ErpLegacyRestore.HeaderForeignCoherent(local, foreign, doc)) return false;
        // An exact match with the foreign amount recomputed from the local total (precision
        // argument 5) is the current form and needs no further evidence.
        if (foreign == ErpCurrencies.Foreign(local, doc, 5)) return true;
        // A self-coherent, uniquely single-currency record attested by
        // retained lines is the only old evidental variant. Multi-currency or
        // conflicting totals have several candidate distributions and must fail.
        if (!LegacySingleCurrencyTotals(state)) return false;
        // A state already classified as legacy restore or legacy party mapping needs no movement
        // evidence here.
        if (state.LegacyRestore is not null || state.LegacyParty is not null) return true;
        // For status 0, a party posting is enough. Otherwise exactly one customer movement must
        // match the expected Tutar, DovizTutar, DovizTuru and DovizKuru; the && short-circuit runs
        // the schema query only when that one movement exists.
        if (N(header, "Durumu") == 0) return state.Party is not null || state.Movements.Count == 1 &&
            (await CancellationExpectedMovement(c, t, header, (int)N(header, "BelgeId"), ct)) is var expected &&
            new[] { "Tutar", "DovizTutar", "DovizTuru", "DovizKuru" }.All(f =>
                N(state.Movements[0], f) == N(expected, f));
        // Any other status is valid only when a cancellation posting can be read for the input's
        // legacy project.
        return await ReadCancellationPosting(c, t, state, ct, input.LegacyPartyProjectId) is not null;
    }
    /// <summary>
    /// Before writing, requires that no customer movement is left and that at most one payment plan
    /// remains, matching what the invoice itself would generate. Passing restoring as false skips
    /// the single-currency check.
    /// </summary>
    async Task ValidateLegacyRestorePlan(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, CancellationToken ct, bool restoring = true)
    {
        if (restoring && !LegacySingleCurrencyTotals(state)) throw new CardRuleException("Eski iptalin tek dövizli tutar dağılımı doğrulanamadı. Kayıtlı başlık politikası karışık veya farklı toplamlı dağılımın yerine geçmez.");
        if (state.Movements.Count != 0) throw new CardRuleException("Eski iptal fişinde cari hareket hâlâ var. Mali ilişkiler doğrulanmadan geri alınamaz.");
        if (state.Plans.Count == 0) return;
        // The one remaining plan must be the one ReadLegacyRestore recorded as retained.
        if (state.Plans.Count != 1 || N(state.Plans[0], "ID") != state.LegacyRestore?.RetainedPlan) throw new CardRuleException("Eski iptalin ödeme planı tekil değil. Özgün mali dağılım doğrulanmalıdır.");
        var plan = state.Plans[0]; int planMovement = (int)N(plan, "CariHareketId");
        var expected = CustomerPaymentPlan(state.Header, (int)N(state.Header, "BelgeId"), planMovement, N(state.Header, "GenelToplam"));
        // A plan belonging to a company other than the session's or the invoice's is an access
        // error, not a data mismatch.
        if (S(plan, "SirketKodu") != menu.SirketNo || S(plan, "SirketKodu") != S(state.Header, "SirketKodu")) throw new ErpAccessDeniedException();
        // Besides the key fields, the plan's amount must be the same document money as the
        // expected one, and its foreign amount must equal its own local amount. Due and
        // transaction dates must match exactly, and any column outside InvoicePlanFields must be
        // empty.
        bool matches = new[] { "BelgeId", "CariId", "DovizTuru", "OdemeId", "ModulNo", "KarsiIslemId", "KarsiIslemCariHareketId" }
                .All(f => N(plan, f) == N(expected, f)) && ErpLegacyRestore.SameDocumentMoney(N(plan, "Tutar"), N(expected, "Tutar")) &&
            ErpLegacyRestore.SameDocumentMoney(N(plan, "DovizTutari"), N(plan, "Tutar")) && plan.GetValueOrDefault("Vade") is DateTime dd && dd == (DateTime)expected["Vade"] &&
            plan.GetValueOrDefault("IslemTarihi") is DateTime pd && pd == (DateTime)expected["IslemTarihi"] &&
            !plan.Any(p => !InvoicePlanFields.Contains(p.Key) && Present(p.Value));
        if (!matches) throw new CardRuleException("Eski iptalin ödeme planı tutar, vade, döviz veya kapatma ilişkisiyle uyuşmuyor. Kayıt değiştirilmedi.");
        // A negative movement ID counts as linked, and a positive one counts only if that movement
        // row still exists, locked with UPDLOCK and HOLDLOCK; 0 is the only unlinked value.
        bool linked = planMovement < 0 || planMovement > 0 && (await Rows(c, t, "SELECT TOP(1) ID FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id",
            ct, ("@id", planMovement))).Count > 0;
        if (linked) throw new CardRuleException("Eski ödeme planı mevcut başka bir cari harekete bağlı. Bağlantı varsayımla değiştirilemez.");
    }
    // The plan was selected before the writer locked the invoice. Restoring a
    // plan, recreating this invoice, or reopening a settlement under a changed
    // branch is a different attested transaction and must be refused.
    async Task DemandLegacyRestoreUnchanged(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, CancellationToken ct, int? retailStatus = null)
    {
        // There is nothing to re-prove when the invoice did not take the legacy path.
        var legacy = state.LegacyRestore; if (legacy is null) return;
        // Re-prove invoice status/fields and every posting row, including stock;
        // if a writer replaced any leg, do not insert a second invoice/fiş at
        // the same natural identity.
        var fresh = await Rows(c, t, "SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",
            ct, ("@id", (int)N(state.Header, "BelgeId")), ("@company", menu.SirketNo));
        // No header row gives CardRuleException, while more than one makes SingleOrDefault throw.
        var header = fresh.SingleOrDefault() ?? throw new CardRuleException("Eski fatura işlem sırasında değişti. Geri alma iptal edildi.");
        await DemandLegacyPostingUnchanged(c, t, state, header, retailStatus, ct);
        // A payment recorded at read time is rechecked in two steps: the settlement header fields
        // first, then a fresh settlement read compared by its serialized Input and Rows.
        if (legacy.ExistingPayment && state.Settlement is { } previous)
        {
            if (SettlementHeaderFields.Split(',').Any(f => N(header, f) != N(state.Header, f))) throw new CardRuleException("Mevcut " + (state.LegacyRetail is null ? "fatura" : "perakende") + " ödeme bağlantısı işlem sırasında değişti. Geri alma iptal edildi.");
            var current = await ReadSettlement(c, t, header, ct, cancellation: true);
            // Recheck the full settlement and roll back the whole transaction
            // on any stale input/state.
            if (current.Issues.Count > 0 || JsonSerializer.Serialize(new { previous.Input, previous.Rows }) !=
                JsonSerializer.Serialize(new { current.Input, current.Rows })) throw new CardRuleException("Mevcut " + (state.LegacyRetail is null ? "fatura" : "perakende") + " ödemesi işlem sırasında değişti. Fatura geri alma işlemi geri alındı.");
        }
        // A retained plan must still exist with an identical row fingerprint. It must point to
        // exactly one movement of this invoice whose type is the invoice type plus 20, so invoice
        // type 3 expects movement type 23.
        if (legacy.RetainedPlan > 0)
        {
            var plans = await Rows(c, t, "SELECT * FROM dbo.OdemeHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",
                ct, ("@id", legacy.RetainedPlan), ("@company", menu.SirketNo));
            var plan = plans.SingleOrDefault();
            if (plan is null || RowFingerprint(plan) != RowFingerprint(state.Plans.Single())) throw new CardRuleException("Korunan eski ödeme planı işlem sırasında değişti. Geri alma iptal edildi.");
            var movement = await Rows(c, t, "SELECT ID FROM dbo.CariHareketleri WITH(HOLDLOCK) WHERE ID=@movement AND SirketKodu=@company AND HareketModul=3 AND HareketBelgeId=@invoice AND Turu=@type",
                ct, ("@movement", (int)N(plan, "CariHareketId")), ("@company", menu.SirketNo), ("@invoice", (int)N(header, "BelgeId")), ("@type", (int)N(header, "Turu") + 20));
            if (movement.Count != 1) throw new CardRuleException("Eski ödeme planı geri oluşturulan fatura hareketine bağlanamadı.");
        }
    }
    /// <summary>
    /// Status must now be 0, and when retailStatus is given the retail status must equal it, so
    /// this passes only after the restoring writes. The listed money, identity and date fields must
    /// equal the values read before locking.
    /// </summary>
    async Task DemandLegacyPostingUnchanged(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, Dictionary<string, object> header, int? retailStatus, CancellationToken ct)
    {
        // Consignment presence must agree, and when it is present the stock effect must agree too.
        if (Present(header.GetValueOrDefault("Emanet")) != Present(state.Header.GetValueOrDefault("Emanet")) ||
            Present(header.GetValueOrDefault("Emanet")) && N(header, "EmanetStokEtkisi") != N(state.Header, "EmanetStokEtkisi"))
            throw new CardRuleException("Eski faturanın stok modu işlem sırasında değişti. Geri alma iptal edildi.");
        if (N(header, "Durumu") != 0 || retailStatus.HasValue && N(header, "PerakendeDurumu") != retailStatus.Value ||
            new[] { "Turu", "CariId", "AmbarId", "IlkProjeId", "PlasiyerId", "MuhasebeHesapId", "Brut", "Isk", "Net", "Kdv",
                "GenelToplam", "GenelIskTutar1", "TevfikatTutar", "EkVergiTutari", "DovizTuru", "DovizKuru", "DovizGenelToplam" }.Any(f => N(header, f) != N(state.Header, f)) ||
            new[] { "No", "SirketKodu", "BolumKodu" }.Any(f => S(header, f) != S(state.Header, f)) ||
            new[] { "Tarih", "Vade" }.Any(f => !Equals(header.GetValueOrDefault(f), state.Header.GetValueOrDefault(f))))
            throw new CardRuleException("Eski faturanın kayıtlı başlık tutarı veya kimliği işlem sırasında değişti. Geri alma iptal edildi.");
        // Exactly one customer movement for the invoice may exist; it must match the expected
        // movement field by field and carry project 0.
        var rows = await Rows(c, t, "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND HareketModul=3 AND HareketBelgeId=@id",
            ct, ("@company", menu.SirketNo), ("@id", (int)N(header, "BelgeId")));
        var expected = await CancellationExpectedMovement(c, t, state.Header, (int)N(header, "BelgeId"), ct);
        if (rows.Count != 1 || new[] { "Turu", "CariId", "GirisCikisKodu", "Tutar", "Borc", "Alacak", "AcikTutar",
            "DovizTuru", "DovizKuru", "DovizTutar" }.Any(f => N(rows[0], f) != N(expected, f)) || N(rows[0], "ProjeId") != 0)
            throw new CardRuleException("Eski faturanın geri oluşturulan cari tutarı işlem sırasında değişti. Geri alma iptal edildi.");
        // RetainedPlan 0 means the restore created a new plan. Exactly one plan for the invoice
        // must then match one rebuilt against the new movement's ID, with decimals normalized by
        // the OdemeHareketleri schema.
        if (state.LegacyRestore is { RetainedPlan: 0 })
        {
            var plans = await Rows(c, t, "SELECT * FROM dbo.OdemeHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ModulNo=3 AND BelgeId=@id",
                ct, ("@company", menu.SirketNo), ("@id", (int)N(header, "BelgeId")));
            var plan = CustomerPaymentPlan(state.Header, (int)N(header, "BelgeId"), (int)N(rows[0], "ID"), N(header, "GenelToplam"));
            var planSchema = await SqlRecordSchema.Read(c, t, "OdemeHareketleri", settings.CommandTimeoutSeconds, ct);
            foreach (var key in plan.Keys.ToArray()) if (plan[key] is decimal d) plan[key] = SqlRecordSchema.ComputedDecimal(planSchema, key, d);
            if (plans.Count != 1 || new[] { "BelgeId", "CariId", "CariHareketId", "ModulNo", "OdemeId", "Tutar",
                "DovizTuru", "DovizTutari", "KarsiIslemId", "KarsiIslemCariHareketId" }.Any(f => N(plans[0], f) != N(plan, f)) ||
                new[] { "Vade", "IslemTarihi" }.Any(f => !Equals(plans[0].GetValueOrDefault(f), plan.GetValueOrDefault(f))))
                throw new CardRuleException("Eski faturanın yeni ödeme planı işlem sırasında değişti. Geri alma iptal edildi.");
        }
        // Lines are fetched for the invoice type only and the counts must agree. Each original
        // line is then found by ID, and SingleOrDefault throws if two fetched rows share an ID.
        var lines = await Rows(c, t, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company AND Turu=@type",
            ct, ("@id", (int)N(header, "BelgeId")), ("@company", menu.SirketNo), ("@type", (int)N(header, "Turu")));
        if (lines.Count != state.Lines.Count) throw new CardRuleException("Eski fatura kalemleri işlem sırasında değişti. Geri alma iptal edildi.");
        foreach (var original in state.Lines)
        {
            var line = lines.SingleOrDefault(row => N(row, "ID") == N(original, "ID"));
            // The line's stock-deduction flag must be set exactly when the header has no
            // consignment or its stock effect is 1. A consignment header with effect 2 therefore
            // requires the flag to be absent.
            if (line is not null && (Present(line.GetValueOrDefault("Emanet")) != Present(state.Header.GetValueOrDefault("Emanet")) ||
                Present(line.GetValueOrDefault("EmanetStoktanDusulsun")) != (!Present(state.Header.GetValueOrDefault("Emanet")) || N(state.Header, "EmanetStokEtkisi") == 1)))
                throw new CardRuleException("Eski fatura stok işaretleri işlem sırasında değişti. Geri alma iptal edildi.");
            // The stored entry/exit code must also fit the consignment direction rule for this
            // type, with 0 passed as the second argument.
            if (line is not null && !ErpConsignment.MatchesStoredDirection((int)N(header, "Turu"), 0,
                    Present(header.GetValueOrDefault("Emanet")),
                    (int)N(header, "EmanetStokEtkisi"), Present(line.GetValueOrDefault("Emanet")),
                    Present(line.GetValueOrDefault("EmanetStoktanDusulsun")), (int)N(line, "GirisCikisKodu")))
                throw new CardRuleException("Eski fatura stok ilişkisi işlem sırasında değişti. Geri alma iptal edildi.");
            // Any of these fails the whole restore: a missing line, a differing quantity, price,
            // currency or link field, a different unit, or a direction other than
            // CancellationStockDirection for the header.
            if (line is null || new[] { "MalzemeId", "Miktar", "AnaMiktari", "BrmCarpani", "BrmSira", "BrmFiyati",
                "DovizBirimFiyat", "DovizTuru", "DovizKuru", "GenelTutar", "DovizGenelTutar", "Brut", "Net", "Kdv",
                "KdvOran", "IskTutari", "GenelIskTutar1", "ProjeId", "OdemeId", "IrsaliyeId", "LotId", "LotHareketId" }
                    .Any(f => N(line, f) != N(original, f)) || S(line, "Brm") != S(original, "Brm") ||
                N(line, "GirisCikisKodu") != (decimal)CancellationStockDirection(state.Header, 0))
                throw new CardRuleException("Eski fatura kalem tutarı veya stok ilişkisi işlem sırasında değişti. Geri alma iptal edildi.");
        }
    }
}
