/*
 * Builds report snapshots for lot labels, material cards, material lists and classic stock menus,
 * and computes scope keys that let a later print step detect changed data. LotPrint reads one lot
 * card into a single-row table, and RecordLotPrint then re-reads that card in its own transaction,
 * compares it with the saved preview row and, only if nothing changed, flags the lot as printed
 * and logs it. Material prints split on MaterialStock: when it is set they go through
 * ClassicMaterialsAccess and ClassicMaterials, otherwise MaterialIds validates the ids and
 * SqlMaterialReportReader loads the rows. MaterialScopeKey and OrderPrintScope reduce the inputs,
 * access and current data to one string so that a differing key reveals a change between preview
 * and print.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ReportSnapshotReader
{
    /// <summary>
    /// Accepts only a single lot id with Type 1 or 2 and every other selection (customer,
    /// materials, cash, projects, departments) empty; anything else is rejected before the database
    /// is touched.
    /// </summary>
    private async Task<ReportDataSnapshot> LotPrint(ReportPrintFilter input, CustomerAccess access, CancellationToken ct)
    {
        LotSourceRules.Verify();
        if (input.Type is not (1 or 2) || input.DocumentId <= 0 || input.CustomerId != 0 ||
            input.MaterialIds is { Length: > 0 } || input.CashIds is { Length: > 0 } ||
            input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 })
        {
            throw new ArgumentException("Lot etiketi için tek lot seçin.");
        }

        await using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // RepeatableRead keeps the card row read below from changing while the balance and schema
        // queries run in the same transaction.
        await using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead, ct);
        var store = new LotStore(connection, transaction, db.SirketNo, settings.CommandTimeoutSeconds, access);
        var row = await store.Card(input.DocumentId, ct);
        // A card whose TURU differs from the requested type surfaces as an access denial rather
        // than a mismatch, so a lot can't be printed under the other lot kind.
        if (LotStore.I(row, "TURU") != input.Type) { throw new ErpAccessDeniedException(); }
        var schema = await store.Schema("TBL_DEPO_LOTURUNYERI", ct);
        var columns = new List<ReportDataColumn>();
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        // SQL Server type ids 34, 165 and 173 (image, varbinary, binary) are left out; the switch
        // maps the remaining ids to report types, with bigint (127) reported as decimal and any
        // unlisted id falling back to string.
        foreach (var field in schema.Where(field => LotStore.I(field, "system_type_id") is not (34 or 165 or 173)))
        {
            var key = LotStore.S(field, "name");
            var type = LotStore.I(field, "system_type_id") switch
            {
                40 or 42 or 58 or 61 => "date",
                104 => "boolean",
                48 or 52 or 56 => "int",
                59 or 60 or 62 or 106 or 108 or 127 => "decimal",
                _ => "string"
            };
            columns.Add(new ReportDataColumn(key, type));
            // A schema column absent from the card row becomes a null value rather than an error.
            values[key] = row.GetValueOrDefault(key);
        }
        // The balance is the signed sum of ANAMIKTAR*TUR over the lot's movements, for example
        // rows (10, 1) and (4, -1) give 6; ISNULL turns a lot with no movements into 0, and an
        // aggregate always yields one row, so Single holds.
        var balance = (await store.Rows(
            "SELECT ISNULL(SUM(ANAMIKTAR*TUR),0) balance FROM dbo.TBL_DEPO_LOTHAREKET WITH(HOLDLOCK) WHERE LOTURUNYERIID=@id",
            ct, ("@id", input.DocumentId))).Single();
        columns.Add(new ReportDataColumn("Bakiye", "decimal"));
        values["Bakiye"] = LotStore.N(balance, "balance");
        columns.Add(new ReportDataColumn("TurAdi", "string"));
        values["TurAdi"] = input.Type == 1 ? "Üretim Mamül Y.Mamül Lotu" : "Hammedde lotu";
        return new ReportDataSnapshot("LotReport", "TabloLotYazdirma", "XtraReportLotYazdir", [
            new ReportDataTable("TabloLotYazdirma", columns, [values])
        ]);
    }

    /// <summary>
    /// Runs under Serializable so the comparison, the BARKODBASIM write and the business log entry
    /// either all commit together or not at all.
    /// </summary>
    internal async Task RecordLotPrint(ReportPrintFilter input, ReportDataSnapshot snapshot, CancellationToken ct)
    {
        var access = await Demand(input, ct);
        LotSourceRules.Verify();
        await using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        var store = new LotStore(connection, transaction, db.SirketNo, settings.CommandTimeoutSeconds, access);
        var item = await store.Card(input.DocumentId, ct);
        // Expects exactly one table with exactly one row, the shape LotPrint returns; any other
        // snapshot throws here.
        var saved = snapshot.Tables.Single().Rows.Single();
        // Bakiye and TurAdi are computed rather than card columns, and BARKODBASIM is the flag
        // this method sets, so comparing it would make every repeat print fail; every other saved
        // field must still equal the card's current value, both sides normalized through
        // RecordAuditHtml.Value, or the print is refused with 409 and the user must preview again.
        foreach (var field in saved.Where(item => item.Key is not ("Bakiye" or "TurAdi" or "BARKODBASIM")))
        {
            if (RecordAuditHtml.Value(item.GetValueOrDefault(field.Key)) != RecordAuditHtml.Value(field.Value))
            {
                throw new CardRuleException("Lot etiketi hazırlanırken kart değişti. Yeniden önizleyin.", 409);
            }
        }
        await store.Write("TBL_DEPO_LOTURUNYERI", input.DocumentId, new Dictionary<string, object?>
        {
            ["BARKODBASIM"] = 1
        }, ct);
        await ErpBusinessLog.Write(connection, transaction, settings.CommandTimeoutSeconds, db.SirketNo,
            db.AktifKullanici.Id, db.AktifKullanici.DisplayName, 19, 0, input.DocumentId,
            "Lot etiketi yazdırma için hazırlandı", false, ct);
        LotSourceRules.Verify();
        // Committing last means a failure in the log write leaves BARKODBASIM unchanged.
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Type 1 means one card given by DocumentId with no id list; Type 100 means a list of 1 to
    /// 1000 positive ids with DocumentId 0; every other type throws.
    /// </summary>
    private static int[] MaterialIds(ReportPrintFilter input)
    {
        if (input.Type == 1)
        {
            if (input.DocumentId <= 0 || input.MaterialIds is { Length: > 0 }) { throw new ArgumentException("Etiket için tek bir malzeme kartı seçin."); }
            return [input.DocumentId];
        }
        if (input.Type != 100 || input.DocumentId != 0 || input.MaterialIds is not { Length: > 0 } ||
            input.MaterialIds.Length > 1000 || input.MaterialIds.Any(id => id <= 0))
        {
            throw new ArgumentException("Liste raporu için en fazla 1.000 malzeme kartı seçin.");
        }
        // Duplicates are dropped while the first-seen order is kept, so [5, 5, 7] becomes [5, 7].
        return input.MaterialIds.Distinct().ToArray();
    }

    /// <summary>
    /// With a classic stock filter the key versions the full classic snapshot, so any change to the
    /// returned rows changes the key; otherwise it fingerprints the ids and access scope.
    /// </summary>
    private async Task<string> MaterialScopeKey(ReportPrintFilter input, CustomerAccess access, CancellationToken ct)
    {
        if (input.MaterialStock is not null)
        {
            return AccountingVoucherStore.Version(new
            {
                company = db.SirketNo,
                companyId = db.AktifSirket.Id,
                user = db.AktifKullanici.Id,
                type = input.Type,
                retailProgram = input.RetailLabelProgram,
                stock = input.MaterialStock,
                rows = input.MaterialReportRows,
                version = input.MaterialReportVersion,
                snapshot = await ClassicMaterials(input, ct)
            });
        }
        await using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var ids = MaterialIds(input);
        await new SqlMaterialReportReader(settings, db.SirketNo).Cards(connection, access, ids, ct);
        // Ids, codes and departments are sorted before joining, so [7, 5] and [5, 7] both give
        // "5,7" and the key does not depend on selection order.
        return MaterialCardRules.Fingerprint(new Dictionary<string, string>
        {
            ["retailProgram"] = input.RetailLabelProgram,
            ["company"] = db.SirketNo,
            ["companyId"] = db.AktifSirket.Id.ToString(),
            ["user"] = db.AktifKullanici.Id.ToString(),
            ["ids"] = string.Join(',', ids.OrderBy(id => id)),
            ["codes"] = string.Join('|', access.Codes.OrderBy(code => code)),
            ["departments"] = string.Join('|', access.Departments.OrderBy(code => code)),
            ["unrestricted"] = access.Unrestricted.ToString()
        });
    }

    /// <summary>
    /// A classic stock filter takes the ClassicMaterials path; otherwise the catalog sources are
    /// verified both before and after the card read.
    /// </summary>
    private async Task<ReportDataSnapshot> Materials(ReportPrintFilter input, CustomerAccess access, CancellationToken ct)
    {
        if (input.MaterialStock is not null) { return await ClassicMaterials(input, ct); }
        var ids = MaterialIds(input);
        var mode = ReportDataCatalog.Mode(input.Module, input.Type);
        catalog.VerifyMaterialSources();
        await using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var system = db.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var company = await SqlRowReader.Read(system, null,
            "SELECT SirketKodu,DovizTuru,SatisFiyatListesiTipi FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", db.AktifSirket.Id));
        var reader = new SqlMaterialReportReader(settings, db.SirketNo);
        // The local server time is passed as the report's reference time.
        var rows = await reader.Read(connection, access, ids, company.Single(), DateTime.Now, ct);
        catalog.VerifyMaterialSources();
        return new ReportDataSnapshot(mode.DataSet, mode.Member, mode.ReportClass,
            [catalog.Table(mode.DataSet, mode.Member, rows)]);
    }

    /// <summary>
    /// Requires module 1, Type 2, 3 or 100, a stock filter, DocumentId 0 and MaterialIds null (an
    /// empty array is also refused), plus at most 10000 selected row ids, each non-null and at most
    /// 100 characters.
    /// </summary>
    private async Task<CustomerAccess> ClassicMaterialsAccess(ReportPrintFilter input, CancellationToken ct)
    {
        if (input.Type is not (2 or 3 or 100) || input.Module != 1 || input.MaterialStock is null ||
            input.DocumentId != 0 || input.MaterialIds is not null ||
            input.MaterialReportRows?.Length > 10000 || input.MaterialReportRows?.Any(s => s is null || s.Length > 100) == true)
        { throw new ArgumentException("Malzeme menü raporu kapsamı geçersiz."); }
        input.MaterialStock.Validate();
        // With no injected configuration an empty one is built, so StockStatusService still gets a
        // non-null instance.
        var configuration = this.configuration ?? new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build();
        var access = new StockStatusService(db, identities, settings, configuration,
            new StockStatusStore(db, settings));
        // Type 100 is checked against program 1-3-1, Type 2 against 1-3-2 and Type 3 against
        // 1-3-3; the same mapping picks the menu mode in ClassicMaterials.
        var authorized = await access.Access(ct, input.Type == 100 ? "1-3-1" : input.Type == 2 ? "1-3-2" : "1-3-3");
        // Unrestricted users, or a filter with no department list, skip the department check;
        // otherwise every requested department must be in the granted set.
        if (input.MaterialStock.Departments is not null && !authorized.Item1.Unrestricted &&
            input.MaterialStock.Departments.Any(d => !authorized.Item1.Departments.Contains(d)))
        {
            throw new ErpAccessDeniedException();
        }
        return authorized.Item1;
    }

    /// <summary>
    /// Rebuilds the whole report and recomputes its version from those rows, the access scope and
    /// the hide flag; a version different from the client's means data or rights changed since
    /// preview, and the print fails with 409.
    /// </summary>
    private async Task<ReportDataSnapshot> ClassicMaterials(ReportPrintFilter input, CancellationToken ct)
    {
        var access = await ClassicMaterialsAccess(input, ct);
        await using var system = db.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var user = await SqlRowReader.Read(system, null,
            "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", db.AktifKullanici.Id));
        if (user.Count != 1) { throw new ErpAccessDeniedException(); }
        // Price and amount fields are hidden only for non-admin users whose
        // DigerYetkiFiyatTutarsalAlanlarKapali is true; a null or false value leaves them visible.
        var hide = !db.AktifKullanici.Admin && user[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is true;
        var mode = MaterialStockMenus.Mode(input.Type == 100 ? "1-3-1" : input.Type == 2 ? "1-3-2" : "1-3-3");
        var actual = await db.FiiliGercekBelgeYapisiAsync(ct);
        var complete = await new MaterialClassicMenuStore(db, settings)
            .Report(mode, input.MaterialStock, access, actual, hide, ct);
        if (input.MaterialReportVersion != MaterialStockMenuService.ReportVersion(
            mode.Code, input.MaterialStock, complete, db.SirketNo, db.AktifKullanici.Id, access, hide, actual))
        { throw new CardRuleException("Rapor verileri veya yetki kapsamı değişti. Raporu yeniden hazırlayın.", 409); }
        if (input.MaterialReportRows is not null)
        {
            // Rows are matched by their id as a string with ordinal comparison; selected ids not
            // present in the report are ignored.
            var selected = input.MaterialReportRows.ToHashSet(StringComparer.Ordinal);
            complete = complete.Where(r => selected.Contains(Convert.ToString(r["id"])!)).ToList();
        }
        var fields = input.Type == 100 ? MaterialClassicFields.MalzemeKart :
            input.Type == 3 ? MaterialClassicFields.DataTableStokDurumuRaporKategori : MaterialClassicFields.DataTableStokDurumuRapor;
        // Only the columns listed for the chosen layout are kept: the material card fields for
        // Type 100, the category layout for Type 3, and the stock status layout otherwise.
        var rows = complete.Select(row => row.Where(p => fields.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value)).ToList();
        var runtime = ReportDataCatalog.Mode(1, input.Type);
        return new ReportDataSnapshot(runtime.DataSet, runtime.Member, runtime.ReportClass,
            [catalog.Table(runtime.DataSet, runtime.Member, rows)]);
    }

    private static bool OperationalWorkOrderMode(ReportPrintFilter input) =>
        input.ProductionKind == "operational-work-orders";

    private async Task<ReportDataSnapshot> OperationalWorkOrderPrint(ReportPrintFilter input, CancellationToken ct)
    {
        // Beyond the shared rule check, only module 9, Type 11 or 12, a positive DocumentId, no
        // other selections and Visibility "all" are allowed.
        ReportPrintRules.Validate(input);
        if (input.Module != 9 || input.Type is not (11 or 12) || input.DocumentId <= 0 ||
            input.CustomerId != 0 || input.CashIds is { Length: > 0 } ||
            input.MaterialIds is { Length: > 0 } || input.Departments is { Length: > 0 } ||
            input.ProjectIds is { Length: > 0 } || input.Visibility != "all")
        { throw new ArgumentException("Operasyonel iş emri baskı filtreleri geçersiz."); }
        var production = productions ?? throw new InvalidOperationException("Üretim servisi bulunamadı.");
        // Runs under program 5-2-15 with read rights; Type 12 passes true to Print and Type 11
        // passes false.
        return (ReportDataSnapshot)await production.WithProgram("5-2-15", "Oku", async (connection, context, timeout) =>
            await new TreeWorkOrderStore(connection, context, timeout).Print(input.DocumentId, input.Type == 12, ct), ct);
    }

    /// <summary>
    /// Type 2 maps to sales and every other type to purchases.
    /// </summary>
    private string OrderKind(ReportPrintFilter input) => input.Type == 2 ? "sales" : "purchases";

    private Task<OrderPrintState> OrderPrintAccess(ReportPrintFilter input, CancellationToken ct)
    {
        var orders = this.orders ?? throw new InvalidOperationException("Sipariş servisi bulunamadı.");
        return orders.PrintState(OrderKind(input), input.DocumentId, ct);
    }

    private void VerifyOrderPrint()
    {
        new MaterialRelatedSourceRules(System.IO.Path.Combine(AppContext.BaseDirectory, "Configuration"))
            .Verify("order-reports.json", 5,
                "ERP sipariş baskı kaynağı değişmiş veya doğrulanamıyor. Eşleme ve testler uyarlanmadan çıktı üretilemez.");
    }

    private async Task<string> OrderPrintScope(ReportPrintFilter input, CancellationToken ct)
    {
        await using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead, ct);
        var orders = this.orders ?? throw new InvalidOperationException("Sipariş servisi bulunamadı.");
        var graph = await orders.PrintRecord(connection, transaction, OrderKind(input),
            input.DocumentId, ct, true);
        // The key is the uppercase hex SHA-256 of the JSON of company, user, order header, lines
        // and PendingOnly, so any change to those values yields a different key.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { company = db.SirketNo, user = db.AktifKullanici.Id, header = graph.Header, lines = graph.Lines, pendingOnly = input.PendingOnly })));
    }
}
