/*
 * Serves the production control panel's reads and shares helpers with its write actions. Each
 * public read opens a repeatable-read transaction on the shared connection and runs its queries
 * through Rows. It hides price fields when the context lacks CanPrices and commits before
 * returning an anonymous result. PanelOrder and PanelRead act as access checks: they either return
 * the order or snapshot or throw, and PanelList skips any order that is denied. The private
 * helpers run inside a caller's transaction and take HOLDLOCK or UPDLOCK row locks, so what they
 * check or find stays valid until the caller commits.
 */
using System.Data;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Net.Http.Headers;

namespace BrivoVel.Server;

internal sealed partial class ProductionDocumentStore
{
    /// <summary>
    /// Chooses where the running and completed flags are read from. When the order's
    /// MiktarBasinaLotveKaliteKontrololsun flag is true, they come from the selected serial;
    /// otherwise they come from the stage. They are then passed with the machine and people counts
    /// to ProductionPanelRules.DemandTransition. For example, a per-lot order with no serial
    /// selected throws an ArgumentException before any rule is checked.
    /// </summary>
    private static void PanelTransition(PanelSnapshot s, string action,
        int machine = 0, int people = 0)
    {
        // The "is true" pattern treats a missing key, a null value or any non-boolean value as
        // false.
        var bySerial = s.Order.GetValueOrDefault("MiktarBasinaLotveKaliteKontrololsun") is true;
        if (bySerial && s.Serial == null) throw new ArgumentException(
            "İşlem için seri/lot seçin.");
        var target = bySerial ? s.Serial : s.Stage;
        BrivoVel.Application.ProductionPanelRules.DemandTransition(action,
            target!.GetValueOrDefault("HazirlikCalisiyor") is true,
            target!.GetValueOrDefault("UretimCalisiyor") is true,
            target!.GetValueOrDefault("Tamamlandi") is true, bySerial, machine, people);
    }

    /// <summary>
    /// Mode must be 0, 1 or 2. A machine of 0 means no machine filter, and any other value keeps
    /// only orders that have a stage using that machine.
    /// </summary>
    internal async Task<object> PanelList(int mode, int machine,
        CancellationToken ct)
    {
        if (mode < 0 || mode > 2 || machine < 0) throw new ArgumentException(
            "Panel filtresi geçersiz.");
        // Repeatable read keeps every row read here stable until commit, so the order totals, the
        // PanelOrder checks and the machine list agree with one another.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead, ct);
        var result = new List<Dictionary<string, object?>>();
        // Each subquery runs per order. SUM gives NULL when an order has no production row with
        // Durumu 2, and the code below relies on that. The machine filter accepts a stage whose
        // active machine or recipe machine matches.
        foreach (var row in await Rows(transaction,
            """
SELECT e.*,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,m.Kodu MKodu,m.Adi MAdi,
  (SELECT SUM(u.AnaMiktari) FROM dbo.Uretimler u WHERE u.IsEmriId=e.IsEmriId AND u.SirketKodu=@c AND u.Durumu=2) GerceklesenMiktar,
  (SELECT SUM(u.AnaMiktari) FROM dbo.Uretimler u WHERE u.IsEmriId=e.IsEmriId AND u.SirketKodu=@c AND u.Durumu=2 AND u.Tarih>=@today) BugunUretilen,
  (SELECT MIN(u.BaslangicTarihi) FROM dbo.Uretimler u WHERE u.IsEmriId=e.IsEmriId AND u.SirketKodu=@c) AsilBaslangicTarihi,
  (SELECT MAX(u.BitisTarihi) FROM dbo.Uretimler u WHERE u.IsEmriId=e.IsEmriId AND u.SirketKodu=@c) AsilBitisTarihi,
  (SELECT COUNT(*) FROM dbo.UretimSeriLot l WHERE l.IsEmriId=e.IsEmriId) ToplamSeriSayisi,
  (SELECT COUNT(*) FROM dbo.UretimSeriLot l WHERE l.IsEmriId=e.IsEmriId AND l.Tamamlandi=1) UretimiTamamlananSeriSayisi
FROM dbo.UretimIsEmirleri e LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=e.MalzemeId AND m.SirketKodu=@c
WHERE e.SirketKodu=@c AND ISNULL(e.Kapatildi,0)=0 AND (@machine=0 OR EXISTS(
  SELECT 1 FROM dbo.UretimIsEmriAsamalari s JOIN dbo.UretimReceteAsamalari a ON a.Id=s.AsamaId
  WHERE s.IsemriId=e.IsEmriId AND (s.AktifMakineId=@machine OR a.MakineId=@machine))) ORDER BY e.IsEmriId
""", ct, ("@c", context.Company), ("@machine", machine), ("@today", DateTime.Today)))
        {
            // Keeps "nothing produced" (null) apart from a produced total of zero, so MatchesOrder
            // can tell the two cases apart.
            var closed = row.GetValueOrDefault("GerceklesenMiktar") is null
                ? (decimal?)null : N(row, "GerceklesenMiktar");
            if (!BrivoVel.Application.ProductionPanelRules.MatchesOrder(mode,
                closed, N(row, "AnaMiktari"))) continue;
            // PanelOrder is used only as an access check here, so an order the user may not see is
            // dropped from the list instead of failing the whole request.
            try { await PanelOrder(I(row, "IsEmriId"), transaction, ct); }
            catch (ErpAccessDeniedException) { continue; }
            // Completion percentage, for example 30 produced of 120 gives 25. It is null when
            // AnaMiktari is zero, which avoids dividing by zero, or when nothing is produced.
            row["TamamlanmaOrani"] = N(row, "AnaMiktari") == 0 ||
                row.GetValueOrDefault("GerceklesenMiktar") is null ? null
                : N(row, "GerceklesenMiktar") / N(row, "AnaMiktari") * 100;
            // Adds the lowercase id and a DurumKodu copy of Durumu that the client reads.
            row["id"] = I(row, "IsEmriId"); row["DurumKodu"] = I(row, "Durumu");
            if (!context.CanPrices) HidePrices(row);
            // A status of 0 reads "Geçerli", 1 reads "İptal Edildi", and any other value gives an
            // empty label.
            row["DurumuYazi"] = I(row, "Durumu") == 0 ? "Geçerli" :
                I(row, "Durumu") == 1 ? "İptal Edildi" : "";
            result.Add(row);
        }
        // Machines with a null SirketKodu are shared by all companies, so they are listed too.
        var machines = await Rows(transaction,
            "SELECT Id id,Kodu code,Adi name FROM dbo.Makineler WHERE SirketKodu=@c OR SirketKodu IS NULL ORDER BY Kodu",
            ct, ("@c", context.Company));
        await transaction.CommitAsync(ct);
        // canUseCamera is always false in this response.
        return new { orders = result, machines, scope = context.Scope,
            canDeleteSerial = context.CanDeleteSerial, canUseCamera = false };
    }

    /// <summary>
    /// Loads the order header through PanelOrder, which also enforces access. It then loads the
    /// order's stages, optionally filtered by machine, with counts of images, documents and serials
    /// in each state. Each stage is given copies of selected header fields.
    /// </summary>
    internal async Task<object> PanelStages(int order, int machine, CancellationToken ct)
    {
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead, ct);
        var header = await PanelOrder(order, transaction, ct);
        var stages = await Rows(transaction,
            """
SELECT a.*,s.Id,s.IsemriId,s.AsamaId,s.AktifMakineId,s.HazirlikCalisiyor,s.UretimCalisiyor,
  (SELECT COUNT(*) FROM dbo.UretimReceteAsamaResimleri x WHERE x.UretimReceteAsamaId=a.Id) ResimVar,
  (SELECT COUNT(*) FROM dbo.UretimReceteAsamalariDokumanBelge x WHERE x.UretimReceteAsamaId=a.Id) DokumanVar,
  (SELECT COUNT(*) FROM dbo.UretimSeriLot x WHERE x.IsEmriAsamaId=s.Id AND x.HazirlikCalisiyor=1) HazirlikDurumdakiSeriSayisi,
  (SELECT COUNT(*) FROM dbo.UretimSeriLot x WHERE x.IsEmriAsamaId=s.Id AND x.UretimCalisiyor=1) UretimDurumdakiSeriSayisi,
  (SELECT COUNT(*) FROM dbo.UretimSeriLot x WHERE x.IsEmriId=s.IsemriId) ToplamSeriSayisi,
  (SELECT COUNT(*) FROM dbo.UretimSeriLot x WHERE x.IsEmriId=s.IsemriId AND x.Tamamlandi=1) UretimiTamamlananSeriSayisi
FROM dbo.UretimIsEmriAsamalari s JOIN dbo.UretimReceteAsamalari a ON a.Id=s.AsamaId
WHERE s.IsemriId=@id AND (@machine=0 OR s.AktifMakineId=@machine OR a.MakineId=@machine) ORDER BY s.Id
""", ct, ("@id", order), ("@machine", machine));
        foreach (var stage in stages)
        {
            // These assignments overwrite any same-named column that came from a.*. For example,
            // the recipe stage's Aciklama is replaced by the order's Aciklama.
            foreach (var name in new[] { "Aciklama","AnaBrmOrani","MalzemeId","KaliteKontrolId",
                "KaliteKontrolSorumlusu","Miktar","No","MiktarBasinaLotveKaliteKontrololsun",
                "ReceteId","Tarih","PlanlananBaslangicTarihi","PlanlananBitisTarihi" })
                stage[name] = header.GetValueOrDefault(name);
            stage["id"] = I(stage, "Id");
        }
        if (!context.CanPrices) { HidePrices(header); foreach (var stage in stages) HidePrices(stage); }
        await transaction.CommitAsync(ct);
        return new { header, stages };
    }

    /// <summary>
    /// Builds the full detail view for one stage, and optionally one serial, from the PanelRead
    /// snapshot. Personnel, work rows, serials, quality and automatic control results, documents,
    /// images and the produced total are all read in one transaction.
    /// </summary>
    internal async Task<object> PanelDetail(int order, int stage, int serial,
        CancellationToken ct)
    {
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead, ct);
        var s = await PanelRead(order, stage, serial, transaction, ct);
        // Every query below gets this same parameter set and uses only the names it references.
        // @stage is the work order stage row, while @definition is its recipe stage (AsamaId),
        // which owns the documents and images.
        var args = new[] { ("@order", (object)order), ("@stage", stage),
            ("@definition", I(s.Stage, "AsamaId")), ("@c", context.Company) };
        var personnel = await Rows(transaction,
            """
SELECT p.*,n.Adi PersonelAdi,l.SeriLotNo SeriLotNoDisplay FROM dbo.UretimAsamalariPersonel p
LEFT JOIN dbo.Personel n ON n.PersonelId=p.PersonelId
LEFT JOIN dbo.UretimSeriLot l ON l.Id=p.SeriLotId WHERE p.IsEmriAsamaId=@stage ORDER BY p.Id
""", ct, args);
        // Each personnel row gets a version from PanelRecordVersion, and SeriLotNo is replaced by
        // the serial number joined from UretimSeriLot.
        foreach (var row in personnel) { row["version"] = PanelRecordVersion(row);
            row["SeriLotNo"] = row.GetValueOrDefault("SeriLotNoDisplay"); }
        var works = await Rows(transaction,
            "SELECT a.*,m.Adi MakineAdi,l.SeriLotNo SeriNo FROM dbo.UretimAsamalari a LEFT JOIN dbo.Makineler m ON m.Id=a.MakineId LEFT JOIN dbo.UretimSeriLot l ON l.Id=a.UretimSeriLotId WHERE a.IsEmriId=@order AND a.AsamaIsEmriId=@stage ORDER BY a.Id",
            ct, args);
        // Only serials of the order's own material are listed.
        var serials = await Rows(transaction,
            "SELECT l.*,m.Adi [MalzemeAdı],a.Adi AktifAsama FROM dbo.UretimSeriLot l LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=l.MalzemeId AND m.SirketKodu=@c LEFT JOIN dbo.UretimIsEmriAsamalari s ON s.Id=l.IsEmriAsamaId LEFT JOIN dbo.UretimReceteAsamalari a ON a.Id=s.AsamaId WHERE l.IsEmriId=@order AND l.MalzemeId=@material ORDER BY l.Id",
            ct, args.Concat([("@material", I(s.Order, "MalzemeId"))]).ToArray());
        // Each serial row gets the order's description, date and number, plus a version from
        // PanelRecordVersion.
        foreach (var row in serials) {
            row["IsEmriAciklama"] = S(s.Order, "Aciklama");
            row["IsEmriTarih"] = s.Order.GetValueOrDefault("Tarih");
            row["IsemriNo"] = S(s.Order, "No"); row["version"] = PanelRecordVersion(row); }
        var quality = await Rows(transaction, """
SELECT q.*,k.No,k.Aciklama,l.LOTNO LotNo,s.SeriLotNo FROM dbo.UretimKaliteKontrolSonuc q
LEFT JOIN dbo.UretimKaliteKontrolKriterleri k ON k.Id=q.KaliteKontrolId AND k.SirketKodu=@c
LEFT JOIN dbo.TBL_DEPO_LOTURUNYERI l ON l.ID=q.LotId AND l.FIRMA=@c
LEFT JOIN dbo.UretimSeriLot s ON s.Id=q.UretimSeriLotId WHERE q.IsEmriId=@order ORDER BY q.Id
""", ct, args);
        var auto = await Rows(transaction, """
SELECT q.*,a.Adi Asama,s.SeriLotNo SeriLotNoDisplay FROM dbo.UretimOtoKontrolSonuc q
LEFT JOIN dbo.UretimReceteAsamalari a ON a.Id=q.AsamaId
LEFT JOIN dbo.UretimSeriLot s ON s.Id=q.UretimSeriLotId WHERE q.IsEmriId=@order ORDER BY q.Id
""", ct, args);
        foreach (var row in auto) {
            // The automatic control result's own Id is exposed as its No.
            row["No"] = I(row, "Id"); row["version"] = PanelRecordVersion(row);
            row["SeriLotNo"] = row.GetValueOrDefault("SeriLotNoDisplay"); }
        var documents = await Rows(transaction,
            "SELECT Id,DosyaAdi,Uzanti,Aciklama,BelgeTuruYazi FROM dbo.UretimReceteAsamalariDokumanBelge WHERE UretimReceteAsamaId=@definition ORDER BY Id",
            ct, args);
        var images = await Rows(transaction,
            "SELECT ID,GrupAdi FROM dbo.UretimReceteAsamaResimleri WHERE UretimReceteAsamaId=@definition ORDER BY GrupAdi,ID",
            ct, args);
        // ISNULL makes the total 0 when nothing has been produced yet, so the remaining quantity
        // equals AnaMiktari. With AnaMiktari 120 and 30 produced, remaining is 90; overproduction
        // gives a negative value.
        var produced = await Rows(transaction,
            "SELECT ISNULL(SUM(AnaMiktari),0) n FROM dbo.Uretimler WHERE IsEmriId=@order AND SirketKodu=@c AND Durumu=2", ct, args);
        var version = s.Version;
        // Prices are hidden on the order and definition after the version was taken. The stage and
        // serial objects are returned without price hiding.
        if (!context.CanPrices) { HidePrices(s.Order); HidePrices(s.Definition); }
        await transaction.CommitAsync(ct);
        return new { version, order = s.Order, stage = s.Stage, definition = s.Definition,
            serial = s.Serial, personnel, works, serials, quality, autoQuality = auto,
            documents, images, produced = N(produced.Single(), "n"),
            remaining = N(s.Order, "AnaMiktari") - N(produced.Single(), "n") };
    }

    /// <summary>
    /// Returns one stage image or document as a file. PanelRead with serial 0 checks access to the
    /// order and stage. The lookup is limited to the stage's recipe stage, so an id belonging to
    /// another stage is reported as access denied, the same as a missing row. A row with no content
    /// gives a 404 rule error.
    /// </summary>
    internal async Task<object> PanelFile(int order, int stage, int id, bool image,
        CancellationToken ct)
    {
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead, ct);
        var s = await PanelRead(order, stage, 0, transaction, ct);
        var row = (await Rows(transaction, image
            ? "SELECT img1 data FROM dbo.UretimReceteAsamaResimleri WHERE ID=@id AND UretimReceteAsamaId=@stage"
            : "SELECT Belge data,DosyaAdi FROM dbo.UretimReceteAsamalariDokumanBelge WHERE Id=@id AND UretimReceteAsamaId=@stage",
            ct, ("@id", id), ("@stage", I(s.Stage, "AsamaId")))).SingleOrDefault() ??
            throw new ErpAccessDeniedException();
        var bytes = row.GetValueOrDefault("data") as byte[] ??
            throw new BrivoVel.Application.CardRuleException(
                "Dosya içeriği bulunamadı.", 404);
        await transaction.CommitAsync(ct);
        // Images get a MIME type taken from their bytes and no download name. Documents are sent
        // as octet-stream, named by the stored file name without any directory part.
        return Results.File(bytes, image ? ErpCardAttachments.ImageMime(bytes) :
            "application/octet-stream", image ? null : Path.GetFileName(S(row, "DosyaAdi")));
    }

    /// <summary>
    /// Pages the company's personnel by code or name without a transaction. The count and the page
    /// are separate queries, so the total can drift from the rows if data changes between them.
    /// </summary>
    internal async Task<object> PanelPeople(string search, int page,
        CancellationToken ct, int size = 100)
    {
        // Page must be 0 or more, size between 1 and 500, and search at most 200 characters.
        if (page < 0 || size is < 1 or > 500 || search.Length > 200)
            throw new ArgumentException("Personel seçim filtresi geçersiz.");
        (string, object)[] args = [("@c", context.Company), ("@search", search),
            ("@pattern", "%" + search.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%"),
            ("@skip", checked(page * size)), ("@size", size)];
        // The pattern escapes [, % and _ so they match literally. For example, a search of 50%
        // becomes %50[%]%. An empty search matches every person.
        var countRows = await Rows(null, "SELECT COUNT(*) n FROM dbo.Personel WHERE SirketKodu=@c AND (@search=N'' OR Kodu LIKE @pattern OR Adi LIKE @pattern)", ct, args);
        var total = I(countRows.Single(), "n");
        var rows = await Rows(null,
            "SELECT PersonelId id,Kodu code,Adi name FROM dbo.Personel WHERE SirketKodu=@c AND (@search=N'' OR Kodu LIKE @pattern OR Adi LIKE @pattern) ORDER BY Kodu,PersonelId OFFSET @skip ROWS FETCH NEXT @size ROWS ONLY",
            ct, args);
        // For example, page 0 with size 100 and a total of 250 gives 100 < 250, so hasMore is
        // true; page 2 gives 300 < 250, false. Checked arithmetic throws on overflow instead of
        // wrapping.
        return new { items = rows, total, hasMore = checked((page + 1) * size) < total };
    }

    /// <summary>
    /// An id of 0 or less means no machine and is accepted. Any other id must name one machine of
    /// this company or a shared one. HOLDLOCK keeps that row locked until the transaction ends.
    /// </summary>
    private async Task PanelMachine(int id, SqlTransaction t, CancellationToken ct)
    {
        if (id > 0 && (await Rows(t, "SELECT Id FROM dbo.Makineler WITH(HOLDLOCK) WHERE Id=@id AND (SirketKodu=@c OR SirketKodu IS NULL)",
            ct, ("@id", id), ("@c", context.Company))).Count != 1) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Finds the stage's work row, or creates it when create is true, and returns its Id. With a
    /// serial it matches rows of that serial; without one it matches rows with DurumKodu 1. The
    /// lowest Id wins when several match. If none is found and create is false, a 409 rule error
    /// asks the user to reload.
    /// </summary>
    private async Task<int> PanelWork(PanelSnapshot s, SqlTransaction t, CancellationToken ct,
        bool create)
    {
        var serial = s.Serial is not null;
        // UPDLOCK with HOLDLOCK locks the searched range, so two concurrent callers cannot both
        // find nothing and both insert; the second one waits for the first to commit.
        var existing = await Rows(t,
            serial ? "SELECT * FROM dbo.UretimAsamalari WITH(UPDLOCK,HOLDLOCK) WHERE AsamaIsEmriId=@stage AND UretimSeriLotId=@serial ORDER BY Id"
                   : "SELECT * FROM dbo.UretimAsamalari WITH(UPDLOCK,HOLDLOCK) WHERE AsamaIsEmriId=@stage AND DurumKodu=1 ORDER BY Id",
            ct, ("@stage", I(s.Stage, "Id")), ("@serial", serial ? I(s.Serial!, "Id") : 0));
        if (existing.Count > 0) return I(existing[0], "Id");
        if (!create) throw new BrivoVel.Application.CardRuleException(
            "Aktif üretim çalışması bulunamadı. Yeniden yükleyin.", 409);
        // The new row starts as waiting (DurumKodu 0, "Bekliyor") with zero minutes and no
        // machine. The value returned by Write is used as the work id.
        return await Write(t, "UretimAsamalari", "Id", 0, new Dictionary<string, object?>
        {
            ["AsamaId"]=I(s.Stage,"AsamaId"),["AsamaIsEmriId"]=I(s.Stage,"Id"),
            ["IsEmriId"]=I(s.Order,"IsEmriId"),["UretimSeriLotId"]=serial?I(s.Serial!,"Id"):0,
            ["ToplamDakika"]=0m,["HazirlikToplamDakika"]=0m,["MakineId"]=0,
            ["DurumKodu"]=0,["DurumYazi"]="Bekliyor"
        }, ct);
    }

    /// <summary>
    /// Attaches personnel to a work row from the given start time. Each id must belong to the
    /// company, or the whole call throws access denied, leaving rollback to the caller. When unique
    /// is true, a person already on the same work and serial is not added again.
    /// </summary>
    private async Task PanelPersonnel(int[] ids, int work, PanelSnapshot s, DateTime start,
        SqlTransaction t, CancellationToken ct, bool unique)
    {
        // Distinct stops a repeated id in one call from adding two rows, even when unique is
        // false.
        foreach (var id in ids.Distinct())
        {
            if ((await Rows(t, "SELECT PersonelId FROM dbo.Personel WITH(HOLDLOCK) WHERE PersonelId=@id AND SirketKodu=@c",
                ct, ("@id", id), ("@c", context.Company))).Count != 1)
                throw new ErpAccessDeniedException();
            // ISNULL lets stored null serial ids match 0, the value used when no serial is
            // selected.
            if (!unique || (await Rows(t,
                "SELECT Id FROM dbo.UretimAsamalariPersonel WITH(UPDLOCK,HOLDLOCK) WHERE PersonelId=@p AND UretimAsamaId=@work AND ISNULL(SeriLotId,0)=@serial",
                ct, ("@p", id), ("@work", work), ("@serial", s.Serial is null ? 0 : I(s.Serial, "Id")))).Count == 0)
                await Write(t, "UretimAsamalariPersonel", "Id", 0,
                    new Dictionary<string, object?>{["PersonelId"]=id,["UretimAsamaId"]=work,
                        ["BaslamaZamani"]=start,["IsEmriAsamaId"]=I(s.Stage,"Id"),
                        ["SeriLotId"]=s.Serial is null?0:I(s.Serial,"Id")}, ct);
        }
    }

    /// <summary>
    /// Writes a business log entry against the order id, with the action prefixed by the panel
    /// label. The entry lists the order number, date, stage name, serial, description and, as
    /// İşlem, extra when given or the action otherwise.
    /// </summary>
    private Task PanelAudit(SqlTransaction t, PanelSnapshot s, string action,
        CancellationToken ct, bool deleted = false, string? extra = null) =>
        ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 9, 1,
            I(s.Order, "IsEmriId"), "Üretim Kontrol Paneli · " + action, false, ct, deleted,
            null, ErpBusinessLog.Fields(("İş Emri", S(s.Order, "No")),
                ("Tarih", s.Order.GetValueOrDefault("Tarih")),
                ("Aşama", S(s.Definition, "Adi")),
                ("Seri/Lot", s.Serial is null ? "" : S(s.Serial, "SeriLotNo")),
                ("Açıklama", S(s.Order, "Aciklama")), ("İşlem", extra ?? action)));
}
