/*
 * Posts invoices, bank slips, customer slips and company-card documents with the same
 * preview-then-confirm exchange used for cash, and can also book an invoice journal inside another
 * caller's transaction. PostDocument builds either one invoice plan or a list of finance plans,
 * flattens their lines for the preview, and hashes them with the document version and the
 * department; the confirm call writes one voucher per plan. PostInvoice rebuilds the company
 * record from a dictionary and posts without committing. DemandPostingDepartment holds the program
 * and department checks that every posting path uses.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;

namespace BrivoVel.Server;

/// <summary>
/// Manual documents must be saved before any journal is posted. The persisted
/// document is the only durable source; request bodies can carry neither an
/// account id nor a voucher payload.
/// </summary>
sealed partial class DocumentAccountingCodeService
{
    internal async Task<object> PostDocument(string kind, int id, FinancePostingSave? input, CancellationToken ct,
        DocumentPostingOrigin? origin = null)
    {
        DocumentAccountingKind type = Kind(kind);
        // Only these four kinds are accepted here; cash and cheques have their own methods.
        if (type is not (DocumentAccountingKind.Invoice or DocumentAccountingKind.Bank or
            DocumentAccountingKind.Customer or DocumentAccountingKind.CompanyCard))
            throw new ArgumentException("Fatura, banka, cari hesap veya firma kredi kartı belgesi seçin.");
        origin?.Validate();
        // An origin may only drive bank posting; with any other kind the request is refused before
        // Access runs.
        if (origin is not null && type != DocumentAccountingKind.Bank) throw new ErpAccessDeniedException();
        var (mode, context) = await Access(type, id, origin is null, ct, useCaseProgram: origin?.Program);
        Sirketler company = await Company(ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            if (origin is not null) await origin.Demand(c, t, id, ct);
            var store = new DocumentAccountingCodeStore(c, t, context, settings.CommandTimeoutSeconds);
            var state = await store.Load(mode, id, company, ct, posting: true);
            // The system database is queried only when the header is hidden and the user is not an
            // admin; a missing user row counts as having no right.
            if (DocumentAccountingCodeStore.Value(state.Header, "GizliBelge") is true && !menu.AktifKullanici!.Admin)
            {
                await using SqlConnection system = menu.SistemBaglantisiOlustur();
                await system.OpenAsync(ct);
                var user = await SqlRowReader.Read(system, null,
                    "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
                    settings.CommandTimeoutSeconds, ct, ("@id", context.UserId));
                if (user.Count != 1 || user[0].GetValueOrDefault("GizliBelgeKullanimi") is not true)
                    throw new ErpAccessDeniedException();
            }
            // An invoice gets a single plan and an empty plan list. Other kinds get no invoice
            // plan and possibly several finance plans, whose lines are joined together for the
            // preview.
            InvoicePostingPlan? invoicePlan = type == DocumentAccountingKind.Invoice ? await store.Posting(state, id, ct) : null;
            IReadOnlyList<FinancePostingPlan> plans = type == DocumentAccountingKind.Invoice
                ? Array.Empty<FinancePostingPlan>() : await store.FinancePosting(type, state, id, ct);
            IReadOnlyList<DocumentAccountingProjection.MuhasebeFisDetayi> lines =
                invoicePlan?.Lines ?? plans.SelectMany(p => p.Lines).ToArray();
            // The posting department comes from the menu, then from the user's default, then falls
            // back to empty. Invoices are instead checked against the department stored on the
            // invoice header, but the hash still uses this menu-derived value.
            string department = menu.BolumNo ?? menu.AktifKullanici!.DefaultDepartmentCode ?? "";
            await DemandPostingDepartment(type != DocumentAccountingKind.Invoice ? department
                : Convert.ToString(DocumentAccountingCodeStore.Value(state.Header, "BolumKodu")) ?? "", ct);
            // Both plan variables go into the hash, so a change to either kind of plan invalidates
            // the preview.
            string version = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                new { state.Version, department, invoicePlan, plans })));
            string scope = store.Scope(mode, id);
            if (input is null)
            {
                await t.CommitAsync(ct);
                return new
                {
                    scope, version, confirmation = $"{context.UserId}:{context.CompanyId}",
                    description = invoicePlan?.Description ?? DocumentAccountingProjection.FinancePostingTitle(type,
                        (short)DocumentAccountingCodeStore.Number(state.Header, "Turu")),
                    lines = lines.Select(l => new
                    {
                        code = state.Snapshot.MuhasebeHesapPlani.Single(a => a.Id == l.HesapId).Kod,
                        debit = l.Borc.ToString(CultureInfo.InvariantCulture), credit = l.Alacak.ToString(CultureInfo.InvariantCulture),
                        currency = l.DovizTuru, currencyAmount = l.DovizTutari.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)
                    }),
                    total = lines.Sum(l => l.Borc).ToString(CultureInfo.InvariantCulture),
                    vouchers = invoicePlan is null ? plans.Count : 1
                };
            }
            if (input.Scope != scope || input.Version != version)
                throw new CardRuleException("Belge, hesap planı, bölüm veya şirket ayarları değişti. Muhasebe önizlemesini yenileyin.", 409);
            var writer = new DocumentPostingWriter(c, t, context, settings.CommandTimeoutSeconds);
            // Finance posting returns one id per plan. The last id is also returned as
            // accountingId for callers that expect a single id.
            int[] ids = invoicePlan is null
                ? await writer.Finance(mode, id, state, plans, department, ct)
                : new[] { await writer.Invoice(id, state, invoicePlan, ct) };
            await t.CommitAsync(ct);
            return new { id, accountingId = ids[^1], accountingIds = ids };
        }
        catch { await Rollback(t); throw; }
    }

    /// <summary>
    /// Posts an invoice inside a transaction the caller owns and never commits it. The company
    /// record is rebuilt from companyValues by reflection. Keys that match property names are
    /// converted to the property type, using the underlying type for nullables. Null and DBNull
    /// values are skipped and leave the default.
    /// </summary>
    internal async Task<int> PostInvoice(SqlConnection c, SqlTransaction t, BankContext context, int id,
        Dictionary<string, object?> companyValues, CancellationToken ct)
    {
        Sirketler company = new();
        foreach (PropertyInfo property in typeof(Sirketler).GetProperties())
            if (companyValues.TryGetValue(property.Name, out object? value) && value is not null && value is not DBNull)
                property.SetValue(company, Convert.ChangeType(value,
                    Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, CultureInfo.InvariantCulture));
        // The rebuilt company must be the context's company, or access is denied.
        if (company.SirketKodu != context.Company) throw new ErpAccessDeniedException();
        // UPDLOCK and HOLDLOCK lock the invoice row until the caller's transaction ends, so its
        // type and state cannot change while the journal is built.
        var rows = await SqlRowReader.Read(c, t,
            "SELECT Turu FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Company));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var store = new DocumentAccountingCodeStore(c, t, context, settings.CommandTimeoutSeconds);
        var state = await store.Load(DocumentAccountingDefinition.Get(DocumentAccountingKind.Invoice, Convert.ToInt32(row["Turu"])),
            id, company, ct, posting: true);
        var plan = await store.Posting(state, id, ct);
        return await new DocumentPostingWriter(c, t, context, settings.CommandTimeoutSeconds).Invoice(id, state, plan, ct);
    }

    /// <summary>
    /// Posting is gated by program 13-2-1, where the user needs both Oku and Ekle. Unless access is
    /// unrestricted, the department must appear in the allowed list, so an empty department fails
    /// for a restricted user unless empty is listed.
    /// </summary>
    private async Task DemandPostingDepartment(string department, CancellationToken ct)
    {
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CustomerPermission(user, "Oku", ct, "13-2-1") ||
            !await identities.CustomerPermission(user, "Ekle", ct, "13-2-1"))
            throw new ErpAccessDeniedException();
        CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, "13-2-1");
        if (!access.Unrestricted && !access.Departments.Contains(department))
            throw new ErpAccessDeniedException();
    }
}
