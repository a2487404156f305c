/*
 * Builds the editor payload for one invoice, either an existing document (positive id) opened for
 * editing or inspection, or a blank new one (id 0). Authorization picks one of three paths, and
 * demo mode returns fixed sample data. Otherwise the header and lines come from the company
 * connection, together with serials, linked dispatches, settlement data and lists filtered by
 * customer access. A second, system connection supplies company and user options that set defaults
 * and flags. Version stamps are then written into the document, a version is computed over header,
 * lines, dispatches and settlement, and everything is returned as one anonymous object.
 */
using System.Data;
using System.Data.Common;

using Application = BrivoVel.Application;
using Contracts = BrivoVel.Contracts;
namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// With inspect the caller only views a stored invoice. A non-null contextProgram means a new
    /// record opened from another program. Otherwise authorization depends on kind and on whether
    /// the record already exists.
    /// </summary>
    internal async Task<object> Open(string kind, int id, int type, CancellationToken ct, bool inspect = false, string? contextProgram = null)
    {
        if (inspect)
        {
            // Inspection needs a stored invoice and loads the ERP context in place of the
            // Authorize call used by the other two paths.
            if (id <= 0) throw new ArgumentException("İncelemek için mevcut fatura seçin.");
            await erpContext.YukleAsync(ct);
        }
        else if (contextProgram != null)
        {
            // A context program may only start new records, so any non-zero id is rejected here.
            if (id != 0) throw new ArgumentException("Yeni kayıt bağlamı bekleniyor.");
            await AuthorizeProgram(contextProgram, ct);
        }
        else await Authorize(kind, id > 0, ct);
        // Negative ids fail in every mode. The editable-type check is skipped for inspection
        // because there the type is replaced further down by the stored Turu value.
        if (id < 0 || (!inspect && !Application.InvoiceDocumentTypes.Editable(type))) throw new ArgumentException("Bu aşamada standart alım/satış ve hizmet faturası türleri destekleniyor.");

        // The last argument is true only when contextProgram equals "3-2-1".
        if (!inspect) await ValidateDocumentList(kind, type, ct, contextProgram == "3-2-1");
        if (Demo && inspect) return DemoInvoices.Editor(kind, id);
        if (Demo)
        {
            // In demo mode only the new form is available outside inspection, and stored ids are
            // refused.
            if (id > 0) throw new ArgumentException("Örnek faturalar inceleme ekranından görüntülenir. Yeni formda hesaplama denenebilir; canlı kayıt yapılmaz.");
            return new
            {
                id = 0,
                session = "demo",
                version = string.Empty,
                demo = true,
                document = new Dictionary<string, object?> { ["Turu"] = type, ["No"] = "", ["Tarih"] = DateTime.Today, ["Vade"] = DateTime.Today, ["GenelIsk1"] = 0, ["BolumKodu"] = "01", ["AmbarId"] = 1, ["DovizTuru"] = 1, ["DovizKuru"] = 1 },
                lines = Array.Empty<object>(),
                departments = new[] { new { id = "01", name = "Merkez" } },
                warehouses = new[] { new { id = 1, code = "01", name = "Merkez" } },
                sellers = new[] { new { id = 7, name = "Örnek temsilci" } },
                transport = new
                {
                    carriers = new[] { new { id = 1, code = "DEMO-C", name = "Örnek taşıyıcı", plate = "07 DEMO 01", passive = false } },
                    drivers = new[] { new { id = 1, name = "Örnek sürücü", plate = "07 DEMO 02", passive = false } }
                },
                sellerDefault = true,
                extra = new
                {
                    other = new Dictionary<string, object?>
                    {
                        ["ProjectId"] = new[] { new { id = 101, code = "PRJ-01", name = "Örnek proje" } },
                        ["JobId"] = new[] { new { id = 201, code = "JOB-01", name = "Örnek iş" } },
                        ["BudgetId"] = new[] { new { id = 301, code = "BUD-01", name = "Örnek bütçe" } }
                    },
                    withholdings = new[] { new { code = "DEMO-TEV", name = "Örnek tevkifat", numerator = 7m, denominator = 10m } },
                    withholdingLimit = 9900m
                },
                warnings = new[] { "Örnek ortamda mali kayıt yapılmaz." }
            };
        }
        // Scope runs only for stored records; new records have nothing to scope yet.
        if (id > 0) await Scope(kind, id, ct);
        // This company connection stays open until the method returns and is also used by the
        // currency read inside the system-connection block.
        using var connection = erpContext.SirketBaglantisiOlustur();

        await connection.OpenAsync(ct);
        // Single() throws when no row or several rows match the id and company. The defaults for a
        // new record leave out department and warehouse, which ApplyDocumentDefaults fills in
        // later.
        var document = id > 0
            ? (await Rows(connection, null, "SELECT * FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company", ct,
                ("@id", id), ("@company", erpContext.SirketNo))).Single()
            : new Dictionary<string, object?> { ["Turu"] = type, ["No"] = "", ["Tarih"] = DateTime.Today, ["Vade"] = DateTime.Today,
                ["GenelIsk1"] = 0, ["DovizTuru"] = 1, ["DovizKuru"] = 1 };
        // After this line every type-based choice for inspection (blockers, stock-sale check,
        // retail flag, settlement options) uses the stored type.
        if (inspect) type = (int)N(document, "Turu");
        // When editing, the stored type must equal the requested type.
        if (id > 0 && N(document, "Turu") != type) throw new ArgumentException("Fatura türü uyuşmuyor.");
        // TOP(100000) fetches one row more than the 99999 limit, so the next check can detect an
        // overflow. Rows with null SiraNo sort last, and ID breaks ties.
        var items = id > 0
            ? await Rows(connection, null, "SELECT TOP(100000) * FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu<10 ORDER BY CASE WHEN SiraNo IS NULL THEN 1 ELSE 0 END,SiraNo,ID", ct, ("@id", id))
            : [];
        if (items.Count > 99999) throw new ArgumentException("Fatura kaynak ERP kalem sınırını aşıyor.");
        // A single line whose material or lot UnknownRow flags denies access to the whole invoice.
        if (items.Any(x => Contracts.DocumentLotScope.UnknownRow(x["MalzemeId"], x["LotId"]))) throw new ErpAccessDeniedException();
        await new DocumentSerialStore(connection, null, settings.CommandTimeoutSeconds, erpContext.SirketNo).Load(items, ct);
        var shipments = await LinkedDispatches(connection, null, id, ct);
        var settlement = await ReadSettlement(connection, null, document, ct);
        var access = await customerAccessService.CustomersAsync(erpContext.AktifKullanici, erpContext.SirketNo, ct, contextProgram ?? Program(kind));
        var departments = await Rows(connection, null, "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", erpContext.SirketNo));
        // Unless access is unrestricted, only departments whose text id is among the allowed
        // departments are kept.
        if (!access.Unrestricted) departments = departments.Where(x => access.Departments.Contains(Text(x, "id"))).ToList();
        var warehouses = await Rows(connection, null, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", erpContext.SirketNo));
        // The sales contract link is read only when an existing invoice is being edited.
        if (id > 0 && !inspect) await ReadSalesContractLink(connection, null, document, ct, access);
        // Active sellers are listed, plus the seller already on the document, so an inactive
        // seller who is already assigned still appears.
        var sellers = await Rows(connection, null, "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND (ISNULL(Aktif,1)=1 OR PlasiyerId=@current) ORDER BY Kodu",
            ct, ("@company", erpContext.SirketNo), ("@current", (int)N(document, "PlasiyerId")));
        // New records start with an empty list; settlement issues are added to it in the options
        // block for both cases.
        var blockers = id > 0 ? StandardBlockers(document, items, shipments, Application.InvoiceConsignmentRules.SupportsEntry(type), false) : new List<string>();
        var currency = new Application.InvoiceCurrency(1, 1m);
        // Every flag except domesticPrice is overwritten in the block below. domesticPrice keeps
        // 9900 only when the company's TevkifatSiniri is null or DBNull. cashSale feeds
        // lossWarning, shelf feeds sellerDefault, restrictedSale feeds hiddenAllowed, and
        // ownSafety feeds hiddenActual.
        var domesticPrice = 9900m; var shelf = true; var instantPosting = false; var cashSale = false; var restrictedSale = false; var ownSafety = false;
        using (var companyOptions = erpContext.SistemBaglantisiOlustur())
        {
            await companyOptions.OpenAsync(ct);
            var company = (await Rows(companyOptions, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", erpContext.AktifSirket.Id))).Single();
            var erpOptions = await ErpUserCompanyOptionsReader.Read(companyOptions, erpContext.AktifKullanici.Id, erpContext.AktifSirket.Id, settings.CommandTimeoutSeconds, ct);
            // A user counts as administrator through the account flag or through the
            // GizliBelgeKullanimi user option.
            bool administrator = erpContext.AktifKullanici.Admin || Present(erpOptions.User.GetValueOrDefault("GizliBelgeKullanimi"));
            restrictedSale = administrator;
            ownSafety = Present(company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun"));
            // Only new records get a GizliBelge default; stored invoices keep their own value.
            if (id == 0) document["GizliBelge"] = Application.InvoiceVisibilityRules.Default(
                administrator, ownSafety, Present(erpOptions.User.GetValueOrDefault("GizliBelgeOndeger")));
            blockers.AddRange(settlement.Issues);
            instantPosting = Present(company.GetValueOrDefault("MuhasebelestirmeAnlikYapilsin"));
            // The loss warning applies only to stock-sale types, and only when the company option
            // equals exactly 1.
            var losing = Application.InvoiceDocumentTypes.StockSale(type)
                && N(company, "BelgelerdeZararinaSatisUyarisiKontrolu") == 1;
            cashSale = losing;
            if (company.GetValueOrDefault("TevkifatSiniri") is not null and not DBNull) domesticPrice = N(company, "TevkifatSiniri");
            shelf = !Present(company.GetValueOrDefault("BelgePlasiyerBosGelsin"));
            // Currency defaults depend on the document date; for a new record the date is today.
            currency = await DocumentCurrencyDefaults.Read(
                connection, null, erpContext.SirketNo, company, kind, Convert.ToDateTime(document["Tarih"]), settings.CommandTimeoutSeconds, ct);
            // Only new documents take the default currency type and rate; stored invoices keep
            // theirs.
            if (id == 0) { document["DovizTuru"] = currency.Type; document["DovizKuru"] = currency.Rate; }
            if (id == 0)
            {
                // The user's active department and warehouse are combined with the already
                // filtered lists to preselect values.
                var user = (await Rows(companyOptions, null,
                    "SELECT AktifBolum,AktifAmbarKodu FROM dbo.Kullanicilar WHERE ID=@user", ct, ("@user", erpContext.AktifKullanici.Id))).Single();
                ApplyDocumentDefaults(document, departments, warehouses, user);
            }
        }
        var priceScale = await PriceScale(connection, ct);
        // Materials are loaded by BelgeId, so the query runs only when lines were read.
        var lotScope = items.Count > 0
            ? await Rows(connection, null, "SELECT m.* FROM dbo.Malzemeler m WHERE m.MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id)", ct, ("@id", id))
            : [];
        // The customer row is fetched only when the document already has a CariId.
        var selectedCustomers = N(document, "CariId") > 0
            ? await Rows(connection, null, "SELECT CariId id,Kodu code,Adi name FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", (int)N(document, "CariId")), ("@company", erpContext.SirketNo))
            : [];

        // Only header fields and the listed keys reach the client; other columns from SELECT *
        // stay on the server. ToDictionary takes this snapshot before the stamps below, so the
        // stamped values are not part of state.
        var state = document.Where(p => HeaderFields.Contains(p.Key) || p.Key is
            "EAdisyon" or "KarZarar" or "AdisyonId" or "OdemeTipi" or "DovizTuru" or "DovizKuru" or "OdemeTipiYazi"
            or "TevfikatTutar" or "EkVergiTutari" or "PerakendeDurumu" or "YuvarlamaTutari" or "EfaturaTipiText"
            or "KdvMuafiyetKodu" or "YatTesvikTarihi" or "Maliyet" or "Efatura" or "Turu" or "Brut"
            or "GenelToplam" or "EFaturaTipi" or "Net" or "Kdv" or "Isk" or "Durumu" or "Masraf"
            or "Earsivfatura" or "StopajTutari" or "IadeFaturaNo" or "GizliBelge" or "DovizGenelToplam"
            or "EfaturaDurumKodu" or "EfaturaDurumYazi" or "EfaturaOdemeKodu" or "EfaturaOdemeYazi"
            or "IadeFaturaTarihi" or "YatTesvikBelgeNo" or "GenelIskTutar1" or "EfaturaSenaryo"
            or "GibeGonderildi" or "KdvMuafiyetVar" or "DovizliNavlunTutari" or "EarsivInternetSatis"
            or "DovizliSigortaTutari" or "DinamikNumaraSablonuId"
            or "OzelMatrahMuafiyetKodu" or "IhracKayitMuafiyetKodu" or "EfaturaSenaryoText")
            .ToDictionary(p => p.Key, p => p.Value);
        await StampLotVersion(connection, null, document, items, ct);
        await StampConsignmentVersion(connection, null, document, ct);
        // The version is computed after both stamps, so it covers them together with the lines,
        // dispatches and settlement.
        var version = Version(document, items, shipments, settlement);
        // Lot names are attached after the version is computed and do not affect it.
        await AttachLotNames(connection, items, ct);
        // session joins the user id and company id. dispatchDate is sent only when there is
        // exactly one linked dispatch. Retail is enabled only for type 7 that has a payment type
        // or loaded retail headers.
        return new
        {
            id,
            session = $"{erpContext.AktifKullanici.Id}:{erpContext.AktifSirket.Id}",
            version,
            demo = false,
            hiddenAllowed = restrictedSale,
            hiddenActual = ownSafety,
            document = state,
            dispatchDate = shipments.Count == 1 ? shipments[0].GetValueOrDefault("SevkTarihi") : null,
            transport = await TransportOptions(connection, document, ct),
            other = await OtherContext(connection, document, shipments, kind, ct),
            settlement = new { input = settlement.Input, options = await SettlementOptions(connection, kind, type, ct) },
            paymentTerm = settlement.PaymentTerm,
            retail = new
            {
                loaded = settlement.Retail is { Headers.Count: > 0 },
                enabled = type == 7 && (N(document, "OdemeTipId") > 0 || settlement.Retail is { Headers.Count: > 0 })
            },
            lines = items.Select(InvoiceLineView),
            materials = lotScope.Select(m => MaterialView(m, priceScale)),
            priceScale,
            currency,
            currencies = await CurrencyOptions(connection, ct),
            customer = selectedCustomers.FirstOrDefault(),
            departments,
            warehouses,
            sellers,
            sellerDefault = shelf,
            instantPosting,
            lossWarning = cashSale,
            extra = await ExtraOptions(connection, domesticPrice, kind, ct, contextProgram),
            blockers
        };
    }
}
