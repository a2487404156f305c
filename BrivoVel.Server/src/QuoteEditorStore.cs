/*
 * Serves the quote editor against one SQL connection: it checks access to a quote header, prices
 * and looks up materials, serves attachments, recalculates draft lines for editor commands, and
 * searches, reads and saves line templates. Every method reads the shared connection, timeout,
 * user and company context and quote mode set in the constructor. Methods that read several rows
 * open a transaction on that connection and commit only after every check has passed. Leaving the
 * method by an exception disposes the uncommitted transaction, which rolls it back. Row values
 * come back as dictionaries keyed by column name and are read through the S and N helpers.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BrivoVel.Application;
using System.Threading;
using System.Threading.Tasks;

namespace BrivoVel.Server;

sealed partial class QuoteEditorStore(SqlConnection connection, int timeout, QuoteContractContext context, QuoteMode mode)
{
    /// <summary>
    /// Each constructor argument is stored twice: db and connection hold the same connection,
    /// context and actor the same context, and mode and definition the same mode.
    /// </summary>
    SqlConnection db = connection, connection = connection; int timeout = timeout; QuoteContractContext context = context, actor = context; QuoteMode mode = mode, definition = mode;
    /// <summary>
    /// Reads a column as an invariant-culture string. A missing key or a null value gives an empty
    /// string.
    /// </summary>
    static string S(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Reads a column as a decimal. A missing key, null or DBNull gives 0. Text that is not a
    /// number makes Convert.ToDecimal throw.
    /// </summary>
    static decimal N(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is null or DBNull ? 0 : Convert.ToDecimal(r[k], System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A stored currency is rejected when its type id or its exchange rate is zero or negative.
    /// </summary>
    static bool InvalidStoredCurrency(IReadOnlyDictionary<string, object?> r) => N(r, "DovizTuru") <= 0 || N(r, "DovizKuru") <= 0;
    /// <summary>
    /// Headers add one rule: currency type 1 must have a rate of exactly 1. So type 1 with rate
    /// 1.05 is invalid on a header but valid on a line.
    /// </summary>
    static bool InvalidStoredHeaderCurrency(IReadOnlyDictionary<string, object?> r) => InvalidStoredCurrency(r) ||
        (N(r, "DovizTuru") == 1 && N(r, "DovizKuru") != 1);
    static InvoiceCurrency ReadableCurrency(IReadOnlyDictionary<string, object?> r, bool header = false)
    {
        // Repairs bad stored values for display instead of rejecting them. The id is clamped to at
        // least 1, a header with id 1 always gets rate 1, and any non-positive rate becomes 1.
        // Example: type 0 with rate 0 gives (1, 1), and type 2 with rate -3 gives (2, 1).
        var id = Math.Max(1, (int)N(r, "DovizTuru"));
        return new(id, header && id == 1 ? 1 : N(r, "DovizKuru") > 0 ? N(r, "DovizKuru") : 1);
    }
    /// <summary>
    /// Admins always see prices. For other users, prices are hidden only when the option holds the
    /// boolean true, so a value of "true" as text does not hide them.
    /// </summary>
    internal bool PricesVisible => context.Admin || context.UserOptions.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true;

    /// <summary>
    /// Succeeds only if exactly one header matches: the id, the mode's type, the access scope
    /// fragment, and, when the company shows users only their own records, a creator equal to the
    /// user or no creator. The serialized access lists are passed as parameters alongside the scope
    /// fragment.
    /// </summary>
    internal async Task DemandPriceHeader(int id, CancellationToken ct)
    {
        await using var tx = await db.BeginTransactionAsync(ct);
        var t = (SqlTransaction)tx;
        var scope = await new SqlFinancialReportScope(db, t, context.Access, timeout).Where("Teklifler", "h", ct);
        var own = !context.Admin && context.CompanyOptions.GetValueOrDefault("TeklifHerKullaniciKendiKaydiniGorsun") is true;
        if ((await Rows(t, "SELECT h.TeklifId FROM dbo.Teklifler h WHERE h.TeklifId=@id AND h.Turu=@type AND " +
            $"({scope}) AND (@own=0 OR h.EkleyenKullaniciId=@user OR h.EkleyenKullaniciId IS NULL)", ct,
            ("@id", id), ("@type", mode.Type), ("@own", own), ("@user", context.UserId),
            ("@codes", JsonSerializer.Serialize(context.Access.Codes)), ("@departments", JsonSerializer.Serialize(context.Access.Departments)),
            ("@types", JsonSerializer.Serialize(context.Access.HiddenTypes)))).Count != 1)
            throw new ErpAccessDeniedException();
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Reads a line price for the TeklifDetaylari table. It passes 8 for the sales kind and 1 for
    /// any other kind.
    /// </summary>
    internal Task<object?> DocumentLinePrice(DocumentLinePriceInput input, ErpDatabaseSettings settings, CancellationToken ct) =>
        DocumentLinePrices.Read(db, context.Company, context.Access, context.CompanyOptions, settings, input, "TeklifDetaylari",
            mode.Kind == "sales" ? 8 : 1, ErpPricePurpose.Quote, ct);

    internal Task<object?> RapidMaterials(string search, string category, string subcategory, string warehouse, CancellationToken ct) =>
        SqlRapidMaterialReader.Read(db, context.Company, context.Access, timeout, search, category, subcategory, warehouse, ct);

    /// <summary>
    /// Document rows keep their stored ids. Header slots EkBelge1 to EkBelge10 are listed only when
    /// they hold a non-empty byte array, under negative ids. Example: a filled EkBelge3 gives Id -3
    /// and the name "Ek Belge 3". A null graph gives an empty list.
    /// </summary>
    static object[] AttachmentList(QuoteEditorGraph? graph)
    {
        if (graph is null) return [];
        var items = new List<object>(graph.Documents.Select(d => new { Id = (int)N(d, "Id"), Name = S(d, "DosyaAdi"), Key = S(d, "Aciklama") }));
        for (var n = 1; n <= 10; n++) if (graph.Header.GetValueOrDefault("EkBelge" + n) is byte[] { Length: > 0 })
            items.Add(new { Id = -n, Name = "Ek Belge " + n, Key = string.Empty });
        return [.. items];
    }

    internal async Task<(byte[] Data, string Name)> Attachment(int id, int attachment, CancellationToken ct)
    {
        await using var tx = await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)tx;
        var q = await Graph(id, t, ct);
        // Ids from -1 to -10 read the matching header slot. Any other id is looked up among the
        // document rows by Id.
        var data = attachment >= 0 || attachment < -10 ? q.Documents.SingleOrDefault(d => N(d, "Id") == attachment)?.GetValueOrDefault("Belge") as byte[]
            : q.Header.GetValueOrDefault("EkBelge" + -attachment) as byte[];
        // Negative ids are named "Ek Belge n". Other ids take the document's DosyaAdi, and an
        // empty string is used if no row matches. Path.GetFileName later strips any directory part
        // from the name.
        var name = attachment < 0 ? "Ek Belge " + -attachment
            : S(q.Documents.SingleOrDefault(d => N(d, "Id") == attachment) ?? new(), "DosyaAdi");
        // An unknown id and an empty slot both come back as access denied.
        if (data is null) throw new ErpAccessDeniedException();
        await tx.CommitAsync(ct);
        return (data, Path.GetFileName(name));
    }

    internal async Task<object> Command(QuoteEditorCommand command, CancellationToken ct)
    {
        var input = command.Draft;
        QuoteEditorRules.Validate(input, false);
        // The draft must belong to this store's scope and quote kind before any action runs.
        if (input.Scope != Scope || input.Kind != mode.Kind) throw new ErpAccessDeniedException();
        if (command.Action is "prices" or "conditions" or "vat")
        {
            if (!command.Confirmed) throw new ArgumentException("Toplu güncelleme onayı gereklidir.");
            // The customer card is loaded only for a positive customer id. Otherwise conditions
            // and prices are read with no customer.
            var customer = input.CustomerId > 0 ? await Cards.Reference(true, input.CustomerId, null, false, ct) : null;
            var rows = new List<QuoteEditorLine>();
            foreach (var row in input.Lines)
            {
                var l = row.Value;
                var material = await Cards.Reference(false, l.MaterialId, null, false, ct);
                var next = l;
                if (command.Action == "vat")
                    next = next with { Vat = N(material, mode.Type == 2 ? "Kdv" : "AlisKdv") };
                else
                {
                    var result = await new ErpOrderConditions(db, context.Company, timeout).ReadResult(mode.Kind, input.Date, material, customer, ct);
                    // "conditions" replaces all discount slots. "prices" keeps the line's own
                    // discount wherever the new one is zero. Example: new [0, 5] and old [10, 2]
                    // give [10, 5]. The line's discount array must be at least as long as the new
                    // one.
                    var discounts = command.Action == "conditions" ? result.Discounts : result.Discounts.Select((d, i) => d > 0 ? d : l.Discounts[i]).ToArray();
                    next = next with { Discounts = discounts };
                    if (command.Action == "prices")
                    {
                        // If the line's unit sequence no longer exists on the material, the
                        // request fails with 409.
                        var unit = InvoiceUnits.Read(material).SingleOrDefault(u => u.Sequence == l.UnitSequence) ??
                            throw new CardRuleException("Malzeme birimi değişti; yeniden seçin.", 409);
                        var quote = await new ErpPricingService(db, context.Company, timeout)
                            .Quote(material, customer, context.CompanyOptions, mode.Kind, input.Date, unit.Factor,
                            await ErpPricePrecision.Read(db, "TeklifDetaylari", ct), ct, ErpPricePurpose.Quote, row.VariantId);
                        var vat = N(material, mode.Type == 2 ? "Kdv" : "AlisKdv");
                        // With VAT-inclusive pricing the net price is grossed up: a price of 100
                        // at 20% VAT is stored as 120. The currency id is clamped to at least 1,
                        // and the line is switched to local pricing with ForeignPrice cleared.
                        next = next with { Unit = unit.Name, UnitSequence = unit.Sequence, UnitFactor = unit.Factor,
                            Price = quote.Price * (VatIncluded ? 1 + vat / 100 : 1), Vat = vat,
                            Currency = new(Math.Max(1, quote.CurrencyId), quote.ExchangeRate), PriceMode = "local", ForeignPrice = null };
                    }
                }
                // Stamps each rebuilt line with the material card version it was built from.
                rows.Add(row with { Value = next with { MaterialVersion = CardRecordValues.Version(material) } });
            }
            input = input with { Lines = [.. rows] };
        }
        else
        {
            var draft = new OrderDraft(mode.Kind, [.. input.Lines.Select(l => l.Value with { Quantity = l.Value.Quantity == 0 ? 1 : l.Value.Quantity })], VatIncluded, 1, 0, input.Currency);
            var result = OrderCommandRules.Apply(new(draft, command.Action, command.LineIndex, command.Values, command.TargetPrice,
                command.DiscountSlot, command.TargetVatIncluded, command.Confirmed, input.CustomerId, input.Date),
                d => QuoteEditorRules.Calculate(input with { Currency = d.Currency ?? input.Currency, Lines = [.. d.Lines.Select(l => new QuoteEditorLine(l))] }, d.VatIncluded), true);
            // Result lines are matched to input lines by index, so the rules must return the lines
            // in the same order and number.
            input = input with { Lines = [.. input.Lines.Select((r, i) => r with { Value = result.Lines[i] with { Quantity = r.Value.Quantity } })] };
        }
        return new { draft = input, amounts = QuoteEditorRules.Calculate(input, VatIncluded) };
    }

    internal async Task<object> CommandRead(int material, string action, CancellationToken ct)
    {
        // Only these four sources are accepted. Every source except "stock" also needs visible
        // prices.
        if (action is not ("stock" or "costs" or "sales-prices" or "purchase-prices")) throw new ArgumentException("Teklif komut kaynağı geçersiz.");
        if (action != "stock" && !PricesVisible) throw new ErpAccessDeniedException();
        // The material reference is awaited before the read, and its return value is not used.
        await Cards.Reference(false, material, null, false, ct);
        return await new OrderCommandReadStore(db, context.Company, context.Access, timeout).Read(action, material, ct);
    }

    internal async Task<object> Templates(string search, CancellationToken ct)
    {
        // Searches longer than 100 characters are rejected before any query runs.
        if (search.Length > 100) throw new ArgumentException("Şablon araması çok uzun.");
        await using var tx = await db.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var t = (SqlTransaction)tx;
        var scope = await new SqlFinancialReportScope(db, t, context.Access, timeout).Where("TeklifSablonDetaylari", "h", ct);
        // TOP(101) fetches one row past the page so More can report that results were cut off.
        // Grouping by number and name gives one row per template. An empty search matches every
        // name, and any other search is a substring match.
        var rows = await Rows(t, "SELECT TOP(101) h.TeklifSablonNo id,h.TeklifSablonAdi code,h.TeklifSablonAdi name FROM dbo.TeklifSablonDetaylari h " +
            "WHERE (" + scope + ") AND (@search='' OR CHARINDEX(@search,ISNULL(h.TeklifSablonAdi,''))>0) " +
            "GROUP BY h.TeklifSablonNo,h.TeklifSablonAdi ORDER BY h.TeklifSablonAdi", ct, ("@search", search),
            ("@codes", JsonSerializer.Serialize(context.Access.Codes)),
            ("@departments", JsonSerializer.Serialize(context.Access.Departments)),
            ("@types", JsonSerializer.Serialize(context.Access.HiddenTypes)));
        await tx.CommitAsync(ct);
        return new { Items = rows, More = rows.Count > 100, Count = rows.Count };
    }

    internal async Task<object> TemplateLines(int id, CancellationToken ct)
    {
        // Runs without a transaction and filters on company and template number. An unknown
        // template is reported as access denied.
        var rows = await Rows(null, "SELECT * FROM dbo.TeklifSablonDetaylari WHERE SirketKodu=@company AND TeklifSablonNo=@id ORDER BY ID", ct, ("@id", id));
        if (rows.Count == 0) throw new ErpAccessDeniedException();
        foreach (var r in rows)
        {
            // Every row must be inside the user's department scope and must reference a material
            // the user can open. A single failing row rejects the whole template.
            if (!MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes, context.Access.Departments, "", S(r, "BolumKodu"))) throw new ErpAccessDeniedException();
            await Cards.Reference(false, (int)N(r, "MalzemeId"), null, false, ct);
        }
        return new { rows = rows.Select(PriceContractStore.Exact) };
    }

    internal async Task<object> SaveTemplate(QuoteTemplateInput request, CancellationToken ct, Func<Task>? reauthorize = null)
    {
        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 100) throw new ArgumentException("Şablon adı girin (en fazla 100 karakter).");
        QuoteEditorRules.Validate(request.Draft, false);
        if (request.Draft.Kind != mode.Kind || request.Draft.Scope != Scope) throw new ErpAccessDeniedException();
        await using var tx = await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)tx;
        // When editing a saved quote, the draft's own id is the source; otherwise the quote it was
        // copied from is. The version checked next follows the same choice.
        var copyId = request.Draft.Id > 0 ? request.Draft.Id : request.Draft.CopyFromId;
        var parent = copyId > 0 ? await Graph(copyId, t, ct) : null;
        if (parent is not null && parent.Version != (request.Draft.Id > 0 ? request.Draft.Version : request.Draft.CopyVersion))
            throw new CardRuleException("Teklif değişti. Şablon kaydı için yeniden açın.", 409);
        // The department must be one the user may access and must exist for the company.
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(request.Draft.Department)) throw new ErpAccessDeniedException();
        if ((await Rows(t, "SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@department", ct, ("@department", request.Draft.Department))).Count != 1)
            throw new ErpAccessDeniedException();
        // Each copied line must point to a line of the source quote that has the same material.
        if (request.Draft.CopyFromId > 0 && request.Draft.Lines.Any(r => r.CopyLineId > 0 && !parent!.Lines.Any(p => N(p, "ID") == r.CopyLineId && N(p, "MalzemeId") == r.Value.MaterialId)))
            throw new ErpAccessDeniedException();
        var details = await Lines(null!, parent!, request.Draft, t, ct);
        // Under the serializable transaction, UPDLOCK and HOLDLOCK keep the name check and the
        // next number reserved until commit, so concurrent saves with the same name or number
        // wait.
        if ((await Rows(t, "SELECT TOP(1) ID FROM dbo.TeklifSablonDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND TeklifSablonAdi=@name", ct, ("@name", request.Name))).Count > 0)
            throw new CardRuleException("Bu isimli kayıtlı bir teklif şablonu var.", 409);
        if (details.Count == 0) throw new CardRuleException("Boş taslağın satır şablonu oluşturulamıyor.");
        // The number is MAX + 1, so an empty table starts at 1.
        var next = 1 + (int)N((await Rows(t, "SELECT ISNULL(MAX(TeklifSablonNo),0) lastNo FROM dbo.TeklifSablonDetaylari WITH(UPDLOCK,HOLDLOCK)", ct)).Single(), "lastNo");
        var fields = (await SqlRecordSchema.Read(db, t, "TeklifSablonDetaylari", timeout, ct)).Select(r => S(r, "name")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var row in details)
        {
            // Only columns that exist in the table schema are copied, and ID is left out. Every
            // row gets the same template number and name.
            var values = row.Where(p => fields.Contains(p.Key) && p.Key != "ID").ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            values["TeklifSablonNo"] = next; values["TeklifSablonAdi"] = request.Name;
            await Write(t, "TeklifSablonDetaylari", "ID", 0, values, ct);
        }
        await ErpBusinessLog.Write(db, t, timeout, context.Company, context.UserId, context.UserName, 3, 3, 0, "Teklif şablonu kaydetti · " + request.Name, false, ct);
        // The optional reauthorization runs after the log write but before commit. If it throws,
        // nothing is committed.
        if (reauthorize is not null) await reauthorize();
        await tx.CommitAsync(ct); return new { id = next };
    }
}
