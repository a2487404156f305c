/*
 * Writes production document detail rows and builds a flattened, keyed view of a product tree.
 * OperationDetail computes one priced line for a material, adds its gross to the running total for
 * its document type, and inserts it under that type's header id through ProductionWrite inside the
 * caller's transaction. Tree walks a snapshot's operations or lines in depth order, turns each row
 * into a view row with level and parent keys, and then recurses into the first active tree found
 * for each line's material. The recursion carries a path set for cycle detection and shares one
 * result list whose size is capped.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
namespace BrivoVel.Server;
sealed partial class ProductTreeStore
{
    static async Task OperationDetail(Microsoft.Data.SqlClient.SqlTransaction t,ProductTreeStore s,Dictionary<string,object?> h,int m,decimal quantity,InvoiceUnit unit,decimal price,Dictionary<string,object?> w,CancellationToken c,int type,Dictionary<int,decimal> tot,Dictionary<int,int> headers,bool atVoucherDate)
    {
        decimal gross=quantity*price;
        // Type 26 rows are left out of the totals; every other type must already have a key in
        // tot, and every type a key in headers, or the lookups throw.
        if (type!=26) tot[type]+=gross;
        Dictionary<string,object?> detail=new()
        {
            ["BelgeId"]=headers[type],["Turu"]=type,["SirketKodu"]=s.context.Company,["BolumKodu"]=S(h,"BolumKodu"),["MalzemeId"]=m,["AmbarKodu"]=S(w,"AmbarKodu"),
            ["Tarih"]=type==26 && !atVoucherDate ? h["BitisTarihi"] : h["Tarih"],["No"]="Uretim"+S(h,"No")+(type==26?"":" Parti : "+S(h,"PartiNo")),
            ["Miktar"]=quantity,["AnaMiktari"]=quantity*unit.Factor,["Brm"]=unit.Name,["BrmSira"]=unit.Sequence,["BrmCarpani"]=unit.Factor,["BrmFiyati"]=price,
            ["GirisCikisKodu"]=type==26?1:-1,["Brut"]=gross,["Net"]=gross,["GenelTutar"]=gross,["KayitTarihi"]=DateTime.Now,
            ["Aciklama"]="Parti No: "+S(h,"PartiNo"),["AmbarFisAltSatiri"]=false
        };
        // Zeroes the tax, discount, account and personnel columns, including Isk1 to Isk8 and
        // their Tutar columns, so the inserted row carries no empty values for them.
        foreach(string f in new[]{"KdvOran","Kdv","IskTutari","Masraf","EkKdv","CariHesapId","CariHesapSubeId","PersonelId","PlasiyerId","LotId","BorsaTescilUcretOrani","SgkPrimKesintisiOrani","GvStopajOrani","GenelIsk1","GenelIskTutar1","IsTanimId","IsTanimKalemDetayId","TevfikatPay","TevfikatPayda","TevfikatTutar"}.Concat(Enumerable.Range(1,8).SelectMany(i=>new[]{"Isk"+i,"Isk"+i+"Tutar"}))) detail[f]=0;
        _=await s.ProductionWrite(t,"BelgeDetaylari","ID",0,detail,c);
    }
    async Task Tree(ProductTreeSnapshot cur,int level,HashSet<int> path,List<Dictionary<string,object?>> result,string kind,string prefix,string parentNode,CancellationToken cancellationToken)
    {
        // Each branch gets its own copy of path, so a tree reached twice by different branches is
        // allowed, but one that reaches itself again is a cycle.
        if(!path.Add(I(cur.Header,"Id"))) throw new CardRuleException("Alt ürün ağaçları arasında döngü var. Görünüm oluşturulamadı.",409);
        if(result.Count>10000||level>100) throw new CardRuleException("Ağaç görünümü güvenli görüntüleme sınırını aşıyor.",409);
        var rows=kind=="operations"?cur.Operations:cur.Lines; string parentField=kind=="operations"?"UstId":"UstAgacDetayId";
        var depths=ProductTrees.HierarchyDepths(rows.Select(r=>(I(r,"Id"), I(r,parentField))));
        foreach(var r in rows.OrderBy(r=>depths[I(r,"Id")]))
        {
            if(result.Count>=10000) throw new CardRuleException("Ağaç görünümü güvenli görüntüleme sınırını aşıyor.",409);
            string key=prefix+I(r,"Id").ToString();
            var view=new Dictionary<string,object?>((IDictionary<string,object?>)r)
            {{"Seviye",level+depths[I(r,"Id")]},{"AgacNo",cur.Header.GetValueOrDefault("No")},{"NodeKey",key},
                {"ParentKey",I(r,parentField)>0?prefix+I(r,parentField).ToString():parentNode}};
            if(kind=="operations")
            {
                // Operations without an operation id are dropped before they are counted or given
                // an id.
                if(I(r,"OperasyonId")<=0) continue;
                var operationRows=await Rows(null,"SELECT No,Adi FROM dbo.UretimOperasyonlari WHERE Id=@id AND (SirketKodu=@c OR SirketKodu IS NULL)",cancellationToken,("@id",I(r,"OperasyonId")),("@c",context.Company));
                var operation=operationRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                view["Kodu"]=operation["No"]; view["Adi"]=operation["Adi"];
            }
            else {
                var material=I(r,"MalzemeId")>0?await Material(I(r,"MalzemeId"),null,cancellationToken):new(); view["Kodu"]=material.GetValueOrDefault("Kodu");view["Adi"]=material.GetValueOrDefault("Adi");
            }
            if(!context.CanPrices) ProductionRecipeStore.HidePrices(view);
            // The id is the row's 1-based position in the shared result.
            view["id"]=result.Count+1; result.Add(view);
        }
        foreach(var line in cur.Lines)
        {
            var m=(await Rows(null,"SELECT TOP(1) * FROM dbo.UrunAgaclari WHERE AnaMalzemeId=@m AND Aktif=1 AND SirketKodu=@c ORDER BY Id",cancellationToken,("@m",I(line,"MalzemeId")),("@c",context.Company))).SingleOrDefault();
            if(m!=null)
            {
                if(!Allowed(m))
                    throw new ErpAccessDeniedException();
                // In tree mode the child starts below its line's own depth; operations mode always
                // uses one level more and keeps the current parent node.
                string childKey=prefix+I(line,"Id").ToString(); int sem=kind=="tree"?depths[I(line,"Id")]:0;
                ProductTreeSnapshot ch=await Raw(I(m,"Id"),null,cancellationToken);
                await Tree(ch,level+sem+1,new(path),result,kind,childKey+"-",kind=="tree"?childKey:parentNode,cancellationToken);
            }
        }
    }
}
