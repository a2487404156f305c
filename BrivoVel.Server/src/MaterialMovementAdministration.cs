/*
 * Lets administrators preview and change the consignment flags of one material movement line.
 * Preview returns a scope string and a hash of the row. Apply requires the caller to send both
 * back and checks them before writing. Apply re-reads the row under locks in a serializable
 * transaction and rejects it if the hash differs. It then updates the line, writes a Log entry
 * with the previous row and commits.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record MaterialMovementAdminContext(
    string Company,
    int CompanyId,
    int UserId,
    string UserName,
    bool Admin,
    CustomerAccess Access)
{
    /// <summary>
    /// Ties a confirmation to one user and company; for example, user 7 in company 3 gives "7:3".
    /// </summary>
    internal string Scope => $"{UserId}:{CompanyId}";
}

internal sealed record MaterialConsignmentCommand(
    string Action,
    string Scope,
    string Version,
    bool Confirmed = false);

internal sealed class MaterialMovementAdministrationStore(
    Microsoft.Data.SqlClient.SqlConnection connection,
    MaterialMovementAdminContext context,
    int timeout)
{
    /// <summary>
    /// Any change to any column changes this uppercase hex SHA-256 of the JSON-serialised row,
    /// which gives Apply its optimistic concurrency check.
    /// </summary>
    private static string Version(Dictionary<string, object?> row) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(row)));

    private async Task<Dictionary<string, object?>> Read(
        int id,
        short[] types,
        Microsoft.Data.SqlClient.SqlTransaction? transaction,
        CancellationToken ct)
    {
        // Every read, and so every preview and apply, is limited to administrators.
        if (!context.Admin) throw new ErpAccessDeniedException();
        using var command = new Microsoft.Data.SqlClient.SqlCommand
        {
            Connection = connection,
            Transaction = transaction,
            CommandTimeout = timeout
        };
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@company", context.Company);
        // Lock hints are added only inside a transaction, so the row stays locked from this read
        // until Apply commits.
        command.CommandText =
            "SELECT h.* FROM dbo.BelgeDetaylari h" +
            (transaction is null ? "" : " WITH(UPDLOCK,HOLDLOCK)") +
            " JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu " +
            "WHERE h.ID=@id AND h.SirketKodu=@company AND " +
            MaterialService.Scope(command, context.Access, "m") + " AND " +
            MaterialService.MovementScope(command, context.Access);
        var row = (await MaterialService.Read(command, ct)).SingleOrDefault();
        if (row is null) throw new ErpAccessDeniedException();
        // A row whose type is not in the allowed list gets the same access-denied response as a
        // missing row.
        if (!types.Contains(Convert.ToInt16(row["Turu"])))
        {
            throw new ErpAccessDeniedException();
        }
        return row;
    }

    /// <summary>
    /// Reads without a transaction or locks; the returned scope and version must be echoed back to
    /// Apply.
    /// </summary>
    internal async Task<object> Preview(int id, short[] types, CancellationToken ct)
    {
        var row = await Read(id, types, null, ct);
        return new
        {
            scope = context.Scope,
            version = Version(row),
            documentNo = Convert.ToString(row.GetValueOrDefault("No")),
            consignment = row.GetValueOrDefault("Emanet"),
            deductStock = row.GetValueOrDefault("EmanetStoktanDusulsun"),
            stockDirection = row.GetValueOrDefault("GirisCikisKodu")
        };
    }

    internal async Task<object> Apply(
        int id,
        short[] types,
        MaterialConsignmentCommand input,
        CancellationToken ct)
    {
        // Rejects a request from a different user or company scope, and any request that lacks
        // explicit confirmation.
        if (input.Scope != context.Scope || !input.Confirmed)
        {
            throw new ArgumentException("Emanet işlem onayı veya oturum kapsamı geçersiz.");
        }
        await using var transaction = await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);
        var t = (Microsoft.Data.SqlClient.SqlTransaction)transaction;
        var row = await Read(id, types, t, ct);
        // The row changed after the preview, so the caller must reopen the operation and get a
        // fresh version.
        if (input.Version != Version(row))
        {
            throw new BrivoVel.Application.CardRuleException(
                "Malzeme hareketi değişmiş; işlemi yeniden açın.", 409);
        }
        var type = Convert.ToInt16(row["Turu"]);
        // The new flag values come from the shared rule class; a null direction stays null.
        var state = BrivoVel.Application.MaterialConsignmentRules.Apply(
            new BrivoVel.Application.MaterialConsignmentState(
                row.GetValueOrDefault("Emanet") as bool?,
                row.GetValueOrDefault("EmanetStoktanDusulsun") as bool?,
                row.GetValueOrDefault("GirisCikisKodu") is { } raw
                    ? Convert.ToInt16(raw) : null),
            type,
            input.Action);
        await SqlRecordWriter.Write(connection, t, "BelgeDetaylari", "ID", id,
            new Dictionary<string, object?>
            {
                ["Emanet"] = state.Consignment,
                ["EmanetStoktanDusulsun"] = state.DeductStock,
                ["GirisCikisKodu"] = state.Direction,
                ["DuzeltenKullaniciId"] = context.UserId,
                ["DuzeltenKullaniciAdiSoyadi"] = WebAppAudit.UserLabel(context.UserName),
                ["DuzeltmeZamani"] = DateTime.Now
            }, timeout, ct);
        // ID 0 is passed for the new Log row. Types up to 9 are logged under module 3, and all
        // others under module 1.
        await SqlRecordWriter.Write(connection, t, "Log", "ID", 0,
            new Dictionary<string, object?>
            {
                ["Tarih"] = DateTime.Now,
                ["Header"] = "Web App · Malzeme Hareketi Emanet İşlemi · " + input.Action,
                ["Details"] = "Web App · Hareket: " + id,
                ["KullaniciId"] = context.UserId,
                ["KullaniciAdiSoyadi"] = WebAppAudit.UserLabel(context.UserName),
                ["SirketKodu"] = context.Company,
                ["ModuleNo"] = type <= 9 ? 3 : 1,
                ["ProgramNo"] = 1,
                ["KayitId"] = row.GetValueOrDefault("BelgeId") ?? id,
                ["Ekleme"] = false,
                ["Degistirme"] = true,
                ["Silme"] = false,
                ["OncekiHaliHtml"] = BrivoVel.Application.RecordAuditHtml.Create(
                    "Malzeme hareketi önceki hali",
                    row,
                    Array.Empty<Dictionary<string, object?>>(),
                    context.Company,
                    WebAppAudit.UserLabel(context.UserName))
            }, timeout, ct);
        // If any earlier step throws, disposing the uncommitted transaction rolls it back, so the
        // line update and the log entry are saved together or not at all.
        await transaction.CommitAsync(ct);
        return new { id, changed = true };
    }
}
