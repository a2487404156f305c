using System.Data.Common;

namespace BrivoVel.Server.Nostalgic;

internal static class NostaljikBelgeBaslikSql
{
    public const string CrossApply = "CROSS APPLY (\r\n    SELECT\r\n        bel.BelgeId,\r\n        bel.Tarih,\r\n        bel.No,\r\n        bel.CariId,\r\n        bel.PlasiyerId,\r\n        bel.Durumu,\r\n        bel.Aciklama\r\n    FROM Belgeler bel\r\n    WHERE ISNULL(bd.Turu, 0) <= 10\r\n      AND bel.BelgeId = bd.BelgeId\r\n    UNION ALL\r\n    SELECT\r\n        mf.Id,\r\n        mf.Tarih,\r\n        mf.No,\r\n        mf.CariId,\r\n        mf.PlasiyerId,\r\n        mf.Durumu,\r\n        mf.Aciklama\r\n    FROM MalzemeFisleri mf\r\n    WHERE ISNULL(bd.Turu, 0) > 10\r\n      AND mf.Id = bd.BelgeId\r\n) b";
}
