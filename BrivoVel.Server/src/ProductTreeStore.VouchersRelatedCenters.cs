/*
 * Turns a product-tree production into stock vouchers and serves the tree's related views,
 * cost-center links, operation paste and removal, and material variant lookup. ProductionVouchers
 * writes voucher headers first, then detail rows that add into per-type totals, then writes those
 * totals back onto the headers. The Save, Paste and Remove paths run inside one serializable
 * transaction with row locks. SaveCenters and PasteOperations compare a version hash from
 * SectoralDefinitionStore.Version against the one the client read, and reject with 409 on
 * mismatch.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class ProductTreeStore
{
	/// <summary>
	/// Each non-expense line adds a type 25 row, plus a type 27 row when it has waste, and the
	/// header adds one type 26 row for the produced material. Headers must exist before Stock runs
	/// because each detail row looks up its header id in headers.
	/// </summary>
	private async Task ProductionVouchers(
		SqlTransaction t,
		int production,
		Dictionary<string,object?> h,
		Dictionary<string,object?> warehouse,
		List<(TreeProductionLine l,Dictionary<string,object?> raw,InvoiceUnit u,Dictionary<string,object?> m,decimal quantity)> lines,
		bool atVoucherDate,
		CancellationToken ct)
	{
	var headers=new Dictionary<int,int>();
		// The type 27 header is created only when some non-expense line has waste, so Stock is
		// never asked for a 27 header that is missing.
		foreach(int type in lines.Any(r=>!r.l.Expense&&r.l.Waste>0)
		?new[]{25,26,27}:new[]{25,26})
		{
			// Only the type 26 voucher can take BitisTarihi, and only when atVoucherDate is false.
			// Types 25 and 27 always use Tarih.
			object? date=type==26&&!atVoucherDate
			?h["BitisTarihi"]:h["Tarih"];
			headers[type]=await ProductionWrite(t,"MalzemeFisleri","Id",0,
				new()
				{
					["No"]="Uretim"+S(h,"No")+
						(type==26?"":$" Parti : {S(h,"PartiNo")}"),
					["SirketKodu"]=context.Company,
					["BolumKodu"]=S(h,"BolumKodu"),
					["AmbarId"]=I(warehouse,"ID"),
					["Tarih"]=date,
					["Turu"]=type,
					["Durumu"]=0,
					["UretimId"]=production,
					["UrunAgaciIsEmriId"]=I(h,"IsEmriId"),
					["Aciklama"]=S(h,"No")+" Nolu Üretimden Oluşan "+(type switch
					{
						25=>"Sarf Fişi",
						26=>"Üretimden Giriş Fişi",
						_=>"Fireler",
					}),
					["EkleyenKullaniciId"]=context.UserId,
					["EkleyenKullaniciAdiSoyadi"]=context.Name+" · Web App",
					["EklemeZamani"]=DateTime.Now,
				},ct);
		}
		// The three totals start at zero. Only types that got a header are written back, so the
		// unused 27 total is simply ignored.
		var totals=new Dictionary<int,decimal>{[25]=0,[26]=0,[27]=0};
		foreach(var r in lines.Where(r=>!r.l.Expense))
		{
			await Stock(25,r.l.MaterialId,r.l.Quantity,r.u,
			r.quantity*r.u.Factor,r.m);
			if(r.l.Waste>0)
			await Stock(27,r.l.MaterialId,r.l.Waste,r.u,
			r.quantity*r.u.Factor,r.m);
		}await Stock(26,I(h,"MalzemeId"),N(h,"Miktar"),
		new(I(h,"BrmSira"),S(h,"Brm"),N(h,"BrmCarpani")),
		N(h,"ToplamTutar")/N(h,"Miktar"),warehouse);
		// This runs after every detail row, so each header's Tutar is the signed sum of its rows'
		// values.
		foreach(var (type,id) in headers)
		await ProductionWrite(t,"MalzemeFisleri","Id",id,
			new(){["Tutar"]=totals[type]},ct);
		async Task Stock(int type,int m,decimal qty,InvoiceUnit unit,
		decimal price,Dictionary<string,object?> material)
		{
			// Type 26 adds stock, and types 25 and 27 remove it. The same sign applies to Tutar,
			// MalMiktar and KalanMal.
			int sign=type==26?1:-1;
			// The rounding precision is 4 decimals when Kurus is positive, otherwise 2. For
			// example, qty 3 and price 1.23456 give 3.70368, which becomes 3.70 with 2 decimals.
			// For type 25 that adds -3.70 to totals[25].
			decimal value=Math.Round(qty*price,
				N(h,"Kurus")>0?4:2);
			totals[type]=totals[type]+sign*value;
			int fid=await ProductionWrite(t,"MalzemeFisDetaylari","Id",0,
				new()
				{
					["MalzemeFisId"]=headers[type],
					["MalzemeId"]=m,
					["AmbarId"]=I(warehouse,"ID"),
					["EkDosyaAdi"]="",
					["Aciklama"]="",
					["Miktar"]=qty,
					["BrmId"]=unit.Sequence,
					["Fiyat"]=price,
					["KdvOrani"]=0,
					["KdvliFiyat"]=price,
					["IndirimOrani"]=0,
					["IndirimTutari"]=0,
					["Tutar"]=sign*value,
					["ProjeId"]=I(h,"ProjeId"),
					["BrmPrs"]=unit.Sequence==N(material,"BrmSira")?0:1,
					["BolumKodu"]=S(h,"BolumKodu"),
					["SeriNo"]="",
					["KalanMal"]=qty*sign*unit.Factor,
					["SatirIskonto"]=0,
					["MalMiktar"]=qty*sign,
					["MalBrmCarpani"]=unit.Factor,
					["AraToplam"]=0,
					["ToplamTutar"]=0,
					["TevkifatOran"]=0,
					["Tevkifat"]=0,
					["DevirId"]=I(h,"ID"),
					["KisiNo"]=0,
				},ct);
			await ProductionWrite(t,"UretimDetayHareket","Id",0,
				new()
				{
					["MalzemeFisDetayId"]=fid,
					["UretimDetayId"]=type==26?timeout:material["Id"],
					["MalzemeId"]=type==26?timeout:m,
					["UretimId"]=production,
					["AmbarId"]=type==26?timeout:I(warehouse,"ID"),
					["Miktar"]=qty*sign,
					["Tutar"]=value,
					["KDVOran"]=0,
					["Aciklama"]=S(h,"No"),
					["MiktarKesinlesme"]=false,
					["StokHareketId"]=0,
					["IscilikTutari"]=0,
					["UretimTuruKod"]="",
					["KDVoranDegisse"]=0L,
				},ct);
		}
	}
	/// <summary>
	/// The history view needs price rights, and route returns the production lines joined to their
	/// definitions. Tree and operations build a flat list in depth-first order.
	/// </summary>
	internal async Task<object> Related(int id,string kind,CancellationToken ct)
	{
		var t=await Raw(id,null,ct);
		if(kind=="history")
		{
			if(!context.CanPrices)throw new ErpAccessDeniedException();
			return new{d=await Rows(null,"SELECT * FROM dbo.UrunAgaciMaliyetGecmisi WHERE UrunAgaciId=@id ORDER BY GuncelBrmMaliyetZamani DESC,Id DESC",ct,("@id",id))};
		}
		if(kind=="route")
		return new{d=await Rows(null,"SELECT r.*,h.Kod,h.Adi FROM dbo.UrunAgacUretimHatti r LEFT JOIN dbo.UretimHatTanimlari h ON h.Id=r.HatId AND (h.SirketKodu=@c OR h.SirketKodu IS NULL) WHERE r.UrunAgacId=@id ORDER BY r.Sira,r.Id",ct,("@id",id),("@c",context.Company))};
		if(kind is not("tree"or"operations"))throw new ArgumentException("Ağaç görünümü geçersiz.");
		// Walk appends to result in visit order, so each parent row comes before its children.
		var result=new List<Dictionary<string,object?>>();await Walk(t,0,[],"","");return new{d=result};
		// path holds the OperasyonIds on the current branch only. Each id is removed after its
		// subtree, so the same operation can still appear under different branches.
		async Task Walk(ProductTreeSnapshot s,int parent,HashSet<int> path,string number,string structuredRoot)
		{
			foreach(var r in s.Operations.Where(r=>I(r,"UstId")==parent))
			{
				if(!path.Add(I(r,"OperasyonId")))throw new CardRuleException("Dairesel İlişki");
				// The hierarchical number joins Sira values, so a child of "1" with Sira 2 becomes
				// "1.2".
				string child=string.IsNullOrWhiteSpace(number)?$"{I(r,"Sira")}":number+"."+I(r,"Sira");
				// In operations mode, the first top-level operation's code becomes the root that
				// all its descendants inherit.
				string root=(kind=="operations"&&structuredRoot.Length==0?S(r,"OperasyonKodu"):structuredRoot);
				result.Add(new Dictionary<string,object?>(r){["IliskiKodu"]=kind=="operations"&&structuredRoot.Length==0?root:child,["YapilandirilmisIliskiKodu"]=kind=="operations"?(structuredRoot.Length==0?root:root+"."+S(r,"OperasyonKodu")):null});
				// c starts at the count of lines consuming this operation in tree mode, or
				// operations with this OperasyonId in operations mode. Line codes then continue
				// from it: with two consuming lines under "1", the codes are "1.3" and "1.4".
				// Lines are only added in tree mode.
				int c=(kind=="tree"?s.Lines:s.Operations).Count(m=>r.TryGetValue("OperasyonId",out var m1)&&(kind=="tree"?(int?)m["TuketimOperasyonId"]:(int?)m["OperasyonId"])==Convert.ToInt32(m1));foreach(var m in s.Lines.Where(r1=>kind=="tree"&&I(r1,"TuketimOperasyonId")==I(r,"OperasyonId"))){string code=child+"."+(++c);result.Add(new Dictionary<string,object?>(m){["IliskiKodu"]=code,["YapilandirilmisIliskiKodu"]=kind=="operations"?(structuredRoot.Length==0?root:root+"."+S(r,"OperasyonKodu")):null});}
				await Walk(s,I(r,"OperasyonId"),path,child,root);path.Remove(I(r,"OperasyonId"));}
		}
	}
	/// <summary>
	/// Each company cost center is listed as selected if any link points to it. Its share is the
	/// sum of Oran over those links, and version is later checked by SaveCenters.
	/// </summary>
	internal async Task<object> Centers(int id,CancellationToken ct)
	{
		if(!context.CanPrices)throw new ErpAccessDeniedException();
		var s=await Raw(id,null,ct);var links=await Rows(null,"SELECT * FROM dbo.UretimAgaciMasrafMerkeziBaglanti WHERE AgacId=@id ORDER BY Id",ct,("@id",id));
		var data=await Rows(null,"SELECT Id,Kodu,Adi FROM dbo.MasrafMerkezleri WHERE SirketKodu=@c ORDER BY Kodu",ct,("@c",context.Company));
		return new{scope=context.Scope,version=SectoralDefinitionStore.Version(new{s,links}),rows=data.Select(c=>new{id=I(c,"Id"),code=S(c,"Kodu"),name=S(c,"Adi"),selected=links.Any(r=>I(r,"MasrafMerkeziId")==I(c,"Id")),share=links.Where(r=>I(r,"MasrafMerkeziId")==I(c,"Id")).Sum(r=>N(r,"Oran"))})};
	}
	internal async Task<object> SaveCenters(int id,RecipeCostCenters input,CancellationToken ct)
	{
		// Every malformed input is reported as access denied: a wrong scope, no price rights, a
		// null list, more than 10000 ids, a non-positive id or duplicates.
		if(input.Scope!=context.Scope||!context.CanPrices||input.Selected is null||input.Selected.Length>10000||input.Selected.Any(v=>v<=0)||input.Selected.Distinct().Count()!=input.Selected.Length)throw new ErpAccessDeniedException();
		using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
		try
		{
			// UPDLOCK and HOLDLOCK keep the links stable until commit, so the version check and
			// the diff below see the same rows.
			var s=await Raw(id,t,ct);var links=await Rows(t,"SELECT * FROM dbo.UretimAgaciMasrafMerkeziBaglanti WITH(UPDLOCK,HOLDLOCK) WHERE AgacId=@id ORDER BY Id",ct,("@id",id));
			if(SectoralDefinitionStore.Version(new{s,links})!=input.Version)throw new CardRuleException("Ürün ağacı veya masraf bağlantıları değişti. Yeniden açın.",409);
			var ids=await Rows(t,"SELECT Id FROM dbo.MasrafMerkezleri WITH(HOLDLOCK) WHERE SirketKodu=@c",ct,("@c",context.Company));var allowed=ids.Select(r=>I(r,"Id")).ToHashSet();
			if(input.Selected.Any(v=>!allowed.Contains(v))||links.Any(r=>!allowed.Contains(I(r,"MasrafMerkeziId"))))throw new ErpAccessDeniedException();
			// Links are diffed instead of rebuilt. Unselected links are deleted, kept links keep
			// their Oran, and new ones get Oran 100.
			foreach(var r in links.Where(r=>!input.Selected.Contains(I(r,"MasrafMerkeziId"))))await Execute(t,"DELETE dbo.UretimAgaciMasrafMerkeziBaglanti WHERE Id=@id AND AgacId=@tree",ct,("@id",I(r,"Id")),("@tree",id));
			foreach(int center in input.Selected.Where(v=>!links.Any(r=>I(r,"MasrafMerkeziId")==v)))await Write(t,"UretimAgaciMasrafMerkeziBaglanti",0,new(){["AgacId"]=id,["MasrafMerkeziId"]=center,["Oran"]=100m},ct);
			await Write(t,"UrunAgaclari",id,new(){["Degistiren"]=context.Login,["DegistirenAdiSoyadi"]=context.Name+" · Web App",["DegistirmeTarihi"]=DateTime.Now},ct);await Audit(t,id,s.Header,"Masraf Merkezi Bağlantıları",ct);
			await t.CommitAsync(ct);return new{d=true};
		}
		catch{await t.RollbackAsync(CancellationToken.None);throw;}
	}
	internal async Task<object> PasteOperations(int id,TreeOperationsPaste input,CancellationToken ct)
	{
		using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
		try
		{
			var source=await Raw(input.SourceId,t,ct);var target=await Raw(id,t,ct);
			if(SectoralDefinitionStore.Version(source)!=input.SourceVersion||SectoralDefinitionStore.Version(target)!=input.Version)throw new CardRuleException("Kaynak veya hedef ürün ağacı değişti. Yeniden seçin.",409);
			// Every source operation is inserted into the target with its parent and detail links
			// set to zero, so all pasted operations arrive as top-level rows.
			foreach(var r in source.Operations)
			{
				var v=Fields(r,ProductTrees.Operations);v["Agacıd"]=id;v["EkleyenKullanici"]=context.Name+" · Web App";v["EklemeTarihi"]=DateTime.Now;v["AgacDetayId"]=0;v["UstId"]=0;v["UstMalzemeId"]=0;await Write(t,"UrunAgacOperasyonlari",0,v,ct);
			}
			await Audit(t,id,target.Header,"Operasyon Yapıştır",ct);await t.CommitAsync(ct);return new{d=true};
		}
		catch{await t.RollbackAsync(CancellationToken.None);throw;}
	}
	private async Task RemoveOperations(SqlTransaction t,int tree,int[] selected,bool confirm,CancellationToken ct)
	{
		// An empty selection does nothing. Without confirm, the call fails with 409 before any row
		// is read.
		if(!selected.Any())return;if(!confirm)throw new CardRuleException("Bağlı operasyonlar ve teknik dosyaları da silinecek. Silmeyi onaylayın.",409);
		var all=await Rows(t,"SELECT * FROM dbo.UrunAgacOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE [Agacıd]=@id",ct,("@id",tree));var ids=selected.ToHashSet();
		// Descendants are added until a pass finds no new child. If 5 is selected, 7 has UstId 5
		// and 9 has UstId 7, the set grows to {5,7,9} whatever the row order is.
		bool added;do{added=false;
		foreach(var r in all)if(ids.Contains(I(r,"UstId"))&&ids.Add(I(r,"Id")))added=true;}while(added);
		// Every id, the selected ones included, must belong to this tree, or the whole removal is
		// refused.
		if(ids.Any(id=>!all.Any(r=>I(r,"Id")==id)))throw new ErpAccessDeniedException();
		var header=(await Rows(t,"SELECT No,Adi FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@c",ct,("@id",tree),("@c",context.Company))).Single();
		foreach(int id in ids)
		{
			var operation=all.Single(r=>I(r,"Id")==id);var ops=await Rows(t,"SELECT No,Adi FROM dbo.UretimOperasyonlari WITH(HOLDLOCK) WHERE Id=@id AND (SirketKodu=@c OR SirketKodu IS NULL)",ct,("@id",I(operation,"OperasyonId")),("@c",context.Company));var op=ops.SingleOrDefault();
			await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.Name,3,1,tree,
			"Ürün Ağacı Operasyonu Sil",card:ErpBusinessLog.Card(header.GetValueOrDefault("No"),header.GetValueOrDefault("Adi"),
			ErpBusinessLog.Fields(("Operasyon Kodu",op?.GetValueOrDefault("No")),
			("Operasyon Adı",op?.GetValueOrDefault("Adi")),("Açıklama",operation.GetValueOrDefault("Aciklama")))),added:false,ct:ct,deleted:true);
			// Images and documents are deleted before the operation row that they reference.
			await Execute(t,"DELETE dbo.UrunAgaciOperasyonResimleri WHERE UrunAgacOperasyonId=@id; DELETE dbo.UrunAgaciOperasyonDokumanBelge WHERE UrunAgacOperasyonId=@id; DELETE dbo.UrunAgacOperasyonlari WHERE Id=@id AND [Agacıd]=@tree",ct,("@id",id),("@tree",tree));}
		// A consuming detail line is unlinked only if no remaining operation in the tree still
		// carries that OperasyonId.
		foreach(int op in all.Where(r=>ids.Contains(I(r,"Id"))).Select(r=>I(r,"OperasyonId")).Where(v=>v>0).Distinct())
			await Execute(t,"UPDATE dbo.UrunAgaciDetaylari SET TuketimOperasyonId=NULL WHERE AgacId=@tree AND TuketimOperasyonId=@op AND NOT EXISTS(SELECT 1 FROM dbo.UrunAgacOperasyonlari WITH(HOLDLOCK) WHERE [Agacıd]=@tree AND OperasyonId=@op)",ct,("@tree",tree),("@op",op));
	}
	internal async Task<object> Variants(int material,string search,CancellationToken ct)
	{await Material(material,null,ct);if(search.Length>100)
	throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
	var f=MaterialVariantRules.Fields;
	// Fields and Labels are used by index, so column d{i} gets label i.
	string columns=string.Join(',',f.Select((f,i)=>$"d{i}.Aciklama [{MaterialVariantRules.Labels[i]}]"));
	string joins=string.Join(' ',f.Select((f,i)=>$"LEFT JOIN dbo.VaryantDetaylari d{i} ON d{i}.Id=v.[{f}]"));
	// TOP(101) fetches one extra row so that more can be reported. An empty search matches every
	// variant, otherwise the text is searched in the barcode and all descriptions.
	var data=await Rows(null,$"SELECT TOP(101) v.Id id,v.Barkod code,{columns} FROM dbo.MalzemeVaryantTablosu v {joins} WHERE v.MalzemeId=@m AND v.SirketKodu=@c AND (@s='' OR CHARINDEX(@s,CONCAT(v.Barkod,' ',{string.Join(",' ',",f.Select((_,i)=>$"d{i}.Aciklama"))}))>0) ORDER BY v.Id",ct,("@m",material),("@c",context.Company),("@s",search));
	return new{d=data.Take(100),more=data.Count>100};}
	/// <summary>
	/// A variant of zero or less means no variant. Otherwise it must match exactly one row for this
	/// material and company.
	/// </summary>
	private async Task ValidateVariant(int material,int variant,SqlTransaction? t,CancellationToken ct)
	{if(variant<=0)return;var r=await Rows(t,"SELECT Id FROM dbo.MalzemeVaryantTablosu WITH(HOLDLOCK) WHERE Id=@v AND MalzemeId=@m AND SirketKodu=@c",ct,("@v",variant),("@m",material),("@c",context.Company));
	if(r.Count!=1)throw new ErpAccessDeniedException();}
	/// <summary>
	/// A missing key and a null value both give null, and any other value goes through
	/// Convert.ToDecimal.
	/// </summary>
	internal static decimal? D(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key)is null?null:Convert.ToDecimal(r[key]);
}
