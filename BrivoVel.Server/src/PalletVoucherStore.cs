/*
 * Reads and writes pallet vouchers, which are a header row in PaletFisleri with line rows in
 * PaletHareket, always scoped to the context's company and filtered by the user's department and
 * customer authorization code. Queries go through the private Read helper, which binds @company
 * for every statement. Open hands the client a Version string; Save and Command open a
 * serializable transaction on the shared connection and call Read(id, t) to lock and re-read the
 * voucher. They reject the call if that Version no longer matches, then write through the
 * schema-checked Write, log an Audit row and commit.
 */
using System.Data;

using Microsoft.Data.SqlClient;

using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Every member runs its SQL on the same connection c, so the transactions begun here and the
/// commands they enlist must all use that connection.
/// </summary>
internal sealed class PalletVoucherStore(SqlConnection c, BankContext context, int timeout)
{
    private SqlConnection c = c;
    private BankContext context = context;
    private int timeout = timeout;

    private Task<List<Dictionary<string, object?>>> Read(SqlTransaction? t, string sql, CancellationToken ct
        , params (string, object?)[] p) =>
        SqlRowReader.Read(this.c, t, sql, this.timeout, ct
            , p.Prepend(("@company", this.context.Company)).ToArray());

    private bool Department(object? value) => this.context.Access.Unrestricted
        || this.context.Access.Departments.Contains(Convert.ToString(value));

    /// <summary>
    /// A customer row is visible when access is unrestricted, when it has no YetkiKodu key or the
    /// value is empty, or when the code is in Codes. For example, a row with YetkiKodu "" is
    /// visible to everyone, but "A1" is visible only if Codes contains "A1".
    /// </summary>
    private bool Customer(Dictionary<string, object?> r) => this.context.Access.Unrestricted
        || string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("YetkiKodu")))
        || this.context.Access.Codes.Contains(Convert.ToString(r["YetkiKodu"]));

    /// <summary>
    /// The LEFT JOIN keeps vouchers without a customer, whose null YetkiKodu then passes Customer.
    /// Department and customer filtering happen in memory after the full company list is read.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct) => (await Read(null
        , "SELECT f.FisId id,f.No,f.Tarih,f.BelgeNo,f.Ozelkod,f.BolumKodu,f.Turu,f.Durumu,f.Tutar,f.Aciklama,c.Kodu CariKodu,c.Adi CariAdi,c.YetkiKodu FROM dbo.PaletFisleri f LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company WHERE f.SirketKodu=@company ORDER BY f.FisId"
        , ct)).Where(r => this.Department(r["BolumKodu"]) && this.Customer(r)).Select(r =>
    {
        r["TuruSozel"] = PalletReports.TypeName(Convert.ToInt32(r["Turu"]));
        // A null Durumu counts as 0 and reads "Geçerli", 1 reads "İptal Edildi", and any other
        // value gives an empty string.
        r["DurumuYazi"] = Convert.ToInt32(r["Durumu"] ?? 0) == 0 ? "Geçerli"
            : Convert.ToInt32(r["Durumu"]) == 1 ? "İptal Edildi" : "";
        return r;
    }).ToList();

    /// <summary>
    /// When t is given, the header and line reads take UPDLOCK,HOLDLOCK, so the rows stay locked
    /// until that transaction ends; with a null t (as in Open) the reads are plain.
    /// </summary>
    internal async Task<(Dictionary<string, object?> H, List<Dictionary<string, object?>> L, string Version)>
        Read(int id, SqlTransaction? t, CancellationToken ct)
    {
        // A missing header, whether the id does not exist or belongs to another company, is
        // reported as access denied rather than not found.
        var h = (await Read(t, "SELECT * FROM dbo.PaletFisleri " + (t == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")
                + " WHERE FisId=@id AND SirketKodu=@company", ct, ("@id", id))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        if (!this.Department(h["BolumKodu"])) throw new ErpAccessDeniedException();
        // Only a positive CariId loads the customer; a missing customer row or a disallowed code
        // makes the whole voucher inaccessible. CariKodu and CariAdi are copied onto the header
        // for callers such as Command's audit text.
        if (Convert.ToInt32(h["CariId"] ?? 0) > 0)
        {
            var cr = (await Read(t
                , "SELECT CariId,Kodu,Adi,Aktif,YetkiKodu FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company"
                , ct, ("@id", h["CariId"]))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!this.Customer(cr)) throw new ErpAccessDeniedException();
            h["CariKodu"] = cr["Kodu"];
            h["CariAdi"] = cr["Adi"];
        }
        var l = await Read(t
            , "SELECT h.*,p.Kodu,p.Adi FROM dbo.PaletHareket h " + (t == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")
                + " LEFT JOIN dbo.PaletKartlari p ON p.PaletId=h.PaletId AND p.SirketKodu=@company"
                + " WHERE h.FisId=@id ORDER BY h.Id", ct, ("@id", id));
        // Lines are selected by FisId alone, so this check rejects the voucher with a 409 if any
        // line has another company or a Turu different from the header's.
        if (l.Any(r => Convert.ToString(r["SirketKodu"]) != this.context.Company
            || Convert.ToInt32(r["Turu"]) != Convert.ToInt32(h["Turu"])))
            throw new CardRuleException("Palet fişi kalem bağlantıları uyuşmuyor.", 409);
        // The version is computed over the header followed by its lines, so a change to either
        // should make a stale Version from Open fail the comparison in Save or Command.
        return (h, l, SqlMaterialCreationStore.Version(l.Prepend(h)));
    }

    internal async Task<object> Open(int id, CancellationToken ct)
    {
        var voucher = await this.Read(id, null, ct);
        return new
        {
            Header = voucher.H
            ,
            Lines = voucher.L
            ,
            Version = voucher.Version
        };
    }

    /// <summary>
    /// Customers are filtered by authorization code but include inactive ones; cards are limited
    /// only by company.
    /// </summary>
    internal async Task<object> Lookups(CancellationToken ct) => new
    {
        Customers = (await Read(null
                , "SELECT CariId id,Kodu code,Adi name,Aktif active,YetkiKodu FROM dbo.Cariler WHERE SirketKodu=@company ORDER BY Kodu,CariId"
                , ct)).Where(this.Customer)
        ,
        Cards = await Read(null, "SELECT PaletId id,Kodu code,Adi name,AlisFiyati,SatisFiyati"
            + " FROM dbo.PaletKartlari WHERE SirketKodu=@company ORDER BY Kodu,PaletId", ct)
    };

    /// <summary>
    /// The table schema is read and the values validated on each call, with id == 0 marking an
    /// insert. The writer's result is returned, and Save uses it as the voucher's FisId.
    /// </summary>
    private async Task<int> Write(SqlTransaction t, string table, string key, int id
        , Dictionary<string, object?> v, CancellationToken ct)
    {
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(this.c, t, table, this.timeout, ct), v, id == 0);
        return await SqlRecordWriter.Write(this.c, t, table, key, id, v, this.timeout, ct, null, null);
    }

    internal Task<ErpNumberOption[]> Numbers(int type, string department, CancellationToken ct)
    {
        PalletVouchers.Type(type);
        if (!this.Department(department)) throw new ErpAccessDeniedException();
        return ErpNumbering.Read(this.c, null, new ErpNumberScope(this.context.Company, this.context.UserId
            , department, 27, type), ct, false);
    }

    /// <summary>
    /// This uses scope value 3 where Numbers uses 27, and yields the first option's preview or an
    /// empty string when there are no options.
    /// </summary>
    internal async Task<string> CopyNumber(int type, string department, CancellationToken ct)
    {
        PalletVouchers.Type(type);
        if (!this.Department(department)) throw new ErpAccessDeniedException();
        var options = await ErpNumbering.Read(this.c, null, new ErpNumberScope(this.context.Company, this.context.UserId
            , department, 3, type), ct, false);
        return options.FirstOrDefault()?.Preview ?? "";
    }

    /// <summary>
    /// Under a serializable transaction, "manual" mode takes the first option, while any other mode
    /// must match both Mode and TemplateId. SingleOrDefault throws if two options match.
    /// </summary>
    internal async Task<ErpNumberOption> NextNumber(PalletNumberRequest input, CancellationToken ct)
    {
        PalletVouchers.Type(input.Type);
        if (!this.Department(input.Department)) throw new ErpAccessDeniedException();
        await using var transaction = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var scope = new ErpNumberScope(this.context.Company, this.context.UserId, input.Department, 27, input.Type);
        var options = await ErpNumbering.Read(c, transaction, scope, ct, true);
        var selected = input.Mode == "manual" ? options.FirstOrDefault()
            : options.SingleOrDefault(n => n.Mode == input.Mode && n.Id == input.TemplateId);
        if (selected == null || selected.Preview == "")
            throw new CardRuleException("Geçerli bir ERP numara şablonu seçin.");
        // Only when the client still shows the current preview is that number consumed and logged.
        // The options are then re-read so the returned option carries the following preview;
        // otherwise the selection is returned unchanged.
        if (input.Current == selected.Preview)
        {
            await ErpNumbering.Consume(c, transaction, scope, selected.Mode, selected.Id, selected.Preview, ct, false);
            await this.Audit(transaction, 0, false, false
                , "Yeni Numara Ver · Tür: " + input.Type + " · Önceki numara: " + selected.Preview, ct);
            options = await ErpNumbering.Read(c, transaction, scope, ct, false);
            selected = options.Single(n => n.Id == selected.Id && n.Mode == selected.Mode);
        }
        // The commit also runs when nothing was consumed, ending the transaction begun above.
        await transaction.CommitAsync(ct);
        return selected;
    }

    internal async Task<object> Save(PalletVoucherSave i, CancellationToken ct)
    {
        PalletVouchers.Validate(i);
        if (!this.Department(i.Department)) throw new ErpAccessDeniedException();
        await using var t = (SqlTransaction)await this.c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The number is checked for duplicates only for a new voucher, or, as set below, when an
        // existing voucher's number changes.
        bool checkNumber = i.Id == 0;
        if (i.Id > 0)
        {
            var old = await this.Read(i.Id, t, ct);
            // A Version mismatch means the voucher changed since it was opened and fails with 409.
            // The type cannot change here; Command's convert action handles that.
            if (old.Version != i.Version) throw new CardRuleException("Palet fişi değişti. Yeniden açın.", 409);
            if (Convert.ToInt32(old.H["Turu"]) != i.Type)
                throw new CardRuleException("Tür dönüşümü ayrı komuttan yapılmalıdır.");
            checkNumber = Convert.ToString(old.H["No"]) != i.Number;
            if (i.Status is not (0 or 1) && Convert.ToInt32(old.H["Durumu"]) != i.Status)
                throw new CardRuleException("Geçerli veya İptal Edildi durumunu seçin.");
        }
        else if (i.Status is not (0 or 1)) throw new CardRuleException("Geçerli veya İptal Edildi durumunu seçin.");
        // The customer row is locked for the rest of the transaction; being inactive blocks only
        // new vouchers, so existing ones can still be saved.
        if (i.CustomerId > 0)
        {
            var cr = (await this.Read(t
                , "SELECT CariId,YetkiKodu,Aktif FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company"
                , ct, ("@id", i.CustomerId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!this.Customer(cr)) throw new ErpAccessDeniedException();
            if (i.Id == 0 && cr["Aktif"] is bool a && !a) throw new CardRuleException("Cari hesap aktif değil.");
        }
        // Numbers are unique per company and type; FisId<>@id excludes the voucher itself, and a
        // new voucher passes id 0.
        if (checkNumber && (await this.Read(t, "SELECT FisId FROM dbo.PaletFisleri WITH(UPDLOCK,HOLDLOCK)"
                + " WHERE SirketKodu=@company AND No=@no AND Turu=@type AND FisId<>@id", ct
                , ("@no", i.Number), ("@type", i.Type), ("@id", i.Id))).Count > 0)
            throw new CardRuleException("Bu numaralı palet fişi kayıtlı.", 409);
        // Every company card id is loaded into a set, and any line naming an unknown card is
        // treated as access denied.
        var cards = (await this.Read(t
            , "SELECT PaletId FROM dbo.PaletKartlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company", ct))
            .Select(r => Convert.ToInt32(r["PaletId"])).ToHashSet();
        if (i.Lines.Any(l => !cards.Contains(l.PalletId))) throw new ErpAccessDeniedException();
        byte[]? image = null;
        // Invalid base64 becomes a rule error, and a decoded image over 5,000,000 bytes is
        // rejected. With no signature, image stays null and is still written to TeslimAlanImage.
        if (!string.IsNullOrEmpty(i.Signature))
        {
            try { image = Convert.FromBase64String(i.Signature); }
            catch (FormatException) { throw new CardRuleException("İmza görüntüsü geçersiz."); }
            if (image.Length > 5000000)
                throw new CardRuleException("İmza en fazla 5 MB olabilir.");
        }
        decimal total = PalletVouchers.Total(i.Lines);
        var h = new Dictionary<string, object?>
        {
            ["No"] = i.Number, ["Tarih"] = i.Date, ["Turu"] = i.Type, ["Durumu"] = i.Status
            , ["BelgeNo"] = i.DocumentNumber ?? "", ["Ozelkod"] = i.SpecialCode ?? ""
            , ["BolumKodu"] = i.Department, ["CariId"] = i.CustomerId
            , ["Aciklama"] = i.Description ?? "", ["Tutar"] = total, ["TeslimAlanImage"] = image
            , ["SirketKodu"] = this.context.Company
        };
        int id = await this.Write(t, "PaletFisleri", "FisId", i.Id, h, ct);
        // The number is consumed only for new vouchers and inside the same transaction, so
        // disposing t without a commit leaves it unconsumed.
        if (i.Id == 0)
            await ErpNumbering.Consume(this.c, t, new ErpNumberScope(this.context.Company, this.context.UserId
                , i.Department, 27, i.Type), i.NumberMode, i.NumberTemplateId, i.Number, ct, false);
        // All existing lines are deleted and reinserted on every save, so line Ids change each
        // time.
        await using (SqlCommand cmd = new("DELETE dbo.PaletHareket WHERE FisId=@id AND SirketKodu=@company", this.c, t))
        {
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@company", this.context.Company);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        foreach (var line in i.Lines)
        {
            decimal q = ErpDecimalText.Required(line.Quantity);
            // Zero-quantity lines are skipped and so vanish from the voucher. Price is parsed only
            // for the kept lines; for example, 12 × 2.50 stores Brut 30.00.
            if (q == 0) continue;
            decimal price = ErpDecimalText.Required(line.Price);
            await this.Write(t, "PaletHareket", "Id", 0, new Dictionary<string, object?>
            {
                ["FisId"] = id, ["PaletId"] = line.PalletId, ["No"] = i.Number, ["Tarih"] = i.Date
                , ["Turu"] = i.Type, ["CariId"] = i.CustomerId, ["SirketKodu"] = this.context.Company
                , ["Miktar"] = q, ["BrmFiyati"] = price, ["Brut"] = q * price
                , ["GirisCikisKodu"] = PalletVouchers.Direction(i.Type, i.Status)
            }, ct);
        }
        // A new voucher is logged as an addition and an edit as a change.
        await this.Audit(t, id, i.Id == 0, false, $"No: {i.Number} · Tarih: {i.Date:d}"
            + $" · Tür: {PalletReports.TypeName(i.Type)} · Tutar: {total:N2} TL", ct);
        await t.CommitAsync(ct);
        return new { Id = id };
    }

    internal async Task<object> Command(PalletVoucherCommand i, CancellationToken ct)
    {
        // Unknown actions are rejected before any transaction is opened, and the type is validated
        // only for convert.
        if (i.Action is not ("delete" or "convert")) throw new CardRuleException("Palet fişi komutu geçersiz.");
        if (i.Action == "convert") PalletVouchers.Type(i.Type);
        await using var t = (SqlTransaction)await this.c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var old = await this.Read(i.Id, t, ct);
        if (old.Version != i.Version) throw new CardRuleException("Palet fişi değişti. Yeniden açın.", 409);
        if (i.Action == "convert")
        {
            // The existing number must stay unique under the new type, using the same rule Save
            // applies.
            if ((await this.Read(t, "SELECT FisId FROM dbo.PaletFisleri WITH(UPDLOCK,HOLDLOCK)"
                    + " WHERE SirketKodu=@company AND No=@no AND Turu=@type AND FisId<>@id", ct
                    , ("@no", old.H["No"]), ("@type", i.Type), ("@id", i.Id))).Count > 0)
                throw new CardRuleException("Bu numaralı palet fişi kayıtlı.", 409);
            await this.Write(t, "PaletFisleri", "FisId", i.Id, new Dictionary<string, object?>
            {
                ["Turu"] = i.Type
            }, ct);
            // Each line gets the new Turu and a direction recomputed from the new type and the
            // stored status (null as 0). This keeps the header and line types equal, as Read
            // requires.
            foreach (var r in old.L)
                await this.Write(t, "PaletHareket", "Id", Convert.ToInt32(r["Id"])
                    , new Dictionary<string, object?>
                    {
                        ["Turu"] = i.Type
                        , ["GirisCikisKodu"] = PalletVouchers.Direction(i.Type, Convert.ToInt32(old.H["Durumu"] ?? 0))
                    }, ct);
        }
        else
        {
            // The guard is awaited before anything is removed; lines are deleted before the header
            // in one batch.
            await SqlWarehouseDeleteGuard.Demand(this.c, t, this.timeout
                , "PaletFisleri", "PaletHareket", ct);
            await using SqlCommand cmd = new("DELETE dbo.PaletHareket WHERE FisId=@id AND SirketKodu=@company;"
                + " DELETE dbo.PaletFisleri WHERE FisId=@id AND SirketKodu=@company", this.c, t);
            cmd.Parameters.AddWithValue("@id", i.Id);
            cmd.Parameters.AddWithValue("@company", this.context.Company);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // The text is built from the header read before the change; GetValueOrDefault covers
        // vouchers without a customer, which lack CariKodu and CariAdi.
        await this.Audit(t, i.Id, false, i.Action == "delete", $"Tarih: {old.H["Tarih"]} · No: {old.H["No"]}"
            + $" · Tür: {PalletReports.TypeName(Convert.ToInt32(old.H["Turu"]))} · Tutar: {old.H["Tutar"]} TL"
            + $" · Cari: {old.H.GetValueOrDefault("CariKodu")} {old.H.GetValueOrDefault("CariAdi")}"
            + $" · Açıklama: {old.H["Aciklama"]}" + (i.Action == "convert" ? $" · Yeni tür: {i.Type}" : ""), ct);
        await t.CommitAsync(ct);
        return new { i.Id };
    }

    /// <summary>
    /// The log row is written in the caller's transaction, so it commits or rolls back with the
    /// change. Degistirme is set only when neither add nor delete is, and ModuleNo matches the 27
    /// used in the numbering scopes.
    /// </summary>
    private Task<int> Audit(SqlTransaction t, int id, bool add, bool delete, string detail,
        CancellationToken ct) => SqlRecordWriter.Write(this.c, t, "Log", "ID", 0, new Dictionary<string, object?>
        {
            ["Tarih"] = DateTime.Now
            ,
            ["Header"] = "Web App · Palet Fişleri"
            ,
            ["Details"] = "Web App · " + detail
            ,
            ["KullaniciId"] = this.context.UserId
            ,
            ["KullaniciAdiSoyadi"] = this.context.UserName + " · Web App"
            ,
            ["ModuleNo"] = 27
            ,
            ["ProgramNo"] = 1
            ,
            ["KayitId"] = id
            ,
            ["SirketKodu"] = this.context.Company
            ,
            ["Ekleme"] = add
            ,
            ["Degistirme"] = !add && !delete
            ,
            ["Silme"] = delete
        }, this.timeout, ct, null, null);
}
