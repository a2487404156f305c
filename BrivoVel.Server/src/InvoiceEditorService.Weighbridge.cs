/*
 * Turns a stored weighbridge weighing into a purchase or sales dispatch and runs the save-time
 * checks around dispatches and invoices. PrepareWeighbridgeDispatch only reads: it fills a draft
 * from DispatchOpen with the weighing's customer, material, net quantity, price and transport, and
 * writes nothing. SaveWeighbridgeDispatch then opens a serializable transaction, checks that the
 * submitted document still matches the weighing, saves through DispatchSave, and marks the
 * weighing closed with a log row before commit. SaveVisionPlus assigns an ERP standard number
 * inside the caller's transaction before saving. WithWarningLog records a document warning once
 * per ambient activity, and ValidateCustomerRisk applies the customer's risk limit to sales.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Runs the checks for automatic electronic dispatch in a fixed order: date, then a carrier or
    /// driver, then plate, then carrier data, then driver card. The first failure throws
    /// CardRuleException. Plate, carrier name and tax number are read from the header dictionary,
    /// while driver data is read from the database inside transaction t.
    /// </summary>
    private async Task ValidateElectronicDispatchTransport(
        SqlConnection c,
        SqlTransaction t,
        InvoiceEditInput input,
        Dictionary<string, object?> header,
        CancellationToken ct)
    {
        // A missing Transport becomes a placeholder with zero IDs and a null date, so the date
        // check below rejects it instead of failing on null.
        InvoiceTransport transport = input.Transport ?? new(0, 0, "", false, null);
        _ = transport.DispatchDate ?? throw
            new CardRuleException(
                "Otomatik e-irsaliye için sevk tarih/saatini girin.");
        // Either a carrier company or a driver is enough; when both are set, both blocks below
        // run.
        if (transport.CarrierId == 0 && transport.DriverId == 0)
        {
            throw new CardRuleException(
                "Otomatik e-irsaliye için taşıyıcı firma veya personel seçin.");
        }
        if (S(header, "TasiyiciPlaka").Trim().Length == 0)
        {
            throw new CardRuleException(
                "Otomatik e-irsaliye için araç plakası girin.");
        }
        if (transport.CarrierId > 0)
        {
            string taxNumber =
                S(header, "TasiyiciVkno");
            // The tax number must be exactly 10 or 11 characters, all digits, and is not trimmed.
            // For example "1234567890" passes, while "12345-6789" or a value with a trailing space
            // fails.
            if (S(header, "TasiyiciAdi").Trim().Length == 0 ||
                (taxNumber.Length != 10 && taxNumber.Length != 11) ||
                !taxNumber.All(char.IsDigit))
            {
                throw new CardRuleException(
                    "Taşıyıcı firmanın adı ve 10/11 haneli vergi/TCK bilgisi " +
                    "ERP taşıyıcı kartında tamamlanmalıdır.");
            }
        }
        if (transport.DriverId > 0)
        {
            // HOLDLOCK keeps the driver row locked until t ends. Single throws if the ID has no
            // row in the current company.
            Dictionary<string, object?> driver = (await Rows(c, t, @"
SELECT Adi,Soyadi,TckNo
FROM dbo.TasiyiciPersoneller WITH(HOLDLOCK)
WHERE Id=@id AND SirketKodu=@company", ct,
                ("@id", transport.DriverId), ("@company", menu.SirketNo))).Single();
            IReadOnlyList<string> issues =
                InvoiceTransportRules.ElectronicDriverIssues(
                    S(driver, "Adi"), S(driver, "Soyadi"), S(driver, "TckNo"));
            if (issues.Count > 0)
            {
                throw new CardRuleException(
                    "Otomatik e-irsaliye için seçilen taşıyıcı personel kartında (ID: " +
                    $"{transport.DriverId}) eksik/geçersiz alanlar: " +
                    string.Join(", ", issues) +
                    ". Taşıyıcı Personeller ekranından bu kaydı düzenleyip " +
                    "faturayı yeniden kaydedin.");
            }
        }
    }

    /// <summary>
    /// Type 8 goes to the integration invoice save. Types 16 and 18 are saved as dispatches, and
    /// any other type throws ArgumentException. When no number is given, one is taken from the ERP
    /// numbering templates inside tx before the save. Returns the new record's id.
    /// </summary>
    internal async Task<int> SaveVisionPlus(
        InvoiceEditInput input, SqlConnection db, SqlTransaction tx,
        CancellationToken ct)
    {
        if (input.Type == 8)
        {
            InvoiceSaveReceipt xml =
                await SaveIntegrationInvoice(input, db, tx, "98-014-04", ct);
            return xml.id;
        }
        if (!(input.Type == 16
            || input.Type == 18))
        {
            throw new ArgumentException(
                "VisionPlus irsaliye türü geçersiz.");
        }
        // The resolved kind is written into input before authority capture, so numbering and
        // DispatchSave work with the same kind.
        string kind = await DispatchKind(input.Type, ct);
        input = input with { Kind = kind };
        InvoiceWriteAuthority authority =
            await CaptureWriteAuthority(kind, false, ct, "98-014-04");
        if (string.IsNullOrEmpty(input.Number))
        {
            List<Dictionary<string, object?>> customerRights = await Rows(
                db, tx, @"
SELECT EIrsaliye FROM dbo.Cariler WITH(HOLDLOCK)
WHERE SirketKodu=@c AND CariId=@id", ct,
                ("@c", authority.Company),
                ("@id", input.CustomerId));
            Dictionary<string, object?> customer = customerRights.Single();
            // Counts as electronic only when both the company option and the customer's EIrsaliye
            // flag are present. That choice selects the scope values: 16 and 10 when electronic,
            // otherwise 3 and the input's own type.
            bool electronic =
                Present(authority.CompanyOptions
                    .GetValueOrDefault("EfaturaKullanicisi")) &&
                Present(customer.GetValueOrDefault("EIrsaliye"));
            var scope = new ErpNumberScope(
                authority.Company, authority.User.Id, input.Department,
                electronic ? 16 : 3,
                electronic ? 10 : input.Type);
            // Templates are read with lockTemplates inside tx, and the first standard option with
            // a non-empty preview is consumed on the same transaction. The number is therefore
            // used up only if tx commits.
            ErpNumberOption[] options = await ErpNumbering.Read(
                db, tx, scope, ct, lockTemplates: true);
            ErpNumberOption number = options.FirstOrDefault(n =>
                n.Mode == "standard" && n.Preview != "") ??
                throw new CardRuleException(
                    "VisionPlus irsaliyesi için ERP standart numara şablonu bulunamadı.");
            await ErpNumbering.Consume(
                db, tx, scope, number.Mode, number.Id, number.Preview, ct);
            // The consumed preview is passed on as a manual number with template 0, so the save
            // receives the number already taken rather than a template to draw from.
            input = input with
            {
                Number = number.Preview,
                NumberingMode = "manual",
                NumberTemplateId = 0
            };
        }
        object result = await DispatchSave(
            new DispatchEditInput(input, input.Date), ct,
            rollbackOnly: false, db, tx, "98-014-04");
        // The result's type is not known here, so id is read by reflection. The code expects a
        // property named "id" that Convert.ToInt32 can convert.
        return Convert.ToInt32(
            result.GetType().GetProperty("id")!.GetValue(result));
    }


    // The ambient activity flag logs a repeated warning once before it is
    // rethrown. The separate connection/timeout never joins the document
    // transaction.
    private async Task<object> WithWarningLog(
        Func<Task<object>> action,
        bool rollbackOnly,
        string form,
        string documentKey)
    {
        // The filter lets other exceptions, and all warnings in rollback-only runs, pass through
        // untouched.
        try
        {
            return await action();
        }
        catch (CardRuleException error) when
            (!rollbackOnly && ErpWarningLog.IsDocumentWarning(error.Message))
        {
            if (!Demo && menu.AktifKullanici is { } warningUser &&
                !string.IsNullOrEmpty(menu.SirketNo))
            {
                // The key joins company, user, form, document key and message. The same warning is
                // therefore logged once per Activity, but again for another document or message.
                // With no current Activity, nothing is stored, and every occurrence is logged.
                string activityKey = "Quantum.WarningLog:" +
                    $"{menu.SirketNo}:{warningUser.Id}:{form}:" +
                    $"{documentKey}:{error.Message}";
                Activity? activity = Activity.Current;
                object? duplicate = activity?.GetCustomProperty(activityKey);
                if (!(duplicate is true))
                {
                    activity?.SetCustomProperty(activityKey, true);
                    WebAppAudit.RecordDocumentWarning(form, error.Message);
                    try
                    {
                        // The 10-second token bounds both opening and writing, and Math.Min caps
                        // the command timeout at 10 seconds. With a setting of 30, for example, 10
                        // is used.
                        using var timeout = new CancellationTokenSource(
                            TimeSpan.FromSeconds(10));
                        using SqlConnection connection =
                            menu.SirketBaglantisiOlustur();
                        await connection.OpenAsync(timeout.Token);
                        await ErpWarningLog.Write(
                            connection, Math.Min(settings.CommandTimeoutSeconds, 10),
                            menu.SirketNo, warningUser.Id,
                            warningUser.DisplayName, form,
                            error.Message, timeout.Token);
                    }
                    catch (Exception logError)
                    {
                        // A logging failure is recorded and swallowed, so the original warning is
                        // still rethrown below.
                        WebAppAudit.RecordFailure(logError);
                    }
                }
            }
            throw;
        }
    }
    /// <summary>
    /// Each access builds a new WeighbridgeService from the shared menu, identities, settings and
    /// configuration.
    /// </summary>
    private WeighbridgeService Weighbridge => new(menu, identities, settings, configuration);

    /// <summary>
    /// Builds an unsaved draft without a transaction: it reads the weighing, customer, material and
    /// company, then overwrites DispatchOpen's defaults. The values that SaveWeighbridgeDispatch
    /// later compares are set here.
    /// </summary>
    internal async Task<object> PrepareWeighbridgeDispatch(
        WeighbridgeDispatchRequest request, CancellationToken ct)
    {
        if (request.Source is null ||
            (request.Kind != "purchases" &&
             request.Kind != "sales"))
        {
            throw new ArgumentException(
                "Alım veya satış irsaliyesi seçin.");
        }
        // Demand access before computing target defaults or naming persons.
        // TransportOptions later reads only the source's stored person ID.
        await Weighbridge.DemandDispatch(request.Source, ct);
        string kind = request.Kind;
        // Sales maps to 18 and purchases to 11, the only two types ValidateWeighbridgeDispatch
        // accepts.
        int type = kind == "sales"
            ? 18
            : 11;
        CustomerAccess access = await DispatchAuthorize(kind, "add", ct);
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        Dictionary<string, object?> source =
            await new WeighbridgeStore(menu, settings).DispatchSource(
                c, null, request.Source, ct);
        // The customer must be active and in the current company; otherwise a 400
        // CardRuleException is thrown.
        Dictionary<string, object?> customer = (await Rows(c, null, @"
SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company AND Aktif=1",
            ct, ("@id", N(source, "CariId")),
            ("@company", menu.SirketNo))).SingleOrDefault() ??
            throw new CardRuleException(
                "İrsaliye oluşturmak için tartım fişinde cari hesap seçin.", 400, null);
        // Only active materials with Turu below 5 are accepted.
        Dictionary<string, object?> material = (await Rows(c, null, @"
SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company
AND Aktif=1 AND Turu<5", ct, ("@id", N(source, "MalzemeId")),
            ("@company", menu.SirketNo))).SingleOrDefault() ??
            throw new CardRuleException(
                "İrsaliye oluşturmak için tartım fişinde malzeme seçin.", 400, null);
        // A customer or material outside the user's scope, or a customer type the user may not
        // see, is reported as access denied rather than as a rule error.
        if (!RecordInScope(access, customer) ||
            access.HiddenTypes.Contains((short)N(customer, "Turu")) ||
            !RecordInScope(access, material))
        {
            throw new ErpAccessDeniedException();
        }
        using SqlConnection system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        Dictionary<string, object?> company = (await Rows(system, null,
            "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct,
            ("@id", menu.AktifSirket.Id))).Single();
        // The net quantity comes from the first and last weights, the material's first unit, and
        // the company's auto-conversion flag. Zero or negative means no usable weight.
        decimal quantity = WeighbridgeRules.DispatchQuantity(
            N(source, "IlkTartimKg"), N(source, "SonTartimKg"),
            S(material, "Brm1"),
            Present(company.GetValueOrDefault(
                "KantarMiktarDonusumOtomatik")));
        if (quantity <= 0M)
        {
            throw new CardRuleException("Kg bilgisi bulunamadı.", 400, null);
        }
        // The DispatchOpen result is serialized to a JsonObject so that individual fields can be
        // replaced.
        JsonObject draft = JsonSerializer.SerializeToNode(
            await DispatchOpen(kind, 0, type, false, false, ct),
            ErpDecimalJson.Api)!.AsObject();
        JsonObject header = draft["header"]!.AsObject();
        DateTime date = header["Tarih"]!.GetValue<DateTime>();
        // The customer's currency type is raised to at least 1; for example 0 becomes 1.
        InvoiceCurrency currency = await DocumentCurrencyDefaults.Read(
            c, null, menu.SirketNo, company, kind, date,
            settings.CommandTimeoutSeconds, ct,
            Math.Max(1, (int)N(customer, "DovizTuru")));
        header["DovizTuru"] = currency.Type;
        header["DovizKuru"] = JsonSerializer.SerializeToNode(
            currency.Rate, ErpDecimalJson.Api);
        header["CariId"] = (int)N(source, "CariId");
        // For example, weighing Id 42 gives BelgeNo "Tartım42".
        header["BelgeNo"] = "Tartım" + request.Source.Id;
        header["Ozelkod"] = "Aktarım";
        // Appends the delivery place after a space when present. Description "A" with place "B"
        // gives "A B", and an empty place leaves "A".
        header["Aciklama"] = S(source, "Aciklama") +
            (string.IsNullOrEmpty(S(source, "TeslimYeri"))
                ? "" : " " + S(source, "TeslimYeri"));
        if (N(source, "AmbarId") > 0M)
        {
            header["AmbarId"] = (int)N(source, "AmbarId");
        }
        // Copies the customer's salesperson when autoSalesperson is true or absent from the draft.
        if (draft["autoSalesperson"]?.GetValue<bool>() ?? true)
        {
            header["PlasiyerId"] = (int)N(customer, "PlasiyerId");
        }
        header["TasiyiciFirmaId"] = (int)N(source, "TasiyiciFirma");
        header["TasiciPersonelId"] = (int)N(source, "TasiyiciId");
        // The plate comes from the driver row. When no row exists, an empty dictionary is passed
        // to S instead.
        header["TasiyiciPlaka"] = S((await Rows(c, null, @"
SELECT Plaka FROM dbo.TasiyiciPersoneller WHERE Id=@id AND SirketKodu=@company",
                ct, ("@id", N(source, "TasiyiciId")),
                ("@company", menu.SirketNo))).FirstOrDefault() ??
            new Dictionary<string, object?>(), "Plaka");
        draft["transport"] = JsonSerializer.SerializeToNode(
            await TransportOptions(c, new Dictionary<string, object?>
            {
                ["TasiyiciFirmaId"] = N(source, "TasiyiciFirma"),
                ["TasiciPersonelId"] = N(source, "TasiyiciId")
            }, ct), ErpDecimalJson.Api);
        draft["customer"] = JsonSerializer.SerializeToNode(new
        {
            id = (int)N(customer, "CariId"), code = S(customer, "Kodu"),
            name = S(customer, "Adi")
        }, ErpDecimalJson.Api);
        int priceScale =
            await PriceScale(c, ct);
        draft["materials"] = JsonSerializer.SerializeToNode(new object[]
        {
            MaterialView(material, priceScale)
        }, ErpDecimalJson.Api);
        // The price is requested for quantity 1 and later parsed from its string form with
        // invariant culture.
        JsonNode price = JsonSerializer.SerializeToNode(
            await DispatchPrice(
                kind, type, (int)N(source, "MalzemeId"),
                (int)N(source, "CariId"), date, 1, ct),
            ErpDecimalJson.Api)!;
        // A single line with unit sequence 1 and multiplier 1, so Miktar and AnaMiktari both equal
        // the computed net quantity.
        draft["lines"] = JsonSerializer.SerializeToNode(new[]
        {
            new Dictionary<string, object?>
            {
                ["ID"] = 0,
                ["MalzemeId"] = (int)N(source, "MalzemeId"),
                ["Brm"] = S(material, "Brm1"),
                ["BrmSira"] = 1,
                ["BrmCarpani"] = 1M,
                ["Miktar"] = quantity,
                ["AnaMiktari"] = quantity,
                ["BrmFiyati"] = decimal.Parse(
                    price["price"]!.ToString(),
                    CultureInfo.InvariantCulture),
                ["KdvOran"] = N(material, "Kdv"),
                ["DovizTuru"] = draft["defaultLineCurrency"]!["type"]!
                    .DeepClone(),
                ["DovizKuru"] = draft["defaultLineCurrency"]!["rate"]!
                    .DeepClone(),
                ["Aciklama"] = ""
            }
        }, ErpDecimalJson.Api);
        // The weighing reference is returned with the draft so that it can be sent back to
        // SaveWeighbridgeDispatch.
        draft["weighbridge"] =
            JsonSerializer.SerializeToNode(request.Source, ErpDecimalJson.Api);
        return draft;
    }

    /// <summary>
    /// Order matters here: access checks and the company read run before the transaction, then
    /// calculate, validate, save, close the weighing, and commit. Any throw before CommitAsync
    /// disposes t uncommitted, so the dispatch and the weighing update succeed or fail together.
    /// </summary>
    internal async Task<object> SaveWeighbridgeDispatch(
        WeighbridgeDispatchSave input, CancellationToken ct)
    {
        if (input.Weighbridge is null || input.Document is null)
        {
            throw new ArgumentException("Kantar aktarım bilgisi eksik.");
        }
        await Weighbridge.DemandDispatch(input.Weighbridge, ct);
        await DispatchAuthorize(input.Document.Kind, "add", ct);
        using SqlConnection system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        Dictionary<string, object?> company = (await Rows(system, null,
            "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct,
            ("@id", menu.AktifSirket.Id))).Single();
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        var request = new DispatchEditInput(input.Document, input.DispatchDate,
            input.ShippingOnly, input.Supplement);
        DispatchCalculations.Calculate(request);
        await ValidateWeighbridgeDispatch(
            c, t, request, input.Weighbridge, company, ct);
        object result = await DispatchSave(request, ct,
            rollbackOnly: false, c, t);
        // The id is read by serializing the result to JSON; it is then used to link the weighing
        // to the dispatch.
        int id = JsonSerializer.SerializeToElement(result, ErpDecimalJson.Api)
            .GetProperty("id").GetInt32();
        await CompleteWeighbridgeDispatch(
            c, t, request, input.Weighbridge, id, ct);
        await t.CommitAsync(ct);
        return result;
    }

    private async Task ValidateWeighbridgeDispatch(
        SqlConnection c, SqlTransaction t, DispatchEditInput request,
        WeighbridgeDispatchReference reference, Dictionary<string, object?> company,
        CancellationToken ct)
    {
        // && binds before ||, so this rejects any existing document (Id not 0) and any type other
        // than 11 or 18.
        if (request.Document.Id != 0 || request.Document.Type !=
            11 &&
            request.Document.Type != 18)
        {
            throw new ArgumentException(
                "Kantar aktarımı yalnız yeni alım/satış irsaliyesinde kullanılır.");
        }
        await Weighbridge.DemandDispatch(reference, ct);
        Dictionary<string, object?> source =
            await new WeighbridgeStore(menu, settings).DispatchSource(
                c, t, reference, ct);
        InvoiceEditInput input = request.Document;
        // The material row is read with HOLDLOCK inside t. A missing row is treated as access
        // denied.
        Dictionary<string, object?> material = (await Rows(c, t, @"
SELECT Brm1 FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",
                ct, ("@id", N(source, "MalzemeId")),
                ("@company", menu.SirketNo))).SingleOrDefault() ??
            throw new ErpAccessDeniedException();
        decimal quantity = WeighbridgeRules.DispatchQuantity(
                N(source, "IlkTartimKg"), N(source, "SonTartimKg"), S(material, "Brm1"),
                Present(company.GetValueOrDefault(
                    "KantarMiktarDonusumOtomatik")));
        // Compares against a quantity recomputed from the current weights with exact decimal
        // equality. If the weights changed after preparing, or the line's quantity, unit,
        // material, customer or line count was edited, the save is rejected.
        if (input.CustomerId != N(source, "CariId") || input.Lines.Length != 1 ||
            input.Lines[0].MaterialId != N(source, "MalzemeId") ||
            input.Lines[0].UnitSequence != 1 ||
            input.Lines[0].Quantity != quantity ||
            input.Lines[0].Unit != S(material, "Brm1"))
        {
            throw new CardRuleException(
                "Kantar aktarımının cari, malzeme, ana birim ve net miktarı kaynak tartımla aynı olmalıdır. Tartımı düzenleyip yeniden hazırlayın.");
        }
    }

    private async Task CompleteWeighbridgeDispatch(
        SqlConnection c, SqlTransaction t, DispatchEditInput request,
        WeighbridgeDispatchReference reference, int dispatchId,
        CancellationToken ct)
    {
        ErpIdentity user = menu.AktifKullanici!;
        string actor = $"{user.DisplayName} · Web App";
        // Runs inside t: sets the weighing closed with the dispatch ID, type and type label, and
        // stamps the editor name and local time.
        await SqlRecordWriter.Write(c, t, "KantarTartim", "Id", reference.Id,
            new Dictionary<string, object?>
            {
                ["Kapandi"] = true, ["IrsaliyeId"] = dispatchId,
                ["IrsaliyeTuru"] = request.Document.Type,
                ["IrsaliyeTuruSozel"] =
                    request.Document.Type == 11
                        ? "Mal Alım İrsaliyesi" : "Toptan Satış İrsaliyesi",
                ["Duzenleyen"] = actor,
                ["DuzenlemeTarihi"] = DateTime.Now
            }, settings.CommandTimeoutSeconds, ct);
        // Records the change with the weighing ID as KayitId, flagged as a modification rather
        // than an addition or deletion.
        await SqlRecordWriter.Write(c, t, "Log", "ID", 0,
            new Dictionary<string, object?>
            {
                ["Tarih"] = DateTime.Now, ["Header"] = "Web App · Kantardan İrsaliye Oluştur",
                ["Details"] = $"Web App · Tartım ID: {reference.Id} · İrsaliye ID: {dispatchId} · No: {request.Document.Number} · Tür: {request.Document.Type}",
                ["KullaniciId"] = user.Id, ["KullaniciAdiSoyadi"] = actor,
                ["SirketKodu"] = menu.SirketNo, ["ModuleNo"] = 19,
                ["ProgramNo"] = 3, ["KayitId"] = reference.Id,
                ["Ekleme"] = false, ["Degistirme"] = true, ["Silme"] = false
            }, settings.CommandTimeoutSeconds, ct);
    }

    private async Task ValidateCustomerRisk(
        SqlConnection c, SqlTransaction t, InvoiceEditInput input,
        decimal total, Dictionary<string, object?> customer,
        Dictionary<string, object?>? old, CancellationToken ct)
    {
        // Risk is checked only for sales types whose customer behavior value is not 0.
        int behavior = (int)N(customer, "RiskDavranim");
        if (!InvoiceDocumentTypes.Sales(input.Type) || behavior == 0) return;
        List<Dictionary<string, object?>> balanceRows =
            await CustomerFinancialReader.Exposure(
                c, t, menu.SirketNo, input.CustomerId,
                false,
                settings.CommandTimeoutSeconds, ct);
        Dictionary<string, object?> balance = balanceRows.Single();
        // The old total counts only when the stored document belonged to the same customer. For
        // example, editing that customer's invoice from 1000 to 1200 passes previous 1000 and
        // total 1200 to Excess, while a change of customer passes 0.
        decimal previous = old is not null && (int)N(old, "CariId") ==
            input.CustomerId ? N(old, "GenelToplam") : 0M;
        decimal excess = InvoiceRiskRules.Excess(
            N(customer, "Risklimit"), N(balance, "OpenAccount"),
            N(balance, "Checks"), N(balance, "Notes"),
            N(balance, "Dispatches"), previous, total);
        try
        {
            InvoiceRiskRules.Validate(
                input.Type, behavior, excess, input.RiskLimitConfirmed);
        }
        catch (CardRuleException risk)
        {
            // Rethrows with the customer's code and name appended, keeping the original Status and
            // Warnings.
            throw new CardRuleException(risk.Message + " Cari: " +
                BusinessAuditText.RecordName(S(customer, "Kodu"), S(customer, "Adi")),
                risk.Status, risk.Warnings);
        }
    }
}
