/*
 * Serves invoice editing against the ERP: pricing document lines, collecting linked accounting
 * vouchers for printing, listing fixed-asset materials, and turning a received e-invoice into a
 * fixed-asset purchase draft. Each entry point authorizes first, then opens a company connection
 * from the session. Reads go through Rows with SQL parameters, and queries on company tables
 * filter by session.SirketNo. DocumentLinePrice maps dispatch types onto line types before
 * delegating to DocumentLinePrices.Read. PrepareAssetIncoming starts from the empty purchase
 * document that Open returns and fills it from the parsed UBL, with CheckAssetCustomer matching
 * the supplier to the chosen customer.
 */
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    private const string CancellationPostingTag = " · Web App CancellationPosting:v1:";
    private const string PartialDispatchProgram = "2-2-15";
    private const string SettlementHeaderFields = "Pesin,PesinKasaId,KasaHareketId,PesinKart,PesinFirmaKKartId,PesinKartHarcamaId,PesinVisaPos,PesinPosId,PesinPosFisId";
    /// <summary>
    /// Returns line prices for a document being edited. In dispatch mode, access comes from
    /// DispatchAuthorize ("edit" for an existing document, "add" for a new one) and the type must
    /// be one DispatchTypes allows. Otherwise access comes from identity.CustomersAsync for the
    /// kind's program. The company row is read from the system database because
    /// DocumentLinePrices.Read takes it alongside the ERP connection.
    /// </summary>
    internal async Task<object> DocumentLinePrice(DocumentLinePriceInput input, bool dispatch, CancellationToken ct)
    {
        if (Demo) throw new ArgumentException("Örnek ortamda ERP fiyat verisi bulunmuyor.");
        CustomerAccess access; Dictionary<string, object?> company;
        int purpose;
        if (dispatch)
        {
            access = await DispatchAuthorize(input.Kind, input.DocumentId > 0 ? "edit" : "add", ct);
            if (!(await DispatchTypes(input.Kind, ct)).Contains(input.Type)) throw new ErpAccessDeniedException();
        }
        else
        {
            // Reading facts of an existing document needs only the scope check, not edit or add
            // permission or document-list validation.
            if (input.DocumentId > 0 && (input.Action is "facts" or "stock-facts")) await Scope(input.Kind, input.DocumentId, ct);
            else
            {
                await Authorize(input.Kind, input.DocumentId > 0, ct);
                await ValidateDocumentList(input.Kind, input.Type, ct);
                if (input.DocumentId > 0) await Scope(input.Kind, input.DocumentId, ct);
            }
            access = await identity.CustomersAsync(session.AktifKullanici, session.SirketNo, ct, Program(input.Kind));
        }
        using var erp = session.SirketBaglantisiOlustur();
        await erp.OpenAsync(ct);
        // A stock context drawn from dispatch billing is allowed only on a new invoice. Every
        // source dispatch must convert to the requested invoice type and belong to the requested
        // customer, or access is denied.
        if (!dispatch && input.Action == "stock-facts" && input.DispatchBilling is not null)
        {
            if (input.DocumentId != 0) throw new ArgumentException("İrsaliye faturalama stok bağlamı yalnız yeni faturada kullanılabilir.");
            var billing = await ReadDispatchBilling(erp, null, input.DispatchBilling, ct);
            if (billing.Sources.Any(s => DispatchDocumentTypes.InvoiceType((int)N(s.Header, "Turu")) != input.Type || N(s.Header, "CariId") != input.CustomerId))
                throw new ErpAccessDeniedException();
        }
        // For facts on a stored document, the stored Turu must equal input.Type; a missing row is
        // treated the same as a mismatch.
        if (!dispatch && input.DocumentId > 0 && input.Action is "facts" or "stock-facts")
        {
            var header = (await Rows(erp, null, "SELECT Turu FROM dbo.Belgeler WHERE SirketKodu=@company AND BelgeId=@id",
                ct, ("@company", session.SirketNo), ("@id", input.DocumentId))).SingleOrDefault();
            if (header is null || N(header, "Turu") != input.Type) throw new ErpAccessDeniedException();
        }
        // Checks the dispatch record against the caller's customer access before any prices are
        // read for it.
        if (dispatch && input.DocumentId > 0) await DispatchRecord(erp, null, input.Kind, input.DocumentId, access, ct);
        using var system = session.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        company = (await Rows(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", session.AktifSirket.Id))).Single();
        // Dispatch types are mapped to line types: 11 gives 1, 13 gives 3, 16 gives 6, and
        // anything else gives 8. Non-dispatch types pass through unchanged.
        var type = dispatch ? input.Type switch
        {
            11 => 1,
            13 => 3,
            16 => 6,
            _ => 8,
        } : input.Type;
        // Example: dispatch type 16 is priced as line type 6 with the DispatchReturn purpose,
        // while dispatch type 11 uses Normal.
        purpose = dispatch && input.Type is 13 or 16
            ? (int)ErpPricePurpose.DispatchReturn : (int)ErpPricePurpose.Normal;
        return await DocumentLinePrices.Read(erp, session.SirketNo, access, company, settings, input, "BelgeDetaylari", type, (ErpPricePurpose)purpose, ct);
    }
    /// <summary>
    /// Returns the voucher ids linked to 1–100 distinct positive invoice ids; [5, 5] or [0] is
    /// rejected. Each id is scope-checked before the database is opened.
    /// </summary>
    internal async Task<InvoiceAccountingPrintSelection> AccountingPrintSelection(string kind, int[] ids, CancellationToken ct)
    {
        if (ids is null || ids.Length is < 1 or > 100 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
            throw new ArgumentException("Muhasebe fişi baskısı için 1–100 farklı fatura seçin.");
        Program(kind);
        if (Demo) throw new CardRuleException("Örnek ortamda bağlı muhasebe fişi bulunmuyor.", 409);
        foreach (var id in ids) await Scope(kind, id, ct);
        using var erp = session.SirketBaglantisiOlustur();
        await erp.OpenAsync(ct);
        // A serializable transaction with HOLDLOCK keeps the read headers from changing until the
        // commit. If an exception is thrown, the transaction is disposed without committing.
        using var read = erp.BeginTransaction(IsolationLevel.Serializable);
        var vouchers = new List<int>();
        int unposted = 0, missing = 0;
        foreach (var id in ids)
        {
            var header = (await Rows(erp, read,
                "SELECT * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",
                ct, ("@id", id), ("@company", session.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            await ValidateInvoiceSnapshotScope(erp, read, kind, header, ct);
            // Invoices that are not posted, or are posted without a voucher id, are counted rather
            // than failing the whole request. Example: three ids where one is unposted, one has
            // MuhasebeFisId 0 and one has 42 return [42], 1, 1.
            if (!Present(header.GetValueOrDefault("Muhasebelesti"))) { unposted++; continue; }
            var voucher = (int)N(header, "MuhasebeFisId");
            if (voucher <= 0) { missing++; continue; }
            vouchers.Add(voucher);
        }
        // Fails only when no invoice yields a voucher. The message names the missing-voucher case
        // whenever at least one posted invoice lacked its link.
        if (vouchers.Count == 0) throw new CardRuleException(missing > 0
            ? "Fatura muhasebeleşti olarak işaretli; bağlı muhasebe fişi bulunamadı."
            : "Seçili faturalar muhasebeleşmemiş.", 409);
        await read.CommitAsync(ct);
        return new(vouchers.ToArray(), unposted, missing);
    }
    /// <summary>
    /// Checks that the current user may add under the given program. CustomersAsync runs for every
    /// user, admins included, before admins return early. For other users, the first permission row
    /// by Id is taken from the user's group when GroupId is above 0, and from the user's own rows
    /// otherwise; a null GroupId counts as 0.
    /// </summary>
    private async Task AuthorizeProgram(string program, CancellationToken ct)
    {
        await Incoming().Authorize(ct);
        await session.YukleAsync(ct);
        var user = session.AktifKullanici;
        await identity.CustomersAsync(user, session.SirketNo, ct, program);
        if (user.Admin) return;
        using var erp = session.SistemBaglantisiOlustur();
        await erp.OpenAsync(ct);
        var row = (await Rows(erp, null,
            "SELECT TOP(1) Ekle FROM dbo.KullaniciYetkileri WHERE Program=@program " +
            "AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id",
            ct, ("@program", program), ("@group", user.GroupId.GetValueOrDefault()), ("@user", user.Id))).FirstOrDefault();
        if (row?.ContainsKey("Ekle") != true || !Present(row["Ekle"])) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Lists active fixed-asset materials whose code or name contains the search text, returning at
    /// most 101 rows ordered by code. A null search becomes an empty string, which matches every
    /// active row.
    /// </summary>
    internal async Task<object> AssetMaterials(string? search, CancellationToken ct)
    {
        await AuthorizeProgram("12-2-1", ct);
        if (search?.Length > 100) throw new ArgumentException("Arama çok uzun.");
        using var erp = session.SirketBaglantisiOlustur();
        await erp.OpenAsync(ct);
        var rows = await Rows(erp, null,
            "SELECT TOP(101) Id id,Kodu code,Adi name,Brm1,AlisKdv,Kdv FROM dbo.Demirbaslar " +
            "WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 AND (@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,Adi)>0) ORDER BY Kodu",
            ct, ("@company", session.SirketNo), ("@search", search ?? ""));
        return new { materials = rows.Select(r => MaterialView(r, 5)) };
    }
    /// <summary>
    /// Builds a purchase draft from a held incoming e-invoice for fixed assets. Only type 1 with
    /// 1–500 line mappings is accepted. The held row's version must still match and it must not
    /// already be saved, otherwise the request fails with 409.
    /// </summary>
    private async Task<object> PrepareAssetIncoming(IncomingPrepareInput mapping, CancellationToken ct)
    {
        if (mapping.Type != 1 || mapping.Lines is null || mapping.Lines.Length is < 1 or > 500)
            throw new ArgumentException("Demirbaş alımı ve kalem eşleştirmelerini kontrol edin.");
        var service = Incoming();
        await service.Authorize(ct);
        var base_ = await Open("purchases", 0, 1, ct, false, "12-2-1");
        // The base document is turned into a camelCase JSON object so that its header can be
        // overwritten in place below.
        var data = JsonSerializer.SerializeToNode(base_, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })!.AsObject();
        using var erp = session.SirketBaglantisiOlustur();
        await erp.OpenAsync(ct);
        var held = await service.Row(erp, null, mapping.Id, ct);
        if (IncomingInvoiceService.Version(held) != mapping.Version ||
            Present(held.GetValueOrDefault("Kaydedildi"))) throw new CardRuleException("Gelen fatura değişti veya daha önce kaydedildi.", 409);
        var document = IncomingInvoiceUbl.Parse(IncomingInvoiceService.Bytes(held));
        if (document.OtherTaxes != 0) throw new CardRuleException("Demirbaş ÖİV aktarımı henüz desteklenmiyor; stok/hizmet alımını kullanın.", 409);
        if (document.Blockers.Length > 0) throw new CardRuleException(string.Join(" ", document.Blockers), 409);
        // Mappings pair with UBL lines by position, so mapping.Lines[i] describes
        // document.Lines[i]; the counts must be equal.
        if (mapping.Lines.Length != document.Lines.Length) throw new ArgumentException("Tüm demirbaş kalemleri eşleştirilmelidir.");
        var access = await identity.CustomersAsync(session.AktifKullanici, session.SirketNo, ct, "12-2-1");
        var customer = (await Rows(erp, null, "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",
            ct, ("@id", mapping.CustomerId), ("@company", session.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        CheckAssetCustomer(customer, access, document.SupplierTaxId);
        var lines = new List<Dictionary<string, object?>>();
        var materials = new List<object>();
        for (int i = 0; i < mapping.Lines.Length; i++)
        {
            var selected = mapping.Lines[i];
            var material = (await Rows(erp, null,
                "SELECT * FROM dbo.Demirbaslar WHERE Id=@id AND SirketKodu=@company AND ISNULL(Aktif,1)=1",
                ct, ("@id", selected.MaterialId), ("@company", session.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Assets are always booked in their first unit with multiplier 1, and that unit must
            // be defined.
            if (selected.UnitSequence != 1 || string.IsNullOrWhiteSpace(S(material, "Brm1"))) throw new ArgumentException("Demirbaşın tanımlı ana birimini seçin.");
            material["id"] = selected.MaterialId;
            var item = document.Lines[i];
            var line = new Dictionary<string, object?> { ["ID"] = 0, ["MalzemeId"] = selected.MaterialId, ["Brm"] = S(material, "Brm1"),
                ["BrmSira"] = 1, ["BrmCarpani"] = 1m, ["Miktar"] = item.Quantity, ["AnaMiktari"] = item.Quantity,
                ["BrmFiyati"] = decimal.Round(item.Price * document.ExchangeRate, 5, MidpointRounding.AwayFromZero),
                ["KdvOran"] = item.Vat, ["Aciklama"] = item.Description, ["OzelMusteriKodu"] = item.Code };
            // Copies the six discount rates into Isk1 through Isk6.
            for (int d = 0; d < 6; d++) line["Isk" + (d + 1)] = item.Discounts[d];
            await IncomingLineSeed(erp, null, item, line, ct); lines.Add(line); materials.Add(MaterialView(material, 5));
        }
        var header = data["header"]!.AsObject();
        header["No"] = document.Number; header["Tarih"] = document.Date; header["Vade"] = document.Date;
        header["CariId"] = mapping.CustomerId; header["BelgeNo"] = document.Number; header["Ozelkod"] = "EfaturaKayıt"; header["Aciklama"] = "Gelen e-Fatura · " + document.Uuid;
        data["lines"] = JsonSerializer.SerializeToNode(lines); data["materials"] = JsonSerializer.SerializeToNode(materials, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        data["customer"] = JsonSerializer.SerializeToNode(new { id = mapping.CustomerId, code = S(customer, "Kodu"), name = S(customer, "Adi") });
        data["incoming"] = JsonSerializer.SerializeToNode(new IncomingInvoiceReference(mapping.Id, mapping.Version, mapping.Archive, "assets"), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        data["incomingSource"] = JsonSerializer.SerializeToNode(new { currency = document.Currency, exchangeRate = document.ExchangeRate, type = document.Type, profile = document.Profile }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        data["assets"] = true;
        return data;
    }
    /// <summary>
    /// Rejects a customer that is explicitly inactive, a blank sender tax id, or a tax id that
    /// matches neither the trimmed VergiNo nor the trimmed TckNo. An Aktif value that is not a bool
    /// passes. A restricted user must also hold the customer's department and authority codes when
    /// these are set, and the customer type must not be hidden.
    /// </summary>
    private static void CheckAssetCustomer(Dictionary<string, object?> customer, CustomerAccess access, string tax)
    {
        if (customer.GetValueOrDefault("Aktif") is bool active && !active || tax.Length == 0 || (S(customer, "VergiNo").Trim() != tax && S(customer, "TckNo").Trim() != tax))
            throw new CardRuleException("Aktif cari ve gönderen VKN/TCK bilgisi uyuşmalıdır.", 409);
        if (!access.Unrestricted && ((S(customer, "BolumKodu") != "" && !access.Departments.Contains(S(customer, "BolumKodu"))) || (S(customer, "YetkiKodu") != "" && !access.Codes.Contains(S(customer, "YetkiKodu"))) || access.HiddenTypes.Contains((short)N(customer, "Turu")))) throw new ErpAccessDeniedException();
    }
}
