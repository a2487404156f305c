/*
 * Validates and records panel-based production completion, builds print rows for a production
 * document, picks unit prices by mode, and reads or deletes serial/lot rows and their quality
 * results. Each method either works inside a transaction the caller passes in or opens its own on
 * the shared connection and commits at the end. UPDLOCK/HOLDLOCK hints keep the rows it has read
 * locked until that commit. PanelCompletionCheck runs before the production is saved and returns
 * the snapshot that PanelCompleteSaved uses once the production id exists. Serial is the shared
 * ownership check beneath Quality and DeleteSerial.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionDocumentStore
{
    /// <summary>
    /// Checks run in order: document shape, panel version, then the "complete" transition. A closed
    /// work order, a changed header work order, unconfirmed extra production or a header status
    /// other than 2 each throw, so nothing is saved.
    /// </summary>
    private async Task<PanelSnapshot> PanelCompletionCheck(ProductionDocumentWrite input,
        SqlTransaction t, CancellationToken ct)
    {
        // The null-forgiving operator means callers must only reach this when PanelCompletion is
        // set.
        var panel = input.PanelCompletion!;
        // Only a new production (Id 0) that is not a component production can complete a panel.
        if (input.Id != 0 || input.Component)
            throw new ArgumentException("Panel üretimi yeni standart üretim olmalı.");
        var snap = await PanelRead(panel.Order, panel.Stage,
            panel.Serial, t, ct);
        PanelCheck(snap, panel.Version);
        PanelTransition(snap, "complete");
        var orderClosed=snap.Order.GetValueOrDefault("Kapatildi");
        // Only a boolean true blocks here; a missing or non-boolean Kapatildi value lets the check
        // continue.
        if(orderClosed is bool isClosed&&isClosed)
            throw new CardRuleException("İş emri kapatılmış.");
        // A missing IsEmriId fails the same way as a different one, so the header cannot move the
        // panel to another order.
        if(!input.Header.TryGetValue("IsEmriId",out var lockedOrder)||
            lockedOrder.GetInt32() != panel.Order)
            throw new ArgumentException("Panel iş emri değiştirilemez.");
        // ISNULL(SUM(...),0) always yields one row, so Single below cannot fail on an order with
        // no productions. The range lock stops a concurrent completion from committing between
        // this sum and the save. Example: one earlier status-2 production of 5 gives 5, so
        // AdditionalConfirmed is required.
        var rows = await Rows(t,"SELECT ISNULL(SUM(AnaMiktari),0) n FROM dbo.Uretimler WITH(UPDLOCK,HOLDLOCK) WHERE IsEmriId=@id AND SirketKodu=@c AND Durumu=2",
            ct,("@id",panel.Order),("@c",context.Company));
        var liveProduction=N(rows.Single(),"n");
        if(liveProduction>0&&!panel.AdditionalConfirmed)
            throw new CardRuleException("Ek üretim onayı gerekiyor.");
        if(!input.Header.TryGetValue("Durumu",out var status)||status.GetInt32()!=2)
            throw new ArgumentException("Panel üretimi tamamlandı durumunda kaydedilmeli.");
        return snap;
    }

    /// <summary>
    /// Writes one quality result per lot taken from this production's type-26 material slips. With
    /// no lots outside serial mode it writes one result for the whole actual quantity. In serial
    /// mode it marks the serial row done, then writes the audit.
    /// </summary>
    private async Task PanelCompleteSaved(PanelSnapshot s, int production,
        SqlTransaction t, CancellationToken ct)
    {
        // Serial mode is on only when the order flag is a boolean true.
        var serialMode = s.Order.GetValueOrDefault("MiktarBasinaLotveKaliteKontrololsun") is bool flag && flag;
        // Both the slip and the lot must belong to the current company. The lock holds these lots
        // while result rows are written against them.
        var lots = await Rows(t,
            "SELECT l.* FROM dbo.TBL_DEPO_LOTURUNYERI l WITH(UPDLOCK,HOLDLOCK) "+
            "JOIN dbo.BelgeDetaylari d ON d.LotId=l.ID JOIN dbo.MalzemeFisleri f ON "+
            "f.Id=d.BelgeId AND f.Turu=d.Turu WHERE f.UretimId=@id AND "+
            "f.Turu=26 AND f.SirketKodu=@c AND l.FIRMA=@c",
            ct,("@id",production),("@c",context.Company));
        // Each lot gets its own result row carrying that lot's ANAMIKTAR. UretimSeriLotId is 0
        // when the snapshot has no serial.
        foreach (var lot in lots) await Write(t,"UretimKaliteKontrolSonuc","Id",0,new(){{"KaliteKontrolId",I(s.Order,"KaliteKontrolId")},{"LotId",I(lot,"ID")},{"Miktar",N(lot,"ANAMIKTAR")},{"UretimId",production},{"IsEmriId",I(s.Order,"IsEmriId")},{"UretimSeriLotId",s.Serial is null ? 0 : I(s.Serial,"Id")}},ct);
        // Example: no lots and serial mode off gives one row with LotId 0 and GercekMiktar as
        // quantity. No lots with serial mode on writes no result row.
        if (lots.Count == 0&&!serialMode)
        {
            // Single throws if the production row is absent.
            var g = (await Rows(t,"SELECT GercekMiktar FROM dbo.Uretimler WHERE UretimId=@id",ct,("@id",production))).Single();
            await Write(t,"UretimKaliteKontrolSonuc","Id",0,new(){{"KaliteKontrolId",I(s.Order,"KaliteKontrolId")},{"LotId",0},{"Miktar",N(g,"GercekMiktar")},{"UretimId",production},{"IsEmriId",I(s.Order,"IsEmriId")}},ct);
        }
        if(serialMode)await Write(t,"UretimSeriLot","Id",I(s.Serial,"Id"),new(){{"Tamamlandi",true}},ct);
        await PanelAudit(t,s,"Üretimi Tamamla",ct);
    }

    /// <summary>
    /// Produces one print row per detail line, numbered from 1, inside a repeatable-read
    /// transaction so header, lines and materials are read consistently. Header material fields
    /// (Malzeme*) and line material fields (Kalem*) come from different material reads.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(int id, CancellationToken ct)
    {
        await using var t = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct)
            as Microsoft.Data.SqlClient.SqlTransaction;
        var s = await Read(id, t!, ct);
        var m = await Material(I(s.Header,"MalzemeId"), t!, ct);
        var rows = new List<Dictionary<string,object?>>();
        var sequence = 0;
        foreach (var detail in s.Lines)
        {
            var f = await Material(I(detail, "MalzemeId"), t!, ct);
            // Every schema column starts from the header value. Columns the header lacks start as
            // null.
            var row = ProductionDocumentPrintSchema.Columns.ToDictionary(
                c => c.Name,
                c => s.Header.GetValueOrDefault(c.Name));
            // These line values replace any same-named header values.
            foreach (var name in new[] {
                "FifoBrmMaliyet", "FifoFaturalar", "FireMiktar", "FireOran",
                "ID", "AmbarId"
            }) row[name] = detail.GetValueOrDefault(name);
            row["MalzemeAdi"] = S(m, "Adi");
            row["MalzemeKodu"] = S(m, "Kodu");
            foreach (var name in new[] {
                "Brm1","Brm2","Brm3","Brm1BrutKg","Brm1NetKg",
                "Brm2BrutKg","Brm2NetKg"})
                row["Malzeme" + name] = m.GetValueOrDefault(name);
            // Builds MalzemeBrmCarpan2 to MalzemeBrmCarpan4 from Brm2Carpan to Brm4Carpan.
            foreach (var factor in new[] { 2, 3, 4 })
                row["MalzemeBrmCarpan" + factor] =
                    m.GetValueOrDefault("Brm" + factor + "Carpan");
            row["KoliIcı"] = m.GetValueOrDefault("Brm2Carpan");
            row["Birim"] = S(detail, "Brm");
            row["KalemMiktar"] = N(detail, "Miktar");
            row["KalemOran"] = N(detail, "Oran");
            row["KalemMalzemeAdi"] = S(f, "Adi");
            row["KalemUrunKodu"] = S(f, "Kodu");
            row["KalemUrunLogref"] = I(f, "MalzemeId");
            row["KalemStok"] = N(detail, "MevcutStok");
            row["Sira"] = ++sequence;
            // Slots 1 to 8 take the first quality row whose Sira equals the slot number. Slots
            // with no match become empty strings. The expected-value column is written only when
            // the key already exists from the schema.
            for (var i = 1; i <= 8; i++)
            {
                var quality = s.Quality.FirstOrDefault(r=>I(r,"Sira")==i);
                row["KaliteKontrolKriteri" + i] = quality is null
                    ? "" : S(quality, "Kriter");
                var expected = "KaliteKontrolOlmasiGerekenDeger" + i;
                if (row.ContainsKey(expected)) row[expected] =
                    quality is null ? "" : S(quality, "OlmasiGerekenDeger");
                row["KaliteKontrolGozlemlenenDeger" + i] = quality is null
                    ? "" : S(quality, "GozlemlenenDeger");
            }
            // Without price permission, every key containing Maliyet or Tutar, in any case, plus
            // FifoFaturalar is set to null. The keys are copied to an array first so values change
            // outside the key enumeration.
            if (!context.CanPrices)
                foreach (var key in row.Keys.Where(k =>
                    k.Contains("Maliyet",StringComparison.OrdinalIgnoreCase) ||
                    k.Contains("Tutar",StringComparison.OrdinalIgnoreCase) ||
                    k=="FifoFaturalar").ToArray()) row[key] = null;
            rows.Add(row);
        }
        // Commit ends the read transaction; the report and table names pair the rows with the
        // print schema.
        await t!.CommitAsync(ct);
        return new ReportDataSnapshot("ProductionDocument","Table1",
            "XtraReportProductionDocumentWeb",
            new[] { new ReportDataTable("Table1",
                ProductionDocumentPrintSchema.Columns, rows) });
    }

    /// <summary>
    /// "current"/"company" uses the stock production price unless this is not a component and
    /// policy method is 3; then it uses the original line's BrmFiyati, or 0 without one.
    /// "purchase"/"sale" go to classic pricing with the sale flag. "fifo" uses a reader whose
    /// policy is forced to method 0. Any other mode reads the last price: "last-sale" reads sales,
    /// everything else purchases.
    /// </summary>
    private async Task<decimal> Price(SqlTransaction t,
        Dictionary<string, object?> material,
        Dictionary<string, object?> warehouse,
        Dictionary<string, object?>? recipe,
        Dictionary<string, object?>? original,
        DateTime date, string mode, bool component, CancellationToken ct) =>
        mode is "current" or "company"
            ? component || I(context.Policy, "UretimMaliyetYontemi") != 3
                ? await Stock.ProductionPrice(t, material, S(warehouse,"AmbarKodu"),
                    date, S(recipe,"BolumKodu"), ct)
                : original is null ? 0 : N(original, "BrmFiyati")
            : mode is "purchase" or "sale"
                ? await new ErpPricingService(connection, context.Company, timeout, t)
                    .ClassicStock(material, context.Policy,
                        mode=="sale", false, date.Date, t, ct)
            : mode=="fifo" ? await
                new ProductionStockReader(connection, context.Company, context.Access,
                    new Dictionary<string, object?>
                    {
                        ["UretimMaliyetYontemi"] = 0
                    }, timeout, true)
                    .ProductionPrice(t, material, "", date, "", ct, true)
            : await Stock.SourceLast(t,I(material,"MalzemeId"),
                mode == "last-sale" ? "sale" : "purchase", ct);

    /// <summary>
    /// When treeMode is set, the wording changes and 3 is passed instead of 1. "Ekle" and "Sil" set the
    /// add and delete flags. Tarih must be present in h.
    /// </summary>
    private Task Log(SqlTransaction t, int id, string action,
        Dictionary<string, object?> h, Dictionary<string, object?> material,
        CancellationToken ct) =>
        ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.Name,
            9,treeMode?3:1,id,
            (treeMode?"Ürün Ağacı Üretimi ":"Üretim ")+action,action=="Ekle",ct,action=="Sil",null,
            ErpBusinessLog.Document(Convert.ToDateTime(h["Tarih"]),S(h,"No"),
                treeMode?"Ürün Ağacı Üretimi":"Üretim",N(h,"ToplamTutar"),null,null,null,
                S(material,"Kodu")+" · "+S(material,"Adi")+" · "+S(h,"Aciklama"),"Tutar TRY"),
            null);

    /// <summary>
    /// Read and Material are called for their access checks. A serial from another work order, or a
    /// missing one, raises access denied rather than not-found.
    /// </summary>
    private async Task<Dictionary<string, object?>> Serial(int production, int id,
        SqlTransaction t, CancellationToken ct)
    {
        var snap = await Read(production, t, ct);
        // A production with no work order has no serials to reach.
        if (I(snap.Header, "IsEmriId") <= 0) throw new ErpAccessDeniedException();
        var rows = await Rows(t,"SELECT * FROM dbo.UretimSeriLot WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND IsEmriId=@order",
            ct,("@id",id),("@order",I(snap.Header,"IsEmriId")));
        var result = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        await Material(I(result,"MalzemeId"),t,ct);
        return result;
    }

    /// <summary>
    /// Lists the work order's serial rows with their active stage name and a version token for
    /// later deletes. A production without an order returns an empty list.
    /// </summary>
    internal async Task<object> Serials(int production, CancellationToken ct)
    {
        await using var t = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct) as SqlTransaction;
        var snap = await Read(production, t!, ct);
        var result = new List<Dictionary<string, object?>>();
        if (I(snap.Header, "IsEmriId") > 0)
        {
            var serialRows = await Rows(t!,"SELECT s.*,a.Adi AktifAsama FROM dbo.UretimSeriLot s LEFT JOIN dbo.UretimIsEmriAsamalari i ON i.Id=s.IsEmriAsamaId LEFT JOIN dbo.UretimReceteAsamalari a ON a.Id=i.AsamaId WHERE s.IsEmriId=@id ORDER BY s.Id",
                ct,("@id",I(snap.Header,"IsEmriId")));
            foreach (var row in serialRows)
            {
                Dictionary<string,object?> material;
                // Rows whose material the user cannot access are skipped instead of failing the
                // whole list.
                try{material=await Material(I(row,"MalzemeId"),t!,ct);}
                catch(ErpAccessDeniedException){continue;}
                // The version is computed before MalzemeAdi is added, over the serial columns plus
                // AktifAsama.
                row["version"]=SectoralDefinitionStore.Version(row);row["MalzemeAdi"]=S(material,"Adi");result.Add(row);
            }
        }
        await t!.CommitAsync(ct);return new{data=result};
    }

    internal async Task<object> DeleteSerial(int production, int id,
        ProductionDocumentCommand input, CancellationToken ct)
    {
        // Scope, permission and confirmation are checked before any transaction opens.
        Scope(input.Scope);
        if (!context.CanDeleteSerial) throw new ErpAccessDeniedException();
        if(!input.Confirmed)throw new ArgumentException("Seri/lot silme onayı gerekiyor.");
        await using var t = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct) as SqlTransaction;
        var snap = await Serial(production,id,t!,ct);
        var activeRows = await Rows(t!,"SELECT a.Adi AktifAsama FROM dbo.UretimIsEmriAsamalari i LEFT JOIN dbo.UretimReceteAsamalari a ON a.Id=i.AsamaId WHERE i.Id=@id",
            ct,("@id",I(snap,"IsEmriAsamaId")));
        // AktifAsama is added before versioning so the compared row has the same columns as a row
        // listed by Serials.
        snap["AktifAsama"]=activeRows.SingleOrDefault()?.GetValueOrDefault("AktifAsama");
        if(SectoralDefinitionStore.Version(snap)!=input.Version)
            throw new CardRuleException("Seri/lot kaydı değişti. Yeniden yükleyin.");
        // If anything throws before CommitAsync, disposing the uncommitted transaction leaves the
        // row undeleted.
        await Exec(t!,"DELETE dbo.UretimSeriLot WHERE Id=@id",ct,("@id",id));
        await ErpBusinessLog.Write(connection,t!,timeout,context.Company,context.UserId,context.Name,
            9,1,id,
            "Üretim Seri/Lot Sil",false,ct,true,null,
            ErpBusinessLog.Fields(
                ("Üretim",production),
                ("Seri/Lot",S(snap,"SeriLotNo")),
                ("Miktar",N(snap,"Miktar"))));
        await t!.CommitAsync(ct);return new{ok=true};
    }

    /// <summary>
    /// Requires a serial with a quality definition and takes its lowest-Id result row. A missing
    /// result means production has not happened yet. The result must match the serial's work order
    /// when it names one. Every definition row must have an empty company or the current company.
    /// </summary>
    private async Task<QualitySnapshot> Quality(int production, int id, SqlTransaction t, CancellationToken ct)
    {
        var serial = await Serial(production,id,t,ct);
        if(I(serial,"KaliteKontrolId")<=0)throw new CardRuleException("Seri/lot için kalite kontrol tanımı bulunmuyor.");
        var result = (await Rows(t,"SELECT * FROM dbo.UretimKaliteKontrolSonuc WITH(UPDLOCK,HOLDLOCK) WHERE UretimSeriLotId=@id ORDER BY Id",
            ct,("@id",id))).FirstOrDefault() ?? throw new CardRuleException("Önce Üretim Yapılmalı");
        await Reference("UretimKaliteKontrolKriterleri","Id",I(result,"KaliteKontrolId"),t,ct);
        if (I(result,"IsEmriId")>0&&I(result,"IsEmriId")!=I(serial,"IsEmriId"))
            throw new ErpAccessDeniedException();
        if(I(result,"UretimId")>0)await Reference("Uretimler","UretimId",I(result,"UretimId"),t,ct);
        var definitions = await Rows(t,"SELECT * FROM dbo.UretimKaliteKontrolDetaylari WITH(HOLDLOCK) WHERE KaliteKontrolId=@id ORDER BY Id",
            ct,("@id",I(result,"KaliteKontrolId")));
        if(definitions.Any(r=>S(r,"SirketKodu")!=""&&S(r,"SirketKodu")!=context.Company))
            throw new ErpAccessDeniedException();
        var previous = await Rows(t,"SELECT * FROM dbo.UretimKaliteKontrolSonucDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE KaliteKontrolSonucId=@id ORDER BY Id",
            ct,("@id",I(result,"Id")));
        return new(serial,result,definitions,previous);
    }

    /// <summary>
    /// The returned version covers the whole snapshot, so a later save can detect changes to the
    /// result, definitions or earlier detail rows.
    /// </summary>
    internal async Task<object> SerialQuality(int production, int id, CancellationToken ct)
    {
        await using var t = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct) as SqlTransaction;
        var snap = await Quality(production,id,t!,ct);
        await t!.CommitAsync(ct);
        return new{version=SectoralDefinitionStore.Version(snap),result=snap.Result,definitions=snap.Definitions,previous=snap.Previous};
    }
}
