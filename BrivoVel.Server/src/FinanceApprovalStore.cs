/*
 * Reads and changes approval state for cash, bank and credit-card movements over one SQL Server
 * connection, scoped to the company in the context. Load normalises the filter and fetches
 * currencies, the accounts the user may see, the movements in range and the stored closing
 * carries. It also builds a version string from all of these. Read shapes that snapshot for
 * display through Present, or lists stored carries when admin history is asked for. Command opens
 * a serializable transaction and stores it in the shared transaction field so Load's reads take
 * update locks. It then rebuilds the snapshot, rejects the request unless the client's version
 * still matches, writes and logs the changes, and clears the field in finally.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class FinanceApprovalStore
{
    /// <summary>
    /// transaction is non-null only inside Command; while it is set, Rows enlists every query in it
    /// and Load adds lock hints.
    /// </summary>
    SqlConnection cx;FinanceApprovalContext ctx;int timeout;SqlTransaction? transaction;
    public FinanceApprovalStore(SqlConnection connection,FinanceApprovalContext context,int timeout){cx=connection;ctx=context;this.timeout=timeout;}

    /// <summary>
    /// Row readers: a missing key or null value reads as 0, 0m, "", false or DateTime.MinValue, and
    /// B counts only a boxed true as true.
    /// </summary>
    static int I(Dictionary<string,object?> row,string key)=>Convert.ToInt32(row.GetValueOrDefault(key)??0);
    static decimal N(Dictionary<string,object?> row,string key)=>Convert.ToDecimal(row.GetValueOrDefault(key)??0);
    static bool B(Dictionary<string,object?> row,string key)=>row.GetValueOrDefault(key) is true;
    static string S(Dictionary<string,object?> row,string key)=>Convert.ToString(row.GetValueOrDefault(key))??"";
    static DateTime D(Dictionary<string,object?> row,string key)=>row.GetValueOrDefault(key) is DateTime d?d:DateTime.MinValue;
    /// <summary>
    /// An authority code passes when access is unrestricted, when the code is null or empty, or
    /// when the user's code set contains it.
    /// </summary>
    bool Code(object? value)=>ctx.Bank.Access.Unrestricted||string.IsNullOrEmpty(Convert.ToString(value))||ctx.Bank.Access.Codes.Contains(Convert.ToString(value));
    /// <summary>
    /// A row is shown only if all three authority columns pass, the department is allowed and the
    /// customer type is not hidden; the department and type checks apply only when the row has
    /// those columns. Hidden documents additionally need CanHidden. Example: a restricted user with
    /// codes {"A"} never sees a row whose YetkiKodu is "B", whatever its other columns hold.
    /// </summary>
    bool Visible(Dictionary<string,object?> row)=>
        Code(row.GetValueOrDefault("YetkiKodu")) &&
        Code(row.GetValueOrDefault("CustomerAuthority")) &&
        Code(row.GetValueOrDefault("BankAuthority")) &&
        (ctx.Bank.Access.Unrestricted||!row.ContainsKey("Department")||ctx.Bank.Access.Departments.Contains(S(row,"Department"))) &&
        (ctx.Bank.Access.Unrestricted||!row.ContainsKey("CustomerType")||!ctx.Bank.Access.HiddenTypes.Contains((short)I(row,"CustomerType"))) &&
        (!B(row,"GizliBelge")||ctx.CanHidden);
    Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params(string,object?)[] args)=>
        SqlRowReader.Read(cx,transaction,sql,timeout,ct,[("@company",ctx.Bank.Company),..args]);
    /// <summary>
    /// Drops the access-control columns from outgoing rows, formats decimals with the invariant
    /// culture (1234.5m becomes "1234.5") and makes key lookup case-insensitive.
    /// </summary>
    static Dictionary<string,object?> Wire(Dictionary<string,object?> row)=>row
        .Where(p=>!new[]{"YetkiKodu","BankAuthority","CustomerAuthority","CustomerType","Department","GizliBelge"}.Contains(p.Key))
        .ToDictionary(p=>p.Key,p=>p.Value is decimal x?x.ToString(System.Globalization.CultureInfo.InvariantCulture):p.Value,StringComparer.OrdinalIgnoreCase);

    async Task<Snapshot> Load(string mode,FinanceApprovalQuery query,CancellationToken ct)
    {
        FinanceApprovalService.Program(mode);
        // Default range: card mode runs from twelve months back to twenty-four months ahead; the
        // other modes run from today to FinanceApprovalRules.Sunday(today).
        var from=query.From??(mode=="card"?DateTime.Today.AddMonths(-12):DateTime.Today);
        var to=query.To??(mode=="card"?DateTime.Today.AddMonths(24):FinanceApprovalRules.Sunday(DateTime.Today));
        FinanceApprovalRules.Dates(from,to);
        // AccountId 0 means all accounts, so only negative ids are rejected; currency ids start at
        // 1.
        if(query.AccountId<0||query.Currency<1)throw new ArgumentException("Hesap veya döviz seçimi geçersiz.");
        // Each comma-separated type must be an integer from 0 to 6; duplicates are removed and the
        // rest sorted, so "3,1,3" becomes [1,3].
        var types=(query.Types??"").Split(',',StringSplitOptions.RemoveEmptyEntries).Select(s=>int.TryParse(s,out var n)&&n is >=0 and <=6?n:throw new ArgumentException("Hesap türü geçersiz.")).Distinct().Order().ToArray();
        // The normalised range and types are written back into the query, which is later part of
        // the version and of the response filter.
        query=query with{From=from.Date,To=to.Date,Types=string.Join(',',types)};
        var currencies=await Rows("SELECT DovizTuru id,COALESCE(NULLIF(MerkezBankasıKodu,N''),N'TL') name FROM dbo.Dovizturleri ORDER BY DovizTuru",ct);
        // In bank mode an unknown currency 1 falls back to the first listed currency id; any other
        // unknown currency, or an empty currency table, throws.
        if(mode=="bank"&&!currencies.Any(r=>I(r,"id")==query.Currency))
            query=query.Currency==1&&currencies.Count>0?query with{Currency=I(currencies[0],"id")}:throw new ArgumentException("Döviz türü bulunamadı.");
        var sql=mode=="cash"
            ?"SELECT ID id,KasaKodu code,Adi name,YetkiKodu,DovizTuru FROM dbo.KasaKartlari WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY Adi,ID"
            :mode=="bank"
                ?"SELECT ID id,HesapKodu code,HesapAdi name,YetkiKodu,DovizTuru,HesapTuru FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY HesapAdi,ID"
                :"SELECT k.Id id,k.KartAdi name,k.KartSon4No code,k.YetkiKodu,b.YetkiKodu BankAuthority FROM dbo.KrediKartlari k LEFT JOIN dbo.BankaHesaplari b ON b.ID=k.BankaHesapId AND b.SirketKodu=@company WHERE k.SirketKodu=@company ORDER BY k.KartAdi,k.Id";
        // Bank accounts must have a non-null type in the selected set. Their currency must be 1 or
        // lower (a null reads as 0) when Currency is 1 or lower, and must match exactly otherwise.
        // An empty type list therefore leaves no bank accounts.
        var accounts=(await Rows(sql,ct)).Where(Visible).Where(r=>mode!="bank"||(r["HesapTuru"]!=null&&types.Contains(I(r,"HesapTuru"))&&(query.Currency<=1?I(r,"DovizTuru")<=1:I(r,"DovizTuru")==query.Currency))).ToList();
        // Cash mode with no account selected picks the first visible cash account, or stays 0 when
        // none is visible.
        if(mode=="cash"&&query.AccountId==0)query=query with{AccountId=accounts.Select(r=>I(r,"id")).FirstOrDefault()};
        // Asking for a specific account that is not among the visible, filtered accounts is
        // treated as an access violation.
        if(query.AccountId>0&&!accounts.Any(r=>I(r,"id")==query.AccountId))throw new ErpAccessDeniedException();
        // Lock hints apply only inside Command's transaction, so movements and carries read there
        // stay locked until commit.
        var lockHint=transaction is null?"":" WITH(UPDLOCK,HOLDLOCK)";
        var movementSql=mode=="cash"
            ?"SELECT x.*,x.BolumKodu Department,k.YetkiKodu,c.YetkiKodu CustomerAuthority,c.Turu CustomerType,\r\n  COALESCE(NULLIF(d.MerkezBankasıKodu,N''),N'TL') DovizTuruAciklamasi\r\nFROM dbo.KasaFisleri x"+lockHint+" JOIN dbo.KasaKartlari k ON k.ID=x.KasaId AND k.SirketKodu=@company\r\nLEFT JOIN dbo.Cariler c ON c.CariId=x.CariId AND c.SirketKodu=@company\r\nLEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=x.DovizTuru\r\nWHERE x.SirketKodu=@company AND x.KasaId=@account AND ISNULL(x.Durumu,0)=0 AND x.Tarih<@until ORDER BY x.Tarih,x.ID"
            :mode=="bank"
                ?"SELECT x.*,x.BolumKodu Department,b.YetkiKodu,c.YetkiKodu CustomerAuthority,c.Turu CustomerType,\r\n  b.HesapKodu+N' - '+b.HesapAdi BankaHesabi,k.YetkiKodu BankAuthority,\r\n  CASE WHEN NULLIF(c.Kodu,N'') IS NOT NULL OR NULLIF(c.Adi,N'') IS NOT NULL THEN CONCAT(c.Kodu,N' - ',c.Adi) ELSE CONCAT(k.HesapKodu,N' - ',k.HesapAdi) END Hesap,\r\n  COALESCE(NULLIF(d.MerkezBankasıKodu,N''),N'TL') DovizTuruAciklamasi\r\nFROM dbo.BankaHareketleri x"+lockHint+" JOIN dbo.BankaHesaplari b ON b.ID=x.BankaId AND b.SirketKodu=@company\r\nLEFT JOIN dbo.Cariler c ON c.CariId=x.CariId AND c.SirketKodu=@company\r\nLEFT JOIN dbo.BankaHesaplari k ON k.ID=x.GirisBankaId AND k.SirketKodu=@company\r\nLEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=x.DovizTuru\r\nWHERE x.SirketKodu=@company AND (@account=0 OR x.BankaId=@account)\r\n  AND ((@currency<=1 AND ISNULL(x.DovizTuru,1)=1) OR x.DovizTuru=@currency)\r\n  AND (CASE WHEN @recorded=1 THEN COALESCE(x.KayitTarihi,x.Tarih) ELSE x.Tarih END)<@until\r\nORDER BY CASE WHEN @recorded=1 THEN COALESCE(x.KayitTarihi,x.Tarih) ELSE x.Tarih END,x.ID"
                :"SELECT x.*,f.No,f.Tarih FisTarih,f.BolumKodu Department,f.GizliBelge,k.KartAdi,k.KartSon4No,k.YetkiKodu,\r\n  c.Adi CariAdi,c.YetkiKodu CustomerAuthority,c.Turu CustomerType,b.YetkiKodu BankAuthority,p.Adi ProjeAdi\r\nFROM dbo.KrediKartHarcamaDetay x"+lockHint+"\r\nJOIN dbo.KrediKartHarcama f ON f.HarcamaId=x.HarcamaId AND f.SirketKodu=@company AND f.Onaylandi=1\r\nJOIN dbo.KrediKartlari k ON k.Id=x.KrediKartId AND k.SirketKodu=@company\r\nLEFT JOIN dbo.BankaHesaplari b ON b.ID=k.BankaHesapId AND b.SirketKodu=@company\r\nLEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company\r\nLEFT JOIN dbo.ProjeKodlari p ON p.Id=x.ProjeId AND p.SirketKodu=@company\r\nWHERE (@account=0 OR x.KrediKartId=@account) AND x.Vade>=@from AND x.Vade<=@cardEnd ORDER BY x.Vade,x.ID";
        // @until is the day after To, so "< @until" covers all of the last day. Card due dates use
        // the inclusive bound @cardEnd at 23:59:59 of To.
        var movements=await Rows(movementSql,ct,("@account",query.AccountId),("@from",from.Date),("@until",to.Date.AddDays(1)),("@cardEnd",to.Date.AddHours(23).AddMinutes(59).AddSeconds(59)),("@currency",query.Currency),("@recorded",query.Recorded));
        var accountIds=accounts.Select(r=>I(r,"id")).ToHashSet();
        // Movements must also pass Visible and belong to one of the filtered accounts; with
        // AccountId 0 in bank mode, this limits them to accounts of the chosen types and currency.
        movements=movements.Where(Visible).Where(r=>accountIds.Contains(I(r,mode=="cash"?"KasaId":mode=="bank"?"BankaId":"KrediKartId"))).ToList();
        var carries=new List<Dictionary<string,object?>>();
        if(mode!="card")
        {
            var table=mode=="cash"?"KasaDevirOnayliTutarlar":"BankaDevirOnayliTutarlar";
            var key=mode=="cash"?"KasaId":"BankaHesapId";
            // The general bank carry (all accounts, stored under account id 0) is read only after
            // every such carry has been tied to exactly one company.
            if(mode=="bank"&&query.AccountId==0)await ValidateGeneralCarries(ct);
            // Carries are loaded when some account is visible or a general bank view is requested,
            // and for bank only when types are selected. General bank carries count only if a
            // matching log row for this company exists.
            if((accounts.Count>0||(mode=="bank"&&query.AccountId==0))&&(mode!="bank"||types.Length>0))carries=await Rows($"SELECT d.* FROM dbo.{table} d{lockHint} WHERE d.{key}=@account {(mode=="bank"&&query.AccountId==0?"AND EXISTS(SELECT 1 FROM dbo.Log l WHERE l.KayitId=d.Id AND l.SirketKodu=@company AND l.ModuleNo=1 AND l.ProgramNo=1 AND l.Ekleme=1 AND l.Header LIKE N'%Banka Kapanış Devri Onaylandı%') "  : "")}ORDER BY d.Tarih,d.Id",ct,("@account",query.AccountId));
        }
        // The version covers scope, mode, normalised filter and every loaded row, so any change to
        // them between Read and Command changes it.
        return new Snapshot(accounts,currencies,movements,carries,query,CompanyCreditCardStore.Version(new{ctx.Scope,mode,filter=query,accounts,movements,carries}));
    }
    /// <summary>
    /// Missing columns fall back to the row readers' defaults; KayitTarihi stays null when it is
    /// not a DateTime.
    /// </summary>
    static FinanceApprovalMovement Movement(Dictionary<string,object?> row)=>new(I(row,"ID"),D(row,"Tarih"),row.GetValueOrDefault("KayitTarihi") as DateTime?,N(row,"Borc"),N(row,"Alacak"),N(row,"Komisyon"),I(row,"Turu"),N(row,"DovizTutar"),N(row,"DovizKuru"),B(row,"Onaylandi"));
    internal async Task<object> Read(string mode,FinanceApprovalQuery filter,bool history,CancellationToken ct)
    {
        if(history)
        {
            // History is limited to admins and is not offered for cards.
            if(!ctx.Admin||mode=="card")throw new ErpAccessDeniedException();
            if(mode=="bank"&&filter.AccountId==0)await ValidateGeneralCarries(ct);
            // Cash history joins the cash card. Bank history keeps carries whose account exists,
            // plus general carries (id 0) that have a confirming log row for this company.
            var rows=await Rows(mode=="cash"?"SELECT d.*,k.KasaKodu,k.Adi KasaAdi,k.YetkiKodu FROM dbo.KasaDevirOnayliTutarlar d\r\nJOIN dbo.KasaKartlari k ON k.ID=d.KasaId AND k.SirketKodu=@company\r\nWHERE (@account=0 OR d.KasaId=@account) ORDER BY d.Tarih,d.Id":"SELECT d.*,CASE WHEN d.BankaHesapId=0 THEN N'0' ELSE k.HesapKodu END HesapKodu,\r\n  CASE WHEN d.BankaHesapId=0 THEN N'Tüm bankalar (TL toplam)' ELSE k.HesapAdi END HesapAdi,k.YetkiKodu\r\nFROM dbo.BankaDevirOnayliTutarlar d LEFT JOIN dbo.BankaHesaplari k ON k.ID=d.BankaHesapId AND k.SirketKodu=@company\r\nWHERE (@account=0 OR d.BankaHesapId=@account) AND (k.ID IS NOT NULL OR (d.BankaHesapId=0 AND\r\n  EXISTS(SELECT 1 FROM dbo.Log l WHERE l.KayitId=d.Id AND l.SirketKodu=@company AND l.ModuleNo=1 AND l.ProgramNo=1 AND l.Ekleme=1 AND l.Header LIKE N'%Banka Kapanış Devri Onaylandı%')))\r\nORDER BY d.Tarih,d.Id",ct,("@account",filter.AccountId));
            return new{items=rows.Where(Visible).Select(Wire),success=true};
        }
        var snapshot=await Load(mode,filter,ct);
        return Present(mode,snapshot,history);
    }
    object Present(string mode,Snapshot snapshot,bool history)
    {
        // From and To are non-null here because Load fills both.
        var q=snapshot.Filter;var from=q.From!.Value;var to=q.To!.Value;var bank=mode=="bank";
        // Opening carry: the latest carry dated before From (for cash, before From plus one
        // second), with ties broken by highest Id.
        var previous=snapshot.Carries.Where(r=>D(r,"Tarih")<(mode=="cash"?from.AddSeconds(1):from)).OrderByDescending(r=>D(r,"Tarih")).ThenByDescending(r=>I(r,"Id")).FirstOrDefault();
        // Closing carry: one stamped within To's day up to one second past midnight, which
        // includes the 23:59:59 stamp Command writes. Bank picks by Id alone, cash by date then
        // Id.
        var exact=snapshot.Carries.Where(r=>D(r,"Tarih")>=to&&D(r,"Tarih")<to.AddDays(1).AddSeconds(1)).OrderByDescending(r=>bank?DateTime.MinValue:D(r,"Tarih")).ThenByDescending(r=>I(r,"Id")).FirstOrDefault();
        var useCarry=mode=="cash"||(bank&&FinanceApprovalRules.UsesBankCarry(q.Recorded,q.Currency,q.AccountId,q.Types.Split(',',StringSplitOptions.RemoveEmptyEntries).Length));
        // Both carry tables keep the amount in KasaOnayliTutar.
        var carry=useCarry&&previous is not null?new FinanceApprovalCarry(I(previous,"Id"),D(previous,"Tarih"),N(previous,"KasaOnayliTutar")):null;
        // Cards have no running balance: opening and closing are zero and the balance map is
        // empty.
        var balance=mode=="card"?new FinanceApprovalBalance(0,0,new Dictionary<int,decimal>()):FinanceApprovalRules.Calculate(
            snapshot.Movements.Select(Movement),
            from,to,bank,bank&&q.Recorded,bank&&q.Currency>1,carry);
        // A stored closing is adopted for cash, and for bank only when the currency is 1 or lower.
        var closingAdopted=exact is not null&&(!bank||q.Currency<=1);
        // The stored amount replaces the calculated closing unless the bank view is by recorded
        // date; calculatedClosing is still returned separately.
        var storedClosing=closingAdopted&&(!bank||!q.Recorded)?N(exact!,"KasaOnayliTutar"):balance.Closing;
        // Non-card movements are listed only if the calculator returned a balance for their ID.
        // The Unapproved flag further hides approved rows.
        var visible=history?snapshot.Carries:snapshot.Movements.Where(r=>mode=="card"||balance.Balances.ContainsKey(I(r,"ID"))).Where(r=>!q.Unapproved||!B(r,"Onaylandi")).Select(r=>{
            var fields=(mode=="card"
                        ?"ID,Tarih,Vade,Tutar,TaksitNo,Aciklama,Odendi,OdenenTutar,Onaylandi,OnayTarihi,Onaylayan,No,KartAdi,KartSon4No,CariAdi,ProjeAdi"
                        :"ID,Tarih,KayitTarihi,No,Turu,Aciklama,EkAciklama,DovizTuru,DovizTuruAciklamasi,Borc,Alacak,Onaylandi,OnayTarihi,Onaylayan,EmaneteAlindi,BankaHesabi,Hesap").Split(',');
            // Only whitelisted columns are copied, matched case-insensitively, so joined access
            // columns and raw amounts outside the list are never exposed.
            var value=r.Where(p=>fields.Contains(p.Key,StringComparer.OrdinalIgnoreCase)).ToDictionary(p=>p.Key,p=>p.Value,StringComparer.OrdinalIgnoreCase);
            value["id"]=r["ID"];
            if(mode=="card")
            {
                // For cards, Tarih shows the voucher date instead of the detail row's own date.
                value["Tarih"]=r["FisTarih"];
                value["OnayDurum"]=B(r,"Onaylandi")?"Onaylı":"Onay Bekliyor";
                // OdemeDurum is empty when Odendi is not a bool.
                value["OdemeDurum"]=r.GetValueOrDefault("Odendi") is bool paid?(paid?"Ödendi":"Bekliyor"):"";
            }
            else{
                // The lookup cannot miss, because the filter above kept only IDs present in
                // Balances.
                value["Bakiye"]=balance.Balances[I(r,"ID")];
                value["TuruAciklamasi"]=bank?BankRules.TypeName(I(r,"Turu")):CashRules.TypeName(I(r,"Turu"));
                if(bank)
                {
                    // Rows without a recorded date show their transaction date instead.
                    value["KayitTarihi"]=r.GetValueOrDefault("KayitTarihi")??r["Tarih"];
                    if(q.Currency>1)
                    {
                        // For a foreign currency, Borc and Alacak are replaced by the amounts
                        // BankRules.ForeignAmounts derives from the row's DovizTutar.
                        var amounts=BankRules.ForeignAmounts(N(r,"Borc"),N(r,"Alacak"),q.Currency,N(r,"DovizTutar"));
                        value["Borc"]=amounts.Foreign;value["Alacak"]=amounts.ForeignCredit;
                    }
                }
            }
            return value;
        }).ToList();
        // Amounts go out as invariant-culture strings; closing is the stored or calculated figure
        // and calculatedClosing is always the calculated one.
        return new{adoptedBySource=false,company=ctx.Scope,version=snapshot.Version,filter=q,movements=visible.Select(Wire),accounts=snapshot.Accounts.Select(Wire),currencies=snapshot.Currencies.Select(Wire),opening=balance.Opening.ToString(System.Globalization.CultureInfo.InvariantCulture),closing=storedClosing.ToString(System.Globalization.CultureInfo.InvariantCulture),calculatedClosing=balance.Closing.ToString(System.Globalization.CultureInfo.InvariantCulture),closingAdopted,canApprove=ctx.CanApprove,canPreapproveClosing=ctx.Admin,history,currentCarry=previous is null?null:Wire(previous),exactCarry=exact is null?null:Wire(exact),source="transaction"};
    }
    async Task<int> Write(string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct)
    {
        // The values are checked against the table's schema first, with id 0 passed as the
        // new-record flag, and only then written.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(cx,transaction,table,timeout,ct),values,id==0);
        return await SqlRecordWriter.Write(cx,transaction,table,key,id,values,timeout,ct);
    }
    async Task ValidateGeneralCarries(CancellationToken ct)
    {
        // Finds any general bank carry whose confirming log rows name zero companies or more than
        // one.
        var rows=await Rows("SELECT TOP(1) d.Id FROM dbo.BankaDevirOnayliTutarlar d\r\nWHERE d.BankaHesapId=0 AND (SELECT COUNT(DISTINCT l.SirketKodu) FROM dbo.Log l\r\n  WHERE l.KayitId=d.Id AND l.ModuleNo=1 AND l.ProgramNo=1 AND l.Ekleme=1\r\n    AND NULLIF(l.SirketKodu,N'') IS NOT NULL AND l.Header LIKE N'%Banka Kapanış Devri Onaylandı%')<>1",ct);
        // Such a carry cannot be assigned to a company, so the general total is refused and only
        // single-account views remain usable.
        if(rows.Count>0)throw new CardRuleException("Tüm bankalar için eski kapanış devirlerinden birinin şirketi mevcut ERP işlem loglarından doğrulanamıyor. Şirket eşlemesi çözülmeden genel devir toplamı güvenle hesaplanamıyor; tek banka hesabı üzerinden çalışabilirsiniz.");
    }
    internal async Task<object> Command(string mode,FinanceApprovalCommand input,CancellationToken ct)
    {
        // Ids must be distinct and positive, with at most 1000. An empty list passes here; closing
        // requires it and the other actions reject it later.
        if(!input.Confirmed||input.Ids==null||input.Ids.Length>1000||input.Ids.Any(id=>id<=0)||input.Ids.Distinct().Count()!=input.Ids.Length)throw new ArgumentException("Geçerli kayıtları seçip işlemi onaylayın.");
        // Cards support only approve.
        if(input.Action is not ("approve" or "unapprove" or "closing" or "entrust")||(mode=="card"&&input.Action!="approve"))throw new ArgumentException("Onaylama komutu bu ekranda desteklenmiyor.");
        if(input.Scope!=ctx.Scope||!ctx.CanApprove)throw new ErpAccessDeniedException();
        // Cash approve and unapprove each take exactly one movement.
        if(mode=="cash"&&input.Action is "approve" or "unapprove"&&input.Ids.Length!=1)throw new ArgumentException("Kasa onayı tek hareket için uygulanır.");
        // Serializable isolation together with the lock hints in Load keeps the reloaded rows from
        // changing until commit.
        using var tx=(SqlTransaction)await cx.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try{
            // Set before Load so the snapshot queries join the transaction and take their locks.
            transaction=tx;
            async Task Log(int id,string text,bool added=false)=>await ErpBusinessLog.Write(cx,tx,timeout,ctx.Bank.Company,ctx.Bank.UserId,ctx.Bank.UserName,1,1,id,text,added,ct);
            var snapshot=await Load(mode,input.Filter,ct);
            // The request is rejected when movements, carries or the filter scope differ from what
            // the client last read.
            if(snapshot.Version!=input.Version)throw new CardRuleException("Hareketler, devir veya filtre kapsamı değişti. Listeyi yenileyip tekrar deneyin.");
            var q=snapshot.Filter;var table=mode=="cash"?"KasaFisleri":mode=="bank"?"BankaHareketleri":"KrediKartHarcamaDetay";
            var from=q.From!.Value;var to=q.To!.Value;var count=0;
            if(input.Action=="closing")
            {
                if(!ctx.Admin)throw new ErpAccessDeniedException();
                // A closing takes no movement ids; cash needs a specific account and bank needs at
                // least one type.
                if(input.Ids.Length!=0||(mode=="cash"&&q.AccountId<=0)||(mode=="bank"&&q.Types.Length==0))throw new ArgumentException("Kapanış için hesap kapsamı seçin.");
                // A carry already stamped on To's day blocks a second one, using the same window
                // as Present.
                if(snapshot.Carries.Any(r=>D(r,"Tarih")>=to&&D(r,"Tarih")<to.AddDays(1).AddSeconds(1)))throw new CardRuleException("Bu dönem için onaylı kapanış devri zaten mevcut. Onaylı devir silinemez veya değiştirilemez.");
                // The carry is stamped 23:59:59 on To, so Present finds it as the exact carry for
                // To and as the opening carry for ranges starting the next day.
                var values=new Dictionary<string,object?>{[mode=="cash"?"KasaId":"BankaHesapId"]=q.AccountId,["Tarih"]=to.AddHours(23).AddMinutes(59).AddSeconds(59),["KasaOnayliTutar"]=input.Closing,["Onaylayan"]=ctx.Bank.UserName+" · Web App"};
                // A general bank carry uses the filter currency; an account carry uses the
                // account's currency, or the filter currency when that is 0 or missing.
                if(mode=="bank")values["DovizTuru"]=q.AccountId==0?q.Currency:I(snapshot.Accounts.Single(r=>I(r,"id")==q.AccountId),"DovizTuru")is var bankCurrency and >0?bankCurrency:q.Currency;
                var id=await Write(mode=="cash"?"KasaDevirOnayliTutarlar":"BankaDevirOnayliTutarlar","Id",0,values,ct);
                await Log(id,mode=="cash"?"Kasa Kapanış Devri Onaylandı":"Banka Kapanış Devri Onaylandı",true);
                count=1;
            }
            else{
                // Every id must match a movement in the locked, visible snapshot; missing ids, or
                // none at all, are treated as an access violation.
                var rows=snapshot.Movements.Where(r=>input.Ids.Contains(I(r,"ID"))).ToList();
                if(rows.Count!=input.Ids.Length||rows.Count==0)throw new ErpAccessDeniedException();
                foreach(var row in rows)
                {
                    // Each row is checked again against the range using the same date the filter
                    // used: Vade for cards, the recorded date (falling back to Tarih) for bank by
                    // recorded date, and Tarih otherwise.
                    var date=mode=="card"?D(row,"Vade"):(mode=="bank"&&q.Recorded?row.GetValueOrDefault("KayitTarihi") as DateTime? ?? D(row,"Tarih"):D(row,"Tarih"));
                    if(date<from||date>=to.AddDays(1)||(q.Unapproved&&B(row,"Onaylandi")))throw new CardRuleException("Seçili hareket filtre kapsamından çıktı. Listeyi yenileyin.");
                }
                if(input.Action=="entrust")
                {
                    if(rows.Count!=1)throw new ArgumentException("Emanete göndermek için tek hareket seçin.");
                    var row=rows[0];if(B(row,"EmaneteAlindi"))throw new CardRuleException("Bu hareket zaten emanete alınmış.");
                    var id=I(row,"ID");var kind=mode=="cash"?"Kasa":"Banka";var marker=(mode=="cash"?"Kasa Fiş Id:":"Banka Hareket Id:")+id;
                    // Open entries are found by the source marker inside Aciklama, under update
                    // locks, so a concurrent send waits for this transaction.
                    var existing=await Rows("SELECT Id FROM dbo.EmanetTakibiKasaBanka WITH(UPDLOCK,HOLDLOCK) WHERE Tur=@kind AND CHARINDEX(@marker,Aciklama)>0 AND ISNULL([Kapatıldı],0)=0",ct,("@kind",kind),("@marker",marker));
                    if(existing.Count>0&&!input.RepeatConfirmed)throw new CardRuleException("Açık emanet kaydı var. Tekrar gönderimi ayrıca onaylayın.");
                    // The source account is always in the snapshot, because movements were
                    // filtered to visible accounts.
                    var account=snapshot.Accounts.Single(c=>I(c,"id")==I(row,mode=="cash"?"KasaId":"BankaId"));
                    var description=$"{marker} | No:{S(row,"No")} | {S(account,"code")} - {S(account,"name")} | {S(row,"Aciklama")}";
                    // Cut to 500 characters before writing.
                    if(description.Length>500)description=description[..500];
                    var debit=N(row,"Borc");var credit=N(row,"Alacak");
                    // In a foreign-currency bank view, the entry records the foreign amounts shown
                    // to the user.
                    if(mode=="bank"&&q.Currency>1){var foreign=BankRules.ForeignAmounts(debit,credit,q.Currency,N(row,"DovizTutar"));debit=foreign.Foreign;credit=foreign.ForeignCredit;}
                    var now=DateTime.Now;
                    // count briefly holds the new entry's Id for the log below and is then reset
                    // to 1.
                    count=await Write("EmanetTakibiKasaBanka","Id",0,new(){["Tarih"]=row["Tarih"],["EmaneteAktarimTarihi"]=now,["Tur"]=kind,["Aciklama"]=description,["Borc"]=debit,["Alacak"]=credit,["Kapatıldı"]=false,["Onaylandi"]=false,["OnayTarihi"]=null,["Onaylayan"]=null},ct);
                    await Write(table,"ID",id,new(){["EmaneteAlindi"]=true,["EmaneteAlinmaZamani"]=now,["EmaneteAlan"]=ctx.Bank.UserName+" · Web App"},ct);
                    await Log(count,kind+" Hareketi Emanete Gönderildi · Kaynak ID: "+id,true);count=1;
                }
                else foreach(var row in rows){
                    var approved=input.Action=="approve";
                    // Already approved card rows are skipped and not counted.
                    if(mode=="card"&&B(row,"Onaylandi"))continue;
                    await Write(table,"ID",I(row,"ID"),new(){["Onaylandi"]=approved,["OnayTarihi"]=approved?DateTime.Now:null,["Onaylayan"]=approved?ctx.Bank.UserName+" · Web App":null},ct);
                    await Log(I(row,"ID"),(mode=="cash"?"Kasa Fişi":mode=="bank"?"Banka Hareketi":"Kredi Kartı Harcama Detayı")+(approved?" Onaylandı":" Onayı İptal Edildi"));count++;
                }
            }
            // Without this commit, disposing tx rolls back every write and log entry made above.
            await tx.CommitAsync(ct);
            return new{count};
        }finally{transaction=null;}
    }
    /// <summary>
    /// One loaded state: visible accounts, currencies, movements, carries, the normalised filter
    /// and the version built from them.
    /// </summary>
    internal sealed record Snapshot(List<Dictionary<string,object?>> Accounts,List<Dictionary<string,object?>> Currencies,List<Dictionary<string,object?>> Movements,List<Dictionary<string,object?>> Carries,FinanceApprovalQuery Filter,string Version);
}
