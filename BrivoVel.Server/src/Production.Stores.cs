/*
 * Validates and prices one production recipe write before it is stored. It merges the submitted
 * header and row groups with any previous snapshot and loads every referenced material once. It
 * checks material types, units, department access and warehouses, then feeds line amounts,
 * packaging and expense costs into ProductionRecipeMath.Calculate. The computed totals, ratios and
 * per-line amounts are written back into the row dictionaries and returned as a Plan.
 */
using BrivoVel.Application;
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;
internal sealed partial class ProductionRecipeStore
{
    /// <summary>
    /// Pass previous as null for a new recipe; persist turns on the checks that only a real save
    /// needs, while a false value lets incomplete input still be priced. Row values are changed in
    /// place, so the returned Plan holds the same dictionaries that were passed in.
    /// </summary>
    async Task<Plan> Prepare(string kind,RecipeWrite input,RecipeSnapshot?previous,SqlTransaction tx,bool persist,CancellationToken ct)
    {
        if(input.Header is null)throw new ArgumentException("Reçete başlık bilgisi geçersiz.");
        // pk is the advanced-mode flag. An explicit Mode wins, and a null Mode falls back to the
        // company default; a kind that Cost accepts is always advanced.
        var pk=ProductionRecipeStore.Cost(kind)||input.Mode=="advanced"||(input.Mode is null&&context.AdvancedRecipes);
        if(input.Mode is not null and not ("standard" or "advanced"))throw new ArgumentException("Reçete modu geçersiz.");
        // Parsed input fields are laid over the previous header, so fields the client left out
        // keep their stored values.
        var h=ProductionRecipeStore.Merge(previous?.Header,ProductionDefinitions.Parse(ProductionRecipeSchema.Header(pk,false),input.Header));
        // Defaults are applied only to new recipes, so an edit never resets stored fields.
        if(previous is null)ProductionRecipeStore.Defaults(h,ProductionRecipeSchema.Header(pk,false));
        if(h.GetValueOrDefault("OrtakRecete") is true)throw new CardRuleException("Ortak reçete ayrı ortak reçete düzenleyicisiyle açılmalıdır.",409);
        var l=ProductionRecipeStore.PlanRows(input.Lines,previous?.Lines??[],ProductionRecipeSchema.Lines(pk));
        var pack=ProductionRecipeStore.PlanRows(input.Packaging,previous?.Packaging??[],ProductionRecipeSchema.Packaging);
        var exp=ProductionRecipeStore.PlanRows(input.Expenses,previous?.Expenses??[],ProductionRecipeSchema.Expenses);
        var by=ProductionRecipeStore.PlanRows(input.Byproducts,previous?.Byproducts??[],ProductionRecipeSchema.Byproducts);
        var s=ProductionRecipeStore.PlanRows(input.Stages,previous?.Stages??[],ProductionRecipeSchema.Stages);
        // Rejected only when the request itself sends packaging or expenses, so rows carried over
        // from a stored recipe don't by themselves block a standard-mode edit.
        if(!pk&&(pack.Length>0||exp.Length>0)&&(input.Packaging!=null||input.Expenses!=null))throw new ArgumentException("Standart reçetede ambalaj ve üretim giderleri gelişmiş reçete moduna aittir.");
        // Ids are collected from the header and from line, packaging, expense and byproduct rows
        // (not stages), dropping zero and negative ids and duplicates, so each material is loaded
        // once.
        var mats=new Dictionary<int,Dictionary<string,object?>>();var ids=l.Concat(pack).Concat(exp).Concat(by).Select(r=>ProductionRecipeStore.I(r.Values,"MalzemeId")).Append(ProductionRecipeStore.I(h,"MalzemeId")).Where(id=>id>0).Distinct();
        foreach(var id in ids)mats[id]=await Material(id,tx,ct);
        mats.TryGetValue(ProductionRecipeStore.I(h,"MalzemeId"),out var produced);
        // The product type rule runs only for a new recipe or when the produced material changes,
        // so an existing recipe keeps its product even after the company policy changes.
        if(produced is not null&&(previous is null||ProductionRecipeStore.I(previous.Header,"MalzemeId")!=ProductionRecipeStore.I(h,"MalzemeId"))&&!ProductionRecipeMaterials.Allowed(ProductionRecipeStore.I(produced,"Turu"),"products",context.Policy?.GetValueOrDefault("TicariMalzemelerdeUretilebilsin") is true))throw new CardRuleException("Malzeme bu şirket ayarlarında üretilecek ürün olarak seçilemez.",400);
        if(produced is not null)await Unit(h,produced,false);
        if(persist)
        {
            if(produced is null)throw new CardRuleException("Üretilecek malzeme seçilmemiş.",400);
            // Years before 1753 are refused; that is the lower bound of the SQL Server datetime
            // type.
            if(h.TryGetValue("Tarih",out var d)&&d is DateTime dt&&dt.Year>=1753){}else throw new CardRuleException("Reçete tarihini kontrol edin.",400);
            var dept=ProductionRecipeStore.S(h,"BolumKodu");if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(dept))throw new ErpAccessDeniedException();
            // HOLDLOCK keeps the department row locked until the transaction ends, so it can't be
            // removed before the save completes.
            var department=await Rows(tx,"SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department",ct,("@company",context.Company),("@department",dept));if(department.Count==0)throw new CardRuleException("Şb / Bölüm seçilmemiş veya geçersiz.",400);
            // The output warehouse is optional and is checked only when set.
            await Warehouse(ProductionRecipeStore.I(h,"AmbarId"),tx,ct);if(ProductionRecipeStore.I(h,"AmbarCiktiId")>0)await Warehouse(ProductionRecipeStore.I(h,"AmbarCiktiId"),tx,ct);
        }
        var amounts=new List<RecipeMaterialAmount>();
        // In preview mode a missing material adds a zero placeholder instead of skipping, so
        // amounts stays index-aligned with l for the write-back after Calculate.
        foreach(var line in l){var v=line.Values;if(!mats.TryGetValue(ProductionRecipeStore.I(v,"MalzemeId"),out Dictionary<string,object?>? m)){if(persist)throw new CardRuleException("Malzeme kalemini seçin.",400);amounts.Add(new(0,1,0,0,0,0,0));continue;}
            // The type rule runs only for new lines or a changed material; an existing line is
            // looked up in previous by its ID.
            if((line.Id==0||ProductionRecipeStore.I(previous.Lines.Single(x=>ProductionRecipeStore.I(x,"ID")==line.Id),"MalzemeId")!=ProductionRecipeStore.I(v,"MalzemeId"))&&!ProductionRecipeMaterials.Allowed(ProductionRecipeStore.I(m,"Turu"),pk?"advanced-lines":"standard-lines",false))throw new CardRuleException("Malzeme bu reçete modunun girdi türlerine uygun değil.",400);
            if(ProductionRecipeStore.I(m,"Turu")==5)throw new CardRuleException("Seçilen malzeme reçete kalemi olarak kullanılamaz.",400);
            await Unit(v,m,false);if(persist&&ProductionRecipeStore.I(v,"AmbarId")>0)await Warehouse(ProductionRecipeStore.I(v,"AmbarId"),tx,ct);
            if(pk&&ProductionRecipeStore.I(v,"FiyatRecetesiId")>0)
            {
                if(input.Id>0&&ProductionRecipeStore.I(v,"FiyatRecetesiId")==input.Id)throw new CardRuleException("Reçete kendi fiyat kaynağı olamaz.",400);
                // The lock hint is added only when a transaction is present.
                var rows=await Rows(tx,$"SELECT * FROM dbo.UretimReceteleri {(tx is null?"":"WITH(HOLDLOCK)")} WHERE ReceteId=@id AND SirketKodu=@company",ct,("@id",ProductionRecipeStore.I(v,"FiyatRecetesiId")),("@company",context.Company));
                // A missing source recipe and one outside the caller's header access both raise
                // the same access error.
                var lot=rows.SingleOrDefault()??throw new ErpAccessDeniedException();if(!HeaderAllowed(lot))throw new ErpAccessDeniedException();
                // The returned material is discarded; only the lookup's own checks matter here.
                if(ProductionRecipeStore.I(lot,"MalzemeId")>0)await Material(ProductionRecipeStore.I(lot,"MalzemeId"),tx,ct);
                Dictionary<string,object?>? old=line.Id==0?null:previous?.Lines.SingleOrDefault(x=>ProductionRecipeStore.I(x,"ID")==line.Id);
                // The unit price is copied from the source recipe's BrmMaliyet only for a new line
                // or when the source or unit index changed, so a price edited by hand otherwise
                // survives.
                if(line.Id==0||old is not null&&(ProductionRecipeStore.I(old,"FiyatRecetesiId")!=ProductionRecipeStore.I(v,"FiyatRecetesiId")||ProductionRecipeStore.I(old,"BrmSira")!=ProductionRecipeStore.I(v,"BrmSira")))v["BrmFiyati"]=ProductionRecipeStore.N(lot,"BrmMaliyet");
            }
            // With MainUnitWeights, weights come from unit 1 scaled by the line's multiplier; for
            // example, Brm1NetKg 0.5 and BrmCarpani 12 give 6 kg. Otherwise they come from the
            // line's own unit with no scaling.
            var unit=context.MainUnitWeights?1:ProductionRecipeStore.I(v,"BrmSira");var multiplier=context.MainUnitWeights?ProductionRecipeStore.N(v,"BrmCarpani"):1;
            amounts.Add(new(ProductionRecipeStore.N(v,"Miktar"),ProductionRecipeStore.N(v,"BrmCarpani"),ProductionRecipeStore.N(v,"BrmFiyati"),ProductionRecipeStore.N(v,"FireOran"),ProductionRecipeStore.N(m,$"Brm{unit}BrutKg")*multiplier,ProductionRecipeStore.N(m,$"Brm{unit}NetKg")*multiplier,ProductionRecipeStore.N(m,$"Brm{unit}Hacim")*multiplier));
        }
        // Packaging counts only in advanced mode. Its quantity adds to packWeightTotal only when
        // ToplamAgirligaEkle is true, while its amount always adds to packCost.
        decimal packCost=0,packWeightTotal=0;foreach(var package in pk?pack:[]){var v=package.Values;if(!mats.TryGetValue(ProductionRecipeStore.I(v,"MalzemeId"),out Dictionary<string,object?>? m)){if(persist)throw new CardRuleException("Ambalaj malzemesini seçin.",400);continue;}if((package.Id==0||ProductionRecipeStore.I(previous.Packaging.Single(x=>ProductionRecipeStore.I(x,"ID")==package.Id),"MalzemeId")!=ProductionRecipeStore.I(v,"MalzemeId"))&&!ProductionRecipeMaterials.Allowed(ProductionRecipeStore.I(m,"Turu"),"packaging",false))throw new CardRuleException("Ambalaj için hammadde veya yarı mamul seçin.",400);await Unit(v,m,true);var values=ProductionRecipeMath.Packaging(ProductionRecipeStore.N(h,"Miktar"),ProductionRecipeStore.N(v,"BrmFiyati"),ProductionRecipeStore.N(v,"Miktar"),ProductionRecipeStore.N(v,"KgOran"),ProductionRecipeStore.N(v,"KgKullanim"),package.Basis);v["Miktar"]=values.Quantity;v["AnaMiktari"]=values.Quantity;v["KgOran"]=values.KgRatio;v["KgKullanim"]=values.KgUsage;v["ToplamTutar"]=values.Amount;packCost+=values.Amount;if(v.GetValueOrDefault("ToplamAgirligaEkle") is true)packWeightTotal+=values.Quantity;}
        // Expenses must be service cards (Turu 4) and are fixed at one unit. On the amount basis,
        // a total of 500 over a header Miktar of 100 gives a unit price of 5, and the total is
        // then rebuilt as 5 × 100.
        decimal generalCost=0;foreach(var expense in pk?exp:[]){var v=expense.Values;if(!mats.TryGetValue(ProductionRecipeStore.I(v,"MalzemeId"),out Dictionary<string,object?>? m)){if(persist)throw new CardRuleException("Üretim giderini seçin.",400);continue;}if(ProductionRecipeStore.I(m,"Turu")!=4)throw new CardRuleException("Üretim gideri için hizmet kartı seçin.",400);v["Brm"]=v.ContainsKey("Brm")?ProductionRecipeStore.S(v,"Brm"):ProductionRecipeStore.S(m,"Brm1");v["BrmSira"]=1;v["BrmCarpani"]=1m;v["Miktar"]=1m;if(expense.Basis=="amount")v["BrmFiyati"]=ProductionRecipeMath.Divide(ProductionRecipeStore.N(v,"ToplamTutar"),ProductionRecipeStore.N(h,"Miktar"));v["ToplamTutar"]=ProductionRecipeStore.N(v,"BrmFiyati")*ProductionRecipeStore.N(h,"Miktar");generalCost+=ProductionRecipeStore.N(v,"ToplamTutar");}
        // Byproducts get unit and warehouse checks only; they add nothing to cost.
        foreach(var byproduct in by){var v=byproduct.Values;if(!mats.TryGetValue(ProductionRecipeStore.I(v,"MalzemeId"),out Dictionary<string,object?>? m)){if(persist)throw new CardRuleException("Yan ürün malzemesini seçin.",400);continue;}await Unit(v,m,false);if(persist&&ProductionRecipeStore.I(v,"AmbarId")>0)await Warehouse(ProductionRecipeStore.I(v,"AmbarId"),tx,ct);}
        // Standard mode prices in local currency with a rate of 1. Without a produced material,
        // its weight and unit factors are passed as 0.
        var result=ProductionRecipeMath.Calculate(pk,ProductionRecipeStore.N(h,"Miktar"),h.ContainsKey("BrmCarpani")?ProductionRecipeStore.N(h,"BrmCarpani"):1,amounts.ToArray(),new(ProductionRecipeStore.N(h,"Diger1Oran"),ProductionRecipeStore.N(h,"Diger2Oran"),ProductionRecipeStore.N(h,"KarlilikOran"),ProductionRecipeStore.N(h,"GumrukOran"),ProductionRecipeStore.N(h,"FobMasrafOran"),ProductionRecipeStore.N(h,"KomisyonOran")),packCost,generalCost,packWeightTotal,pk?ProductionRecipeStore.N(h,"DovizKuru"):1,produced is null?0:ProductionRecipeStore.N(produced,"Brm1NetKg"),produced is null?0:ProductionRecipeStore.N(produced,"Brm2Carpan"),produced is null?0:ProductionRecipeStore.N(produced,"Brm3Carpan"));
        // result.Lines is read by index, which relies on amounts having exactly one entry per
        // line.
        for(var i=0;i<l.Length;i++){var v=l[i].Values;v["AnaMiktari"]=result.Lines[i].MainQuantity;v["Oran"]=result.Lines[i].Ratio;v["FireMiktar"]=result.Lines[i].WasteQuantity;v["ToplamTutar"]=result.Lines[i].Amount;v["Turu"]=1;}
        // Standard mode counts the header's own main quantity in the total, while advanced mode
        // counts lines only. A zero total blocks only a real save.
        var mainTotal=(pk?0m:ProductionRecipeStore.N(h,"AnaMiktari"))+l.Sum(r=>ProductionRecipeStore.N(r.Values,"AnaMiktari"));if(persist&&mainTotal==0)throw new CardRuleException("Reçete ana miktarları toplamı sıfır olamaz.",400);
        // Shares are percentages of mainTotal; for example, a header AnaMiktari of 20 and lines
        // summing to 80 give 20, and a byproduct Miktar of 5 gives 5.
        h["Oran"]=ProductionRecipeMath.Divide(ProductionRecipeStore.N(h,"AnaMiktari"),mainTotal)*100;foreach(var byproduct in by)byproduct.Values["Oran"]=ProductionRecipeMath.Divide(ProductionRecipeStore.N(byproduct.Values,"Miktar"),mainTotal)*100;
        // Standard recipes are forced to a rate of 1 and DovizTuru 1, so the currency total equals
        // the local total.
        h["ToplamTutar"]=result.Total;h["Diger1Tutar"]=result.Other1;h["Diger2Tutar"]=result.Other2;h["KarlilikTutar"]=result.Profit;if(pk){h["GumrukTutar"]=result.Customs;h["FobMasrafTutar"]=result.Fob;h["KomisyonTutar"]=result.Commission;h["BrmMaliyet"]=result.CostPerKg;h["BrmMaliyetDovizli"]=result.CurrencyCost;h["DovizliToplam"]=result.CurrencyTotal;h["Brm1Maliyeti"]=result.Unit1Cost;h["Brm2Maliyeti"]=result.Unit2Cost;h["Brm1MaliyetiDovizli"]=ProductionRecipeMath.Divide(result.Unit1Cost,ProductionRecipeStore.N(h,"DovizKuru"));h["Brm2MaliyetiDovizli"]=ProductionRecipeMath.Divide(result.Unit2Cost,ProductionRecipeStore.N(h,"DovizKuru"));}else{h["DovizliToplam"]=result.Total;h["DovizKuru"]=1m;h["DovizTuru"]=1;}
        // pk is returned so the caller stores the recipe in the mode it was priced in.
        return new(h,l,pack,exp,by,s,result,pk);
    }
}
