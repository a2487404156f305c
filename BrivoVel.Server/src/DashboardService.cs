namespace BrivoVel.Server;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;
using BrivoVel.Application;

sealed class DashboardService(FormMenu menu, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config,
    DashboardFeeds feeds, ErpWidgetLicense license)
{
    private const string OrderFrom = """
FROM dbo.SiparisDetaylari d INNER JOIN dbo.Siparisler s ON s.SiparisId=d.SiparisId
INNER JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId
LEFT JOIN dbo.MalzemeAmbarlari amb ON amb.AmbarKodu=d.AmbarKodu AND amb.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@sirket AND d.Turu=2 AND ISNULL(s.Durumu,0)=0 AND ISNULL(d.KalemSevkIptal,0)=0
AND ISNULL(d.AnaMiktari,0)>ISNULL(d.GerceklesenAnaMiktar,0) AND ISNULL(m.RaporlardaGizle,0)=0
AND s.Tarih>=@bas AND s.Tarih<@bit AND (s.GerceklesmeDurumu IS NULL OR s.GerceklesmeDurumu IN(0,2))
""";
    private const string Pending = "CASE WHEN ISNULL(d.Miktar,0)>ISNULL(d.GerceklesenMiktar,0) THEN ISNULL(d.Miktar,0)-ISNULL(d.GerceklesenMiktar,0) ELSE 0 END";
    internal const string SalesNet = "ISNULL(Net,0)*ISNULL(GirisCikisKodu,0)*-1";
    internal const string PurchaseNet = "ISNULL(Net,0)*ISNULL(GirisCikisKodu,0)";
    internal const string BankEffect = "ISNULL(h.Borc,0)-ISNULL(h.Alacak,0)-CASE WHEN h.Turu IN(1,2,3,4) THEN ISNULL(h.Komisyon,0) ELSE 0 END";
    internal const string OutstandingNet = "Net/NULLIF(AnaMiktari,0)*(AnaMiktari-GerceklesenAnaMiktar)";
    private static readonly string SalesSql = """
SELECT
ISNULL(SUM(CASE WHEN Turu IN(7,8) THEN ISNULL(Net,0)*ISNULL(GirisCikisKodu,0)*-1 ELSE 0 END),0) material,
ISNULL(SUM(CASE WHEN Turu=9 THEN ISNULL(Net,0)*ISNULL(GirisCikisKodu,0)*-1 ELSE 0 END),0) service,
ISNULL(SUM(CASE WHEN Turu=3 THEN ISNULL(Net,0)*ISNULL(GirisCikisKodu,0) ELSE 0 END),0) returns,
ISNULL(SUM(CASE WHEN Turu IN(7,8,9,3) THEN ISNULL(Net,0)*ISNULL(GirisCikisKodu,0)*-1 ELSE 0 END),0) netSales,
ISNULL(SUM(CASE WHEN Turu IN(1,2,4,6) THEN ISNULL(Net,0)*ISNULL(GirisCikisKodu,0) ELSE 0 END),0) netPurchases
FROM dbo.BelgeDetaylari WHERE SirketKodu=@sirket AND Tarih>=@bas AND Tarih<@bit
""";

    internal static readonly Dictionary<string, (string Column, string Permission, bool Demo, bool ForcePresence)> Definitions = new()
    {
        ["recent"] = ("SonKullanilanlarDikeyYeni", "Yeni2025AnaMenuSonKullanilanYetkisi", false, false),
        ["frequent"] = ("SikkullanilanlarDikeyYeni", "Yeni2025AnaMenuSikKullanilanAktif", false, false),
        ["figures"] = ("DurumGostergesiYeni", "Yeni2025AnaMenuDurumGostergeAktif", false, false),
        ["sales"] = ("SatisRaporuAylikYeni", "Yeni2025AnaMenuSatisGostergeAktif", true, false),
        ["orders"] = ("BekleyenSiparisMalzemeKpiYeni", "Yeni2025AnaMenuSatisGostergeAktif", true, true),
        ["exchange"] = ("BorsaVerileri", "Yeni2025AnaMenuFinansalHaberAktif", true, true),
        ["news"] = ("FinansalHaberlerYeni", "Yeni2025AnaMenuFinansalHaberAktif", true, false),
        ["representatives"] = ("TemsilciSatislariYeni", "Yeni2025AnaMenuTemsilciRaporuAktif", true, false),
        ["top-materials"] = ("Top10Yeni2", "Yeni2025AnaMenuTop10MalzemeAktif", true, false),
        ["top-customers"] = ("Top10Yeni1", "Yeni2025AnaMenuTop10CariAktif", true, false),
        ["reminders"] = ("HatirlatmaKpiYeni", "", false, true)
    };

    private async Task Authorize(string id, CancellationToken ct)
    {
        if (!Definitions.TryGetValue(id, out var definition)) throw new ArgumentException("Widget bulunamadı.");
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new InvalidOperationException("Canlı widgetlar için ERP kullanıcı ve şirket girişi gerekir.");
        await menu.YukleAsync(ct);
        await using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var enabled = false;
        if (definition.Column != "")
        {
            await using var command = new SqlCommand($"IF COL_LENGTH('dbo.Kullanicilar','{definition.Column}') IS NOT NULL SELECT [{definition.Column}] FROM dbo.Kullanicilar WHERE ID=@user", connection);
            command.Parameters.AddWithValue("@user", menu.AktifKullanici.Id);
            enabled = await command.ExecuteScalarAsync(ct) is bool value && value;
        }
        bool? permission = null;
        await using (var command = new SqlCommand("IF COL_LENGTH('dbo.KullaniciKpiEkranAyar','WidgetAyar') IS NOT NULL SELECT WidgetAyar FROM dbo.KullaniciKpiEkranAyar WHERE KullaniciId=@user", connection))
        {
            command.Parameters.AddWithValue("@user", menu.AktifKullanici.Id);
            if (await command.ExecuteScalarAsync(ct) is string json && !string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    using var document = System.Text.Json.JsonDocument.Parse(json);
                    foreach (var property in document.RootElement.EnumerateObject())
                        if (property.Name.Equals(definition.Permission, StringComparison.OrdinalIgnoreCase) && property.Value.TryGetProperty("Aktif", out var active))
                            permission = active.GetBoolean();
                }
                catch (System.Text.Json.JsonException) { throw new InvalidOperationException("ERP widget yetki ayarları okunamadı."); }
            }
        }
        if (!(definition.ForcePresence ? enabled || permission == true : permission ?? enabled)) throw new ErpAccessDeniedException();
        if (definition.Demo) license.RequirePremium();
    }

    internal async Task<object> Read(string id, int period, CancellationToken ct)
    {
        await Authorize(id, ct);
        var range = DashboardRules.Period(period, DashboardRules.Today);
        object data = id switch
        {
            "recent" => await Recent(ct),
            "frequent" => await Frequent(ct),
            "figures" => await Figures(range, ct),
            "representatives" or "top-materials" or "top-customers" => await Rankings(id, range, ct),
            "sales" => await Sales(range, ct),
            "orders" => await Orders(range, ct),
            "reminders" => await Reminders(ct),
            "exchange" => await feeds.Exchange(ct),
            "news" => await News(ct),
            _ => throw new ArgumentException(),
        };
        return new { workspaceId = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}", generatedAt = DateTimeOffset.UtcNow, data };
    }

    private async Task<List<Dictionary<string, object?>>> Query(string sql, CancellationToken ct, DashboardPeriod? range = null, bool system = false, int horizon = 14)
    {
        await using var connection = system ? menu.SistemBaglantisiOlustur() : menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.Add("@sirket", System.Data.SqlDbType.NVarChar, 100).Value = menu.SirketNo;
        command.Parameters.Add("@user", System.Data.SqlDbType.Int).Value = menu.AktifKullanici.Id;
        command.Parameters.Add("@horizon", System.Data.SqlDbType.Int).Value = horizon;
        command.Parameters.Add("@today", System.Data.SqlDbType.DateTime).Value = DashboardRules.Today;
        if (range is not null)
        {
            command.Parameters.Add("@bas", System.Data.SqlDbType.DateTime).Value = range.Start;
            command.Parameters.Add("@bit", System.Data.SqlDbType.DateTime).Value = range.End;
            command.Parameters.Add("@prevBas", System.Data.SqlDbType.DateTime).Value = range.PreviousStart;
            command.Parameters.Add("@prevBit", System.Data.SqlDbType.DateTime).Value = range.PreviousEnd;
        }
        var rows = new List<Dictionary<string, object?>>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    private Task<List<Dictionary<string, object?>>> Recent(CancellationToken ct) => Query("SELECT TOP(25) Id id,Name name,NameProgram program,ModuleNo code FROM dbo.Sonkullaninanlar WHERE KullaniciId=@user ORDER BY KullanimTarihi DESC,Id DESC", ct, system: true);
    private async Task<object> Frequent(CancellationToken ct)
    {
        await using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var (program, name) = await MenuFavoritesService.Columns(connection, ct);
        var favorites = await MenuFavoritesService.ReadItems(connection, menu.AktifKullanici.Id, program, ct);
        return favorites.Select(item => new { id = item.Id, name = item.Name, program = item.Name, code = item.Code }).ToArray();
    }
    internal static void Map(WebApplication app)
    {
        HomeRailEndpoints.Map(app);
        app.MapGet("/api/dashboard/{id}", async (string id, int? period, DashboardService service, CancellationToken ct) =>
        {
            try { return Results.Ok(await service.Read(id, period ?? 2, ct)); } catch (ErpAccessDeniedException) { return Results.Problem(title: "Bu widget için ERP yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); } catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); } catch (ArgumentException error) { return Results.BadRequest(new { error = error.Message }); } catch (InvalidOperationException error) { return Results.Problem(title: error.Message, statusCode: StatusCodes.Status409Conflict); } catch (SqlException error) { return Results.Problem(title: $"Widget ERP verisi okunamadı (SQL {error.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable); } catch (Exception error) when (error is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or System.Xml.XmlException) { return Results.Problem(title: "Widget dış veri kaynağına ulaşılamadı. Yeniden deneyin.", statusCode: StatusCodes.Status503ServiceUnavailable); }
        });
    }

    private async Task<List<Dictionary<string, object?>>> Rates(bool sales, CancellationToken ct) => await Query($"""
SELECT d.DovizTuru id,d.[MerkezBankasıKodu] code,CASE WHEN d.DovizTuru<=1 OR d.KurDovizTuru=1 THEN 1 ELSE r.rate END rate,r.date
FROM dbo.Dovizturleri d OUTER APPLY(SELECT TOP(1) k.[{(sales ? "SatisKuru" : "AlisKuru")}] rate,k.Tarih date FROM dbo.DovizKurlari k
WHERE k.SirketKodu=@sirket AND k.DovizTuru=d.DovizTuru AND (
k.Tarih=@today OR (DATEDIFF(day,'19000101',@today)%7=5 AND k.Tarih=DATEADD(day,-1,@today))
OR (DATEDIFF(day,'19000101',@today)%7=6 AND k.Tarih=DATEADD(day,-2,@today))
OR (DATEDIFF(day,'19000101',@today)%7<5 AND k.Tarih>=DATEADD(day,-10,@today) AND k.Tarih<=@today)) ORDER BY k.Tarih DESC) r
""", ct);
    private async Task<object> News(CancellationToken ct)
    {
        var news = await feeds.News(ct);
        var rates = (await Rates(true, ct)).Where(r => Convert.ToInt32(r["id"]) is 2 or 3 or 5).ToArray();
        return new { news, currencies = rates };
    }
    private async Task<object> Sales(DashboardPeriod range, CancellationToken ct)
    {
        var totals = await Query(SalesSql, ct, range);
        var previous = await Query("""
SELECT ISNULL(SUM(ISNULL(Net,0)*ISNULL(GirisCikisKodu,0)*-1),0) netSales FROM dbo.BelgeDetaylari WHERE SirketKodu=@sirket AND Tarih>=@prevBas AND Tarih<@prevBit AND Turu IN(7,8,9,3)
""", ct, range);
        var categories = await Query("""
SELECT ISNULL(NULLIF(LTRIM(RTRIM(k.Adi)),''),ISNULL(NULLIF(LTRIM(RTRIM(m.Kategorikodu)),''),N'Kategorisiz')) name,
CAST(SUM(ISNULL(d.Net,0)*ISNULL(d.GirisCikisKodu,-1)*-1) AS decimal(18,2)) amount
FROM dbo.BelgeDetaylari d INNER JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId
LEFT JOIN dbo.MalzemeKategorileri k ON k.SirketKodu=d.SirketKodu AND k.Kategorikodu=m.Kategorikodu
WHERE d.SirketKodu=@sirket AND d.Tarih>=@bas AND d.Tarih<@bit AND d.Turu IN(7,8,3)
GROUP BY ISNULL(NULLIF(LTRIM(RTRIM(k.Adi)),''),ISNULL(NULLIF(LTRIM(RTRIM(m.Kategorikodu)),''),N'Kategorisiz'))
HAVING SUM(ISNULL(d.Net,0)*ISNULL(d.GirisCikisKodu,-1)*-1)>0 ORDER BY amount DESC
""", ct, range);
        return new { totals = totals.Single(), previous = previous.Single(), categories };
    }
    private async Task<object> Figures(DashboardPeriod range, CancellationToken ct)
    {
        var totals = (await Query(SalesSql, ct, range)).Single();
        var orders = await Query("""
SELECT Turu type,ISNULL(SUM(Net/NULLIF(AnaMiktari,0)*(AnaMiktari-GerceklesenAnaMiktar)),0) amount
FROM dbo.SiparisDetaylari WHERE SirketKodu=@sirket AND Turu IN(1,2) AND GirisCikisKodu<>0
AND ISNULL(KalemSevkIptal,0)=0 AND Tarih>=@bas AND Tarih<@bit AND GerceklesenAnaMiktar<AnaMiktari GROUP BY Turu
""", ct, range);
        var balances = (await Query("""
SELECT
 ISNULL((SELECT SUM(h.Borc-h.Alacak) FROM dbo.KasaFisleri h INNER JOIN dbo.KasaKartlari k ON h.KasaId=k.ID WHERE k.SirketKodu=@sirket AND k.Aktif=1 AND h.Durumu=0),0) cash,
 ISNULL((SELECT SUM(ISNULL(h.Borc,0)-ISNULL(h.Alacak,0)-CASE WHEN h.Turu IN(1,2,3,4) THEN ISNULL(h.Komisyon,0) ELSE 0 END) FROM dbo.BankaHareketleri h INNER JOIN dbo.BankaHesaplari b ON h.BankaId=b.ID WHERE b.SirketKodu=@sirket AND b.Aktif=1 AND b.HesapTuru=0),0) bank,
 ISNULL((SELECT SUM(Tutar) FROM dbo.Cekler WHERE SirketKodu=@sirket AND Tur=1 AND Durumu IN(0,3)),0) customerChecks,
 ISNULL((SELECT SUM(Tutar) FROM dbo.Cekler WHERE SirketKodu=@sirket AND Tur=2 AND Durumu=1),0) debtChecks,
 ISNULL((SELECT SUM(Tutar) FROM dbo.Senetler WHERE SirketKodu=@sirket AND Tur=1 AND Durumu IN(0,3)),0) customerNotes,
 ISNULL((SELECT SUM(Tutar) FROM dbo.Senetler WHERE SirketKodu=@sirket AND Tur=2 AND Durumu=1),0) debtNotes,
 ISNULL((SELECT SUM(AnaParaTutar) FROM dbo.KrediOdemePlani WHERE SirketKodu=@sirket AND OdenenTutar=0),0) credit,
 ISNULL((SELECT SUM(h.Tutar) FROM dbo.BankaHareketleri h INNER JOIN dbo.VisaPoslar p ON h.VisaPosId=p.PosId WHERE p.SirketKodu=@sirket AND p.Aktif=1 AND ISNULL(h.VisaPosCozuldu,0)=0),0) pos,
 ISNULL((SELECT SUM(a.spent-ISNULL(b.paid,0)) FROM dbo.KrediKartlari k
   OUTER APPLY(SELECT SUM(d.Tutar) spent FROM dbo.KrediKartHarcamaDetay d WHERE d.KrediKartId=k.Id) a
   OUTER APPLY(SELECT SUM(h.Tutar) paid FROM dbo.BankaHareketleri h WHERE h.KrediKartiId=k.Id AND h.Turu=13) b
   WHERE k.SirketKodu=@sirket),0) cards
""", ct)).Single();
        var current = (await Query("""
SELECT
 ISNULL((SELECT SUM(CASE WHEN balance>0 THEN balance ELSE 0 END) FROM (SELECT SUM(ISNULL(Borc,0)-ISNULL(Alacak,0)) balance FROM dbo.CariHareketleri WHERE SirketKodu=@sirket AND ISNULL(GirisCikisKodu,0)<>0 AND ISNULL(GizliBelge,0)=0 GROUP BY CariId) a),0) receivable,
 ISNULL((SELECT SUM(CASE WHEN balance<0 THEN -balance ELSE 0 END) FROM (SELECT SUM(ISNULL(Borc,0)-ISNULL(Alacak,0)) balance FROM dbo.CariHareketleri WHERE SirketKodu=@sirket AND ISNULL(GirisCikisKodu,0)<>0 AND ISNULL(GizliBelge,0)=0 GROUP BY CariId) a),0) payable,
 ISNULL((SELECT SUM(Tutar) FROM dbo.Cekler WHERE SirketKodu=@sirket AND Tur=1 AND Durumu IN(0,3) AND Vade<@today),0)+ISNULL((SELECT SUM(Tutar) FROM dbo.Senetler WHERE SirketKodu=@sirket AND Tur=1 AND Durumu IN(0,3) AND Vade<@today),0) overdue
""", ct)).Single();
        decimal Balance(string key) => Convert.ToDecimal(balances[key]);
        balances["cashPosition"] = Balance("cash") + Balance("bank") + Balance("pos") - Balance("credit") - Balance("debtChecks") - Balance("debtNotes") - Balance("cards");
        var rates = await Rates(false, ct);
        var ebank = await Query("SELECT ParaBirimi currency,Bakiye balance FROM dbo.BankaHesaplariCanli WHERE SirketKodu=@sirket", ct);
        var missingRate = false;
        var ebankBase = 0m;
        foreach (var row in ebank)
        {
            var currency = Convert.ToString(row["currency"])?.ToUpperInvariant() switch
            {
                "EURO" => "EUR",
                "GB" => "GBP",
                "TL" or "TR" => "TRY",
                var value => value
            };
            var rate = currency == "TRY" ? 1m : rates.Where(r => string.Equals(Convert.ToString(r["code"]), currency, StringComparison.OrdinalIgnoreCase)).Select(r => r["rate"] is null ? (decimal?)null : Convert.ToDecimal(r["rate"])).FirstOrDefault();
            if (rate is null or <= 0) { missingRate = true; continue; }
            ebankBase += rate.Value * Convert.ToDecimal(row["balance"] ?? 0m);
        }
        balances["ebank"] = missingRate ? null : ebankBase;
        balances["ebankMissingRate"] = missingRate;
        balances["mobileReason"] = "Mobil tahsilat tablosunda şirket kapsamı bulunmadığı için toplam gösterilmiyor.";
        return new { totals, orders, balances, current };
    }

    private async Task<object> Orders(DashboardPeriod range, CancellationToken ct)
    {
        var totals = await Query("SELECT ISNULL(SUM(ISNULL(d.Miktar,0)),0) ordered,ISNULL(SUM(ISNULL(d.GerceklesenMiktar,0)),0) delivered,ISNULL(SUM(" + Pending + "),0) pending,COUNT(DISTINCT d.MalzemeId) materials " + OrderFrom, ct, range);
        var materials = await Query($"""
;WITH sip AS (SELECT TOP(100) d.MalzemeId materialId,m.Kodu code,m.Adi name,ISNULL(d.AmbarKodu,'') warehouseCode,ISNULL(amb.Adi,d.AmbarKodu) warehouse,
SUM(ISNULL(d.Miktar,0)) ordered,SUM(ISNULL(d.GerceklesenMiktar,0)) delivered,SUM(CASE WHEN ISNULL(d.Miktar,0)>ISNULL(d.GerceklesenMiktar,0) THEN ISNULL(d.Miktar,0)-ISNULL(d.GerceklesenMiktar,0) ELSE 0 END) pending
{OrderFrom} GROUP BY d.MalzemeId,m.Kodu,m.Adi,d.AmbarKodu,amb.Adi HAVING SUM(CASE WHEN ISNULL(d.Miktar,0)>ISNULL(d.GerceklesenMiktar,0) THEN ISNULL(d.Miktar,0)-ISNULL(d.GerceklesenMiktar,0) ELSE 0 END)>0 ORDER BY pending DESC),
stok AS(SELECT h.MalzemeId,ISNULL(h.AmbarKodu,'') warehouseCode,SUM(ISNULL(h.AnaMiktari,0)*ISNULL(h.GirisCikisKodu,0)) stock
FROM dbo.BelgeDetaylari h INNER JOIN sip ON sip.materialId=h.MalzemeId AND sip.warehouseCode=ISNULL(h.AmbarKodu,'') WHERE h.SirketKodu=@sirket AND h.Tarih<=GETDATE() GROUP BY h.MalzemeId,ISNULL(h.AmbarKodu,''))
SELECT sip.*,ISNULL(stok.stock,0) stock FROM sip LEFT JOIN stok ON stok.MalzemeId=sip.materialId AND stok.warehouseCode=sip.warehouseCode ORDER BY pending DESC
""", ct, range);
        return new { totals = totals.Single(), materials };
    }
    internal static string RankingSql(string id)
    {
        var (group, name, join, top) = id switch
        {
            "representatives" => ("d.PlasiyerId", "p.Adi", "INNER JOIN dbo.Plasiyer p ON p.PlasiyerId=d.PlasiyerId AND p.SirketKodu=d.SirketKodu", 12),
            "top-materials" => ("d.MalzemeId", "m.Adi", "INNER JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId", 10),
            "top-customers" => ("d.CariHesapId", "c.Adi", "INNER JOIN dbo.Cariler c ON c.CariId=d.CariHesapId", 10),
            _ => throw new ArgumentException("Widget bulunamadı.")
        };
        return $"""
;WITH grouped AS (
 SELECT period.previous,{group} id,{name} name,
  CAST(SUM(ISNULL(d.Net,0)*ISNULL(d.GirisCikisKodu,-1)*-1) AS decimal(18,2)) amount
 FROM dbo.BelgeDetaylari d {join}
 CROSS JOIN (VALUES(0,@bas,@bit),(1,@prevBas,@prevBit)) period(previous,startDate,endDate)
 WHERE d.SirketKodu=@sirket AND d.Turu IN(7,8,3) AND d.Tarih>=period.startDate AND d.Tarih<period.endDate
 GROUP BY period.previous,{group},{name}
 HAVING SUM(ISNULL(d.Net,0)*ISNULL(d.GirisCikisKodu,-1)*-1)>0
), ranked AS (
 SELECT *,ROW_NUMBER() OVER(PARTITION BY previous ORDER BY amount DESC,id) rank,
  amount/NULLIF(SUM(amount) OVER(PARTITION BY previous),0)*100 share FROM grouped
)
SELECT currentRow.id,currentRow.name,currentRow.amount,currentRow.rank,currentRow.share,
 ISNULL((SELECT MIN(old.rank) FROM ranked old WHERE old.previous=1 AND LTRIM(RTRIM(old.name))=LTRIM(RTRIM(currentRow.name))),0) previousRank
FROM ranked currentRow WHERE currentRow.previous=0 AND currentRow.rank<={top} ORDER BY currentRow.rank
""";
    }

    private async Task<object> Rankings(string id, DashboardPeriod range, CancellationToken ct)
    {
        var rows = await Query(RankingSql(id), ct, range);
        return new { rows, top3Share = rows.Take(3).Sum(row => Convert.ToDecimal(row["share"])) };
    }
    internal async Task<ReminderFeed> ReminderFeed(int days, CancellationToken ct)
    {
        await Authorize("reminders", ct);
        return await Reminders(ct, days);
    }
    private async Task<ReminderFeed> Reminders(CancellationToken ct, int days = 14)
    {
        var rows = await Query("""
WITH reminders AS (
 SELECT 1 priority,N'CEK' source,Id id,0 linkId,N'Çek · '+ISNULL(No,'') title,Vade due,ISNULL(Tutar,0) amount,1 currencyId,CASE WHEN Tur=1 THEN N'Tahsilat' ELSE N'Ödeme' END direction,CASE WHEN Tur=1 THEN N'Müşteri Çeki' ELSE N'Borç Çeki' END kind,ISNULL(BorcluAdi,'') party,ISNULL(Aciklama,'') description
 FROM dbo.Cekler WHERE SirketKodu=@sirket AND ISNULL(GizliBelge,0)=0 AND Tur IN(1,2) AND ISNULL(Durumu,-1)<8 AND NOT(Tur=1 AND ISNULL(Durumu,-1)=1) AND NOT(Tur=2 AND ISNULL(Durumu,-1)>=4)
 UNION ALL SELECT 1,N'SENET',Id,0,N'Senet · '+ISNULL(No,''),Vade,ISNULL(Tutar,0),1,CASE WHEN Tur=1 THEN N'Tahsilat' ELSE N'Ödeme' END,CASE WHEN Tur=1 THEN N'Müşteri Senedi' ELSE N'Borç Senedi' END,ISNULL(BorcluAdi,''),ISNULL(Aciklama,'') FROM dbo.Senetler
 WHERE SirketKodu=@sirket AND ISNULL(GizliBelge,0)=0 AND Tur IN(1,2) AND ISNULL(Durumu,-1)<8 AND NOT(Tur=1 AND ISNULL(Durumu,-1)=1) AND NOT(Tur=2 AND ISNULL(Durumu,-1)>=4)
 UNION ALL SELECT 1,N'KREDI',p.Id,k.Id,ISNULL(k.Aciklama,ISNULL(k.No,N'Kredi'))+N' / Taksit '+CAST(ISNULL(p.TaksitNo,0) AS nvarchar(20)),p.Vade,ISNULL(p.TaksitTutari,0)-ISNULL(p.OdenenTutar,0),ISNULL(k.DovizTuru,1),N'Ödeme',N'Kredi Ödemesi',ISNULL(k.Aciklama,''),ISNULL(p.Aciklama,'')
 FROM dbo.Kredi k INNER JOIN dbo.KrediOdemePlani p ON p.KrediId=k.Id WHERE k.SirketKodu=@sirket AND ISNULL(k.Kapandi,0)=0 AND ISNULL(p.TaksitTutari,0)>ISNULL(p.OdenenTutar,0)
 UNION ALL SELECT 1,N'AKREDITIF',p.Id,a.Id,ISNULL(a.No,'')+N' akreditif ödeme planı',p.Vade,ISNULL(p.TaksitTutari,0)-ISNULL(p.OdenenTutar,0),ISNULL(p.DovizTuru,ISNULL(a.DovizTuru,1)),N'Ödeme',N'Akreditif',ISNULL(a.Aciklama,''),CONCAT(N'Taksit ',p.TaksitNo)
 FROM dbo.AkreditifOdemePlani p INNER JOIN dbo.Akreditifler a ON p.AkreditifId=a.Id WHERE p.SirketKodu=@sirket AND a.SirketKodu=@sirket AND a.Durumu IN(1,2) AND ISNULL(p.TaksitTutari,0)>ISNULL(p.OdenenTutar,0)
 UNION ALL SELECT 1,N'FATURA',h.ID,ISNULL(h.HareketBelgeId,0),ISNULL(h.No,ISNULL(h.BelgeNo,''))+N' fatura',h.OdemePlanlananTarih,ISNULL(h.AcikTutar,ISNULL(h.Tutar,0)),1,CASE WHEN ISNULL(h.Borc,0)>0 THEN N'Tahsilat' ELSE N'Ödeme' END,N'Fatura',COALESCE((SELECT TOP(1) c.Adi FROM dbo.Cariler c WHERE c.CariId=h.CariId AND (c.SirketKodu=@sirket OR ISNULL(c.SirketKodu,'')='')),h.SerbestCariAdi,''),ISNULL(h.Aciklama,'')
 FROM dbo.CariHareketleri h WHERE h.SirketKodu=@sirket AND h.OdemePlanlandi=1 AND (h.Turu IS NULL OR h.Turu<>92) AND ISNULL(h.AcikTutar,ISNULL(h.Tutar,0))>0 AND ISNULL(h.GizliBelge,0)=0
 AND NOT EXISTS(SELECT 1 FROM dbo.Belgeler b WHERE b.BelgeId=h.HareketBelgeId AND b.Odendi=1)
 UNION ALL SELECT 1,N'ODEMEPLAN',d.Id,f.Id,ISNULL(f.No,'')+N' ödeme planlama fişi',d.Vade,CASE WHEN ISNULL(d.DovizTuru,1)>1 THEN ISNULL(d.DovizTutar,0) ELSE ISNULL(d.Tutar,0) END,ISNULL(d.DovizTuru,1),N'Ödeme',N'Ödeme Planlama',COALESCE((SELECT TOP(1) c.Adi FROM dbo.Cariler c WHERE c.CariId=f.CariId AND (c.SirketKodu=@sirket OR ISNULL(c.SirketKodu,'')='')),f.Aciklama,''),ISNULL(d.Aciklama,'')
 FROM dbo.PlanliOdemeDetayi d INNER JOIN dbo.PlanliOdemeFisi f ON d.PlanliOdemeFisId=f.Id WHERE f.SirketKodu=@sirket
 AND CASE WHEN ISNULL(d.DovizTuru,1)>1 THEN ISNULL(d.DovizTutar,0) ELSE ISNULL(d.Tutar,0) END>0
 UNION ALL SELECT 2,N'SIPARIS',SiparisId,0,ISNULL(No,'')+N' termin tarihi',TerminTarihi,ISNULL(GenelToplam,0),1,N'Termin',CASE WHEN Turu=2 THEN N'Alınan Sipariş' ELSE N'Verilen Sipariş' END,ISNULL((SELECT TOP(1) c.Adi FROM dbo.Cariler c WHERE c.CariId=Siparisler.CariId AND (c.SirketKodu=@sirket OR ISNULL(c.SirketKodu,'')='')),''),ISNULL(Aciklama,'') FROM dbo.Siparisler
 WHERE SirketKodu=@sirket AND ISNULL(TeslimEdildiKapandi,0)=0 AND ISNULL(Durumu,0)<>1 AND ISNULL(GizliBelge,0)=0 AND (GerceklesmeDurumu IS NULL OR GerceklesmeDurumu IN(0,2))
)
SELECT r.*,card.number,card.status,mov.invoiceType,mov.invoiceNumber,(SELECT TOP(1) b.Turu FROM dbo.Belgeler b WHERE r.source=N'FATURA' AND b.BelgeId=r.linkId AND b.SirketKodu=@sirket) documentType,CASE WHEN r.currencyId<=1 THEN 'TRY' ELSE ISNULL(NULLIF(d.[MerkezBankasıKodu],''),CONCAT('Döviz ',r.currencyId)) END currency
FROM reminders r OUTER APPLY(SELECT TOP(1) MerkezBankasıKodu FROM dbo.Dovizturleri d WHERE d.DovizTuru=r.currencyId) d
OUTER APPLY(SELECT No number,Durumu status FROM dbo.Cekler c WHERE r.source=N'CEK' AND c.Id=r.id AND c.SirketKodu=@sirket
 UNION ALL SELECT No,Durumu FROM dbo.Senetler c WHERE r.source=N'SENET' AND c.Id=r.id AND c.SirketKodu=@sirket) card
OUTER APPLY(SELECT h.Turu-20 invoiceType,COALESCE(h.No,h.BelgeNo,'') invoiceNumber FROM dbo.CariHareketleri h WHERE r.source=N'FATURA' AND h.ID=r.id AND h.SirketKodu=@sirket) mov
WHERE due>=DATEADD(day,-120,@today) AND due<=DATEADD(day,@horizon,@today) ORDER BY priority,due,amount DESC
""", ct, horizon: days);
        var holiday = await Query("""
SELECT N'PERSONEL' source,PersonelId id,Adi title,DogumTarihi birth,N'' description FROM dbo.Personel WHERE SirketKodu=@sirket AND DogumTarihi IS NOT NULL AND ISNULL(IstenAyrildi,0)=0 AND ISNULL(Aktif,1)=1
UNION ALL SELECT N'CARI',CariId,Adi,SahisDogumTarihi,N'' FROM dbo.Cariler WHERE (SirketKodu=@sirket OR ISNULL(SirketKodu,'')='') AND SahisDogumTarihi IS NOT NULL
UNION ALL SELECT N'REHBER',RehberId,ISNULL(Adi,Ilgili),SahisDogumTarihi,ISNULL(Kodu,'') FROM dbo.Rehber WHERE (SirketKodu=@sirket OR ISNULL(SirketKodu,'')='') AND SahisDogumTarihi IS NOT NULL
""", ct);
        var today = DashboardRules.Today;
        foreach (var row in holiday)
        {
            var due = DashboardRules.Anniversary(Convert.ToDateTime(row["birth"]), today);
            if (due > today.AddDays(days)) continue;
            rows.Add(new()
            {
                ["source"] = row["source"],
                ["id"] = row["id"],
                ["priority"] = 3,
                ["title"] = $"{row["title"]} doğum günü",
                ["due"] = due,
                ["amount"] = 0m,
                ["currency"] = "",
                ["direction"] = "Önemli Gün",
                ["kind"] = Convert.ToString(row["source"]) switch { "PERSONEL" => "Kullanıcı / Personel Doğum Günü", "CARI" => "Cari Doğum Günü", _ => "İletişim Doğum Günü" },
                ["party"] = row["title"],
                ["description"] = Convert.ToString(row["source"]) == "REHBER" ? row["description"] : due.Year - Convert.ToDateTime(row["birth"]).Year > 0 ? $"{due.Year - Convert.ToDateTime(row["birth"]).Year}. yaş" : ""
            });
        }
        foreach (var row in rows)
        {
            var source = Convert.ToString(row["source"]);
            if (source is "CEK" or "SENET")
            {
                var incoming = Convert.ToString(row["direction"]) == "Tahsilat";
                var entity = source == "CEK" ? "çeki" : "senedi";
                var status = ChequeWorkspaceRules.Status(row["status"] is null ? -1 : Convert.ToInt32(row["status"]), source == "SENET");
                row["title"] = $"{row["number"]} numaralı {(incoming ? "müşteri " + entity + " tahsilatı" : source == "CEK" ? "kendi çekimiz ödemesi" : "kendi senedimiz ödemesi")}{(status.Length > 0 ? " · " + status : "")}";
            }
            else if (source == "FATURA")
            {
                var kind = BrivoVel.Application.AccountingAudit.AccountingAuditNames.Fatura_Turu_SozelGetir(row["invoiceType"] is null ? (short)0 : Convert.ToInt16(row["invoiceType"]));
                if (string.IsNullOrWhiteSpace(kind)) kind = Convert.ToString(row["direction"]) == "Tahsilat" ? "Fatura Tahsilatı" : "Fatura Ödemesi";
                row["kind"] = kind;
                row["title"] = $"{row["invoiceNumber"]} {kind}";
            }
        }
        foreach (var row in rows) row["days"] = (Convert.ToDateTime(row["due"]).Date - today).Days;
        var sorted = rows.OrderBy(r => Convert.ToInt32(r["priority"])).ThenBy(r => Convert.ToDateTime(r["due"])).ThenByDescending(r => Convert.ToDecimal(r["amount"])).ThenBy(r => Convert.ToString(r["title"])).ToArray();
        object Group(string name, Func<Dictionary<string, object?>, bool> predicate) { var items = rows.Where(predicate).ToArray(); return new { name, count = items.Length, byCurrency = items.Where(x => Convert.ToDecimal(x["amount"]) != 0).GroupBy(x => Convert.ToString(x["currency"])).Select(g => new { currency = g.Key, amount = g.Sum(x => Convert.ToDecimal(x["amount"])) }) }; }
        return new(sorted, [Group("Geciken", r => Convert.ToInt32(r["days"]) < 0), Group("Bugün", r => Convert.ToInt32(r["days"]) == 0), Group("Bu Hafta", r => { var value = Convert.ToInt32(r["days"]); return value >= 0 && value <= 7; }), Group("Finansal", r => Convert.ToInt32(r["priority"]) == 1), Group("Sipariş", r => Convert.ToInt32(r["priority"]) == 2), Group("Önemli Gün", r => Convert.ToInt32(r["priority"]) == 3)]);
    }
}
