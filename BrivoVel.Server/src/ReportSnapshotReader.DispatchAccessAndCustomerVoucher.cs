/*
 * Validates dispatch-note printing and builds the report snapshot for a single customer voucher.
 * DispatchKind turns a print filter into a kind string, which DispatchPrintScope,
 * DispatchPrintAccess and DispatchPrintProgram then use. CustomerVoucherPrint runs in a fixed
 * order. It validates the filter, checks company and user permissions, and reads the voucher
 * header under a serializable transaction. It then confirms the voucher is in the user's scope,
 * reads the detail lines, company and user rows, and commits. Source verification runs both before
 * and after those reads.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;

/// <summary>Builds the read-only snapshot consumed by the desktop report renderer.</summary>
sealed partial class ReportSnapshotReader
{
    /// <summary>
    /// Verifies the dispatch print source against dispatch-reports.json in the Configuration folder
    /// beside the running assembly, reporting with the given message if it fails.
    /// </summary>
    void VerifyDispatchPrint()
    {
        new MaterialRelatedSourceRules(Path.Combine(AppContext.BaseDirectory, "Configuration"))
            .Verify(
                "dispatch-reports.json",
                5,
                "ERP irsaliye baskı kaynağı değişmiş veya doğrulanamıyor. Eşleme ve testler uyarlanmadan çıktı üretilemez.",
                false);
    }

    async Task<string> DispatchPrintScope(ReportPrintFilter input, CancellationToken ct)
    {
        using SqlConnection connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using SqlTransaction tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // Repeatable read keeps the rows read here stable until the transaction ends.
        var (head, rows) = await dispatches.DispatchPrintRecord(
            connection, tx, await DispatchKind(input, ct), input.DocumentId, ct);
        // The company number and active user id are part of the hashed object, so the same
        // document produces a different hex digest for another company or user.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            company = db.SirketNo,
            user = db.AktifKullanici.Id,
            head,
            rows
        })));
    }
    async Task DispatchPrintAccess(ReportPrintFilter input, CancellationToken ct)
    {
        // Throws when dispatches is null, before any kind lookup runs.
        InvoiceEditorService service = dispatches ?? throw new InvalidOperationException("İrsaliye servisi bulunamadı.");
        await service.DispatchPrintAccess(await DispatchKind(input, ct), input.DocumentId, ct);
    }
    async Task<string> DispatchKind(ReportPrintFilter input, CancellationToken ct)
    {
        // Any Type other than 3 resolves to "purchases" without touching the database.
        if (input.Type != 3) return "purchases";
        using SqlConnection connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT Turu FROM dbo.MalzemeFisleri WHERE Id=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct,
            ("@id", input.DocumentId), ("@company", db.SirketNo));
        // Zero rows and more than one row both deny access, so a document outside the company
        // never gets a kind.
        if (rows.Count is not 1) throw new ErpAccessDeniedException();
        // A Turu of 19 gives "credit" and any other value gives "sales".
        return Convert.ToInt32(rows[0]["Turu"]) == 19
            ? "credit"
            : "sales";
    }
    async Task<string> DispatchPrintProgram(ReportPrintFilter input, CancellationToken ct)
        => DispatchDocumentTypes.Program(await DispatchKind(input, ct));

    async Task<ReportDataSnapshot> CustomerVoucherPrint(ReportPrintFilter input, CustomerAccess access, CancellationToken ct)
    {
        // Only one positive document id with no other filters and Visibility "all" is accepted.
        // For example, DocumentId 0 or CustomerId 5 throws ArgumentException.
        if (input.DocumentId <= 0 || input.CustomerId != 0 ||
            input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } ||
            input.Departments is { Length: > 0 } || input.ProjectIds is { Length: > 0 } ||
            input.Visibility != "all")
            throw new ArgumentException("Cari fiş baskısında tek fiş seçin; kısmi mali çıktı üretilemez.");
        catalog.VerifyCustomerVoucherSources();
        ErpIdentity user = db.AktifKullanici;
        // The company permission is checked before any company connection is opened.
        if (!await identities.CanUseCompanyAsync(user, db.SirketNo, ct)) throw new ErpAccessDeniedException();
        using SqlConnection connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Open is awaited before any report data is read, so an exception from it stops the print.
        await new CustomerVoucherReadStore(connection, new BankContext(
            db.SirketNo, db.AktifSirket.Id, user.Id, user.DisplayName, access), settings.CommandTimeoutSeconds).Open(input.DocumentId, ct);
        using SqlConnection system = db.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Single throws if the user row is missing or duplicated.
        var flags = (await SqlRowReader.Read(system, null,
            "SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        // A non-admin whose price and amount fields are closed is denied the whole voucher.
        if (!user.Admin && flags["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) throw new ErpAccessDeniedException();
        using SqlTransaction tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        ReportDataTable header = await Table(connection, tx, "CariHareketFisi", """
            SELECT * FROM dbo.CariHareketFisleri WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company
            """, ("@id", input.DocumentId), ("@company", db.SirketNo));
        // The header must be exactly one row. A hidden document also needs an admin or the
        // GizliBelgeKullanimi flag.
        if (header.Rows.Count is not 1 ||
            header.Rows[0].GetValueOrDefault("GizliBelge") is true &&
            (!user.Admin && flags["GizliBelgeKullanimi"] is not true)) throw new ErpAccessDeniedException();
        using var scopeProbe = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };
        // The scope condition is built on the probe command and appended to a count over alias h.
        // A count other than 1 means the voucher lies outside the user's scope.
        string auth = CustomerVoucherReadStore.Scope(scopeProbe, new BankContext(
            db.SirketNo, db.AktifSirket.Id, user.Id, user.DisplayName, access));
        scopeProbe.Parameters.AddWithValue("@id", input.DocumentId);
        scopeProbe.CommandText = "SELECT COUNT(*) FROM dbo.CariHareketFisleri h WHERE h.ID=@id AND " + auth;
        if (Convert.ToInt32(await scopeProbe.ExecuteScalarAsync(ct)) is not 1) throw new ErpAccessDeniedException();
        // Detail lines are matched by HareketModul 2, document id, company and the header's Turu,
        // and ordered by ID so lines print in a stable order.
        ReportDataTable details = await Table(connection, tx, "CariHareketKalemleri", """
            SELECT p.DovizKuru,p.DovizTuru,dv.[MerkezBankasıKodu] DovizTuruYazi,p.ID,p.CariId,p.Turu,p.Tarih,p.No,p.HareketModul,p.HareketBelgeId,p.GirisCikisKodu,p.Tutar,p.DovizTutar,p.Borc,p.Alacak,p.Aciklama,p.AcikTutar,p.KayitTarihi,p.Vade,p.AmbarId,p.BelgeNo,p.BelgeOzelKodu,p.GizliBelge,p.VirmanAdi,p.VirmanKodu,p.SozlesmeId,
                c.Kodu CariKodu,c.Adi CariAdi,c.Adres CariAdre,c.Il CariIl,c.Ilce CariIlce,c.MahalleAdi CariMahalle,c.VergiNo CariVkno,c.VergiDaire CariVergiDaire,c.TckNo CariTckno,j.Kodu ProjeKodu,j.Adi ProjeAdi
            FROM dbo.CariHareketleri p JOIN dbo.Cariler c ON c.CariId=p.CariId AND c.SirketKodu=p.SirketKodu
            LEFT JOIN dbo.Dovizturleri dv ON dv.DovizTuru=p.DovizTuru LEFT JOIN dbo.ProjeKodlari j ON j.Id=p.ProjeId AND j.SirketKodu=p.SirketKodu
            WHERE p.HareketModul=2 AND p.HareketBelgeId=@id AND p.SirketKodu=@company AND p.Turu=@type ORDER BY p.ID
            """, ("@id", input.DocumentId), ("@company", db.SirketNo), ("@type", header.Rows[0]["Turu"]));
        // Company and user rows come from the system connection, outside the company transaction.
        ReportDataTable company = await Table(system, null, "Sirket", """
            SELECT ID,SirketKodu,Adi,TicariUnvani,Adres,Il,Ilce,Tel,Tel2,Fax,Vdairesi,VNo,Email,InternetAdresi FROM dbo.Sirketler WHERE ID=@id
            """, ("@id", db.AktifSirket.Id));
        ReportDataTable actor = await Table(system, null, "Kullanici", """
            SELECT ID,KullaniciAdi,AdiSoyadi FROM dbo.Kullanicilar WHERE ID=@id
            """, ("@id", user.Id));
        // Commits only after every company read has succeeded.
        await tx.CommitAsync(ct);
        catalog.VerifyCustomerVoucherSources();
        // Names the header and detail tables and the report layout, followed by the tables in the
        // order company, details, actor, header.
        return new ReportDataSnapshot("CariHareketFisi", "CariHareketKalemleri",
            "XtraReportBosSerbestRapor", [company, details, actor, header]);
        // Local helper that passes the command timeout and cancellation token to every
        // SqlReportTable.Read call.
        Task<ReportDataTable> Table(SqlConnection c, SqlTransaction? t, string name, string sql, params (string, object?)[] args) => SqlReportTable.Read(c, t, name, sql, settings.CommandTimeoutSeconds, ct, args);
    }
}
