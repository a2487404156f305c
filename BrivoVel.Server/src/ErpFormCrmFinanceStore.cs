/*
 * Reads and writes a company's customer payment and collection actions, together with each
 * action's message rows, in SQL Server. Reads call Rows without a transaction and take no locks.
 * Changes run in a serializable transaction in a fixed order: Open or Customer lock the rows and
 * check customer access, Check compares the client's version, then the write, a business-log entry
 * and the commit. Any throw before the commit leaves the transaction uncommitted when the using
 * scope disposes it.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed class CrmFinanceStore(SqlConnection connection, string company, int timeout, CustomerAccess access) {
    /// <summary>
    /// The SQL in List and Delete repeats these table names literally, so a rename must also change
    /// those strings.
    /// </summary>
    const string Table = "CariOdemeTahsilatAksiyonlari", Messages = "CariOdemeTahsilatAksiyonDetaylari";
    readonly SqlConnection connection = connection;
    readonly string company = company;
    readonly int timeout = timeout;
    readonly CustomerAccess access = access;
    /// <summary>
    /// A null transaction makes the callers below leave out their lock hints.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct) {
        // YetkiKodu, BolumKodu and Turu are joined in only so that CanReadCustomer can filter the
        // rows. The loop below then removes them from the result.
        var rows = await Rows(null, "SELECT a.*,c.Kodu CariKodu,c.Adi CariAdi,c.YetkiKodu,c.BolumKodu,c.Turu FROM dbo.CariOdemeTahsilatAksiyonlari a INNER JOIN dbo.Cariler c ON c.CariId=a.CariId AND c.SirketKodu=a.SirketKodu WHERE a.SirketKodu=@company ORDER BY a.Id DESC", ct, ("@company", company));
        rows = rows.Where(r => CrmAccess.CanReadCustomer(r, access)).ToList();
        foreach (var r in rows) {
            // The lowercase "id" key copies Id. Tutar becomes an invariant-culture string, so
            // 1234.5 is sent as "1234.5" whatever the server culture.
            r.Remove("YetkiKodu"); r.Remove("BolumKodu"); r.Remove("Turu"); r["id"] = r["Id"]; r["Tutar"] = Convert.ToString(r["Tutar"], System.Globalization.CultureInfo.InvariantCulture);
        }
        return rows;
    }
    /// <summary>
    /// A missing id, an id from another company and an unreadable customer all raise the same
    /// access-denied error. Inside a transaction the UPDLOCK/HOLDLOCK hints hold the row until
    /// commit, so no other writer can change it between Check and the write.
    /// </summary>
    async Task<Dictionary<string, object?>> Open(int id, SqlTransaction? tx, CancellationToken ct) {
        var rows = await Rows(tx, $"SELECT * FROM dbo.{Table} {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", company));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        await Customer(Convert.ToInt32(row["CariId"]), tx, ct);
        return row;
    }
    /// <summary>
    /// Returns nothing and only throws. It runs for the stored customer in Open and for the posted
    /// CariId in Save.
    /// </summary>
    async Task Customer(int id, SqlTransaction? tx, CancellationToken ct) {
        var rows = await Rows(tx, "SELECT CariId,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", company));
        var row = rows.SingleOrDefault();
        if (row == null || !CrmAccess.CanReadCustomer(row, access)) throw new ErpAccessDeniedException();
    }
    internal async Task<object> Card(int id, CancellationToken ct) {
        if (id < 0) throw new ArgumentException("Aksiyon kimliği geçersiz.");
        // Id 0 means a blank new card: Open is skipped, and the version is computed from an empty
        // row.
        var row = id == 0 ? [] : await Open(id, null, ct);
        var values = CustomerContactStore.Text(row);
        // A new card's Tarih has zero seconds, for example 2024-05-01T14:37:00. A stored value
        // uses FFFFFFF, which drops trailing zero fractions.
        if (id == 0) { values["Tarih"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:00"); values["PlanTarihi"] = DateTime.Today.ToString("yyyy-MM-dd"); values["Tutar"]="0"; values["AksiyonTipAciklamasi"]="Tahsilat"; } else values["Tarih"]=row["Tarih"] is DateTime value?value.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF"):"";
        var messages = id == 0 ? [] : await MessageList(id, null, ct);
        return new{id,values,version=CardRecordValues.Version(row),fields=CrmRecords.FinanceFields,messages=messages.Select(m=>new{values=m,version=CardRecordValues.Version(m)}).ToArray(),detailRefs=CardRecordValues.Version(new Dictionary<string,object?>())};
    }
    /// <summary>
    /// There is no company filter here, so callers must first pass the parent action through Open.
    /// </summary>
    Task<List<Dictionary<string,object?>>> MessageList(int id, SqlTransaction? tx, CancellationToken ct)
        =>Rows(tx,$"SELECT * FROM dbo.{Messages} {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE OdemeTahsilatAksiyonId=@id ORDER BY Tarih,Id",ct,("@id",id));
    internal async Task<int> Save(CrmSave input, int user, string name, CancellationToken ct) {
        var values = CrmRecords.FinanceValues(input);
        using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // Open and Check guard the existing row. Customer checks the posted CariId, which refuses
        // a move to a customer the caller cannot read. The insert or edit stamps are chosen by
        // whether Id is 0. The values are then validated against the table schema before
        // SqlRecordWriter returns the saved id.
        var row = input.Id == 0 ? [] : await Open(input.Id, tx, ct); Check(row,input.Version); await Customer(Convert.ToInt32(values["CariId"]),tx,ct);values["SirketKodu"]=company;values[input.Id==0?"EkleyenKullaniciAdi":"DuzenleyenKullaniciAdi"]=name+" · Web App";values[input.Id==0?"EklemeZamani":"DuzenlemeZamani"]=DateTime.Now;SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,Table,timeout,ct),values,input.Id==0);var id=await SqlRecordWriter.Write(connection,tx,Table,"Id",input.Id,values,timeout,ct);await Log(tx,id,user,name,"Cari Finans Aksiyonu",input.Id==0,false,ct);await tx.CommitAsync(ct);return id;
    }
    /// <summary>
    /// One batch deletes the detail messages before their parent action.
    /// </summary>
    internal async Task Delete(CrmCommand input, int user, string name, CancellationToken ct) { if (input.Id <= 0) throw new ArgumentException("Silinecek aksiyon seçin."); using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);Check(await Open(input.Id,tx,ct),input.Version);await Rows(tx,"DELETE dbo.CariOdemeTahsilatAksiyonDetaylari WHERE OdemeTahsilatAksiyonId=@id; DELETE dbo.CariOdemeTahsilatAksiyonlari WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",company));await Log(tx,input.Id,user,name,"Cari Finans Aksiyonu silindi",false,true,ct);await tx.CommitAsync(ct); }
    /// <summary>
    /// Open checks the parent action and its customer. The message is looked up only among that
    /// parent's rows, so an id that belongs to another action is denied. Id 0 adds a message, which
    /// carries the parent, time and author. An edit changes only Aciklama, and a delete needs an id
    /// above 0.
    /// </summary>
    internal async Task Message(int parent, CrmMessage input, string operation, int user, string name, CancellationToken ct) { if (parent <= 0 || input.Id < 0 || operation is not ("save" or "delete")) throw new ArgumentException("Mesaj isteği geçersiz."); if (operation=="save"&&string.IsNullOrWhiteSpace(input.Text)) throw new ArgumentException("Mesaj boş olamaz.");using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);await Open(parent,tx,ct);var row=input.Id==0?[]:(await MessageList(parent,tx,ct)).SingleOrDefault(r=>Convert.ToInt32(r["Id"])==input.Id)??throw new ErpAccessDeniedException();Check(row,input.Version);var id=input.Id;if(operation=="delete"){if(id<=0)throw new ArgumentException("Silinecek mesaj seçin.");await Rows(tx,"DELETE dbo.CariOdemeTahsilatAksiyonDetaylari WHERE Id=@id AND OdemeTahsilatAksiyonId=@parent",ct,("@id",id),("@parent",parent));}else{var values=new Dictionary<string,object?>{["Aciklama"]=input.Text.Trim()};if(id==0){values["OdemeTahsilatAksiyonId"]=parent;values["Tarih"]=DateTime.Now;values["KullaniciAdi"]=name+" · Web App";}SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,Messages,timeout,ct),values,id==0);id=await SqlRecordWriter.Write(connection,tx,Messages,"Id",id,values,timeout,ct);}await Log(tx,id,user,name,"Cari Finans Mesaj Aksiyonu",input.Id==0,operation=="delete",ct);await tx.CommitAsync(ct); }
    /// <summary>
    /// A mismatch becomes HTTP 409. For a new record the row is empty, so the client must send back
    /// the empty-row version it got from Card.
    /// </summary>
    static void Check(Dictionary<string, object?> row,string version){if(CardRecordValues.Version(row)!=version)throw new CardRuleException("Kayıt değişti. Yeniden açın.",409);}
    Task Log(SqlTransaction tx,int id,int user,string name,string title,bool added,bool deleted,CancellationToken ct)=>ErpBusinessLog.Write(connection,tx,timeout,company,user,name,1,1,id,title,added,ct,deleted);
}
internal sealed record CrmLocalQuery(DateTime?From=null,DateTime?To=null,string?Type=null,string?Creator=null,int?Parent=null);
internal sealed record CrmLocalCommand(int Id,string Version,string Scope,string?Text=null);
