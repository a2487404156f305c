/*
 * Serves three home-page panels from raw SQL: daily totals for admins, the user's to-do list and
 * recent company notifications. Read loads the session, checks the filter and admin rights, and
 * picks the query by section. It then binds one shared parameter set and copies each row into a
 * column-name dictionary, with NULL becoming null. Task rows also get a canDelete flag. Tasks run
 * on the system connection and the other panels run on the company connection.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed class HomeRailStore(FormMenu menu, ErpDatabaseSettings settings)
{
    internal const string DailySql = @"SELECT
(SELECT ISNULL(SUM(ISNULL(Net,0)),0) FROM dbo.Siparisler WHERE SirketKodu=@company AND Turu=2 AND Tarih>=@today AND Tarih<DATEADD(day,1,@today) AND ISNULL(Durumu,0)=0) orders,
(SELECT ISNULL(SUM(CASE WHEN Turu IN(7,8,9) THEN ISNULL(Net,0) WHEN Turu=3 THEN -ISNULL(Net,0) ELSE 0 END),0) FROM dbo.Belgeler WHERE SirketKodu=@company AND Tarih>=@today AND Tarih<DATEADD(day,1,@today) AND ISNULL(Durumu,0)=0) sales,
(SELECT ISNULL(SUM(Alacak),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND Tarih>=@today AND Tarih<DATEADD(day,1,@today) AND ISNULL(GirisCikisKodu,0)<>0 AND Turu IN(1,2,61,65,71,72,75,38) AND ISNULL(Alacak,0)>0) collections,
(SELECT ISNULL(SUM(Borc),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND Tarih>=@today AND Tarih<DATEADD(day,1,@today) AND ISNULL(GirisCikisKodu,0)<>0 AND Turu IN(10,11,62,66,73,74,76) AND ISNULL(Borc,0)>0) payments,
(SELECT COUNT(1) FROM dbo.MalzemeAmbarParametreleri p INNER JOIN dbo.Malzemeler m ON m.MalzemeId=p.MalzemeId WHERE m.SirketKodu=@company AND ISNULL(m.Aktif,1)=1 AND ISNULL(p.GuvenliStok,0)>0) stock";

    internal const string TasksSql = @"SELECT t.Id id,t.Konu title,t.Detay detail,t.AnimsaticiZamani reminder,COALESCE(t.Tarih,t.EklemeZamani) date,
ISNULL(t.Tamamlandi,0) completed,ISNULL(t.Kapandi,0) closed,COALESCE(k.AdiSoyadi,t.EkleyenKullanici) username,t.KullaniciId ownerId,t.EkleyenKullanici creator
FROM dbo.TodoList t LEFT JOIN dbo.Kullanicilar k ON k.ID=t.KullaniciId
WHERE (@all=1 OR t.KullaniciId=@user OR t.DepartmanId IN(SELECT DepartmanId FROM dbo.Kullanicilar WHERE ID=@user AND DepartmanId>0))
AND (@filter=2 OR (@filter=0 AND ISNULL(t.Kapandi,0)=0 AND ISNULL(t.Tamamlandi,0)=0) OR (@filter=1 AND t.Kapandi=1))
ORDER BY CASE WHEN t.AnimsaticiZamani<=@now THEN t.AnimsaticiZamani ELSE CONVERT(datetime,'99991231') END,COALESCE(t.Tarih,t.EklemeZamani) DESC,t.Id DESC";

    /// <summary>
    /// Returns at most 30 items from the last three days. Non-admins see only rows whose
    /// YetkiliBildirimi is unset or 0.
    /// </summary>
    internal const string NotificationsSql = @"SELECT TOP(30) Id id,Konu title,Aciklama detail,Tarih date,OncelikTuru priority FROM dbo.BildirimMerkezi
WHERE SirketKodu=@company AND Tarih>=DATEADD(day,-3,@now) AND (@admin=1 OR ISNULL(YetkiliBildirimi,0)=0)
ORDER BY Tarih DESC,Id DESC";

    internal async Task<object> Read(
        string section,
        int filter,
        bool all,
        CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        // The filter is checked for every section, so an invalid value fails even where it is
        // unused.
        if (filter is < 0 or > 2) throw new ArgumentException("Görev filtresi geçersiz.");
        var user = menu.AktifKullanici;
        if (all && !user.Admin) throw new ErpAccessDeniedException();
        if (section == "daily")
        {
            // The daily panel also needs the per-user flag. A false, NULL or missing row all deny,
            // since only a boxed true passes.
            if (!user.Admin) throw new ErpAccessDeniedException();
            await using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            await using var permission = new SqlCommand(
                "SELECT Yeni2025AnaMenuDurumGostergeAktif FROM dbo.Kullanicilar WHERE ID=@user",
                system)
            { CommandTimeout = settings.CommandTimeoutSeconds };
            permission.Parameters.AddWithValue("@user", user.Id);
            var permitted = await permission.ExecuteScalarAsync(ct);
            if (permitted is not true) throw new ErpAccessDeniedException();
        }
        var sql = section switch
        {
            "daily" => DailySql,
            "tasks" => TasksSql,
            "notifications" => NotificationsSql,
            _ => throw new ArgumentException("Ana sayfa paneli bulunamadı.")
        };
        await using var connection = section == "tasks"
            ? menu.SistemBaglantisiOlustur()
            : menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var command = new SqlCommand(sql, connection)
        { CommandTimeout = settings.CommandTimeoutSeconds };
        // Every parameter is bound for every section, and each query ignores those it does not
        // reference.
        command.Parameters.Add("@user", System.Data.SqlDbType.Int).Value = user.Id;
        command.Parameters.Add("@company", System.Data.SqlDbType.NVarChar, 100).Value = menu.SirketNo;
        command.Parameters.Add("@today", System.Data.SqlDbType.DateTime).Value = DashboardRules.Today;
        // @now is the current time converted to Istanbul local time. It drives the reminder
        // ordering and the three-day notification window.
        command.Parameters.Add("@now", System.Data.SqlDbType.DateTime).Value = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(
            DateTime.UtcNow,
            "Europe/Istanbul");
        command.Parameters.Add("@admin", System.Data.SqlDbType.Bit).Value = user.Admin;
        command.Parameters.Add("@all", System.Data.SqlDbType.Bit).Value = all && user.Admin;
        command.Parameters.Add("@filter", System.Data.SqlDbType.Int).Value = filter;
        var rows = new List<Dictionary<string, object?>>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var item = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++)
                item[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(item);
        }
        if (section == "tasks")
        {
            foreach (var item in rows)
            {
                // canDelete is computed from the owner and creator, which are then removed so they
                // are not returned.
                item["canDelete"] = TodoRules.CanDelete(
                    user.Admin,
                    user.Id,
                    item["ownerId"] is null ? null : Convert.ToInt32(item["ownerId"]),
                    user.DisplayName,
                    Convert.ToString(item["creator"]));
                item.Remove("ownerId");
                item.Remove("creator");
            }
        }
        // serverTime is UTC, while the @now used in the queries is Istanbul local time.
        return new
        {
            viewer = $"{user.Id}:{menu.AktifSirket.Id}",
            canReadUsers = user.Admin,
            rows,
            serverTime = DateTimeOffset.UtcNow
        };
    }
}
