/*
 * Saves a new incoming fixed-asset purchase document and builds the fingerprint and permission
 * checks used when cancelling invoices. SaveAssetIncoming first checks the program permission and
 * rejects any input outside the asset purchase shape. It then validates company, customer,
 * department, warehouse, salesperson and asset rows inside one serializable transaction on the
 * company database. After that it writes the header, lines, customer movement, payment row, log
 * and optional posting, and commits only at the end. CancellationHeaderGraphMarker hashes a
 * cancellation state with volatile fields removed into a versioned marker string, and
 * AuthorizeCancellation requires both edit and cancel rights outside demo mode.
 */
namespace BrivoVel.Server;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed partial class InvoiceEditorService
{
    internal async Task<object> SaveAssetIncoming(InvoiceEditInput input,
        CancellationToken ct)
    {
        // The permission check runs before any input is inspected, so an unauthorized caller gets
        // the access failure rather than a validation message.
        await AuthorizeProgram("12-2-1", ct);
        // Only a brand-new record (Id 0) of kind "purchases", type 1 and target "assets" is
        // accepted. The scope must equal the current user id and company id joined by a colon:
        // user 7 in company 3 must send "7:3". A general discount or VAT-included prices are also
        // rejected.
        if (input.Incoming is null || input.Incoming.Target != "assets"
            || input.Id != 0 || input.Kind != "purchases" || input.Type != 1
            || input.Scope != $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}"
            || input.GeneralDiscount != 0 || input.VatIncluded)
            throw new ArgumentException(
                "Demirbaş alım kayıt bağlamı geçersiz.");
        // Rejects data in any field that this document never writes, such as a shipping branch,
        // private description, authorization code or electronic info. A settlement other than
        // "open", any transport detail, dispatch options, or a line with an existing id, job,
        // budget or GTIP code are rejected too. A null Settlement or Transport passes.
        if (input.ShippingBranchId is > 0
            || !string.IsNullOrEmpty(input.PrivateDescription)
            || !string.IsNullOrEmpty(input.AuthorizationCode)
            || input.Settlement is { Mode: not "open" }
            || input.ElectronicInfo is not null
            || input.Transport is { CarrierId: > 0 } or
                { DriverId: > 0 } or
                { Plate.Length: > 0 } or { ForeignPlate: true } or
                { DispatchDate: not null } ||
            input.Other is { DispatchInstead: true } ||
            input.Other?.FreeDispatchNumber?.Length > 0 ||
            input.Other?.FreeOrderNumber?.Length > 0 ||
            input.Lines.Any(l => l.Id != 0 || l.Extra is
                { JobId: > 0 } or { BudgetId: > 0 } or
                { GtipCode.Length: > 0 }))
            throw new ArgumentException(
                "Demirbaş belgesinin kayıt alanları dışında veri gönderilemez.");
        // Amounts are computed once, and amounts.Lines is read by the same index as input.Lines
        // when writing details.
        var amounts = InvoiceCalculations.Calculate(input);
        // A due date before year 1900 counts as missing, so an unset DateTime (year 1) fails here.
        if (string.IsNullOrWhiteSpace(input.Number)
            || string.IsNullOrWhiteSpace(input.Department)
            || input.WarehouseId <= 0 || input.DueDate.Year < 1900)
            throw new ArgumentException(
                "Belge numarası, bölüm, ambar ve vade zorunludur.");
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Single throws unless exactly one company row matches the active company.
        var company = (await Rows(system, null,
            "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct,
            ("@id", menu.AktifSirket.Id))).Single();
        // A null or DBNull threshold column falls back to 9900 before the withholding rule is
        // applied to the computed amounts.
        InvoiceCompanyRules.WithholdingThreshold(input, amounts,
            company.GetValueOrDefault("TevkifatSiniri") is null or DBNull
            ? 9900m : N(company, "TevkifatSiniri"));
        var access = await identities.CustomersAsync(
            menu.AktifKullanici, menu.SirketNo, ct, "12-2-1");
        // Unrestricted access skips the department check; otherwise the document's department must
        // be among the user's departments.
        if (!access.Unrestricted && !access.Departments.Contains(
            input.Department)) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation together with the UPDLOCK/HOLDLOCK hints below keeps the read
        // rows and ranges stable until commit. Every write uses this transaction, so an exception
        // before CommitAsync leaves nothing saved once the transaction is disposed.
        await using var tx = (SqlTransaction)await c
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Reads the scale of each detail-table column so the input's decimals can be checked
        // against what the table stores.
        var precision = SqlDecimalPrecision.Checker(await Rows(c, tx,
            "SELECT name,scale FROM sys.columns WHERE object_id="
            + "OBJECT_ID('dbo.DemirbasBelgeDetaylari')", ct));
        SqlDecimalPrecision.Validate(input, precision, false);
        // A customer missing from the current company is reported as access denied, not as not
        // found.
        var customer = (await Rows(c, tx,
            "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id "
            + "AND SirketKodu=@company", ct,
            ("@id", input.CustomerId), ("@company", menu.SirketNo)))
            .SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A null result from ValidateIncoming means no incoming invoice reference was given, which
        // this save requires.
        var document = await ValidateIncoming(c, tx, input, amounts, customer, ct, true)
            ?? throw new ArgumentException("Gelen fatura referansı zorunludur.");
        var currencyType = await IncomingCurrencyType(c, tx, document, ct);
        CheckAssetCustomer(customer, access, document.SupplierTaxId);
        // Everything below is written with currency type 1 and rate 1, so a customer whose
        // currency type is above 1 is refused with 409.
        if (N(customer, "DovizTuru") > 1m)
            throw new CardRuleException("Döviz hesaplı carinin demirbaş cari "
                + "hareket aktarımı doğrulanmadan TRY kayıt yapılamaz.", 409);
        // Matches a lock on module -1 or 10 whose range covers the document date. HOLDLOCK keeps
        // the lock table from changing until commit.
        var closed = await Rows(c, tx,
            "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company "
            + "AND KitlenenModul IN(-1,10) AND Baslangic<=@date AND Bitis>=@date", ct,
            ("@company", menu.SirketNo), ("@date", input.Date));
        if (closed.Count > 0) throw new CardRuleException(
            "Demirbaş belgesi tarihi kilitli dönemdedir.", 409);
        // The department must exist exactly once for the current company.
        if ((await Rows(c, tx, "SELECT BolumKodu FROM dbo.Bolumler WHERE "
            + "SirketKodu=@company AND BolumKodu=@code", ct,
            ("@company", menu.SirketNo),
            ("@code", input.Department))).Count != 1)
            throw new ErpAccessDeniedException();
        // The warehouse row is kept because each detail line copies its AmbarKodu.
        var warehouse = (await Rows(c, tx,
            "SELECT * FROM dbo.MalzemeAmbarlari WHERE ID=@id AND SirketKodu=@company",
            ct, ("@id", input.WarehouseId),
            ("@company", menu.SirketNo))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        await ValidateExtras(c, tx, input, ct, "12-2-1");
        // A salesperson id of 0 or less skips the check. Otherwise the salesperson must exist in
        // the company and be active, where a null Aktif counts as active.
        if (input.SalespersonId > 0 && (await Rows(c, tx, "SELECT PlasiyerId FROM "
            + "dbo.Plasiyer WHERE PlasiyerId=@id AND SirketKodu=@company "
            + "AND ISNULL(Aktif,1)=1", ct, ("@id", input.SalespersonId),
            ("@company", menu.SirketNo))).Count != 1)
            throw new ErpAccessDeniedException();
        var cards = new Dictionary<int, Dictionary<string, object?>>();
        foreach (var line in input.Lines)
        {
            // Each asset is locked and must belong to the company and be active, with a null Aktif
            // counting as active. A repeated MaterialId is read again and replaces the earlier
            // dictionary entry.
            var material = (await Rows(c, tx, "SELECT * FROM dbo.Demirbaslar WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id "
                + "AND SirketKodu=@company AND ISNULL(Aktif,1)=1", ct,
                ("@id", line.MaterialId), ("@company", menu.SirketNo)))
                .SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Only the asset's first unit (Brm1) with factor 1 is accepted; a null factor is
            // treated as 1.
            if (line.Unit != S(material, "Brm1") || line.UnitSequence != 1
                || (line.UnitFactor ?? 1m) != 1m) throw new ArgumentException(
                "Demirbaş birimi geçersiz.");
            cards[line.MaterialId] = material;
        }
        // One timestamp and user label are shared by the header, lines, movement and log, so all
        // of them record the same moment.
        var now = DateTime.Now;
        var username = $"{menu.AktifKullanici.DisplayName} · Web App";
        // Header totals come straight from the computed amounts. With currency type 1 and rate 1,
        // the foreign total equals the local total.
        var c0 = new Dictionary<string, object?>
        {
            ["SirketKodu"] = menu.SirketNo, ["Turu"] = 1,
            ["No"] = input.Number, ["Tarih"] = input.Date,
            ["Vade"] = input.DueDate, ["CariId"] = input.CustomerId,
            ["BolumKodu"] = input.Department, ["AmbarId"] = input.WarehouseId,
            ["PlasiyerId"] = input.SalespersonId,
            ["BelgeNo"] = input.DocumentNumber,
            ["Aciklama"] = input.Description, ["Ozelkod"] = input.SpecialCode,
            ["Durumu"] = 0, ["Brut"] = amounts.Gross, ["Net"] = amounts.Net,
            ["Isk"] = amounts.Discount, ["Kdv"] = amounts.Tax,
            ["GenelToplam"] = amounts.Total, ["DovizTuru"] = 1,
            ["DovizKuru"] = 1m, ["DovizGenelToplam"] = amounts.Total,
            ["TevfikatTutar"] = amounts.Withholding,
            ["Muhasebelesti"] = false,
            ["EkleyenKullaniciId"] = menu.AktifKullanici.Id,
            ["EkleyenKullaniciAdiSoyadi"] = username, ["EklemeZamani"] = now,
        };
        // Values from the incoming document are applied to the header before it is inserted.
        IncomingHeaderValues(document, c0);
        // The returned id links the detail, customer movement, payment and log rows to this
        // header.
        var id = await Write(c, tx, "DemirbasBelgeleri", "BelgeId", 0, c0, ct);
        for (var i = 0; i < input.Lines.Length; i++)
        {
            var line = input.Lines[i]; var totals = amounts.Lines[i];
            var row = new Dictionary<string, object?>
            {
                ["BelgeId"] = id, ["DemirbasId"] = line.MaterialId,
                ["SirketKodu"] = menu.SirketNo,
                ["BolumKodu"] = input.Department, ["Turu"] = 1,
                ["Tarih"] = input.Date, ["No"] = input.Number,
                ["GirisCikisKodu"] = 1, ["Miktar"] = line.Quantity,
                ["AnaMiktari"] = line.Quantity, ["Brm"] = line.Unit,
                ["BrmSira"] = 1, ["BrmCarpani"] = 1m, ["BrmFiyati"] = line.Price,
                ["Brut"] = totals.Gross, ["Net"] = totals.Net,
                ["IskTutari"] = totals.Discount, ["KdvOran"] = line.Vat,
                ["Kdv"] = totals.Tax, ["GenelTutar"] = totals.Total,
                ["DovizTuru"] = 1, ["DovizKuru"] = 1m,
                ["DovizBirimFiyat"] = line.Price, ["DovizGenelTutar"] = totals.Total,
                ["AmbarKodu"] = S(warehouse, "AmbarKodu"), ["KayitTarihi"] = now,
                ["Aciklama"] = line.Description,
                ["ProjeId"] = line.Extra?.ProjectId ?? 0,
                ["MasrafMerkeziId"] = line.Extra?.CostCenterId ?? 0,
                ["DetayAciklama"] = line.Extra?.DetailDescription ?? "",
            };
            // Copies exactly six discount rates into Isk1 to Isk6, so line.Discounts must hold at
            // least six entries or indexing throws.
            for (var k = 0; k < 6; k++) row[$"Isk{k + 1}"] = line.Discounts[k];
            row["TevkifatKodu"] = line.Extra?.WithholdingCode ?? "";
            row["TevfikatPay"] = line.Extra?.WithholdingPay ?? 0m;
            row["TevfikatPayda"] = line.Extra?.WithholdingDenominator ?? 0m;
            row["TevfikatTutar"] = totals.Withholding;
            // Incoming-document values are applied after the standard fields, just before the row
            // is written.
            IncomingLineValues(document, i, currencyType, totals, row);
            await Write(c, tx, "DemirbasBelgeDetaylari", "ID", 0, row, ct);
        }
        // Records the whole total as a credit (Alacak) with zero debit, and leaves the full total
        // open in AcikTutar.
        var transport = new Dictionary<string, object?>
        {
            ["SirketKodu"] = menu.SirketNo, ["BolumKodu"] = input.Department,
            ["CariId"] = input.CustomerId, ["HareketModul"] = 10,
            ["HareketBelgeId"] = id, ["Turu"] = 41, ["Tarih"] = input.Date,
            ["Vade"] = input.DueDate, ["No"] = input.Number,
            ["BelgeNo"] = input.DocumentNumber, ["Tutar"] = amounts.Total,
            ["DovizTutar"] = amounts.Total, ["DovizTuru"] = 1,
            ["DovizKuru"] = 1m, ["GirisCikisKodu"] = 1, ["Borc"] = 0m,
            ["Alacak"] = amounts.Total, ["AcikTutar"] = amounts.Total,
            ["Aciklama"] = input.Description, ["KayitTarihi"] = now,
            ["KaydedenKullanici"] = username,
        };
        var transportId = await Write(c, tx, "CariHareketleri", "ID", 0, transport, ct);
        // The payment row ties the document id to the new customer movement id, with zero
        // counterpart ids.
        await Write(c, tx, "OdemeHareketleri", "ID", 0, new Dictionary<string, object?>
        {
            ["BelgeId"] = id, ["CariId"] = input.CustomerId, ["DovizTuru"] = 1,
            ["DovizTutari"] = amounts.Total, ["IslemTarihi"] = input.Date,
            ["SirketKodu"] = menu.SirketNo, ["Tutar"] = amounts.Total,
            ["Vade"] = input.DueDate, ["OdemeId"] = 0, ["ModulNo"] = 10,
            ["CariHareketId"] = transportId, ["KarsiIslemId"] = 0,
            ["KarsiIslemCariHareketId"] = 0,
        }, ct);
        await CompleteIncoming(c, tx, input, document, id, username, now, ct, true);
        await Write(c, tx, "Log", "ID", 0, new Dictionary<string, object?>
        {
            ["Tarih"] = now, ["Header"] = "Web App · Demirbaş alım belgesi ekledi",
            ["Details"] = "Web App · Belge No: " + input.Number,
            ["KullaniciId"] = menu.AktifKullanici.Id, ["KullaniciAdiSoyadi"] = username,
            ["ModuleNo"] = 10, ["ProgramNo"] = 1, ["KayitId"] = id,
            ["SirketKodu"] = menu.SirketNo,
            ["Ekleme"] = true, ["Degistirme"] = false, ["Silme"] = false,
        }, ct);
        // Posting happens only when the company flag is set. If the posting service is missing,
        // the throw occurs before commit, so the whole document is rolled back, as the message
        // says.
        if (Present(company.GetValueOrDefault("MuhasebelestirmeAnlikYapilsin")))
        {
            if (fixedAssets is null) throw new CardRuleException("Demirbaş "
                + "muhasebeleştirme servisi yapılandırılmamış. Belge kaydedilmedi.", 409); await fixedAssets.PostSavedDocument(c, tx, id, ct);
        }
        await tx.CommitAsync(ct);
        return new
        {
            Id = id, Number = input.Number, Service = "assets",
            Amounts = amounts, Locked = false,
        };
    }
    /// <summary>
    /// Builds a case-insensitive set of field names left out of the cancellation hash. Settlement
    /// header fields are added when settlementIndependent is set, and the bank, personnel and
    /// bank-slip fields when partyIndependent is set. The status, cancellation, edit, control,
    /// archive and payment fields are always excluded.
    /// </summary>
    private static HashSet<string> CancellationGraphExcluded(
        bool settlementIndependent, bool partyIndependent = false)
    {
        return new(PreservedAnnotationFields
            .Concat(settlementIndependent ? SettlementHeaderFields.Split(',') : [])
            .Concat(partyIndependent ? new[] { "BankaHareketId", "PersonelHareketId",
                "BankaFisiVar" } : [])
            .Concat([
            "WebLotFingerprint", "Durumu", "GirisCikisKodu", "IptalNedeni", "IptalTarihi",
            "IptalEden", "DuzeltmeZamani", "DuzeltenKullaniciId",
            "DuzeltenKullaniciAdiSoyadi", "KontrolEdildi", "KontrolTarihi",
            "KontrolEden", "Arsivlendi", "ArsivlenmeZamani", "Arsivleyen",
            "Odendi", "OdenmeZamani", "OdendiYapan",
        ]), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The version tag picks the first set flag in the order party, shared dispatch, settlement.
    /// For example, partyIndependent with settlementIndependent gives "v4:", and no flags give
    /// "v1:". The SHA-256 hash follows as 64 uppercase hex characters.
    /// </summary>
    private static string CancellationHeaderGraphMarker(InvoiceCancellationState state,
        bool settlementIndependent = false, bool normalizeSharedDispatch = false,
        bool partyIndependent = false)
    {
        var excluded = CancellationGraphExcluded(settlementIndependent,
            partyIndependent);
        // Line ids owned by the document decide below whether a table-10 link is hashed in full.
        var ownedLines = state.Lines.Select(l => (int)N(l, "ID")).ToHashSet();
        var bytes = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Header = Without(state.Header),
            Lines = state.Lines.Select(Without),
            Linked = state.Linked.Select(LinkImage),
        }));
        return " · Web App CancellationHeaderGraph:v" +
            (partyIndependent ? "4:" : normalizeSharedDispatch ? "3:" :
                settlementIndependent ? "2:" : "1:") +
            Convert.ToHexString(bytes);
        Dictionary<string, object?> Without(Dictionary<string, object?> source)
        {
            // Works on a copy so the state's own dictionaries are not changed.
            var clean = new Dictionary<string, object?>(source);
            // With normalization on, links in table 10 or 2040642 have their CariHareketId zeroed.
            // This does not happen when OwnerTurkish is 1 and TargetTurkish is negative.
            if (normalizeSharedDispatch && N(source, "TableId") is 10 or 2040642 &&
                !(N(source, "OwnerTurkish") == 1 && N(source, "TargetTurkish") < 0))
                clean["CariHareketId"] = 0;
            foreach (var name in excluded)
                clean.Remove(name);
            return clean;
        }
        Dictionary<string, object?> LinkImage(Dictionary<string, object?> link)
        {
            // Tables 2040642 and 11, and table-10 type-43 links that point at an owned line, are
            // hashed with all their non-excluded fields. Any other link contributes only TableId,
            // TargetId and TargetType, so changes to its other fields leave the marker unchanged.
            if (N(link, "TableId") == 2040642 ||
                N(link, "TableId") == 11 ||
                (N(link, "TableId") == 10 && N(link, "Turu") == 43 &&
                    ownedLines.Contains((int)N(link, "TargetId"))))
                return Without(link);
            return new Dictionary<string, object?>
            {
                ["TableId"] = link.GetValueOrDefault("TableId"),
                ["TargetId"] = link.GetValueOrDefault("TargetId"),
                ["TargetType"] = link.GetValueOrDefault("TargetType"),
            };
        }
    }
    private async Task AuthorizeCancellation(string kind, CancellationToken ct)
    {
        // The permission result is round-tripped through JSON so its "edit" and "cancel" flags can
        // be read. A missing property makes GetProperty throw, and a non-boolean value makes
        // GetBoolean throw.
        using var permission = JsonDocument.Parse(JsonSerializer
            .Serialize(await Permissions(kind, ct)));
        if (!permission.RootElement.GetProperty("edit").GetBoolean()
            || !permission.RootElement.GetProperty("cancel").GetBoolean())
            throw new ErpAccessDeniedException();
        // The demo refusal comes only after the permission check has passed.
        if (Demo) throw new CardRuleException(
            "Örnek ortamda fatura iptal işlemi yapılmaz.", 409);
    }
}
