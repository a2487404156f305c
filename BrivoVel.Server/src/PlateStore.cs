/*
 * Reads and writes the plate-recognition tables (vehicles, cameras, settings and plate readings)
 * through one SQL connection. Every row handed out carries an HMAC version token, and every write
 * checks that token inside a serializable transaction before it changes anything. List builds the
 * read views and Write runs the create, edit, delete, deactivate, approve and settings flows. Each
 * write path ends with an audit entry and a commit. Persist, CheckVersion, Audit, Passage and
 * Execute are the shared steps those flows call, all on the same transaction.
 */
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;
/// <summary>
/// Holds no per-request state beyond its constructor values, so one instance serves every call that
/// shares a connection, company and scope.
/// </summary>
internal sealed class PlateStore
{
    /// <summary>
    /// c runs every command and t is its command timeout. co is stamped as SirketKodu on inserts
    /// and passed to the audit log. u enters every version token as Scope, and auditDatabase is
    /// handed to the audit writer.
    /// </summary>
    private readonly SqlConnection c; private readonly string co, u, auditDatabase; private readonly int t;
    /// <summary>
    /// The key is drawn once per type initialization, so tokens issued before a process restart
    /// fail CheckVersion afterwards.
    /// </summary>
    private static readonly byte[] VersionKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// These are the same columns the reading list query selects, so a token computed from a list
    /// row equals one computed from the full stored row.
    /// </summary>
    private static readonly string[] ReadingColumns=["Id","Plaka","OkumaTarihi","KameraId","KameraIp","GuvenOrani","AracTipi","AracRengi","Yon","Hiz","Notlar","ResimYolu","IslemDurumu","KayitTarihi","GuncellemeTarihi"];
    public PlateStore(SqlConnection c, string company, int timeout, string scope, string auditDatabase = null) { (this.c,co,t,u,this.auditDatabase)=(c,company,timeout,scope,auditDatabase); }
    /// <summary>
    /// The token is an HMAC over scope, mode and the full row, so a token from another scope or
    /// another row state never passes CheckVersion. A reading row counts only the columns that the
    /// readings and live lists read, so their tokens pass for the stored row.
    /// </summary>
    internal string Version(string mode,object value)=>Convert.ToHexString(HMACSHA256.HashData(VersionKey,Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{Scope=u,Mode=mode,Value=value is Dictionary<string,object> r&&mode is "readings"or"manual"or"live"?ReadingColumns.ToDictionary(k=>k,k=>r.GetValueOrDefault(k)):value}))));
    /// <summary>
    /// An unknown mode has no table and throws. Inside a transaction the UPDLOCK,HOLDLOCK hint
    /// keeps the read rows locked until commit, so the version check and the later write see the
    /// same state. Rows always come back ordered by Id.
    /// </summary>
    internal Task<List<Dictionary<string,object>>> Read(string mode,SqlTransaction tx,CancellationToken ct,int?id=null){
        var t=PlateRules.Mode(mode).Table??throw new ArgumentException("Geçersiz plaka tablosu.");return SqlRowReader.Read(c,tx,$"SELECT * FROM dbo.[{t}] {(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")} "+(id.HasValue?"WHERE Id=@id ":"")+"ORDER BY Id",this.t,ct,id.HasValue?[("@id",id.Value)]:[]);}
    /// <summary>
    /// The version is taken from the full row before the credential and image columns are removed,
    /// so hidden columns still count toward staleness; a reading's image data and event do not.
    /// </summary>
    internal Dictionary<string,object> Public(string mode,Dictionary<string,object> row){var d=new Dictionary<string,object>(row,StringComparer.Ordinal);d["id"]=row["Id"];d["version"]=Version(mode,row);foreach(var k in new[]{"Sifre","RTSPUrl","EventStreamUrl","SnapshotUrl","ResimBinary","EventData","ResimYolu"})d.Remove(k);if(mode=="cameras")d["hasPassword"]=!string.IsNullOrEmpty(PlateRules.Text(row,"Sifre"));if(mode is "readings"or"manual"or"live"){d["hasImage"]=row.GetValueOrDefault("ResimBinary")is byte[] b&&b.Length>0||!string.IsNullOrWhiteSpace(PlateRules.Text(row,"ResimYolu"));d["imageName"]=System.IO.Path.GetFileName(PlateRules.Text(row,"ResimYolu"));d["Notlar"]=PlateRules.UserNotes(PlateRules.Text(row,"Notlar"));}return d;}
    /// <summary>
    /// Stored values are laid over PlateRules.Defaults, and keys absent from the defaults are
    /// ignored. For display, only the first stored row of a key counts and a blank value keeps the
    /// default. For editing, every row overwrites, so with rows Id 3 "5" and Id 9 "" for one key
    /// the result is "", the last row by Id.
    /// </summary>
    internal async Task<Dictionary<string,string>> Settings(string imageDirectory,SqlTransaction? tx=null,CancellationToken ct=default,bool forEditing=false){
        var result=PlateRules.Defaults(imageDirectory);var seen=new HashSet<string>();var rows=await Read("settings",tx,ct);foreach(var r in rows){var key=PlateRules.Text(r,"AyarAdi");if(!result.ContainsKey(key)||!(forEditing||seen.Add(key)))continue;var value=PlateRules.Text(r,"AyarDegeri");if(forEditing||!string.IsNullOrWhiteSpace(value))result[key]=value;}return result;}
    /// <summary>
    /// The live view always covers today, midnight to the next midnight; other modes take the
    /// period from the input.
    /// </summary>
    internal async Task<object> List(string mode,PlateQuery input,DateTime now,CancellationToken ct){
        var (from,to)=mode=="live"?(now.Date,now.Date.AddDays(1)):PlateRules.Period(input.From,input.To);if(input.Plate.Length>100||input.CameraIp.Length>50)throw new ArgumentException("Plaka filtresini kontrol edin.");
        // Vehicles and cameras are listed whole, with active rows first (descending on the flag
        // puts true before false), then by plate or camera name, then by camera IP.
        if(mode is "vehicles" or "cameras"){var rows=await Read(mode,null,ct);return new{items=rows.OrderByDescending(r=>PlateRules.Flag(r,"Aktif")).ThenBy(r=>PlateRules.Text(r,mode=="vehicles"?"Plaka":"KameraAdi")).ThenBy(r=>mode=="cameras"?PlateRules.Text(r,"KameraIp"):"").Select(r=>Public(mode,r))};}
        // Live caps the read at 100 rows and readings at 2000. Only the readings view filters by
        // plate in SQL, as a case-insensitive substring match. HasImage is computed in SQL so the
        // image bytes are never loaded.
        var settings=await Settings("",null,ct);var raw=await SqlRowReader.Read(c,null,"SELECT "+(mode=="live"?"TOP(100) ":mode=="readings"?"TOP(2000) ":"") +"Id,Plaka,OkumaTarihi,KameraId,KameraIp,GuvenOrani,AracTipi,AracRengi,Yon,Hiz,Notlar,ResimYolu,IslemDurumu,KayitTarihi,GuncellemeTarihi,CONVERT(bit,CASE WHEN DATALENGTH(ResimBinary)>0 OR NULLIF(ResimYolu,'') IS NOT NULL THEN 1 ELSE 0 END) HasImage FROM dbo.PlakaOkumalar WHERE "+(mode=="live"?"1=1 ":"COALESCE(OkumaTarihi,KayitTarihi)>=@from AND COALESCE(OkumaTarihi,KayitTarihi)<@to ")+(mode=="readings"?"AND (@plate='' OR CHARINDEX(UPPER(@plate),UPPER(ISNULL(Plaka,'')))>0) ":"")+"ORDER BY COALESCE(OkumaTarihi,KayitTarihi) DESC,Id DESC",this.t,ct,("@from",from),("@to",to),("@plate",input.Plate.Trim() .ToUpperInvariant()));
        // Kept before filtering so the response can report how many rows were skipped.
        var loaded=raw.Count;
        if(mode is "readings"or"live"){
            // Unless invalid readings are requested, readings below the confidence threshold from
            // settings are dropped here.
            if(mode=="readings"&&!input.Invalid)raw=raw.Where(r=>PlateRules.ValidReading(r,PlateRules.Threshold(settings,true))).ToList();
            var activePlates=mode=="live"?(await Read("vehicles",null,ct)).Where(r=>PlateRules.Flag(r,"Aktif")).Select(r=>PlateRules.Normalize(PlateRules.Text(r,"Plaka"))).ToHashSet():[];
            // limited is true when exactly 2000 rows came back, meaning the cap may have cut off
            // older readings. registered compares normalized plates against active vehicles only.
            return new{items=raw.Select(r=>{var x=Public(mode,r);x["hasImage"]=r["HasImage"];x["valid"]=PlateRules.ValidReading(r,PlateRules.Threshold(settings,true));x["registered"]=activePlates.Contains(PlateRules.Normalize(PlateRules.Text(r,"Plaka")));return x;}),loaded,skipped=loaded-raw.Count,limited=mode=="readings"&&loaded==2000,refreshMs=mode=="live"?100:0};
        }
        // The remaining modes enrich every reading with its active vehicle match, found by
        // normalized plate, and its camera, found by case-insensitive IP.
        var vehicles=(await Read("vehicles",null,ct)).Where(r=>PlateRules.Flag(r,"Aktif")).ToList();var cameras=await Read("cameras",null,ct);
        // OkumaTarihi falls back to KayitTarihi so later filters and statistics always have a
        // date.
        foreach(var row in raw){var match=vehicles.FirstOrDefault(v=>PlateRules.Normalize(PlateRules.Text(v,"Plaka"))==PlateRules.Normalize(PlateRules.Text(row,"Plaka")));var cam=cameras.FirstOrDefault(k=>string.Equals(PlateRules.Text(k,"KameraIp"),PlateRules.Text(row,"KameraIp"),StringComparison.OrdinalIgnoreCase));row["OkumaTarihi"]=row["OkumaTarihi"]??row["KayitTarihi"];row["KayitliArac"]=PlateRules.ValidVehicle(match,now);row["SahipAdi"]=match?.GetValueOrDefault("SahipAdi");row["KayitTipi"]=match?.GetValueOrDefault("KayitTipi");row["KameraAdi"]=cam?.GetValueOrDefault("KameraAdi");}
        // The barrier count covers the whole period and is taken before the camera, plate and
        // registered filters are applied in memory. The statistics therefore combine filtered rows
        // with an unfiltered count.
        var summary=await SqlRowReader.Read(c,null,"SELECT COUNT(*) Adet FROM dbo.PlakaGecisLog l WHERE l.IslemTipi=N'Bariyer Açıldı' AND l.IslemTarihi>=@from AND l.IslemTarihi<@to AND EXISTS(SELECT 1 FROM dbo.PlakaOkumalar o WHERE o.Id=l.PlakaOkumaId AND COALESCE(o.OkumaTarihi,o.KayitTarihi)>=@from AND COALESCE(o.OkumaTarihi,o.KayitTarihi)<@to)",this.t,ct,("@from",from),("@to",to));raw=raw.Where(r=>(string.IsNullOrWhiteSpace(input.CameraIp)||string.Equals(input.CameraIp,PlateRules.Text(r,"KameraIp"),StringComparison.OrdinalIgnoreCase))&&PlateRules.Normalize(PlateRules.Text(r,"Plaka")).Contains(PlateRules.Normalize(input.Plate),StringComparison.Ordinal)&&(!input.Registered||PlateRules.Flag(r,"KayitliArac"))).ToList();return new{items=raw.Select(r=>Public(mode,r)),stats=PlateRules.Statistics(raw,Convert.ToInt32(summary[0]["Adet"]))};
    }
    /// <summary>
    /// Mode, action and the flags on input select one of the settings, delete, deactivate or save
    /// paths. authorize is awaited inside the transaction before each protected step.
    /// prepareDirectory is called only from the settings path.
    /// </summary>
    internal async Task<int> Write(string mode,string action,PlateCommand input,int user,string name,DateTime now,string imageDirectory,Func<SqlTransaction,string,string,Task> authorize,CancellationToken ct,Action<string> prepareDirectory=null){
        if(mode is "reports" or "statistics")throw new ArgumentException("Rapor kayıt işlemi desteklemez.");
        // An approval needs an existing live reading, and only the live mode may approve.
        if((mode=="live"&&input.Id==0)||(input.Approve&&mode!="live"))throw new ArgumentException("Canlı okuma onayı mevcut kamera okuması üzerinden yürütülür.");
        // Everything from here to the commit runs in one serializable transaction. Disposing it in
        // the finally block without a commit rolls it back.
        var tx=c.BeginTransaction(IsolationLevel.Serializable);
        try{await authorize(tx,mode,"Oku");
            // A matched vehicle must still exist and carry the same version the client saw,
            // otherwise the write fails with 409.
            if(input.MatchedVehicleId is>0){if(mode is not("manual"or"readings"or"live"))throw new ArgumentException("Geçersiz araç eşleşmesi.");await authorize(tx,"vehicles","Oku");var v=(await Read("vehicles",tx,ct,input.MatchedVehicleId)).SingleOrDefault()??throw new CardRuleException("Eşleşen araç kaydı değişti. Eşleşmeyi yenileyin.",409);CheckVersion("vehicles",v,input.MatchedVehicleVersion);}
            // The settings token covers the whole list of rows, so any change to any setting makes
            // it stale. Type and range checks run only on values that differ from the current
            // ones. LogSuresi must be 1–3650 and other integers 0–100.
            if(mode=="settings"){await authorize(tx,mode,"Duzenle");var rows=await Read(mode,tx,ct);CheckVersion(mode,rows,input.Version);var current=await Settings(imageDirectory,tx,ct,true);var old=current["ResimKayitKlasoru"];foreach(var(key,value)in input.Settings??[]){var f=PlateRules.SettingFields.SingleOrDefault(x=>x.Field==key)??throw new ArgumentException("Geçersiz plaka ayarı.");if(value!=current[key]){if(f.Type=="checkbox"&&value is not("0"or"1"))throw new ArgumentException(f.Title+" değerini kontrol edin.");if(f.Type=="integer"&&(!int.TryParse(value,out var number)||number<(key=="LogSuresi"?1:0)||number>(key=="LogSuresi"?3650:100)))throw new ArgumentException(f.Title+" aralığını kontrol edin.");}current[key]=value;}
            // The confidence value is compared with the raw stored text, parsed with the invariant
            // culture and rounded half away from zero, so "72.5" is stored as "73".
            if(input.Settings?.TryGetValue("MinimumGuvenOrani",out var confidence)==true){var saved=PlateRules.Text(rows.FirstOrDefault(r=>PlateRules.Text(r,"AyarAdi")=="MinimumGuvenOrani")??new(),"AyarDegeri");if(confidence!=saved){if(!decimal.TryParse(confidence,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var decimalValue)||decimalValue<0||decimalValue>100)throw new ArgumentException("Minimum güven oranı 0–100 arasında olmalıdır.");current["MinimumGuvenOrani"]=Math.Round(decimalValue,0,MidpointRounding.AwayFromZero).ToString("0",System.Globalization.CultureInfo.InvariantCulture);}}
            // The image folder is prepared when it changes or has never been stored. Only missing
            // or changed keys are written, and inserting a missing key also needs "Ekle" rights.
            // The path returns 0 because no single row id applies.
            PlateRules.ValidateSettings(current);if(current["ResimKayitKlasoru"]!=old||!rows.Any(r=>PlateRules.Text(r,"AyarAdi")=="ResimKayitKlasoru"))prepareDirectory?.Invoke(current["ResimKayitKlasoru"]);foreach(var(key,value)in current){var old2=rows.FirstOrDefault(r=>PlateRules.Text(r,"AyarAdi")==key);if(old2==null||PlateRules.Text(old2,"AyarDegeri")!=value){if(old2==null)await authorize(tx,mode,"Ekle");var m=new Dictionary<string,object>{["AyarAdi"]=key,["AyarDegeri"]=value,["Aciklama"]=PlateRules.SettingFields.Single(f=>f.Field==key).Title};m[old2==null?"KayitTarihi":"GuncellemeTarihi"]=now;await Persist(mode,old2==null?0:Convert.ToInt32(old2["Id"]),m,tx,ct);}}await Audit(tx,mode,0,user,name,false,false,"Sistem ayarları",ct);await tx.CommitAsync(ct);return 0;}
            // The version is checked before the action's right is demanded. A stale client is
            // rejected with 409 whatever its rights.
            var existing=input.Id>0?(await Read(mode,tx,ct,input.Id)).SingleOrDefault():null;if(input.Id>0){if(existing==null)throw new CardRuleException("Kayıt bulunamadı. Listeyi yenileyin.",409);CheckVersion(mode,existing,input.Version);}await authorize(tx,mode,action=="delete"?"Cikar":input.Id>0?"Duzenle":"Ekle");
            // Details are captured before deletion for the audit entry. Readings lose their
            // KameraId reference before a camera is deleted, and a reading's passage log rows are
            // removed before the reading itself.
            if(action=="delete"){if(existing==null)throw new ArgumentException("Silinecek kaydı seçin.");var details=ErpBusinessLog.Fields(("Kod",existing["Id"]),("Ad",mode=="cameras"?PlateRules.Text(existing,"KameraAdi"):PlateRules.Text(existing,"Plaka")),("Sahip",mode=="vehicles"?PlateRules.Text(existing,"SahipAdi"):null),("Tarih",PlateRules.Date(existing,"OkumaTarihi")),("Açıklama",mode=="cameras"?PlateRules.Text(existing,"Aciklama"):PlateRules.UserNotes(PlateRules.Text(existing,"Notlar"))));if(mode=="cameras")await Execute(tx,"UPDATE dbo.PlakaOkumalar SET KameraId=NULL WHERE KameraId=@id",ct,("@id",input.Id));if(mode is "readings" or "manual" or "live")await Execute(tx,"DELETE dbo.PlakaGecisLog WHERE PlakaOkumaId=@id",ct,("@id",input.Id));await Execute(tx,"DELETE dbo.["+PlateRules.Mode(mode).Table+"] WHERE Id=@id",ct,("@id",input.Id));await Audit(tx,mode,input.Id,user,name,false,true,details,ct);await tx.CommitAsync(ct);return input.Id;}
            Dictionary<string,object> values;
            // Every field of the mode is filled: a submitted change first, then the stored value,
            // then the field default. A blank camera password keeps the stored one, since Public
            // never returns it.
            if(action=="deactivate"){if(mode!="cameras"||existing==null)throw new ArgumentException("Geçersiz pasif yapma işlemi.");values=new Dictionary<string,object>{["Aktif"]=false};}else{var changes=PlateRules.Values(mode,input.Values??[]);values=PlateRules.Fields(mode).ToDictionary(f=>f.Field,f=>changes.TryGetValue(f.Field,out var v)?v:existing!=null&&existing.ContainsKey(f.Field)?existing[f.Field]:f.Default);if(mode=="vehicles"&&existing==null&&values["AracYil"]==null)values["AracYil"]=now.Year;if(mode=="cameras"&&existing!=null&&string.IsNullOrEmpty(Convert.ToString(values["Sifre"])))values["Sifre"]=existing["Sifre"];
                // A duplicate plate or camera IP is rejected only on insert; editing an existing
                // record may take a value another row already has. Camera URLs are rebuilt from IP
                // and ports. An IPv6 address such as fe80::1 becomes [fe80::1], and a port of 0 or
                // less becomes 80 or 554.
                PlateRules.Validate(mode,values,existing);if(mode is "vehicles" or "cameras"){var rows=await Read(mode,tx,ct);var duplicate=rows.FirstOrDefault(r=>Convert.ToInt32(r["Id"])!=input.Id&&(mode=="vehicles"?PlateRules.Normalize(PlateRules.Text(r,"Plaka"))==PlateRules.Normalize(PlateRules.Text(values,"Plaka")):PlateRules.Text(r,"KameraIp")==PlateRules.Text(values,"KameraIp")));if(input.Id==0&&duplicate!=null)throw new CardRuleException("Bu "+(mode=="vehicles"?"plaka":"kamera IP")+" zaten kayıtlı. Mevcut kaydı açıp üzerine yazmayı onaylayın.",409);}if(mode=="cameras"){var ip=PlateRules.Text(values,"KameraIp");var host=System.Net.IPAddress.Parse(ip).AddressFamily==AddressFamily.InterNetworkV6?$"[{ip}]":ip;var cp=PlateRules.Number(values,"KameraPort")<=0?80:values["KameraPort"];var rp=PlateRules.Number(values,"RTSPPort")<=0?554:values["RTSPPort"];values["EventStreamUrl"]=$"http://{host}:{cp}/ISAPI/Event/notification/alertStream";values["SnapshotUrl"]=$"http://{host}:{cp}/ISAPI/Streaming/channels/101/picture";values["RTSPUrl"]=$"rtsp://{Uri.EscapeDataString(PlateRules.Text(values,"KullaniciAdi"))}:{Uri.EscapeDataString(PlateRules.Text(values,"Sifre"))}@{host}:{rp}/Streaming/Channels/101";}
                // A new manual reading needs an active camera if one is named, and it copies that
                // camera's IP. For an existing reading, date and camera must stay unchanged and
                // are removed from the update, so the stored values stay; its image can't be
                // replaced.
                if(mode is "manual"or"readings"or"live"){if(existing==null){var cameraId=Convert.ToInt32(values.GetValueOrDefault("KameraId")??0);var camera=cameraId>0?(await Read("cameras",tx,ct,cameraId)).SingleOrDefault():null;if(cameraId>0&&(camera==null||!PlateRules.Flag(camera,"Aktif")))throw new CardRuleException("Aktif kamera bulunamadı.",409);values["KameraId"]=cameraId==0?null:cameraId;values["KameraIp"]=camera==null?"":camera["KameraIp"];values["OkumaTarihi"]??=now;values["IslemDurumu"]=true;values["EventData"]="Manuel";}else{foreach(var f in new[]{"OkumaTarihi","KameraId"}){if(changes.ContainsKey(f)&&!Equals(changes[f],existing.GetValueOrDefault(f)))throw new ArgumentException("Onay akışında okuma tarihi ve kamera bilgisi korunur.");values.Remove(f);}if(input.Image!=null)throw new ArgumentException("Bu onay akışı kayıtlı okumanın görselini değiştirmeyi desteklemiyor.");if(mode=="live"&&input.Approve)values["IslemDurumu"]=true;}
                    // The user's new notes come first, followed by the stored image-reference
                    // segments, joined with " | " and limited by PlateRules.Ascii to 4000.
                    if(existing!=null&&changes.ContainsKey("Notlar")){var all=PlateRules.Text(existing,"Notlar").Split('|').Select(s=>s.Trim()).Where(s=>new[]{"Arac gorseli:","Araç görseli:","Tam gorseli:","Tam görseli:"}.Any(p=>s.StartsWith(p,StringComparison.OrdinalIgnoreCase))).ToList();values["Notlar"]=PlateRules.Ascii(string.Join(" | ",new[]{PlateRules.UserNotes(PlateRules.Text(values,"Notlar"))}.Concat(all).Where(s=>s.Length>0)),4000);}
                    // The image must be valid base64 of at most 10,485,760 bytes. The bytes are
                    // stored only after ErpRasterImage.Open returns.
                    if(input.Image!=null){byte[] b;try{b=Convert.FromBase64String(input.Image);}catch(FormatException){throw new ArgumentException("Resim verisi geçersiz.");}if(b.Length>10*1024*1024)throw new ArgumentException("Resim en fazla 10 MB olabilir.");using var img=ErpRasterImage.Open(b);values["ResimBinary"]=b;}}}
            values[input.Id>0?"GuncellemeTarihi":"KayitTarihi"]=now;
            if(input.Id==0)values["SirketKodu"]=co;
            var id=await Persist(mode,input.Id,values,tx,ct);
            // A passage entry is written for a new reading, or for a live approval of a reading
            // not already marked processed, so approving twice logs once. Registering a vehicle
            // updates the active match by normalized plate or inserts one, fills unsent fields
            // from the match, and forces Aktif to true.
            if(mode is "manual"or"readings"or"live"){if(input.Id==0||(mode=="live"&&input.Approve&&existing?.GetValueOrDefault("IslemDurumu") is not true))await Passage(tx,id,"Plaka Onay Kaydi",PlateRules.Text(values,"Plaka"),now,user,ct);if(input.RegisterVehicle){var v=PlateRules.Values("vehicles",input.Vehicle??[]);v["Plaka"]=values["Plaka"];PlateRules.Validate("vehicles",v,null);var match=(await Read("vehicles",tx,ct)).FirstOrDefault(r=>PlateRules.Normalize(PlateRules.Text(r,"Plaka"))==PlateRules.Normalize(PlateRules.Text(values,"Plaka")));await authorize(tx,"vehicles",match==null?"Ekle":"Duzenle");if(match!=null)CheckVersion("vehicles",match,input.VehicleVersion);foreach(var f in PlateRules.Fields("vehicles"))if(!v.ContainsKey(f.Field))v[f.Field]=match?.GetValueOrDefault(f.Field);v["Aktif"]=true;v["OtomatikBariyerAc"]=input.OpenBarrier;v[match==null?"KayitTarihi":"GuncellemeTarihi"]=now;if(match==null)v["SirketKodu"]=co;var vid=await Persist("vehicles",match==null?0:Convert.ToInt32(match["Id"]),v,tx,ct);await Audit(tx,"vehicles",vid,user,name,match==null,false,"Onay ekranından kayıtlı araç",ct);}}
            // The audit names the camera or the plate, and the returned id is the persisted row's.
            await Audit(tx,mode,id,user,name,input.Id==0,false,mode=="cameras"?PlateRules.Text(values,"KameraAdi"):PlateRules.Text(values,"Plaka"),ct);await tx.CommitAsync(ct);return id;}
        finally{tx?.Dispose();}
    }
    /// <summary>
    /// The table schema is read and checked against the values first, with id 0 marking an insert.
    /// The writer then inserts or updates by Id and returns the row id.
    /// </summary>
    internal async Task<int> Persist(string mode,int id,Dictionary<string,object> values,SqlTransaction tx,CancellationToken ct)
    {
        var table=PlateRules.Mode(mode).Table;SqlRecordSchema.Validate(await SqlRecordSchema.Read(c,tx,table,t,ct),values,id==0);
        return await SqlRecordWriter.Write(c,tx,table,"Id",id,values,t,ct);
    }
    /// <summary>
    /// A null token is compared as empty and always fails. The comparison takes the same time
    /// wherever the bytes differ.
    /// </summary>
    internal void CheckVersion(string mode,object row,string version){if(!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Version(mode,row)),Encoding.UTF8.GetBytes(version??""))) throw new CardRuleException("Kayıt veya kullanıcı/şirket oturumu değişti. Yeniden açın.",409);}   
    /// <summary>
    /// The numeric category is 1 for vehicles, 2 for cameras, 3 for settings and 4 for every
    /// reading mode.
    /// </summary>
    internal Task Audit(SqlTransaction tx,string mode,int id,int user,string name,bool add,bool delete,string details,CancellationToken ct)=>ErpBusinessLog.Write(c,tx,t,co,user,name,50,mode=="vehicles"?1:mode=="cameras"?2:mode=="settings"?3:4,id,PlateRules.Mode(mode).Title,add,ct,delete,null,details,auditDatabase);
    /// <summary>
    /// Type and description pass through PlateRules.Ascii with limits of 50 and 500. The
    /// description gets " · Web App" appended first.
    /// </summary>
    internal Task Passage(SqlTransaction tx,int id,string type,string description,DateTime now,int user,CancellationToken ct)=>Execute(tx,"INSERT dbo.PlakaGecisLog(PlakaOkumaId,IslemTipi,IslemTarihi,KullaniciId,Aciklama) VALUES(@id,@type,@date,@user,@text)",ct,("@id",id),("@type",PlateRules.Ascii(type,50)),("@date",now),("@user",user),("@text",PlateRules.Ascii(description+" · Web App",500)));
    /// <summary>
    /// Null values are sent as DBNull.Value, and every command uses the same timeout as the reads.
    /// </summary>
    internal async Task Execute(SqlTransaction tx,string sql,CancellationToken ct,params(string Name,object Value)[] parameters){using var q=new SqlCommand(sql,c,tx){CommandTimeout=t};foreach(var(n,v)in parameters)q.Parameters.AddWithValue(n,v??DBNull.Value);await q.ExecuteNonQueryAsync(ct);} 
}
