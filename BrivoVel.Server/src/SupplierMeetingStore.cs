/*
 * Stores and reads supplier meetings together with their actions and attached documents, and
 * re-checks access before returning or changing them. A meeting linked to a customer account is
 * authorized through the customer scope query in Customer. A meeting without one is authorized
 * through a company mapping row held by the ownership store, whose version is folded into the
 * meeting row. Each write method runs in one serializable transaction, locks and authorizes the
 * affected rows, compares the caller's version with Check, logs, and runs the optional reauthorize
 * callback just before commit. List and Card compute the versions that the write methods later
 * compare against.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
// Supplier meetings are scoped by SirketKodu. A row with a CariId also checks
// the customer account against the user's customer access scope.
internal sealed class SupplierMeetingStore(SqlConnection connection,string company,int timeout,CustomerAccess access)
{
    /// <summary>
    /// Table names are spliced into SQL text; several queries below also spell the same names
    /// literally.
    /// </summary>
    private const string Meetings="TedarikciGorusme";private const string Actions="TedarikciGorusmeAksiyon";private const string Files="TedarikciGorusmeDokumanBelge";
    /// <summary>
    /// A new ownership store is built on each access over the same connection and company, flagged
    /// as supplier and not support. Its Demand, Ensure and Remove calls take the caller's
    /// transaction, so mapping changes commit or roll back with the meeting.
    /// </summary>
    private CrmMeetingCompanyStore Ownership=>new(connection,company,timeout,supplier:true,support:false);
    /// <summary>
    /// Copies the row with ordinal keys and renames the first key that matches "Id" ignoring case
    /// to exactly "Id", so later row["Id"] lookups work whatever case the reader returned; e.g.
    /// "ID" becomes "Id", while an exact "Id" is left alone.
    /// </summary>
    private static Dictionary<string,object?> Canonical(Dictionary<string,object?> row){var d=new Dictionary<string,object?>(row,StringComparer.Ordinal);string? k=d.Keys.FirstOrDefault(key=>string.Equals(key,"Id",StringComparison.OrdinalIgnoreCase));if(k!=null&&k!="Id"){var value=d[k];d.Remove(k);d["Id"]=value;}return d;}
    private async Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? tx,string sql,CancellationToken ct,params(string,object?)[] args)=>(await SqlRowReader.Read(connection,tx,sql,timeout,ct,args)).Select(Canonical).ToList();
    /// <summary>
    /// Returns the customer row only when it exists, belongs to this company and passes the scope
    /// fragment built on the same command; any failure gives ErpAccessDeniedException, so callers
    /// cannot tell a missing customer from a forbidden one. Inside a transaction the row is read
    /// with UPDLOCK and HOLDLOCK and stays locked until commit.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Customer(int id,SqlTransaction? tx,CancellationToken ct){using var q=new SqlCommand{Connection=connection,Transaction=tx,CommandTimeout=timeout};string scope=SqlAccessScope.Customer(q,access,"c");q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@id",id);q.CommandText="SELECT c.CariId,c.Kodu,c.Adi,c.Aktif,c.Ilgili,c.Tel1,c.CepTel,c.Email,c.Il,c.Ilce,c.Ulke FROM dbo.Cariler c "+(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE c.CariId=@id AND c.SirketKodu=@company AND "+scope;return(await SqlRowReader.Read(q,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();}
    /// <summary>
    /// Loads a meeting by Id alone, locking it when a transaction is given, then authorizes it: a
    /// positive CariId must pass the customer check, otherwise the ownership Demand must pass and
    /// its result is stored as _companyVersion. Because that key is part of the row, the version
    /// Check computes also changes when the company mapping changes.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Open(int id,SqlTransaction? tx,CancellationToken ct){var row=(await Rows(tx,$"SELECT * FROM dbo.{Meetings} {(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE Id=@id",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();if(Convert.ToInt32(row["CariId"])>0)await Customer(Convert.ToInt32(row["CariId"]),tx,ct);else row["_companyVersion"]=await Ownership.Demand(id,tx,ct);return row;}
    /// <summary>
    /// Lists meetings, or with actions true lists actions, filtered entirely in SQL rather than
    /// through Open; one scope fragment serves both predicates below.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> List(bool actions,CancellationToken ct){using var q=new SqlCommand{Connection=connection,CommandTimeout=timeout};string scope=SqlAccessScope.Customer(q,access,"c");q.Parameters.AddWithValue("@company",company);
        // parent admits a meeting whose customer is visible in this company, or a customerless
        // meeting (null or non-positive CariId) mapped to this company; child admits an action
        // with no customer or with a visible one.
        string parent="((m.CariId>0 AND EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.CariId=m.CariId AND c.SirketKodu=@company AND "+scope+")) OR (COALESCE(m.CariId,0)<=0 AND w.CompanyCode=@company))";string child="(COALESCE(a.CariId,0)<=0 OR EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.CariId=a.CariId AND c.SirketKodu=@company AND "+scope+"))";
        // The action query also returns actions whose meeting no longer exists, but only if they
        // carry their own customer, which child must then allow. The meeting query counts only
        // visible actions, counts all documents, and takes the newest visible action by Tarih then
        // Id as the last action.
        q.CommandText=actions?$"SELECT a.*,m.Id _parentId,m.CariId _parentCustomerId,m.CariAdi,m.GorusulenKisi,m.Konu,m.GorusmeYapan,m.Tel,m.Durumu FROM dbo.{Actions} a LEFT JOIN dbo.{Meetings} m ON m.Id=a.TedarikciGorusmeId LEFT JOIN dbo.WebTedarikciGorusmeCompany w ON w.MeetingId=m.Id WHERE ((m.Id IS NOT NULL AND {parent}) OR (m.Id IS NULL AND a.CariId>0)) AND {child} ORDER BY a.Tarih DESC,a.Id DESC":$"SELECT m.*,lastAction.AksiyonTipi SonAksiyon,lastAction.Tarih SonAksiyonZamani,(SELECT COUNT(*) FROM dbo.{Actions} a WHERE a.TedarikciGorusmeId=m.Id AND {child}) AksiyonSayisi,(SELECT COUNT(*) FROM dbo.{Files} f WHERE f.TedarikciGorusmeId=m.Id) BelgeSayisi FROM dbo.{Meetings} m LEFT JOIN dbo.WebTedarikciGorusmeCompany w ON w.MeetingId=m.Id OUTER APPLY(SELECT TOP(1) AksiyonTipi,Tarih FROM dbo.{Actions} a WHERE a.TedarikciGorusmeId=m.Id AND {child} ORDER BY Tarih DESC,Id DESC) lastAction WHERE {parent} ORDER BY m.Tarih DESC,m.Id DESC";
        // Adds a lowercase id copy. For actions the version is taken before the joined parent
        // columns are merged and without them, and before CariId falls back to the parent's
        // customer, so it covers the action's own columns plus id as the versions in Card and
        // DeleteChild do; parentAvailable tells whether the meeting still exists.
        var result=(await SqlRowReader.Read(q,ct)).Select(r=>new Dictionary<string,object?>(r,StringComparer.Ordinal)).ToList();foreach(var row in result){row["id"]=row["Id"];if(actions){string[] inherited=["_parentId","_parentCustomerId","CariAdi","GorusulenKisi","Konu","GorusmeYapan","Tel","Durumu"];var original=row.Where(p=>!inherited.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);row["version"]=CardRecordValues.Version(original);row["parentAvailable"]=row["_parentId"]!=null;row["CariId"]=row["CariId"]??row["_parentCustomerId"];row.Remove("_parentId");row.Remove("_parentCustomerId");}}return result;
    }
    /// <summary>
    /// Id 0 opens a blank card with defaults (current local time, no customer, importance 0,
    /// initial status, the actor as interviewer); a negative id is rejected. For id 0 the version
    /// is that of an empty row, which Save compares against its own empty old row for a new
    /// meeting.
    /// </summary>
    internal async Task<object> Card(int id,string actor,CancellationToken ct){if(id<0)throw new ArgumentException("Görüşme kimliği geçersiz.");var row=id==0?[]:await Open(id,null,ct);var values=CardRecordValues.Text(row);if(id==0){values["Tarih"]=DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");values["CariId"]="0";values["OnemSeviyesi"]="0";values["Durumu"]="Yeni Kayıt";values["GorusmeYapan"]=actor;}
        // Card actions use the same visibility rule as child in List.
        using(var q=new SqlCommand{Connection=connection,CommandTimeout=timeout}){string scope=SqlAccessScope.Customer(q,access,"c");q.CommandText=$"SELECT a.* FROM dbo.{Actions} a WHERE a.TedarikciGorusmeId=@id AND (COALESCE(a.CariId,0)<=0 OR EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.CariId=a.CariId AND c.SirketKodu=@company AND {scope})) ORDER BY a.Tarih DESC,a.Id DESC";q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@company",company);
            var actions=id==0?[]:(await SqlRowReader.Read(q,ct)).Select(r=>new Dictionary<string,object?>(r,StringComparer.Ordinal)).ToList();
            // Documents are listed without the Belge content column, so the card never carries
            // file bytes.
            var documents=id==0?[]:await Rows(null,"SELECT Id,TedarikciGorusmeId,DokumanTuru,DosyaAdi,Aciklama,Uzanti,KayitZamani FROM dbo.TedarikciGorusmeDokumanBelge WHERE TedarikciGorusmeId=@id ORDER BY Id DESC",ct,("@id",id));
            // id is added before the version is taken, giving the same keys DeleteChild checks
            // after adding id to the locked row.
            foreach(var item in actions.Concat(documents)){item["id"]=item["Id"];item["version"]=CardRecordValues.Version(item);}
            return new{id,values,version=CardRecordValues.Version(row),actions,documents};
        }
    }
    /// <summary>
    /// Saves a new meeting (Id 0) or updates one. For an update the old row is locked and
    /// authorized by Open; for a new one old is empty and the caller must send the empty-row
    /// version from Card. The target customer, if any, is checked too, so a meeting cannot be moved
    /// to a customer outside the user's scope.
    /// </summary>
    internal async Task<int> Save(SupplierMeetingSave input,int user,string actor,CancellationToken ct,Func<Task>? reauthorize=null)
    {var values=SupplierRules.MeetingValues(input,actor);await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var old=input.Id==0?[]:await Open(input.Id,tx,ct);Check(old,input.Version);if(Convert.ToInt32(values["CariId"])>0)await Customer(Convert.ToInt32(values["CariId"]),tx,ct);
        values["SonDurumZamani"]=DateTime.Now;
        values["KullaniciId"]=user;values["KullaniciAdiSoyadi"]=actor+" · Web App";
        // A customerless meeting gets its company mapping ensured; giving it a customer removes
        // the mapping, since access then comes from the customer. If reauthorize throws, the
        // transaction is disposed uncommitted and the whole save rolls back.
        int id=await Write(Meetings,input.Id,values,tx,ct);if(Convert.ToInt32(values["CariId"])<=0)await Ownership.Ensure(id,user,tx,ct);else await Ownership.Remove(id,tx,ct);await Log(tx,id,user,actor,"Tedarikçi görüşmesi kaydedildi",input.Id==0,false,values,ct);if(reauthorize!=null)await reauthorize();await tx.CommitAsync(ct);return id;}
    /// <summary>
    /// Runs "delete" or "status" on an existing meeting after locking, authorizing and
    /// version-checking it; other names throw. status accepts 1 to 200 characters, updates the
    /// meeting and adds a status-change action carrying the meeting's customer.
    /// </summary>
    internal async Task Command(string command,SupplierCommand input,int user,string actor,CancellationToken ct,Func<Task>? reauthorize=null)
    {if(input.Id<=0)throw new ArgumentException("Görüşme seçin.");await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var old=await Open(input.Id,tx,ct);Check(old,input.Version);
        // Every action with its own customer is locked and its customer checked first, so one
        // forbidden action blocks the whole delete. Documents and actions go before the meeting,
        // then the company mapping is dropped.
        if(command=="delete"){foreach(var a in await Rows(tx,"SELECT CariId FROM dbo.TedarikciGorusmeAksiyon WITH(UPDLOCK,HOLDLOCK) WHERE TedarikciGorusmeId=@id AND CariId>0",ct,("@id",input.Id)))await Customer(Convert.ToInt32(a["CariId"]),tx,ct);await Rows(tx,"DELETE dbo.TedarikciGorusmeDokumanBelge WHERE TedarikciGorusmeId=@id; DELETE dbo.TedarikciGorusmeAksiyon WHERE TedarikciGorusmeId=@id; DELETE dbo.TedarikciGorusme WHERE Id=@id",ct,("@id",input.Id));await Ownership.Remove(input.Id,tx,ct);}
        else if(command=="status"){if(string.IsNullOrWhiteSpace(input.Text)||input.Text.Length>200)throw new ArgumentException("Durum girin.");await Write(Meetings,input.Id,new(){["Durumu"]=input.Text,["SonDurumZamani"]=DateTime.Now},tx,ct);await Write(Actions,0,new(){["TedarikciGorusmeId"]=input.Id,["CariId"]=old["CariId"],["Tarih"]=DateTime.Now,["AksiyonTipi"]="Durum Güncelleme",["Aciklama"]="Durum: "+input.Text,["Olusturan"]=actor+" · Web App",["OlusturmaZamani"]=DateTime.Now},tx,ct);}
        else throw new ArgumentException("Görüşme komutu geçersiz.");
        // The log uses the row as it was before the change, so a deleted meeting still logs its
        // customer name and subject.
        await Log(tx,input.Id,user,actor,command=="delete"?"Tedarikçi görüşmesi silindi":"Tedarikçi görüşme durumu güncellendi",false,command=="delete",old,ct);if(reauthorize!=null)await reauthorize();await tx.CommitAsync(ct);}
    /// <summary>
    /// Year 1753 is the lowest year SQL Server's datetime type accepts; the rating must be 0 to 5.
    /// </summary>
    internal async Task Action(SupplierActionSave input,int user,string actor,CancellationToken ct,Func<Task>? reauthorize=null)
    {if(input.Parent<=0||input.Date.Year<1753||string.IsNullOrWhiteSpace(input.Type)||input.Rating is<0or>5)throw new ArgumentException("Aksiyon tipi, tarih ve memnuniyeti kontrol edin.");
        // The parent meeting's version is checked, so adding an action fails with 409 if the
        // meeting changed since the caller read it.
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var parent=await Open(input.Parent,tx,ct);Check(parent,input.Version);
        // The action takes its CariId from the parent. Every action updates the meeting's
        // SonDurumZamani; only the status-change type with a non-blank status also sets Durumu.
        Dictionary<string,object?> values=new(){["TedarikciGorusmeId"]=input.Parent,["CariId"]=parent["CariId"],["Tarih"]=input.Date,["AksiyonTipi"]=input.Type.Trim(),["Aciklama"]=input.Description??"",["GorusmeMemnuniyeti"]=(short)input.Rating,["Olusturan"]=actor+" · Web App",["OlusturmaZamani"]=DateTime.Now};int id=await Write(Actions,0,values,tx,ct);Dictionary<string,object?> meeting=new(){["SonDurumZamani"]=DateTime.Now};if(input.Type=="Durum Güncelleme"&&!string.IsNullOrWhiteSpace(input.Status))meeting["Durumu"]=input.Status;await Write(Meetings,input.Parent,meeting,tx,ct);await Log(tx,id,user,actor,"Tedarikçi görüşme aksiyonu eklendi",true,false,values,ct);if(reauthorize!=null)await reauthorize();await tx.CommitAsync(ct);}
    /// <summary>
    /// Deletes one action or document after authorizing it through its meeting, or, for an action
    /// whose meeting is gone, through its own customer; an orphan document or an orphan
    /// customerless action is denied.
    /// </summary>
    internal async Task DeleteChild(bool file,SupplierCommand input,int user,string actor,CancellationToken ct,Func<Task>? reauthorize=null)
    {if(input.Id<=0)throw new ArgumentException("Silinecek kayıt seçin.");string table=file?Files:Actions;await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);string columns=file?"Id,TedarikciGorusmeId,DokumanTuru,DosyaAdi,Aciklama,Uzanti,KayitZamani":"*";
        // Documents are read without their content column, matching the columns Card lists so both
        // versions cover the same keys; a missing row is treated as denied.
        var old=(await Rows(tx,$"SELECT {columns} FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",ct,("@id",input.Id))).SingleOrDefault()??throw new ErpAccessDeniedException();
        // The child row is locked first, then its parent meeting, in the same transaction.
        int parentId=Convert.ToInt32(old["TedarikciGorusmeId"]);Dictionary<string,object?> parent;if(parentId>0&&(await Rows(tx,"SELECT Id FROM dbo.TedarikciGorusme WITH(HOLDLOCK) WHERE Id=@id",ct,("@id",parentId))).Count==1)parent=await Open(parentId,tx,ct);
        else if(!file&&Convert.ToInt32(old["CariId"])>0){var linked=await Customer(Convert.ToInt32(old["CariId"]),tx,ct);parent=new(){["CariAdi"]=linked["Adi"]};}else throw new ErpAccessDeniedException();
        // The version is checked against the child row with id added, the form List and Card hand
        // out. The log takes the customer name from the meeting, or from the customer when the
        // meeting is gone, and uses the file name or action type as subject.
        if(!file&&Convert.ToInt32(old["CariId"])>0)await Customer(Convert.ToInt32(old["CariId"]),tx,ct);old["id"]=old["Id"];Check(old,input.Version);await Rows(tx,$"DELETE dbo.{table} WHERE Id=@id",ct,("@id",input.Id));await Log(tx,input.Id,user,actor,file?"Tedarikçi görüşme belgesi silindi":"Tedarikçi görüşme aksiyonu silindi",false,true,new(){["CariAdi"]=parent["CariAdi"],["Konu"]=file?old["DosyaAdi"]:old["AksiyonTipi"],["Aciklamalar"]=old["Aciklama"]},ct);if(reauthorize!=null)await reauthorize();await tx.CommitAsync(ct);}
    /// <summary>
    /// Names with a directory part are rejected because Path.GetFileName must return them
    /// unchanged: "a/b.pdf" fails and "b.pdf" passes. Malformed base64 becomes an
    /// ArgumentException.
    /// </summary>
    internal async Task File(SupplierFileSave input,int user,string actor,CancellationToken ct,Func<Task>? reauthorize=null)
    {if(input.Parent<=0||string.IsNullOrWhiteSpace(input.Name)||input.Name!=Path.GetFileName(input.Name))throw new ArgumentException("Belge adı veya içeriği geçersiz.");byte[] bytes;try{bytes=Convert.FromBase64String(input.Content);}catch(FormatException){throw new ArgumentException("Belge içeriği geçersiz.");}
        // The parent meeting is locked, authorized and version-checked before the document is
        // added.
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var old=await Open(input.Parent,tx,ct);Check(old,input.Version);
        string extension=Path.GetExtension(input.Name);Dictionary<string,object?> values=new(){["TedarikciGorusmeId"]=input.Parent,["DosyaAdi"]=input.Name,["Uzanti"]=extension,["DosyaTuru"]=Mime(extension),["Belge"]=bytes,["DokumanTuru"]=input.Type,["Aciklama"]=input.Description??"",["KayitZamani"]=DateTime.Now,["KullaniciId"]=user};
        int id=await Write(Files,0,values,tx,ct);await Log(tx,id,user,actor,"Tedarikçi görüşme belgesi eklendi",true,false,new(){["CariAdi"]=old["CariAdi"],["Konu"]=input.Name},ct);if(reauthorize!=null)await reauthorize();await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Stores every streamed part in one transaction, with the parent locked and version-checked
    /// once for the whole batch. A bad name in any part throws and rolls back parts already
    /// inserted; an empty stream is also rejected. Returns the number stored.
    /// </summary>
    internal async Task<int> Upload(SupplierUploadMetadata input,IAsyncEnumerable<SupplierUploadPart> parts,int user,string actor,CancellationToken ct,Func<Task>? reauthorize=null)
    {if(input.Parent<=0)throw new ArgumentException("Önce görüşmeyi kaydedin.");await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var parent=await Open(input.Parent,tx,ct);Check(parent,input.Version);int count=0;await foreach(var part in parts.WithCancellation(ct)){
            if(string.IsNullOrWhiteSpace(part.Name)||part.Name!=Path.GetFileName(part.Name))throw new ArgumentException("Belge dosya adı geçersiz.");
            string extension=Path.GetExtension(part.Name);Dictionary<string,object?> values=new(){["TedarikciGorusmeId"]=input.Parent,["DosyaAdi"]=part.Name,["Uzanti"]=extension,["DosyaTuru"]=Mime(extension),["Belge"]=part.Content,["DokumanTuru"]=input.Type,["Aciklama"]=input.Description??"",["KayitZamani"]=DateTime.Now,["KullaniciId"]=user};
            // Each part is logged separately under its own document id.
            int id=await Write(Files,0,values,tx,ct);await Log(tx,id,user,actor,"Tedarikçi görüşme belgesi eklendi",true,false,new(){["CariAdi"]=parent["CariAdi"],["Konu"]=part.Name},ct);count++;}
        if(count==0)throw new ArgumentException("Belge dosyası seçin.");if(reauthorize!=null)await reauthorize();await tx.CommitAsync(ct);return count;}
    /// <summary>
    /// Looks the document up without locking, then authorizes through its meeting with Open. The
    /// bytes are empty when Belge is not a byte array, and the name is reduced to its file part,
    /// with "belge" when it is null.
    /// </summary>
    internal async Task<(byte[] Content,string Name)> Download(int id,CancellationToken ct){var row=(await Rows(null,"SELECT TedarikciGorusmeId,Belge,DosyaAdi FROM dbo.TedarikciGorusmeDokumanBelge WHERE Id=@id",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();await Open(Convert.ToInt32(row["TedarikciGorusmeId"]),null,ct);return((row["Belge"] as byte[])??[],Path.GetFileName(Convert.ToString(row["DosyaAdi"])??"belge"));}
    /// <summary>
    /// Matches the extension ignoring case, so ".PDF" maps like ".pdf"; an empty or unlisted
    /// extension gets the default.
    /// </summary>
    private static string Mime(string extension)=>extension.ToLowerInvariant()switch{".pdf"=>"application/pdf",".xls"=>"application/xls",".xlsx"=>"application/xlsx",".jpg"or".jpeg"=>"application/jpg",".png"=>"application/png",".doc"=>"application/doc",".docx"=>"application/docx",".zip"=>"application/zip",".rar"=>"application/rar",_=>"application/diger"};
    /// <summary>
    /// Validates values against the table's schema, passing whether this is an insert (id 0), then
    /// inserts or updates keyed on Id; callers use the returned number as the record's id.
    /// </summary>
    private async Task<int> Write(string table,int id,Dictionary<string,object?> values,SqlTransaction tx,CancellationToken ct)
    {SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,table,timeout,ct),values,id==0);return await SqlRecordWriter.Write(connection,tx,table,"Id",id,values,timeout,ct);}
    /// <summary>
    /// Versions are compared as exact strings; a mismatch throws with 409, marking a stale write.
    /// </summary>
    internal static void Check(Dictionary<string,object?> row,string version){if(CardRecordValues.Version(row)!=version)throw new BrivoVel.Application.CardRuleException("Kayıt veya şirket eşlemesi değişti. Yeniden açın.",409);}
    /// <summary>
    /// Only CariAdi, Konu and Aciklamalar are read from the row; absent keys are logged as null.
    /// </summary>
    private Task Log(SqlTransaction tx,int id,int user,string actor,string title,bool added,bool deleted,Dictionary<string,object?> row,CancellationToken ct)=>ErpBusinessLog.Write(connection,tx,timeout,company,user,actor,3,1,id,title,added,ct,deleted,null,ErpBusinessLog.Fields(("Tedarikçi",row.GetValueOrDefault("CariAdi")),("Konu",row.GetValueOrDefault("Konu")),("Açıklama",row.GetValueOrDefault("Aciklamalar"))));
}
