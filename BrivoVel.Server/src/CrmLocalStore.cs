/*
 * Serves the web CRM screens for meetings, meeting actions, support requests, calls and any other
 * mode CrmLocalRecords maps to a table, reading them straight from the company's SQL tables. Reads
 * are limited to the current company and to customers the caller may see. Records bound to a
 * customer are checked through that customer row. Unbound records are scoped through their parent
 * meeting or through an ownership row kept by CrmMeetingCompanyStore, whose Guid becomes the
 * _companyVersion field. Open is the per-record gate reused by Card, Save, Command and the meeting
 * location methods. Writes run in a serializable transaction that reopens the record under update
 * locks, compares the client's version with Check, writes, logs through ErpBusinessLog and
 * commits; disposing an uncommitted transaction rolls it back.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class CrmLocalStore {
    SqlConnection _connection; string _company; int _timeout;CustomerAccess _customerAccess;
    public CrmLocalStore(SqlConnection connection,string company,int timeout,CustomerAccess access){_connection=connection;_company=company;_timeout=timeout;_customerAccess=access;}
    /// <summary>
    /// Each access builds a new CrmMeetingCompanyStore over the same connection, company and
    /// timeout; the two properties differ only in the last flag, which is true for support
    /// requests.
    /// </summary>
    CrmMeetingCompanyStore Ownership=>new(_connection,_company,_timeout,false,false);
    CrmMeetingCompanyStore SupportOwnership=>new(_connection,_company,_timeout,false,true);
    /// <summary>
    /// When the query returned a Guid, it is written as 32 hex digits without hyphens (the "N"
    /// format). Any other value, including the null produced for customer-bound rows, removes the
    /// key. Later code can then test ContainsKey("_companyVersion") to recognise an owned unbound
    /// record. The list is changed in place and returned.
    /// </summary>
    static List<Dictionary<string,object?>> CompanyVersions(List<Dictionary<string,object?>> rows){foreach(var row in rows)if(row["_companyVersion"] is Guid version)row["_companyVersion"]=version.ToString("N");else row.Remove("_companyVersion");return rows;}
    /// <summary>
    /// Returns support requests in two groups, newest first. The first group has a CariId that
    /// points to a company customer passing the access condition. The second has no positive CariId
    /// but has a WebCrmSupportCompany row for this company, and only these rows select the
    /// ownership Version.
    /// </summary>
    async Task<List<Dictionary<string,object?>>> SupportRows(CancellationToken ct){using var command=new SqlCommand{Connection=_connection,CommandTimeout=_timeout};var customerScope=SqlAccessScope.Customer(command,_customerAccess,"c");command.CommandText="SELECT d.*,CASE WHEN COALESCE(d.CariId,0)<=0 THEN w.Version END _companyVersion FROM dbo.DestekTalepleri d LEFT JOIN dbo.WebCrmSupportCompany w ON w.SupportId=d.Id WHERE (COALESCE(d.CariId,0)>0 AND EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.CariId=d.CariId AND c.SirketKodu=@company AND "+customerScope+")) OR (COALESCE(d.CariId,0)<=0 AND w.CompanyCode=@company) ORDER BY d.Id DESC";command.Parameters.AddWithValue("@company",_company);return CompanyVersions(await SqlRowReader.Read(command,ct));}
    /// <summary>
    /// Shared helper for parameterized queries; passing a transaction makes the query part of it.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? tx,string sql,CancellationToken ct,params(string name,object? value)[] args)=>SqlRowReader.Read(_connection,tx,sql,_timeout,ct,args);
    /// <summary>
    /// Loads one customer of this company, adding the address columns when withAddress is set.
    /// Inside a transaction the row is read WITH(UPDLOCK,HOLDLOCK), so it stays locked until commit
    /// or rollback. A missing row and a row that CrmCustomerScope.Allows rejects both raise
    /// ErpAccessDeniedException, so callers use this as an access check as well as a loader.
    /// </summary>
    async Task<Dictionary<string,object?>> Customer(int id,SqlTransaction? tx,CancellationToken ct,bool withAddress=false){var row=(await Rows(tx,$"SELECT CariId,Kodu,Adi,YetkiKodu,BolumKodu,Turu,Aktif{(withAddress?",Adres,Il,Ilce":"")} FROM dbo.Cariler {(tx is null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE CariId=@id AND SirketKodu=@company",ct,("@id",id),("@company",_company))).SingleOrDefault();return row is not null && CrmCustomerScope.Allows(row,_customerAccess)?row:throw new ErpAccessDeniedException();}
    /// <summary>
    /// Reads meetings when actions is false, or meeting actions when it is true, optionally only
    /// those of meeting parent. Bound rows go through an allowed customer and unbound rows through
    /// a WebCrmMeetingCompany ownership row.
    /// </summary>
    async Task<List<Dictionary<string,object?>>> MeetingRows(bool actions,CancellationToken ct,int? parent=null)
    {
        using var command=new SqlCommand{Connection=_connection,CommandTimeout=_timeout};
        // Builds the customer-access condition for alias c on this command; the same text is
        // embedded in every EXISTS below.
        var customerScope=SqlAccessScope.Customer(command,_customerAccess,"c");
        // EXISTS test that the referenced CariId is a customer of this company passing the access
        // condition.
        string refScope(string reference)=>"EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.CariId="+reference+" AND c.SirketKodu=@company AND "+customerScope+")";
        var scope="((COALESCE(m.CariId,0)>0 AND "+refScope("m.CariId")+") OR (COALESCE(m.CariId,0)<=0 AND w.CompanyCode=@company))";
        // OUTER APPLY keeps meetings that have no actions and adds the newest action by Tarih as
        // SonAksiyonZamani, SonAksiyon and GorusmeMemnuniyeti; actions sharing the same Tarih give
        // no fixed winner.
        if(!actions)command.CommandText="SELECT m.*,CASE WHEN COALESCE(m.CariId,0)<=0 THEN w.Version END _companyVersion,g.Tarih SonAksiyonZamani,g.AksiyonTipi SonAksiyon,g.GorusmeMemnuniyeti FROM dbo.CrmMusteriGorusme m LEFT JOIN dbo.WebCrmMeetingCompany w ON w.MeetingId=m.Id OUTER APPLY(SELECT TOP(1) a.Tarih,a.AksiyonTipi,a.GorusmeMemnuniyeti FROM dbo.CrmGorusmeAksiyon a WHERE a.CrmGorusmeId=m.Id ORDER BY a.Tarih DESC) g WHERE "+scope+" ORDER BY m.Id";
        else
        {
            // The LEFT JOIN leaves m.Id null when the action has no matching meeting, so this
            // condition is false for such actions.
            var meetingScope="(m.Id IS NOT NULL AND "+scope+")";
            var meetingFields=new[]{"CariKodu","CariAdi","GorusulenKisi","Konu","GorusmeYapan","Tel","Durumu"};
            // Parent fields come back as _parentCariKodu and so on, plus _parentId and
            // _parentCustomerId, for List to merge. An action is kept when its meeting, if any, is
            // in scope. It must also be reachable through its own allowed customer or, lacking
            // one, through an in-scope meeting, so an action with neither is dropped. An action's
            // _companyVersion is its meeting's ownership Version.
            command.CommandText="SELECT a.*,CASE WHEN COALESCE(m.CariId,0)<=0 THEN w.Version END _companyVersion,m.Id _parentId,m.CariId _parentCustomerId,"+string.Join(',',meetingFields.Select(field=>"m.["+field+"] [_parent"+field+"]"))+" FROM dbo.CrmGorusmeAksiyon a LEFT JOIN dbo.CrmMusteriGorusme m ON m.Id=a.CrmGorusmeId LEFT JOIN dbo.WebCrmMeetingCompany w ON w.MeetingId=m.Id WHERE (COALESCE(a.CrmGorusmeId,0)<=0 OR "+meetingScope+") AND ((COALESCE(a.CariId,0)>0 AND "+refScope("a.CariId")+") OR (COALESCE(a.CariId,0)<=0 AND "+meetingScope+"))"+(parent.HasValue?" AND a.CrmGorusmeId=@parent":"")+" ORDER BY a.Id";
            if(parent.HasValue)command.Parameters.AddWithValue("@parent",parent.Value);
        }
        // Added after the branch so both query forms get @company.
        command.Parameters.AddWithValue("@company",_company);
        return CompanyVersions(await SqlRowReader.Read(command,ct));
    }
    /// <summary>
    /// Reads one record of mode's table, locking it when tx is given, then proves it is in scope or
    /// throws. Actions are checked through their meeting, by a recursive Open that also copies the
    /// meeting's _companyVersion, and through their own customer when set; an action with neither
    /// raises UnboundScope. Calls need exactly one matching company contact in Rehber and check
    /// that contact's customer if it has one. Other modes check CariId, fall back to the ownership
    /// Demand for meetings and support, and otherwise raise UnboundScope.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Open(string mode,int id,SqlTransaction? tx,CancellationToken ct){var table=CrmLocalRecords.Table(mode);var row=(await Rows(tx,$"SELECT * FROM dbo.[{table}] {(tx is null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE Id=@id"+(mode=="calls"?" AND SirketKodu=@company":""),ct,("@id",id),("@company",_company))).SingleOrDefault()??throw new ErpAccessDeniedException();if(mode=="actions"){var meetingId=Convert.ToInt32(row.GetValueOrDefault("CrmGorusmeId")??0);var customerId=Convert.ToInt32(row.GetValueOrDefault("CariId")??0);if(meetingId>0){var meeting=await Open("meetings",meetingId,tx,ct);if(meeting.TryGetValue("_companyVersion",out var mv))row["_companyVersion"]=mv;}else if(customerId<=0)throw UnboundScope();if(customerId>0)await Customer(customerId,tx,ct);}else if(mode=="calls"){var customers=await Rows(tx,"SELECT CariId FROM dbo.Rehber WHERE RehberId=@id AND SirketKodu=@company",ct,("@id",row["RehberId"]),("@company",_company));if(customers.Count!=1)throw new ErpAccessDeniedException();if(Convert.ToInt32(customers[0]["CariId"])>0)await Customer(Convert.ToInt32(customers[0]["CariId"]),tx,ct);}else if(Convert.ToInt32(row.GetValueOrDefault("CariId")??0)>0)await Customer(Convert.ToInt32(row["CariId"]),tx,ct);else if(mode is "meetings" or "support")row["_companyVersion"]=await(mode=="support"?SupportOwnership:Ownership).Demand(id,tx,ct);else throw UnboundScope();return row;}
    /// <summary>
    /// Builds the list grid for mode. It first maps every company customer the caller may see by
    /// CariId. It then loads the mode's rows: scoped queries for meetings, actions and support, and
    /// otherwise the whole table newest first, filtered by company only for calls. Calls also load
    /// the company's contacts. Each row is then enriched or skipped, so rows whose customer is
    /// hidden never reach the result.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> List(string mode,CancellationToken ct){CrmLocalRecords.Code(mode);var customers=(await Rows(null,"SELECT CariId,Kodu,Adi,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company",ct,("@company",_company))).Where(c=>CrmCustomerScope.Allows(c,_customerAccess)).ToDictionary(c=>Convert.ToInt32(c["CariId"]));var rows=mode is "meetings" or "actions"? await MeetingRows(mode=="actions",ct): mode=="support"? await SupportRows(ct): await Rows(null,"SELECT * FROM dbo.["+CrmLocalRecords.Table(mode)+"]"+(mode=="calls"?" WHERE SirketKodu=@company":"")+" ORDER BY Id DESC",ct,("@company",_company));var contacts=mode=="calls"?await Rows(null,"SELECT RehberId,CariId,Adi FROM dbo.Rehber WHERE SirketKodu=@company",ct,("@company",_company)):[];var contactMap=contacts.ToDictionary(m=>Convert.ToInt32(m["RehberId"]));var result=new List<Dictionary<string,object?>>();foreach(var row in rows){var cariId=Convert.ToInt32(row.GetValueOrDefault("CariId")??0);if(mode=="actions")
                {
                    if(row.GetValueOrDefault("_parentId")!=null)
                    {
                        // An action without its own customer inherits the meeting's, so the
                        // meeting's customer decides below whether it is shown.
                        if(cariId<=0)cariId=Convert.ToInt32(row.GetValueOrDefault("_parentCustomerId")??0);
                        // Parent values overwrite the action's own copies of these fields, nulls
                        // included.
                        foreach(var field in new[]{"CariKodu","CariAdi","GorusulenKisi","Konu","GorusmeYapan","Tel","Durumu"})row[field]=row.GetValueOrDefault("_parent"+field);
                    }
                    // All helper _parent keys are removed, whether or not a meeting joined, so
                    // they never reach the client.
                    foreach(var key in row.Keys.Where(k=>k.StartsWith("_parent",StringComparison.Ordinal)).ToArray())row.Remove(key);
                }
                // Calls take their customer from the contact map and are dropped when the contact
                // is missing. A positive customer id must be in the allowed map or the row is
                // skipped. Non-meeting rows then show that customer's current code and name, while
                // meetings keep their stored values and get the live name only as KayitliCariAdi.
                // Unbound meetings, actions and support requests need _companyVersion, unbound
                // calls pass, and other unbound rows are skipped. Decimals become invariant
                // strings, so 12.50m is sent as "12.50".
                if(mode=="calls"){if(!contactMap.TryGetValue(Convert.ToInt32(row["RehberId"]),out var contact))continue;cariId=Convert.ToInt32(contact["CariId"]);row["Adi"]=contact["Adi"];row["BagliCariId"]=cariId;}if(cariId>0){if(!customers.TryGetValue(cariId,out var customer))continue;row["KayitliCariAdi"]=customer["Adi"];if(mode!="meetings"){row["CariKodu"]=customer["Kodu"];row["CariAdi"]=customer["Adi"];}if(mode=="calls")row["BagliCariAdi"]=customer["Adi"];}else if(mode is "meetings" or "actions" or "support"){if(!row.ContainsKey("_companyVersion"))continue;}else if(mode!="calls")continue;row["id"]=row["Id"];row["version"]=CardRecordValues.Version(row);foreach(var key in row.Keys.ToArray())if(row[key] is decimal value)row[key]=value.ToString(CultureInfo.InvariantCulture);result.Add(row);}if(mode=="support")
            {
                // Support rows take their last action from DestekTalepAksiyonlari, keyed by
                // DestekTalepId and ordered by AksiyonZamani; meetings got theirs earlier from
                // MeetingRows.
                var table=mode=="meetings"?"CrmGorusmeAksiyon":"DestekTalepAksiyonlari";var parent=mode=="meetings"?"CrmGorusmeId":"DestekTalepId";var time=mode=="meetings"?"Tarih":"AksiyonZamani";
                // All actions are read once, newest first with Id breaking ties, and grouped by
                // request id; a request without actions gets an empty group.
                var actions=(await Rows(null,$"SELECT * FROM dbo.[{table}] ORDER BY [{time}] DESC,Id DESC",ct)).ToLookup(r=>Convert.ToInt32(r[parent]));
                foreach(var row in result)
                {
                    // The first element of a group is the latest action; with none,
                    // SonAksiyonZamani and SonAksiyon are set to null rather than left out.
                    var action=actions[Convert.ToInt32(row["Id"])].FirstOrDefault();row["SonAksiyonZamani"]=action?.GetValueOrDefault(time);row["SonAksiyon"]=action?.GetValueOrDefault(mode=="meetings"?"AksiyonTipi":"Aksiyon");if(mode=="meetings")row["GorusmeMemnuniyeti"]=action?.GetValueOrDefault("GorusmeMemnuniyeti");
                }
            }
            return result;
    }
    /// <summary>
    /// Builds the edit card. Id 0 gives an empty record with defaults (local time, IletiOnayi
    /// false, zero numbers), and a positive id is loaded through Open. Embedded cards must belong
    /// to a meeting. Meetings bring their actions as children and support requests their action
    /// rows. For meetings and actions, lookups hold the distinct, sorted, non-empty Meslek and
    /// ReferansTuruYazi, or AksiyonTipi, values from the caller's List, which reruns the list
    /// queries. The label is "Kodu · Adi" and goes through Customer's access check.
    /// </summary>
    internal async Task<object> Card(string mode,int id,CancellationToken ct,bool embedded=false){if(id<0)throw new ArgumentException("Kayıt kimliği geçersiz.");var row=id==0?new():await Open(mode,id,null,ct);if(embedded&&id>0&&Convert.ToInt32(row.GetValueOrDefault("CrmGorusmeId")??0)<=0)throw new ErpAccessDeniedException();var values=CardRecordValues.Text(row);if(id==0){values["Tarih"]=DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF",CultureInfo.InvariantCulture);values["IletiOnayi"]="false";values["CiroHedefi"]="0";values["OnemSeviyesi"]="0";values["GorusmeMemnuniyeti"]="0";}else if(row.GetValueOrDefault("Tarih") is DateTime date)values["Tarih"]=date.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF");var children=new List<Dictionary<string,object?>>();if(id>0&&mode=="meetings")children=await MeetingRows(true,ct,id);else if(id>0&&mode=="support")children=await Rows(null,"SELECT * FROM dbo.DestekTalepAksiyonlari WHERE DestekTalepId=@id ORDER BY Id",ct,("@id",id));var lookups=new Dictionary<string,object?>();if(mode is "meetings" or "actions"){var records=await List(mode,ct);foreach(var field in mode=="meetings"?new[]{"Meslek","ReferansTuruYazi"}:new[]{"AksiyonTipi"})lookups[field]=records.Select(r=>Convert.ToString(r.GetValueOrDefault(field))).Where(v=>!string.IsNullOrEmpty(v)).Distinct().Order().ToArray();}var label="";if(Convert.ToInt32(row.GetValueOrDefault("CariId")??0)>0){var customer=await Customer(Convert.ToInt32(row["CariId"]),null,ct);label=customer["Kodu"]+" · "+customer["Adi"];}return new{id,values,version=CardRecordValues.Version(row),fields=CrmLocalRecords.Fields(mode),children,lookups,customerLabel=label};}
    /// <summary>
    /// Inserts (Id 0) or updates one record in a serializable transaction after reopening the
    /// current row under lock and comparing versions. A support request keeps its stored customer,
    /// which is only checked and then left out of the update. A positive customer must pass
    /// Customer, and a new support request needs an active one. Meetings without a customer store
    /// -1 instead of 0, clear CariKodu, and reset Durumu to "Yeni Kayıt" on every save. An action's
    /// meeting is opened to check and lock it. Unbound meetings and support requests then get an
    /// ownership row, bound ones lose it.
    /// </summary>
    internal async Task<int> Save(string mode,CrmSave input,int user,string name,CancellationToken ct){var values=CrmLocalRecords.Parse(mode,input);var tx=(SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var before=input.Id==0?new Dictionary<string,object?>():await Open(mode,input.Id,tx,ct);Check(before,input.Version);if(mode=="support"&&input.Id>0)values["CariId"]=before.GetValueOrDefault("CariId");var customerId=Convert.ToInt32(values.GetValueOrDefault("CariId")??0); if(customerId>0){var customer=await Customer(customerId,tx,ct);if(mode=="support"&&input.Id==0&&customer["Aktif"] is not true)throw new CardRuleException("Aktif bir cari hesap seçin.");if(mode=="meetings")values["CariKodu"]=customer["Kodu"];}if(mode=="meetings"){if(customerId<=0){values["CariId"]=customerId==0?-1:customerId;values["CariKodu"]="";}values["KullaniciId"]=user;values["KullaniciAdiSoyadi"]=name+" · Web App";values["GorusmeYapan"]=name+" · Web App";values["Durumu"]="Yeni Kayıt";values["SonDurumZamani"]=DateTime.Now;}if(mode=="support"){if(input.Id>0)values.Remove("CariId");else values["Tamamlandi"]=false;values[input.Id==0?"EkleyenKullanici":"DuzeltenKullanici"]=name+" · Web App";values[input.Id==0?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now;}if(mode=="actions"){await Open("meetings",Convert.ToInt32(values["CrmGorusmeId"]),tx,ct);values["Olusturan"]=name+" · Web App";values["OlusturmaZamani"]=DateTime.Now;}var table=CrmLocalRecords.Table(mode);SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection,tx,table,_timeout,ct),values,input.Id==0);var id=await SqlRecordWriter.Write(_connection,tx,table,"Id",input.Id,values,_timeout,ct);if(mode is "meetings" or "support"){var ownership=mode=="support"?SupportOwnership:Ownership;if(customerId<=0)await ownership.Ensure(id,user,tx,ct);else await ownership.Remove(id,tx,ct);}if(mode=="support"&&input.Id==0)await SupportMessage(id,Convert.ToString(values["Konu"])+" Konulu Destek Talebi Ekledi.",tx,name,ct);await Log(tx,mode,id,user,name,input.Id==0,false,ct);await tx.CommitAsync(ct);return id;}finally{tx.Dispose();}}
    /// <summary>
    /// Runs a command on an existing record under the same lock and version check as Save. Delete
    /// removes the row and any ownership row. A meeting status must be one of MeetingStatuses and
    /// is written to the meeting together with a new action of that type, both stamped with the
    /// same time. Support requests can be completed, reopened or given a message, each adding a
    /// DestekTalepAksiyonlari row. Any other mode and command pair throws. Only deletes log a
    /// snapshot of the old row.
    /// </summary>
    internal async Task Command(string mode,string command,CrmCommand input,int user,string name,CancellationToken ct,string? text=null,bool embedded=false){if(input.Id<=0)throw new ArgumentException("Kayıt seçin.");var tx=(SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);Dictionary<string,object?> before;try{before=await Open(mode,input.Id,tx,ct);if(embedded&&Convert.ToInt32(before.GetValueOrDefault("CrmGorusmeId")??0)<=0)throw new ErpAccessDeniedException();Check(before,input.Version);if(command=="delete"){await Rows(tx,"DELETE dbo.["+CrmLocalRecords.Table(mode)+"] WHERE Id=@id",ct,("@id",input.Id));if(mode is "meetings" or "support")await(mode=="support"?SupportOwnership:Ownership).Remove(input.Id,tx,ct);}else if(mode=="meetings"&&command=="status"){if(!CrmLocalRecords.MeetingStatuses.Contains(text))throw new CardRuleException("Görüşme durumu geçersiz.");var now=DateTime.Now;await SqlRecordWriter.Write(_connection,tx,"CrmMusteriGorusme","Id",input.Id,new Dictionary<string,object?>{["Durumu"]=text,["SonDurumZamani"]=now},_timeout,ct);var action=new Dictionary<string,object?>{["CrmGorusmeId"]=input.Id,["AksiyonTipi"]=text,["Tarih"]=now,["Aciklama"]=string.Empty,["OlusturmaZamani"]=now,["Olusturan"]=name+" · Web App"};SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection,tx,"CrmGorusmeAksiyon",_timeout,ct),action,true);await SqlRecordWriter.Write(_connection,tx,"CrmGorusmeAksiyon","Id",0,action,_timeout,ct);}else if(mode=="support"&&command is "complete" or "reopen"){await SqlRecordWriter.Write(_connection,tx,"DestekTalepleri","Id",input.Id,new Dictionary<string,object?>{["Tamamlandi"]=command=="complete"},_timeout,ct);await SupportMessage(input.Id,command=="complete"?"Destek Talebini Tamamladı. Kapattı.":"Destek Talebini Bekliyor Durumuna Aldı.",tx,name,ct);}else if(mode=="support"&&command=="message")await SupportMessage(input.Id,text??"",tx,name,ct);else throw new ArgumentException("CRM komutu geçersiz.");await Log(tx,mode,input.Id,user,name,false,command=="delete",ct,command=="delete"?ErpBusinessLog.Fields(("Kayıt No",input.Id),("Tarih",before.GetValueOrDefault("Tarih")),("Cari Kodu",before.GetValueOrDefault("CariKodu")),("Cari Adı",before.GetValueOrDefault("CariAdi")),("Konu",before.GetValueOrDefault("Konu")),("Aksiyon Tipi",before.GetValueOrDefault("AksiyonTipi")),("Açıklama",before.GetValueOrDefault("Aciklamalar")??before.GetValueOrDefault("Aciklama"))):null);await tx.CommitAsync(ct);}finally{tx.Dispose();}}
    /// <summary>
    /// Appends one action row to support request id inside the caller's transaction, validated
    /// against the table schema as a new row; null text from Command arrives here as an empty
    /// string.
    /// </summary>
    async Task SupportMessage(int id,string text,SqlTransaction tx,string name,CancellationToken ct){var values=new Dictionary<string,object?>{["DestekTalepId"]=id,["Aksiyon"]=text,["AksiyonAlanKullanici"]=name+" · Web App",["AksiyonZamani"]=DateTime.Now};SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection,tx,"DestekTalepAksiyonlari",_timeout,ct),values,true);await SqlRecordWriter.Write(_connection,tx,"DestekTalepAksiyonlari","Id",0,values,_timeout,ct);}
    /// <summary>
    /// Optimistic concurrency check: the version the client got from List or Card must equal the
    /// one computed from the freshly locked row, else status 409 asks for a reopen.
    /// </summary>
    internal static void Check(IReadOnlyDictionary<string,object?> row,string version){if(CardRecordValues.Version(row)!=version)throw new CardRuleException("Kayıt değişti. Yeniden açın.",409);}
    /// <summary>
    /// Status 409 for a record whose company can't be inferred because it is tied to neither a
    /// customer nor a meeting.
    /// </summary>
    static CardRuleException UnboundScope()=>new("Aksiyonun cari hesap veya görüşme bağlantısı bulunmuyor; şirket kapsamı belirlenemiyor.",409);
    /// <summary>
    /// Writes the business log inside tx, passing 26 and the number in the third dash-separated
    /// part of CrmLocalRecords.Code(mode). A code shaped like "a-b-4" logs 4. A code with fewer
    /// parts or a non-numeric third part throws and fails the surrounding transaction.
    /// </summary>
    Task Log(SqlTransaction tx,string mode,int id,int user,string name,bool added,bool deleted,CancellationToken ct,string? details=null)=>ErpBusinessLog.Write(_connection,tx,_timeout,_company,user,name,26,int.Parse(CrmLocalRecords.Code(mode).Split('-')[2]),id,"CRM "+mode,added,ct,deleted:deleted,details:details);
    /// <summary>
    /// Binds meeting id to customer inside the caller's transaction; nothing is committed here, so
    /// the caller decides whether this and its own work stand together.
    /// </summary>
    internal async Task CompleteCustomerConversion(int id,string version,int customer,int user,string name,SqlTransaction transaction,CancellationToken ct)
    {
        // Re-lock the source and verify the optimistic version, so a concurrent edit cannot be overwritten.
        var before=await Open("meetings",id,transaction,ct);Check(before,version);
        // The customer must be visible in this company; the same call locks it and supplies its
        // code for the log.
        var created=await Customer(customer,transaction,ct);
        // SonDurumZamani uses local server time, as the other status writes here do.
        var values=new Dictionary<string,object?>{["CariId"]=customer,["Durumu"]="Cari Kartı Açıldı.",["SonDurumZamani"]=DateTime.Now};
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection,transaction,"CrmMusteriGorusme",_timeout,ct),values,false);
        await SqlRecordWriter.Write(_connection,transaction,"CrmMusteriGorusme","Id",id,values,_timeout,ct);
        // Once the meeting has a customer its scope comes from that customer, so the ownership row
        // is deleted.
        await Ownership.Remove(id,transaction,ct);
        await ErpBusinessLog.Write(_connection,transaction,_timeout,_company,user,name,26,2,id,"CRM görüşmeden cari karta aktardı",false,ct,details:ErpBusinessLog.Fields(("Görüşme No",id),("Cari Kodu",created.GetValueOrDefault("Kodu"))));
    }
    /// <summary>
    /// Returns map data for a meeting without locking it; address and name fall back to the linked
    /// customer's card when the meeting's own fields are blank.
    /// </summary>
    internal async Task<object> MeetingLocation(int id,CancellationToken ct)
    {
        if(id<=0)throw new ArgumentException("Görüşme kaydı seçin.");
        var row=await Open("meetings",id,null,ct);
        var customer=Convert.ToInt32(row.GetValueOrDefault("CariId")??0)>0?await Customer(Convert.ToInt32(row["CariId"]),null,ct,true):null;
        // Prefers the meeting's own non-blank value, then the customer's, and with no customer
        // ends at an empty string.
        string Value(string field){var own=Convert.ToString(row.GetValueOrDefault(field));return string.IsNullOrWhiteSpace(own)?Convert.ToString(customer?.GetValueOrDefault(field))??string.Empty:own;}
        // The customer row has no CariAdi column, so when the meeting's CariAdi is blank the
        // customer's Adi is used.
        var customerName=Value("CariAdi")!=string.Empty?Value("CariAdi"):Convert.ToString(customer?.GetValueOrDefault("Adi"))??string.Empty;
        // Coordinates are formatted with the invariant culture, so the text does not depend on
        // server culture; version lets SaveMeetingLocation reject a stale card.
        return new{id=id,name=customerName,address=CustomerMapRules.Address(Value("Adres"),Value("Il"),Value("Ilce")),latitude=CrmMeetingMap.Read(row.GetValueOrDefault("KonumLat")).ToString(CultureInfo.InvariantCulture),longitude=CrmMeetingMap.Read(row.GetValueOrDefault("KonumLan")).ToString(CultureInfo.InvariantCulture),version=CardRecordValues.Version(row)};
    }
    internal async Task<bool> SaveMeetingLocation(CrmMeetingLocationSave input,int user,string name,CancellationToken ct)
    {
        // Serializable like Save, so the read, the comparison and the write see one consistent
        // locked row.
        var tx=(SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        Dictionary<string,object?> before;
        try
        {
            before=await Open("meetings",input.Id,tx,ct);
            Check(before,input.Version);
            var existingLatitude=CrmMeetingMap.Read(before.GetValueOrDefault("KonumLat"));
            var existingLongitude=CrmMeetingMap.Read(before.GetValueOrDefault("KonumLan"));
            CrmMeetingMap.Validate(input,existingLatitude,existingLongitude);
            // An unchanged location commits the empty transaction and returns false, with no write
            // and no log entry; true means something was saved.
            if(CrmMeetingMap.Same(existingLatitude,existingLongitude,input.Latitude,input.Longitude)){await tx.CommitAsync(ct);return false;}
            var values=new Dictionary<string,object?>{["KonumLat"]=CrmMeetingMap.Write(input.Latitude),["KonumLan"]=CrmMeetingMap.Write(input.Longitude)};
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection,tx,"CrmMusteriGorusme",_timeout,ct),values,false);
            await SqlRecordWriter.Write(_connection,tx,"CrmMusteriGorusme","Id",input.Id,values,_timeout,ct);
            // The log keeps the old and new positions as formatted by
            // CrmLocalRecords.MeetingLocation, plus the meeting's customer name and subject from
            // the locked row.
            await ErpBusinessLog.Write(_connection,tx,_timeout,_company,user,name,26,2,input.Id,"Müşteri görüşme harita konumu güncellendi",false,ct,
                details:ErpBusinessLog.Fields(("Kayıt",input.Id),("Cari",before.GetValueOrDefault("CariAdi")),("Konu",before.GetValueOrDefault("Konu")),("Eski konum",BrivoVel.Application.CrmLocalRecords.MeetingLocation(existingLatitude,existingLongitude)),("Yeni konum",BrivoVel.Application.CrmLocalRecords.MeetingLocation(input.Latitude,input.Longitude))));
            await tx.CommitAsync(ct);
            return true;
        }
        finally{tx.Dispose();}
    }
}
