/*
 * Serves the web app's e-transformation screens against the ERP databases. It lists application
 * responses, e-ledgers and incoming e-archive invoices, creates monthly e-ledger records and their
 * CSV files, stores uploaded ledger archives and updates e-taxpayer tags on customer records. User
 * and department lookups use the system connection from the menu; business rows use the company
 * connection. Every query is filtered by the active company code, and most are narrowed further by
 * a department or customer scope built from CustomerAccess as SQL parameters. Writes run in
 * serializable transactions that lock the target rows first, compare a client-supplied version
 * where one is given, and add Log rows before committing.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;
/// <summary>
/// The menu supplies both connections, the active user and the company code; the settings supply
/// the command timeout used by every query here.
/// </summary>
sealed class ETransformationStore(FormMenu menu, ErpDatabaseSettings settings)
{
 /// <summary>
 /// A missing key or a null value comes back as an empty string, so callers can compare against ""
 /// without null checks.
 /// </summary>
 internal static string S(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
 /// <summary>
 /// A missing key or a null value becomes 0; a value that is not numeric makes Convert.ToInt32
 /// throw.
 /// </summary>
 internal static int I(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
 internal async Task<bool> AmountsVisible(CancellationToken ct)
 {
  await using var c=menu.SistemBaglantisiOlustur();
  await c.OpenAsync(ct);
  // The flag is read from the active user's row in the system database, not from the company
  // database.
  var rows=await SqlRowReader.Read(c,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id));
  // Amounts count as visible only when exactly one user row exists and its flag is not boolean
  // true, so a null flag also means visible.
  return rows.Count==1&&!(rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true);
 }
 /// <summary>
 /// Sets the approved-berat-downloaded flag on one ledger, after a version check against the locked
 /// row, and logs the change.
 /// </summary>
 internal async Task<object> ApproveLedger(LedgerGenerate input,CustomerAccess access,CancellationToken ct)
 {
  // LedgerRow is given the transaction, so it reads with UPDLOCK,HOLDLOCK; a concurrent approval
  // of the same ledger waits here until this transaction ends.
  await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  var row=await LedgerRow(c,t,input.Id,access,ct);
  // The client's version must match the row as read now; any change since the client loaded it
  // rejects the call with 409.
  if(IncomingInvoiceService.Version(row)!=input.Version)throw new BrivoVel.Application.CardRuleException("E-Defter değişti. Yenileyip tekrar deneyin.",409);
  await SqlRecordWriter.Write(c,t,"Edefterler","Id",input.Id,new Dictionary<string,object?>{["OnayliBeratIndirildi"]=true},settings.CommandTimeoutSeconds,ct);
  await Log(c,t,input.Id,"E-Defter Onayla: Onaylı Berat İndirildi işareti verildi",false,ct);await t.CommitAsync(ct);return new{ok=true};
 }
 /// <summary>
 /// Returns the active company's row from the system database, matched on both the ID and the
 /// company code. No match is reported as access denied.
 /// </summary>
 internal async Task<Dictionary<string,object?>> Company(CancellationToken ct)
 {
  await using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
  var rows=await SqlRowReader.Read(c,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id),("@company",menu.SirketNo));
  return rows.SingleOrDefault()??throw new ErpAccessDeniedException();
 }
 string DepartmentScope(SqlCommand q,CustomerAccess access,string alias="")
 {
  if(access.Unrestricted)return "1=1";var p=access.Departments.Select((d,i)=>{var n="@department"+i;q.Parameters.AddWithValue(n,d);return n;}).ToArray();return p.Length==0?"1=0":alias+"BolumKodu IN("+string.Join(',',p)+")";
 }
 /// <summary>
 /// Loads one ledger of the active company within the caller's department scope. With a transaction
 /// it also locks the row for update. A missing or out-of-scope row throws 404.
 /// </summary>
 async Task<Dictionary<string,object?>> LedgerRow(SqlConnection c,SqlTransaction? t,int id,CustomerAccess access,CancellationToken ct)
 {
  // The parameters go on the command before the text is set, because DepartmentScope adds its own
  // parameters to the same command while building the fragment.
  using var q=new SqlCommand("",c,t){CommandTimeout=settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@company",menu.SirketNo);var scope=DepartmentScope(q,access);
  q.CommandText="SELECT * FROM dbo.Edefterler "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK) ")+"WHERE Id=@id AND SirketKodu=@company AND "+scope;
  return(await MaterialService.Read(q,ct)).SingleOrDefault()??throw new BrivoVel.Application.CardRuleException("E-Defter bulunamadı veya yetki kapsamınız dışında.",404);
 }
 /// <summary>
 /// Inserts an audit row: key 0 makes SqlRecordWriter insert. The add flag sets Ekleme and clears
 /// Degistirme, or the reverse. ProgramNo defaults to 3; other callers pass 1, 2 or 4.
 /// </summary>
 Task<int> Log(SqlConnection c,SqlTransaction t,int id,string action,bool add,CancellationToken ct,int program=3)=>SqlRecordWriter.Write(c,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=DateTime.Now,["Header"]="Web App · E-Dönüşüm",["Details"]="Web App · "+action,["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",["ModuleNo"]=16,["ProgramNo"]=program,["KayitId"]=id,["SirketKodu"]=menu.SirketNo,["Ekleme"]=add,["Degistirme"]=!add,["Silme"]=false},settings.CommandTimeoutSeconds,ct);
 /// <summary>
 /// Builds one of three SELECTs depending on kind. An unrecognised kind leaves the command text
 /// empty and returns an empty list.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Read(string kind,ETransformationQuery input,CustomerAccess access,DateOnly from,DateOnly to,CancellationToken ct)
 {
  var mode=ETransformationService.Mode(kind);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var q=new SqlCommand("",c){CommandTimeout=settings.CommandTimeoutSeconds};
  // The range is half-open: it runs from midnight of `from` to midnight of the day after `to`. If
  // `to` is the 31st, the exclusive bound is the 1st of the next month at 00:00, so the whole last
  // day is included.
  q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@from",from.ToDateTime(TimeOnly.MinValue));q.Parameters.AddWithValue("@until",to.AddDays(1).ToDateTime(TimeOnly.MinValue));
  // Columns come from the mode definition. XmlVar is computed as a bit from whether XmlUbl is
  // null; every other field is bracket-quoted by name. Only sent, undeleted responses are listed,
  // and the Errors switch keeps only those with HataAldi set.
  if(kind=="responses")q.CommandText="SELECT Id id,"+string.Join(',',mode.Columns.Select(col=>col.Field=="XmlVar"?"CAST(CASE WHEN XmlUbl IS NULL THEN 0 ELSE 1 END AS bit) XmlVar":"["+col.Field+"]"))+" FROM dbo.EfaturaUygulamaYaniti WHERE SirketKodu=@company AND ISNULL(Silindi,0)=0 AND GibeGonderildi=1 AND TarihSaat>=@from AND TarihSaat<@to"+(input.Errors?" AND HataAldi=1":"")+" ORDER BY TarihSaat,Id";
  // The responses query uses @to, which is given the same exclusive upper bound as @until.
  if(kind=="responses")q.Parameters.AddWithValue("@to",to.AddDays(1).ToDateTime(TimeOnly.MinValue));
  // Ledgers have no date filter; only the department scope applies, without an alias, against the
  // b table.
  if(kind=="ledgers")q.CommandText="SELECT b.*,b.Id id FROM dbo.Edefterler b WHERE b.SirketKodu=@company AND "+DepartmentScope(q,access)+" ORDER BY b.Yil,b.Ay,b.Id";
  // For each archive invoice, OUTER APPLY finds the newest commercial document (Turu 1, 3 or 4)
  // with the same number whose customer's tax or ID number equals the invoice's. The department
  // scope filters those documents, so an out-of-scope match leaves Kaydedildi at 0.
  // TicariFarkTutar is GenelToplam minus the payable amount, with a null payable counted as 0:
  // 1180 against 1000 gives 180. Invoices with a null Tarih are always listed.
  if(kind=="incoming-archive")q.CommandText="SELECT e.*,e.Id id,b.No TicariFaturaNo,b.GenelToplam TicariGenelTutar,CASE WHEN b.GenelToplam IS NULL THEN NULL ELSE b.GenelToplam-ISNULL(e.OdenecekTutar,0) END TicariFarkTutar,CAST(CASE WHEN b.No IS NULL THEN 0 ELSE 1 END AS bit) Kaydedildi FROM dbo.EarsivGelen e OUTER APPLY(SELECT TOP(1) bel.No,bel.GenelToplam FROM dbo.Belgeler bel INNER JOIN dbo.Cariler c ON c.CariId=bel.CariId AND c.SirketKodu=bel.SirketKodu WHERE bel.SirketKodu=e.SirketKodu AND bel.No=e.No AND bel.Turu IN(1,3,4) AND ISNULL(e.VknoTckNo,'')<>'' AND(c.VergiNo=e.VknoTckNo OR c.TckNo=e.VknoTckNo) AND "+DepartmentScope(q,access,"bel.")+" ORDER BY bel.BelgeId DESC)b WHERE e.SirketKodu=@company AND(e.Tarih IS NULL OR(e.Tarih>=@from AND e.Tarih<@until)) ORDER BY e.Tarih,e.Id";
  if(q.CommandText=="")return[];
  return await MaterialService.Read(q,ct);
 }
 /// <summary>
 /// Chooses a department and inserts the e-ledger header for one year and month, refusing a second
 /// one for the same period.
 /// </summary>
 internal async Task<object> CreateLedger(BrivoVel.Application.LedgerPeriod period,CustomerAccess access,CancellationToken ct)
 {
  // The department is the user's AktifBolum if that is among the allowed ones, otherwise the first
  // allowed code in sort order; with none allowed, access is denied. Single() throws if the user
  // row is missing.
  string department;await using(var system=menu.SistemBaglantisiOlustur()){await system.OpenAsync(ct);var defaults=(await SqlRowReader.Read(system,null,"SELECT AktifBolum FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id))).Single();var rows=await SqlRowReader.Read(system,null,"SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));var allowed=rows.Where(d=>access.Unrestricted||access.Departments.Contains(S(d,"BolumKodu"))).ToArray();department=S((allowed.FirstOrDefault(d=>S(d,"BolumKodu")==S(defaults,"AktifBolum"))??allowed.FirstOrDefault())??throw new ErpAccessDeniedException(),"BolumKodu");}
  await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // Under a serializable transaction, UPDLOCK,HOLDLOCK lock the company, year and month range even
  // when no row exists, so two concurrent creates for the same month cannot both pass the check.
  var exists=await SqlRowReader.Read(c,t,"SELECT Id FROM dbo.Edefterler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Yil=@year AND Ay=@month",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@year",period.Year),("@month",period.Month));
  if(exists.Count!=0)throw new BrivoVel.Application.CardRuleException("İlgili Ay İçin E-Defter Zaten eklenmiş!!!. İşlem Yapılamaz!",409);
  // A new ledger starts unsent with status 0 "Bekliyor"; GenerateLedger later moves it to status
  // 1.
  var values=new Dictionary<string,object?>{["GibeGonderildi"]=false,["BolumKodu"]=department,["DefterTipi"]=-1,["DurumKodu"]=0,["DurumAciklamasi"]="Bekliyor",["Ay"]=period.Month,["Yil"]=period.Year,["Yedeklendi"]=false,["IkinciKopyagonderildi"]=false,["OlusturanAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",["OlusturanKullaniciId"]=menu.AktifKullanici.Id,["OlusturmaTarihi"]=DateTime.Now,["OnayliBeratIndirildi"]=false,["SirketKodu"]=menu.SirketNo,["KontrolNoKebir"]=period.GeneralNumber,["KontrolNoYevmiye"]=period.JournalNumber};
  // The values are checked against the table's column schema before the insert.
  SqlRecordSchema.Validate(await SqlRecordSchema.Read(c,t,"Edefterler",settings.CommandTimeoutSeconds,ct),values,true);
  var id=await SqlRecordWriter.Write(c,t,"Edefterler","Id",0,values,settings.CommandTimeoutSeconds,ct);await Log(c,t,id,"E-Defter eklendi",true,ct);await t.CommitAsync(ct);return new{id};
 }
 /// <summary>
 /// Steps, all in one transaction: lock and version-check the ledger, refuse if it was already sent
 /// or already has a file, read the journal lines, build the CSV, store the file, write the journal
 /// ranges back and mark the vouchers as pulled. The file bytes and name are returned only after
 /// commit.
 /// </summary>
 internal async Task<(byte[] Bytes,string Name)> GenerateLedger(LedgerGenerate input,CustomerAccess access,Dictionary<string,object?> company,CancellationToken ct)
 {
  // VNo takes priority, with TckNo as the fallback. The result goes both into the CSV and into the
  // file name.
  var tax=S(company,"VNo");if(tax=="")tax=S(company,"TckNo");
  await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  var row=await LedgerRow(c,t,input.Id,access,ct);
  if(IncomingInvoiceService.Version(row)!=input.Version)throw new BrivoVel.Application.CardRuleException("E-Defter değişti. Yenileyip tekrar deneyin.",409);
  if(row.GetValueOrDefault("GibeGonderildi") is true)throw new BrivoVel.Application.CardRuleException("E-Defter Zaten Gibe Gönderilmiş!!!. İşlem Yapılamaz!",409);
  var period=BrivoVel.Application.ETransformationRules.Period(I(row,"Yil"),I(row,"Ay"));
  // A ledger can have only one stored file; later downloads go through LedgerFile instead of
  // generating again.
  var existing=await SqlRowReader.Read(c,t,"SELECT Id FROM dbo.WebELedgerFile WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND LedgerId=@id",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@id",input.Id));
  if(existing.Count>0)throw new BrivoVel.Application.CardRuleException("İlgili Edefter İçin Dosya Oluşturulmuş! Kayıtlı CSV dosyasını indirin.",409);
  // The previous month's last journal line number becomes the starting offset for line numbering,
  // so numbering continues across months. If no row is found, it starts from 0.
  var previous=await SqlRowReader.Read(c,t,"SELECT BitisYevmiyeSatirNo FROM dbo.Edefterler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Yil=@year AND Ay=@month",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@year",period.Year),("@month",period.Month-1));
  // Period.To is extended to 23:59:59.099 of its last day. Hidden documents are excluded, and rows
  // are ordered by journal number and then detail id, which is the order in which lines are
  // numbered. The main-account name is the lowest-Id account whose code equals AnaHesap.
  var raw=await SqlRowReader.Read(c,t,
   @"SELECT d.Id,d.FisId,f.Tarih,f.YevmiyeNo,f.No,f.Durumu,f.Kaydeden,d.Aciklama SatirAciklama,f.Aciklama GenelAciklama,d.Borc,d.Alacak,f.Tutar ToplamTutar,f.EDefterBelgeTuru,f.EDefterBelgeTuruYazi,f.EdefterBelgeNo,f.EdefterOdemeTuruYazi,p.Kod,p.AnaHesap,p.Adi,main.Adi AnaHesapAdi FROM dbo.MuhasebeFisDetaylari d WITH(HOLDLOCK) INNER JOIN dbo.MuhasebeFisleri f WITH(HOLDLOCK) ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu LEFT JOIN dbo.MuhasebeHesapPlani p WITH(HOLDLOCK) ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu OUTER APPLY(SELECT TOP(1) a.Adi FROM dbo.MuhasebeHesapPlani a WITH(HOLDLOCK) WHERE a.Kod=p.AnaHesap AND a.SirketKodu=p.SirketKodu ORDER BY a.Id) main WHERE d.SirketKodu=@company AND f.Tarih>=@from AND f.Tarih<=@to AND ISNULL(f.GizliBelge,0)=0 ORDER BY f.YevmiyeNo,d.Id",
   settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@from",period.From.ToDateTime(TimeOnly.MinValue)),("@to",period.To.ToDateTime(new TimeOnly(23,59,59,99))));
  // Nullable and Dec keep database nulls as null, S turns them into "", and the "as string" reads
  // keep null for the optional text fields.
  var lines=raw.Select(r=>new BrivoVel.Application.LedgerLine(I(r,"Id"),I(r,"FisId"),Convert.ToDateTime(r["Tarih"]),Nullable(r,"YevmiyeNo"),S(r,"No"),Nullable(r,"Durumu"),S(r,"Kaydeden"),S(r,"SatirAciklama"),S(r,"GenelAciklama"),Dec(r,"Borc"),Dec(r,"Alacak"),Dec(r,"ToplamTutar"),Nullable(r,"EDefterBelgeTuru"),r.GetValueOrDefault("EDefterBelgeTuruYazi") as string,r.GetValueOrDefault("EdefterBelgeNo") as string,S(r,"EdefterOdemeTuruYazi"),r.GetValueOrDefault("Kod") as string,S(r,"AnaHesap"),S(r,"Adi"),S(r,"AnaHesapAdi"))).ToArray();
  // Csv returns the file bytes together with the first and last journal numbers and line numbers
  // it assigned.
  var csv=BrivoVel.Application.ETransformationRules.Csv(period,tax,lines,previous.Count==0?0:I(previous[0],"BitisYevmiyeSatirNo"),input.CheckComment);
  // The month is zero-padded, so month 3 gives "-03" in the name.
  var name=tax+"-"+period.Year+"-"+period.Month.ToString("00")+".csv";
  await SqlRecordWriter.Write(c,t,"WebELedgerFile","Id",0,new Dictionary<string,object?>{["SirketKodu"]=menu.SirketNo,["LedgerId"]=input.Id,["FileName"]=name,["Content"]=csv.Bytes,["CreatedAt"]=DateTime.Now,["UserId"]=menu.AktifKullanici.Id,["UserName"]=menu.AktifKullanici.DisplayName+" · Web App"},settings.CommandTimeoutSeconds,ct);
  // These ranges are stored so that next month's generation can read BitisYevmiyeSatirNo as its
  // starting offset.
  await SqlRecordWriter.Write(c,t,"Edefterler","Id",input.Id,new Dictionary<string,object?>{["BaslangicYevmiyeNo"]=csv.FirstJournal,["BitisYevmiyeNo"]=csv.LastJournal,["BaslangicYevmiyeSatirNo"]=csv.FirstLine,["BitisYevmiyeSatirNo"]=csv.LastLine,["DurumKodu"]=1,["DurumAciklamasi"]="Dosya Oluşturuldu"},settings.CommandTimeoutSeconds,ct);
  // Marks the same vouchers selected above as pulled into the ledger; the filter matches the
  // journal query exactly.
  await SqlRowReader.Read(c,t,"UPDATE dbo.MuhasebeFisleri SET DefterCekildi=1 WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<=@to AND ISNULL(GizliBelge,0)=0",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@from",period.From.ToDateTime(TimeOnly.MinValue)),("@to",period.To.ToDateTime(new TimeOnly(23,59,59,99))));
  // If any step throws before this commit, the transaction is disposed uncommitted and nothing
  // above is kept.
  await Log(c,t,input.Id,"E-Defter CSV oluşturuldu",false,ct);await t.CommitAsync(ct);return(csv.Bytes,name);
 }
 internal async Task<(byte[] Bytes,string Name)> LedgerFile(int id,CustomerAccess access,CancellationToken ct)
 {
  // LedgerRow is called only for its check: an out-of-scope or unknown ledger throws 404 before
  // the file is read.
  await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await LedgerRow(c,null,id,access,ct);var rows=await SqlRowReader.Read(c,null,"SELECT FileName,Content FROM dbo.WebELedgerFile WHERE SirketKodu=@company AND LedgerId=@id",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@id",id));
  // Only files generated through this web app are found; a missing stored file gives 404.
  var r=rows.SingleOrDefault()??throw new BrivoVel.Application.CardRuleException("Web CSV arşivinde dosya bulunamadı. Windows ERP dosyaları otomatik taşınmaz.",404);return((byte[])r["Content"],S(r,"FileName"));
 }
 internal async Task<object> SaveArchive(IReadOnlyList<ArchiveInvoice> invoices,CancellationToken ct)
 {
  await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // Invoices with a blank number are skipped and not counted. A match requires the same company,
  // the trimmed number, the trimmed tax number ("" for null) and the same calendar date, or a null
  // date on both sides. A match whose status (normalised, compared case-insensitively) and date
  // are unchanged counts as existing; otherwise only the three cancellation columns are updated.
  // Unmatched invoices are inserted in full: currency defaults to TRY, KayitTarihi to now when
  // ImportedAt is default, and Ettn falls back to Uuid. A duplicate within one batch finds the row
  // inserted earlier in the same transaction.
  var added=0;var existing=0;var updated=0;foreach(var i in invoices){if(String.IsNullOrWhiteSpace(i.InvoiceNumber))continue;var no=i.InvoiceNumber.Trim();var tax=i.SupplierTaxNumber?.Trim()??"";var old=(await SqlRowReader.Read(c,t,"SELECT TOP(1) Id,IptalItirazDurumu,IptalItirazTarihi FROM dbo.EarsivGelen WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ISNULL(No,'')=@number AND ISNULL(VknoTckNo,'')=@tax AND((Tarih IS NULL AND @date IS NULL) OR CAST(Tarih AS date)=CAST(@date AS date)) ORDER BY Id",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@number",no),("@tax",tax),("@date",i.InvoiceDate))).SingleOrDefault();var status=BrivoVel.Application.ETransformationRules.NullText(i.CancellationObjectionStatus);var changes=new Dictionary<string,object?>{["IptalItirazDurumu"]=status,["IptalItirazTarihi"]=i.CancellationObjectionDate,["IptalDurumu"]=status};if(old!=null){if(String.Equals(BrivoVel.Application.ETransformationRules.NullText(S(old,"IptalItirazDurumu")),status,StringComparison.OrdinalIgnoreCase)&&Object.Equals(old.GetValueOrDefault("IptalItirazTarihi"),i.CancellationObjectionDate))existing++;else{await SqlRecordWriter.Write(c,t,"EarsivGelen","Id",I(old,"Id"),changes,settings.CommandTimeoutSeconds,ct);updated++;}}else{changes["SirketKodu"]=menu.SirketNo;changes["No"]=no;changes["Unvan"]=BrivoVel.Application.ETransformationRules.NullText(i.SupplierName);changes["VknoTckNo"]=tax;changes["Tarih"]=i.InvoiceDate;changes["ToplamTutar"]=i.TotalAmountExcludingTax;changes["VergiTutar"]=i.TaxTotal;changes["OdenecekTutar"]=i.PayableAmount;changes["ParaBirimi"]=BrivoVel.Application.ETransformationRules.NullText(i.Currency)??"TRY";changes["TesisatNo"]=BrivoVel.Application.ETransformationRules.NullText(i.InstallationNumber);changes["GonderimYontemi"]=BrivoVel.Application.ETransformationRules.NullText(i.SendingMethod);changes["KayitTarihi"]=i.ImportedAt==default?DateTime.Now:i.ImportedAt.LocalDateTime;changes["GibHesapKullanici"]=BrivoVel.Application.ETransformationRules.NullText(i.AccountUserName);changes["Ettn"]=BrivoVel.Application.ETransformationRules.NullText(i.Ettn)??BrivoVel.Application.ETransformationRules.NullText(i.Uuid);SqlRecordSchema.Validate(await SqlRecordSchema.Read(c,t,"EarsivGelen",settings.CommandTimeoutSeconds,ct),changes,true);await SqlRecordWriter.Write(c,t,"EarsivGelen","Id",0,changes,settings.CommandTimeoutSeconds,ct);added++;}}
  // The log uses record id 0 and program 2; processed is the total of the three counts, so skipped
  // blank numbers are excluded.
  await Log(c,t,0,$"Gelen e-Arşiv sorgusu: {added} yeni, {updated} iptal/itiraz güncellemesi, {existing} mevcut",false,ct,2);await t.CommitAsync(ct);return new{added,updated,existing,processed=added+updated+existing};
 }
 internal string CustomerScope(SqlCommand q,CustomerAccess access){if(access.Unrestricted)return "1=1";string Param(string field,IReadOnlyList<string> values){var items=values.Select((v,i)=>{var n="@"+field+i;q.Parameters.AddWithValue(n,v);return n;}).ToArray();return"("+field+" IS NULL OR "+field+"=''"+(items.Length==0?"":" OR "+field+" IN("+string.Join(',',items)+")")+")";}var scope=Param("YetkiKodu",access.Codes)+" AND "+Param("BolumKodu",access.Departments);foreach(var v in access.HiddenTypes.Select((v,i)=>(v,i))){q.Parameters.AddWithValue("@hidden"+v.i,v.v);scope+=" AND Turu<>@hidden"+v.i;}return scope;}
 /// <summary>
 /// With a CustomerId, returns just that customer. Otherwise Smart limits the list to active
 /// customers added in the last 7 days or with an order or document since then, and neither returns
 /// every customer in scope. A transaction adds update locks.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> TaxpayerRows(SqlConnection c,SqlTransaction?t,TaxpayerCheck input,CustomerAccess access,CancellationToken ct)
 {using var q=new SqlCommand("",c,t){CommandTimeout=settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@since",DateTime.Now.AddDays(-7));q.Parameters.AddWithValue("@id",input.CustomerId??0);q.CommandText="SELECT * FROM dbo.Cariler "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK) ")+"WHERE SirketKodu=@company AND "+CustomerScope(q,access)+(input.CustomerId is not null?" AND CariId=@id":input.Smart?" AND Aktif=1 AND(EklemeZamani>@since OR CariId IN(SELECT CariId FROM dbo.Siparisler WHERE SirketKodu=@company AND Tarih>=@since) OR CariId IN(SELECT CariId FROM dbo.Belgeler WHERE SirketKodu=@company AND Tarih>=@since))":"")+" ORDER BY CariId";return await MaterialService.Read(q,ct);}
 /// <summary>
 /// Rejects a null list, more than 100000 items or repeated ids before opening the connection.
 /// </summary>
 internal async Task<object> SaveTaxpayers(TaxpayerSave input,ETransformationSessions.Proposal proposal,CustomerAccess access,CancellationToken ct)
 {if(input.Items==null||input.Items.Length>100000||input.Items.Select(i=>i.Id).Distinct().Count()!=input.Items.Length)throw new ArgumentException("Güncelleme seçimi geçersiz.");await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);int updated=0;
 // Each chosen customer must have a successful result in the stored proposal. It is then re-read
 // under lock within scope, and its version must equal that of the row the check saw, so any edit
 // made after the check rejects the save.
 foreach(var choice in input.Items.Where(i=>i.Update)){var p=proposal.Items.GetValueOrDefault(choice.Id)??throw new BrivoVel.Application.CardRuleException("Cari için başarılı kontrol sonucu bulunamadı.",409);var old=(await TaxpayerRows(c,t,new TaxpayerCheck(true,false,false,false,choice.Id),access,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();if(IncomingInvoiceService.Version(old)!=IncomingInvoiceService.Version(p.Original))throw new BrivoVel.Application.CardRuleException("Cari kontrol sonrasında değişti. Kontrolü yeniden yapın.",409);
   // A chosen tag must be either unchanged from the current value or one of the options the check
   // returned. Dispatch tags are validated only when the proposal checked dispatch.
   Option(choice.Pk,S(p.Values,"Etiket"),p.Pk);Option(choice.Gb,S(p.Values,"EtiketGb"),p.Gb);if(p.CheckDispatch){Option(choice.DispatchPk,S(p.Values,"EirsaliyeEtiket"),p.DispatchPk);Option(choice.DispatchGb,S(p.Values,"EirsaliyeEtiketGb"),p.DispatchGb);}
   var values=new Dictionary<string,object?>{["Efatura"]=p.Values["Efatura"],["EfaturaPkEtiketi"]=choice.Pk,["EfaturaGbEtiketi"]=choice.Gb,["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",["DuzeltmeZamani"]=DateTime.Now};
   // Dispatch fields are written when dispatch was checked or the proposal is for export. A
   // country that TurkishCountry recognises is normalised to "TR".
   if(p.CheckDispatch||p.Export){values["EIrsaliye"]=p.Values.GetValueOrDefault("EIrsaliye");values["EIrsaliyePkEtiketi"]=choice.DispatchPk;values["EIrsaliyeGbEtiketi"]=choice.DispatchGb;} if(BrivoVel.Application.ETransformationRules.TurkishCountry(S(old,"Ulke")))values["Ulke"]="TR";
   // The schema check runs in update mode, and each updated customer gets its own log row with
   // program 4.
   SqlRecordSchema.Validate(await SqlRecordSchema.Read(c,t,"Cariler",settings.CommandTimeoutSeconds,ct),values,false);await SqlRecordWriter.Write(c,t,"Cariler","CariId",choice.Id,values,settings.CommandTimeoutSeconds,ct);await Log(c,t,choice.Id,"Cari hesap e-mükellef bilgileri güncellendi",false,ct,4);updated++;}
 // Only items with Update set are written and counted; the rest are ignored.
 await t.CommitAsync(ct);return new{updated};}
 /// <summary>
 /// Reads without a transaction, so no locks are taken.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Taxpayers(TaxpayerCheck input,CustomerAccess access,CancellationToken ct){await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await TaxpayerRows(c,null,input,access,ct);}
 /// <summary>
 /// Only responses that were sent to GİB and are not deleted are found; others give 404. A
 /// transaction adds update locks.
 /// </summary>
 async Task<Dictionary<string,object?>> ResponseRow(SqlConnection c,SqlTransaction?t,int id,CancellationToken ct){var rows=await SqlRowReader.Read(c,t,"SELECT * FROM dbo.EfaturaUygulamaYaniti "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK) ")+"WHERE Id=@id AND SirketKodu=@company AND GibeGonderildi=1 AND ISNULL(Silindi,0)=0",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",menu.SirketNo));return rows.SingleOrDefault()??throw new BrivoVel.Application.CardRuleException("Uygulama yanıtı bulunamadı veya şirket kapsamınız dışında.",404);}
 internal async Task<Dictionary<string,object?>> Response(int id,CancellationToken ct){await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await ResponseRow(c,null,id,ct);}
 /// <summary>
 /// Opens a connection from the given connection string rather than the menu, and returns the
 /// newest OPTYPE 1 postbox row for the envelope's ".zip" file name.
 /// </summary>
 internal async Task<Dictionary<string,object?>> PostboxStatus(string connection,string envelope,CancellationToken ct)
 {await using var p=new SqlConnection(connection);await p.OpenAsync(ct);var rows=await SqlRowReader.Read(p,null,"SELECT TOP(1) RESPONSE_CODE,RESPONSE_DESCRIPTION,RESPCODE FROM dbo.POSTBOX WHERE OPTYPE=1 AND FILENAME=@file ORDER BY ID DESC",settings.CommandTimeoutSeconds,ct,("@file",envelope+".zip"));return rows.SingleOrDefault()??throw new BrivoVel.Application.CardRuleException("Postbox zarf kaydı bulunamadı.",404);}
 /// <summary>
 /// After a version check against the locked row, stores the status code and text together with the
 /// error flag that ResponseError derives from them, and logs with program 1.
 /// </summary>
 internal async Task UpdateResponse(int id,string version,string? code,string? description,CancellationToken ct)
 {await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var row=await ResponseRow(c,t,id,ct);if(IncomingInvoiceService.Version(row)!=version)throw new BrivoVel.Application.CardRuleException("Yanıt sorgu sırasında değişti. Yenileyip tekrar deneyin.",409);await SqlRecordWriter.Write(c,t,"EfaturaUygulamaYaniti","Id",id,new Dictionary<string,object?>{["DurumKodu"]=code,["DurumYazi"]=description,["HataAldi"]=BrivoVel.Application.ETransformationRules.ResponseError(code,description)},settings.CommandTimeoutSeconds,ct);await Log(c,t,id,"Giden uygulama yanıtı durum sorgusu",false,ct,1);await t.CommitAsync(ct);}
 /// <summary>
 /// Lists archive metadata without the file content, newest period first.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> ReadLedgerArchive(CustomerAccess access,CancellationToken ct){await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var q=new SqlCommand("",c){CommandTimeout=settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@company",menu.SirketNo);q.CommandText="SELECT Id id,FileName,TaxNumber,Period,Part,Kind,Approved,BolumKodu,UploadedAt,UserName FROM dbo.WebELedgerArchive WHERE SirketKodu=@company AND "+DepartmentScope(q,access)+" ORDER BY Period DESC,Part,Kind,Approved";return await MaterialService.Read(q,ct);}
 /// <summary>
 /// Returns the stored zip with its name parsed back into a document name; an out-of-scope or
 /// unknown id gives 404.
 /// </summary>
 internal async Task<ELedgerArchiveDocument> LedgerArchive(int id,CustomerAccess access,CancellationToken ct)
 {await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var q=new SqlCommand("",c){CommandTimeout=settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@id",id);q.CommandText="SELECT FileName,XmlName,ContentHash,Content FROM dbo.WebELedgerArchive WHERE SirketKodu=@company AND Id=@id AND "+DepartmentScope(q,access);var r=(await MaterialService.Read(q,ct)).SingleOrDefault()??throw new BrivoVel.Application.CardRuleException("Arşiv dosyası bulunamadı veya yetki kapsamınız dışında.",404);return new(ELedgerArchiveDocument.ParseName(S(r,"FileName"),"zip"),S(r,"FileName"),S(r,"XmlName"),S(r,"ContentHash"),(byte[])r["Content"]);}
 /// <summary>
 /// The department is the user's DefaultDepartmentCode if allowed, otherwise the first allowed
 /// code; with none allowed, access is denied. A document is identified by its name key within the
 /// company.
 /// </summary>
 internal async Task<object> SaveLedgerArchive(ELedgerArchiveDocument doc,CustomerAccess access,CancellationToken ct,bool foreignCompany=false)
 {
  await using var system=menu.SistemBaglantisiOlustur();
  await system.OpenAsync(ct);
  var rows=await SqlRowReader.Read(system,null,"SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
  var allowed=rows.Where(d=>access.Unrestricted||access.Departments.Contains(S(d,"BolumKodu"))).ToArray();
  var preferred=menu.AktifKullanici.DefaultDepartmentCode;
  var department=S((allowed.FirstOrDefault(d=>S(d,"BolumKodu")==preferred)??allowed.FirstOrDefault())??throw new ErpAccessDeniedException(),"BolumKodu");
  await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  var old=(await SqlRowReader.Read(c,tx,"SELECT Id,ContentHash,BolumKodu FROM dbo.WebELedgerArchive WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND DocumentKey=@key",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@key",doc.Name.Key))).SingleOrDefault();
  // An existing key is returned as a duplicate only if the caller can see its department and the
  // content hash matches. A different hash keeps the stored file and fails with 409. The commit
  // here only ends the transaction and releases the locks.
  if(old!=null){if(!access.Unrestricted&&!access.Departments.Contains(S(old,"BolumKodu")))throw new ErpAccessDeniedException();if(S(old,"ContentHash")!=doc.Hash)throw new BrivoVel.Application.CardRuleException("Aynı belge adına ait farklı içerik arşivde var. Mevcut dosya korunmuştur.",409);await tx.CommitAsync(ct);return new{id=I(old,"Id"),duplicate=true};}
  var n=doc.Name;var values=new Dictionary<string,object?>{["SirketKodu"]=menu.SirketNo,["BolumKodu"]=department,["DocumentKey"]=n.Key,["TaxNumber"]=n.TaxNumber,["Period"]=n.Period,["Part"]=n.Part,["Kind"]=n.Kind,["Approved"]=n.Approved,["FileName"]=doc.FileName,["XmlName"]=doc.XmlName,["ContentHash"]=doc.Hash,["Content"]=doc.Content,["UploadedAt"]=DateTime.Now,["UserId"]=menu.AktifKullanici.Id,["UserName"]=menu.AktifKullanici.DisplayName+" · Web App",["Source"]="Web App"};
  var id=await SqlRecordWriter.Write(c,tx,"WebELedgerArchive","Id",0,values,settings.CommandTimeoutSeconds,ct);
  // When foreignCompany is set, the log text notes that a different company's tax number was
  // uploaded with the user's confirmation.
  await Log(c,tx,id,$"E-Defter arşiv yüklendi: {doc.FileName} · {n.Title} · {n.Period}"+(foreignCompany?" · Farklı şirket VKN/TCKN: kullanıcı onayıyla yüklendi":""),true,ct);
  await tx.CommitAsync(ct);return new{id,duplicate=false};
 }
 /// <summary>
 /// Both return null when the key is missing or holds null, so optional amounts and numbers stay
 /// distinct from 0.
 /// </summary>
 internal static decimal? Dec(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key)==null?null:Convert.ToDecimal(r[key]);internal static int? Nullable(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key)==null?null:I(r,key);
 /// <summary>
 /// Passes when the value is unchanged or among the options. With original "A" and options
 /// ["B","C"], "A" and "B" pass, while "D" throws.
 /// </summary>
 internal static void Option(string value,string original,string[] options){if(value!=original&&!options.Contains(value))throw new ArgumentException("Seçilen etiket sorgu sonucunda bulunmuyor.");}
}
