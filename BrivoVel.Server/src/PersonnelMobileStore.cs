/*
 * Copies personnel data in both directions between the company's local SQL Server tables and a
 * remote mobile service, one snapshot row per call, keyed by an integer mode that selects the
 * table and key column through PersonnelMobileRules. Import turns a remote view model into column
 * values, matches an existing local row by a natural or remote key, and writes it. Export builds a
 * request from a local row, sends it, and stores any returned remote id locally. Both run in one
 * serializable transaction that first compares a fingerprint of local data with
 * snapshot.LocalVersion and refreshes it after commit, so consecutive calls must share the same
 * snapshot object. The connection, company code, timeout and acting user are fixed per instance
 * and shared by every query and write.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.PersonnelMobile;
namespace BrivoVel.Server;
internal sealed class PersonnelMobileStore
{
    private SqlConnection db;
    private string company;
    private int timeout;
    private int user;
    private string userName;
    public PersonnelMobileStore(SqlConnection connection,string company,int timeout,int user,string name)
    { db=connection;this.company=company;this.timeout=timeout;this.user=user;userName=name; }
    private Task<List<Dictionary<string,object?>>> Read(string sql,SqlTransaction? tx,CancellationToken ct,params (string,object?)[] args)=>
        SqlRowReader.Read(db,tx,sql,timeout,ct,[.. args.Concat([("@company",company)])]);
    internal async Task<List<Dictionary<string,object?>>> Local(int mode,SqlTransaction? tx,CancellationToken ct,bool activeOnly=false)
    {
        var t=PersonnelMobileRules.Table(mode);
        // Lock hints are added only inside a transaction, so reads made during Import or Export
        // hold update and range locks until commit, and no other session can change those rows
        // between the version check and the write.
        var hints=tx is null?"":"WITH(UPDLOCK,HOLDLOCK)";
        // Document modes filter by company through the joined Personel row and drop rows whose
        // BelgeTuruYazi is 'İş Yeri'; a NULL type counts as empty and is kept.
        if(mode is 8 or 9)return await Read($"SELECT d.*,p.Kodu PersonelKodu,CONCAT(p.Adi,N' ',p.Soyad) PersonelAdi FROM dbo.PersonelDokumanBelge d {hints} INNER JOIN dbo.Personel p ON p.PersonelId=d.PersonelId WHERE p.SirketKodu=@company AND ISNULL(d.BelgeTuruYazi,N'')<>N'İş Yeri' ORDER BY d.Id",tx,ct);
        // `mode is 1 or 3` binds before `&&`, so the Aktif filter applies only when activeOnly is
        // set and the mode is 1 or 3.
        return await Read($"SELECT * FROM dbo.[{t}] {hints} WHERE SirketKodu=@company{(activeOnly&&mode is 1 or 3?" AND Aktif=1":"")} ORDER BY [{PersonnelMobileRules.Key(mode)}]",tx,ct);
    }
    internal async Task<string> Version(int mode,SqlTransaction? tx,CancellationToken ct)
    {
        // The fingerprint also covers people, shifts and locations, because imports and exports
        // resolve references through those tables; a change to any of them invalidates the
        // snapshot.
        var rows=await Local(mode,tx,ct);var people=await Local(0,tx,ct);var shifts=await Local(10,tx,ct);var locations=await Local(2,tx,ct);
        return CardRecordValues.Version(new Dictionary<string,object?>{["rows"]=PersonnelWorkspaceStore.ChildrenVersion(rows),["people"]=PersonnelWorkspaceStore.ChildrenVersion(people),["shifts"]=PersonnelWorkspaceStore.ChildrenVersion(shifts),["locations"]=PersonnelWorkspaceStore.ChildrenVersion(locations)});
    }
    /// <summary>
    /// Loads the target table's schema so that audit columns are filled only when the table has
    /// them; creation columns are added only when id is 0, which also tells Validate that this is
    /// an insert.
    /// </summary>
    private async Task<int> Write(int mode,int id,Dictionary<string,object?> values,SqlTransaction? tx,CancellationToken ct)
    {
        var table=PersonnelMobileRules.Table(mode);var schema=await SqlRecordSchema.Read(db,tx,table,timeout,ct);
        // Document rows carry no company value here; they belong to the company through their
        // PersonelId.
        if(mode is not 8 and not 9)values["SirketKodu"]=company;
        foreach(var(f,v) in new[]{("GuncelleyenKullaniciId",(object?)user),("GuncellemeTarihi",DateTime.Now),("DuzeltenKullaniciId",user),("DuzeltenKullaniciAdiSoyadi",userName+" · Web App")})
            if(schema.Any(r=>Equals(r["name"],f)))values[f]=v;
        if(id==0)foreach(var(f,v) in new[]{("OlusturanKullaniciId",(object?)user),("OlusturmaTarihi",DateTime.Now),("EkleyenKullaniciId",user),("EkleyenKullaniciAdiSoyadi",userName+" · Web App")})
            if(schema.Any(r=>Equals(r["name"],f)))values[f]=v;
        SqlRecordSchema.Validate(schema,values,id==0);
        // Shift uses the returned value as the new row's id.
        return await SqlRecordWriter.Write(db,tx,table,PersonnelMobileRules.Key(mode),id,values,timeout,ct);
    }
    /// <summary>
    /// Returns the first match in key order, so with duplicate values the lowest key wins. The
    /// column name is placed into the SQL text, so callers pass only fixed column names; the value
    /// goes in as a parameter.
    /// </summary>
    private async Task<Dictionary<string,object?>?> Find(int mode,string field,object? value,SqlTransaction? tx,CancellationToken ct)
    {
        // Document modes are refused because this query filters on SirketKodu in the table itself.
        if(mode is 8 or 9)throw new InvalidOperationException();
        var table=PersonnelMobileRules.Table(mode);var key=PersonnelMobileRules.Key(mode);
        var rows=await Read($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{field}]=@value ORDER BY [{key}]",tx,ct,("@value",value));
        return rows.FirstOrDefault();
    }
    /// <summary>
    /// An explicit code wins; otherwise the remote person id is looked up in snapshot.People to get
    /// the code. The code is then matched to the local Personel row, and its PersonelId is returned
    /// or a 409 is raised.
    /// </summary>
    private async Task<int> Person(int? remoteId,PersonnelMobileSnapshot snapshot,SqlTransaction tx,CancellationToken ct,string? code=null)
    {
        code??=snapshot.People.FirstOrDefault(p=>p.Id==remoteId)?.Kodu;
        if(string.IsNullOrWhiteSpace(code))throw new CardRuleException("Mobil kaydın personel kodu bulunamadı.",409);
        var local=await Find(0,"Kodu",code,tx,ct);
        var personId=local?.GetValueOrDefault("PersonelId")??throw new CardRuleException(code+" personeli şirkette bulunamadı. Önce personelleri aktarın.",409);
        return Convert.ToInt32(personId);
    }
    /// <summary>
    /// Returns null when there is no positive remote id, when the id is not in snapshot.Shifts, or
    /// when the description is blank. Otherwise it matches a local shift by trimmed description and
    /// creates it inside the caller's transaction if it is missing.
    /// </summary>
    private async Task<int?> Shift(int? remoteId,PersonnelMobileSnapshot snapshot,SqlTransaction tx,CancellationToken ct)
    {
        if(remoteId is null or <=0)return null;
        var remote=snapshot.Shifts.FirstOrDefault(s=>s.Id==remoteId);
        if(remote is null||string.IsNullOrWhiteSpace(remote.Aciklama))return null;
        var local=await Find(10,"Aciklama",remote.Aciklama.Trim(),tx,ct);
        return local is not null?Convert.ToInt32(local["Id"]):await Write(10,0,new Dictionary<string,object?>{["Aciklama"]=remote.Aciklama.Trim(),["BaslangicSaat"]=remote.BaslangicSaat,["BitisSaat"]=remote.BitisSaat},tx,ct);
    }
    /// <summary>
    /// If anything throws before commit, disposing the transaction at the end of the using scope
    /// rolls back every write made here.
    /// </summary>
    internal async Task<object?> Import(PersonnelMobileSnapshot snapshot,int index,CancellationToken ct)
    {
        using var tx=db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // A mismatch means local data changed since the snapshot was taken, so the import is
        // refused with 409 and the client has to reload.
        var current=await Version(snapshot.Mode,tx,ct);if(current!=snapshot.LocalVersion)throw new CardRuleException("Yerel personel verileri değişti. Mobil listesini yenileyin.",409);
        var(id,incoming,skip)=await Incoming(snapshot,snapshot.Rows[index]!,tx,ct);
        if(skip is not null){await tx.RollbackAsync(ct);return new{Index=index,Changed=false,Skipped=true,Reason=skip};}
        var saved=await Write(snapshot.Mode,id,incoming,tx,ct);
        await ErpBusinessLog.Write(db,tx,timeout,company,user,userName,18,0,saved,"Personel mobil · "+PersonnelMobileRules.Modes[snapshot.Mode],id==0,ct);
        // The version is recomputed after the write and log, so the refreshed snapshot passes the
        // check on the next row's import.
        var version=await Version(snapshot.Mode,tx,ct);await tx.CommitAsync(ct);
        snapshot.LocalVersion=version;return new{Index=index,Changed=true,Id=saved};
    }
    /// <summary>
    /// Dispatches on the runtime type of the remote row. Each branch returns the local key of the
    /// matching row, or 0 to insert, plus the column values. The key is read with the key column of
    /// the snapshot's mode.
    /// </summary>
    private async Task<(int id,Dictionary<string,object?>values,string? skip)> Incoming(PersonnelMobileSnapshot snapshot,object remote,SqlTransaction tx,CancellationToken ct)
    {
        var mode=snapshot.Mode;var values=new Dictionary<string,object?>();
        if(remote is PersonelViewModel p)
        {
            if(string.IsNullOrWhiteSpace(p.Kodu))throw new CardRuleException("Personel kodu boş.",400);
            // Splits the name at the first space: "Ali Veli Kaya" gives Adi "Ali" and Soyad "Veli
            // Kaya". A blank name gives no parts, so Adi keeps the raw value and Soyad is empty.
            var old=await Find(0,"Kodu",p.Kodu,tx,ct);var parts=(p.Adi??"").Split(' ',2,StringSplitOptions.RemoveEmptyEntries);
            values=new(){["Kodu"]=p.Kodu,["TckNo"]=p.TckNo,["Adi"]=parts.ElementAtOrDefault(0)??p.Adi,["Soyad"]=parts.ElementAtOrDefault(1)??"",["Cinsiyet"]=p.Cinsiyet,["DogumTarihi"]=p.DogumTarihi,["IseBaslangicTarihi"]=p.IseBaslangicTarihi,["SigortaBaslangicTarihi"]=p.SigortaBaslangicTarihi,["AyrilmaTarihi"]=p.AyrilmaTarihi,["IstenAyrildi"]=p.Ayrildi,["Maasi"]=p.Maasi,["CepTelNo"]=p.CepTelNo,["Aktif"]=p.Aktif,["DepartmanKodu"]=p.DepartmanKodu,["MobilAdminKullanici"]=p.MobilAdminKullanici,["VardiyaId"]=await Shift(p.VardiyaId,snapshot,tx,ct)};
            return(old is null?0:Convert.ToInt32(old[PersonnelMobileRules.Key(mode)]),values,null);
        }
        if(remote is KonumEtiketleriViewModel location)
        {
            // Locations are matched by the remote id stored in MerkezKonumId.
            var old=await Find(2,"MerkezKonumId",location.Id,tx,ct);
            // Empty coordinates are stored as NULL, and a non-positive remote id leaves
            // MerkezKonumId NULL.
            values=new(){["Latide"]=string.IsNullOrEmpty(location.KonumLat)?null:location.KonumLat,["Longutude"]=string.IsNullOrEmpty(location.KonumLan)?null:location.KonumLan,["Aktif"]=true,["MerkezKonumId"]=location.Id>0?location.Id:null,["GirisCikisTuru"]=location.GirisCikisTuru};
            // Adi is written only on insert, so a local name on an existing location is not
            // overwritten.
            if(old is null)values["Adi"]=location.YerGrubu??"";
            return(old is null?0:Convert.ToInt32(old[PersonnelMobileRules.Key(mode)]),values,null);
        }
        if(remote is PersonelVardiyaViewModel shift)
        {
            if(string.IsNullOrWhiteSpace(shift.Aciklama))throw new CardRuleException("Vardiya açıklaması boş.",400);
            var old=await Find(10,"Aciklama",shift.Aciklama.Trim(),tx,ct);
            values=new(){["Aciklama"]=shift.Aciklama.Trim(),["BaslangicSaat"]=shift.BaslangicSaat,["BitisSaat"]=shift.BitisSaat};
            return(old is null?0:Convert.ToInt32(old[PersonnelMobileRules.Key(mode)]),values,null);
        }
        if(remote is PersonelGirisCikisKayitlariViewModel attendance)
        {
            var personId=await Person(attendance.PersonelId,snapshot,tx,ct,attendance.PersonelKodu);
            var locationRow=attendance.KonumEtiketId>0?await Find(2,"MerkezKonumId",attendance.KonumEtiketId,tx,ct):null;
            var old=attendance.Id>0?await Find(4,"MerkezId",attendance.Id,tx,ct):null;
            // GirisCikisTuru 1 fills only the entry fields and 2 only the exit fields; for
            // example, an entry at 08:30 gives GirisSaati "08:30:00" and CikisSaati null. Any
            // other value leaves all four null. KonumId stays null when no local location matches.
            values=new(){["PersonelId"]=personId,["KonumId"]=locationRow?.GetValueOrDefault("Id"),["Tarih"]=attendance.Tarih?.Date,["GirisSaati"]=attendance.GirisCikisTuru==1?attendance.Tarih?.ToString("HH:mm:ss"):null,["CikisSaati"]=attendance.GirisCikisTuru==2?attendance.Tarih?.ToString("HH:mm:ss"):null,["GirisSaatiDt"]=attendance.GirisCikisTuru==1?attendance.Tarih:null,["CikisSaatiDt"]=attendance.GirisCikisTuru==2?attendance.Tarih:null,["DeviceData"]=attendance.DeviceData};
            // MerkezId and PuantajAktarildi are set only on insert, so an existing row keeps its
            // flag.
            if(old is null){values["MerkezId"]=attendance.Id>0?attendance.Id:null;values["PuantajAktarildi"]=false;}
            return(old is null?0:Convert.ToInt32(old[PersonnelMobileRules.Key(mode)]),values,null);
        }
        if(remote is PersonelIzinTalepleriViewModel leave)
        {
            var old=await Find(5,"MerkezId",leave.Id,tx,ct);
            // YillikIzin is true when the leave type contains "yıllık" after invariant
            // lowercasing. Raporlu is always false and OnayTarihi is always null on import.
            values=new(){["MerkezId"]=leave.Id,["PersonelId"]=await Person(leave.PersonelId,snapshot,tx,ct),["Gun"]=leave.ToplamGun.HasValue?Convert.ToInt32(leave.ToplamGun.Value):null,["BaslangicTarihi"]=leave.IzınBaslangic,["BitisTarihi"]=leave.IzınBitis,["Raporlu"]=false,["YillikIzin"]=(leave.IzınTuru??"").ToLowerInvariant().Contains("yıllık"),["Aciklama"]=leave.Aciklama,["TalepTarihi"]=leave.TalepTarihi,["IslemTarihi"]=leave.IslemTarihi,["OnayTarihi"]=null,["IzınGerceklesti"]=leave.IzınGerceklesti,["IzinDurumu"]=leave.IzinDurumu,["IzınTuru"]=leave.IzınTuru,["OnayAciklama"]=leave.OnayAciklama,["Onaylayan"]=leave.IslemYapan};
            return(old is null?0:Convert.ToInt32(old[PersonnelMobileRules.Key(mode)]),values,null);
        }
        if(remote is PersonelTalepViewModel request)
        {
            var old=await Find(7,"MerkezId",request.Id,tx,ct);
            values=new(){["MerkezId"]=request.Id,["PersonelId"]=await Person(request.PersonelId,snapshot,tx,ct),["Tarih"]=request.Tarih,["Konu"]=request.Konu,["Detay"]=request.Detay,["Cevaplandi"]=request.Cevaplandi,["Cevaplayan"]=request.Cevaplayan,["CevaplamaZamani"]=request.CevaplamaZamani,["BeklemeSuresi"]=request.BeklemeSuresi,["CevapAciklama"]=request.CevapAciklama};
            return(old is null?0:Convert.ToInt32(old[PersonnelMobileRules.Key(mode)]),values,null);
        }
        if(remote is PersonelDokumanViewModel document)
        {
            var owner=await Person(document.PersonelId,snapshot,tx,ct);
            // Documents are matched by owner and file name, leaving out 'İş Yeri' rows just as
            // Local does for document modes.
            var rows=await Read("SELECT * FROM dbo.PersonelDokumanBelge WITH(UPDLOCK,HOLDLOCK) WHERE PersonelId=@owner AND DosyaAdi=@file AND ISNULL(BelgeTuruYazi,N'')<>N'İş Yeri' ORDER BY Id",tx,ct,("@owner",owner),("@file",document.DosyaAdi??""));
            var old=rows.FirstOrDefault();byte[]? content=null;
            // An empty payload stores NULL content; malformed base64 becomes a 400 rule error
            // instead of a FormatException.
            try{if(!string.IsNullOrEmpty(document.BelgeBase64))content=Convert.FromBase64String(document.BelgeBase64);}catch(FormatException){throw new CardRuleException("Mobil belge içeriği geçersiz.",400);}
            values=new(){["PersonelId"]=owner,["Aciklama"]=document.Aciklama??"",["BelgeTuru"]=document.BelgeTuru,["BelgeTuruYazi"]=document.BelgeTuruYazi??"",["Belge"]=content,["DosyaAdi"]=document.DosyaAdi??"",["DosyaTuru"]=document.DosyaTuru??"",["Uzanti"]=document.Uzanti??"",["YuklemeKonumu"]=document.YuklemeKonumu??""};
            return(old is null?0:Convert.ToInt32(old[PersonnelMobileRules.Key(mode)]),values,null);
        }
        throw new ArgumentException("Mobil aktarım verisi geçersiz.");
    }
    /// <summary>
    /// These readers map a missing or NULL column to 0, "", 0 or null. D also returns null for any
    /// value that is not a DateTime.
    /// </summary>
    private static int I(Dictionary<string,object?> r,string key)=>Convert.ToInt32(r.GetValueOrDefault(key)??0);
    private static string S(Dictionary<string,object?> r,string key)=>Convert.ToString(r.GetValueOrDefault(key))??"";
    private static decimal N(Dictionary<string,object?> r,string key)=>Convert.ToDecimal(r.GetValueOrDefault(key)??0);
    private static DateTime? D(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key) as DateTime?;
    internal static PersonelViewModel PersonView(Dictionary<string,object?> p,DateTime now)
    {
        // Adi joins first name and surname with a space, which the import split reverses. A
        // missing Aktif counts as active, a non-positive VardiyaId becomes null, and Admin stays
        // null unless the column holds a bool.
        var view=new PersonelViewModel{Id=I(p,"PersonelId"),Kodu=S(p,"Kodu"),TckNo=S(p,"TckNo"),Adi=S(p,"Adi")+" "+S(p,"Soyad"),Cinsiyet=S(p,"Cinsiyet"),DogumTarihi=D(p,"DogumTarihi"),IseBaslangicTarihi=D(p,"IseBaslangicTarihi"),SigortaBaslangicTarihi=D(p,"SigortaBaslangicTarihi"),AyrilmaTarihi=D(p,"AyrilmaTarihi"),Ayrildi=p.GetValueOrDefault("IstenAyrildi")is true,Maasi=N(p,"Maasi"),CepTelNo=S(p,"CepTelNo"),Aktif=p.GetValueOrDefault("Aktif")is not false,DepartmanKodu=S(p,"DepartmanKodu"),VardiyaId=I(p,"VardiyaId")>0?I(p,"VardiyaId"):null,MobilAdminKullanici=p.GetValueOrDefault("MobilAdminKullanici")is true,Admin=p.GetValueOrDefault("MobilAdminKullanici")as bool?};
        view.YillikIzinGunSayisi=PersonnelMobileRules.AnnualDays(D(p,"IseBaslangicTarihi"),D(p,"AyrilmaTarihi"),D(p,"DogumTarihi"),now);return view;
    }
    internal static object? Display(int mode,object? row)
    {
        // Values that are not row dictionaries pass through unchanged.
        if(row is not Dictionary<string,object?> r)return row;
        return mode switch
        {
            1=>PersonView(r,DateTime.Now),
            3=>new KonumEtiketleriViewModel{Id=I(r,"Id"),Kodu="",KonumLat=S(r,"Latide"),KonumLan=S(r,"Longutude"),GirisCikisTuru=I(r,"GirisCikisTuru"),GirisCikisTuruSozel=I(r,"GirisCikisTuru")switch{1=>"Giriş",2=>"Çıkış",3=>"Giriş/Çıkış",_=>""},YerGrubu=S(r,"Adi")},
            9=>r.Where(p=>new[]{"Id","PersonelId","PersonelKodu","PersonelAdi","Aciklama","BelgeTuru","BelgeTuruYazi","DosyaAdi","DosyaTuru","Uzanti","YuklemeKonumu"}.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value),
            _=>r.Where(p=>p.Value is not byte[]).ToDictionary(p=>p.Key,p=>p.Value)
        };
    }
    /// <summary>
    /// Uses an explicit transaction with finally-disposal because the local SinglePerson function
    /// reads through the same transaction. Once remoteStarted is set, a remote call may already
    /// have taken effect, so later failures are reported as skipped rows instead of being rethrown.
    /// </summary>
    internal async Task<object?> Export(PersonnelMobileSnapshot snapshot,int index,string tenant,CancellationToken ct)
    {
        var mode=snapshot.Mode;var row=(Dictionary<string,object?>)snapshot.Rows[index]!;
        var tx=db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var remoteStarted=false;
            try
            {
            // The same staleness check as Import, made before anything is sent.
            var current=await Version(mode,tx,ct);if(current!=snapshot.LocalVersion)throw new CardRuleException("Yerel personel verileri değişti. Mobil listesini yenileyin.",409);
            var id=I(row,PersonnelMobileRules.Key(mode));object payload;int?shiftToCache=null;string? shiftName=null;
            if(mode==1)
            {
                var view=PersonView(row,DateTime.Now);
                int?shiftId=null;
                // Translates the local shift id into a remote one: local id, then local
                // description, then a case-insensitive trimmed match in snapshot.Shifts.
                if(view.VardiyaId is>0)
                {
                    var local=await Find(10,"Id",view.VardiyaId,tx,ct);
                    if(local is not null&&!string.IsNullOrWhiteSpace(S(local,"Aciklama")))
                    {
                        var existing=snapshot.Shifts.FirstOrDefault(s=>string.Equals(s.Aciklama?.Trim(),S(local,"Aciklama").Trim(),StringComparison.OrdinalIgnoreCase));
                        if(existing is not null)shiftId=existing.Id;
                        else
                        {
                            // When no remote shift matches, the remote shift is created first,
                            // with its own log entry, and its id is kept in shiftToCache so the
                            // snapshot can learn it after commit.
                            await ErpBusinessLog.Write(db,tx,timeout,company,user,userName,18,0,id,"Personel mobil · personel vardiyası gönderimi",false,ct);
                            remoteStarted=true;
                            var response=await snapshot.Remote.Send(PersonnelMobileRules.PostPath(11),new CreateOrUpdatePersonelVardiyaRequest{Id=0,Aciklama=S(local,"Aciklama").Trim(),BaslangicSaat=S(local,"BaslangicSaat"),BitisSaat=S(local,"BitisSaat"),Tcvkno=tenant},ct);
                            shiftId=PersonnelMobileConnection.Id(response);
                            shiftToCache=shiftId;
                            shiftName=S(local,"Aciklama").Trim();
                        }
                    }
                }
                payload=new CreateOrUpdatePersonelRequest{Kodu=view.Kodu,TckNo=view.TckNo,SirketKodu=company,DepartmanKodu=view.DepartmanKodu,Adi=view.Adi,Cinsiyet=view.Cinsiyet,DogumTarihi=view.DogumTarihi,IseBaslangicTarihi=view.IseBaslangicTarihi,SigortaBaslangicTarihi=view.SigortaBaslangicTarihi,AyrilmaTarihi=view.AyrilmaTarihi,Ayrildi=view.Ayrildi,Maasi=view.Maasi,CepTelNo=view.CepTelNo,Aktif=view.Aktif,Admin=view.MobilAdminKullanici,VardiyaId=shiftId,YillikIzinGunSayisi=view.YillikIzinGunSayisi};
            }
            else if(mode==3)
            {
                // The payload carries the remote id from MerkezKonumId, not the local Id; it is 0
                // when the location was never sent.
                var location=(KonumEtiketleriViewModel)Display(3,row)!;location.Id=I(row,"MerkezKonumId");payload=location;
            }
            else if(mode==11)
            {
                var description=S(row,"Aciklama").Trim();if(description.Length==0)throw new CardRuleException("Vardiya açıklaması boş.",400);
                var remote=snapshot.Shifts.FirstOrDefault(s=>string.Equals(s.Aciklama?.Trim(),description,StringComparison.OrdinalIgnoreCase));
                // Reuses the remote shift with the same description if one exists, otherwise 0
                // so a new one is created.
                payload=new CreateOrUpdatePersonelVardiyaRequest{Id=remote?.Id??0,Aciklama=description,BaslangicSaat=S(row,"BaslangicSaat"),BitisSaat=S(row,"BitisSaat"),Tcvkno=tenant};
                // Kept so the snapshot's shift list can be updated after a successful send.
                shiftName=description;
            }
            else if(mode==6)
            {
                var person=await SinglePerson(I(row,"PersonelId"));
                var from=D(row,"BaslangicTarihi")??throw new CardRuleException("İzin başlangıç tarihi eksik.",400);
                var to=D(row,"BitisTarihi")??throw new CardRuleException("İzin bitiş tarihi eksik.",400);
                // When no remote id is stored locally, an existing remote leave for the same
                // person with the same start and end dates is reused.
                var remote=snapshot.RemoteRows.OfType<PersonelIzinTalepleriViewModel>().FirstOrDefault(r=>r.PersonelId==person.Id&&r.IzınBaslangic.Date==from.Date&&r.IzınBitis.Date==to.Date);
                payload=new CreateOrUpdatePersonelIzinTalebiRequest
                {
                    Id=I(row,"MerkezId")>0?I(row,"MerkezId"):remote?.Id??0,
                    PersonelId=person.Id,
                    IzinBaslangic=from,
                    IzinBitis=to,
                    TalepTarihi=D(row,"TalepTarihi")??DateTime.Now,
                    ToplamGun=N(row,"Gun")>0?N(row,"Gun"):Math.Max(0,(int)((to.Date-from.Date).TotalDays)+1),
                    IzinTuru=S(row,"IzınTuru").Trim(),
                    IzinDurumu=S(row,"IzinDurumu").Trim(),
                    Aciklama=S(row,"Aciklama").Trim(),
                    RaporluIzin=row.GetValueOrDefault("Raporlu")is true,
                    YillikIzin=row.GetValueOrDefault("YillikIzin")is true
                };
            }
            else if(mode==9)
            {
                var person=await SinglePerson(I(row,"PersonelId"));
                var remote=snapshot.RemoteRows.OfType<PersonelDokumanViewModel>().FirstOrDefault(d=>d.PersonelId==person.Id&&(d.DosyaAdi??"")==S(row,"DosyaAdi"));
                // The stored binary is sent as base64, or as an empty string when there is none.
                payload=new CreateOrUpdatePersonelDokumaniRequest{Id=remote?.Id??0,Aciklama=S(row,"Aciklama"),BelgeTuru=I(row,"BelgeTuru"),BelgeBase64=row.GetValueOrDefault("Belge")is byte[] b?Convert.ToBase64String(b):"",DosyaAdi=S(row,"DosyaAdi"),DosyaTuru=S(row,"DosyaTuru"),Uzanti=S(row,"Uzanti"),YuklemeKonumu=S(row,"YuklemeKonumu"),PersonelId=person.Id,Tcvkno=tenant};
            }
            else throw new ArgumentException("Mobil gönderim modu geçersiz.");
            // The log is written inside the transaction before sending, so it is rolled back
            // together with everything else if a later step fails.
            await ErpBusinessLog.Write(db,tx,timeout,company,user,userName,18,0,id,"Personel mobil · "+PersonnelMobileRules.Modes[mode],false,ct);
            remoteStarted=true;
            var text=await snapshot.Remote.Send(PersonnelMobileRules.PostPath(mode),payload,ct);
            var remoteId=PersonnelMobileConnection.Id(text);
            // Stores the returned remote id for locations and leave requests, so a later export of
            // the same row updates the remote record instead of creating another.
            if(mode is 3 or 6 && remoteId is>0)
                await Write(mode,id,new Dictionary<string,object?>{[mode==3?"MerkezKonumId":"MerkezId"]=remoteId},tx,ct);
            // Raised after the send, so it lands in the remoteStarted branch below and is reported
            // as a skipped row.
            if(mode==11 && (remoteId is null or <=0))throw new CardRuleException("Mobil vardiya servisi kayıt kimliği döndürmedi.",409);
            // The snapshot version is updated only after a successful commit.
            var version=await Version(mode,tx,ct);await tx.CommitAsync(ct);snapshot.LocalVersion=version;
            // Caches the created shift under its id, replacing any entry with that id, so later
            // exports in this snapshot reuse it instead of creating a duplicate. For mode 1 this
            // happens only when a new remote shift was made.
            if((mode==11?remoteId:shiftToCache) is int created)
            {
                if(shiftName is not null)snapshot.Shifts=[.. snapshot.Shifts.Where(s=>s.Id!=created),new PersonelVardiyaViewModel{Id=created,Aciklama=shiftName}];
            }
            return new{Index=index,Changed=true,Id=remoteId};
            }
            catch(PersonnelMobileRejected exception)
            {
                // Rolls back with CancellationToken.None so the rollback still runs when ct is the
                // reason for failing.
                await tx.RollbackAsync(CancellationToken.None);
                // A rejection is reported as skipped only for leave requests that carry a rule
                // message; otherwise it is an unchanged, unskipped row with the HTTP status.
                return new{Index=index,Changed=false,Skipped=mode is 6 &&exception.Rule is not null,Reason=exception.Rule??$"Mobil servis işlemi reddetti (HTTP {exception.Status})."};
            }
            catch(Exception exception)when(exception is CardRuleException or SqlException or HttpRequestException or TaskCanceledException)
            {
                await tx.RollbackAsync(CancellationToken.None);
                // Failures before any remote call are rethrown, since nothing left this process
                // and the rollback undid all local work.
                if(!remoteStarted)throw;
                return new{Index=index,Changed=false,Skipped=true,Reason="Mobil servis çağrısı başladı; uzak kayıt ile yerel kayıt/log sonucu birlikte doğrulanamadı. Yeniden göndermeden önce merkez kaydını kontrol edin."};
            }
        }
        finally{tx.Dispose();}
        // Resolves a local PersonelId to the remote person by matching the trimmed Kodu in
        // snapshot.People. It gives 400 when the local row is missing and 409 when the person has
        // not been sent to the mobile service.
        async Task<PersonelViewModel> SinglePerson(int localId)
        {
            var person=await Find(0,"PersonelId",localId,tx,ct)??throw new CardRuleException("Belgenin personeli bulunamadı.",400);
            return snapshot.People.FirstOrDefault(p=>p.Kodu?.Trim()==S(person,"Kodu").Trim())??throw new CardRuleException("Personel mobil merkezde bulunamadı. Önce personeli merkeze aktarın.",409);
        }
    }
}
