/*
 * Builds the data for printing one invoice. Inside a single repeatable-read transaction it loads
 * the invoice header and lines and checks the user's customer access. It then fills four report
 * tables: one header row, one row per invoice line, one row of quantity totals per unit, and one
 * row of VAT bases. Every value is written by column position taken from the catalog's table
 * definitions. Lookups share the open connection and transaction through the local functions
 * declared at the end of the method. Amounts in words come from a type loaded by reflection from a
 * separate assembly.
 */
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ReportSnapshotReader
{
    /// <summary>
    /// Fails with a 409 CardRuleException in four cases: the user's customer access is restricted,
    /// an extra-tax code matches other than one row, the accumulated image and translation size
    /// passes 20 MB, or the units or VAT rates do not fit the fixed total slots. A branch that
    /// belongs to another customer raises ErpAccessDeniedException.
    /// </summary>
    async Task<ReportDataSnapshot> InvoicePrint(ReportPrintFilter input, CancellationToken ct)
    {
        VerifyInvoicePrint();
        var mode = ReportDataCatalog.Mode(input.Module,input.Type);
        using var connection=db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Repeatable read keeps rows already read from changing until the transaction ends, so the
        // header, lines and lookups stay consistent while the snapshot is assembled.
        using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);
        var graph=await invoicePrint.InvoicePrintRecord(connection,transaction,InvoiceKind(input),input.DocumentId,ct);
        var h=graph.Header;
        var customer=await One("Cariler","CariId",Integer(h,"CariId"),true);
        // The access check uses program "3-2-5" for Turu 2, ProfessionalReceiptMode's program for
        // Turu 5 or 10, and the catalog mode's program for every other type.
        var access=await identities.CustomersAsync(db.AktifKullanici,db.SirketNo,ct,Integer(h,"Turu")==2?"3-2-5":Integer(h,"Turu") is 5 or 10 ? ProfessionalReceiptMode.Get(Integer(h,"Turu")).Program : mode.Program);
        // Any restriction stops the print, because the output includes the customer balance and
        // stock totals computed further down.
        if(!access.Unrestricted)throw new CardRuleException("ERP fatura dizaynı cari ve stok genel bakiyesi içerir. Sınırlı bölüm/yetki kodu kapsamında bu mali çıktı açılamaz.",409);
        var header=Row("DataTableFaturaBaslik");
        var headerColumns=catalog.Table(mode.DataSet,"DataTableFaturaBaslik",[]).Columns;
        // Copy writes the listed fields to consecutive columns from the given start. Here that is
        // 0–2, then the 11 customer fields to 3–13, then the 11 header fields to 14–24, so the
        // computed values below begin at column 25.
        Copy(h,"Tarih,No,BelgeNo",0,(i,v)=>header[headerColumns[i].Name]=v);
        Copy(customer,"Kodu,Adi,Adres,Il,Ilce,VergiNo,VergiDaire,TckNo,Tel1,Tel2,CepTel",3,(i,v)=>header[headerColumns[i].Name]=v);
        Copy(h,"Aciklama,Brut,Isk,Net,Kdv,GenelToplam,Masraf,EkKdv,MiktarNetKg,MiktarBrutKg,MiktarHacimDs",14,(i,v)=>header[headerColumns[i].Name]=v);
        // A configured path takes precedence; otherwise the assembly is expected under the
        // application's base directory.
        var legacyPath=invoicePrintConfiguration?["Erp:LegacyLibraryPath"]??Path.Combine(AppContext.BaseDirectory,"Configuration","ElectronicBridge","Kutuphanem.dll");
        // Passing true makes GetType throw instead of returning null when the type is absent.
        var wordsType=Assembly.LoadFrom(legacyPath).GetType("Kutuphanem.stringislem",true)!;
        var total=Decimal(h,"GenelToplam");
        header[headerColumns[25].Name]=Words("YaziyaCevirYeni",total);
        header[headerColumns[26].Name]=Value(h,"Ozelkod");
        header[headerColumns[27].Name]=Value(h,"DovizKuru");
        // Currency codes are read once and reused by the Currency helper for the header and for
        // every line.
        var currencies=await Rows("SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri",[]);
        string currency=Currency(Integer(h,"DovizTuru"));
        header[headerColumns[28].Name]=currency;
        header[headerColumns[29].Name]=Value(h,"DovizGenelToplam");
        var branch=await One("CariSube","CariSubeId",Integer(h,"CariSubeId"),false);
        // The branch lookup is not company-scoped and may come back empty. A branch that is found
        // must belong to the invoice's own customer.
        if(branch.Count>0){
            if(Integer(branch,"CariId")!=Integer(h,"CariId"))throw new ErpAccessDeniedException();
            Copy(branch,"Adi,Adres,Ilce,Il",30,(i,v)=>header[headerColumns[i].Name]=v);
        }
        // SUM with no WHERE matches still yields exactly one row, so Single does not throw; the
        // balance is debit minus credit.
        var customerBalance=(await Rows("SELECT SUM(Borc-Alacak) Balance FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id",new("@company",db.SirketNo),new("@id",Integer(h,"CariId")))).Single();
        header[headerColumns[35].Name]=Decimal(customerBalance,"Balance");
        // Column 35 holds the balance. Column 34 adds the invoice total for Turu up to 5 and
        // subtracts it above 5: a balance of 1000 with a total of 200 gives 1200 for Turu 2 and
        // 800 for Turu 6.
        header[headerColumns[34].Name]=Decimal(customerBalance,"Balance")+(Integer(h,"Turu")>5?-total:total);
        Copy(h,"GenelIsk1,GenelIskTutar1,TevfikatTutar",36,(i,v)=>header[headerColumns[i].Name]=v);
        // For Turu 2, 5 and 10 a missing (zero) exchange rate is treated as 1, so the divisions
        // below return the local amounts unchanged.
        var rate=Decimal(h,"DovizKuru");if(rate==0&&Integer(h,"Turu") is 2 or 5 or 10)rate=1;
        // Converts the header amounts to the document currency; a Brut of 1000 at rate 25 prints
        // 40. A null field leaves its column unset.
        foreach(var(i,f)in new[]{(39,"Brut"),(40,"Isk"),(41,"Net"),(42,"Kdv")})if(Value(h,f)!=null)header[headerColumns[i].Name]=Decimal(h,f)/rate;
        header[headerColumns[43].Name]=InvoicePrintRules.TypeName(Integer(h,"Turu"));
        header[headerColumns[44].Name]=Value(h,"EkVergiTutari");
        var salesperson=await One("Plasiyer","PlasiyerId",Integer(h,"PlasiyerId"),true);
        Copy(salesperson,"Kodu,Adi",45,(i,v)=>header[headerColumns[i].Name]=v);
        header[headerColumns[53].Name]=Value(salesperson,"Tel");
        // The e-archive flag is read over a separate system connection, outside the invoice
        // transaction.
        using(var system=db.SistemBaglantisiOlustur()){await system.OpenAsync(ct);
            var company=await SqlRowReader.Read(system,null,"SELECT EarsivKullanicisi FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",db.AktifSirket.Id));
            // A customer's e-invoice flag takes precedence; otherwise the company's e-archive flag
            // decides, and null is written when neither flag is true.
            header[headerColumns[47].Name]=Value(customer,"Efatura") is true?"E-Fatura":company.Single().GetValueOrDefault("EarsivKullanicisi") is true?"E-ArşivFatura":null;
        }
        header[headerColumns[50].Name]=Value(customer,"MahalleAdi");
        header[headerColumns[51].Name]=Value(customer,"OdemeKodu");
        header[headerColumns[52].Name]=Value(customer,"OdemeKodu");
        string amount=Words("YaziyaCevirYeniVirguldenOnce",Decimal(h,"DovizGenelToplam")),cents=Words("YaziyaCevirYeniVirguldenSonra",Decimal(h,"DovizGenelToplam"));
        // The currency's minor-unit word follows the fractional part: CENT for USD and EUR, FENIK
        // for GBP, and " .." for any other currency.
        header[headerColumns[54].Name]="Yalnız (Alone) : "+amount+" "+currency+cents+(currency is"USD" or "EUR"?" CENT":currency=="GBP"?" FENIK":" ..");

        // materialCache prevents re-reading a material that appears on several lines. payload
        // totals image bytes and translation characters across all lines of the invoice.
        var detailColumns=catalog.Table(mode.DataSet,mode.Member,[]).Columns;var detailColumnsVar=detailColumns;var details=new List<Dictionary<string,object?>>();long payload=0;var materialCache=new Dictionary<int,Dictionary<string,object?>>();
        foreach(var record in graph.Rows.OrderBy(r=>Integer(r,"ID"))){
            int mid=Integer(record,"MalzemeId");if(!materialCache.TryGetValue(mid,out var material)){material=await One("Malzemeler","MalzemeId",mid,true);materialCache[mid]=material;}
            var row=Row(mode.Member);
            row[detailColumnsVar[0].Name]=mid;
            Copy(material,"Kodu,Adi",1,(i,v)=>row[detailColumnsVar[i].Name]=v);
            Copy(record,"Miktar,Brm,BrmFiyati,Brut,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,IskTutari,Net,Kdv,Masraf,GenelTutar,Aciklama,DetayAciklama,DovizKuru,DovizBirimFiyat,DovizGenelTutar",3,
                (i,v)=>row[detailColumnsVar[i].Name]=v);
            // Isk1–Isk6 land in columns 7–12. A zero discount's key is removed from the row, so
            // the report sees it as absent rather than 0.
            for(int j=1;j<=6;j++)if(Decimal(record,"Isk"+j)==0)row.Remove(detailColumnsVar[6+j].Name);
            row[detailColumnsVar[23].Name]=Currency(Integer(record,"DovizTuru"));
            decimal vat=InvoicePrintRules.EffectiveVat(Decimal(record,"Net"),Decimal(record,"Kdv"));
            // The VAT rate is written only when Net is non-zero and Kdv is present.
            if(Value(record,"Net")!=null&&Decimal(record,"Net")!=0&&Value(record,"Kdv")!=null)row[detailColumnsVar[24].Name]=vat;
            var payment=await One("OdemeTipleri","ID",Integer(record,"OdemeId"),true);
            row[detailColumnsVar[25].Name]=Value(payment,"OdemeKodu");
            row[detailColumnsVar[26].Name]=Value(material,"Aciklama1");
            row[detailColumnsVar[27].Name]=Value(record,"AmbarKodu");
            row[detailColumnsVar[28].Name]=Value(material,"Aciklama2");
            Copy(record,"TevfikatPay,TevfikatPayda,TevfikatTutar",29,
                (i,v)=>row[detailColumnsVar[i].Name]=v);
            // The per-line amounts are divided by the same header rate as the header totals.
            foreach(var (i,f)in new[]{(32,"Brut"),(33,"IskTutari"),(34,"Net"),(35,"Kdv")})if(Value(record,f)!=null)row[detailColumnsVar[i].Name]=Decimal(record,f)/rate;
            row[detailColumnsVar[36].Name]=Value(record,"EkVergiKodu");
            // An extra-tax code must match exactly one name row. An empty code skips the lookup
            // and leaves column 37 unset.
            if(Text(record,"EkVergiKodu").Length>0){var tax=await Rows("SELECT Adi FROM dbo.EkVergiKodlari WHERE Kodu=@code",new SqlParameter("@code",Text(record,"EkVergiKodu")));if(tax.Count!=1)throw new CardRuleException("Ek vergi kodu bulunamadı veya belirsiz.",409);row[detailColumnsVar[37].Name]=Value(tax[0],"Adi");}
            Copy(record,"EkVergiOrani,EkVergiTutari",38,
                (i,v)=>row[detailColumnsVar[i].Name]=v);
            Copy(material,"Brm2,Brm1",40,(i,v)=>row[detailColumnsVar[i].Name]=v);
            row[detailColumnsVar[42].Name]=Value(record,"AnaMiktari");
            // Converts the base quantity to the second unit: 24 base units with a factor of 12
            // gives 2. A zero factor leaves the column unset.
            if(Decimal(material,"Brm2Carpan")!=0)row[detailColumnsVar[43].Name]=Decimal(record,"AnaMiktari")/Decimal(material,"Brm2Carpan");
            // Gross unit price including VAT: 100 at a KdvOran of 18 gives 118.
            row[detailColumnsVar[44].Name]=Decimal(record,"BrmFiyati")*(1+Decimal(record,"KdvOran")/100m);
            var barcode=await Rows("SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WHERE SirketKodu=@company AND MalzemeId=@id AND BirimSira=1 ORDER BY ID",new("@company",db.SirketNo),new("@id",mid));
            row[detailColumnsVar[45].Name]=barcode.Count==0?"":Value(barcode[0],"Barkod");
            var pictures=await new SqlMaterialCreationStore(settings,db.SirketNo).Pictures(connection,transaction,mid,ct);
            var picture=pictures.FirstOrDefault();
            // Only the first picture record is used. A missing picture writes null to both columns
            // and adds nothing to payload.
            foreach(var(i,f)in new[]{(46,"img1"),(47,"img2")}){var data=(picture!=null?picture.GetValueOrDefault(f):null)as byte[];payload+=data?.Length??0;row[detailColumnsVar[i].Name]=data;}
            var translations=await Rows("SELECT UlkeKodu,CevirTxtDat,Ceviri FROM dbo.Languages WHERE SirketKodu=@company AND Module=1 AND Turu=1 AND SourceId=@id ORDER BY ID",new("@company",db.SirketNo),new("@id",mid));
            string[] codes=["EN","CH","RU","AR","DE","FR","INDIA","SP","AZ","AL","BD","JP"];
            // Each of the 12 codes fills one of columns 48–59. Binary translation text is decoded
            // as UTF-8, otherwise Ceviri is used, and a missing language gives "". Each character
            // counts 2 bytes toward payload.
            for(int j=0;j<codes.Length;j++){var item=translations.FirstOrDefault(t=>Equals(Value(t,"UlkeKodu"),codes[j]));string text=item!=null&&Value(item,"CevirTxtDat") is byte[] binary?System.Text.Encoding.UTF8.GetString(binary):item==null?"":Text(item,"Ceviri");payload+=text.Length*2L;row[detailColumnsVar[48+j].Name]=text;}
            // The limit is checked cumulatively, so it fails on the first line that pushes the
            // invoice past 20,971,520.
            if(payload>20*1024*1024)throw new CardRuleException("Fatura baskısının görsel/çeviri boyutu 20 MB sınırını aşıyor.",409);
            Copy(record,"Aciklama2,Aciklama3,Aciklama4,Aciklama5",60,
                (i,v)=>row[detailColumnsVar[i].Name]=v);
            var warehouse=await Rows("SELECT TOP(1) Adi FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND AmbarKodu=@code ORDER BY ID",new("@company",db.SirketNo),new("@code",Text(record,"AmbarKodu")));
            if(warehouse.Count>0)row[detailColumnsVar[64].Name]=Value(warehouse[0],"Adi");
            Copy(material,"Ozelkod1,Ozelkod2,Ozelkod3,Ozelkod4,Ozelkod5",65,
                (i,v)=>row[detailColumnsVar[i].Name]=v);
            // The stock figure covers movements dated up to 23:59:59 today. An empty warehouse
            // code drops the warehouse filter and sums all warehouses.
            var stock=(await Rows("SELECT SUM(AnaMiktari*GirisCikisKodu) Stock FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND MalzemeId=@id AND Tarih<=@until AND (@warehouse=N'' OR AmbarKodu=@warehouse)",new("@company",db.SirketNo),new("@id",mid),new("@until",DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59)),new("@warehouse",Text(record,"AmbarKodu")))).Single();
            row[detailColumnsVar[70].Name]=Decimal(stock,"Stock");
            row[detailColumnsVar[71].Name]=Value(customer,"Kodu");
            row[detailColumnsVar[72].Name]=Value(customer,"CariId");
            row[detailColumnsVar[73].Name]=mid;
            row[detailColumnsVar[74].Name]=Value(record,"TeknikServisMalzemeId");
            var service=await One("TeknikServisMalzemeler","Id",Integer(record,"TeknikServisMalzemeId"),true);
            // The 24 service fields fill columns 75–98, which leaves 99 onward for the dimensions.
            if(service.Count>0)Copy(service,"SeriNo,Model,SeriNo2,ModelYili,Aciklama,Tipi1,Tipi2,Tipi3,Tipi4,Tipi5,Tipi6,Tipi7,Ozellik1,Ozellik2,Ozellik3,Ozellik4,Ozellik5,Ozellik6,Ozellik7,Ozellik8,Ozellik9,Marka,Kodu,Adi",75,(i,v)=>row[detailColumnsVar[i].Name]=v);
            Copy(record,"OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate",99,
                (i,v)=>row[detailColumnsVar[i].Name]=v);
            details.Add(row);
        }
        var groups=graph.Rows.OrderBy(r=>Integer(r,"ID")).GroupBy(r=>Text(r,"Brm")).ToArray();
        var vatGroups=graph.Rows.OrderBy(r=>Integer(r,"ID")).GroupBy(r=>InvoicePrintRules.EffectiveVat(Decimal(r,"Net"),Decimal(r,"Kdv"))).ToArray();
        // The unit totals table has six unit/quantity pairs. The VAT table has fixed slots for
        // rates 1, 8 and 18 plus three spare slots, so extra groups abort the print instead of
        // producing incomplete totals.
        if(groups.Length>6||vatGroups.Count(g=>g.Key is not(1 or 8 or 18))>3)throw new CardRuleException("ERP fatura dizaynının birim/KDV matrah alanları bu belgeyi tam karşılamıyor; eksik toplamlı baskı hazırlanmadı.",409);
        var totals=Row("DataTableBirimToplamlari");
        var totalColumns=catalog.Table(mode.DataSet,"DataTableBirimToplamlari",[]).Columns;for(int i=0;i<groups.Length;i++){totals[totalColumns[i*2].Name]=groups[i].Key;totals[totalColumns[i*2+1].Name]=groups[i].Sum(r=>Decimal(r,"Miktar"));}
        var matrah=Row("DataTableKdvMatrah");var matrahColumns=catalog.Table(mode.DataSet,"DataTableKdvMatrah",[]).Columns;int next=9;
        // Rates 1, 8 and 18 use columns 0, 3 and 6. Any other rate takes 9, 12 or 15 in the order
        // first seen, each slot holding the rate, net sum and VAT sum; with rates 18 and 20, 18
        // goes to 6 and 20 to 9.
        foreach(var group in vatGroups){int idx=group.Key==1?0:group.Key==8?3:group.Key==18?6:next;if(idx==next)next+=3;matrah[matrahColumns[idx].Name]=group.Key;matrah[matrahColumns[idx+1].Name]=group.Sum(r=>Decimal(r,"Net"));matrah[matrahColumns[idx+2].Name]=group.Sum(r=>Decimal(r,"Kdv"));}
        VerifyInvoicePrint();
        return new ReportDataSnapshot(mode.DataSet,mode.Member,mode.ReportClass,[catalog.Table(mode.DataSet,"DataTableFaturaBaslik",[header]),catalog.Table(mode.DataSet,mode.Member,details),catalog.Table(mode.DataSet,"DataTableBirimToplamlari",[totals]),catalog.Table(mode.DataSet,"DataTableKdvMatrah",[matrah])]);
        // These local helpers capture the method's connection, transaction and token, so every
        // lookup runs inside the same transaction.
        Task<Dictionary<string,object?>> One(string table,string key,int id,bool company)=>this.One(connection,transaction,table,key,id,company,"Fatura",ct);
        Task<List<Dictionary<string,object?>>> Rows(string sql,params SqlParameter[] args)=>SqlRowReader.Read(connection,transaction,sql,settings.CommandTimeoutSeconds,ct,[..args.Select(a=>(a.ParameterName,(object?)a.Value))]);
        string Words(string method,decimal value)=>ReportSnapshotReader.Words(wordsType,method,value);
        string Currency(int id)=>ReportSnapshotReader.Currency(currencies,id);
    }
}
