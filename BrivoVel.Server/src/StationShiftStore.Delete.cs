/*
 * Guards shift deletion. DemandNoMovements throws a CardRuleException as soon as it finds that the
 * shift has any income, expense or credit row, an attached document, or an automation sale detail.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class StationShiftStore
{
    private async Task DemandNoMovements(int id, SqlTransaction tx, CancellationToken ct)
    {
        // The tables are checked in this order, so a shift with several kinds of rows gets the
        // movement message first.
        foreach (var table in new[] { "IstasyonVardiyaGelirleri", "IstasyonVardiyaGiderleri", "IstasyonVardiyaVeresiye" })
        {
            // UPDLOCK,HOLDLOCK keeps the checked range locked until the caller's transaction ends,
            // so rows cannot be added for this shift while it is being deleted. TOP(1) is enough
            // because only existence matters.
            var rows = await Rows(tx, $"SELECT TOP(1) Id FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE VardiyaId=@id", ct, ("@id", id));
            if (rows.Count > 0) throw new CardRuleException("Hareketi bulunan vardiya silinemez. Önce ilgili tahsilat, gider veya veresiye kaydını kendi işleminden geri alın.");
        }
        var attachments = await Rows(tx, "SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE IstasyonVardiyaId=@id", ct, ("@id", id));
        if (attachments.Count > 0) throw new CardRuleException("Belgesi bulunan vardiya silinemez. Önce ilgili belgeyi kendi işleminden geri alın.");
        var fuel = await Rows(tx, "SELECT TOP(1) Id FROM dbo.IstasyonVardiyaDetay WITH(UPDLOCK,HOLDLOCK) WHERE VardiyaId=@id", ct, ("@id", id));
        if (fuel.Count > 0) throw new CardRuleException("Otomasyon satışları bulunan vardiyada önce güvenli Geri Al işlemini uygulayın. Satışlar Sil komutuyla kaldırılmadı.");
    }
}
