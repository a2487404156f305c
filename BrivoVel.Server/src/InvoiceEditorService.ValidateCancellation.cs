/*
 * Checks whether an invoice can be cancelled, restored or deleted inside the caller's open
 * connection and transaction, and throws `CardRuleException` on the first hard rule that fails.
 * Header-level checks run first and throw at once. Later checks gather soft problems in a blocker
 * list that is reported in one message. Only after that list is empty do the lot, entry,
 * reference, stock and customer-risk checks run. `ValidateCancellationSerials` enforces that every
 * serial link matches its invoice line.
 */
using System.Data;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using ExcelDataReader;
using ImageMagick;
using Newtonsoft.Json.Linq;
using BrivoVel.Application;
using BrivoVel.Contracts;
namespace BrivoVel.Server;
internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// The `deleting` flag switches several checks: delete-specific type and status limits, the
    /// electronic-sending check, and skipped serial, currency and reference checks.
    /// </summary>
    private async Task ValidateCancellation(SqlConnection connection, SqlTransaction transaction, InvoiceCancellationState state, InvoiceCancellationInput input, CancellationToken cancellationToken, bool deleting = false)
    {
        // With `HOLDLOCK`, the locked-period range stays locked until the transaction ends, so no
        // overlapping lock row for module -1 or 3 can be inserted before commit.
        const string lockSql = "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,3) AND Baslangic<=@date AND Bitis>=@date";
        LegacyRetailSelection(state, input);
        // A legacy party project id is accepted only when restoring and only when
        // `state.LegacyParty` was loaded.
        if (input.LegacyPartyProjectId.HasValue && (state.LegacyParty is null || input.Action != "restore"))
            throw new ArgumentException("Bu işlemde eski iptal proje eşlemesi kullanılamaz.");
        var header = state.Header;
        int id = (int)N(header, "BelgeId"), type = (int)N(header, "Turu"), status = (int)N(header, "Durumu");
        if (deleting)
        {
            // Deletion is limited to types 1, 3, 4, 6, 8 or 9 with status 0 or 1. Any other
            // combination throws before the shared rules run.
            if (type is not (1 or 3 or 4 or 6 or 8 or 9) || status is not (0 or 1))
                throw new CardRuleException("Bu fatura türü/durumu web silme kapsamında değil.");
        }
        else InvoiceCancellationRules.Validate(type, status, input);
        if (type == 7)
        {
            decimal retailStatus = N(header, "PerakendeDurumu");
            // For type 7, a retail status other than 0 or 1 is rejected unless a `LegacyRetail`
            // record is present.
            if (retailStatus != decimal.Zero && retailStatus != decimal.One && state.LegacyRetail is null)
                throw new CardRuleException("Perakende fişi tamamlanmış/geçerli durumda değil.");
        }
        var cancelColumns = await Rows(connection, transaction, "SELECT name,max_length,system_type_id FROM sys.columns WHERE object_id=OBJECT_ID('dbo.Belgeler') AND name IN('IptalNedeni','IptalTarihi','IptalEden')", cancellationToken);
        // All three cancel columns must exist on `dbo.Belgeler`, so the `Single` lookup below
        // cannot fail.
        if (cancelColumns.Count != 3) throw new CardRuleException("ERP iptal nedeni/tarih/kullanıcı alanları eksik.");
        var reasonColumn = cancelColumns.Single(r => S(r, "name") == "IptalNedeni");
        int reasonType = (int)N(reasonColumn, "system_type_id");
        // Character length comes from `max_length`, halved for types 231 and 239. For example, a
        // `max_length` of 200 gives 100 characters. Types 35 and 99 yield -1, and a `max_length`
        // of -1 gives -0.5, so in both cases the reason length is not checked.
        decimal reasonLength = reasonType is 35 or 99 ? decimal.MinusOne : N(reasonColumn, "max_length") / (reasonType is 231 or 239 ? 2 : 1);
        if (input.Reason is not null && reasonLength > decimal.Zero && input.Reason.Length > reasonLength)
            throw new CardRuleException("İptal nedeni ERP alanının uzunluğunu aşıyor.");
        // Both `Tarih` and `Vade` must be `DateTime`. `date` is reused for the lock query and the
        // restore risk input.
        if (header.GetValueOrDefault("Tarih") is not DateTime date || header.GetValueOrDefault("Vade") is not DateTime)
            throw new CardRuleException("Fatura tarihi veya vadesi geçersiz.");
        if ((await Rows(connection, transaction, lockSql, cancellationToken, new("@company", menu.SirketNo), new("@date", date))).Count > 0)
            throw new CardRuleException("Fatura tarihi kilitli dönemdedir.");
        if (Present(header.GetValueOrDefault("Muhasebelesti")) || N(header, "MuhasebeFisId") > decimal.Zero)
            throw new CardRuleException("Muhasebeleşmiş faturada önce muhasebe işlemlerinden fiş bağlantısını kaldırın.");
        if (Present(header.GetValueOrDefault("Taksitlendirildi")))
            throw new CardRuleException("Taksitlendirilmiş faturayı iptal etmeden önce bağlı taksitleri iptal edin.");
        ValidateConsignmentLifecycle(state);
        if (state.Party is { } party)
        {
            // The party store is chosen by the invoice kind derived from `type`. `DemandRemovable`
            // is expected to throw if the party record cannot be removed for this document id.
            var partyStore = await PartyStore(connection, transaction, await InvoiceKind(type, cancellationToken), cancellationToken);
            await partyStore.DemandRemovable(party, id, cancellationToken);
        }
        await ValidateCancellationSettlement(connection, transaction, state, cancellationToken, deleting);
        if (deleting)
        {
            if (Present(header.GetValueOrDefault("GibeGonderildi")))
                throw new CardRuleException("GİB'e gönderilmiş fatura silinemez.");
        }
        else await ValidateCancellationElectronic(connection, transaction, header, cancellationToken);
        // Works on a copy with `Durumu` forced to 0, so the removals below only shape what
        // `StandardBlockers` sees. `state.Header` itself stays unchanged.
        Dictionary<string, object?> stored = new(header) { ["Durumu"] = 0 };
        stored.Remove("Emanet");
        stored.Remove("EmanetStokEtkisi");
        // The bank and personnel columns are dropped only when a party record exists.
        if (state.Party is not null)
            foreach (string column in new[] { "Banka", "BankaId", "BankaHareketId", "BankaFisiVar", "Personel", "PersonelId", "PersonelHareketId", "PersonelFisId" })
                stored.Remove(column);
        foreach (string column in new[] { "IptalNedeni", "IptalTarihi", "IptalEden", "KontrolEdildi", "KontrolTarihi", "KontrolEden", "Arsivlendi", "ArsivlenmeZamani", "Arsivleyen", "Odendi", "OdenmeZamani", "OdendiYapan" })
            stored.Remove(column);
        if (!deleting) ValidateCancellationSerials(state);
        var lines = CancellationConsignmentLines(state, deleting);
        // `SoforAdi` is dropped only on delete, after the consignment lines have been built.
        if (deleting) stored.Remove("SoforAdi");
        ValidateContractInvoiceLifecycle(state, deleting ? "delete" : input.Action, null);
        List<string> blockers = StandardBlockers(stored, lines, state.Linked, false, true);
        if (!deleting && !await CancellationHeaderCurrencyValid(connection, transaction, state, input, cancellationToken))
            blockers.Add("Başlık döviz toplamı/kuru uyumsuzluğu");
        // Each line must belong to the active company, have the header's type, a positive
        // `AnaMiktari` and a stock direction that fits the header's consignment settings. Zero
        // lines, or more than 99999, are also blocked.
        if (state.Lines.Count == 0 || state.Lines.Count > 99999 || state.Lines.Any(l =>
                S(l, "SirketKodu") != menu.SirketNo || N(l, "Turu") != type ||
                !InvoiceConsignmentRules.MatchesStoredDirection(type, status, Present(header.GetValueOrDefault("Emanet")), (int)N(header, "EmanetStokEtkisi"),
                    Present(l.GetValueOrDefault("Emanet")), Present(l.GetValueOrDefault("EmanetStoktanDusulsun")), (int)N(l, "GirisCikisKodu")) ||
                N(l, "AnaMiktari") <= decimal.Zero))
            blockers.Add("Kalem türü/şirketi/stok etkisi geçersiz");
        // Every linked record needs a `DateTime` date outside a locked period. A missing date is
        // blocked the same way as a locked one.
        foreach (var linked in state.Linked)
        {
            if (linked.GetValueOrDefault("Tarih") is not DateTime linkedDate ||
                (await Rows(connection, transaction, lockSql, cancellationToken, new("@company", menu.SirketNo), new("@date", linkedDate))).Count > 0)
                blockers.Add("Bağlı irsaliye tarihi geçersiz veya kilitli dönemde");
        }
        // Only for a status-1 cancellation or restore with no party record and no posting found
        // does the company's detailed-transfer setting need checking.
        if (!deleting && state.Party is null && status == 1 && await ReadCancellationPosting(connection, transaction, state, cancellationToken, null) is null)
        {
            if (N(header, "IlkProjeId") > decimal.Zero || state.Lines.Any(l => N(l, "ProjeId") > decimal.Zero))
                blockers.Add("Şube/proje ilişkili hareketlerin geri oluşturulması");
            if (state.LegacyRestore is null)
            {
                // Company settings come from a separate system connection that is outside the
                // transaction and disposed after the read.
                using (SqlConnection system = menu.SistemBaglantisiOlustur())
                {
                    await system.OpenAsync(cancellationToken);
                    var company = (await Rows(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", cancellationToken, ("@id", menu.AktifSirket.Id))).Single();
                    bool byProject = Present(company.GetValueOrDefault("ProjeKodlariCariHareketlereDetayliAktarilsin"));
                    bool byCurrency = Present(company.GetValueOrDefault("BelgelerdeDovizliIslemlerCariHareketDetayliAktarilsin"));
                    if (byProject | byCurrency)
                    {
                        decimal total = state.Lines.Sum(l => N(l, "GenelTutar"));
                        decimal foreign = state.Lines.Sum(l => N(l, "DovizGenelTutar"));
                        bool equivalent = total == N(header, "GenelToplam");
                        // With detailed project transfer, a line sum that matches only after
                        // rounding is accepted. For example, 100.005 rounds away from zero to
                        // 100.01 and matches a `GenelToplam` of 100.01. This is accepted only if
                        // the latest cancel log entry for this document ends with the expected
                        // header marker.
                        if (byProject && !equivalent && decimal.Round(total, 2, MidpointRounding.AwayFromZero) == N(header, "GenelToplam"))
                        {
                            equivalent = true;
                            if (status == 1)
                            {
                                var log = await Rows(connection, transaction, "SELECT TOP(1) Details FROM dbo.Log WITH(HOLDLOCK) WHERE SirketKodu=@company AND ModuleNo=3 AND ProgramNo=0 AND KayitId=@id AND Header=N'Web App · Fatura iptal etti' ORDER BY ID DESC", cancellationToken, new("@company", menu.SirketNo), new("@id", id));
                                if (log.Count != 1 || !S(log[0], "Details").EndsWith(CancellationHeaderGraphMarker(state, false, false, false), StringComparison.Ordinal))
                                    throw new CardRuleException("Detaylı proje aktarımında özgün cari hareket eşlemesi doğrulanamadı. Özgün hareket eşlemesi doğrulanmadan iptalden geri alınamaz.");
                            }
                        }
                        // Without project transfer, equivalence also needs every line in the
                        // header currency. The foreign sum must equal the header-converted total
                        // at 5 decimals, and total divided by foreign must equal the header rate,
                        // with 1 used when foreign is zero.
                        if (!byProject)
                            equivalent &= state.Lines.All(l => CurrencyOf(l).Type == CurrencyOf(header).Type) &&
                                foreign == InvoiceCurrencyRules.Foreign(total, CurrencyOf(header), 5) &&
                                (foreign == decimal.Zero ? decimal.One : total / foreign) == CurrencyOf(header).Rate;
                        if (!equivalent) blockers.Add("Proje/döviz bazında detaylı cari hareket şirket kuralı");
                    }
                }
            }
        }
        // Blockers are deduplicated before joining, since several checks can add the same text.
        if (blockers.Count > 0)
            throw new CardRuleException("Fatura işlemi tamamlanamadı: " + string.Join(", ", blockers.Distinct()));
        // Heavier graph and stock reads run only once no blocker remains.
        await new LotDocumentGraphStore(connection, transaction, menu.SirketNo, settings.CommandTimeoutSeconds, 3).Read(state.Lines, cancellationToken);
        await ValidateCancellationEntries(connection, transaction, state, cancellationToken, deleting, input.LegacyPartyProjectId);
        if (!deleting) await ValidateCancellationReferences(connection, transaction, state, cancellationToken);
        // Stock is checked against the target state derived from the action.
        // `StockWarningConfirmed` lets the caller proceed past stock warnings.
        await ValidateCancellationStock(connection, transaction, state, InvoiceCancellationRules.Target(input.Action), input.StockWarningConfirmed, cancellationToken);
        // Restoring without a party record re-validates the customer like a fresh save. The row is
        // locked with `UPDLOCK,HOLDLOCK` so its state cannot change before commit.
        if (input.Action == "restore" && state.Party is null)
        {
            var customer = (await Rows(connection, transaction, "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", cancellationToken, new("@id", (int)N(header, "CariId")), new("@company", menu.SirketNo))).SingleOrDefault()
                ?? throw new ErpAccessDeniedException();
            if (customer.GetValueOrDefault("Aktif") is false)
                throw new CardRuleException("Pasif carinin faturası geri alınamaz.");
            // A customer currency type above 1 must equal the invoice's currency type. Values of 0
            // or 1 accept any invoice currency.
            if (N(customer, "DovizTuru") > decimal.One && N(customer, "DovizTuru") != N(header, "DovizTuru"))
                throw new CardRuleException("Cari hesap para birimi fatura döviz türüyle uyuşmuyor.");
            // The edit input is rebuilt from header values with no lines, so the risk check runs
            // against the stored `GenelToplam`. `RiskLimitConfirmed` is passed on from the caller.
            var edit = new InvoiceEditInput(InvoiceDocumentTypes.Sales(type) ? "sales" : "purchases", id, "", type, S(header, "No"), date,
                (int)N(header, "CariId"), S(header, "BolumKodu"), (int)N(header, "AmbarId"), (int)N(header, "PlasiyerId"), (DateTime)header["Vade"]!,
                S(header, "Aciklama"), S(header, "GizliAciklama"), S(header, "BelgeNo"), S(header, "Ozelkod"), S(header, "YetkiKodu"), N(header, "GenelIsk1"),
                false, Array.Empty<InvoiceLineInput>(), null, "manual", 0, false, false, false, null, input.RiskLimitConfirmed, null, false, false,
                null, null, null, null, null, null, CurrencyOf(header), null, true, null, null, null, null, null);
            await ValidateCustomerRisk(connection, transaction, edit, N(header, "GenelToplam"), customer, null, cancellationToken);
        }
    }
    /// <summary>
    /// Checks that the serial rows and serial cards loaded into `state` agree with each invoice
    /// line. Any mismatch throws the same message through `Invalid`.
    /// </summary>
    private static void ValidateCancellationSerials(InvoiceCancellationState state)
    {
        void Invalid() => throw new CardRuleException("Faturanın seri bağlantısı şirket, malzeme, kalem veya stok yönüyle uyuşmuyor. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
        foreach (var line in state.Lines)
        {
            int selected = (int)N(line, "TeknikServisMalzemeId");
            var linked = state.Serials.Where(s => N(s, "BelgeDetayId") == N(line, "ID")).ToList();
            // The ids checked are the line's linked serial ids plus its `TeknikServisMalzemeId`,
            // keeping positive values only and each id once. Each id must have exactly one card in
            // the same company with the line's material.
            foreach (int serialId in linked.Select(s => (int)N(s, "MalzemeSeriId")).Append(selected).Where(i => i > 0).Distinct())
            {
                var serial = state.SerialCards.SingleOrDefault(s => N(s, "Id") == serialId);
                if (serial is null || S(serial, "SirketKodu") != S(state.Header, "SirketKodu") || N(serial, "MalzemeId") != N(line, "MalzemeId")) Invalid();
            }
            // Each linked serial row must repeat the document id, company, material, store, type,
            // in/out code and GUID of its line.
            if (linked.Any(s => N(s, "MalzemeSeriId") <= decimal.Zero || N(s, "BelgeId") != N(state.Header, "BelgeId") ||
                S(s, "SirketKodu") != S(state.Header, "SirketKodu") || N(s, "MalzemeId") != N(line, "MalzemeId") ||
                S(s, "AmbarKodu") != S(line, "AmbarKodu") || N(s, "Turu") != N(line, "Turu") ||
                N(s, "GirisCikisKodu") != N(line, "GirisCikisKodu") || S(s, "GuidTemp") != S(line, "MalzemeSeriGuid"))) Invalid();
            // A serial may be linked only once per line. A positive selected serial must be among
            // the linked ones whenever any are linked.
            if (linked.GroupBy(s => N(s, "MalzemeSeriId")).Any(g => g.Count() > 1) ||
                (selected > 0 && linked.Count > 0 && !linked.Any(s => N(s, "MalzemeSeriId") == selected)))
                Invalid();
            // A line carrying a serial GUID must have at least one linked serial row.
            if (Present(line.GetValueOrDefault("MalzemeSeriGuid")) && linked.Count == 0) Invalid();
        }
        // Serial rows whose detail id matches no loaded line are rejected as well.
        if (state.Serials.Any(s => !state.Lines.Any(l => N(l, "ID") == N(s, "BelgeDetayId")))) Invalid();
    }
}
