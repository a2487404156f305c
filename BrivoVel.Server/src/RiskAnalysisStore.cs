/*
 * Reads, computes, reports, saves and deletes risk analysis records for one company, all inside a
 * connection and transaction supplied by the caller. Every query goes through Query, which always
 * binds @company. Every customer card is read through Card, which first runs the customer check
 * with the access value. Candidates picks customer ids by a method, Calculate builds one analysis
 * line per customer, and Save writes a draft's header and detail lines after Scope has checked
 * each customer. Open builds a version string from the stored rows, and Save and Delete compare
 * against it so a changed record fails with 409.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// The constructor values are shared by every method: timeout is set on each command, and access is
/// passed to the customer check inside Card.
/// </summary>
internal sealed class RiskAnalysisStore(SqlConnection connection, SqlTransaction tx, string company, int timeout, CustomerAccess access)
{
    internal Task<List<Dictionary<string, object?>>> Query(string sql, CancellationToken ct, params (string, object?)[] p) => SqlRowReader.Read(connection, tx, sql, timeout, ct, [(new("@company", company)), .. p]);
    /// <summary>
    /// A missing key or a null value gives 0. Anything else goes through Convert.ToDecimal, so a
    /// non-numeric string throws.
    /// </summary>
    internal static decimal N(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is { } v ? Convert.ToDecimal(v) : 0;
    /// <summary>
    /// The decimal-to-int cast truncates toward zero, so 7.9 gives 7. A value outside int range
    /// throws OverflowException.
    /// </summary>
    internal static int I(Dictionary<string, object?> r, string key) => (int)N(r, key);
    internal static string S(Dictionary<string, object?> r, string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? "";
    /// <summary>
    /// Maps a raw row onto RiskAnalysisLine by a JSON round trip, so a value only carries over when
    /// its key matches a property name. The row is copied first so the caller's dictionary is not
    /// changed.
    /// </summary>
    internal static RiskAnalysisLine Line(Dictionary<string, object?> row)
    {
        var values = new Dictionary<string, object?>(row);
        // Only properties typed exactly decimal, int or string get a default. System.Text.Json
        // throws on null for non-nullable value types, which is why 0 is filled in. Other types
        // keep null.
        foreach (var p in typeof(RiskAnalysisLine).GetProperties())
        {
            if(values.GetValueOrDefault(p.Name)==null)
            {
                if(p.PropertyType==typeof(decimal))values[p.Name]=0m;
                else if(p.PropertyType==typeof(int))values[p.Name]=0;
                else if(p.PropertyType==typeof(string))values[p.Name]="";
            }
        }
        // Default serializer options match names case-sensitively and ignore unknown keys, so
        // extra columns in the row are dropped.
        return System.Text.Json.JsonSerializer.Deserialize<RiskAnalysisLine>(System.Text.Json.JsonSerializer.Serialize(values))!;
    }
    /// <summary>
    /// Loads the card of every group member and of the line's own customer, once each, so the
    /// access check in Card runs for all of them. The cards themselves are discarded.
    /// </summary>
    internal async Task Scope(RiskAnalysisLine row, CancellationToken ct)
    {
        foreach (var id in row.MemberIds.Append(row.CariId).Distinct()) await Card(id, ct);
    }
    /// <summary>
    /// Runs the access check before reading. Single throws when no card, or more than one card, has
    /// this id in the company, so an unknown id fails here.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Card(int id,CancellationToken ct)
    {
        await new CustomerInspectionStore(connection,company,timeout).Customer(id,access,tx,ct);
        return (await Query("SELECT c.*,p.Kodu ProjeKodu,(SELECT TOP(1) Adi FROM dbo.CariGruplari WHERE SirketKodu=@company AND GrupKodu=c.GrupKodu) CariGrupAdi FROM dbo.Cariler c LEFT JOIN dbo.ProjeKodlari p ON p.Id=c.ProjeId AND p.SirketKodu=c.SirketKodu WHERE c.SirketKodu=@company AND c.CariId=@id",ct,("@id",id))).Single();
    }
    /// <summary>
    /// Returns every header of the company in Id order, each with its number of detail rows in
    /// KayitSaiyisi.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> List(CancellationToken ct)
        => await Query("SELECT h.*,(SELECT COUNT(*) FROM dbo.RiskAnalizDetayi d WHERE d.RiskAnalizId=h.Id) KayitSaiyisi FROM dbo.RiskAnalizTakibi h WHERE h.SirketKodu=@company ORDER BY h.Id", ct);
    /// <summary>
    /// HOLDLOCK keeps the header and detail rows locked until the transaction ends, so the version
    /// taken here stays valid for a Save or Delete later in the same transaction.
    /// </summary>
    internal async Task<(Dictionary<string,object?> Header, RiskAnalysisLine[] Rows, string Version)> Open(int id, CancellationToken ct)
    {
        var headers=await Query("SELECT * FROM dbo.RiskAnalizTakibi WITH(HOLDLOCK) WHERE SirketKodu=@company AND Id=@id",ct,("@id",id));
        // Zero or several matching headers both give 404.
        if(headers.Count!=1)throw new CardRuleException("Risk analiz kaydı bulunamadı.",404);
        var details=await Query("SELECT d.* FROM dbo.RiskAnalizDetayi d WITH(HOLDLOCK) JOIN dbo.RiskAnalizTakibi h ON h.Id=d.RiskAnalizId WHERE h.SirketKodu=@company AND h.Id=@id ORDER BY d.Id",ct,("@id",id));
        // The version is computed from the raw stored rows, before any card fields are added, so
        // only stored values affect it.
        string version=AccountingVoucherStore.Version(new{header=headers[0],rows=details});
        var lines=new List<RiskAnalysisLine>();
        foreach(var row in details)
        {
            // Each detail row reloads its customer card, which also repeats the access check.
            // Code, name, project and group come from the current card, not from stored detail
            // columns.
            var card=await Card(I(row,"CariId"),ct);
            var line=Line(row) with{CariKodu=S(card,"Kodu"),CariAdi=S(card,"Adi"),ProjeKodu=S(card,"ProjeKodu"),CariGrupKodu=S(card,"GrupKodu"),CariGrupAdi=S(card,"CariGrupAdi")};
            // RiskAsimi is recomputed from the line instead of taking the stored value.
            lines.Add(line with{RiskAsimi=RiskAnalysisRules.Excess(line)});
        }
        return (headers[0],lines.ToArray(),version);
    }
    /// <summary>
    /// Loads the card first, which runs the access check, then reads this customer's detail rows
    /// across all headers, newest header date first.
    /// </summary>
    internal async Task<object> History(int id,CancellationToken ct)
    {
        var card=await Card(id,ct);
        var rows=await Query("SELECT d.*,h.Tarih,h.Aciklama FROM dbo.RiskAnalizDetayi d JOIN dbo.RiskAnalizTakibi h ON h.Id=d.RiskAnalizId WHERE h.SirketKodu=@company AND d.CariId=@id ORDER BY h.Tarih DESC,d.Id DESC",ct,("@id",id));
        // Line(r) reads the original values before any overwrite. SiparisRiski is then replaced
        // with the sum of both order risks, so 100 and 25 give 125. ToplamRisk and CiroyaOranYuzde
        // are added from RiskAnalysisRules.
        foreach(var r in rows){var x=Line(r);r["SiparisRiski"]=x.SiparisRiski+x.SiparisRiskiSerbest;r["ToplamRisk"]=RiskAnalysisRules.HistoryTotal(x);r["CiroyaOranYuzde"]=RiskAnalysisRules.HistoryRatio(x);}
        // Rows whose Tarih is not a DateTime are left out of the chart. Per month, turnover is the
        // largest value and risk is the sum: two rows with turnover 10 and 12 and risk 5 and 7
        // give 12 and 12. The yyyy-MM keys sort in date order.
        var months=rows.Where(r=>r["Tarih"] is DateTime).GroupBy(r=>((DateTime)r["Tarih"]!).ToString("yyyy-MM")).OrderBy(g=>g.Key)
            .Select(g=>new{Ay=g.Key,AylikOrtCiro=g.Max(r=>N(r,"AylikOrtCirosu")),ToplamRisk=g.Sum(r=>N(r,"ToplamRisk"))});
        return new{Cari=new{Id=id,Kodu=S(card,"Kodu"),Adi=S(card,"Adi")},KayitlarHistory=rows,Grafik=months};
    }
    /// <summary>
    /// Returns (customer id, note, amount) tuples. Only the clipboard method can give a non-zero
    /// amount or a note supplied by the user.
    /// </summary>
    internal async Task<List<(int CariId,string Note,decimal Amount)>> Candidates(RiskAnalysisRequest f,DateTime now,CancellationToken ct)
    {
        switch(f.Method)
        {
            case "orders":
                // Distinct customers with Turu 2 and Durumu 0 orders dated on or after the day of
                // OrderFrom.
                var orders=await Query("SELECT DISTINCT CariId FROM dbo.Siparisler WHERE SirketKodu=@company AND Turu=2 AND Durumu=0 AND Tarih>=@date AND CariId IS NOT NULL",ct,("@date",f.OrderFrom.Date));
                return orders.Select(r=>(I(r,"CariId"),"Siparişten Analiz",0m)).ToList();
            case "debt": case "top":
                // Leaves out cards flagged PotansiyelMusteri=1. The inner join also drops
                // customers without movements. The "top" method uses a minimum of 0 and then keeps
                // the first 100, ordered by balance descending and then CariId.
                var debt=await Query("SELECT c.CariId,SUM(h.Borc-h.Alacak) Bakiye FROM dbo.Cariler c JOIN dbo.CariHareketleri h ON h.CariId=c.CariId AND h.SirketKodu=c.SirketKodu WHERE c.SirketKodu=@company AND (c.PotansiyelMusteri<>1 OR c.PotansiyelMusteri IS NULL) GROUP BY c.CariId HAVING SUM(h.Borc-h.Alacak)>=@minimum ORDER BY Bakiye DESC,c.CariId",ct,("@minimum",f.Method=="top"?0m:f.Minimum));
                return debt.Take(f.Method=="top"?100:int.MaxValue).Select(r=>(I(r,"CariId"),f.Method=="top"?"Cari Borç Top 100 Analiz":"Cari Tutarsal Analiz",0m)).ToList();
            case "invoices":
                // The @dispatch=1 test turns the second branch off in SQL when IncludeDispatch is
                // false, so only invoices are returned.
                var docs=await Query("SELECT CariId,Tarih,No,BelgeNo,0 Dispatch FROM dbo.Belgeler WHERE SirketKodu=@company AND Turu IN(7,8,9) AND Durumu=0 AND CariId IS NOT NULL "
                    +"UNION ALL SELECT CariId,Tarih,No,BelgeNo,1 Dispatch FROM dbo.MalzemeFisleri WHERE @dispatch=1 AND SirketKodu=@company AND Turu IN(13,17,18) AND Durumu=0 AND COALESCE(FaturaId,0)=0 AND CariId IS NOT NULL",ct,("@dispatch",f.IncludeDispatch));
                // After Within filters the rows, invoice rows (Dispatch 0) sort first. A customer
                // with both kinds of document therefore gets the invoice note. Each customer
                // appears once.
                return docs.Where(r=>Within(r,f)).OrderBy(r=>I(r,"Dispatch")).ThenBy(r=>I(r,"CariId"))
                    .GroupBy(r=>I(r,"CariId")).Select(g=>(g.Key,I(g.First(),"Dispatch")==1?"Faturalanmamış İrsaliyeden Analiz":"Faturadan Analiz",0m)).ToList();
            case "clipboard":
                // n counts only non-empty lines, because of the split option below, so error line
                // numbers skip blank lines.
                var result=new List<(int,string,decimal)>();int n=0;
                // Removing CR lets both CRLF and LF input split into the same lines.
                foreach(var l in (f.Clipboard??"").Replace("\r","").Split('\n',StringSplitOptions.RemoveEmptyEntries))
                {
                    // Cells are tab-separated in the order: customer code, note, amount.
                    n++;var cells=l.Split('\t');
                    // A line with a blank code is skipped but still counted.
                    if(cells.Length<1||string.IsNullOrWhiteSpace(cells[0]))continue;
                    decimal amount=0;
                    // The amount is parsed with tr-TR number rules, so "1.234,56" gives 1234.56. A
                    // missing or blank third cell leaves 0, and an unparsable one throws with the
                    // line number.
                    if(cells.Length>2&&!string.IsNullOrWhiteSpace(cells[2])&&!decimal.TryParse(cells[2],System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),out amount))throw new ArgumentException($"Pano {n}. satır: tutar geçersiz.");
                    // The code is trimmed and matched exactly. A code with no card is skipped
                    // without error. Results keep clipboard order, and duplicates stay.
                    var found=await Query("SELECT CariId FROM dbo.Cariler WHERE SirketKodu=@company AND Kodu=@code",ct,("@code",cells[0].Trim()));
                    if(found.Count>1)throw new ArgumentException("Cari kodu tekil değil: "+cells[0]);
                    if(found.Count==1)result.Add((I(found[0],"CariId"),cells.Length>1?cells[1]:"",amount));
                }
                return result;
            default:throw new ArgumentException("Risk analiz yöntemi geçersiz.");
        }
    }
    /// <summary>
    /// Rows with no DateTime Tarih never match. Dates are compared by day, and both bounds are
    /// inclusive.
    /// </summary>
    internal static bool Within(Dictionary<string,object?> r,RiskAnalysisRequest f)
    {
        DateTime date;
        if(r.GetValueOrDefault("Tarih") is DateTime x)date=x;
        else return false;
        // Uses No, and falls back to BelgeNo when No is blank.
        var no=string.IsNullOrWhiteSpace(S(r,"No"))?S(r,"BelgeNo").Trim():S(r,"No").Trim();
        // A row with no number fails as soon as either number bound is set.
        if(no.Length==0&&(!string.IsNullOrWhiteSpace(f.NoFrom)||!string.IsNullOrWhiteSpace(f.NoTo)))return false;
        // Numbers compare as ordinal text, ignoring case, not as numbers: "A10" sorts before "A9",
        // so a range from A2 to A9 excludes A10.
        return(!f.From.HasValue||date.Date>=f.From.Value.Date)
            && (!f.To.HasValue||date.Date<=f.To.Value.Date)
            && (string.IsNullOrWhiteSpace(f.NoFrom)||string.Compare(no,f.NoFrom.Trim(),StringComparison.OrdinalIgnoreCase)>=0)
            && (string.IsNullOrWhiteSpace(f.NoTo)||string.Compare(no,f.NoTo.Trim(),StringComparison.OrdinalIgnoreCase)<=0);
    }
    /// <summary>
    /// With group set, a seed tax number longer than 7 characters selects every company card with
    /// that VergiNo. If the tax number is empty and TckNo is longer than 7, the match uses TckNo
    /// instead. Otherwise only the seed is used.
    /// </summary>
    internal async Task<RiskAnalysisLine> Calculate(int id, string note, decimal free, bool group, DateTime now, CancellationToken ct)
    {
        var seed=await Card(id,ct);
        var ids=new[]{id};
        if(group)
        {
            var tax=S(seed,"VergiNo");var personal=S(seed,"TckNo");
            var key=tax.Length>7?"VergiNo":(tax.Length==0&&personal.Length>7?"TckNo":null);
            if(key!=null)
            {
                // key is always one of two literal column names, and the compared value is bound
                // as a parameter.
                var rows=await Query($"SELECT CariId FROM dbo.Cariler WHERE SirketKodu=@company AND {key}=@tax ORDER BY CariId",ct,("@tax",key=="VergiNo"?tax:personal));
                ids=rows.Select(r=>I(r,"CariId")).ToArray();
            }
        }
        var cards=new List<Dictionary<string,object?>>();
        // Loading each member through Card repeats the access check for every grouped customer.
        foreach(var cid in ids) cards.Add(await Card(cid,ct));
        // Members are ordered by CariId, so the first card, which supplies code, name and manager
        // note, can differ from the seed. The seed supplies the group code and name.
        var first=cards.First();
        decimal limit=0,account=0,checks=0,notes=0,checkCiro=0,noteCiro=0,dispatch=0,orders=0,guarantees=0,turnover=0,overdue=0,overdueWeighted=0,balanceWeighted=0;
        foreach(var c in cards)
        {
            var cariId=I(c,"CariId");
            var r=await CustomerRiskReader.Breakdown(connection,tx,company,cariId,timeout,ct,now.Date);
            // Sums each member's breakdown. Endorsed amounts are held apart: checks of 500 with
            // 200 endorsed give CekRiski 300 and CekRiskiCiro 200. Guarantees add received and
            // given.
            limit+=N(r,"riskLimit");account+=N(r,"analysisAccount");checkCiro+=N(r,"checkCiro");noteCiro+=N(r,"noteCiro");checks+=N(r,"checks")-N(r,"checkCiro");notes+=N(r,"notes")-N(r,"noteCiro");dispatch+=N(r,"dispatches");orders+=N(r,"orders");guarantees+=N(r,"received")+N(r,"given");turnover+=N(r,"turnover");
            var movements=await Query("SELECT ID,Vade,Borc,Alacak FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id ORDER BY Vade",ct,("@id",cariId));
            var maturity=RiskAnalysisRules.Maturity(movements.Select(m=>new RiskMovement(I(m,"ID"),m["Vade"] as DateTime?,m["Borc"] is { } d?Convert.ToDecimal(d):null,m["Alacak"] is { } k?Convert.ToDecimal(k):null)),now);
            // Each member adds its amount times the days from today to its date. For example, 1000
            // overdue 30 days gives -30000, and 3000 overdue 10 days gives -30000. Divided by the
            // total of 4000, that is -15 days.
            overdue+=maturity.Overdue;if(maturity.Overdue!=0)overdueWeighted+=(decimal)(maturity.OverdueDate-now.Date).TotalDays*maturity.Overdue;if(maturity.Balance!=0)balanceWeighted+=(decimal)(maturity.AverageDate-now.Date).TotalDays*maturity.Balance;
        }
        // overdueDays is divided only when the overdue total is positive. averageDays is divided
        // by the summed analysisAccount, only when it is non-zero. Otherwise each is 0.
        decimal overdueDays=overdue>0?overdueWeighted/overdue:0,averageDays=account!=0?balanceWeighted/account:0;
        // With no overdue total, or a zero account, the date fields become DateTime.MaxValue,
        // which Write stores as the largest value the datetime column type allows.
        var line=new RiskAnalysisLine{MemberIds=ids,CariId=id,CariKodu=S(first,"Kodu"),CariAdi=S(first,"Adi"),ProjeKodu=S(first,"ProjeKodu"),CariGrupKodu=S(seed,"GrupKodu"),CariGrupAdi=S(seed,"CariGrupAdi"),YoneticiNotu=S(first,"MobilYoneticiNotu"),KullaniciNotu=note,RiskLimiti=limit,AcikBakiyeRiski=account,CekRiski=checks,SenetRiski=notes,CekRiskiCiro=checkCiro,SenetRiskiCiro=noteCiro,IrsaliyeRiski=dispatch,SiparisRiski=orders,SiparisRiskiSerbest=free,Teminati=guarantees,AylikOrtCirosu=RiskAnalysisRules.MonthlyTurnover(turnover,now),GecikmisTutar=overdue,GecikmisVadeGun=overdueDays,ToplamBakiyeOrtalamasiGun=averageDays,GecikmisVadesi=overdue>0?RiskAnalysisRules.SourceAddDays(now.Date,(double)overdueDays):DateTime.MaxValue,ToplamBakiyeOrtalamasiVade=account!=0?RiskAnalysisRules.SourceAddDays(now.Date,(double)averageDays):DateTime.MaxValue};
        return line with{RiskAsimi=RiskAnalysisRules.Excess(line),SistemNotu=RiskAnalysisRules.Classify(line)};
    }
    /// <summary>
    /// Without a draft, the risk figures come from the breakdown. With a draft, they come from the
    /// draft lines and its excess rule.
    /// </summary>
    internal async Task<ReportDataSnapshot> Report(int id,RiskAnalysisRequest filter,RiskAnalysisLine? draft,DateTime today,CancellationToken ct)
    {
        var card=await Card(id,ct);
        var risk=await CustomerRiskReader.Breakdown(connection,tx,company,id,timeout,ct,today);
        // Without a draft, a customer that has movements but a null analysisAccount stops the form
        // with 409.
        if(draft==null&&I(risk,"movementCount")>0&&risk["analysisAccount"]==null)throw new CardRuleException("Kaynak açık hesap toplamı hesaplanamıyor: cari hareketlerin borç veya alacak toplamı boş. Risk onay formu üretilmedi.",409);
        // Reads only movements with a non-zero GirisCikisKodu. The salesperson name uses the
        // movement's PlasiyerId, or the card's when that is null.
        var raw=await Query("SELECT h.ID,h.Tarih,h.Vade,h.Borc,h.Alacak,h.AcikTutar,h.No FisNo,h.Turu,h.Aciklama,h.BelgeOzelKodu,(SELECT TOP(1) p.Adi FROM dbo.Plasiyer p WHERE p.PlasiyerId=COALESCE(h.PlasiyerId,@sales) AND p.SirketKodu=@company) Plasiyer FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@id AND h.GirisCikisKodu IS NOT NULL AND h.GirisCikisKodu<>0 ORDER BY h.Tarih,h.Vade,h.ID",ct,("@id",id),("@sales",card.GetValueOrDefault("PlasiyerId")));
        // The customer's special code comes from the document's own BelgeOzelKodu, and falls back
        // to the card's Ozelkod1 when blank.
        var open=RiskApprovalRules.Open(raw.Select(r=>new RiskApprovalMovement(I(r,"ID"),r["Tarih"] as DateTime?,r["Vade"] as DateTime?,N(r,"Borc"),N(r,"Alacak"),N(r,"AcikTutar"),new Dictionary<string,object?>{["FisNo"]=S(r,"FisNo"),["HAREKET TÜRÜ"]=RiskApprovalRules.MovementName(I(r,"Turu")),["Plasiyer"]=S(r,"Plasiyer"),["CariOzelKodu"]=string.IsNullOrWhiteSpace(S(r,"BelgeOzelKodu"))?S(card,"Ozelkod1"):S(r,"BelgeOzelKodu"),["Aciklama"]=S(r,"Aciklama")})),today);
        // Checks given by this customer in the listed status codes. A null due date becomes today
        // and a null amount becomes 0. The bank columns are left empty.
        var checks=await Query("SELECT No SeriNo,COALESCE(Vade,@today) Vade,@name Borclu,COALESCE(Tutar,0) Tutar,CONVERT(nvarchar(10),Durumu) Durum,N'' BANKNAME,N'' BNACCOUNTNO FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5)",ct,("@id",id),("@today",today),("@name",S(card,"Adi")));
        // Column1 is the number of days from today to the due date, and is 0 when no due date is
        // set. Kalan repeats the amount.
        var notes=await Query("SELECT No SeriNo,COALESCE(Vade,@today) Vade,@name Borclu,COALESCE(Tutar,0) Tutar,COALESCE(Tutar,0) Kalan,DATEDIFF(day,@today,COALESCE(Vade,@today)) Column1 FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5,6,7)",ct,("@id",id),("@today",today),("@name",S(card,"Adi")));
        // Reads the same document sources as the invoices candidate method, but with Id and total,
        // and filters them with the same Within rules.
        var documents=(await Query("SELECT BelgeId Id,Tarih,No,BelgeNo,GenelToplam,0 Dispatch FROM dbo.Belgeler WHERE SirketKodu=@company AND CariId=@id AND Turu IN(7,8,9) AND Durumu=0 "
            +"UNION ALL SELECT Id,Tarih,No,BelgeNo,GenelToplam,1 Dispatch FROM dbo.MalzemeFisleri WHERE @dispatch=1 AND SirketKodu=@company AND CariId=@id AND Turu IN(13,17,18) AND Durumu=0 AND COALESCE(FaturaId,0)=0",ct,
            ("@id",id),("@dispatch",filter.IncludeDispatch))).Where(r=>Within(r,filter)).ToList();
        var invoiceIds=documents.Where(r=>I(r,"Dispatch")==0).Select(r=>I(r,"Id"));
        var dispatchIds=documents.Where(r=>I(r,"Dispatch")==1).Select(r=>I(r,"Id"));
        // Invoice lines match on BelgeId and dispatch lines on IrsaliyeId. Both id lists are
        // passed as serialized parameters. companyValid accepts detail rows whose company is blank
        // or this company.
        var sales=await Query("SELECT d.MalzemeId,d.Net,d.GenelTutar Genel,m.Kategorikodu,m.AltKategorikodu,m.GrupKodu,CASE WHEN d.SirketKodu IS NULL OR d.SirketKodu=N'' OR d.SirketKodu=@company THEN 1 ELSE 0 END companyValid FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE d.MalzemeId IS NOT NULL AND d.BelgeId IN(SELECT CONVERT(int,value) FROM "+SqlXmlList.Rows("@invoices")+") "
            +"UNION ALL SELECT d.MalzemeId,d.Net,d.GenelTutar Genel,m.Kategorikodu,m.AltKategorikodu,m.GrupKodu,CASE WHEN d.SirketKodu IS NULL OR d.SirketKodu=N'' OR d.SirketKodu=@company THEN 1 ELSE 0 END companyValid FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE d.MalzemeId IS NOT NULL AND d.IrsaliyeId IN(SELECT CONVERT(int,value) FROM "+SqlXmlList.Rows("@dispatches")+")",ct,
            ("@invoices",SqlXmlList.Serialize(invoiceIds)),("@dispatches",SqlXmlList.Serialize(dispatchIds)));
        var categoryNames=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(var row in sales)
        {
            // Any sales line from another company stops the whole report with access denied.
            if(I(row,"companyValid")!=1)throw new ErpAccessDeniedException();
            // The category code is the first non-blank value among category, subcategory and group
            // code. It is always looked up as a Kategorikodu, whichever field supplied it.
            var code=new[]{"Kategorikodu","AltKategorikodu","GrupKodu"}.Select(k=>S(row,k)).FirstOrDefault(s=>!string.IsNullOrWhiteSpace(s))?.Trim();
            string name="KATEGORİSİZ";
            // Names are cached case-insensitively per code. A missing or blank name falls back to
            // the code itself, and no code gives KATEGORİSİZ.
            if(!string.IsNullOrEmpty(code)&&!categoryNames.TryGetValue(code,out name!))
            {
                var rows=await Query("SELECT TOP(1) Adi FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company AND Kategorikodu=@code",ct,("@code",code));
                var loaded=rows.Count>0?S(rows[0],"Adi"):"";
                name=string.IsNullOrWhiteSpace(loaded)?code:loaded.Trim();
                categoryNames[code]=name;
            }
            row["category"]=name;
        }
        // Groups by category name, sorted with tr-TR rules and case-sensitive. Nokta is always 1,
        // the product count is the number of distinct MalzemeId values, and Kodu repeats the name.
        var categories=sales.GroupBy(r=>S(r,"category")).OrderBy(g=>g.Key,StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),false)).Select(g=>new Dictionary<string,object?>{["Kategori"]=g.Key,["Net"]=g.Sum(r=>N(r,"Net")),["Nokta"]=1,["Ürün Sayisi"]=g.Select(r=>I(r,"MalzemeId")).Distinct().Count(),["Kodu"]=g.Key,["Genel"]=g.Sum(r=>N(r,"Genel"))}).ToArray();
        // Without a draft, the open account comes from the breakdown key "account", not from
        // "analysisAccount".
        decimal account=draft?.AcikBakiyeRiski??N(risk,"account"),checkRisk=draft?.CekRiski??N(risk,"checks"),noteRisk=draft?.SenetRiski??N(risk,"notes"),dispatchRisk=draft?.IrsaliyeRiski??N(risk,"dispatches"),limit=draft?.RiskLimiti??N(risk,"riskLimit");
        // Without a draft: account + checks + notes + dispatches + orders - received - given -
        // limit. For example, 100+20+30+0+50-40-10-100 gives 50.
        decimal excess=draft!=null?RiskAnalysisRules.Excess(draft):account+checkRisk+noteRisk+dispatchRisk+N(risk,"orders")-N(risk,"received")-N(risk,"given")-limit;
        // ToplamRiski adds account, check, note and dispatch risk but leaves out orders.
        var labels=new Dictionary<string,object?>{
            ["CariKodu"]=draft?.CariKodu??S(card,"Kodu"),["CariAdi"]=draft?.CariAdi??S(card,"Adi"),["CekRiski"]=checkRisk,["SenetRiski"]=noteRisk,["IrsaliyeRiski"]=dispatchRisk,
            ["AcikRiski"]=account,["ToplamRiski"]=account+checkRisk+noteRisk+dispatchRisk,
            ["RiskLimiti"]=limit,["RiskAsimi"]=excess,
            ["GunuGecHesap"]=RiskApprovalRules.Overdue(open,today),["ToplamSevkTutari"]=documents.Sum(r=>N(r,"GenelToplam"))};
        // The first two tables come from RiskApprovalRules. The rest are built by Table with typed
        // columns.
        return new("RiskOnayFormu","TabloKapanmayanlar","XtraReportRiskOnayFormu",[
            open,RiskApprovalRules.Monthly(open),Table("TabloCekler",["SeriNo","Borclu","Durum","BANKNAME","BNACCOUNTNO"],["Vade"],["Tutar"],checks),
            Table("TabloSenet",["SeriNo","Borclu"],["Vade"],["Tutar","Kalan"],notes,["Column1"]),Table("TabloGenel",["CariKodu","CariAdi"],[],["CekRiski","SenetRiski","IrsaliyeRiski","AcikRiski","ToplamRiski","RiskLimiti","RiskAsimi","GunuGecHesap","ToplamSevkTutari"],[labels],null),
            Table("Tablosatislar",["Kategori","Kodu"],[],["Net","Genel"],categories,["Nokta","Ürün Sayisi"])]);
    }
    /// <summary>
    /// The order is fixed: access checks on all lines, application lock, lookup of an earlier save
    /// for the same request, version check, header, details, then log.
    /// </summary>
    internal async Task<int> Save(RiskAnalysisDraft draft, DateTime date, string description, int user, string name, CancellationToken ct)
    {
        foreach(var row in draft.Lines)await Scope(row,ct);
        // The digest covers id, version, lines, date and description, so a retry with the same
        // RequestId and the same content can be recognised.
        string request="İstek:"+draft.RequestId.ToString("N"),digest=AccountingVoucherStore.Version(new{draft.Id,draft.Version,draft.Lines,date,description});
        // The exclusive lock belongs to the transaction, keyed by company, user and request id,
        // and waits up to 15 seconds. A negative return means the lock was not granted, which
        // gives 409.
        using var gate=new SqlCommand("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; SELECT @r",connection,tx){CommandTimeout=timeout};
        gate.Parameters.AddWithValue("@resource","Quantum.WebRisk:"+company+":"+user+":"+draft.RequestId.ToString("N"));
        var acquired=Convert.ToInt32(await gate.ExecuteScalarAsync(ct));
        if(acquired<0) throw new CardRuleException("Bu risk analiz isteği başka oturumda işleniyor. Yeniden deneyin.",409);
        // Looks for an earlier log entry that carries this request tag. The lock hints keep that
        // lookup stable until the transaction ends.
        var existing=await Query("SELECT TOP(1) KayitId,Details FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND ModuleNo=46 AND ProgramNo=1 AND (Ekleme=1 OR Degistirme=1) AND Header LIKE N'Web App%' AND CHARINDEX(@request,CONVERT(nvarchar(max),Details))>0",ct,("@user",user),("@request",request));
        if(existing.Count>0)
        {
            // The same request with a different digest is refused instead of saved a second time.
            if(!S(existing[0],"Details").Contains(" · Özet:"+digest+" · ID:",StringComparison.Ordinal))throw new CardRuleException("Aynı analiz isteği farklı içerikle yeniden gönderildi. Önce önceki kaydı açıp kontrol edin; ikinci kayıt oluşturulmadı.",409);
            // Open confirms that the earlier record still exists and re-checks its customers. Its
            // id is then returned without writing anything.
            var existingId=I(existing[0],"KayitId");await Open(existingId,ct);return existingId;
        }
        if(draft.Id>0)
        {
            // Optimistic check: the draft's version must equal the stored one, or the save fails
            // with 409.
            var current=await Open(draft.Id,ct);
            if(current.Version!=draft.Version)throw new CardRuleException("Risk analiz kaydı başka oturumda değişti. Yeniden açın.",409);
        }
        var header=new Dictionary<string,object?>{["Tarih"]=date,["Aciklama"]=description};
        string actor=name+" · Web App";
        // An insert sets company and creator fields. An update sets only modifier fields and
        // leaves the company unchanged.
        if(draft.Id==0){header["SirketKodu"]=company;header["Ekleyen"]=actor;header["EkleyenKullaniciId"]=user;header["EklemeZamani"]=DateTime.Now;}
        else{header["Degistiren"]=actor;header["DegistirenKullaniciId"]=user;header["DegistirmeZamani"]=DateTime.Now;}
        int id=await Write("RiskAnalizTakibi",draft.Id,header,ct);
        // Display and identity properties are left out. Every other RiskAnalysisLine property must
        // exist as a RiskAnalizDetayi column, or Write throws 409.
        var persisted=typeof(RiskAnalysisLine).GetProperties().Where(p=>!new[]{"Id","CariKodu","CariAdi","ProjeKodu","CariGrupKodu","CariGrupAdi","Durumu","CariAcilisZamani","MemberIds"}.Contains(p.Name)).ToArray();
        // Holds the detail ids written in this save, so two lines for the same customer never land
        // on one row.
        var saved=new HashSet<int>();
        foreach(var row in draft.Lines)
        {
            var values=persisted.ToDictionary(p=>p.Name,p=>p.GetValue(row));values["RiskAnalizId"]=id;
            var existingDetails=await Query("SELECT Id FROM dbo.RiskAnalizDetayi WHERE RiskAnalizId=@id AND CariId=@customer ORDER BY Id",ct,("@id",id),("@customer",row.CariId));
            // A line without an Id reuses the lowest existing detail for that customer that this
            // save has not already written. Otherwise a new row is inserted.
            int detailId=row.Id>0?row.Id:existingDetails.Select(r=>I(r,"Id")).FirstOrDefault(x=>!saved.Contains(x));
            // An explicit detail id must belong to this header and this customer, or the save
            // fails with access denied.
            if(detailId>0&&!existingDetails.Any(r=>I(r,"Id")==detailId))throw new ErpAccessDeniedException();
            // A detailId of 0 makes Write insert a new row.
            saved.Add(await Write("RiskAnalizDetayi",detailId,values,ct));
        }
        // This text holds the request tag and digest that the earlier-save lookup searches for.
        await ErpBusinessLog.Write(connection,tx,timeout,company,user,name,46,1,id,"Risk Analizi · "+request+" · Özet:"+digest,draft.Id==0,ct);
        return id;
    }
    /// <summary>
    /// An id of 0 inserts, and any other id updates that row. Both return Id through OUTPUT. Each
    /// key must name a column read from the table's schema.
    /// </summary>
    private async Task<int> Write(string table,int id,Dictionary<string,object?> values,CancellationToken ct)
    {
        var columns=await SqlRecordSchema.Read(connection,tx,table,timeout,ct);
        foreach(var key in values.Keys.ToArray())
        {
            var column=columns.SingleOrDefault(c=>S(c,"name")==key) ?? throw new CardRuleException("ERP risk alanı bulunamadı: "+key,409);
            // Rounds away from zero to the column scale: 1.005 at scale 2 gives 1.01. The cap of
            // 28 is the largest scale decimal.Round accepts.
            if(values[key]is decimal amount&&S(column,"type") is "decimal" or "numeric")values[key]=decimal.Round(amount,Math.Min(I(column,"scale"),28),MidpointRounding.AwayFromZero);
            // DateTime.MaxValue is beyond the datetime column range, so it is replaced with that
            // type's largest value.
            if(values[key] is DateTime persisted&&persisted==DateTime.MaxValue&&S(column,"type")=="datetime")values[key]=new DateTime(9999,12,31,23,59,59,997);
            // Dates below the datetime column type's lower bound are rejected with 400.
            if(values[key] is DateTime date&&S(column,"type")=="datetime"&&date<new DateTime(1753,1,1))throw new CardRuleException(key+" ERP tarih alanı 01.01.1753 öncesini desteklemiyor.",400);
        }
        SqlRecordSchema.Validate(columns, values, id==0);
        using var command=new SqlCommand{Connection=connection,Transaction=tx,CommandTimeout=timeout};
        var names=values.Keys.ToArray();
        for(int i=0;i<names.Length;i++)
        {
            var column=columns.Single(c=>S(c,"name")==names[i]);var type=S(column,"type");
            // datetime2 and date parameters are typed explicitly with the column scale. Other
            // types are inferred by AddWithValue.
            if(type is "datetime2" or "date")
            {
                var parameter=command.Parameters.Add("@v"+i,type=="datetime2"?System.Data.SqlDbType.DateTime2:System.Data.SqlDbType.Date);
                parameter.Scale=(byte)I(column,"scale");
                parameter.Value=values[names[i]] ?? DBNull.Value;
            }
            else command.Parameters.AddWithValue("@v"+i,values[names[i]] ?? DBNull.Value);
        }
        // Column names are bracketed and already checked against the schema. An update that
        // matches no row returns null, which gives 409.
        command.Parameters.AddWithValue("@id",id);command.CommandText=id==0
            ?"INSERT dbo.["+table+"] ("+string.Join(",",names.Select(n=>"["+n+"]"))+") OUTPUT INSERTED.Id VALUES("+string.Join(",",names.Select((_,x)=>"@v"+x))+")"
            :"UPDATE dbo.["+table+"] SET "+string.Join(",",names.Select((n,x)=>"["+n+"]=@v"+x))+" OUTPUT INSERTED.Id WHERE Id=@id";
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct)??throw new CardRuleException("Risk analiz kaydı bulunamadı.",409));
    }
    internal async Task Delete(int id,string version,int user,string name,CancellationToken ct)
    {
        // Open locks the record, checks access and gives 404 when it is missing. A changed version
        // then gives 409.
        var current=await Open(id,ct);if(current.Version!=version)throw new CardRuleException("Risk analiz kaydı değişti. Yeniden açın.",409);
        // Details go before their header. The detail delete filters only on RiskAnalizId, and
        // relies on Open having confirmed the header belongs to this company.
        using var command=new SqlCommand("DELETE dbo.RiskAnalizDetayi WHERE RiskAnalizId=@id; DELETE dbo.RiskAnalizTakibi WHERE Id=@id AND SirketKodu=@company",connection,tx){CommandTimeout=timeout};
        command.Parameters.AddWithValue("@id",id);command.Parameters.AddWithValue("@company",company);await command.ExecuteNonQueryAsync(ct);
        await ErpBusinessLog.Write(connection,tx,timeout,company,user,name,46,1,id,"Risk Analizi Silme",false,ct,true);
    }
    /// <summary>
    /// Columns are always ordered text, dates, decimals, then integers. integers is optional.
    /// </summary>
    internal static ReportDataTable Table(string name,string[] text,string[] dates,string[] numbers,IReadOnlyList<Dictionary<string,object?>> rows,string[]? integers=null)=>new(name,[..text.Select(s=>new ReportDataColumn(s,"string")),..dates.Select(s=>new ReportDataColumn(s,"dateTime")),..numbers.Select(s=>new ReportDataColumn(s,"decimal")),..(integers??[]).Select(s=>new ReportDataColumn(s,"int"))],rows);
}
