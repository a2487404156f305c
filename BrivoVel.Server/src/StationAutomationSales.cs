/*
 * Records one automation sale row against a station shift inside a transaction opened on the same
 * connection. Insert first runs DemandReferences, which locks and checks that the shift, customer,
 * material and optional personnel belong to the context company and to the user's access scope. It
 * then writes the IstasyonVardiyaDetay row. If StationAutomationRules.CreatesCredit accepts the
 * sale, Insert builds a credit row and a debit ledger row and passes both to StationCreditWriter,
 * which links them to each other and to the detail. Every command uses the shared connection and
 * timeout and gets the @company parameter through Query.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class StationAutomationSales {
    SqlConnection connection;
    StationAutomationContext context;
    int timeout;
    public StationAutomationSales(SqlConnection connection, StationAutomationContext context, int timeout) {
        this.connection = connection;
        this.context = context;
        this.timeout = timeout;
    }
    SqlCommand Query(string sql, SqlTransaction tx) {
        var command = new SqlCommand(sql, connection, tx) { CommandTimeout = timeout };
        command.Parameters.AddWithValue("@company", context.Company);
        return command;
    }
    Task<int> Write(SqlTransaction tx, string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
        => SqlRecordWriter.Write(connection, tx, table, key, id, values, timeout, ct);
    async Task DemandReferences(int shift, StationAutomationSale sale, SqlTransaction tx, CancellationToken ct) {
        // Every command runs on connection, so a transaction from another connection is rejected
        // before any query. The locks taken here are then held by the same transaction that later
        // writes the rows.
        if (!ReferenceEquals(tx.Connection, connection)) throw new ArgumentException("Otomasyon satırı aynı işlem içinde kaydedilmelidir.");
        // PersonnelId may be null or zero, meaning no personnel, but not negative. Customer and
        // material ids must be positive, and Kind must be a defined enum value.
        if (!Enum.IsDefined(sale.Kind) || sale.CustomerId <= 0 || sale.MaterialId <= 0 || sale.PersonnelId is < 0) throw new ArgumentException("Otomasyon satırı ilişkileri geçersiz.");
        using var shiftQuery = Query("", tx);
        // The shift's company is its warehouse's SirketKodu when that is non-empty, otherwise the
        // WebStationShiftCompany entry. UPDLOCK,HOLDLOCK hold the shift row until the transaction
        // ends. SqlAccessScope.Department receives the command before its text is set, so it can
        // bind its own parameters.
        shiftQuery.CommandText = "SELECT v.Id FROM dbo.IstasyonVardiya v WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id  WHERE v.Id=@id AND ((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company)) AND " + SqlAccessScope.Department(shiftQuery, context.Access, "v");
        shiftQuery.Parameters.AddWithValue("@id", shift);
        // Anything but exactly one row is reported as access denied, whether the shift is missing,
        // belongs to another company or is out of scope.
        if ((await SqlRowReader.Read(shiftQuery, ct)).Count != 1) throw new ErpAccessDeniedException();
        using var customerQuery = Query("", tx);
        // HOLDLOCK keeps the matched customer row from being changed or removed by others until
        // commit, so the later insert refers to a row that still qualifies.
        customerQuery.CommandText = "SELECT c.CariId FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.CariId=@id AND c.SirketKodu=@company AND " + SqlAccessScope.Customer(customerQuery, context.Access, "c");
        customerQuery.Parameters.AddWithValue("@id", sale.CustomerId);
        if ((await SqlRowReader.Read(customerQuery, ct)).Count != 1) throw new ErpAccessDeniedException();
        using var materialQuery = Query("", tx);
        materialQuery.CommandText = "SELECT m.MalzemeId FROM dbo.Malzemeler m WITH(HOLDLOCK) WHERE m.MalzemeId=@id AND m.SirketKodu=@company AND " + SqlAccessScope.Material(materialQuery, context.Access, "m");
        materialQuery.Parameters.AddWithValue("@id", sale.MaterialId);
        if ((await SqlRowReader.Read(materialQuery, ct)).Count != 1) throw new ErpAccessDeniedException();
        // Personnel is checked only for an id above zero, and only against the company, with no
        // access-scope filter.
        if (sale.PersonnelId is > 0) {
            using var personQuery = Query("SELECT PersonelId FROM dbo.Personel WITH(HOLDLOCK) WHERE PersonelId=@id AND SirketKodu=@company", tx);
            personQuery.Parameters.AddWithValue("@id", sale.PersonnelId);
            if ((await SqlRowReader.Read(personQuery, ct)).Count != 1) throw new ErpAccessDeniedException();
        }
        // Besides the row checks, a restricted user must have the context department among their
        // allowed departments, because the ledger row is written under that department.
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(context.Department)) throw new ErpAccessDeniedException();
    }
    internal async Task<StationAutomationIdentity> Insert(int shift, StationAutomationSale sale, SqlTransaction tx, CancellationToken ct) {
        await DemandReferences(shift, sale, tx, ct);
        var row = sale.Row;
        // The returned value is used as the detail id, both in the result and as the credit's
        // VardiyaDetayId.
        var detail = await Write(tx, "IstasyonVardiyaDetay", "Id", 0, new() {
            ["VardiyaId"] = shift, ["Tarih"] = row.Date, ["Kodu"] = row.CustomerCode, ["CariId"] = sale.CustomerId, ["MalzemeId"] = sale.MaterialId, ["PersonelId"] = sale.PersonnelId, ["Personel"] = StationAutomationRules.Personnel(sale), ["Plaka"] = row.Plate, ["FiloAdi"] = StationAutomationRules.Fleet(row.Fleet), ["FisNo"] = row.ReceiptNumber, ["Tbc"] = row.Nozzle, ["Cpu"] = row.Cpu, ["Litre"] = row.Quantity, ["Fiyat"] = row.Price, ["Tutar"] = row.Amount, ["FaturaId"] = 0, ["Faturalayan"] = string.Empty
        }, ct);
        // A sale that creates no credit returns only its line and detail id, and the credit and
        // ledger ids stay unset.
        if (!StationAutomationRules.CreatesCredit(sale)) return new(row.Line, detail);
        // Only fleet sales whose fleet passes the Transfer rule are approved at once and marked as
        // approved by "TRANSFER OTOMATIK".
        var transfer = sale.Kind == StationAutomationSaleKind.Fleet && StationAutomationRules.Transfer(row.Fleet);
        // CariHareketId starts null. StationCreditWriter fills it once the ledger row exists.
        var credit = new Dictionary<string, object?> { ["VardiyaId"] = shift, ["VardiyaDetayId"] = detail, ["Tarih"] = row.Date, ["CariId"] = sale.CustomerId, ["MalzemeId"] = sale.MaterialId, ["Personeld"] = sale.PersonnelId, ["Plaka"] = row.Plate, ["Fiyat"] = row.Price, ["Miktar"] = row.Quantity, ["Tutar"] = row.Amount, ["Aciklama"] = StationAutomationRules.CreditDescription(sale), ["Onaylandi"] = transfer, ["Onaylayan"] = transfer ? "TRANSFER OTOMATIK" : string.Empty, ["Faturalandi"] = false, ["FaturaId"] = 0, ["CariHareketId"] = null };
        var person = StationAutomationRules.Personnel(sale);
        // The ledger entry is a plain debit in the base currency at rate 1. For example, an Amount
        // of 250.00 sets Tutar, DovizTutar, Borc and AcikTutar to 250.00, with Alacak at 0.
        // HareketBelgeId stays 0 because linkLedgerDocument is false below. KayitTarihi uses the
        // server's local clock.
        var ledger = new Dictionary<string, object?> { ["CariId"] = sale.CustomerId, ["SirketKodu"] = context.Company, ["BolumKodu"] = context.Department, ["HareketBelgeId"] = 0, ["HareketModul"] = 99, ["Turu"] = (short)99, ["GirisCikisKodu"] = (short)0, ["Aciklama"] = "Vardiya Otomasyon - " + person + ": " + row.Fleet, ["Tutar"] = row.Amount, ["DovizTutar"] = row.Amount, ["Borc"] = row.Amount, ["Alacak"] = 0m, ["AcikTutar"] = row.Amount, ["DovizKuru"] = 1m, ["DovizTuru"] = (short)1, ["Tarih"] = row.Date, ["Vade"] = row.Date, ["KayitTarihi"] = DateTime.Now, ["No"] = string.Empty, ["BelgeNo"] = string.Empty, ["BelgeOzelKodu"] = string.Empty, ["PlasiyerId"] = 0, ["AmbarId"] = 0, ["GizliBelge"] = false, ["KaydedenKullanici"] = context.UserName + " · Web App" };
        // Passing detail makes the writer set VeresiyeOnayladi and VeresiyeId on the detail row.
        // The null argument adds no other detail changes.
        var numbers = await new StationCreditWriter(connection, timeout).Insert(detail, credit, ledger, false, null, tx, ct);
        return new(row.Line, detail, numbers.CreditId, numbers.LedgerId);
    }
}
