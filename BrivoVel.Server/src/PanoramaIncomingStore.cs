/*
 * Imports collection receipts, invoices and warehouse slips read from a remote source into ERP
 * tables, all through one shared connection. Each kind has a read method that builds a snapshot
 * row holding a Reference, any existing ERP record and the looked-up cards. Its Save method then
 * opens a serializable transaction, rebuilds that snapshot under locks, and rolls back early when
 * the reference is already imported. It then compares the snapshot with the caller's matches
 * predicate and checks the parameter version before inserting the header, the details and the
 * business log, and commits. Every ERP row read or written passes Allowed or CustomerAllowed,
 * which throw ErpAccessDeniedException on refusal.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Globalization;

namespace BrivoVel.Server;

/// <summary>
/// The connection, bank context (company, user, access sets), department and command timeout are
/// shared by every query and insert. The connection must already be open, because BeginTransaction
/// is called on it directly.
/// </summary>
internal sealed class PanoramaIncomingStore(SqlConnection db, BankContext context, string department, int timeout)
{
    private SqlConnection _connection = db;
    private BankContext _context = context;
    private string _department = department;
    private int _timeout = timeout;
    /// <summary>
    /// Builds the snapshot of one collection row inside the caller's transaction. The HOLDLOCK
    /// hints keep range locks until the transaction ends, so the reference and the lookups cannot
    /// change before SaveCollection inserts.
    /// </summary>
    internal async Task<PanoramaRow> Collection(PanoramaRow p,PanoramaRow source,SqlTransaction tx,CancellationToken ct){
        // The reference joins the parameter's Adi with the source Kod. For example, Adi "PAN" and
        // Kod 1234 give "PAN1234". The same value is later stored as DigerReferansKodu and
        // NETSISFISNO.
        var reference=p.Text("Adi")+source.Number("Kod").ToString(CultureInfo.InvariantCulture);
        var customer=await Customer(source.Text("Musterikod"),tx,ct);
        if(customer is not null && !CustomerAllowed(customer)) throw new ErpAccessDeniedException();
        // A receipt counts as already imported when its DigerReferansKodu equals the reference and
        // it belongs to the company, or when a module-15 log entry for it carries the same wording
        // that SaveCollection logs.
        var existing=await One("SELECT f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(HOLDLOCK) WHERE DigerReferansKodu=@ref AND ("+MobileCollectionCompany.Predicate("f","@company","dbo.")+" OR EXISTS(SELECT 1 FROM dbo.Log l WHERE l.ModuleNo=15 AND l.KayitId=f.ID AND l.SirketKodu=@company AND l.Ekleme=1 AND l.Header=N'Web App · Panorama tahsilatı mobil havuza aktardı'))",tx,ct,("@ref",reference),("@company",_context.Company));
        // A missing salesperson is allowed and leaves SalesRecord null; only a found one must pass
        // Allowed.
        var sales=await One("SELECT * FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",tx,ct,("@company",_context.Company),("@code",source.Text("Tahsilatstkod")));if(sales is not null&&!Allowed(sales))throw new ErpAccessDeniedException();
        // The result copies the source row and adds the lookups, so the matches predicate can
        // compare them with the list the user saw.
        return new(source){["Id"]=source.Number("Kod"),["Reference"]=reference,["CustomerRecord"]=customer,["ErpRecord"]=existing,["SalesRecord"]=sales};
    }
    /// <summary>
    /// The returned object reports the outcome. saved=true with no insert means the receipt was
    /// already present. saved=false means its type is not imported.
    /// </summary>
    internal async Task<object> SaveCollection(PanoramaQuery query,PanoramaRow parameter,PanoramaRow source,Func<PanoramaRow,bool> matches,CancellationToken ct){
        // Serializable isolation plus the lock hints below keep two concurrent saves of the same
        // receipt from both inserting. Disposing the transaction without a commit rolls it back.
        using var tx=_connection.BeginTransaction(IsolationLevel.Serializable);
        var row=await Collection(parameter,source,tx,ct);
        var id=(int)source.Number("Kod");
        // An already-imported receipt is not an error: the transaction is rolled back and the
        // caller still gets saved=true.
        if(row["ErpRecord"] is not null){await tx.RollbackAsync(ct);return new{id,saved=true,summary="Kayıtlı tahsilat zaten aktarılmış."};}
        // The snapshot read under lock must equal what the caller displayed, otherwise a 409 asks
        // for a refresh.
        if(!matches(row)) throw new CardRuleException("Tahsilat veya ERP eşlemesi değişti. Listeyi yenileyin.",409);
        var locked=await One("SELECT * FROM dbo.PanaromaParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",tx,ct,("@id",query.ParameterId));
        // UPDLOCK on the parameter row blocks concurrent edits, and a version mismatch against the
        // caller's copy of that row means the company setup changed.
        if(locked is null||CashCardStore.Version(locked)!=CashCardStore.Version(parameter))throw new CardRuleException("Firma tanımı değişti. Listeyi yenileyin.",409);
        // A date lock is demanded for each of these five document codes in turn, all in the same
        // transaction.
        var date=source.Date("Islemtarihi");foreach(var document in new[]{15,4,6,8,7})await ErpDocumentDateLock.Demand(_connection,tx,_context.Company,document,date,"Tahsilat",_timeout,ct);
        // Only source types 0, 2, 4 and 6 are written; any other type is rolled back and reported
        // with saved=false.
        var type=(int)source.Number("Tip");if(type is not(0 or 2 or 4 or 6)){await tx.RollbackAsync(ct);return new{id,saved=false,summary="Kaynak ERP bu tahsilat türünü mobil havuza aktarmıyor."};}
        var reference=source.Text("Reference");var salesCode=source.Text("Tahsilatstkod");
        // Free-text fields are cut with Short to their column lengths. For example, a
        // 600-character description plus the customer name becomes its first 499 characters.
        var header=new Dictionary<string,object?>{{"KONUMLONG",0m},{"ACIKLAMA",Short(source.Text("Aciklama")+" "+source.Text("MusteriAdi"),499)},{"AKTARIMZAMAN",DateTime.Now},{"TARIH",date},{"STKOD",salesCode},{"SUBEKODU",0},{"CARIKOD",source.Text("Musterikod")},{"CariZiyaretId",0},{"MAKBUZNO",Short(source.Text("Makbuzno"),49)},{"DURUMU",1},{"FISNO",source.Text("Kod")},{"DigerReferansKodu",reference},{"TOPLAM",source.Number("Tutar")},{"PROJEKODU",parameter.Text("ProjeKodu")}};
        // SirketKodu is set only when the table schema actually has that column.
        var headerColumns=await SqlRecordSchema.Read(_connection,tx,"ST_TABLO_TAHSILATFIS",_timeout,ct);if(headerColumns.Any(c=>Convert.ToString(c["name"])=="SirketKodu"))header["SirketKodu"]=_context.Company;
        // The header's new ID links the detail row through FISID. The switch turns the source type
        // into a label and a code; for example, type 2 gives TUR "Alınan Çek" and TURKOD "3".
        // Cekno fills both SERINO and SENETNO.
        var headerId=await Insert("ST_TABLO_TAHSILATFIS","ID",header,tx,ct);var detail=new Dictionary<string,object?>{{"ODEMEYER",Short(source.Text("Kesideyeri"),49)},{"NETSISFISNO",reference},{"SERINO",Short(source.Text("Cekno"),49)},{"BANKA",Short(source.Text("Banka"),49)},{"FISID",headerId},{"TUTAR",source.Number("Tutar")},{"SENETNO",Short(source.Text("Cekno"),49)},{"TUR",type switch{0=>"Nakit Tahsilat",6=>"Kredi Kartı Tahsilat",4=>"Alınan Senet",2=>"Alınan Çek",13=>"Havale/Eft Tahsilat",_=>"Diğer"}},{"TURKOD",type switch{0=>"1",6=>"2",4=>"4",2=>"3",13=>"7",_=>"-1"}},{"SENEDEIST",0},{"VADE",source.Date("Vadetarihi")},{"HESAPNO",Short(source.Text("Bankasube"),49)},{"VISAONAYKODU",""},{"BANKAKOD",Short(source.Text("Esasborclu"),49)}};
        // For type 6, a null Options is replaced by one built with five true flags. When
        // DefaultPos holds and a salesperson code exists, that salesperson's OnTanimliPos is
        // copied into VISAPOSKODU (up to 50 characters); an empty value leaves the column unset.
        if(type==6){var options=query.Options??new(true,true,true,true,true);if(options.DefaultPos&&salesCode!=""){var pos=await One("SELECT * FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",tx,ct,("@company",_context.Company),("@code",salesCode));if(pos is not null){if(!Allowed(pos))throw new ErpAccessDeniedException();if(pos.Text("OnTanimliPos")!="")detail["VISAPOSKODU"]=Short(pos.Text("OnTanimliPos"),50);}}}
        await Insert("ST_TABLO_TAHSILATDETAY","ID",detail,tx,ct);
        // The log is written inside the transaction, so it commits or rolls back together with the
        // two inserts.
        await ErpBusinessLog.Write(_connection,tx,_timeout,_context.Company,_context.UserId,_context.UserName,15,0,headerId,"Panorama tahsilatı mobil havuza aktardı",true,ct);
        await tx.CommitAsync(ct);return new{id,saved=true,summary="Tahsilat mobil havuza aktarıldı."};
    }
    /// <summary>
    /// Runs a parameterized query on the shared connection and timeout. A null transaction means a
    /// plain read without the caller's locks.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Rows(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(_connection,tx,sql,_timeout,ct,args);
    /// <summary>
    /// Unrestricted users pass. Otherwise both BolumKodu and YetkiKodu must be empty or listed in
    /// the user's sets. For example, BolumKodu "A" with an empty YetkiKodu passes only if
    /// Departments contains "A".
    /// </summary>
    internal bool Allowed(PanoramaRow r)=>_context.Access.Unrestricted||((r.Text("BolumKodu")==""||_context.Access.Departments.Contains(r.Text("BolumKodu")))&&(r.Text("YetkiKodu")==""||_context.Access.Codes.Contains(r.Text("YetkiKodu"))));
    /// <summary>
    /// Adds a customer-type check to Allowed. A restricted user with a non-empty HiddenTypes list
    /// is refused a row that has no Turu, or whose Turu (as short) is hidden.
    /// </summary>
    internal bool CustomerAllowed(PanoramaRow row)=>Allowed(row)&&(_context.Access.Unrestricted||_context.Access.HiddenTypes.Count==0||row.GetValueOrDefault("Turu") is not null&&!_context.Access.HiddenTypes.Contains((short)row.Number("Turu")));
    /// <summary>
    /// Returns the single matching row or null. Two or more rows mean the mapping is ambiguous, and
    /// a 409 is thrown rather than picking one.
    /// </summary>
    private async Task<PanoramaRow?> One(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object?)[] args){var rows=await Rows(sql,tx,ct,args);if(rows.Count>1)throw new CardRuleException("Aktarım eşlemesi birden fazla ERP kaydıyla eşleşiyor.",409);return rows.Count==0?null:new(rows[0]);}
    /// <summary>
    /// The first branch returns the customer card itself, with PanoramaSubeId 0. The second returns
    /// the parent card of a branch record with that code, together with the branch ID, and only
    /// when no card has the code itself. A code used by two branches therefore makes One throw.
    /// </summary>
    internal Task<PanoramaRow?> Customer(string code,SqlTransaction? tx,CancellationToken ct)=>One("SELECT c.*,CAST(0 AS int) PanoramaSubeId FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.SirketKodu=@company AND c.Kodu=@code UNION ALL SELECT c.*,s.CariSubeId PanoramaSubeId FROM dbo.CariSube s WITH(HOLDLOCK) JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=s.SirketKodu WHERE s.SirketKodu=@company AND s.Kodu=@code AND NOT EXISTS(SELECT 1 FROM dbo.Cariler z WHERE z.Kodu=@code AND z.SirketKodu=@company)",tx,ct,("@company",_context.Company),("@code",code));
    /// <summary>
    /// Uses the last line for the header fields and Belgekod, so an empty line list fails at the
    /// index. It reads with no transaction and no lock hints; SaveInvoice repeats these reads under
    /// lock before comparing.
    /// </summary>
    internal async Task<PanoramaRow> Invoice(PanoramaRow p,IReadOnlyList<PanoramaRow> lines,CancellationToken ct){var last=lines[^1];var reference=p.Text("Adi")+last.Number("Belgekod").ToString(CultureInfo.InvariantCulture);var customer=await Customer(last.Text("MusteriKod"),null,ct);if(customer is not null&&!CustomerAllowed(customer))throw new ErpAccessDeniedException();var existing=await One("SELECT * FROM dbo.Belgeler WHERE SirketKodu=@company AND BelgeNo=@reference",null,ct,("@company",_context.Company),("@reference",reference));if(existing is not null&&!Allowed(existing))throw new ErpAccessDeniedException();return new(last){{"Id",last.Number("Belgekod")},{"Reference",reference},{"Lines",lines.ToList()},{"ErpRecord",existing},{"CustomerRecord",customer},{"Mappings",await MappingSnapshot(p,lines,null,ct)}};}
    /// <summary>
    /// Insert reads the table schema and adds the audit columns only when the caller did not set
    /// them and the table has them. It then fills non-nullable, non-identity columns that were left
    /// out from the PanoramaEntityDefaults of that table, checks access on new customer and
    /// material rows, validates, and writes with key 0 to get the new ID. PrepareCustomer returns
    /// an existing customer after the access check; otherwise it needs a non-blank code and
    /// CreateCustomers before building a card.
    /// </summary>
    private async Task<int> Insert(string table,string key,Dictionary<string,object?> values,SqlTransaction tx,CancellationToken ct){var columns=await SqlRecordSchema.Read(_connection,tx,table,_timeout,ct);foreach(var audit in new Dictionary<string,object?>{["EkleyenKullaniciId"]=_context.UserId,["EkleyenKullaniciAdiSoyadi"]=_context.UserName+" · Web App",["EklemeZamani"]=DateTime.Now}.Where(audit=>!values.ContainsKey(audit.Key)&&columns.Any(c=>Convert.ToString(c["name"])==audit.Key)))values[audit.Key]=audit.Value;if(PanoramaEntityDefaults.Tables.TryGetValue(table,out var defaults))foreach(var column in columns){var name=Convert.ToString(column["name"])!;if(column["nullable"] is bool nullable&&!nullable&&column["identityColumn"] is not true&&!values.ContainsKey(name)&&defaults.TryGetValue(name,out var value))values[name]=value;}if(table is "Cariler" or "Malzemeler"&&(table=="Cariler"?!CustomerAllowed(new PanoramaRow(values)):!Allowed(new PanoramaRow(values))))throw new ErpAccessDeniedException();SqlRecordSchema.Validate(columns,values,true);return await SqlRecordWriter.Write(_connection,tx,table,key,0,values,_timeout,ct);}internal async Task<PanoramaRow> PrepareCustomer(PanoramaRow source,PanoramaRow p,int salesperson,int project,PanoramaImportOptions options,IReadOnlyList<PanoramaRow> remoteCustomers,SqlTransaction tx,CancellationToken ct){var code=source.Text("MusteriKod");var existing=await Customer(code,tx,ct);if(existing is not null){if(!CustomerAllowed(existing))throw new ErpAccessDeniedException();return existing;}if(string.IsNullOrWhiteSpace(code))throw new CardRuleException("Panorama cari kodu boş; yeni kart için servis eşlemesi belirlenemedi.",409);if(!options.CreateCustomers)throw new CardRuleException("Cari bulunamadı: " + code,409);var remote=remoteCustomers.FirstOrDefault()??new(null);
 // Identity, tax, contact, address, group and credit-limit fields come from the first remote
 // customer row. When there is none, an empty row supplies them.
 var values=new Dictionary<string,object?>{{"Kodu",code},{"Adi",source.Text("MusteriAdi")},{"Ilgili","Pan Aktarım Oto Eklenen"},{"SirketKodu",_context.Company},{"TckNo",remote.Text("TCKimlikNo")},{"VergiNo",remote.Text("VN")},{"VergiDaire",remote.Text("VD")},{"Aktif",true},{"Tel1",remote.Text("Telefon")},{"Efatura",false},{"Adres",remote.Text("Adres1")+" "+remote.Text("Adres2")},{"AltGrupKodu",""},{"GrupKodu",remote.Text("GrupAd")},{"Risklimit",remote.Number("KrediLimit1")},{"DevirId",0},{"EfaturaGbEtiketi",""},{"EfaturaPkEtiketi",""},{"Email",""},{"Facebook",""},{"Fax",""},{"Il",remote.Text("Sehir")},{"Ilce",remote.Text("Ilce")},{"IlKodu",""},{"KonumLatitude",0m},{"KonumLongitude",0m},{"Latide",""},{"Longutude",""},{"Not1",""},{"Not2",""},{"ProjeId",project},{"EklemeZamani",DateTime.Now},{"EkleyenKullaniciAdiSoyadi",_context.UserName+" · Web App"},{"EkleyenKullaniciId",_context.UserId},{"Ozelkod2",""},{"PlasiyerId",salesperson}};
        // The savepoint lets a failed card insert be undone without losing the invoice work
        // already done in this transaction.
        tx.Save("PanoramaCustomer");
// The created card is returned with CariId and PanoramaSubeId 0, the same shape as a Customer
// lookup result. If a CardRuleException is raised, the work is rolled back to the savepoint and a
// second card is tried. That card leaves all remote fields blank, keeps the code in Ozelkod1, and
// uses CepTel and SirketTuru instead of Tel1 and Risklimit.
int id;try{id=await Insert("Cariler","CariId",values,tx,ct);await ErpBusinessLog.Write(_connection,tx,_timeout,_context.Company,_context.UserId,_context.UserName,2,0,id,"Panorama aktarımı cari kart açtı",true,ct);return new(values){{"CariId",id},{"PanoramaSubeId",0}};}
catch(CardRuleException) when(code!=""){tx.Rollback("PanoramaCustomer");var fallback=new Dictionary<string,object?>{{"Kodu",code},{"Adi",source.Text("MusteriAdi")},{"Ilgili","Panaroma Aktarım Oto Eklenen"},{"SirketKodu",_context.Company},{"TckNo",""},{"VergiNo",""},{"SirketTuru",0},{"Aktif",true},{"CepTel",""},{"Efatura",false},{"Adres",""},{"AltGrupKodu",""},{"DevirId",0},{"EfaturaGbEtiketi",""},{"EfaturaPkEtiketi",""},{"Email",""},{"Facebook",""},{"Fax",""},{"GrupKodu",""},{"Il",""},{"Ilce",""},{"IlceKodu",""},{"IlKodu",""},{"KonumLatitude",0m},{"KonumLongitude",0m},{"Latide",""},{"Longutude",""},{"Not1",""},{"Not2",""},{"EklemeZamani",DateTime.Now},{"EkleyenKullaniciAdiSoyadi",_context.UserName+" · Web App"},{"EkleyenKullaniciId",_context.UserId},{"ProjeId",project},{"Ozelkod1",code},{"Ozelkod2",""},{"PlasiyerId",salesperson}};
// PanoramaFallback=true is what SaveInvoice checks to append its warning to the summary.
id=await Insert("Cariler","CariId",fallback,tx,ct);await ErpBusinessLog.Write(_connection,tx,_timeout,_context.Company,_context.UserId,_context.UserName,2,0,id,"Panorama cari kartı kaynak ERP yedek alanlarıyla açtı",true,ct);return new(fallback){{"CariId",id},{"PanoramaSubeId",0},{"PanoramaFallback",true}};}}
    /// <summary>
    /// Resolve looks up the material under update lock. A missing one needs a non-blank code and
    /// CreateMaterials, and is then created with the line's name, VAT and unit and logged. An
    /// existing one must pass Allowed.
    /// </summary>
    private async Task<(int Material,int Warehouse,int Payment)> Resolve(PanoramaIncomingLine line,PanoramaImportOptions options,SqlTransaction tx,CancellationToken ct,bool paymentTerms=true){var material=await One("SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",tx,ct,("@company",_context.Company),("@code",line.MaterialCode));int materialId;if(material is null){if(string.IsNullOrWhiteSpace(line.MaterialCode))throw new CardRuleException("Panorama malzeme kodu boş; yeni kart için servis eşlemesi belirlenemedi.",409);if(!options.CreateMaterials)throw new CardRuleException("Malzeme bulunamadı: " + line.MaterialCode,409);var values=new Dictionary<string,object?>{{"Kodu",line.MaterialCode},{"Adi",line.MaterialName},{"SirketKodu",_context.Company},{"Aktif",true},{"Kdv",line.Vat},{"AlisKdv",line.Vat},{"Brm1",line.Unit},{"Brm1BrutKg",0m},{"Brm1Hacim",0m},{"Brm1NetKg",0m},{"Brm2",""},{"Brm2Carpan",1m},{"Brm2BrutKg",0m},{"Brm2Hacim",0m},{"Brm2NetKg",0m},{"Brm3Carpan",1m},{"Brm3BrutKg",0m},{"Brm3Hacim",0m},{"Brm3NetKg",0m},{"AltKategorikodu",""},{"Ozelkod1","Pan Aktarım"},{"EklemeZamani",DateTime.Now},{"EkleyenKullaniciId",_context.UserId},{"EkleyenKullaniciAdiSoyadi",_context.UserName+" · Web App"}};materialId=await Insert("Malzemeler","MalzemeId",values,tx,ct);await ErpBusinessLog.Write(_connection,tx,_timeout,_context.Company,_context.UserId,_context.UserName,1,0,materialId,"Panorama aktarımı malzeme kartı açtı",true,ct);}else{if(!Allowed(material))throw new ErpAccessDeniedException();materialId=(int)material.Number("MalzemeId");}
 // The depot must exist; unlike materials, it is never created.
 var warehouse=await One("SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND AmbarKodu=@code",tx,ct,("@company",_context.Company),("@code",line.Depot))??throw new CardRuleException("Ambar (Depo) bulunamadı: "+line.Depot,409);
        // Warehouse slips pass paymentTerms=false and get payment ID 0. The payment code is
        // PaymentCode or, when that is null, the day count as invariant text; for example 30 days
        // gives "30". A missing term yields 0 unless CreatePaymentTerms is set, and then the code
        // must parse as an integer.
        if(!Allowed(warehouse))throw new ErpAccessDeniedException();if(!paymentTerms)return(materialId,(int)warehouse.Number("ID"),0);var payment=await One("SELECT * FROM dbo.OdemeTipleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND OdemeKodu=@code",tx,ct,("@company",_context.Company),("@code",line.PaymentCode??line.PaymentDays.ToString(CultureInfo.InvariantCulture)));int paymentId=payment is null?0:(int)payment.Number("ID");if(payment is null&&options.CreatePaymentTerms){var code=line.PaymentCode??line.PaymentDays.ToString(CultureInfo.InvariantCulture);if(!int.TryParse(code,out var terms))throw new CardRuleException("Panorama vade günü boş veya geçersiz; ödeme planı açılamadı.",409);
        // The parsed day count becomes Gun. The term is created without instalments.
        paymentId=await Insert("OdemeTipleri","ID",new(){{"OdemeKodu",code},{"Aciklama",line.PaymentDays+" Panaroma Oto Aktarım"},{"SirketKodu",_context.Company},{"Gun",terms},{"Taksitli",false},{"TaksitAraligiTuru",0},{"TaksitSayisi",0}},tx,ct);
await ErpBusinessLog.Write(_connection,tx,_timeout,_context.Company,_context.UserId,_context.UserName,0,0,paymentId,"Panorama aktarımı ödeme planı açtı",true,ct);}return(materialId,(int)warehouse.Number("ID"),paymentId);}
    /// <summary>
    /// SaveInvoice first looks up the reference under update lock, so a concurrent save of the same
    /// invoice waits here. A stored invoice is reported as saved without writing. The department
    /// must be non-empty and allowed, and date-lock scope 3 is then demanded for the invoice date.
    /// </summary>
    internal async Task<object> SaveInvoice(PanoramaQuery q,PanoramaRow p,PanoramaRow invoice,IReadOnlyList<PanoramaRow> remoteCustomers,PanoramaRow? company,Func<PanoramaRow,bool> matches,CancellationToken ct){using var tx=_connection.BeginTransaction(IsolationLevel.Serializable);var source=(List<PanoramaRow>)invoice["Lines"]!;var reference=invoice.Text("Reference");var existing=await One("SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeNo=@ref",tx,ct,("@company",_context.Company),("@ref",reference));if(existing is not null){if(!Allowed(existing))throw new ErpAccessDeniedException();await tx.RollbackAsync(ct);return new{id=(int)invoice.Number("Id"),saved=true,summary="Belge zaten kayıtlı; tekrar aktarılmadı."};}if(_department==""||(!_context.Access.Unrestricted&&!_context.Access.Departments.Contains(_department)))throw new ErpAccessDeniedException();var date=invoice.Date("Islemtarihi");await ErpDocumentDateLock.Demand(_connection,tx,_context.Company,3,date,"Fatura",_timeout,ct);
        // The salesperson must exist. The project is optional, but a given project code must
        // resolve. The customer and mappings are then read again under lock and compared, together
        // with the stored ERP record, through matches.
        var salesperson=await One("SELECT * FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",tx,ct,("@company",_context.Company),("@code",invoice.Text("Stkod")))??throw new CardRuleException("Satış Tems(Plasiyer) Kodu bulunamadı: "+invoice.Text("Stkod"),409);if(!Allowed(salesperson))throw new ErpAccessDeniedException();var project=await One("SELECT * FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",tx,ct,("@company",_context.Company),("@code",p.Text("ProjeKodu")));if(p.Text("ProjeKodu")!=""&&project is null)throw new CardRuleException("Proje kodu bulunamadı.",409);var projectId=project is null?0:(int)project.Number("Id");var locked=await One("SELECT * FROM dbo.PanaromaParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",tx,ct,("@id",q.ParameterId));if(locked is null||CashCardStore.Version(locked)!=CashCardStore.Version(p))throw new CardRuleException("Firma tanımı değişti. Listeyi yenileyin.",409);var customer=await Customer(invoice.Text("MusteriKod"),tx,ct);var lockedInvoice=new PanoramaRow(invoice){["CustomerRecord"]=customer,["ErpRecord"]=existing,["Mappings"]=await MappingSnapshot(p,source,tx,ct)};if(!matches(lockedInvoice))throw new CardRuleException("Aktarılacak belge veya ERP eşlemesi değişti. Listeyi yenileyin.",409);
        var options=q.Options??new(true,true,true,true,true);
        // This may create the customer card. From here on, customer holds either the found row or
        // the created one.
        customer=await PrepareCustomer(invoice,p,(int)salesperson.Number("PlasiyerId"),projectId,options,remoteCustomers,tx,ct);
        var due=invoice.Date("VadeTarihi");
        // With CustomerPaymentTerm, the customer's OdemeKodu selects a term, and a null code
        // matches a term whose code is null. When Gun is present, the due date becomes the invoice
        // date plus Gun; for example, 1 March plus 30 gives 31 March.
        if(options.CustomerPaymentTerm){var term=await One("SELECT * FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND (OdemeKodu=@code OR (OdemeKodu IS NULL AND @code IS NULL))",tx,ct,("@company",_context.Company),("@code",customer.GetValueOrDefault("OdemeKodu")));if(term?.GetValueOrDefault("Gun") is not null)due=date.AddDays((int)term.Number("Gun"));}
        // now is taken once, so the header and the ledger row share the same timestamp.
        var type=PanoramaIncomingRules.InvoiceType((int)invoice.Number("Tur"));var sales=InvoiceDocumentTypes.Sales(type);var now=DateTime.Now;var name=_context.UserName+" · Web App";var number=invoice.Text("Matbuno");
        // Both flags must be exactly true. A missing or null value counts as false.
        bool efatura=company?.GetValueOrDefault("EfaturaKullanicisi") is true&&customer.GetValueOrDefault("Efatura") is true;
        // A number is allocated only when the source has no printed number. E-invoice sales use
        // scope 16/1. Sales to a customer with a non-empty tax or identity number,
        // when the company uses e-archive, use 16/2. Everything else uses scope 3 with the invoice
        // type.
        if(number==""){var einvoiceNo=sales&&(efatura||(company?.GetValueOrDefault("EarsivKullanicisi") is true&&customer.GetValueOrDefault("VergiNo") is not null&&customer.GetValueOrDefault("TckNo") is not null&&(customer.Text("VergiNo")!=""||customer.Text("TckNo")!="")));var scope=new ErpNumberScope(_context.Company,_context.UserId,_department,einvoiceNo?16:3,einvoiceNo?(efatura?1:2):type);
 // A dynamic template owned by this user wins over a standard one. With neither available, a 409
 // is thrown.
 var numbers=await ErpNumbering.Read(_connection,tx,scope,ct,true);var option=numbers.FirstOrDefault(x=>x.Mode=="dynamic"&&x.UserId==_context.UserId)??numbers.FirstOrDefault(x=>x.Mode=="standard")??throw new CardRuleException("Fatura numarası boş ve uygun ERP numara şablonu bulunamadı.",409);
// The previewed number is consumed in the same transaction, so a later failure also releases it.
number=option.Preview;await ErpNumbering.Consume(_connection,tx,scope,option.Mode,option.Id,number,ct);
}var header=new Dictionary<string,object?>{{"Muhasebelesti",false},{"EklemeZamani",now},{"EkleyenKullaniciAdiSoyadi",name},{"EkleyenKullaniciId",_context.UserId},{"BelgeNo",reference},{"Efatura",efatura},{"EfaturaSenaryo",efatura?customer.GetValueOrDefault("EfaturaSenaryo"):null},{"EfaturaSenaryoText",efatura?customer.GetValueOrDefault("EfaturaSenaryoText"):null},{"Eirsaliye",false},{"Earsivfatura",!efatura&&company?.GetValueOrDefault("EarsivKullanicisi") is true},{"GizliBelge",false},{"CariId",(int)customer.Number("CariId")},{"CariSubeId",(int)customer.Number("PanoramaSubeId")},{"DovizTuru",1},{"DovizKuru",1m},{"BankaId",0},{"Banka",false},{"PersonelId",0},{"Durumu",0},{"EkKdv",0m},{"Aciklama",invoice.Text("Aciklama")},{"GenelIskTutar1",0m},{"GenelIsk1",0m},{"IhracKayitli",false},{"IhracKayitliKdv",0m},{"TevfikatTutar",0m},{"Masraf",0m},{"No",number},{"Ozelkod","Aktarım"},{"SirketKodu",_context.Company},{"Tarih",date},{"Turu",type},{"MiktarBrutKg",0m},{"MiktarNetKg",0m},{"MiktarHacimDs",0m},{"Pesin",false},{"Vade",due},{"BolumKodu",_department},{"BankaHareketId",0},{"Personel",false},{"PersonelFisId",0},{"PersonelHareketId",0},{"GvStopajTutari",0m},{"SgkPrimKesintisiTutari",0m},{"BorsaTescilUcretTutari",0m},{"PlasiyerId",(int)salesperson.Number("PlasiyerId")}};
        // The header is inserted first so the detail lines can carry its ID. Totals start at zero
        // and are written back once all lines are in.
        var id=await Insert("Belgeler","BelgeId",header,tx,ct);var totals=new PanoramaRow(null){["Brut"]=0m,["Isk"]=0m,["Net"]=0m,["Kdv"]=0m};var lastWarehouse=0;
        // Each line gets its material, depot and payment term from Resolve. The last line's depot
        // becomes the header AmbarId. AnaMiktari is quantity times unit factor; for example, 5
        // units of factor 12 give 60. GirisCikisKodu is -1 for sales and 1 otherwise.
        foreach(var sourceLine in source){var line=PanoramaIncomingRules.Line(sourceLine);var(material,warehouse,payment)=await Resolve(line,options,tx,ct);lastWarehouse=warehouse;var amounts=PanoramaIncomingRules.Amounts(line);var values=new Dictionary<string,object?>(amounts){{"TeknikServisMalzemeId",0},{"MalzemeId",material},{"Tarih",date},{"No",number},{"GizliBelge",false},{"AnaMiktari",line.Quantity*line.Factor},{"BelgeId",id},{"BolumKodu",_department},{"Brm",line.Unit},{"BrmCarpani",line.Factor},{"BrmFiyati",line.Price},{"KdvOran",line.Vat},{"BrmSira",line.UnitSequence},{"Aciklama",""},{"DetayAciklama",null},{"EkKdv",0m},{"PlasiyerId",(int)salesperson.Number("PlasiyerId")},{"PersonelId",0},{"CariHesapId",(int)customer.Number("CariId")},{"CariHesapSubeId",(int)customer.Number("PanoramaSubeId")},{"ProjeId",projectId},{"GirisCikisKodu",sales?-1:1},{"Masraf",0m},{"Miktar",line.Quantity},{"BorsaTescilUcretOrani",0m},{"SgkPrimKesintisiOrani",0m},{"GvStopajOrani",0m},{"GenelIsk1",0m},{"GenelIskTutar1",0m},{"IsTanimId",0},{"IsTanimKalemDetayId",0},{"SirketKodu",_context.Company},{"Turu",type},{"TevfikatPay",0m},{"TevfikatPayda",0m},{"TevfikatTutar",0m},{"EkVergiTutari",0m},{"EkVergiKdvOrani",0m},{"EkVergiOrani",0m},{"DovizTuru",1},{"DovizKuru",1m},{"DovizBirimFiyat",line.Price},{"DovizGenelTutar",amounts.Number("GenelTutar")},{"OdemeId",payment},{"AmbarKodu",line.Depot}};
            // When either automatic exemption flag of the company is true and the first discount
            // is at least 100, the line gets exemption code "250". Brut, Net and Kdv are summed
            // directly, while Isk sums each line's IskTutari.
            if((company?.GetValueOrDefault("EfaturaKismiIstisnaOtoYapilsin") is true||company?.GetValueOrDefault("EfaturaTamIstisnaOtoYapilsin") is true)&&line.Discounts[0]>=100)values["KdvMuafiyetKodu"]="250";              await Insert("BelgeDetaylari","ID",values,tx,ct);foreach(var f in new[]{"Brut","Net","Kdv"})totals[f]=totals.Number(f)+amounts.Number(f);totals["Isk"]=totals.Number("Isk")+amounts.Number("IskTutari");}
        // The grand total is Net plus Kdv; for example, 100 and 20 give 120. It is written to the
        // already-inserted header by its ID.
        var total=totals.Number("Net")+totals.Number("Kdv");await SqlRecordWriter.Write(_connection,tx,"Belgeler","BelgeId",id,new Dictionary<string,object?>(totals){{"GenelToplam",total},{"EkVergiTutari",0m},{"DovizGenelToplam",total},{"AmbarId",lastWarehouse}},_timeout,ct);
        // The customer ledger row uses Turu 20 plus the invoice type. A sales invoice posts the
        // total as Borc, any other as Alacak, and the whole amount starts open.
        var h=new Dictionary<string,object?>{{"Aciklama",header["Aciklama"]},{"DovizTutar",total},{"BolumKodu",_department},{"CariId",header["CariId"]},{"HareketBelgeId",id},{"HareketModul",3},{"SirketKodu",_context.Company},{"Turu",20+type},{"Tutar",total},{"Tarih",date},{"KayitTarihi",now},{"No",number},{"DovizKuru",1m},{"DovizTuru",1},{"Vade",due},{"PlasiyerId",header["PlasiyerId"]},{"ProjeId",projectId},{"BelgeOzelKodu","Aktarım"},{"BelgeNo",number},{"AmbarId",lastWarehouse},{"GirisCikisKodu",sales?-1:1},{"Alacak",sales?0m:total},{"Borc",sales?total:0m},{"AcikTutar",total},{"GizliBelge",false},{"KaydedenKullanici",name}};await Insert("CariHareketleri","ID",h,tx,ct);await ErpBusinessLog.Write(_connection,tx,_timeout,_context.Company,_context.UserId,_context.UserName,3,0,id,"Panorama fatura aktarımı",true,ct);await tx.CommitAsync(ct);return new{id=(int)invoice.Number("Id"),saved=true,summary=number+" · ERP’ye aktarıldı."+(customer.GetValueOrDefault("PanoramaFallback") is true?" Cari kartı kaynak ERP yedek alanlarıyla açıldı; kart ayrıntılarını kontrol edin.":"")};}
    /// <summary>
    /// MappingSnapshot records, for each code a document refers to, the ERP rows that code
    /// currently matches. The snapshot becomes part of the row that matches compares, so a card
    /// created or changed since listing causes a 409.
    /// </summary>
    private async Task<List<PanoramaMapping>> MappingSnapshot(PanoramaRow parameter, IReadOnlyList<PanoramaRow> lines, SqlTransaction? tx, CancellationToken ct, bool warehouse = false)
    {
        var result = new List<PanoramaMapping>();
        // Inside a transaction the rows are read with UPDLOCK,HOLDLOCK and stay locked until
        // commit; without one, they are read unlocked.
        var hint = tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        async Task Add(string table, string field, string value)
        {
            // Table and field names come only from the literals in this method, while the value is
            // a parameter. Every matching row must pass Allowed.
            var rows = await Rows($"SELECT * FROM dbo.{table}{hint} WHERE SirketKodu=@company AND [{field}]=@value", tx, ct, ("@company", _context.Company), ("@value", value));
            foreach (var row in rows) if (!Allowed(new(row))) throw new ErpAccessDeniedException();
            result.Add(new(table, field, value, rows));
        }
        // Distinct, ordinal-sorted codes make the snapshot order stable between the list read and
        // the locked re-read, and lock rows in a fixed order.
        foreach (var item in lines.Select(r => r.Text("Urunkod")).Distinct().Order(StringComparer.Ordinal)) await Add("Malzemeler", "Kodu", item);
        foreach (var item in lines.Select(r => r.Text("DepoKod")).Distinct().Order(StringComparer.Ordinal)) await Add("MalzemeAmbarlari", "AmbarKodu", item);
        // For slips whose last line has Tur 0 or 20, the target depot is chosen the same way
        // SaveWarehouse chooses it: exact code first, then RehberSira=1, then the lowest ID.
        if (warehouse && lines[^1].Number("Tur") is 0 or 20)
            foreach (var pair in PanoramaIncomingRules.WarehouseLines(lines))
            {
                var rows = await Rows("SELECT TOP(1) * FROM dbo.MalzemeAmbarlari" + hint + " WHERE SirketKodu=@company ORDER BY CASE WHEN AmbarKodu=@code THEN 0 WHEN RehberSira=1 THEN 1 ELSE 2 END,ID", tx, ct, ("@company", _context.Company), ("@code", pair.TargetDepot));
                foreach (var row in rows) if (!Allowed(new(row))) throw new ErpAccessDeniedException();
                result.Add(new("MalzemeAmbarlari", "target", pair.TargetDepot, rows));
            }
        // The project is added even when ProjeKodu is empty, so its match result is still
        // compared.
        await Add("ProjeKodlari", "Kodu", parameter.Text("ProjeKodu"));
        // Only invoices map salespeople and payment codes; warehouse slips use neither.
        if (!warehouse)
        {
            foreach (var item in lines.Select(r => r.Text("Stkod")).Distinct().Order(StringComparer.Ordinal)) await Add("Plasiyer", "Kodu", item);
            foreach (var item in lines.Select(r => r.Text("Vadegunu")).Distinct().Order(StringComparer.Ordinal)) await Add("OdemeTipleri", "OdemeKodu", item);
        }
        return result;
    }
    /// <summary>
    /// Builds a slip snapshot inside the caller's transaction. Matbuno is set to the Belgekod text,
    /// and the mappings are taken in warehouse mode.
    /// </summary>
    internal async Task<PanoramaRow> Warehouse(PanoramaRow p,IReadOnlyList<PanoramaRow> lines,SqlTransaction tx,CancellationToken ct){var last=lines[^1];var reference=p.Text("Adi")+last.Number("Belgekod").ToString(CultureInfo.InvariantCulture);var existing=await One("SELECT * FROM dbo.MalzemeFisleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND BelgeNo=@ref",tx,ct,("@company",_context.Company),("@ref",reference));if(existing is not null&&!Allowed(existing))throw new ErpAccessDeniedException();return new(last){["Id"]=last.Number("Belgekod"),["Reference"]=reference,["Matbuno"]=last.Text("Belgekod"),["Lines"]=lines.ToList(),["ErpRecord"]=existing,["Mappings"]=await MappingSnapshot(p,lines,tx,ct,true)};}
    /// <summary>
    /// SaveWarehouse follows the same order as SaveInvoice: existing reference, matches, parameter
    /// version. Source Tur 2 is skipped with saved=false, and Tur 0 is stored as type 20. Date-lock
    /// scope 1 is demanded, then department and project are checked. The slip number is "Depo"
    /// followed by Belgekod.
    /// </summary>
    internal async Task<object> SaveWarehouse(PanoramaQuery q,PanoramaRow p,PanoramaRow source,Func<PanoramaRow,bool> matches,CancellationToken ct){using var tx=_connection.BeginTransaction(IsolationLevel.Serializable);var lines=(List<PanoramaRow>)source["Lines"]!;var row=await Warehouse(p,lines,tx,ct);var idRemote=(int)source.Number("Id");if(row["ErpRecord"] is not null){await tx.RollbackAsync(ct);return new{id=idRemote,saved=true,summary="Depo fişi zaten kayıtlı; tekrar aktarılmadı."};}if(!matches(row))throw new CardRuleException("Depo fişi veya ERP eşlemesi değişti. Listeyi yenileyin.",409);var locked=await One("SELECT * FROM dbo.PanaromaParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",tx,ct,("@id",q.ParameterId));if(locked is null||CashCardStore.Version(locked)!=CashCardStore.Version(p))throw new CardRuleException("Firma tanımı değişti. Listeyi yenileyin.",409);var sourceType=(int)source.Number("Tur");if(sourceType==2){await tx.RollbackAsync(ct);return new{id=idRemote,saved=false,summary="Kaynak ERP Tür=2 depo hareketini aktarmıyor."};}var type=sourceType==0?20:sourceType;var date=source.Date("Islemtarihi");await ErpDocumentDateLock.Demand(_connection,tx,_context.Company,1,date,"Depo fişi",_timeout,ct);if(_department==""||(!_context.Access.Unrestricted&&!_context.Access.Departments.Contains(_department)))throw new ErpAccessDeniedException();if(p.Text("ProjeKodu")!=""&&await One("SELECT * FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",tx,ct,("@company",_context.Company),("@code",p.Text("ProjeKodu")))is null)throw new CardRuleException("Proje kodu bulunamadı.",409);var number="Depo"+source.Text("Belgekod");var header=new Dictionary<string,object?>{{"Muhasebelesti",false},{"EklemeZamani",DateTime.Now},{"EkleyenKullaniciAdiSoyadi",_context.UserName+" · Web App"},{"EkleyenKullaniciId",_context.UserId},{"BelgeNo",source.Text("Reference")},{"Eirsaliye",false},{"GizliBelge",false},{"Turu",type},{"CariId",0},{"Durumu",0},{"EkKdv",0m},{"Aciklama",source.Text("Aciklama")},{"GenelIskTutar1",0m},{"GenelIsk1",0m},{"TevfikatTutar",0m},{"Masraf",0m},{"No",number},{"Ozelkod","Aktarım"},{"SirketKodu",_context.Company},{"Tarih",date},{"MiktarBrutKg",0m},{"MiktarNetKg",0m},{"MiktarHacimDs",0m},{"FaturaId",0},{"Vade",date},{"BolumKodu",_department}};
        // The header is inserted with zero totals, which are written back after the lines.
        var id=await Insert("MalzemeFisleri","Id",header,tx,ct);var totals=new PanoramaRow(null){["Brut"]=0m,["Isk"]=0m,["Net"]=0m,["Kdv"]=0m};var options=q.Options??new(true,true,true,true,true);int warehouse=0,targetWarehouse=0;
        // Lines come from WarehouseLines, which pairs each line with its target depot, and no
        // payment term is resolved. Types 20, 22, 25 and 27 write outgoing lines. For type 20, a
        // second incoming line is added at the target depot with zero VAT, and gross is quantity
        // times price; for example, 4 at 2.50 gives 10. That gross then replaces the line's own
        // amounts in the totals.
        var normalized=PanoramaIncomingRules.WarehouseLines(lines);foreach(var pair in normalized){var line=pair.Line;var(material,sourceWarehouse,_)=await Resolve(line,options,tx,ct,false);warehouse=sourceWarehouse;var amounts=PanoramaIncomingRules.Amounts(line);var values=new Dictionary<string,object?>(amounts){{"TeknikServisMalzemeId",0},{"DovizTuru",1},{"DovizKuru",1m},{"MalzemeId",material},{"Tarih",date},{"No",number},{"GizliBelge",false},{"AnaMiktari",line.Quantity*line.Factor},{"BelgeId",id},{"IrsaliyeId",id},{"BolumKodu",_department},{"Brm",line.Unit},{"BrmCarpani",line.Factor},{"BrmFiyati",line.Price},{"KdvOran",line.Vat},{"BrmSira",line.UnitSequence},{"LotId",0},{"Aciklama",""},{"EkKdv",0m},{"PlasiyerId",null},{"PersonelId",0},{"CariHesapId",0},{"CariHesapSubeId",null},{"GirisCikisKodu",type is 20 or 22 or 25 or 27?-1:1},{"Masraf",0m},{"Miktar",line.Quantity},{"BorsaTescilUcretOrani",0m},{"SgkPrimKesintisiOrani",0m},{"GvStopajOrani",0m},{"GenelIsk1",0m},{"GenelIskTutar1",0m},{"IsTanimId",0},{"IsTanimKalemDetayId",0},{"SirketKodu",_context.Company},{"Turu",type},{"TevfikatPay",0m},{"TevfikatPayda",0m},{"TevfikatTutar",0m},{"AmbarKodu",line.Depot},{"OlcuPiech",0m},{"KgMiktar",0m}};await Insert("BelgeDetaylari","ID",values,tx,ct);if(type==20){var targets=await Rows("SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY CASE WHEN AmbarKodu=@code THEN 0 WHEN RehberSira=1 THEN 1 ELSE 2 END,ID",tx,ct,("@company",_context.Company),("@code",pair.TargetDepot));var target=targets.FirstOrDefault()??throw new CardRuleException("Hedef depo bulunamadı.",409);var targetRow=new PanoramaRow(target);if(!Allowed(targetRow))throw new ErpAccessDeniedException();targetWarehouse=(int)targetRow.Number("ID");var gross=line.Quantity*line.Price;var opposite=new Dictionary<string,object?>{{"MalzemeId",material},{"AmbarKodu",targetRow.Text("AmbarKodu")},{"GizliBelge",false},{"AnaMiktari",line.Quantity*line.Factor},{"BelgeId",id},{"BolumKodu",_department},{"Brm",line.Unit},{"BrmCarpani",line.Factor},{"BrmFiyati",line.Price},{"BrmSira",line.UnitSequence},{"Brut",gross},{"GenelTutar",gross},{"Tarih",date},{"No",number},{"ProjeId",0},{"DepoAdresUrunYeriId",0},{"GirisCikisKodu",1},{"IskTutari",0m},{"Kdv",0m},{"Masraf",0m},{"Miktar",line.Quantity},{"Net",gross},{"SirketKodu",_context.Company},{"Turu",type},{"AmbarFisAltSatiri",true},{"LotHareketId",0},{"LotId",0},{"LotYeniOlustu",false}};await Insert("BelgeDetaylari","ID",opposite,tx,ct);amounts=new PanoramaRow(null){["Brut"]=gross,["IskTutari"]=0m,["Net"]=gross,["Kdv"]=0m};}foreach(var f in new[]{"Brut","Net","Kdv"})totals[f]=totals.Number(f)+amounts.Number(f);totals["Isk"]=totals.Number("Isk")+amounts.Number("IskTutari");}
        // A slip with no usable lines throws after the header insert; the undisposed, uncommitted
        // transaction is rolled back. HedefAmbarId is set only for type 20 and holds the last
        // line's target. Short keeps at most length characters.
        if(normalized.Count==0)throw new CardRuleException("Depo fişinde aktarılabilir ana satır bulunamadı.",409);var total=totals.Number("Net")+totals.Number("Kdv");var headerFields=new Dictionary<string,object?>(totals){{"GenelToplam",total},{"DovizGenelToplam",total},{"AmbarId",warehouse}};if(type==20)headerFields["HedefAmbarId"]=targetWarehouse;await SqlRecordWriter.Write(_connection,tx,"MalzemeFisleri","Id",id,headerFields,_timeout,ct);await ErpBusinessLog.Write(_connection,tx,_timeout,_context.Company,_context.UserId,_context.UserName,1,0,id,"Panorama depo fişi aktarımı",true,ct);await tx.CommitAsync(ct);return new{id=idRemote,saved=true,summary=number+" · ERP’ye aktarıldı."};}internal static string Short(string text, int length) => text.Length > length ? text[..length] : text;
}
