/*
 * Deletes one stored parameter row, but only for an admin and only after the caller's scope and
 * the row's version still match what was opened. The row is read with update and hold locks inside
 * a serializable transaction, so no other session can change it between the version check and the
 * delete. The delete and its business-log entry commit together or not at all.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record PanoramaParameterDelete(int Id, string Version, string Scope);

internal static class PanoramaParameterCommands
{
    internal static async Task<object> Delete(SqlConnection db, int timeout, PanoramaParameterDelete input, BankContext context, bool admin, CancellationToken ct)
    {
        if (!admin) throw new ErpAccessDeniedException();
        if (input.Id <= 0) throw new ArgumentException("Silinecek kaynak firmayı seçin.");
        // The scope is the string user id, company and company id joined by colons (user 7,
        // company "A", company id 3 gives "7:A:3"), so a definition opened under another login or
        // company is refused.
        if (input.Scope != $"{context.UserId}:{context.Company}:{context.CompanyId}")
            throw new CardRuleException("Şirket/kullanıcı değişti. Tanımı yeniden açın.");
        using var tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var rows = await SqlRowReader.Read(db, tx, "SELECT * FROM dbo.PanaromaParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id", timeout, ct, ("@id", input.Id));
        var row = rows.SingleOrDefault() ?? throw new CardRuleException("Kaynak firma tanımı bulunamadı.");
        if (CashCardStore.Version(row) != input.Version)
            throw new CardRuleException("Firma tanımı değişti. Yeniden açın.");
        using var command = new SqlCommand("DELETE dbo.PanaromaParametre WHERE Id=@id", db, tx) { CommandTimeout = timeout };
        command.Parameters.AddWithValue("@id", input.Id);
        var affected = await command.ExecuteNonQueryAsync(ct);
        // Any count other than one throws before the commit, so disposing the transaction undoes
        // the delete and no log entry is kept.
        if (affected != 1) throw new CardRuleException("Firma tanımı silinemedi.");
        await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.UserName, 0, 0, input.Id,
            "Panorama kaynak firma tanımı silindi", false, ct, true, null, null, null);
        await tx.CommitAsync(ct);
        return new { deleted = true };
    }
}
