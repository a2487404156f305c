/*
 * Gathers everything needed to render and identify one outgoing electronic invoice into a single
 * Work snapshot. Snapshot authorizes the document through AuthorizedDocument, then reads its
 * detail lines and each table named in the outgoing-ubl.json manifest on the caller's transaction
 * with HOLDLOCK, so those rows stay locked until that transaction ends. Company and bank rows come
 * over a separate system connection. Manifest tables are filtered by the document header, the
 * customer and the company. The collected context is hashed into a source version that also seeds
 * a deterministic UUID when no active e-document exists yet.
 */
using System.Xml; using System.Text.Json;
using Microsoft.Data.SqlClient; using System.Security.Cryptography;
using BrivoVel.Contracts;
using BrivoVel.Application;
namespace BrivoVel.Server;
sealed partial class OutgoingInvoiceService
{
    private async Task<Work> Snapshot(SqlConnection connection, SqlTransaction transaction, string kind, int id, bool asset, OutgoingOptions options, CustomerAccess access, CancellationToken ct)
    {
        // sh is the header row, cariRows the customer rows and cari the single customer record;
        // every later filter parameter is read from sh or cari.
        var (sh,cariRows,cari)=await AuthorizedDocument(connection,transaction,kind,id,asset,access,ct);
        // This connection sits outside the caller's transaction, so the company and bank reads are
        // not covered by its HOLDLOCK.
        using var con=db.SistemBaglantisiOlustur(); await con.OpenAsync(ct);
        // Single throws unless exactly one company row matches the active company id.
        var firm=(await SqlRowReader.Read(con,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id",opt.CommandTimeoutSeconds,ct,("@id",db.AktifSirket.Id))).Single();
        // Every dbo table and column is listed once; the loop uses it to skip absent tables and
        // ColumnExists uses it to detect SirketKodu.
        var schema=await Query("SELECT t.name [table],c.name [column] FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name=N'dbo'");
        var detailTable=asset?"DemirbasBelgeDetaylari":"BelgeDetaylari";
        // TOP(5001) reads one row past the limit, so the next check can tell 5001 lines apart from
        // exactly 5000 without counting the whole table.
        var lines=await Query($"SELECT TOP(5001) * FROM dbo.[{detailTable}] WITH(HOLDLOCK) WHERE BelgeId=@id ORDER BY ID",("@id",id));
        if(lines.Count is 0 or >5000) throw new CardRuleException("Belge 1–5000 kalem içermelidir.");
        // The header and lines are stored under both the ordinary and the asset names, with the
        // unused pair empty, so the manifest loop skips all four names through ContainsKey.
        var ctx=new Dictionary<string,object?>{["Belgeler"]=asset?System.Array.Empty<object>():new[]{sh},["DemirbasBelgeleri"]=asset?new[]{sh}:System.Array.Empty<object>(),["BelgeDetaylari"]=asset?System.Array.Empty<object>():lines,["DemirbasBelgeDetaylari"]=asset?lines:System.Array.Empty<object>(),["Cariler"]=cariRows};
        // A manifest table with no entry here falls back to 1=1, which reads the whole table up to
        // the row cap.
        var filters=new Dictionary<string,string>{["Malzemeler"]="MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id)",["Demirbaslar"]="Id IN(SELECT DemirbasId FROM dbo.DemirbasBelgeDetaylari WHERE BelgeId=@id)",["CariHareketleri"]="CariId=@customer AND Tarih<=@date",["CariSube"]="CariSubeId=@branch",["Plasiyer"]="PlasiyerId=@salesman",["Bolumler"]="BolumKodu=@department",["MalzemeAmbarlari"]="ID=@warehouse",["TasiyiciFirma"]="Id=@carrier",["TasiyiciPersoneller"]="Id=@driver",["DisTicaretIhracatFisleri"]="Id=@export",["BelgeDetaySeriler"]="BelgeDetayId IN(SELECT ID FROM dbo.BelgeDetaylari WHERE BelgeId=@id)",["TeknikServisMalzemeler"]="Id IN(SELECT MalzemeSeriId FROM dbo.BelgeDetaySeriler WHERE BelgeDetayId IN(SELECT ID FROM dbo.BelgeDetaylari WHERE BelgeId=@id)) OR Id IN(SELECT TeknikServisMalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id)",["MalzemeBarkodlari"]="MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id)",["MalzemeMusteriKodu"]="CariHesapId=@customer AND MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id)",["TBL_DEPO_LOTURUNYERI"]="ID IN(SELECT LotId FROM dbo.BelgeDetaylari WHERE BelgeId=@id)",["MalzemeFisleri"]="FaturaId=@id",["Siparisler"]="SiparisId IN(SELECT SiparisId FROM dbo.BelgeDetaylari WHERE BelgeId=@id)"};
        var erpJson=await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory,"Configuration","outgoing-ubl.json"),ct);
        // A manifest table missing from dbo becomes an empty list instead of a failing query.
        using var manifestDoc=JsonDocument.Parse(erpJson); foreach(var table in manifestDoc.RootElement.GetProperty("tables").EnumerateArray()){var name=table.GetProperty("table").GetString()!; if(ctx.ContainsKey(name))continue; if(!schema.Any(r=>Equals(r["table"],name))){ctx[name]=System.Array.Empty<object>();continue;}
            // These filters join on the other kind's detail table with the same @id, so they are
            // emptied rather than run against the wrong document.
            var excludedForAsset=(asset && name is "Malzemeler" or "Siparisler" or "BelgeDetaySeriler" or "TeknikServisMalzemeler" or "MalzemeBarkodlari" or "MalzemeMusteriKodu" or "TBL_DEPO_LOTURUNYERI" or "MalzemeFisleri")||(!asset && name is "Demirbaslar");
            if(excludedForAsset){ctx[name]=System.Array.Empty<object>();continue;}
            var where=filters.GetValueOrDefault(name)??"1=1";
            // For example, a table with no filter and a SirketKodu column is queried with (1=1)
            // AND SirketKodu=@company.
            if(ColumnExists(name,"SirketKodu"))where=$"({where}) AND SirketKodu=@company";
            // Every parameter is bound on every query, even when the where clause uses none of
            // them; TOP(20001) again detects the overflow.
            var rows=await Query($"SELECT TOP(20001) * FROM dbo.[{name}] WITH(HOLDLOCK) WHERE {where}",("@company",db.SirketNo),("@id",id),("@customer",N(cari,"CariId")),("@date",sh["Tarih"]),("@branch",N(sh,"CariSubeId")),("@salesman",N(sh,"PlasiyerId")),("@department",S(sh,"BolumKodu")),("@warehouse",N(sh,"AmbarId")),("@carrier",N(sh,"TasiyiciFirmaId")),("@driver",N(sh,"TasiciPersonelId")),("@export",N(sh,"IhracatId")));
            if(rows.Count>20000)throw new CardRuleException(name+" e-belge veri sınırını aşıyor; kısmi belge üretilmedi.");ctx[name]=rows;}
        // No Bolumler row matching the header's BolumKodu is treated as access denied; if the
        // manifest omits Bolumler, the indexer throws instead.
        if(((List<Dictionary<string,object>>)ctx["Bolumler"]!).Count==0)throw new ErpAccessDeniedException();
        var exemption=S(sh,"IhracKayitMuafiyetKodu");
        var exemptionCodes=ctx.GetValueOrDefault("KdvIstisnaKodlari") as List<Dictionary<string,object>>;
        // When KdvIstisnaKodlari was not loaded, the match flag passed to validation is false.
        OutgoingInvoiceRules.ValidateExportExemption(S(sh,"EfaturaTipiText"),exemption,exemptionCodes is not null && exemptionCodes.Any(r=>Equals(r["KdvIstisnaKodu"],exemption)));
        var bankRows=await SqlRowReader.Read(con,null,"SELECT * FROM dbo.SirketBankaHesaplari WHERE SirketKodu=@company",opt.CommandTimeoutSeconds,ct,("@company",db.SirketNo));
        ctx["SirketBankaHesaplari"]=bankRows;
        // Columns whose names contain any of the four fragments, in any case, are dropped before
        // the company row enters the context and its hash.
        var company=firm.Where(p=>!p.Key.Contains("Sifre",StringComparison.OrdinalIgnoreCase)&&!p.Key.Contains("Password",StringComparison.OrdinalIgnoreCase)&&!p.Key.Contains("Connection",StringComparison.OrdinalIgnoreCase)&&!p.Key.Contains("Baglanti",StringComparison.OrdinalIgnoreCase)).ToDictionary(p=>p.Key,p=>p.Value);
        ctx["Company"]=company;
        ctx["CompanyCode"]=db.SirketNo;
        // The archive column is tried first only for kind archive; an empty value falls back to
        // EfaturaDizaynDosyasi.
        string design=S(firm,kind=="archive"?"EarsivDizaynDosyasi":"EfaturaDizaynDosyasi");if(design=="")design=S(firm,"EfaturaDizaynDosyasi");
        var firstDepartment=((List<Dictionary<string,object>>)ctx["Bolumler"]!).Single();
        // A non-empty department template overrides either company design.
        if(S(firstDepartment,"EfaturaXsltSablon")!="")design=S(firstDepartment,"EfaturaXsltSablon");
        // An XSLT stored on the company row wins; otherwise the design file is read from beside
        // the legacy executable, defaulting to general.xslt.
        if(firm.GetValueOrDefault("XsltEfatura") is byte[] xslt && xslt.Length>0) ctx["TemplateText"]=System.Text.Encoding.UTF8.GetString(xslt); else {
        var legacyRoot=Path.GetFullPath(Path.GetDirectoryName(configuration["Erp:LegacyExecutablePath"]??"D:\\Belgeler\\Visual Studio 2017\\Projects\\Quantum Erp\\Quantum Erp\\bin\\Debug\\Quantum Erp.exe")!);
        var template=Path.GetFullPath(Path.Combine(legacyRoot,design==""?"general.xslt":design));
        // A design such as ..\x.xslt resolves outside legacyRoot and is rejected exactly like a
        // missing file.
        if(!template.StartsWith(legacyRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!File.Exists(template))throw new CardRuleException("ERP fatura XSLT şablonu bulunamadı.");
        ctx["TemplateText"]=await File.ReadAllTextAsync(template,ct);}
        // ctx holds this same dictionary, so the flag reaches templates and the hashes computed
        // below.
        if(options.Barcode)company["EfaturalardaBarkodGorunsun"]=true;
        string scenario=kind=="archive"?"EARSIVFATURA":S(sh,"EfaturaSenaryoText");if(scenario=="")scenario="TEMELFATURA";
        string number=S(sh,"No");
        // TOP(2) is enough to tell zero, one or several active e-documents; asset documents match
        // by DemirbasBelgeId, ordinary ones need it null or zero.
        var existing=await Query("SELECT TOP(2) * FROM dbo.Efaturalar WITH(HOLDLOCK) WHERE SirketKodu=@company AND FaturaNo=@number AND ProfileID=@profile AND ISNULL(Silindi,0)=0 AND ((@asset=1 AND DemirbasBelgeId=@id) OR (@asset=0 AND ISNULL(DemirbasBelgeId,0)=0))",("@company",db.SirketNo),("@number",number),("@profile",scenario),("@asset",asset),("@id",id));
        if(existing.Count>1)throw OutgoingInvoiceRules.SourceValidation("Faturaya birden çok aktif e-belge bağlı. Önce ERP ilişkisini düzeltin.");
        var taxBranch=(ctx["CariSube"] as List<Dictionary<string,object>>)?.SingleOrDefault();
        // Archive uses the customer email, IHRACAT a fixed address, otherwise the branch tag when
        // present, else the customer tag.
        var electronicTag=kind=="archive"?S(cari,"Email"):scenario=="IHRACAT"?"urn:mail:ihracatpk@gtb.gov.tr":taxBranch is not null&&S(taxBranch,"EfaturaPkEtiketi")!=""?S(taxBranch,"EfaturaPkEtiketi"):S(cari,"EfaturaPkEtiketi");
        ctx["ElectronicIdentity"]=existing.Select(e=>new{Id=N(e,"Id"),UUID=S(e,"UUID"),Sent=B(e,"GibeGonderildi")}).ToArray();
        // The copied header omits four columns, so changes confined to them leave source and
        // sourceVersion unchanged; Options is added before the copy and is hashed.
        ctx["Options"]=options;var legacyContext=new Dictionary<string,object?>(ctx){[asset?"DemirbasBelgeleri":"Belgeler"]=new[]{sh.Where(p=>p.Key is not "YazdirlimaSayisi" and not "YazdirmaAlani" and not "YazdirmaZamani" and not "SonYazdiranKullanici").ToDictionary(p=>p.Key,p=>p.Value)}};
        string source=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(legacyContext)));
        string sourceVersion=OutgoingSourceVersion.Compute(legacyContext);
        // An existing e-document keeps its stored UUID; a new one takes the first 16 bytes of a
        // SHA-256 over company, kind, asset, id and version, so identical content repeats the same
        // UUID.
        string uuid=existing.Count==1?S(existing[0],"UUID"):new Guid(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{db.SirketNo}:{kind}:{asset}:{id}:{sourceVersion}"))[..16]).ToString();
        ctx["ElectronicSent"]=existing.Any(e=>B(e,"GibeGonderildi"));
        // These entries are added after hashing, so Now and the UUID never affect the version.
        ctx["Now"]=DateTime.Now;ctx["CustomXslt"]=options.CustomXslt;ctx["DocumentId"]=id;ctx["Asset"]=asset;ctx["Number"]=number;ctx["Uuid"]=uuid;ctx["Scenario"]=scenario;
        return new Work(sh,firm,cari,ctx,sourceVersion,number,uuid,scenario,electronicTag,S(firm,"EfaturaGondericiEtiketi"),asset,id,kind,System.Array.Empty<byte>()){LegacyVersion=source};

        // Query runs on the caller's connection and transaction, unlike reads through con.
        Task<List<Dictionary<string,object>>> Query(string sql,params (string,object)[] parameters)=>SqlRowReader.Read(connection,transaction,sql,opt.CommandTimeoutSeconds,ct,parameters);
        bool ColumnExists(string tableName,string column)=>schema.Any(r=>Equals(r["table"],tableName)&&Equals(r["column"],column));
    }
}
