/*
 * Keeps a one-to-one link between a shift collection of type 6 and a company bank receipt of type
 * 2 in WebStationBankReceiptLink, always inside a transaction on the same connection. Ensure
 * validates both sides and refuses a receipt already tied to another collection. It returns an
 * existing identical link or inserts a new one with a fresh Version guid. Demand reads the stored
 * link and validates it again. Remove deletes the row only when collection, receipt, company and
 * Version still all match, so a caller first obtains the link from Ensure or Demand and then
 * passes it to Remove.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Version identifies one inserted link row, so Remove can tell whether the row it deletes is the
/// one that was read.
/// </summary>
internal sealed record StationBankReceiptLink(int CollectionId, int BankReceiptId, Guid Version);
internal sealed class StationBankReceiptLinks {
    SqlConnection connection;
    string company;
    int timeout;
    public StationBankReceiptLinks(SqlConnection connection, string company, int timeout) {
        this.connection = connection;
        this.company = company;
        this.timeout = timeout;
    }
    void Transaction(SqlTransaction tx) { if (!ReferenceEquals(tx.Connection, connection)) throw new ArgumentException("Vardiya banka bağlantısı aynı işlem içinde kaydedilmelidir."); }
    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
        => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    async Task Validate(int collection, int bank, SqlTransaction tx, CancellationToken ct) {
        Transaction(tx);
        if (collection <= 0 || bank <= 0) throw new ArgumentException("Vardiya tahsilatı ve banka fişi kimlikleri geçersiz.");
        // The collection must be of type 6, and its shift must belong to the company by the
        // warehouse-or-override rule. UPDLOCK,HOLDLOCK lock the collection row until commit.
        var exists = await Rows(tx, "SELECT g.Id FROM dbo.IstasyonVardiyaGelirleri g WITH(UPDLOCK,HOLDLOCK) JOIN dbo.IstasyonVardiya v WITH(HOLDLOCK) ON v.Id=g.VardiyaId LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id  WHERE g.Id=@collection AND g.Tur=6 AND ((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company))", ct, ("@collection", collection), ("@company", company));
        if (exists.Count != 1) throw new ErpAccessDeniedException();
        var receipt = await Rows(tx, "SELECT ID FROM dbo.BankaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@bank AND SirketKodu=@company AND Turu=2", ct, ("@bank", bank), ("@company", company));
        // A missing or retyped receipt is a 409 conflict, while a collection outside the company
        // is access denied.
        if (receipt.Count != 1) throw new CardRuleException("Havale tahsilatının bu şirketteki Gelen EFT fişi bulunamadı veya fiş türü değişmiş. Mali kayıt değiştirilmedi.", 409, null);
    }
    internal async Task<StationBankReceiptLink> Ensure(int collection, int bank, int user, SqlTransaction tx, CancellationToken ct) {
        await Validate(collection, bank, tx, ct);
        // UPDLOCK,HOLDLOCK on this range make concurrent Ensure calls for the same receipt wait
        // for each other, so two collections cannot both claim it.
        var other = await Rows(tx, "SELECT TOP(1) CollectionId FROM dbo.WebStationBankReceiptLink WITH(UPDLOCK,HOLDLOCK) WHERE BankReceiptId=@bank AND CollectionId<>@collection", ct, ("@bank", bank), ("@collection", collection));
        if (other.Count > 0) throw new CardRuleException("Banka fişi başka bir vardiya tahsilatına bağlı; bağlantı kaydedilemedi.", 409, null);
        var found = (await Rows(tx, "SELECT BankReceiptId,CompanyCode,Version FROM dbo.WebStationBankReceiptLink WITH(UPDLOCK,HOLDLOCK) WHERE CollectionId=@collection", ct, ("@collection", collection))).SingleOrDefault();
        if (found is not null) {
            // An existing link is returned unchanged only if it has the same company and receipt.
            // A link is never repointed to another receipt.
            if (!string.Equals(Convert.ToString(found["CompanyCode"]), company, StringComparison.Ordinal) || Convert.ToInt32(found["BankReceiptId"]) != bank) throw new CardRuleException("Havale tahsilatının banka fişi bağlantısı değiştirilemez. Listeyi yenileyin.", 409, null);
            return new(collection, bank, (Guid)found["Version"]!);
        }
        // Each new link gets its own Version, which Remove later requires.
        var version = Guid.NewGuid();
        await Rows(tx, "INSERT dbo.WebStationBankReceiptLink(CollectionId,BankReceiptId,CompanyCode,Version,CreatedAt,CreatedBy) VALUES(@collection,@bank,@company,@version,SYSDATETIME(),@user)", ct, ("@collection", collection), ("@bank", bank), ("@company", company), ("@version", version), ("@user", user));
        return new(collection, bank, version);
    }
    internal async Task<StationBankReceiptLink> Demand(int collection, SqlTransaction tx, CancellationToken ct) {
        Transaction(tx);
        if (collection <= 0) throw new ArgumentException("Havale tahsilatı seçin.");
        var found = (await Rows(tx, "SELECT BankReceiptId,CompanyCode,Version FROM dbo.WebStationBankReceiptLink WITH(UPDLOCK,HOLDLOCK) WHERE CollectionId=@collection", ct, ("@collection", collection))).SingleOrDefault();
        // Without a stored link no receipt is guessed, so the delete or reversal stops here.
        if (found is null) throw new CardRuleException("Eski havale tahsilatının kesin banka fişi ilişkisi bulunmuyor. Otomatik eşleme yapılmadı; silme veya geri alma tamamlanamadı.", 409, null);
        // A link saved under another company is treated as access denied, not as a missing link.
        if (!string.Equals(Convert.ToString(found["CompanyCode"]), company, StringComparison.Ordinal)) throw new ErpAccessDeniedException();
        var bank = Convert.ToInt32(found["BankReceiptId"]);
        // Validating again catches a receipt that was deleted or changed type after the link was
        // made.
        await Validate(collection, bank, tx, ct);
        return new(collection, bank, (Guid)found["Version"]!);
    }
    internal async Task Remove(StationBankReceiptLink link, SqlTransaction tx, CancellationToken ct) {
        Transaction(tx);
        using var cmd = new SqlCommand("DELETE dbo.WebStationBankReceiptLink WHERE CollectionId=@collection AND BankReceiptId=@bank AND CompanyCode=@company AND Version=@version", connection, tx) { CommandTimeout = timeout };
        cmd.Parameters.AddWithValue("@collection", link.CollectionId); cmd.Parameters.AddWithValue("@bank", link.BankReceiptId); cmd.Parameters.AddWithValue("@company", company); cmd.Parameters.AddWithValue("@version", link.Version);
        int changed = await cmd.ExecuteNonQueryAsync(ct);
        // Zero rows means the link was removed or replaced with a new Version since it was read.
        if (changed != 1) throw new CardRuleException("Havale tahsilatının banka fişi bağlantısı değişmiş; işlem geri alındı.", 409, null);
    }
}
