/*
 * Prepares, signs, delivers and records an application response (an accept or reject reply) to a
 * stored incoming commercial e-invoice, and also imports incoming UBL invoices and recomputes
 * their local-currency totals. The response steps share one DirectResponseWork object:
 * PrepareDirectResponse fills the parties, labels, number and unsigned XML. SignDirectResponse
 * needs that unsigned XML and produces the signed XML, the zipped envelope and its hash.
 * DeliverDirectResponse and SaveDirectResponse then read those results, so the data forces this
 * call order. Import checks every document before opening the company transaction, then inserts
 * only the invoices it does not already hold, under serializable isolation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class IncomingInvoiceService {
    /// <summary>
    /// Reads the active company row from the system database and the invoice from the stored UBL
    /// bytes. It throws 409 before building anything if they disagree, or if a label or the source
    /// envelope is missing.
    /// </summary>
    async Task<DirectResponseWork> PrepareDirectResponse(SqlConnection c,SqlTransaction? t,Dictionary<string,object?> row,IncomingResponseInput input,CancellationToken ct){
        var document=IncomingInvoiceUbl.Parse(Bytes(row));
        using var systemConnection=_menu.SistemBaglantisiOlustur();await systemConnection.OpenAsync(ct);
        var companies=await SqlRowReader.Read(systemConnection,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id",_settings.CommandTimeoutSeconds,ct,("@id",_menu.AktifSirket.Id));
        // Single throws unless exactly one company row matches the active company id.
        var company=companies.Single();
        string Field(string n)=>Convert.ToString(company.GetValueOrDefault(n))?.Trim()??"";
        // A company with no VNo falls back to its TckNo, so either identifier can match the
        // invoice receiver.
        var companyTaxId=Field("VNo");if(companyTaxId=="")companyTaxId=Field("TckNo");
        if(document.ReceiverTaxId!=companyTaxId||document.Profile!="TICARIFATURA")throw new CardRuleException("Doğrudan GİB yanıtında UBL alıcı şirketi ve ticari senaryo uyuşmalıdır.",409);
        // A blank explanation becomes "Kabul Edildi.", and a blank company country becomes TÜRKİYE
        // with code TR.
        var work=new DirectResponseWork{PostboxProfile = ErpPostboxConnection.Capture(company),
            InvoiceUuid=document.Uuid,InvoiceNumber=document.Number,SourceEnvelope=Convert.ToString(row.GetValueOrDefault("EnvelopeUUID"))??"",
            Response=input.Response,Explanation=string.IsNullOrWhiteSpace(input.Explanation)?"Kabul Edildi.":input.Explanation,
            Sender=new IncomingApplicationResponseUbl.UblPartiBilgisi{VknoTckn=companyTaxId,Unvan=Field("Adi"),Website=Field("InternetAdresi"),
                Sokak=Field("Adres"),Ilce=Field("Ilce"),Il=Field("Il"),PostaKodu=Field("PostaKodu"),
                VergiDairesi=Field("Vdairesi"),UlkeAdi=Field("Ulke")==""?"TÜRKİYE":Field("Ulke"),UlkeKodu="TR",Ad=Field("YetkiliAdi"),Soyad=Field("YetkiliSoyadi")}};
        // The receiver party is taken from the invoice's AccountingSupplierParty. Each lookup uses
        // ?. so that a missing element yields null rather than an exception.
        var xml=IncomingInvoiceUbl.Load(Bytes(row));var invoice=xml.Descendants(XName.Get("Invoice","urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")).Single();var supplier=invoice.Element(IncomingInvoiceUbl.Cac+"AccountingSupplierParty")?.Element(IncomingInvoiceUbl.Cac+"Party");
        var supplierAddress=supplier?.Element(IncomingInvoiceUbl.Cac+"PostalAddress");var person=supplier?.Element(IncomingInvoiceUbl.Cac+"Person");
        work.Receiver=new IncomingApplicationResponseUbl.UblPartiBilgisi{VknoTckn=document.SupplierTaxId,Unvan=document.SupplierName,EndpointId=V(supplier,"EndpointID"),Website=V(supplier,"WebsiteURI"),Sokak=V(supplierAddress,"StreetName"),BinaNo=V(supplierAddress,"BuildingNumber"),Ilce=V(supplierAddress,"CitySubdivisionName"),Il=V(supplierAddress,"CityName"),PostaKodu=V(supplierAddress,"PostalZone"),UlkeAdi=V(supplierAddress?.Element(IncomingInvoiceUbl.Cac+"Country"),"Name"),UlkeKodu=V(supplierAddress?.Element(IncomingInvoiceUbl.Cac+"Country"),"IdentificationCode"),VergiDairesi=V(supplier?.Element(IncomingInvoiceUbl.Cac+"PartyTaxScheme")?.Element(IncomingInvoiceUbl.Cac+"TaxScheme"),"Name"),Ad=V(person,"FirstName"),Soyad=V(person,"FamilyName")};
        // With no receiver-label setting, the sender label is built from the sender-label setting
        // by changing a defaultgb@ prefix to defaultpk@, ignoring case.
        work.SenderLabel=Field("EfaturaAliciEtiketi");if(work.SenderLabel=="")work.SenderLabel=Regex.Replace(Field("EfaturaGondericiEtiketi"),"defaultgb@","defaultpk@",RegexOptions.IgnoreCase);
        // The row's destinationUrn is preferred; when it is blank, the supplier's EndpointID from
        // the UBL is used instead.
        var raw=Convert.ToString(row.GetValueOrDefault("destinationUrn"))?.Trim()??"";if(raw=="")raw=work.Receiver.EndpointId;
        // A label without gb@ is swapped for the newest registered GB label of the supplier's tax
        // id. If no such label exists, defaultpk@ is rewritten to defaultgb@. A found label whose
        // Etiket is null keeps the current value.
        if(!raw.Contains("gb@",StringComparison.OrdinalIgnoreCase)){
            var labels=await SqlRowReader.Read(c,t,"SELECT TOP(1) Etiket FROM dbo.GibdeKayitliKullanicilar WHERE VknoTckNO=@tax AND Tip='GB' ORDER BY Id DESC",_settings.CommandTimeoutSeconds,ct,("@tax",document.SupplierTaxId));
            raw=labels.Count==0?Regex.Replace(raw,"defaultpk@","defaultgb@",RegexOptions.IgnoreCase):Convert.ToString(labels[0]["Etiket"])??raw;
        }
        work.ReceiverLabel=raw;
        if(string.IsNullOrWhiteSpace(work.SenderLabel)||string.IsNullOrWhiteSpace(work.ReceiverLabel)||string.IsNullOrWhiteSpace(work.SourceEnvelope))throw new CardRuleException("Gönderici/alıcı etiketi veya gelen zarf UUID bilgisi eksik.",409);
        // The newest invoice number with at least three characters supplies the three-letter
        // series prefix. HOLDLOCK keeps that range locked for the caller's transaction.
        var last=await SqlRowReader.Read(c,t,"SELECT TOP(1) FaturaNo FROM dbo.Efaturalar WITH(HOLDLOCK) WHERE SirketKodu=@company AND LEN(FaturaNo)>=3 ORDER BY Id DESC",_settings.CommandTimeoutSeconds,ct,("@company",_menu.SirketNo));
        // Without a previous invoice, the first three letters of the sender title are used.
        var prefix=last.Count>0?Convert.ToString(last[0]["FaturaNo"])!.Substring(0,3):new string(work.Sender.Unvan.Where(char.IsLetter).Take(3).ToArray());
        // Turkish capitals map to ASCII and short prefixes are padded from "GIB". For example,
        // title "Öz" gives "ÖZ", then "OZ", then "OZG".
        prefix=prefix.ToUpperInvariant().Replace('İ','I').Replace('Ş','S').Replace('Ğ','G').Replace('Ü','U').Replace('Ö','O').Replace('Ç','C');if(prefix.Length!=3)prefix=(prefix+"GIB")[..3];
        // Prefix plus a four-digit year makes a 7-character stem; the 9-digit counter brings the
        // number to 16 characters.
        var start=prefix+work.Created.Year.ToString();
        // Numbers are collected from both response tables, so the two stores share one sequence.
        // UPDLOCK and HOLDLOCK stop a concurrent caller inside a transaction from reading the same
        // maximum.
        var numberRows=await SqlRowReader.Read(c,t,"SELECT YanitNo number FROM dbo.EfaturaUygulamaYaniti WITH(UPDLOCK,HOLDLOCK) WHERE YanitNo LIKE @prefix+'%' UNION ALL SELECT ResponseNumber FROM dbo.WebIncomingInvoiceResponse WITH(UPDLOCK,HOLDLOCK) WHERE ResponseNumber LIKE @prefix+'%'",_settings.CommandTimeoutSeconds,ct,("@prefix",start));
        // Only 16-character numbers count. The counter is the text after the 7-character stem, and
        // non-numeric tails count as 0. A stem followed by 000000041 makes the next counter 42,
        // and an empty result makes it 1.
        var max=numberRows.Select(r=>Convert.ToString(r["number"])??"").Where(no=>no.Length==16).Select(no=>int.TryParse(no[7..],out var value)?value:0).DefaultIfEmpty(0).Max();
        if(max>=999999999)throw new CardRuleException("Uygulama yanıtı numara alanı dolu.",409);
        work.Number=start+(max+1).ToString("D9");
        // The unsigned XML uses the work item's own UUID and creation time and cites the invoice
        // UUID, its date and the incoming envelope.
        work.Unsigned=Encoding.UTF8.GetBytes(IncomingApplicationResponseUbl.ApplicationResponseUblOlustur(work.Number,work.Uuid,work.Created.Date,work.Created.ToString("HH:mm:ss"),input.Response,work.Explanation,document.Uuid,document.Date,work.SourceEnvelope,work.Sender,work.Receiver));
        return work;
    }
    /// <summary>
    /// Signing uses the injected signer when present, otherwise a new ErpUblSigner. The scope
    /// records the active user and a label of invoice number and response.
    /// </summary>
    async Task SignDirectResponse(SqlConnection c,DirectResponseWork work,int operationId,CancellationToken ct){
        work.Signed=await(_signer??new ErpUblSigner(_configuration)).Sign(work.Unsigned,new UblSignatureScope(_menu.AktifKullanici.Id,_menu.AktifKullanici.UserName,_menu.AktifKullanici.DisplayName,work.Sender.VknoTckn,work.InvoiceNumber+" · "+work.Response),ct);
        // The signed bytes are checked against the unsigned bytes and the sender tax id before any
        // packaging.
        ErpUblSigner.Validate(work.Signed,work.Unsigned,work.Sender.VknoTckn);
        // The signed XML is wrapped in a POSTBOXENVELOPE carrying the APPLICATIONRESPONSE,
        // addressed from the sender label to the receiver label.
        var xml=UblZarfOlusturucu.StandardBusinessDocumentOlustur(Encoding.UTF8.GetString(work.Signed),new UblZarfParametreleri{InstanceIdentifier=work.EnvelopeUuid,CreationDateAndTime=work.Created,DocumentType="POSTBOXENVELOPE",ElementType="APPLICATIONRESPONSE",SenderIdentifier=work.SenderLabel,SenderUnvan=work.Sender.Unvan,SenderVknTckn=work.Sender.VknoTckn,ReceiverIdentifier=work.ReceiverLabel,ReceiverUnvan=work.Receiver.Unvan,ReceiverVknTckn=work.Receiver.VknoTckn});
        // The zip holds one entry named after the envelope UUID. The archive is disposed before
        // ToArray so the copied bytes form a finished archive.
        using(var output=new MemoryStream()){using(var zip=new System.IO.Compression.ZipArchive(output,System.IO.Compression.ZipArchiveMode.Create,true))using(var entry=zip.CreateEntry(work.EnvelopeUuid+".xml",System.IO.Compression.CompressionLevel.Optimal).Open())await entry.WriteAsync(Encoding.UTF8.GetBytes(xml),ct);work.Envelope=output.ToArray();}
        // The hash is the lowercase hex MD5 of the zipped bytes, not of the XML.
        work.Hash=Convert.ToHexString(System.Security.Cryptography.MD5.HashData(work.Envelope)).ToLowerInvariant();
        // A separate transaction on the same connection saves the signed artifacts in the
        // operation row. Because it is committed here, they persist whatever later delivery does.
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(ct);
        await SqlRecordWriter.Write(c,t,"WebIncomingInvoiceResponse","ID",operationId,new()
        {["SignedXml"]=work.Signed,["EnvelopeData"]=work.Envelope,["DeliveryHash"]=work.Hash,["State"]="Signed",["UpdatedAt"]=DateTime.Now},_settings.CommandTimeoutSeconds,ct);
        await t.CommitAsync(ct);
    }
    /// <summary>
    /// For the gib provider, Dispatched is set before the send call, so it stays true even if the
    /// send throws. The postbox path sets it only through the callback passed to
    /// ErpPostboxStore.Deliver.
    /// </summary>
    async Task DeliverDirectResponse(DirectResponseWork work,ElectronicBridgeInput provider,CancellationToken ct){
        if(provider.Provider=="gib"){
            work.Dispatched=true;
            // The zip travels base64-encoded under the name envelopeUuid.zip, together with the
            // same MD5 hash.
            await Transport.Execute(provider with{Operation="send",Number=work.EnvelopeUuid+".zip",Content=Convert.ToBase64String(work.Envelope),Hash=work.Hash},ct);
        }
        else{
            // The postbox connection is resolved against the company profile captured during
            // preparation.
            var root=await PostboxConnection(ct,work.PostboxProfile);
            await ErpPostboxStore.Deliver(root,work.EnvelopeUuid,work.Envelope,work.Hash,()=>work.Dispatched=true,_settings.CommandTimeoutSeconds,ct);
        }
    }
    /// <summary>
    /// Inserts a new response row with key 0 and returns the task from SqlRecordWriter.Write. For a
    /// Recovered work item, the signer name and signing time come from the original values and
    /// GonderimZamani is null. Otherwise the active user plus " · Web App" and the current time are
    /// written.
    /// </summary>
    Task<int> SaveDirectResponse(SqlConnection c,SqlTransaction t,DirectResponseWork work,int incomingId,CancellationToken ct)=>
        SqlRecordWriter.Write(c,t,"EfaturaUygulamaYaniti","Id",0,new()
    {["ProfileID"]="TICARIFATURA",["YanitNo"]=work.Number,["UUID"]=work.Uuid,["TarihSaat"]=work.Created,["IssueDate"]=work.Created.Date,["IssueTime"]=work.Created.ToString("HH:mm:ss"),
        ["GelenEfaturaId"]=incomingId,["GelenFaturaUUID"]=work.InvoiceUuid,["GelenFaturaNo"]=work.InvoiceNumber,["GelenEnvelopeUUID"]=work.SourceEnvelope,
        ["YanitTuru"]=work.Response,["YanitAciklamasi"]=work.Explanation,["GondericiVkno"]=work.Sender.VknoTckn,["GondericiUnvani"]=work.Sender.Unvan,["GondericiEtiketi"]=work.SenderLabel,
        ["AliciVkno"]=work.Receiver.VknoTckn,["AliciUnvani"]=work.Receiver.Unvan,["destinationUrn"]=work.ReceiverLabel,["AliciEtiketi"]=work.ReceiverLabel,["EnvelopeUUID"]=work.EnvelopeUuid,["EnvelopeType"]="POSTBOXENVELOPE",["ElementType"]="APPLICATIONRESPONSE",
        ["XmlUbl"]=work.Signed,["XmlSikistirilmis"]=false,["Imzalandi"]=true,["Imzalayan"]=(work.Recovered ? work.OriginalUser : _menu.AktifKullanici.DisplayName + " · Web App") as object,["ImzalamaZamani"]=work.Recovered ? work.OriginalSignedAt : DateTime.Now,["Hash"]=work.Hash,
    ["GibeGonderildi"]=true,["GonderimZamani"]=work.Recovered ? null : DateTime.Now,["HataAldi"]=false,["SirketKodu"]=_menu.SirketNo,["OlusturanKullanici"]=(work.Recovered ? work.OriginalUser : _menu.AktifKullanici.DisplayName + " · Web App"),["Silindi"]=false},_settings.CommandTimeoutSeconds,ct);
    /// <summary>
    /// Runs inside one serializable transaction. Any version mismatch, UBL/header identity mismatch
    /// or non-positive exchange rate throws before the commit, so no invoice is updated. Local
    /// amounts are UBL amounts times the rate, for example net 100 at rate 32.5 gives 3250.
    /// </summary>
    internal async Task<object> RefreshFinancialSummary(IncomingMetadataInput input,CancellationToken ct){
        // The batch must hold 1 to 100 items with no repeated id.
        await Authorize(ct);await AuthorizeArchive(ct);if(input.Items==null||input.Items.Length is<1 or>100||input.Items.Select(i=>i.Id).Distinct().Count()!=input.Items.Length)throw new ArgumentException("1–100 farklı fatura seçin.");
        using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        foreach(var item in input.Items){var row=await Row(c,t,item.Id,ct);if(Version(row)!=item.Version)throw new CardRuleException("Fatura mali özet güncellemesi öncesinde değişmiş.",409);
            var doc=IncomingInvoiceUbl.Parse(Bytes(row));if(doc.Uuid!=Convert.ToString(row.GetValueOrDefault("UUID"))||doc.Number!=Convert.ToString(row.GetValueOrDefault("FaturaNo")))throw new CardRuleException("UBL ve ERP başlık kimliği uyuşmuyor.",409);if(doc.ExchangeRate<=0)throw new CardRuleException("UBL döviz kuru eksik; yerel mali özet hesaplanamaz.",409);
            var currency=await ErpCurrencyCatalog.Resolve(c,t,doc.Currency,_settings.CommandTimeoutSeconds,ct);await SqlRecordWriter.Write(c,t,"EfaturalarGelen","Id",item.Id,new()
            {["CurrencyCode"]=doc.Currency,["DovizTuru"]=currency,["DovizKuru"]=doc.ExchangeRate,["DovizTutariNet"]=doc.Net,["DovizTutariGenel"]=doc.Total,["NetTutarYerel"]=doc.Net*doc.ExchangeRate,["KdvTutarYerel"]=doc.Tax*doc.ExchangeRate,["GenlTutarYerel"]=doc.Total*doc.ExchangeRate,["DigerVergiler"]=doc.OtherTaxes*doc.ExchangeRate},_settings.CommandTimeoutSeconds,ct);
            await Audit(c,t,item.Id,"Gelen e-fatura KDV/döviz özeti güncellendi","Fatura: "+doc.Number,ct,false);
        }
        await t.CommitAsync(ct);return new{updated=input.Items.Length};
    }
    /// <summary>
    /// Rejects demo mode and then parses every document from the upload before touching the company
    /// database.
    /// </summary>
    internal async Task<object> Import(byte[] content,CancellationToken ct){
        await Authorize(ct);await AuthorizeArchive(ct);if(Demo)throw new ArgumentException("Örnek ortamda XML kaydı yapılmaz.");
        // Empty content and content over 20,000,000 bytes are both refused with the same message.
        if(content.Length>20000000||content.Length==0)throw new ArgumentException("XML/ZIP dosyası boyutu 20 MB sınırını aşıyor.");
        // Unpack can yield several documents from one upload; each keeps its raw bytes alongside
        // the parsed result.
        var parsed=IncomingInvoiceUbl.Unpack(content).Select(b=>(b,doc:IncomingInvoiceUbl.Parse(b))).ToArray();
        using var systemConnection=_menu.SistemBaglantisiOlustur();
        await systemConnection.OpenAsync(ct);
        var companies=await SqlRowReader.Read(systemConnection,null,"SELECT VNo,TckNo FROM dbo.Sirketler WHERE ID=@id",_settings.CommandTimeoutSeconds,ct,("@id",_menu.AktifSirket.Id));
        var company=companies.Single();
        // The allowed receiver ids are the company's non-empty VNo and TckNo values.
        var allowedTaxIds=new HashSet<string>(new[]{Convert.ToString(company.GetValueOrDefault("VNo"))?.Trim(),Convert.ToString(company.GetValueOrDefault("TckNo"))?.Trim()}.Where(x=>!string.IsNullOrEmpty(x))!);
        foreach(var item in parsed)
        {
            var d=item.doc;
            // One document with an empty or over-50-character number, an invalid UUID or a foreign
            // receiver rejects the whole upload before any write.
            if(d.Number.Length>50||d.Number.Length==0||!Guid.TryParse(d.Uuid,out _)||!allowedTaxIds.Contains(d.ReceiverTaxId))
                throw new CardRuleException("XML fatura kimliği veya alıcı VKN/TCK bilgisi seçili şirketle uyuşmuyor.",409);
        }
        using var c=_menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var added=new List<int>();var skipped=new List<string>();
        foreach(var item in parsed){
            var d=item.doc;
            // A duplicate is the same UUID, or the same supplier tax id and invoice number, for
            // this company or rows with no company. The locks hold the key range until the commit
            // so concurrent imports cannot both insert.
            var existing=await SqlRowReader.Read(c,t,"SELECT Id FROM dbo.EfaturalarGelen WITH(UPDLOCK,HOLDLOCK) WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND (UUID=@uuid OR (GonderenVkno=@tax AND FaturaNo=@number))",_settings.CommandTimeoutSeconds,ct,("@company",_menu.SirketNo),("@uuid",d.Uuid),("@tax",d.SupplierTaxId),("@number",d.Number));
            // Duplicates are reported by invoice number in the result instead of failing the
            // import.
            if(existing.Count>0){skipped.Add(d.Number);continue;}
            // TaxInclusiveAmount is computed as net plus tax plus other taxes. Local-currency
            // fields are null when the exchange rate is not positive.
            var values=new Dictionary<string,object?> {
                ["SirketKodu"]=_menu.SirketNo,["FaturaNo"]=d.Number,["UUID"]=d.Uuid,["IssueDate"]=d.Date,["TarihSaat"]=DateTime.Now,["ProfileID"]=d.Profile,["InvoiceTypeCode"]=d.Type,
                ["GonderenVkno"]=d.SupplierTaxId,["GonderenUnvani"]=d.SupplierName,["AliciUnvani"]=d.ReceiverName,["CurrencyCode"]=d.Currency,["TaxExclusiveAmount"]=d.Net,
                ["TaxInclusiveAmount"]=d.Net+d.Tax+d.OtherTaxes,["PayableAmount"]=d.Total,["XmlUbl"]=IncomingInvoiceUbl.Decode(item.b),
                ["DosylarVar"]=true,["XmlSikistirilmis"]=false,["Okundu"]=false,["Kaydedildi"]=false,["Yazdirildi"]=false,["Arsivlendi"]=false,["HariciYollaIptalEdildi"]=false,
                ["DigerVergiler"]=d.ExchangeRate>0?d.OtherTaxes*d.ExchangeRate:null,["DovizKuru"]=d.ExchangeRate,
                ["DovizTutariNet"]=d.Net,["DovizTutariGenel"]=d.Total,["NetTutarYerel"]=d.ExchangeRate>0?d.Net*d.ExchangeRate:null,["KdvTutarYerel"]=d.ExchangeRate>0?d.Tax*d.ExchangeRate:null,["GenlTutarYerel"]=d.ExchangeRate>0?d.Total*d.ExchangeRate:null};
            // Each insert returns its new id, which is collected and logged in the same
            // transaction.
            var id=await SqlRecordWriter.Write(c,t,"EfaturalarGelen","Id",0,values,_settings.CommandTimeoutSeconds,ct);added.Add(id);await ImportLog(c,t,id,d.Number,ct);
        }
        // Returns the count and ids of inserted invoices and the numbers of skipped ones.
        await t.CommitAsync(ct);return new{added=added.Count,ids=added,skipped};
    }
    Task<int> ImportLog(SqlConnection c, SqlTransaction t, int id, string number, CancellationToken ct) =>
        Audit(c, t, id, "Gelen UBL içeri aldı", "Fatura No: " + number, ct, true);
    /// <summary>
    /// The active company's number and id select the postbox. When an expected profile is given, it
    /// is passed through to ErpPostboxConnection.Read.
    /// </summary>
    Task<string> PostboxConnection(CancellationToken ct, IReadOnlyDictionary<string,object?>? expectedProfile = null) => ErpPostboxConnection.Read(_menu, _identities, _settings, ct, _menu.SirketNo, _menu.AktifSirket?.Id, expectedProfile);
}
