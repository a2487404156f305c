/*
 * Records and checks the link between a station shift and an optional Sarf material voucher, all
 * inside a caller-supplied SQL transaction on this instance's connection. Ensure validates
 * ownership, rejects a voucher already tied to another shift, and either returns the existing link
 * or inserts a new one with a fresh version Guid. Demand reads back an existing link and
 * revalidates it. Remove deletes exactly that link, matching on its version so that a concurrent
 * change stops the rollback. Reads use UPDLOCK,HOLDLOCK, so the rows they touch stay locked until
 * the caller's transaction ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

/// <summary>
/// Version is the Guid stored with the row, and Remove deletes the row only while it still matches.
/// </summary>
internal sealed record StationImportVoucherLink(int ShiftId, int? MaterialVoucherId, Guid Version);

// Opt-in boundary: the materialized Sarf header is written in this same SQL
// transaction.
internal sealed class StationImportVoucherLinks(SqlConnection connection, string company, int timeout)
{
    private SqlConnection SqlConnection = connection;
    private string Company = company;
    private int Timeout = timeout;

    /// <summary>
    /// Each internal entry point reaches this check first, so all reads and writes join the one
    /// transaction on this connection.
    /// </summary>
    private void Transaction(SqlTransaction tx)
    { if (!ReferenceEquals(tx.Connection, SqlConnection)) throw new ArgumentException("Otomasyon bağlantısı aynı işlem içinde kaydedilmelidir."); }

    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
        => SqlRowReader.Read(SqlConnection, tx, sql, Timeout, ct, args);

    private async Task Validate(int shift, int? voucher, SqlTransaction tx, CancellationToken ct)
    {
        Transaction(tx);
        // A null voucher does not match the pattern is <= 0, so null passes, while a voucher of 0
        // or -3 is rejected.
        if (shift <= 0 || voucher is <= 0) throw new ArgumentException("Vardiya veya Sarf fişi kimliği geçersiz.");
        // The shift belongs to the company when its warehouse has a non-empty company code equal
        // to it. Only when that code is null or empty does the WebStationShiftCompany row decide.
        var own = await Rows(tx, "SELECT v.Id FROM dbo.IstasyonVardiya v WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id " +
            " WHERE v.Id=@shift AND ((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company))", ct, ("@shift", shift), ("@company", Company));
        // Anything other than exactly one row is reported as access denied rather than as not
        // found.
        if (own.Count != 1) throw new ErpAccessDeniedException();
        // A given voucher must exist in this company with type 25, and locking it keeps that true
        // until commit.
        if (voucher is not null && (await Rows(tx, "SELECT Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@voucher AND Turu=25 AND SirketKodu=@company", ct, ("@voucher", voucher), ("@company", Company))).Count != 1)
            throw new CardRuleException("Otomasyonun bu şirketteki bağlı Sarf fişi bulunamadı veya türü değişmiş. İşlem tamamlanamadı.");
    }

    /// <summary>
    /// A repeat call with the same shift and voucher returns the stored version instead of
    /// inserting a second row.
    /// </summary>
    internal async Task<StationImportVoucherLink> Ensure(int shift, int? voucher, int user, SqlTransaction tx, CancellationToken ct)
    {
        await Validate(shift, voucher, tx, ct);
        if (voucher is not null)
        {
            // Checks that the voucher is not linked to a different shift before looking at this
            // shift's own row.
            var other = await Rows(tx, "SELECT TOP(1) ShiftId FROM dbo.WebStationImportVoucherLink WITH(UPDLOCK,HOLDLOCK) WHERE MaterialVoucherId=@voucher AND ShiftId<>@shift", ct, ("@voucher", voucher), ("@shift", shift));
            if (other.Count > 0) throw new CardRuleException("Sarf fişi başka bir vardiyanın otomasyonuna bağlı.");
        }
        // SingleOrDefault throws if the shift has more than one link row.
        var existing = (await Rows(tx, "SELECT MaterialVoucherId,CompanyCode,Version FROM dbo.WebStationImportVoucherLink WITH(UPDLOCK,HOLDLOCK) WHERE ShiftId=@shift", ct, ("@shift", shift))).SingleOrDefault();
        if (existing is not null)
        {
            // An existing link is never altered: a different company or voucher, including null
            // versus a number, is refused rather than updated.
            if (Convert.ToString(existing["CompanyCode"]) != Company || Voucher(existing) != voucher) throw new CardRuleException("Otomasyonun Sarf fişi bağlantısı değiştirilemez. Listeyi yenileyin.");
            return new(shift, voucher, (Guid)existing["Version"]!);
        }
        var version = Guid.NewGuid();
        await Rows(tx, "INSERT dbo.WebStationImportVoucherLink(ShiftId,MaterialVoucherId,CompanyCode,Version,CreatedAt,CreatedBy) VALUES(@shift,@voucher,@company,@version,SYSDATETIME(),@user)", ct,
            ("@shift", shift), ("@voucher", voucher), ("@company", Company), ("@version", version), ("@user", user));
        return new(shift, voucher, version);
    }

    /// <summary>
    /// Maps both a .NET null and a database NULL to null.
    /// </summary>
    private static int? Voucher(Dictionary<string, object?> row) => row["MaterialVoucherId"] is null or DBNull ? null : Convert.ToInt32(row["MaterialVoucherId"]);

    // A pre-feature station may have no exact company-scoped voucher link. Correlation
    // is unsafe; rollback is blocked rather than guessing a Sarf header.
    internal async Task<StationImportVoucherLink> Demand(int shift, SqlTransaction tx, CancellationToken ct)
    {
        Transaction(tx);
        if (shift <= 0) throw new ArgumentException("Vardiya seçin.");
        // Unlike Ensure, Demand reads the link row first and then passes its stored voucher to
        // Validate, so it never infers a voucher from other data.
        var rows = await Rows(tx, "SELECT MaterialVoucherId,CompanyCode,Version FROM dbo.WebStationImportVoucherLink WITH(UPDLOCK,HOLDLOCK) WHERE ShiftId=@shift", ct, ("@shift", shift));
        var row = rows.SingleOrDefault();
        if (row is null) throw new CardRuleException("Eski otomasyonun kesin Sarf fişi ilişkisi bulunmuyor. Tarihsel eşleme yapılmadı; geri alma tamamlanamadı.");
        if (Convert.ToString(row["CompanyCode"]) != Company) throw new ErpAccessDeniedException();
        var voucher = Voucher(row);
        await Validate(shift, voucher, tx, ct);
        return new(shift, voucher, (Guid)row["Version"]!);
    }

    internal async Task Remove(StationImportVoucherLink link, SqlTransaction tx, CancellationToken ct)
    {
        Transaction(tx);
        // The match covers shift, company, version and voucher. The NULL branch is needed because
        // @voucher = NULL is never true in SQL.
        using var q = new SqlCommand("DELETE dbo.WebStationImportVoucherLink WHERE ShiftId=@shift AND CompanyCode=@company AND Version=@version AND (MaterialVoucherId=@voucher OR (MaterialVoucherId IS NULL AND @voucher IS NULL))", SqlConnection, tx) { CommandTimeout = Timeout };
        q.Parameters.AddWithValue("@shift", link.ShiftId); q.Parameters.AddWithValue("@company", Company); q.Parameters.AddWithValue("@version", link.Version); q.Parameters.AddWithValue("@voucher", (object?)link.MaterialVoucherId ?? DBNull.Value);
        var rows = await q.ExecuteNonQueryAsync(ct);
        // Zero rows means the link changed or vanished since it was read, so the delete is refused
        // instead of silently skipped.
        if (rows != 1) throw new CardRuleException("Sarf fişi bağlantısı değişmiş; geri alma durduruldu.");
    }
}
