/*
 * Loads, opens and saves quote records (Teklifler rows with Turu 2) whose lines are drawn from
 * price-contract selection rows, always filtered by the caller's company, access lists and an
 * optional own-records rule. Graph is the shared core: it locks a header and its lines inside the
 * caller's transaction and derives a version value. Open hands that version to the client, and
 * Prepare later compares it before anything is computed. Preview and Save both run Prepare in a
 * serializable transaction, so every reference checked stays locked until commit. Save adds an
 * application lock and a log lookup keyed by request id, so a resent request replays the earlier
 * result instead of writing twice. It then writes the header followed by each new line through
 * Write.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class QuoteContractStore
{
    /// <summary>
    /// Connection shared by every query and helper here. List, Open, Preview and Save each begin
    /// their own transaction on it, so none of them may be called while another transaction is open
    /// on the same connection, because SqlClient rejects parallel transactions.
    /// </summary>
    private SqlConnection c;
    /// <summary>
    /// Command timeout handed to every query, schema read, numbering, cost and log call.
    /// </summary>
    private int timeout;
    private QuoteContractContext context;
    public QuoteContractStore
    (
        SqlConnection c, int timeout, QuoteContractContext context
    )
    {
        this.c = c;
        this.timeout = timeout;
        this.context = context;
    }
    /// <summary>
    /// Reads a value as invariant-culture text, so a decimal 1.5 gives "1.5" whatever the server
    /// culture. A missing key, null or DBNull all give "", which is why the checks below compare
    /// with "".
    /// </summary>
    static string S
    (
        IReadOnlyDictionary<string,object> r, string k
    )=> Convert.ToString(r.GetValueOrDefault(k), CultureInfo.InvariantCulture)
        ??"";
    /// <summary>
    /// Numeric counterpart of S: a missing key, null or DBNull gives 0, so absent columns and
    /// options quietly count as zero in the comparisons and sums below.
    /// </summary>
    static decimal N
    (
        IReadOnlyDictionary<string,object> r, string k
    )=>r.GetValueOrDefault(k)is null or DBNull?0:Convert.ToDecimal(r[k]);
    Task<List<Dictionary<string, object>>> Rows
    (
        SqlTransaction? t, string sql,
        CancellationToken ct, params(string,object)[] args
    )=>SqlRowReader.Read
    (
        c, t, sql, timeout, ct,
        [("@company",context.Company), ..args]
    );
    /// <summary>
    /// Builds a new PriceContractStore on each access, sharing the connection and timeout and
    /// copying the context's fields. No state carries over from one use to the next.
    /// </summary>
    PriceContractStore Cards=>new
    (
        c, timeout, new
        (
            context.Company, context.UserId, context.UserName,
            context.Access, context.CompanyId
        )
    );
    (string,object)[] ScopeArgs()=>
    [
        ("@codes",JsonSerializer.Serialize(context.Access.Codes)),
        ("@departments",JsonSerializer.Serialize(context.Access.Departments)),
        ("@types",JsonSerializer.Serialize(context.Access.HiddenTypes)),
        ("@own",!context.Admin&&
            context.CompanyOptions.GetValueOrDefault(
                "TeklifHerKullaniciKendiKaydiniGorsun"
            )is true),("@user",context.UserId)
    ];
    /// <summary>
    /// Lists headers visible to the caller, newest date first and then highest id. The scope clause
    /// from SqlFinancialReportScope targets alias h and is interpolated into the text, while the
    /// user-dependent values stay parameters. The transaction is committed before the rows are
    /// returned.
    /// </summary>
    internal async Task<List<Dictionary<string,object>>> List
        (CancellationToken ct)
    {
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(
            IsolationLevel.RepeatableRead,ct);
        var scope=await new SqlFinancialReportScope(
            c,t,context.Access,timeout).Where("Teklifler","h",ct);
        var rows=await Rows
        (
            t,
            $"""
SELECT h.TeklifId id,h.No,h.Tarih,h.CariId,c.Adi CariAdi,
h.GenelToplam,h.DovizTuru,h.Durumu,
h.GerceklesmeDurumu,h.Aciklama
FROM dbo.Teklifler h
LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu
WHERE h.Turu=2 AND ({scope})
AND (@own=0 OR h.EkleyenKullaniciId=@user OR h.EkleyenKullaniciId IS NULL)
ORDER BY h.Tarih DESC,h.TeklifId DESC
""",ct,ScopeArgs()
        );
        await t.CommitAsync(ct);return rows;
    }
    /// <summary>
    /// Loads one quote inside the caller's transaction. UPDLOCK and HOLDLOCK keep the header and
    /// lines locked until that transaction ends, so the version computed here still holds when Save
    /// writes in the same transaction.
    /// </summary>
    internal async Task<QuoteContractGraph> Graph
    (
        int id, SqlTransaction t, CancellationToken ct
    )
    {
        var scope=await new SqlFinancialReportScope(
            c,t,context.Access,timeout).Where(
                "Teklifler","h",ct
            );
        // The same scope and own-record filter as List. A missing id, a different Turu or an
        // out-of-scope row all raise the same access-denied error, so the caller cannot tell them
        // apart.
        var header=(await Rows(t,$"SELECT h.* FROM dbo.Teklifler h WITH(UPDLOCK,HOLDLOCK) WHERE h.TeklifId=@id AND h.Turu=2 AND ({scope}) AND (@own=0 OR h.EkleyenKullaniciId=@user OR h.EkleyenKullaniciId IS NULL)",
            ct,[("@id",id),..ScopeArgs()]))
            .SingleOrDefault()??throw new ErpAccessDeniedException();
        // Ordering by ID keeps the joined line versions in a stable order, so the same data always
        // yields the same version.
        var lines=await Rows(t,
            "SELECT * FROM dbo.TeklifDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE TeklifId=@id ORDER BY ID",
            ct,("@id",id));
        // Every line must belong to the current company and carry Turu 2. Each line's material
        // must also pass Cards.Reference, so one unusable material blocks the whole quote.
        foreach(var l in lines){
            if(S(l,"SirketKodu")!=context.Company||N(l,"Turu")!=2)
                throw new ErpAccessDeniedException();
            await Cards.Reference(
                false,(int)N(l,"MalzemeId"),t,selecting:false,ct);
        }
        // The version combines the header's version with every line's version joined by '|'. A
        // change to the header or to any line, or a line added or removed, changes the result.
        return new(
            header,lines,
            CardRecordValues.Version(new Dictionary<string,object?>
            {
                ["header"]=CardRecordValues.Version(header),
                ["lines"]=string.Join('|',
                    lines.Select(CardRecordValues.Version))
            })
        );
    }
    /// <summary>
    /// Opens a quote for editing under a serializable transaction. The version returned must come
    /// back as input.Version, where Prepare compares it. The scope returned must match
    /// context.Scope on Preview and Save.
    /// </summary>
    internal async Task<object> Open(int id,CancellationToken ct)
    {
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(
            IsolationLevel.Serializable,ct);
        var graph=await Graph(id,t,ct);
        var names=new List<object?>();
        // Each material is read again only to show its Kodu and Adi next to the stored line
        // values.
        foreach(var line in graph.Lines){
            var r=await Cards.Reference(
                false,(int)N(line,"MalzemeId"),t,selecting:false,ct);
            names.Add(new{
                ID=line["ID"],Kodu=r["Kodu"],Adi=r["Adi"],
                Miktar=line["Miktar"],Brm=line["Brm"],
                BrmFiyati=line["BrmFiyati"],GenelTutar=line["GenelTutar"],
                DovizTuru=line["DovizTuru"],DovizKuru=line["DovizKuru"]});
        }
        var fields=CardRecordValues.Text(graph.Header);
        // ToArray snapshots the matching keys first, because removing entries while enumerating
        // the same dictionary's keys would throw. The result is that EkBelge-prefixed fields never
        // reach the client.
        foreach(var key in
            fields.Keys.Where(k=>k.StartsWith("EkBelge",
                StringComparison.Ordinal)).ToArray())fields.Remove(key);
        await t.CommitAsync(ct);
        return new{Id=id,version=graph.Version,scope=context.Scope,
            fields,lines=names};
    }
    /// <summary>
    /// Returns one material's units, VAT rate and version for line entry, outside any transaction;
    /// a material with Turu 5 is refused.
    /// </summary>
    internal async Task<object> Material(int id,CancellationToken ct)
    {
        var rec=await Cards.Reference(false,id,null,false,ct);
        if(N(rec,"Turu")==5)
            throw new ErpAccessDeniedException();
        return new
        {
            Id=id,Kodu=S(rec,"Kodu"),Adi=S(rec,"Adi"),
            Units=InvoiceUnits.Read(rec),version=CardRecordValues.Version(rec),
            Kdv=N(rec,"Kdv")
        };
    }
    internal Task<object> Customers(string? search,CancellationToken ct)=>
        Cards.Lookup(true,search,ct);
    /// <summary>
    /// Collects the pick lists for the entry form. Departments are cut to the user's list unless
    /// access is unrestricted. The default department and warehouse come from the user options
    /// AktifBolum and AktifAmbarKodu and fall back to the first row. A warehouse is matched by code
    /// but returned by id.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct)
    {
        var departments=await Rows(null,
            "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",
            ct);
        if(!context.Access.Unrestricted)departments=
            [..departments.Where(r=>context.Access.Departments
                .Contains(S(r,"id")))];
        var warehouses=await Rows(null,
            "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",
            ct);
        var department=departments.FirstOrDefault(
            r=>S(r,"id")==S(context.UserOptions,"AktifBolum"))
            ?? departments.FirstOrDefault();
        var warehouse=warehouses.FirstOrDefault(
            r=>S(r,"code")==S(context.UserOptions,"AktifAmbarKodu"))
            ?? warehouses.FirstOrDefault();
        var projects=await Rows(null,
            "SELECT * FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND ISNULL(Durumu,0)=0 ORDER BY Kodu",
            ct);
        // Only active projects whose YetkiKodu and BolumKodu pass MaterialCardRules.InScope are
        // offered. Prepare applies the same rule when a line names a project.
        projects=[..projects.Where(r=>MaterialCardRules.InScope(
            context.Access.Unrestricted,context.Access.Codes,
            context.Access.Departments,S(r,"YetkiKodu"),S(r,"BolumKodu")))];
        return new{
            scope=context.Scope,
            department=department?.GetValueOrDefault("id"),
            warehouse=warehouse?.GetValueOrDefault("id"),departments,
            warehouses,
            decimals=Math.Max(1,(int)N(context.CompanyOptions,"DovizTuru")),
            currencies=await Cards.Currencies(ct),
            salespeople=await Rows(null,
                "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY Kodu",
                ct),
            projects=projects.Select(p=>new{
                id=p["Id"],text=S(p,"Kodu")+" · "+S(p,"Adi")}),
            projectRequired=context.CompanyOptions
                .GetValueOrDefault("AlislardaProjeKoduZorunlu")is true
        };
    }
    /// <summary>
    /// Reads numbering options for a department with the same constants 14 and 2 that Save uses
    /// when it consumes a number.
    /// </summary>
    internal Task<ErpNumberOption[]> Numbers
        (string department,CancellationToken ct)=>ErpNumbering.Read(
            c,null,new(context.Company,context.UserId,department,14,2),ct);
    /// <summary>
    /// Result of Prepare: Old is null for a new quote; Details holds the new line rows and Totals
    /// the header totals.
    /// </summary>
    sealed record Prepared
    (
        QuoteContractGraph?Old,
        List<Dictionary<string,object?>>Details,
        Dictionary<string,object?>Totals
    );
    /// <summary>
    /// Shared by Preview and Save inside their serializable transaction. It checks the version and
    /// header scope, validates every referenced row under HOLDLOCK, then builds each new line and
    /// the header totals. Only Save passes saving true, which enables the currency-mismatch check.
    /// </summary>
    async Task<Prepared> Prepare
    (
        QuoteContractInput input, SqlTransaction t,
        CancellationToken ct, bool saving=false
    )
    {
        // Any Id above zero loads the existing quote with locks; zero or less is treated as a new
        // quote.
        var old=input.Id>0
            ?await Graph(input.Id,t,ct):null;
        if(old is not null)
        {
            if(input.Version!=old.Version)
                throw new CardRuleException(
                    "Teklif veya bağlı kalemler başka bir işlemde değişti. Teklifi yeniden açın.",409);
            // These header fields cannot change when lines are added to an existing quote. The
            // comparison follows the stored value's type: DateTime against the converted input
            // date, a string input as text, otherwise as decimals with null input as 0. For
            // example, a stored PlasiyerId of 7 with input 7 passes, while input 0 throws.
            foreach(var(name,value)in new(string,object?)[]{
                ("CariId",input.CustomerId),("Tarih",input.Date),
                ("No",input.Number),("BolumKodu",input.Department),
                ("AmbarId",input.WarehouseId),
                ("PlasiyerId",input.SalespersonId),
                ("DovizTuru",input.Currency.Type),
                ("DovizKuru",input.Currency.Rate),
                ("BelgeNo",input.DocumentNumber),
                ("Ozelkod",input.SpecialCode),
                ("YetkiKodu",input.AuthorizationCode)
            })if(old.Header.GetValueOrDefault(name)is DateTime d?d!=Convert.ToDateTime(value):
                value is string?S(old.Header,name)!=Convert.ToString(value):
                N(old.Header,name)!=Convert.ToDecimal(value??0))
                    throw new CardRuleException(
                        "Mevcut teklifin başlık kapsamı bu ekleme akışında değiştirilmez. Teklifi yeniden açın.",409);
        }
        if(!context.Access.Unrestricted)
        {
            // For restricted users the department must be in their list. A non-empty authorization
            // code must also be in their codes, and an empty code always passes.
            if(!context.Access.Departments.Contains(input.Department)
                ||(input.AuthorizationCode!=""&&!context.Access.Codes
                    .Contains(input.AuthorizationCode)))
                    throw new ErpAccessDeniedException();
        }
        // A customer is rejected only when Aktif is the boolean false; a missing or non-boolean
        // Aktif lets it through.
        var cust=await Cards.Reference(true,input.CustomerId,t,false,ct);
        if(cust.GetValueOrDefault("Aktif")is bool&&cust["Aktif"]is false)
            throw new CardRuleException("Cari Hesap Aktif Değil İşlem Yapılamaz!");
        // HOLDLOCK on this and the following lookups keeps the checked rows from changing or
        // vanishing until the transaction ends. The department must exist exactly once for the
        // company.
        if((await Rows(t,
            "SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department",
            ct,("@department",input.Department))).Count!=1)
            throw new ErpAccessDeniedException();
        // The warehouse row is kept because its AmbarKodu is copied onto every line.
        var w=(await Rows(t,
            "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND ID=@id",
            ct,("@id",input.WarehouseId))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        if(context.CompanyOptions.GetValueOrDefault(
            "BelgelerdePlasiyerSecimiZorunlu")is true
            &&input.SalespersonId<=0)
            throw new CardRuleException(
                "Satış Tems(Plasiyer) seçimi zorunludur.");
        // A chosen salesperson must exist for the company and be active, with a null Aktif
        // counting as active.
        if(input.SalespersonId>0&&(
            await Rows(t,
            "SELECT PlasiyerId FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE SirketKodu=@company AND PlasiyerId=@id AND ISNULL(Aktif,1)=1",
            ct,("@id",input.SalespersonId))).Count!=1)
            throw new ErpAccessDeniedException();
        // Any lock period covering the date, with both ends inclusive, for module value -1 or 14
        // blocks the quote.
        if((await Rows(t,
            "SELECT KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,14) AND Baslangic<=@date AND Bitis>=@date",
            ct,("@date",input.Date))).Count>0)
            throw new CardRuleException(
                "İlgili Tarih Kitlenmiş İşlem Yapılamaz!");
        // Currency 1 is always checked; a different header currency is checked as well. For
        // example, type 3 checks 1 and 3.
        foreach(var cur in input.Currency.Type==1?[1]:new[]{1,input.Currency.Type})
            if((await Rows(t,
                "SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@currency",
                ct,("@currency",cur))).Count!=1)
                throw new CardRuleException("Teklif döviz türü bulunamadı.");
        // The contract rows valid for this customer and date, enriched with rates. The boolean
        // passed depends on whether the company option SatisFaturalariKurTipi is nonzero.
        var selectedRows=await Cards.Selection(input.CustomerId,input.Date,"",ct,t);
        await PriceContractSelectionReader.Enrich(
            selectedRows,c,t,context.Company,
            N(context.CompanyOptions,"SatisFaturalariKurTipi")!=0,
            input.Date,timeout,ct);
        // Read once and reused for the per-line column checks below.
        var activeSchema=await SqlRecordSchema.Read(
            c,t,"TeklifDetaylari",timeout,ct);
        var details=new List<Dictionary<string,object?>>();
        // Running sums over the new lines only; the existing header's values are added when the
        // totals are built.
        decimal added=0,netKg=0,grossKg=0,volume=0;
        foreach(var l in input.Lines)
        {
            // Each input line must match a current selection row by DetailId, so a contract that
            // has expired or lost approval since selection is caught here with a 409.
            var row=selectedRows.SingleOrDefault(r=>(int)N(r,"Id")==l.DetailId)
                ?? throw new CardRuleException(
                    "Sözleşme bu cari/tarih için artık onaylı veya geçerli değil. Kalemi yeniden seçin.",409);
            // The row's SourceVersion must equal the one the client saw, so a changed price or
            // rate forces reselection.
            if(S(row,"SourceVersion")!=l.SourceVersion)
                throw new CardRuleException(
                    "Sözleşme fiyatı veya kuru değişti. Kalemi yeniden seçin.",409);
            if(row["ConversionError"]is{}msg)
                throw new CardRuleException(Convert.ToString(msg)!);
            if(row["Fiyat"]is null)
                throw new CardRuleException(
                    "Sözleşmede fiyat boş. Bu satır için teklif fiyatı belirlenemedi.");
            var rec=await Cards.Reference(
                false,(int)N(row,"MalzemeId"),t,selecting:false,ct);
            // Materials with any of these flags, a nonzero OlcuMiktarDonusumTuru, or Turu 5 or 11
            // are refused with a 409.
            if(rec.GetValueOrDefault("TeknikServisTakipli")is true
                ||rec.GetValueOrDefault("LotTakibi")is true
                ||rec.GetValueOrDefault("SeriNoZorunlu")is true
                ||N(rec,"OlcuMiktarDonusumTuru")!=0
                ||N(rec,"Turu")is 5m
                    or 11m)throw new CardRuleException(
                        "Teknik eksik: bu malzemenin seri/lot/özel ölçü/karma koli bağlı kayıt akışı sözleşmeden teklif eklemeye henüz aktarılmadı.",409);
            // The unit is chosen by sequence among the material's units, and its factor scales
            // price, quantity and weights.
            var unit=InvoiceUnits.Read(rec).SingleOrDefault(
                u=>u.Sequence==l.UnitSequence)
                ?? throw new CardRuleException(
                    "Malzemenin geçerli birimini seçin.");
            if(context.CompanyOptions
                    .GetValueOrDefault("AlislardaProjeKoduZorunlu")is true
                &&l.ProjectId<=0)throw new CardRuleException(
                    "Her teklif kalemi için proje kodu seçin.");
            // A named project must be active, belong to the company and pass the same InScope rule
            // as Options.
            if(l.ProjectId>0)
            {
                var prj=(await Rows(t,
                    "SELECT * FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND Id=@id AND ISNULL(Durumu,0)=0",
                    ct,("@id",l.ProjectId))).SingleOrDefault()
                    ?? throw new ErpAccessDeniedException();
                if(!MaterialCardRules.InScope(
                    context.Access.Unrestricted,context.Access.Codes,
                    context.Access.Departments,S(prj,"YetkiKodu"),
                    S(prj,"BolumKodu")))
                        throw new ErpAccessDeniedException();
            }
            // The line currency is at least 1, and the rate comes from the enriched row. With the
            // company option on, a foreign line in the header's currency takes the header rate
            // instead: header type 2 at 30 and a row at 29.5 give 30.
            var cur=Math.Max(1,(int)N(row,"DovizTuru"));
            var rate=N(row,"Rate");
            if(context.CompanyOptions.GetValueOrDefault(
                    "GenelDovizKuruSatirlardadaKullanilsinGuncellensin")is true
                &&cur>1&&cur==input.Currency.Type)rate=input.Currency.Rate;
            // Local unit price from the contract price, the rate and the unit factor.
            var price=PriceContractRules.LocalPrice(
                N(row,"Fiyat"),rate,unit.Factor);
            var vat=N(rec,"Kdv");var tev=decimal.Zero;var tdn=decimal.Zero;
            // A withholding code is looked up preferring the company's own row over shared rows,
            // where SirketKodu is null or empty, then the lowest Id. With no code, a set
            // TevfikatVar flag is an error; otherwise both ratio parts stay zero.
            if(S(rec,"TevkifatKodu")!="")
            {
                var td=(await Rows(t,
                    "SELECT TOP(1) Pay,Payda FROM dbo.TevkifatKodlari WITH(HOLDLOCK) WHERE Kodu=@code AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,Id",
                    ct,("@code",S(rec,"TevkifatKodu")))).SingleOrDefault()
                    ?? throw new CardRuleException(
                        "Malzemenin tevkifat tanımı bulunamadı.");
                tev=N(td,"Pay");tdn=N(td,"Payda");
            }
            else if(rec.GetValueOrDefault("TevfikatVar")is true)
            {
                throw new CardRuleException(
                    "Malzemede tevkifat var; tanımlı tevkifat kodu olmadan tutar hesaplanamadı.");
            }
            var calc=QuoteContractRules.Calculate(
                (int)N(row,"MalzemeId"),unit,l.Quantity,price,vat,
                new(cur,rate),tev,tdn);
            // TeklifId is only a placeholder here, because Save overwrites it with the saved
            // header id. GirisCikisKodu is 0 when an existing quote has a nonzero Durumu and -1
            // otherwise. AnaMiktari is the base quantity: 5 units with factor 12 gives 60.
            var values=new Dictionary<string,object?>
            {
                ["TeklifId"]=input.Id,["SirketKodu"]=context.Company,
                ["BolumKodu"]=input.Department,["Turu"]=(short)2,
                ["Tarih"]=input.Date,["No"]=input.Number,
                ["MalzemeId"]=(int)N(row,"MalzemeId"),
                ["GirisCikisKodu"]=old is not null&&N(old.Header,"Durumu")!=0?(short)0:(short)-1,
                ["Miktar"]=l.Quantity,["Brm"]=unit.Name,
                ["BrmSira"]=unit.Sequence,["BrmCarpani"]=unit.Factor,
                ["AnaMiktari"]=l.Quantity*unit.Factor,["BrmFiyati"]=price,
                ["KdvOran"]=vat,["Brut"]=calc.Gross,["IskTutari"]=calc.Discount,
                ["Net"]=calc.Net,["Kdv"]=calc.Tax,["GenelTutar"]=calc.Total,
                ["TevfikatPay"]=tev,["TevfikatPayda"]=tdn,
                ["TevfikatTutar"]=calc.Withholding,["TevkifatKodu"]=S(rec,"TevkifatKodu"),
                ["DovizTuru"]=(short)cur,["DovizKuru"]=rate,
                ["DovizBirimFiyat"]=N(row,"Fiyat")*unit.Factor,
                ["DovizGenelTutar"]=calc.CurrencyTotal,
                ["GerceklesenMiktar"]=0m,["GerceklesenAnaMiktar"]=0m,
                ["Masraf"]=0m,["EkKdv"]=0m,
                ["Aciklama"]=l.Description,["AmbarKodu"]=S(w,"AmbarKodu"),
                ["PlasiyerId"]=input.SalespersonId,
                ["ProjeId"]=l.ProjectId,
                ["IsTanimId"]=0,["MasrafMerkeziId"]=0,
                ["TeknikServisMalzemeId"]=0,["LotId"]=0,["LotHareketId"]=0,
                ["KarmaKoliKalemi"]=false,["VaryantMalzemeTabloId"]=0
            };
            // Isk1 to Isk6 are always written as zero.
            for(var i=1;i<=6;i++)values["Isk"+i]=0m;
            // Only these four values are checked against the schema here. Preview never reaches
            // Write, so this is the only schema check they get during a preview.
            foreach(var name in new[]{"Miktar","BrmCarpani","KdvOran","DovizKuru"})
                SqlRecordSchema.Validate(
                    activeSchema,new Dictionary<string,object?>{[name]=values[name]},false);
            details.Add(values);
            var s=rec;
            // Per-unit figures are read by unit sequence: sequence 2 uses Brm2NetKg, Brm2BrutKg
            // and Brm2Hacim, each multiplied by the quantity.
            netKg+=N(s,$"Brm{unit.Sequence}NetKg")*l.Quantity;
            grossKg+=N(s,$"Brm{unit.Sequence}BrutKg")*l.Quantity;
            volume+=N(s,$"Brm{unit.Sequence}Hacim")*l.Quantity;
            // The last stock cost is rounded to 3 places. If it is zero and the user option
            // MaliyetleriHesaplama is not true, two more lookups follow in turn: one bounded by
            // the day after the quote date, then one with the flag false.
            var cost=decimal.Round(await ErpStockCost.Last(
                c,t,context.Company,(int)N(row,"MalzemeId"),true,null,
                timeout:timeout,ct:ct),3,MidpointRounding.AwayFromZero);
            if(cost==0&&
                context.UserOptions.GetValueOrDefault("MaliyetleriHesaplama")is not true)
                cost=await ErpStockCost.Last(
                    c,t,context.Company,(int)N(row,"MalzemeId"),
                    true,input.Date.Date.AddDays(1),timeout,ct);
            if(cost==0&&
                context.UserOptions.GetValueOrDefault("MaliyetleriHesaplama")is not true)
                cost=await ErpStockCost.Last(
                    c,t,context.Company,(int)N(row,"MalzemeId"),
                    false,null,timeout:timeout,ct:ct);
            // The per-base-unit cost times factor times quantity adds to the quote cost.
            added+=cost*unit.Factor*l.Quantity;
        }
        // Only on save without prior confirmation and with a foreign header currency: if any new
        // or existing line in that currency has a different rate, a 409 carrying the
        // quote-currency-mismatch code lets the client confirm and resend with
        // CurrencyMismatchConfirmed.
        if(saving&&!input.CurrencyMismatchConfirmed&&input.Currency.Type>1&&
            details.Concat(old?.Lines??[]).Any(l=>
                N(l,"DovizTuru")==input.Currency.Type&&
                N(l,"DovizKuru")!=input.Currency.Rate))
                throw new CardRuleException(
                    "Döviz kurları uyuşmuyor. Satırdaki döviz kuru sorunlu; devam edilsin mi?",
                    409,new[]{"quote-currency-mismatch"});
        var totals=new Dictionary<string,object?>();
        foreach(var name in new[]
        {
            "Brut","Net","Kdv","GenelToplam","Isk","TevfikatTutar"
        })
        {
            // Header totals map to line columns: GenelToplam to GenelTutar, Isk to IskTutari, and
            // the others by the same name. Each total is built from the old header value, the old
            // lines and the new lines.
            var detail=name=="GenelToplam"?"GenelTutar":
                name=="Isk"?"IskTutari":name;
            totals[name]=QuoteContractRules.Header(old is null?0:
                N(old.Header,name),(old?.Lines??[]).Select(l=>
                    N(l,detail)),details.Select(l=>N(l,detail)));
        }
        // Cost and the weight and volume totals are the old header value plus the new lines' sums.
        // KarZarar is Net minus Maliyet: 1000 and 800 give 200.
        totals["Maliyet"]=QuoteContractRules.Money((old is null?0:
            N(old.Header,"Maliyet"))+added);
        totals["KarZarar"]=N(totals,"Net")-N(totals,"Maliyet");
        totals["MiktarNetKg"]=QuoteContractRules.Money((old is null?0:
            N(old.Header,"MiktarNetKg"))+netKg);
        totals["MiktarBrutKg"]=QuoteContractRules.Money((old is null?0:
            N(old.Header,"MiktarBrutKg"))+grossKg);
        totals["MiktarHacimDs"]=QuoteContractRules.Money((old is null?0:
            N(old.Header,"MiktarHacimDs"))+volume);
        // The currency total sums GenelTutar over the old and new lines and divides by the header
        // rate: 3000 at rate 30 gives 100.
        var currencyTotal=(old?.Lines.Sum(l=>N(l,"GenelTutar"))??0)+
            details.Sum(l=>N(l,"GenelTutar"));
        totals["DovizGenelToplam"]=QuoteContractRules.Money(
            currencyTotal/input.Currency.Rate);
        return new(old,details,totals);
    }
    /// <summary>
    /// Runs the same preparation as Save inside a serializable transaction and commits without
    /// writing anything. The details and totals pass through PriceContractStore.Exact before they
    /// are returned.
    /// </summary>
    internal async Task<object> Preview(
        QuoteContractInput input,CancellationToken ct)
    {
        // Preview validates without save rules; Save uses saving:true.
        QuoteContractRules.Validate(input,saving:false);
        if(input.Scope!=context.Scope)
            throw new CardRuleException(
                "Kullanıcı/şirket değişti. Teklifi yeniden açın.",409);
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(
            IsolationLevel.Serializable,ct);
        var p=await Prepare(input,t,ct);
        await t.CommitAsync(ct);
        return new{details=p.Details.Select(PriceContractStore.Exact),
            totals=PriceContractStore.Exact(p.Totals)};
    }
    /// <summary>
    /// Adds contract lines to a new or existing quote exactly once per RequestId. Its steps are:
    /// app lock, replay check, Prepare, duplicate-number check, numbering for new quotes, header
    /// write, line inserts, business log, optional reauthorize, then commit.
    /// </summary>
    internal async Task<object> Save
    (
        QuoteContractInput input,
        CancellationToken ct,
        Func<Task>? reauthorize=null
    )
    {
        QuoteContractRules.Validate(input,saving:true);
        if(input.Scope!=context.Scope)
            throw new CardRuleException(
                "Kullanıcı/şirket değişti. Teklifi yeniden açın.",409);
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(
            IsolationLevel.Serializable,ct);
        // The token is embedded in the log text for the replay search. The digest is the SHA-256
        // hex of the serialized input, so any change in the request body changes it.
        var token="İstek:"+input.RequestId.ToString("N");
        var digest=Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(input)));
        // A transaction-owned exclusive lock per company, user and request id, waiting up to 15000
        // ms. sp_getapplock returns a negative value when the lock is not granted, and the lock is
        // released when the transaction ends.
        await using(var gate=new SqlCommand(
            "DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; SELECT @r;",
            c,t))
        {
            gate.CommandTimeout=timeout;
            gate.Parameters.AddWithValue(
                "@key",$"WebQuote:{context.CompanyId}:{context.UserId}:{input.RequestId}");
            var held=await gate.ExecuteScalarAsync(ct);
            if(Convert.ToInt32(held)<0)throw new CardRuleException(
                "Teklif isteği başka bir oturumda işleniyor.",409);
        }
        // Finds the latest log entry from this user whose Details contain the request token.
        var previous=(await Rows(t,
            "SELECT TOP(1) KayitId,Details FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND ModuleNo=3 AND ProgramNo=3 AND CHARINDEX(@token,Details)>0 ORDER BY Tarih DESC",
            ct,("@user",context.UserId),("@token",token))).FirstOrDefault();
        // A replay must carry the same digest. Graph runs again so the quote must still exist and
        // be in scope before the earlier id is returned with Idempotent true and nothing is
        // written.
        if(previous is not null)
        {
            if(!S(previous,"Details").Contains("Özet:"+digest,StringComparison.Ordinal))
                throw new CardRuleException(
                    "Aynı kayıt isteği farklı içerikle tekrar gönderildi.",409);
            var id=(int)N(previous,"KayitId");
            await Graph(id,t,ct);
            if(reauthorize is not null)await reauthorize();
            await t.CommitAsync(ct);
            return new{Id=id,Number=input.Number,Idempotent=true};
        }
        var prep=await Prepare(input,t,ct,saving:true);
        var add=input.Id==0;
        // Only a new quote checks for an existing Turu 2 quote with the same number, under locks
        // that block a concurrent insert until commit.
        if(add&&(await Rows(t,
            "SELECT TeklifId FROM dbo.Teklifler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=2 AND No=@number",
            ct,("@number",input.Number))).Count>0)
            throw new CardRuleException("Bu numaralı kayıtlı bir teklif var.");
        // The header starts from the computed totals. Creation-only columns are added for a new
        // quote and editor columns for an existing one.
        var header=new Dictionary<string,object?>(prep.Totals);
        var actor=context.UserName+" · Web App";
        header["Aciklama"]=input.Description;
        header["GizliAciklama"]=input.PrivateDescription;
        if(input.Id==0)
        {
            foreach(var(column,value)in new Dictionary<string,object?>
            {
                ["SirketKodu"]=context.Company,
                ["Turu"]=(short)2,["No"]=input.Number,["Tarih"]=input.Date,
                ["BolumKodu"]=input.Department,["AmbarId"]=input.WarehouseId,
                ["CariId"]=input.CustomerId,
                ["PlasiyerId"]=input.SalespersonId,
                ["BelgeNo"]=input.DocumentNumber,
                ["Ozelkod"]=input.SpecialCode,
                ["YetkiKodu"]=input.AuthorizationCode,
                ["Durumu"]=(short)0,
                ["GerceklesmeDurumu"]=0,["DovizTuru"]=(short)input.Currency.Type,
                ["DovizKuru"]=input.Currency.Rate,["Masraf"]=0m,
                ["EkKdv"]=0m,["EkleyenKullaniciId"]=context.UserId,
                ["EkleyenKullaniciAdiSoyadi"]=actor,
                ["EklemeZamani"]=DateTime.Now,["DisTicaret"]=false,
                ["IhracatId"]=0,["IthalatId"]=0
            })header[column]=value;
            var scope=new ErpNumberScope(
                context.Company,context.UserId,input.Department,14,2);
            var mode=input.NumberingMode;var id=input.NumberTemplateId;
            // A manually typed number that equals a standard option's preview is consumed as that
            // standard option, so the template sequence still advances.
            if(mode=="manual"&&(await ErpNumbering.Read(c,t,scope,ct,
                lockTemplates:true)).FirstOrDefault(o=>o.Mode=="standard"&&
                o.Preview==input.Number) is{} option)
            {
                mode=option.Mode;id=option.Id;
            }
            await ErpNumbering.Consume(
                c,t,scope,mode,id,input.Number,ct);
            // Only dynamic numbering records its template id on the header.
            if(mode=="dynamic")header["DinamikNumaraSablonuId"]=id;
        }
        else
        {
            header["DuzeltenKullaniciId"]=context.UserId;
            header["DuzeltenKullaniciAdiSoyadi"]=actor;
            header["DuzeltmeZamani"]=DateTime.Now;
        }
        // Id 0 inserts the header. Each new line is then inserted with the returned id; existing
        // lines are not rewritten.
        var idSaved=await Write(t,"Teklifler","TeklifId",input.Id,header,ct);
        foreach(var l in prep.Details)
        {
            l["TeklifId"]=idSaved;
            await Write(t,"TeklifDetaylari","ID",0,l,ct);
        }
        // The log text carries the token and digest that the replay lookup searches for. For an
        // existing quote, an audit snapshot of the old header and lines is attached.
        await ErpBusinessLog.Write(
            c,t,timeout,context.Company,context.UserId,context.UserName,
            3,3,idSaved,
            $"Teklife sözleşme kalemi {(input.Id==0?"ekledi":"ilave etti")} · {token} · Özet:{digest}",
            input.Id==0,ct,
            previousHtml:prep.Old is null?null:
                RecordAuditHtml.Create("Verilen Teklif",
                    prep.Old.Header,prep.Old.Lines,
                    context.Company,actor));
        // If reauthorize throws, CommitAsync is never reached and disposing the uncommitted
        // transaction rolls every write back.
        if(reauthorize is not null)await reauthorize();
        await t.CommitAsync(ct);
        return new{Id=idSaved,Number=input.Number,Idempotent=false};
    }
    /// <summary>
    /// Validates and writes one row. Decimal values other than the four already checked in Prepare
    /// are replaced in the caller's dictionary by SqlRecordSchema.ComputedDecimal, iterating over a
    /// snapshot. Validation uses insert rules when id is 0, and the result is the id returned by
    /// SqlRecordWriter.
    /// </summary>
    async Task<int> Write
    (
        SqlTransaction t, string table, string key, int id,
        Dictionary<string,object?> values, CancellationToken ct
    )
    {
        var schema=await SqlRecordSchema.Read(c,t,table,timeout,ct);
        foreach(var column in values.ToArray().Where(
            v=>v.Value is decimal&&v.Key is not("Miktar"or"BrmCarpani"or"KdvOran"or"DovizKuru")))
        {
            values[column.Key]=SqlRecordSchema.ComputedDecimal(
                schema,column.Key,(decimal)column.Value!);
        }
        SqlRecordSchema.Validate(schema,values,insert:id==0);
        return await SqlRecordWriter.Write(
            c,t,table,key,id,values,timeout,ct);
    }
}
