/*
 * Lists the quotes of one type that the current user may see, inside a repeatable-read
 * transaction. Access-scope SQL fragments for the quote header and for export and import records
 * are built first and interpolated into a single query. That query joins customer, currency,
 * salesperson, department, branch and foreign-trade data, and it computes per-row text reasons
 * that block ordering or invoicing. Money fields the user may not see are then removed from each
 * row dictionary before the commit.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;

sealed class QuoteGuideStore(SqlConnection connection, int timeout, QuoteContractContext context)
{
    internal async Task<List<Dictionary<string, object?>>> List(int type, CancellationToken ct)
    {
        // Only 1 and 2 are accepted; the query labels 1 as received quotes and 2 as given quotes,
        // and with 2 it takes the foreign-trade number from the export record instead of the
        // import record.
        if (type is not (1 or 2)) throw new ArgumentException("Teklif türü geçersiz.");
        // RepeatableRead keeps the rows read by the scope lookups and the main query locked
        // against change until the commit below.
        using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var scope = await new SqlFinancialReportScope(connection,transaction,context.Access,timeout).Where("Teklifler","h",ct);
        // The export and import scopes go into LEFT JOIN conditions, not the WHERE clause, so an
        // out-of-scope foreign-trade record only leaves DisTicaretNo null and does not hide the
        // quote.
        var exportScope = await ForeignTradeReferenceReader.Where(connection,transaction,timeout,context.Access,"exports","ex",ct);
        var importScope = await ForeignTradeReferenceReader.Where(connection,transaction,timeout,context.Access,"imports","im",ct);
        // Own-record filtering applies only to non-admins and only when the company option is
        // exactly boolean true; the query then keeps rows added by this user or rows with no
        // recorded adder.
        var own = !context.Admin && context.CompanyOptions.GetValueOrDefault("TeklifHerKullaniciKendiKaydiniGorsun") is true;
        // Each block-reason CASE returns its first matching condition only, and an empty string
        // means the action is allowed; only lines with quantity still unrealised are checked. The
        // INNER JOIN on Bolumler drops any quote without a matching department in its company.
        var rows = await SqlRowReader.Read(connection,transaction,
            $"""
            SELECT h.TeklifId id,h.TeklifId,h.No,h.Tarih,h.CariId,c.Kodu CariKodu,c.Adi CariAdi,c.Adi2 CariAdi2,
             h.BelgeNo,h.Ozelkod,h.GizliAciklama,h.Aciklama,h.Brut,h.Isk,h.Net,h.Kdv,h.Masraf,h.EkKdv,
             h.GenelToplam,h.DovizTuru,d.MerkezBankasıKodu DovizTuruYazi,h.DovizKuru,h.DovizGenelToplam,
             h.Durumu DurumKodu,h.GerceklesmeDurumu,h.Turu,h.TevfikatTutar,h.DisTicaret,
             p.Adi PlasiyerAdi,b.Adi Bolum,s.Adi Sube,
             CASE WHEN @type=2 THEN ex.No ELSE im.No END DisTicaretNo,
             h.Maliyet,h.KarZarar,
             CASE WHEN EXISTS(SELECT 1 FROM dbo.TeklifDetaylari q WHERE q.TeklifId=h.TeklifId AND q.Miktar>ISNULL(q.GerceklesenMiktar,0) AND ISNULL(q.IsTanimId,0)>0 AND NOT EXISTS(SELECT 1 FROM dbo.IsTanimlari w WHERE w.Id=q.IsTanimId AND w.SirketKodu=h.SirketKodu)) THEN N'Teklifin iş tanımı şirket kapsamında bulunamadı.'
              WHEN EXISTS(SELECT 1 FROM dbo.TeklifDetaylari q JOIN dbo.Malzemeler qm ON qm.MalzemeId=q.MalzemeId AND qm.SirketKodu=h.SirketKodu WHERE q.TeklifId=h.TeklifId AND q.Miktar>ISNULL(q.GerceklesenMiktar,0) AND qm.Aktif=0) THEN N'Teklifte kullanım dışı malzeme var.' ELSE N'' END OrderBlockReason,
             CASE WHEN h.Tarih IS NULL THEN N'Teklif tarihi geçersiz.'
              WHEN EXISTS(SELECT 1 FROM dbo.ModulKitleme k WHERE k.SirketKodu=h.SirketKodu AND k.KitlenenModul IN(-1,14) AND k.Baslangic<=h.Tarih AND k.Bitis>=h.Tarih) THEN N'Teklif tarihi kilitli dönemdedir.'
              WHEN h.Durumu>0 THEN N'Teklif durumu geçerli değil.'
              WHEN h.GerceklesmeDurumu=3 THEN N'Teklifin tamamı faturalanmış.'
              WHEN EXISTS(SELECT 1 FROM dbo.TeklifDetaylari q JOIN dbo.Malzemeler qm ON qm.MalzemeId=q.MalzemeId AND qm.SirketKodu=h.SirketKodu WHERE q.TeklifId=h.TeklifId AND q.Miktar>ISNULL(q.GerceklesenMiktar,0) AND qm.Aktif=0) THEN N'Teklifte kullanım dışı malzeme var.'
              WHEN NOT EXISTS(SELECT 1 FROM dbo.TeklifDetaylari q WHERE q.TeklifId=h.TeklifId AND q.AnaMiktari>ISNULL(q.GerceklesenAnaMiktar,0)) THEN N'Faturaya aktarılacak bekleyen kalem bulunmuyor.'
              ELSE N'' END InvoiceBlockReason,
             CASE h.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END DurumuYazi,
             CASE h.Turu WHEN 1 THEN N'Alınan Teklifler' WHEN 2 THEN N'Verilen Teklifler' ELSE N'' END TurAdi,
             CASE h.GerceklesmeDurumu WHEN 0 THEN N'Sonuçlanmadı' WHEN 1 THEN N'Sonuçlandı Sipariş Verildi'
              WHEN 2 THEN N'Kabul Edilmedi' WHEN 3 THEN N'Sonuçlandı Tamamı Faturalandı'
              WHEN 4 THEN N'Sonuçlandı Kısmi Faturalandı' ELSE N'' END TeklifDurumu
            FROM dbo.Teklifler h
            LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru
            LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=h.SirketKodu
            INNER JOIN dbo.Bolumler b ON b.BolumKodu=h.BolumKodu AND b.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.CariSube s ON s.CariSubeId=h.CariSubeId AND s.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.DisTicaretIhracatFisleri ex ON ex.Id=h.IhracatId AND ex.SirketKodu=h.SirketKodu AND ({exportScope})
            LEFT JOIN dbo.DisTicaretIthalatFisleri im ON im.Id=h.IthalatId AND im.SirketKodu=h.SirketKodu AND ({importScope})
            WHERE h.Turu=@type AND ({scope}) AND (@own=0 OR h.EkleyenKullaniciId=@user OR h.EkleyenKullaniciId IS NULL)
            ORDER BY h.TeklifId
            """,
            timeout,ct,("@company",context.Company),("@type",type),("@own",own),("@user",context.UserId),
            ("@codes",JsonSerializer.Serialize(context.Access.Codes)),
            ("@departments",JsonSerializer.Serialize(context.Access.Departments)),
            ("@types",JsonSerializer.Serialize(context.Access.HiddenTypes)));
        // Admins always see prices; other users lose them only when their user option is exactly
        // boolean true.
        var price = context.Admin || context.UserOptions.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true;
        foreach (var r in rows)
        {
            // The twelve money and rate fields are removed from the row dictionary rather than
            // nulled, so the client receives no such keys.
            if (!price) foreach (var f in new[]{"Brut","Isk","Net","Kdv","Masraf","EkKdv","GenelToplam","DovizKuru","DovizGenelToplam","TevfikatTutar","Maliyet","KarZarar"}) r.Remove(f);
            // Cost and profit stay only for admins listing type 2, e.g. an admin listing type 1
            // still loses both fields.
            if (!context.Admin || type==1) { r.Remove("Maliyet"); r.Remove("KarZarar"); }
        }
        // The transaction only reads, so committing here just releases the locks taken under
        // RepeatableRead.
        await transaction.CommitAsync(ct);
        return rows;
    }
}
