/*
 * Computes, previews and optionally saves fixed-asset depreciation for one period, revaluation
 * rows and revaluation reports, and also runs feature commands and issues new card numbers for the
 * active company. Each entry point first calls Demand with a menu code and action, then
 * CheckScope, and then opens a company connection. Depreciation, Revaluation and NextCardNumber
 * run inside one serializable transaction. Depreciation and Revaluation build a version token from
 * every row they read. On save they reject a client version that differs from it with status 409.
 * Writes, the audit log entry and the commit happen only when save is true.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class FixedAssetService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    IConfiguration config,
    IWebHostEnvironment env,
    AccountingVoucherService accounting,
    ErpWorkingDate workingDate)
{
    FormMenu database => menu; ErpIdentityService identity => identities;

    internal async Task<object> Depreciation(FixedAssetPeriod input, bool save, bool undo, CancellationToken ct)
    {
        // The required action follows the flags: save with undo needs "Cikar", save alone needs
        // "Ekle", and anything without save needs only "Oku". An undo preview therefore needs only
        // read permission.
        await Demand("12-2-4", save ? undo ? "Cikar" : "Ekle" : "Oku", ct);
        CheckScope(input.Scope);
        // The bounds keep the month-end DateTime built below valid, and 1753 is the lower limit of
        // SQL Server datetime.
        if (input.Year is < 1753 or > 9998 || input.Month is < 1 or > 12)
            throw new ArgumentException("Amortisman dönemi veya açıklaması geçersiz.");
        await using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps the rows that feed the version token unchanged between
        // these reads and the commit, because every read and write shares this transaction.
        await using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        var s=Store(c);
        var assets=await s.Assets(tx,ct);
        var existing=await s.Depreciations(0,tx,ct);
        var valuations=await s.Revaluations(0,tx,ct);
        // The token covers assets, depreciation rows and revaluations together, so a change to any
        // one of them makes a saved preview stale.
        var version=FixedAssetStore.Version(assets.Concat(existing).Concat(valuations));
        if(undo)
        {
            // Undo takes the recorded depreciation rows of every asset whose Yil and Ay match the
            // requested period.
            var remove=existing.Where(r=>FixedAssetStore.N(r,"Yil")==input.Year&&FixedAssetStore.N(r,"Ay")==input.Month).ToList();
            var posted=await DepreciationUndoPostings(c,tx,remove,ct);
            // In undo mode the token also folds in the serialized ids of the linked accounting
            // postings, so a change to those postings also triggers the 409.
            version=CardRecordValues.Version(new Dictionary<string,object?>{["source"]=version,["posting"]=JsonSerializer.Serialize(posted.ids)});
            if(save&&input.Version!=version)throw new CardRuleException("Demirbaş, amortisman, değerleme veya bağlı muhasebe fişi değişti. Önizlemeyi yenileyin.",409);
            // Linked postings are deleted first, then the period's depreciation rows, then the log
            // entry is written, all before one commit.
            if(save){await posted.delete(ct);await s.Execute("DELETE dbo.DemirbasAmortisman WHERE SirketKodu=@company AND Yil=@year AND Ay=@month",tx,ct,("@year",input.Year),("@month",input.Month));await s.Log(tx,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,0,"Amortisman dönemini geri aldı: "+input.Year+"/"+input.Month,false,ct,true);await tx.CommitAsync(ct);}
            // accountingDeleted counts removed rows that are flagged Muhasebelesti or carry a
            // positive MuhasebeFisId; it is filled in previews too.
            return new{version,undone=remove,saved=save,deleted=remove.Count,accountingDeleted=remove.Count(r=>r.GetValueOrDefault("Muhasebelesti") is true||FixedAssetStore.N(r,"MuhasebeFisId")>0)};
        }
        if(save&&input.Version!=version)throw new CardRuleException("Demirbaş, amortisman veya değerleme kayıtları değişti. Önizlemeyi yenileyin.",409);
        // The table schema is read so that each calculated amount passes through ComputedDecimal
        // for the Tutar column before it is used.
        var schema=await SqlRecordSchema.Read(c,tx,"DemirbasAmortisman",settings.CommandTimeoutSeconds,ct);
        var result=new List<Dictionary<string,object?>>();
        // target is the last day of the requested month, for example 2024/2 gives 2024-02-29.
        var target=new DateTime(input.Year,input.Month,DateTime.DaysInMonth(input.Year,input.Month));
            foreach(var current in assets.Where(r=>r.GetValueOrDefault("Aktif") is true))
            {
                var asset=current;
                var basis=FixedAssetStore.D(asset,"NetDegeri");
                // With Revalued set, the basis becomes DegerSonrasi of the latest revaluation
                // dated strictly before target, so a revaluation dated on the month's last day is
                // ignored.
                if(input.Revalued)
                {
                    var influence=valuations.Where(v=>FixedAssetStore.N(v,"DemirBasId")==FixedAssetStore.N(asset,"Id")&&FixedAssetStore.Date(v,"Tarih")<target).OrderByDescending(v=>FixedAssetStore.Date(v,"Tarih")).FirstOrDefault();
                    if(influence!=null)basis=FixedAssetStore.D(influence,"DegerSonrasi");
                }
                // The asset's recorded rows are passed so the calculation can continue from
                // depreciation that already exists.
                var existingRows=existing.Where(x=>FixedAssetStore.N(x,"DemirBasId")==FixedAssetStore.N(asset,"Id")).Select(x=>new FixedAssetDepreciationRow(FixedAssetStore.Date(x,"Tarih"),FixedAssetStore.D(x,"Tutar"),FixedAssetStore.D(x,"BirikmisAmortisman"),FixedAssetStore.D(x,"KalanTutar"))).ToArray();
                var calculated=FixedAssetCalculations.Depreciation(new FixedAssetDepreciationInput(FixedAssetStore.N(asset,"Id"),FixedAssetStore.Date(asset,"AlimTarihi"),
                    FixedAssetStore.D(asset,"AmortismanSuresi"),FixedAssetStore.D(asset,"AmortismanOrani"),FixedAssetStore.N(asset,"AmortismanTuru"),
                    asset.GetValueOrDefault("KistAmortismani")is true,basis),
                    input.Year,input.Month,existingRows,amount=>SqlRecordSchema.ComputedDecimal(schema,"Tutar",amount));
                foreach(var add in calculated)
                {
                    // New rows start unposted, with Muhasebelesti false and MuhasebeFisId 0.
                    var values=new Dictionary<string,object?>{
                        ["DemirBasId"]=FixedAssetStore.N(asset,"Id"),["SirketKodu"]=menu.SirketNo,["Tarih"]=add.Date,["Yil"]=add.Date.Year,["Ay"]=add.Date.Month,
                        ["Tutar"]=add.Amount,["BirikmisAmortisman"]=add.Accumulated,["KalanTutar"]=add.Remaining,
                        ["Oran"]=FixedAssetStore.D(asset,"AmortismanOrani"),["HesaplamaYontemi"]=FixedAssetStore.N(asset,"AmortismanTuru"),
                        ["HesaplamaTarihi"]=DateTime.Now,["Hesaplayan"]=menu.AktifKullanici.DisplayName+" · Web App",["Aciklama"]=input.Description??"",
                        ["Muhasebelesti"]=false,["MuhasebeFisId"]=0
                    };
                    if(save)await s.Write("DemirbasAmortisman","Id",0,values,tx,ct);
                    // The code and name are added after Write, so they appear only in the response
                    // and not in the stored row.
                    values["DemirbasKodu"]=asset["Kodu"];values["DemirbasAdi"]=asset["Adi"];result.Add(values);
                }
            }
            if(save){await s.Log(tx,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,0,"Amortisman hesapladı: "+input.Year+"/"+input.Month,true,ct);await tx.CommitAsync(ct);}
            return new{version,items=result,saved=save,count=result.Count};
    }

    internal async Task<object> Revaluation(FixedAssetRevaluation input,bool save,bool report,CancellationToken ct)
    {
        // A report uses menu 12-3-4 and the line below forbids saving it; the plain revaluation
        // screen uses 12-2-6.
        var menuNo=report?"12-3-4":"12-2-6";
        await Demand(menuNo,save?"Ekle":"Oku",ct);
        CheckScope(input.Scope);
        if(input.Date.Year is<1753 or>9998 || input.AcquiredThrough.Year<1753||input.Method is<0 or>1)throw new ArgumentException("Değerleme tarihi veya yöntemi geçersiz.");
        if(report&&save)throw new ArgumentException("Rapor kaydı değiştirilemez.");
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        var s=Store(c);
        var assets=await s.Assets(tx,ct);
        var existing=await s.Depreciations(0,tx,ct);
        var valuations=await s.Revaluations(0,tx,ct);
        // The inflation index table is read under HOLDLOCK and is part of the version token, so an
        // index edit also makes a preview stale.
        var indexes=await s.Read("SELECT * FROM dbo.EnflasyonYiUfeTablosu WITH(HOLDLOCK) ORDER BY Yil,Ay,Id",tx,ct);
        var version=FixedAssetStore.Version(assets.Concat(existing).Concat(valuations).Concat(indexes));
        if(save&&input.Version!=version)throw new CardRuleException("Değerleme verileri değişti. Önizlemeyi yenileyin.",409);
        var rows=new List<Dictionary<string,object?>>();
        foreach(var asset in assets.Where(r=>r.GetValueOrDefault("Aktif")is true))
        {
            var basis=FixedAssetStore.D(asset,"NetDegeri");
            var date=FixedAssetStore.Date(asset,"AlimTarihi");
            var basisDate=date;
            // Unlike Depreciation, this takes the latest revaluation regardless of date, except the
            // one on the same date that ReplaceSameDate replaces.
            var influence=valuations.Where(r=>FixedAssetStore.N(r,"DemirBasId")==FixedAssetStore.N(asset,"Id")&&!(input.ReplaceSameDate&&FixedAssetStore.Date(r,"Tarih")==input.Date.Date)).OrderByDescending(r=>FixedAssetStore.Date(r,"Tarih")).FirstOrDefault();
            if(influence!=null){basis=FixedAssetStore.D(influence,"DegerSonrasi");basisDate=FixedAssetStore.Date(influence,"Tarih");}
            // In report mode the basis date always comes from input.BasisDate, but the basis
            // amount is still taken from the latest revaluation.
            if(report)basisDate=input.BasisDate??throw new ArgumentException("Düzeltmeye esas tarih gereklidir.");
            // The coefficient stays 1 when the useful life ended before the valuation date, or
            // when a report is made without Inflation. Method 1 outside reports gives 1 +
            // Rate/100, so Rate 12.5 gives 1.125. Otherwise the coefficient comes from the index
            // at the valuation date and the index at the basis date.
            var coefficient=1m;
            // The useful life uses whole years only, so an AmortismanSuresi of 5.9 counts as 5
            // years after AlimTarihi.
            var lifeEnd=date.AddYears(Convert.ToInt32(Math.Floor(FixedAssetStore.D(asset,"AmortismanSuresi"))));
            if(lifeEnd>=input.Date.Date&&(!report||input.Inflation))
                coefficient=input.Method==1&&!report?1+input.Rate/100
                    :FixedAssetCalculations.IndexCoefficient(BracketIndex(indexes,input.Date),BracketIndex(indexes,basisDate));
            var history=existing.Where(r=>FixedAssetStore.N(r,"DemirBasId")==FixedAssetStore.N(asset,"Id")).ToList();
            // The accumulated depreciation passed in is the sum of Tutar over every recorded
            // period of the asset.
            var calculated=FixedAssetCalculations.Revaluation(basis,history.Sum(r=>FixedAssetStore.D(r,"Tutar")),coefficient);
            // AlimFiyati divides NetDegeri by Stok, falling back to NetDegeri when Stok is zero.
            var row=new Dictionary<string,object?>{
                ["Id"]=FixedAssetStore.N(asset,"Id"),
                ["Kodu"]=asset["Kodu"],["Adi"]=asset["Adi"],["AlimTarihi"]=date,["DegerlemeTarihi"]=input.Date.Date,
                ["DuzeltmeyeEsasTarih"]=basisDate,["DuzeltmeyeEsasTutar"]=basis,["Katsayi"]=coefficient,
                ["DuzeltilmisDeger"]=calculated.Value,["EnflasyonFarki"]=calculated.Difference,
                ["BirikmisAmortismanTutari"]=calculated.Accumulated,["DuzeltilmisBirikmisAmortismanTutari"]=calculated.AdjustedAccumulated,
                ["AmortismanFarki"]=calculated.DepreciationDifference,
                ["Stok"]=FixedAssetStore.D(asset,"Stok"),["Amortismanorani"]=FixedAssetStore.D(asset,"AmortismanOrani"),
                ["HesaplananAliBedeli"]=FixedAssetStore.D(asset,"NetDegeri"),
                ["AlimFiyati"]=FixedAssetStore.D(asset,"Stok")==0?FixedAssetStore.D(asset,"NetDegeri"):FixedAssetStore.D(asset,"NetDegeri")/FixedAssetStore.D(asset,"Stok"),
                ["BuYilkiBirAmortismanTutari"]=history.Where(r=>FixedAssetStore.N(r,"Yil")==input.Date.Year).Sum(r=>FixedAssetStore.D(r,"Tutar")),
                ["BuCeyrekBirAmortismanTutari"]=history.Where(r=>FixedAssetStore.N(r,"Yil")==input.Date.Year&&(FixedAssetStore.N(r,"Ay")-1)/3==(input.Date.Month-1)/3).Sum(r=>FixedAssetStore.D(r,"Tutar")),
                ["KalanNetDeger"]=calculated.Value-calculated.AdjustedAccumulated
            };
            rows.Add(row);
            // Rows are stored only when ReplaceSameDate is set. A save without it writes only the
            // log entry and reports a count of 0.
            if(save&&input.ReplaceSameDate)
            {
                // An existing revaluation of this asset on the same date is deleted before the new
                // one is inserted, keeping one per asset and date.
                var previous=valuations.FirstOrDefault(r=>FixedAssetStore.N(r,"DemirBasId")==FixedAssetStore.N(asset,"Id")&&FixedAssetStore.Date(r,"Tarih")==input.Date.Date);
                if(previous!=null)await s.Execute("DELETE dbo.DemirbasYenidenDegerleme WHERE Id=@id",tx,ct,("@id",FixedAssetStore.N(previous,"Id")));
                await s.Write("DemirbasYenidenDegerleme","Id",0,new Dictionary<string,object?>{
                    ["Tarih"]=input.Date.Date,["DemirBasId"]=FixedAssetStore.N(asset,"Id"),["AmortismanOncesi"]=calculated.Accumulated,
                    ["FarkAmortisman"]=calculated.DepreciationDifference,["AmortismanSonrasi"]=calculated.AdjustedAccumulated,["Katsayi"]=coefficient,
                    ["DegerOncesi"]=basis,["DegerSonrasi"]=calculated.Value,["Fark"]=calculated.Difference,["Gecerli"]=true,["Yontem"]=1
                },tx,ct);
            }
        }
        if(save)
        {
            await s.Log(tx,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,0,"Demirbaş yeniden değerleme kaydet",true,ct);
            await tx.CommitAsync(ct);
        }
        return new{version,items=rows,saved=save,count=save&&!input.ReplaceSameDate?0:rows.Count};
    }

    /// <summary>
    /// BracketIndex returns UFE from the latest index row dated on or before the given date, or 0
    /// when no row qualifies.
    /// </summary>
    private static decimal BracketIndex(IEnumerable<Dictionary<string,object?>> rows,DateTime date)
        => rows.Where(r=>FixedAssetStore.Date(r,"Tarih")<=date)
            .OrderByDescending(r=>FixedAssetStore.Date(r,"Tarih"))
            .Select(r=>FixedAssetStore.D(r,"UFE"))
            .FirstOrDefault();

    /// <summary>
    /// The feature command has no transaction here; the store runs it and returns the code that is
    /// sent back.
    /// </summary>
    internal async Task<object> FeatureCommand(FixedAssetFeatureCommand input,bool copy,CancellationToken ct)
    {
        const string source="12-1-2";
        await Demand(source,"Duzenle",ct);
        CheckScope(input.Scope);
        await using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var code=await Store(c).FeatureCommand(input,copy,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,ct);
        return new{code};
    }

    /// <summary>
    /// NextCardNumber needs "Duzenle" for an existing card (Id &gt; 0) and "Ekle" otherwise.
    /// </summary>
    internal async Task<object> NextCardNumber(FixedAssetCommand input,CancellationToken ct)
    {
        await Demand("12-1-2",input.Id>0?"Duzenle":"Ekle",ct);
        CheckScope(input.Scope);
        await using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        // The numbering scope uses the company, the user and the section, with an empty string
        // when BolumNo is null.
        var scope=new ErpNumberScope(menu.SirketNo,menu.AktifKullanici.Id,menu.BolumNo??"",10,110);
        var options=await ErpNumbering.Read(c,tx,scope,ct,true);
        // Only the template in "standard" mode is used; without one the request fails with status
        // 400.
        var current=options.FirstOrDefault(n=>n.Mode=="standard")
            ?? throw new CardRuleException("Standart demirbaş numara şablonu tanımlı değil.",400);
        // The current preview is consumed, then numbering is read again to get the new preview for
        // the same template. That new preview is the code returned, and all of it is committed
        // together with the log entry.
        await ErpNumbering.Consume(c,tx,scope,current.Mode,current.Id,current.Preview,ct);
        var next=(await ErpNumbering.Read(c,tx,scope,ct)).First(n=>n.Id==current.Id&&n.Mode==current.Mode).Preview;
        await Store(c).Log(tx,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,input.Id,"Yeni demirbaş numarası aldı",false,ct);
        await tx.CommitAsync(ct);
        return new{code=next};
    }
}
