/*
 * Data access and read-only lookups for material vouchers, each limited to the current company and
 * the caller's department and authorization codes. Rows and Exec run parameterized SQL on the
 * shared connection and an optional transaction. When a transaction is passed, the single-record
 * readers add UPDLOCK and HOLDLOCK hints, so the rows they read stay locked until that transaction
 * ends. Snapshot gathers a voucher's header, lines, serials, lots and lot movements, and throws
 * ErpAccessDeniedException if any of them falls outside the caller's scope. ResolveUnit checks a
 * line's unit factor against trusted sources, and the other methods shape lookup results for the
 * client.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed partial class MaterialVoucherStore
{
    private Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? t,string sql,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(connection,t,sql,timeout,ct,sql.Contains("@scopeDepartment",StringComparison.Ordinal)?args.Concat(context.Access.Departments.Select((value,i)=>("@scopeDepartment"+i,(object?)value))).ToArray():args);
    private Task<int> Write(SqlTransaction? t,string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct)=>SqlRecordWriter.Write(connection,t,table,key,id,values,timeout,ct);
    /// <summary>
    /// Null arguments are sent as DBNull.Value, because ADO.NET reports a parameter whose value is
    /// null as not supplied.
    /// </summary>
    private async Task Exec(SqlTransaction? t,string sql,CancellationToken ct,params (string,object?)[] args){using var q=new SqlCommand(sql,connection,t){CommandTimeout=timeout};foreach(var(n,v)in args)q.Parameters.AddWithValue(n,v??DBNull.Value);await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// An unrestricted caller sees every row. Otherwise BolumKodu and YetkiKodu must each be empty
    /// or in the allowed set; a row with BolumKodu "" and YetkiKodu "X" passes only if Codes
    /// contains "X".
    /// </summary>
    private bool InScope(Dictionary<string,object?> row)=>context.Access.Unrestricted||((S(row,"BolumKodu")==""||context.Access.Departments.Contains(S(row,"BolumKodu")))&&(S(row,"YetkiKodu")==""||context.Access.Codes.Contains(S(row,"YetkiKodu"))));
    private async Task<InvoiceUnit> ResolveUnit(MaterialVoucherLine line,Dictionary<string,object?> material,Dictionary<string,object?>? old,SqlTransaction? transaction,CancellationToken ct)
    {
        // The line's unit sequence must exist on the material, or the line is rejected before any
        // factor check.
        var unit=InvoiceUnits.Read(material).SingleOrDefault(u=>u.Sequence==line.UnitSequence)??throw new ArgumentException("Malzeme birimi bulunamadı.");
        // When the line is copied from another voucher, that voucher's version must still match.
        // The copied detail line then takes the place of old, and a missing line or a sub-line
        // (AmbarFisAltSatiri) is denied.
        if(line.CopySourceVoucherId>0){var source=await Snapshot(line.CopySourceVoucherId,transaction,ct);if(source.Version!=line.CopySourceVersion)throw new CardRuleException("Kopyalanan malzeme fişi değişmiş. Fişi yeniden kopyalayın.",409);old=source.Lines.SingleOrDefault(r=>I(r,"ID")==line.CopySourceDetailId&&!B(r,"AmbarFisAltSatiri"))??throw new ErpAccessDeniedException();}
        // A line whose material, unit sequence and factor match the earlier line keeps the stored
        // factor and unit name.
        if(old is not null&&I(old,"MalzemeId")==line.MaterialId&&I(old,"BrmSira")==line.UnitSequence&&line.UnitFactor is {} same&&N(old,"BrmCarpani")==same)return unit with{Factor=same,Name=S(old,"Brm")};
        // If no factor is given, or it equals the material's own factor, the material's unit is
        // used as is.
        if(line.UnitFactor is not {} factor||factor==unit.Factor)return unit;
        // Only a positive factor can pass this check, so zero and negative values are rejected
        // here.
        if(line.UnitFactor is not > 0)throw new ArgumentException("Birim çarpanı geçersiz.");
        var decimalFactor=line.UnitFactor.Value;
        if(old is not null&&I(old,"MalzemeId")==line.MaterialId&&I(old,"BrmSira")==line.UnitSequence&&N(old,"BrmCarpani")==decimalFactor)return unit with{Factor=decimalFactor};
        // A package factor is accepted only if material, unit sequence, factor and the hashed row
        // version all match what the client saw.
        if(line.PackageDetailId>0){var p=await Lookup(transaction,"PaketlemeDetaylari","Id",line.PackageDetailId,ct,true);if(I(p,"MalzemeId")==line.MaterialId&&I(p,"BirimSira")==line.UnitSequence&&N(p,"BirimCarpan")==decimalFactor&&RowVersion(p)==line.PackageVersion)return unit with{Factor=decimalFactor,Name=S(p,"Birim")};}
        // An import row must also pass InScope before its factor is accepted.
        if(line.SourceDetailId>0){var rows=await ImportRows(line.MaterialId,line.ImportId,ct,transaction);var source=rows.SingleOrDefault(r=>I(r,"ID")==line.SourceDetailId);if(source is not null&&InScope(source)&&I(source,"BrmSira")==line.UnitSequence&&N(source,"BrmCarpani")==decimalFactor)return unit with{Factor=decimalFactor,Name=S(source,"Brm")};}
        // Every source has failed at this point, so the result is a 409 that tells the user to
        // pick the source again.
        throw new CardRuleException("Birim çarpanı değişmiş veya seçilen paket/ithalat kaynağıyla uyuşmuyor. Kaynağı yeniden seçin.",409);
    }
    /// <summary>
    /// A missing material and an out-of-scope material raise the same exception, so the caller
    /// cannot tell them apart.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Material(int id,SqlTransaction? t,CancellationToken ct){var r=(await Rows(t,"SELECT * FROM dbo.Malzemeler"+(t==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();if(!InScope(r))throw new ErpAccessDeniedException();return r;}
    /// <summary>
    /// The header check uses only the department; the lines below are also checked against
    /// authorization codes through InScope.
    /// </summary>
    internal async Task<MaterialVoucherSnapshot> Snapshot(int id,SqlTransaction? t,CancellationToken ct){var hint=t==null?"":" WITH(UPDLOCK,HOLDLOCK)";var h=(await Rows(t,"SELECT * FROM dbo.MalzemeFisleri"+hint+" WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();var type=I(h,"Turu");MaterialVoucherRules.Mode(type);if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(S(h,"BolumKodu")))throw new ErpAccessDeniedException();
        // Types 21 and 22 are read together, so a type 21 voucher also loads type 22 lines and the
        // reverse. Each line's material is loaded through Material, and one out-of-scope material
        // denies the whole snapshot.
        var lines=await Rows(t,"SELECT * FROM dbo.BelgeDetaylari"+hint+" WHERE BelgeId=@id AND (Turu=@type OR (@type IN(21,22) AND Turu IN(21,22))) ORDER BY ID",ct,("@id",id),("@type",type));foreach(var r in lines){if(S(r,"SirketKodu")!=context.Company||!InScope(r))throw new ErpAccessDeniedException();await Material(I(r,"MalzemeId"),t,ct);}
        // Every serial must belong to the company and point to one of the lines loaded above.
        var serials=await Rows(t,"SELECT * FROM dbo.BelgeDetaySeriler"+hint+" WHERE BelgeId=@id AND (Turu=@type OR (@type IN(21,22) AND Turu IN(21,22))) ORDER BY Id",ct,("@id",id),("@type",type));if(serials.Any(s=>S(s,"SirketKodu")!=context.Company||!lines.Any(l=>I(l,"ID")==I(s,"BelgeDetayId"))))throw new ErpAccessDeniedException();
        // Lot ids are positive, distinct and in ascending order, so lots and their movements are
        // appended in a fixed order.
        var lots=new List<Dictionary<string,object?>>();var moves=new List<Dictionary<string,object?>>();foreach(var lotId in lines.Select(l=>I(l,"LotId")).Where(i=>i>0).Distinct().Order()){var lot=await LotStore.DocumentCard(connection,t,lotId,context.Company,timeout,ct)??throw new ErpAccessDeniedException();lots.Add(lot);moves.AddRange(await Rows(t,"SELECT * FROM dbo.TBL_DEPO_LOTHAREKET"+hint+" WHERE LOTURUNYERIID=@id ORDER BY ID",ct,("@id",lotId)));}
        return new(h,lines,serials,lots,moves);}
    private async Task<Dictionary<string,object?>> Lookup(SqlTransaction? t,string table,string key,int id,CancellationToken ct,bool company=true)=>(await Rows(t,"SELECT * FROM dbo.["+table+"]"+(t==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE ["+key+"]=@id"+(company?" AND SirketKodu=@company":""),ct,("@id",id),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
    private async Task Log(SqlTransaction t,string action,MaterialVoucherSnapshot? before,Dictionary<string,object?> header,List<Dictionary<string,object?>> lines,int id,CancellationToken ct)
    {bool deleted=action=="Sildi";string body=deleted?ErpBusinessLog.Document(header.GetValueOrDefault("Tarih"),header.GetValueOrDefault("No"),MaterialVoucherRules.Mode(I(header,"Turu")).Title,NullableNumber(header,"Tutar")??NullableNumber(header,"GenelToplam"),null,null,null,B(header,"GizliBelge")?null:header.GetValueOrDefault("Aciklama")):"Fiş No: "+S(header,"No");
        // "Ekledi" sets Ekleme and "Sildi" sets Silme, and any other action sets Degistirme. The
        // audit HTML uses the before snapshot when one is given, or else the current header and
        // lines. For deletes, the amount falls back from Tutar to GenelToplam, and the description
        // is left out for hidden documents.
        await Write(t,"Log","ID",0,new(){["Tarih"]=DateTime.Now,["Header"]="Web App · Malzeme Fişi "+action,["Details"]="Web App · "+body,["KullaniciId"]=context.UserId,["KullaniciAdiSoyadi"]=context.UserName+" · Web App",["SirketKodu"]=context.Company,["ModuleNo"]=1,["ProgramNo"]=1,["KayitId"]=id,["Ekleme"]=action=="Ekledi",["Degistirme"]=action!="Ekledi"&&!deleted,["Silme"]=deleted,["OncekiHaliHtml"]=RecordAuditHtml.Create("Malzeme fişi önceki hali",before?.Header??header,before?.Lines??lines,context.Company,context.UserName+" · Web App")},ct);}
    /// <summary>
    /// Electronic requests pass fixed values to ErpNumbering.Read in place of 1 and the voucher
    /// type.
    /// </summary>
    internal async Task<object> Numbers(int type,string department,bool electronic,CancellationToken ct)
    {MaterialVoucherRules.Mode(type);if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(department))throw new ErpAccessDeniedException();var options=await ErpNumbering.Read(connection,null,new(context.Company,context.UserId,department,electronic?16:1,electronic?10:type),ct);
        // selected is the first option in "standard" mode, or null if there is none.
        return new{options,selected=options.FirstOrDefault(o=>o.Mode=="standard")};}
    internal async Task<object> LookupOptions(string kind,string search,int materialId,int warehouseId,CancellationToken ct)
    {if(search.Length>100)throw new ArgumentException("Arama çok uzun.");var(table,key,code,name,filter)=MaterialVoucherLookups.Definition(kind);
        // CHARINDEX matches search as a substring of code or name, and an empty search matches
        // every row the filter allows.
        var rows=await Rows(null,
$"SELECT *{(kind=="materials"?","+MaterialLookupPresentation.Columns(table):"")} FROM dbo.[{table}] WHERE {filter} AND (@search=N''"+$" OR CHARINDEX(@search,COALESCE([{code}],N''))>0 OR CHARINDEX(@search,COALESCE([{name}],N''))>0) ORDER BY [{code}],[{key}]",ct,("@company",context.Company),("@search",search));
        // Scope is applied in memory after the query. Customers also drop types in HiddenTypes,
        // and type is filled only for materials.
        return new{items=rows.Where(InScope).Where(r=>kind!="customers"||!context.Access.HiddenTypes.Contains((short)I(r,"Turu"))).Select(r=>new{id=I(r,key),code=S(r,code),name=S(r,name),unit=S(r,"unit"),type=kind=="materials"?I(r,"Turu"):(int?)null,category=S(r,"category"),subcategory=S(r,"subcategory"),brand=S(r,"brand")})};}
    /// <summary>
    /// Material enforces company and scope before any detail is returned.
    /// </summary>
    internal async Task<object> MaterialInfo(int id,CancellationToken ct){var material=await Material(id,null,ct);var features=await SqlMaterialLookupReader.FixedLocation(connection,null,material,timeout,ct);
        return new{id,code=S(material,"Kodu"),name=S(material,"Adi"),measurements=DocumentMeasurementReader.Defaults(material),units=InvoiceUnits.Read(material),lotTracked=B(material,"LotTakibi"),serialTracked=B(material,"TeknikServisTakipli"),features};}
    /// <summary>
    /// A lot's balance is the sum of ANAMIKTAR times TUR over its movements, and 0 when it has
    /// none.
    /// </summary>
    internal async Task<object> Selections(int materialId,string kind,CancellationToken ct)
    {await Material(materialId,null,ct);if(kind=="lots")return new{items=await Rows(null,"SELECT l.ID id,l.LOTNO code,l.ACIKLAMA name,l.SertifikaNo,l.SertifikaTarihi,l.URETIMPARTINO,COALESCE((SELECT SUM(h.ANAMIKTAR*h.TUR) FROM dbo.TBL_DEPO_LOTHAREKET h WHERE h.LOTURUNYERIID=l.ID),0) balance FROM dbo.TBL_DEPO_LOTURUNYERI l WHERE l.MalzemeID=@id AND l.FIRMA=@company AND l.TURU=2 ORDER BY l.ID",ct,("@id",materialId),("@company",context.Company))};
        if(kind=="serials")return new{items=await Rows(null,"SELECT Id id,Kodu code,SeriNo name FROM dbo.TeknikServisMalzemeler WHERE MalzemeId=@id AND SirketKodu=@company AND Aktif=1 ORDER BY Id",ct,("@id",materialId),("@company",context.Company))};
        throw new ArgumentException("Seçim türü geçersiz.");}
    /// <summary>
    /// History is refused when the policy hides prices. Snapshot runs first so that access to the
    /// voucher is checked before its log is read.
    /// </summary>
    internal async Task<object> History(int id,int page,string search,CancellationToken ct)
    {if(B(policy,"HidePrices"))throw new ErpAccessDeniedException();var snap=await Snapshot(id,null,ct);return await SqlDocumentHistory.Read(connection,context.Company,1,1,id,page,search,snap.Header,timeout,ct);}
    internal async Task<object> HistoryDetail(int id,int logId,CancellationToken ct){if(B(policy,"HidePrices"))throw new ErpAccessDeniedException();await Snapshot(id,null,ct);return await SqlDocumentHistory.Detail(connection,context.Company,1,1,id,logId,context.Admin,"",timeout,ct);}

    /// <summary>
    /// The version is the uppercase hex SHA-256 of the row's JSON, so a change in any column
    /// changes it; ResolveUnit compares it with the line's PackageVersion.
    /// </summary>
    private static string RowVersion(Dictionary<string,object?> row)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(row)));
    internal async Task<object> Packages(string search,CancellationToken ct)
    {if(search.Length>100)throw new ArgumentException("Arama çok uzun.");var rows=await ErpPackageSelectionReader.Read(connection,context.Company,context.Access,search,timeout,ct);
        var items=new List<object?>();
        // Rows whose material or package is denied are skipped through the catch below, so they
        // are left out instead of failing the list.
        foreach(var r in rows){try{
            var material=await Material(I(r,"MalzemeId"),null,ct);
            // Single throws unless exactly one row matches, and that exception is not caught by
            // the access-denied handler.
            var package=(await Rows(null,"SELECT * FROM dbo.PaketlemeDetaylari WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(r,"Id")),("@company",context.Company))).Single();
            // A quantity that is not positive becomes 1, and a unit sequence that is not positive
            // becomes 1.
            items.Add(new{id=I(r,"Id"),code=S(r,"code"),name=S(r,"name"),packageCode=r["packageCode"],packageDate=r["packageDate"],packageDescription=r["packageDescription"],materialId=I(r,"MalzemeId"),quantity=DecimalText(N(r,"Miktar")>0?N(r,"Miktar"):1),unit=S(r,"Birim"),unitSequence=I(r,"BirimSira")>0?I(r,"BirimSira"):1,description=S(r,"SatirAciklamasi"),measurements=MaterialVoucherEditing.DimensionFields.ToDictionary(k=>k,k=>DecimalText(N(r,k))),conversion=DecimalText(N(r,"BirimCarpan")),sourceId=I(r,"Id"),sourceVersion=RowVersion(package),units=InvoiceUnits.Read(material)});}catch(ErpAccessDeniedException){}}
        return new{items};}
}
