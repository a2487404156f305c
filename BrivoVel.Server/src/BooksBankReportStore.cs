/*
 * Loads and shapes rows for the books report and the bank statement from SQL Server, and applies
 * the caller's access rules to them. Each query filters by company. Where it can, it also filters
 * by department and by the GizliBelge flag on the server, and the rows are then checked again in
 * memory with Code, Department and Visible. Books and Bank each read inside a serializable
 * transaction on the shared connection. They commit only after every read and every row step has
 * succeeded.
 */
namespace BrivoVel.Server;

// Queries for the books and bank statement reports, with authority-code, department
// and hidden-document rules, plus the typed columns of the bank statement export.
internal sealed class BooksBankReportStore
{
    private readonly Microsoft.Data.SqlClient.SqlConnection connection;
    private readonly string company;
    private readonly CustomerAccess access;
    /// <summary>
    /// Command timeout passed to every SqlRowReader.Read call.
    /// </summary>
    private readonly int timeout;
    private readonly bool canHidden;
    /// <summary>
    /// When true, the "hidden" visibility also matches rows whose GizliBelge is null, not only rows
    /// where it is true.
    /// </summary>
    private readonly bool actual;

    public BooksBankReportStore(Microsoft.Data.SqlClient.SqlConnection connection, string company, CustomerAccess access,
        int timeout, bool canHidden, bool actual)
    {
        this.connection=connection;this.company=company;this.access=access;this.timeout=timeout;
        this.canHidden=canHidden;this.actual=actual;
    }
    private static string S(System.Collections.Generic.Dictionary<string,object?> r,string k)=>System.Convert.ToString(r.GetValueOrDefault(k))??"";
    private static decimal N(System.Collections.Generic.Dictionary<string,object?> r,string k)=>System.Convert.ToDecimal(r.GetValueOrDefault(k)??0);
    private static int I(System.Collections.Generic.Dictionary<string,object?> r,string k)=>System.Convert.ToInt32(r.GetValueOrDefault(k)??0);
    /// <summary>
    /// Passes when access is unrestricted, when the code is null or empty, or when the code is in
    /// access.Codes. So a row with no YetkiKodu is visible to every caller.
    /// </summary>
    private bool Code(object? value)=>access.Unrestricted||string.IsNullOrEmpty(System.Convert.ToString(value))
        ||access.Codes.Contains(System.Convert.ToString(value));
    /// <summary>
    /// A null department becomes "", so it passes only if "" is in access.Departments. This matches
    /// the ISNULL(...,N'') test in the SQL.
    /// </summary>
    private bool Department(object? value)=>access.Unrestricted
        ||access.Departments.Contains(System.Convert.ToString(value)??"");
    /// <summary>
    /// Visibility "all" keeps every allowed row, "normal" keeps rows not flagged true, and "hidden"
    /// keeps flagged rows. Any other value keeps nothing. A flagged row is always dropped when
    /// canHidden is false.
    /// </summary>
    private bool Visible(System.Collections.Generic.Dictionary<string,object?> r,string visibility){
        if(!canHidden&&r.GetValueOrDefault("GizliBelge") is true) return false;
        return visibility=="all"||(visibility=="normal"&&r.GetValueOrDefault("GizliBelge") is not true)||(
            visibility=="hidden"&&(r.GetValueOrDefault("GizliBelge") is true
            ||(actual&&r.GetValueOrDefault("GizliBelge")==null)));}

    // Bank accounts visible to the caller's authority code and department rules.
    internal async System.Threading.Tasks.Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object?>>> Accounts(
        System.Threading.CancellationToken ct)
    {
        // Runs with no transaction and is ordered by code then ID. The authority code and
        // department checks happen only in memory.
        var rows=await SqlRowReader.Read(connection,default,"SELECT ID id,HesapKodu code,HesapAdi name,YetkiKodu,BolumKodu FROM dbo.BankaHesaplari WHERE SirketKodu=@company ORDER BY HesapKodu,ID",timeout,ct,("@company",company));
        return rows.Where(r=>Code(r["YetkiKodu"]) && Department(r["BolumKodu"])).ToList();
    }
    internal async System.Threading.Tasks.Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object?>>> Books(
        BrivoVel.Application.ReportPrintFilter f,System.Threading.CancellationToken ct)
    {
        using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // TOP(200001) fetches one row past the limit so that overflow can be detected. The inner
        // JOIN to Bolumler drops lines whose department isn't listed for the company. When @type
        // is 3, the main account's Adi is used, otherwise its Aciklama. Both the line and the
        // header department and flag are tested. From and To must have values.
        var rows=await SqlRowReader.Read(connection,tx,$"SELECT TOP(200001) f.No,d.Tarih,f.Aciklama Aciklama1,f.Aciklama2,f.Aciklama3,\r\n a.Kod HesapKodu,a.Adi HesapAdi,d.Borc,d.Alacak,d.Aciklama SatirAciklama,a.AnaHesap,d.Tutar,\r\n f.KayitTarihi,f.Kaydeden,f.DegistirmeTarihi,f.Degistiren,d.Turu,f.YevmiyeNo,\r\n CASE WHEN @type=3 THEN main.Adi ELSE main.Aciklama END AnaHesapAciklamasi,d.GizliBelge,\r\n d.BolumKodu,f.BolumKodu HeaderDepartment,f.GizliBelge HeaderHidden\r\nFROM dbo.MuhasebeFisDetaylari d\r\nJOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu\r\nJOIN dbo.Bolumler b ON b.BolumKodu=d.BolumKodu AND b.SirketKodu=d.SirketKodu\r\nLEFT JOIN dbo.MuhasebeHesapPlani a ON a.Id=d.HesapId AND a.SirketKodu=d.SirketKodu\r\nOUTER APPLY(SELECT TOP(1) a2.Adi,a2.Aciklama FROM dbo.MuhasebeHesapPlani a2 WHERE a2.Kod=a.AnaHesap AND a2.SirketKodu=d.SirketKodu ORDER BY a2.Id) main\r\nWHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<=@until\r\n  AND (@unrestricted=1 OR ISNULL(d.BolumKodu,N'') IN(SELECT [value] FROM OPENJSON(@departments)) AND ISNULL(f.BolumKodu,N'') IN(SELECT [value] FROM OPENJSON(@departments)))\r\n  AND (@hidden=1 OR ISNULL(d.GizliBelge,0)=0 AND ISNULL(f.GizliBelge,0)=0)\r\nORDER BY d.Tarih,d.Id",timeout,ct,
            ("@company",company),("@from",f.From!.Value.ToDateTime(System.TimeOnly.MinValue)),
            ("@until",BrivoVel.Application.ReportPrintRules.End(f.To!.Value)),("@type",f.Type),
            ("@unrestricted",access.Unrestricted),("@departments",System.Text.Json.JsonSerializer.Serialize(access.Departments)),("@hidden",canHidden));
        // On overflow nothing is returned and the transaction is disposed without a commit.
        if(rows.Count>200000) throw new BrivoVel.Application.CardRuleException(
            "Defter 200.000 hareket sınırını aşıyor. Tarihi daraltın; kısmi defter oluşturulmadı.",409);
        var result=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object?>>();
        // Repeats the SQL checks in memory for the line department, the header department and the
        // header flag. Visible then applies the requested visibility to the line's GizliBelge.
        foreach(var r in rows.Where(r=>Department(r["BolumKodu"]) && Department(r["HeaderDepartment"]) &&
            (canHidden||!(r["HeaderHidden"] is true)) && Visible(r,f.Visibility))){
            var values=new System.Collections.Generic.Dictionary<string,object?>();
            // Copies only the listed columns, so Turu, BolumKodu and the header department and
            // flag columns stay out of the output.
            foreach(var key in "No Tarih Aciklama1 Aciklama2 Aciklama3 HesapKodu HesapAdi Borc Alacak SatirAciklama AnaHesap Tutar KayitTarihi Kaydeden DegistirmeTarihi Degistiren YevmiyeNo AnaHesapAciklamasi GizliBelge".Split(' '))values[key]=r[key];
            // A credit line is indented by three spaces. For example, Alacak 150 and HesapKodu
            // "120" give "   120".
            if(N(r,"Alacak")>0){values["HesapKodu"]="   "+S(r,"HesapKodu");values["HesapAdi"]="   "+S(r,"HesapAdi");}
            // Turu values not listed give an empty type text.
            values["FisTuru"]=I(r,"Turu") switch{1=>"Mahsup Fişi",2=>"Tahsil Fişi",3=>"Tediye Fişi",4=>"Özel Fiş",90=>"Devir (Açılış) Fişi",_=>""};
            // The same dd.MM.yyyy range heading is set on every row.
            values["YevmiyeUstTarihAciklamasi"]=f.From.Value.ToString("dd.MM.yyyy")+"  - "+f.To.Value.ToString("dd.MM.yyyy")+" Tarihleri Arası Yevmiye Defteri Dökümü";
            result.Add(values);
        }
        await tx.CommitAsync(ct);return result;
    }
    internal async System.Threading.Tasks.Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object?>>> Bank(
        BrivoVel.Application.ReportPrintFilter f,string companyName,string companyTitle,System.Threading.CancellationToken ct)
    {
        using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // The account is looked up by DocumentId, limited to the caller's company.
        var accounts=await SqlRowReader.Read(connection,tx,"SELECT ID,HesapKodu,HesapAdi,Iban HesapIban,Sube HesapSube,HesapNo,YetkiKodu,BolumKodu FROM dbo.BankaHesaplari WHERE ID=@id AND SirketKodu=@company",timeout,ct,("@id",f.DocumentId),("@company",company));
        // A missing account and a forbidden one raise the same ErpAccessDeniedException.
        var account=accounts.SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!Code(account["YetkiKodu"]) || !Department(account["BolumKodu"])) throw new ErpAccessDeniedException();
        // There is no lower date bound, so every movement up to the end date is read. From is
        // passed separately to BankStatementReport.Build. A currency with no match in Dovizturleri
        // falls back to 'TRY'.
        var raw=await SqlRowReader.Read(connection,tx,"SELECT TOP(200001) h.ID,h.Tarih,h.No,h.Turu,h.Aciklama,h.Borc,h.Alacak,h.DovizTutar,h.DovizTuru,h.GizliBelge,h.BolumKodu,\r\n  COALESCE(c.MerkezBankasıKodu,N'TRY') CurrencyName,cu.Adi CariAdi,cu.YetkiKodu CustomerAuthority,cu.Turu CustomerType,p.Adi ProjeAdi\r\nFROM dbo.BankaHareketleri h\r\nJOIN dbo.Bolumler b ON b.BolumKodu=h.BolumKodu AND b.SirketKodu=h.SirketKodu\r\nLEFT JOIN dbo.Cariler cu ON cu.CariId=h.CariId AND cu.SirketKodu=h.SirketKodu\r\nLEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId AND p.SirketKodu=h.SirketKodu\r\nOUTER APPLY(SELECT TOP(1) c.MerkezBankasıKodu FROM dbo.Dovizturleri c WHERE c.DovizTuru=h.DovizTuru ORDER BY c.Id) c\r\nWHERE h.SirketKodu=@company AND h.BankaId=@id AND h.Tarih<=@until\r\n  AND (@unrestricted=1 OR ISNULL(h.BolumKodu,N'') IN(SELECT [value] FROM OPENJSON(@departments)))\r\n  AND (@hidden=1 OR ISNULL(h.GizliBelge,0)=0)\r\nORDER BY h.Tarih,h.ID",timeout,ct,
            ("@company",company),("@id",f.DocumentId),("@until",BrivoVel.Application.ReportPrintRules.End(f.To!.Value)),
            ("@unrestricted",access.Unrestricted),("@departments",System.Text.Json.JsonSerializer.Serialize(access.Departments)),("@hidden",canHidden));
        if(raw.Count>200000) throw new BrivoVel.Application.CardRuleException(
            "Ekstre 200.000 hareket sınırını aşıyor; kısmi bakiye oluşturulmadı.",409);
        // A movement with no customer passes both customer tests. A customer whose type is in
        // access.HiddenTypes is dropped unless access is unrestricted. Each kept row becomes a
        // BankStatementMovement, which carries a small dictionary of display fields with Turu
        // already turned into text.
        var movements=raw.Where(r=>Department(r["BolumKodu"]) && Code(r["CustomerAuthority"])
            && (access.Unrestricted || r["CustomerType"] is null || !access.HiddenTypes.Contains(System.Convert.ToInt16(r["CustomerType"])))
            && Visible(r,f.Visibility)).Select(r=>new BrivoVel.Application.BankStatementMovement(I(r,"ID"),(System.DateTime)r["Tarih"]!,N(r,"Borc"),N(r,"Alacak"),N(r,"DovizTutar"),I(r,"DovizTuru"),S(r,"CurrencyName"),new System.Collections.Generic.Dictionary<string,object?>{["No"]=r["No"],["Turu"]=BankReportType(I(r,"Turu")),["Aciklama"]=r["Aciklama"],["CariAdi"]=r["CariAdi"],["ProjeAdi"]=r["ProjeAdi"]})).ToArray();
        // Account and company details go into the dictionary passed to Build alongside the
        // movements.
        var result=BrivoVel.Application.BankStatementReport.Build(f.From!.Value.ToDateTime(System.TimeOnly.MinValue),
            BrivoVel.Application.ReportPrintRules.End(f.To.Value),movements,new System.Collections.Generic.Dictionary<string,object?>{
                ["HesapKodu"]=account["HesapKodu"],["HesapAdi"]=account["HesapAdi"],["HesapIban"]=account["HesapIban"],
                ["HesapSube"]=account["HesapSube"],["HesapNo"]=account["HesapNo"],["SirketAdi"]=companyName,["SirketUnvani"]=companyTitle});
        await tx.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Type numbers not listed map to "".
    /// </summary>
    internal static string BankReportType(int type)=>type switch{1=>"Gelen Havale",2=>"Gelen Eft",3=>"Gönderilen Havale",4=>"Gönderilen Eft",5=>"Hesaplar Arası Havale",6=>"Hesaplar Arası Eft",7=>"Kredi Kartı Visa Blokaj Çözülmesi",8=>"Kredi Kartından Nakit Avans",9=>"Kredi Girişi",10=>"Hesaptan Kredi Taksidi Ödeme",11=>"İşlem Fişi",13=>"Hesaptan Kredi Kartı Ödeme",22=>"Kredi Kartı Cari Pos Tahsilatı",58=>"Bankaya Toptan Satış Faturası",59=>"Bankaya Verilen Hizmet Faturası",51=>"Bankadan Mal Alım Faturası",54=>"Bankadan Alınan Hizmet Faturası",70=>"Banka Hesabtan Çekme",71=>"Banka Hesaba Yatırma",72=>"Personele Yapılan Ödemeler",73=>"Personelden Gelen Ödeme İadeleri",90=>"Devir Fişi",91=>"Hesaplar Arası Virman Fişi",_=>""};

    /// <summary>
    /// Tarih and Vade are typed dateTime, the six amount and balance columns decimal, and every
    /// other column string.
    /// </summary>
    internal static readonly BrivoVel.Application.ReportDataColumn[] BankColumns="Tarih No Turu Aciklama Borc Alacak Bakiye DovizliBorc DovizliAlacak DovizliBakiye DovizTuru Vade HesapKodu HesapAdi HesapIban HesapSube HesapNo CariAdi ProjeAdi SirketAdi SirketUnvani".Split(' ').Select(k=>new BrivoVel.Application.ReportDataColumn(k,k is "Tarih" or "Vade"?"dateTime":k is "Borc" or "Alacak" or "Bakiye" or "DovizliBorc" or "DovizliAlacak" or "DovizliBakiye"?"decimal":"string")).ToArray();
}
