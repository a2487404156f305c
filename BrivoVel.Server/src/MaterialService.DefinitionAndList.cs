/*
 * Serves the material screen's definition, list, numbering and card data from the company ERP
 * database, with a demo mode that answers from built-in sample data without opening a connection.
 * Database paths load the menu and the user's customer access first, open a company connection,
 * and check the table schema before returning anonymous objects to the interface. Access scope is
 * enforced twice for a single card: as a SQL condition in the query and again in code against the
 * row's authority and department codes. Demo mode holds when database settings are not configured
 * or Platform:ForceDemo is true.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Text.RegularExpressions;
using BrivoVel.Application;
namespace BrivoVel.Server;
// Malzeme ekranının ERP okuma/kaydetme süreci ve yetki kapsamı kontrolü burada çalışır.
internal sealed partial class MaterialService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,MaterialCatalog catalog,IConfiguration config,SqlMaterialListReader listReader)
{
    /// <summary>
    /// Builds a new card's values starting from the catalog creation defaults. With a source, only
    /// keys listed in MaterialCardRules.Editable are copied. Without a source, only Turu is set:
    /// "4" for services, "0" otherwise. Expense type and category keys are removed for non-service
    /// cards in both cases.
    /// </summary>
    private Dictionary<string,string?>CreationValues(Dictionary<string,object?>? source,bool services)
    {
        var values=new Dictionary<string,string?>(catalog.CreationDefaults);
        if(source!=null)
        {
            foreach(var pair in Strings(source).Where(p=>MaterialCardRules.Editable.Contains(p.Key)))
            {
                var field=catalog.Data.Fields.SingleOrDefault(f=>f.Key==pair.Key);
                // A null incoming value falls back to the creation default for Aktif, Brm2–Brm4
                // Carpan/Bolen, boolean fields and fields with options. For example, a null
                // Brm3Carpan keeps its default, while a null plain text field stays null.
                values[pair.Key]=pair.Value??(pair.Key=="Aktif"||Regex.IsMatch(pair.Key,"^Brm[234](Carpan|Bolen)$")||field?.Kind=="boolean"||field?.Options is{Length:>0}
                    ?catalog.CreationDefaults.GetValueOrDefault(pair.Key):null);
            }
        }
        else values["Turu"]=services?"4":"0";
        if(!services)
        {
            values.Remove("GiderTuru");
            values.Remove("GiderKategorisi");
        }
        return values;
    }
    /// <summary>
    /// Demo mode refuses with status 409 before any access lookup. Otherwise the customer access is
    /// loaded and the "Ekle" permission under scope 1-1-1 is required.
    /// </summary>
    private async Task<CustomerAccess>CreationAccess(CancellationToken ct)
    {
        if(Demo)throw new CardRuleException("Örnek ortamda yeni malzeme kaydı kapalıdır.",409,null);
        CustomerAccess access=await Access(ct);
        if(!await identities.CustomerPermission(menu.AktifKullanici,"Ekle",ct,"1-1-1"))throw new ErpAccessDeniedException();
        return access;
    }
    /// <summary>
    /// The department is checked for length and access scope before any connection opens. It is
    /// then checked as a BolumKodu lookup in the database. Numbering options are read with 115 for
    /// services and 110 for materials.
    /// </summary>
    internal async Task<object>CreationNumbers(bool services,string department,CancellationToken ct)
    {
        CustomerAccess access=await CreationAccess(ct);
        if(department.Length>100||!MaterialCardRules.InScope(access.Unrestricted,access.Codes,access.Departments,null,department))throw new ErpAccessDeniedException();
        using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await new SqlMaterialLookupReader(settings).Validate(c,null,menu.SirketNo,access,"BolumKodu",department,ct);
        var options=await ErpNumbering.Read(c,null,new ErpNumberScope(menu.SirketNo,menu.AktifKullanici.Id,department,1,services?115:110),ct,false);
        return new{options};
    }
    private bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Loads the menu, then reads the active user's customer access for the current company under
    /// scope 1-1-1. The database paths in this class call this before opening a connection.
    /// </summary>
    internal async Task<CustomerAccess> Access(CancellationToken ct)
    {
        await menu.YukleAsync(ct); // İşlem tamamlanana kadar Menu sayfasını yükler.
        return await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"1-1-1");
    }
    /// <summary>
    /// Demo mode always yields false, whatever the identity service would report.
    /// </summary>
    private async Task<bool>CanEdit(CancellationToken ct)
    {
        return !Demo&&await identities.CanEditMaterialAsync(menu.AktifKullanici,ct);
    }
    /// <summary>
    /// In demo mode, columns are built from an empty context with no labels, and every write flag
    /// is false. Otherwise the schema is validated against the built columns before permissions are
    /// queried one by one, so a schema mismatch fails the request before any flag is computed.
    /// </summary>
    internal async Task<object>Definition(CancellationToken ct,bool services=false)
    {
        if(Demo)return new
        {
            defaultSortIndex=4,
            columns=MaterialPresentation.Columns(listReader.Columns(new([],false)),services,new Dictionary<string,string>()),
            types=MaterialCatalog.Types,
            readable=true,
            createable=false,
            editable=false,
            warehouseEditable=false,
            deletable=false,
            customerSelectionAvailable=true,
            maxPage=5
        };
        await Access(ct);
        using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var context=await listReader.Context(c,ct);
        var columns=MaterialPresentation.Columns(listReader.Columns(context),services,await new SqlMaterialPresentationReader(menu,settings).Labels(ct));
        await listReader.ValidateSchema(c,columns,context.Construction,ct);
        return new
        {
            defaultSortIndex=4,
            columns,
            types=MaterialCatalog.Types,
            readable=true,
            createable=await identities.CustomerPermission(menu.AktifKullanici,"Ekle",ct,"1-1-1"),
            editable=await CanEdit(ct),
            warehouseEditable=await CanEditRelated("warehouses",ct),
            deletable=await identities.CanDeleteMaterialAsync(menu.AktifKullanici,ct),
            customerSelectionAvailable=await identities.CustomerPermission(menu.AktifKullanici,"Oku",ct,"1-2-2"),
            availableWarehouses=context.Warehouses,
            maxPage=5
        };
    }
    /// <summary>
    /// Maps SQL Server type names to interface kinds. Any unlisted type, such as nvarchar, becomes
    /// "text".
    /// </summary>
    private static string Kind(string type)=>type switch{"bit"=>"boolean","int" or "decimal" or "numeric" or "tinyint" or "money" or "float" or "smallmoney" or "real" or "smallint" or "bigint"=>"number","date" or "datetime" or "datetime2" or "smalldatetime"=>"date",_=>"text"};
    /// <summary>
    /// Produces 36 rows. Each row starts with every list column set to null, then sample values are
    /// filled in. Turu cycles 0–3, and rows 5, 10, 15 and so on are inactive.
    /// </summary>
    private List<Dictionary<string,object?>>DemoRows()
    {
        string[] names=MaterialCatalog.Types;
        return Enumerable.Range(1,36).Select(i=>
        {
            var row=listReader.Columns(new([],false)).ToDictionary(c=>c.Field,_=>(object?)null);
            row["id"]=row["MalzemeId"]=i;
            row["Kodu"]=$"ÖRNEK-{i:000}";
            row["Adi"]=$"Örnek malzeme {i:00}";
            row["TurAdi"]=names[(i-1)%4];
            row["Turu"]=(i-1)%4;
            row["Brm1"]="Adet";
            row["Kdv"]=20m;
            row["Aktif"]=i%5!=0;
            return row;
        }).ToList();
    }
    // Liste; sayfalama, arama, sıralama, durum ve yetki parametreleri birlikte uygulanarak okunur.
    internal async Task<object>List(int page,int size,string? search,string? sort,bool descending,string? filters,string status,int? type,CancellationToken ct,int? classId=null,bool services=false)
    {
        // Forcing type 4 here means the validation below checks the service type, not the caller's
        // value.
        if(services)type=4;
        ValidateQuery(page,size,search,status,type);
        // Zero or negative class ids are rejected. A null class id means no class filter.
        if(classId != null && classId < 1) throw new ArgumentException("Sınıf seçimi geçersiz."); // Kural ihlali olursa işlem kontrollü hata ile sonlandırılır.
        if(Demo)
        { // Örnek ortamda gerçek ERP bağlantısı açılmadan örnek kayıt döndürülür.
            var rows=DemoRows();
            if(services)rows=[.. rows.Where(r=>Convert.ToInt32(r["Turu"])==4)];
            return new
            {
                rows,
                totalCount=rows.Count,
                creationAvailable=true,
                subclassDefaultSortAvailable=true
            };
        }
        // The live path validates the schema against all list columns before delegating paging,
        // search, sort, filters and scope to the list reader on the same connection.
        CustomerAccess access=await Access(ct);
        using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var context=await listReader.Context(c,ct);
        await listReader.ValidateSchema(c,listReader.Columns(context),context.Construction,ct);
        return await listReader.List(c,access,context,page,size,search,sort,descending,filters,status,type,ct,classId,services);
    }
    private static void ValidateQuery(int page,int size,string? search,string status,int? type=null)
    {
        // Page must be 1–100000 and size 1–1000. For example, page 0 or size 1001 is rejected. A
        // null type passes, because relational patterns do not match null.
        if(page<1||page>100000||size<1||size>1000||search?.Length>100||status is not("active"or"inactive"or"all")||type is< 0 or>11) // Girdi kuralı kontrol edilir; hata olursa istek reddedilir.
            throw new ArgumentException("Malzeme listeleme parametreleri geçersiz.");
    }
    /// <summary>
    /// Returns the access condition built by SqlAccessScope.Material for this command and table
    /// alias. Row appends it to its WHERE clause.
    /// </summary>
    internal static string Scope(SqlCommand q,CustomerAccess a,string alias="m")=>SqlAccessScope.Material(q,a,alias);

    // Bu yardımcı metot arayüze dönecek özet, satır veya düzenleme alanlarını ERP verisinden hazırlar.
    private object Card(int id,Dictionary<string,object?> row,MaterialField[] fields,bool edit,bool demo,string[]? unavailable,Dictionary<string,string?>? displayValues=null,bool priceEdit=false)
    {
        // Turu and Aktif are appended when the catalog lacks them, so every card can show its type
        // and active state.
        if(!fields.Any(f=>f.Key=="Turu"))fields=[.. fields,new MaterialField("Turu","Malzeme Türü","Genel","integer",true,"select",[.. MaterialCatalog.Types.Select((name,index)=>new MaterialOption(index.ToString(),index+"-"+name))])];
        if(!fields.Any(f=>f.Key=="Aktif"))fields=[.. fields,new MaterialField("Aktif","Aktif","Genel","boolean",true)];
        // A null Turu counts as 0 when deciding whether the card is a service.
        bool services=MaterialPresentation.IsService(Convert.ToInt32(row.GetValueOrDefault("Turu")??0));
        fields=MaterialPresentation.Fields(fields,services,new Dictionary<string,string>());
        // For services, the Turu options are narrowed to indexes 4 and 6, and the label changes to
        // "Hizmet Türü".
        fields=[.. fields.Select(f=>f.Key switch{
            "Turu"=>f with{Label=services?"Hizmet Türü":"Malzeme Türü",Editor="select",
            Options=[.. MaterialCatalog.Types.Select((name,index)=>(name,index)).Where(x=>!services||x.index is 4 or 6)
                .Select(x=>new MaterialOption(x.index.ToString(),x.index+"-"+x.name))]},
            "BayiClientId"=>f with{Editor="lookup"},_=>f})];
        var texts=Strings(row);
        // isNew is true only for id 0 with editing allowed. An id of 0 without edit rights gets
        // the transfer-in-progress message instead.
        return new{id,services,texts,displayValues,fields,tabs=catalog.Data.Tabs,types=MaterialCatalog.Types,
            fingerprint=MaterialCardRules.Fingerprint(texts),editable=edit,saveable=edit,priceEditable=priceEdit,
            demo,unavailableFields=unavailable,isNew=id==0 && edit,
            status=id==0  && edit  ?"Yeni kart kaydı; bağlı kayıtlar kart kaydedildikten sonra eklenir."
            : id == 0 ? "Yeni kartın numaralandırma, zorunlu alan ve bağlı kayıt akışlarının aktarımı sürüyor; kayıt kapalıdır."
            : "ERP kart alanları doğrulama ve yetki kapsamıyla düzenlenebilir. Aktarımı sürmekte olan bağlı kayıtlar ve özel seçimler salt okunurdur."};
    }
    /// <summary>
    /// Selects only catalog fields and fixed system columns that actually exist in dbo.Malzemeler,
    /// skipping image, binary, varbinary, timestamp and rowversion types. With locked set, UPDLOCK
    /// and HOLDLOCK keep the row locked until the given transaction ends.
    /// </summary>
    private async Task<Dictionary<string,object?>>Row(SqlConnection c,SqlTransaction? t,int id,CustomerAccess access,bool locked,CancellationToken ct)
    {
        using var q=new SqlCommand {Connection=c,Transaction=t,CommandTimeout=settings.CommandTimeoutSeconds};
        string scope=Scope(q,access,"m");
        // SQL parametresi ayrı taşınır; kullanıcı metni doğrudan SQL cümlesinin içine eklenmez.
        q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@company",menu.SirketNo);
        var columns=await Schema(c,t,"Malzemeler",ct);
        var known=catalog.Data.Fields.Select(f=>f.Key).Concat(["MalzemeId","Turu","Aktif","YetkiKodu","BolumKodu","BayiClientId",
            "EkleyenKullaniciAdiSoyadi","EklemeZamani","DuzeltenKullaniciAdiSoyadi","DuzeltmeZamani","DinamikNumaraSablonuId"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selected=columns.Values.Where(x=>known.Contains(x.Name)&&x.Type is not("image"or"binary"or"varbinary"or"timestamp"or"rowversion")).Select(x=>"m.["+x.Name+"]");
        q.CommandText=$"SELECT {string.Join(',',selected)} FROM dbo.Malzemeler m {(locked?"WITH(UPDLOCK,HOLDLOCK)":"")} WHERE m.MalzemeId=@id AND m.SirketKodu=@company AND "+scope;
        // A missing row and an out-of-scope row both raise access denied, so callers cannot tell
        // them apart. More than one row makes SingleOrDefault throw.
        var rows=await Read(q,ct);var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
        // Scope is checked again in code against the returned YetkiKodu and BolumKodu values.
        if(!MaterialCardRules.InScope(access.Unrestricted,access.Codes,access.Departments,Convert.ToString(row.GetValueOrDefault("YetkiKodu")),Convert.ToString(row.GetValueOrDefault("BolumKodu"))))throw new ErpAccessDeniedException();
        return row;
    }
    /// <summary>
    /// Converts values with the invariant culture, so decimal 20.5 becomes "20.5" whatever the
    /// server locale. Booleans become lowercase "true"/"false", and DateTime uses the round-trip
    /// "O" format.
    /// </summary>
    private static Dictionary<string,string?>Strings(Dictionary<string,object?> row)=>row.ToDictionary(p=>p.Key,p=>p.Value switch{null=>null,bool b=>b?"true":"false",DateTime d=>d.ToString("O",System.Globalization.CultureInfo.InvariantCulture),var v=>Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture)});
    private async Task<Dictionary<string,Column>>Schema(SqlConnection c,SqlTransaction? t,string table,CancellationToken ct)
    {
        // If the table does not exist, OBJECT_ID returns null and the query returns no rows,
        // giving an empty map.
        var rows=await SqlRowReader.Read(c,t,"SELECT name,TYPE_NAME(system_type_id) AS type,max_length,is_computed,scale,is_nullable FROM sys.columns WHERE object_id=OBJECT_ID(@table)",settings.CommandTimeoutSeconds,ct,[("@table","dbo."+table)]);
        // Keys are case-insensitive, so lookups by catalog field names match however the column
        // names are cased.
        return rows.ToDictionary(x=>(string)x["name"],x=>new Column((string)x["name"],(string)x["type"],Convert.ToInt32(x["max_length"]),Convert.ToBoolean(x["is_computed"]),Convert.ToInt32(x["scale"]),Convert.ToBoolean(x["is_nullable"])),StringComparer.OrdinalIgnoreCase);
    }
    internal static async Task<List<Dictionary<string,object?>>>Read(SqlCommand q,CancellationToken ct)
    {
        using var r=await q.ExecuteReaderAsync(ct);var rows=new List<Dictionary<string,object?>>();
        // DBNull becomes null. If a result has two columns with the same name, the later one
        // overwrites the earlier one in the case-insensitive dictionary.
        while(await r.ReadAsync(ct)){var d=new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase);for(int i=0;i<r.FieldCount;i++)d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);rows.Add(d);}
        return rows;
    }
}
