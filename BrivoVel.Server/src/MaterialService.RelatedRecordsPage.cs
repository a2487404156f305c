/*
 * Returns one page of a material's related records for a given kind, as an anonymous object with
 * title, rows, total, columns and edit flags. Prices and barcodes go to a dedicated reader and
 * variants to VariantList; other kinds read the mapped table generically. Columns come from the
 * live table schema, and mapped reference fields have their numeric ids replaced by "code · name"
 * text.
 */
using Microsoft.Data.SqlClient; using BrivoVel.Application; namespace BrivoVel.Server { internal sealed partial class MaterialService {
  public async Task<object> MaterialRelated(string kind,int id,bool activeOnly,int page,CancellationToken ct){
    // Rejects an id of zero or less, a page outside 1..100000, or a kind with no entry in
    // RelatedTables.
    if(id<=0 || page<1 || page>100000 || !RelatedTables.TryGetValue(kind,out var type)) throw new ArgumentException("Malzeme alt kayıt sorgusu geçersiz.");
    if(Demo) return new{title=type.Title,rows=Array.Empty<object>(),total=0,columns=Array.Empty<MaterialColumn>(),available=false,message="Örnek ortamda bağlı ERP kaydı bulunmaz."};
    // The material row is loaded under the caller's access before any branch and is passed on to
    // the price and barcode reader.
    var access=await Access(ct); using var con=menu.SirketBaglantisiOlustur(); await con.OpenAsync(ct); var row=await Row(con,null,id,access,false,ct);
    if(kind is "prices" or "barcodes") return await new SqlMaterialDetailReader(settings,catalog).Read(con,menu.SirketNo,id,kind,page,activeOnly,row,ct);
    if(kind=="variants") return await VariantList(con,id,page,ct);
    var schemaValues=await Schema(con,null,type.Table,ct);
    if(!schemaValues.ContainsKey("MalzemeId")) return new{title=type.Title,available=false,message="Bu şirket veritabanında alt kayıt tablosu kullanılamıyor."};
    // Binary and rowversion columns and the key and company columns are dropped; integer SQL types
    // are flagged.
    var columns=schemaValues.Values.Where(x=>x.Type is not("image" or "binary" or "varbinary" or "timestamp" or "rowversion") && x.Name is not("MalzemeId" or "SirketKodu" or "SirlketNo" or "YuklemeKonumu")).Select(x=>new MaterialColumn(x.Name,x.Name,150,true,Kind(x.Type),x.Type is "int" or "smallint" or "tinyint" or "bigint")).ToArray();
    // Paging orders by a column named ID (any case); without one the request fails.
    var key=schemaValues.Keys.FirstOrDefault(x=>x.Equals("ID",StringComparison.OrdinalIgnoreCase))??throw new CardRuleException("Alt kayıt sıralama anahtarı desteklenmiyor.");
    // Filters by company through SirketKodu if present, else SirlketNo, else not at all; @company
    // is still passed in every case.
    var where="MalzemeId=@id"+(schemaValues.ContainsKey("SirketKodu")?" AND SirketKodu=@company":schemaValues.ContainsKey("SirlketNo")?" AND SirlketNo=@company":"");
    var total=(await SqlRowReader.Read(con,null,$"SELECT COUNT_BIG(*) AS total FROM dbo.[{type.Table}] WHERE {where}",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",menu.SirketNo)))[0]["total"];
    // Pages hold 100 rows: page 3 gives offset 200, so rows 201–300 by ID.
    var rows=await SqlRowReader.Read(con,null,$"SELECT {string.Join(',',columns.Select(x=>"["+x.Field+"]"))} FROM dbo.[{type.Table}] WHERE {where} ORDER BY [{key}] OFFSET @offset ROWS FETCH NEXT 100 ROWS ONLY",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",menu.SirketNo),("@offset",(page-1)*100));
    var mode=MaterialRelatedEditing.Modes.SingleOrDefault(m=>m.Key==kind);
    if(mode is not null){
      columns=columns.Select(c=>c with{}).ToArray();
      foreach(var field in mode.Fields.Where(f=>f.Reference!=null)){
        CustomerAccess? lookupAccess=access;
        // Customer references use access fetched separately; a denial leaves it null, so every
        // name becomes the inaccessible placeholder.
        if(field.Reference=="customers"){try{lookupAccess=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"4-1-1");}catch(ErpAccessDeniedException){lookupAccess=null;}}
        var names=new Dictionary<int,string>();
        // Only distinct positive ids on this page are looked up; null or missing counts as 0.
        foreach(var label in rows.Select(r=>Convert.ToInt32(r.GetValueOrDefault(field.Key)??0)).Where(v=>v>0).Distinct()){
          Dictionary<string,object?>? reference=lookupAccess==null?null:(await new SqlMaterialRelatedReferences(settings,menu.SirketNo,lookupAccess).Read(con,null,field.Reference!,id,"",label,ct)).SingleOrDefault();
          names[label]=reference==null?"Erişilemeyen kayıt":reference["code"]+" · "+reference["name"];
        }
        foreach(var item in rows){
          // A value of 0 or missing becomes an empty string instead of a name.
          int value=Convert.ToInt32(item.GetValueOrDefault(field.Key)??0);item[field.Key]=value>0?names[value]:"";
        }
        columns=columns.Select(c=>c.Field==field.Key?c with{Lookup=field.Reference}:c).ToArray();
      }
    }
    // Company columns are removed case-insensitively and nulls become "". CanEditRelated runs only
    // when an editing mode exists.
    return new{title=type.Title,rows=rows.Select(r=>r.Where(x=>!x.Key.Equals("SirketKodu",StringComparison.OrdinalIgnoreCase) && !x.Key.Equals("SirlketNo",StringComparison.OrdinalIgnoreCase)).ToDictionary(x=>x.Key,x=>x.Value??"")).ToArray(),total,columns,columnsVersion=true,page,pageSize=100,editable=mode!=null && await CanEditRelated(kind,ct),deletable=mode?.CanDelete==true};
  }
  }}
