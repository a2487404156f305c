/*
 * Checks that an invoice's recipient is registered for the chosen document kind, stores the
 * electronic invoice record with its document header status and an audit row, and manages the
 * company's printed layout. Layout edits use optimistic concurrency: readers receive a SHA-256
 * version of the layout bytes, and every save must present the version it started from.
 * UpdateLayout compares that version under a serializable, range-locked read of the stored layout,
 * applies a transform, upserts the result and audits it in one transaction. The designer path and
 * the field-editing path both end in UpdateLayout, and EnsureOutgoingStore creates the backing
 * tables first.
 */
using BrivoVel.Contracts;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Path=System.IO.Path;

namespace BrivoVel.Server;

internal sealed partial class OutgoingInvoiceService
{
    private async Task CheckRecipient(Work work, ElectronicBridgeInput provider, CancellationToken ct)
    {
        // Export-scenario invoices skip the registration check entirely.
        if (work.Scenario=="IHRACAT")
        {
            return;
        }
        switch(provider.Provider)
        {
            case "gib":
            case "postbox":
            using(var connection=menu.SirketBaglantisiOlustur())
            {
                await connection.OpenAsync(ct); var receivers=await SqlRowReader.Read(connection,null,"SELECT Etiket,Tip FROM dbo.GibdeKayitliKullanicilar WHERE VknoTckNO=@tax",settings.CommandTimeoutSeconds,ct,("@tax",TaxId(work)));
                // An archive document passes only when no row is registered for the tax number.
                // Any other kind needs a row whose Etiket equals the receiver label and whose Tip
                // is "PK". For example, an e-invoice to a label registered only as another Tip is
                // rejected.
                if (work.Kind=="archive" && receivers.Count>0 || work.Kind!="archive" && !receivers.Any(r=>S(r,"Etiket")==work.Receiver && S(r,"Tip")=="PK"))
                {
                    throw new CardRuleException("Mükellef veya PK etiketi e-belge türüyle uyuşmuyor. ERP mükellef listesini güncelleyin.",409);
                }
            }
            break;
            default:
            // The reply must carry an "eInvoiceRegistered" boolean that is true for e-invoices and false
            // for archive. A missing property also fails.
            var users=await Transport.Execute(DeliveryInput(work,provider,work.Xml) with{Operation="users",Content=""},ct);
            if (!users.TryGetProperty("eInvoiceRegistered",out var registered) || registered.GetBoolean()!=(work.Kind!="archive"))
            {
                throw new CardRuleException("Mükellefin e-fatura kaydı seçilen belge türüyle uyuşmuyor.",409);
            }
            // A "labels" array is checked only when present. A label matches if any string
            // property of any entry equals the receiver.
            if (work.Kind!="archive" && users.TryGetProperty("labels",out var labels) && !labels.EnumerateArray().Any(row=>row.EnumerateObject().Any(p=>p.Value.ValueKind==JsonValueKind.String && p.Value.GetString()==work.Receiver)))
            {
                throw new CardRuleException("Cari/şube PK etiketi entegratör mükellef listesinde bulunamadı.",409);
            }
            break;
        }
    }
    private async Task<int> SaveElectronic(SqlConnection c,SqlTransaction t,Work work,byte[]?signed,bool sent,CancellationToken ct)
    {
        // UPDLOCK and HOLDLOCK keep this UUID range locked until the caller's transaction ends, so
        // concurrent saves of the same UUID queue here rather than both inserting.
        var existing=await SqlRowReader.Read(c,t,"SELECT Id FROM dbo.Efaturalar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND UUID=@uuid",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@uuid",work.Uuid));
        if (existing.Count>1)
        {
            throw new CardRuleException("ETTN birden çok ERP e-belgesinde kullanılıyor.",409);
        }
        var document=IncomingInvoiceUbl.Parse(work.Xml);
        // The tax-inclusive amount adds withholding back to the payable total. For example, a
        // total of 1000 with 200 withholding stores 1200. The signed bytes replace the unsigned
        // XML whenever a signature exists.
        var values=new Dictionary<string,object?>{["SirketKodu"]=menu.SirketNo,["FaturaNo"]=work.Number,["UUID"]=work.Uuid,["ProfileID"]=work.Scenario,["Earsiv"]=work.Kind=="archive",["DemirbasBelgeId"]=work.Asset?work.Id:null,["AliciVkno"]=TaxId(work),["AliciUnvani"]=S(work.Customer,"Adi"),["destinationUrn"]=work.Receiver,["IssueDate"]=work.Header["Tarih"],["InvoiceTypeCode"]=document.Type,["TaxInclusiveAmount"]=document.Total+document.Withholding,["PayableAmount"]=document.Total,["TaxExclusiveAmount"]=document.Net,["NetTutarYerel"]=work.Header.GetValueOrDefault("Net")??work.Header.GetValueOrDefault("Brut"),["KdvTutarYerel"]=work.Header.GetValueOrDefault("Kdv"),["GenlTutarYerel"]=work.Header.GetValueOrDefault("GenelToplam"),["XmlUbl"]=signed??work.Xml,["XmlSikistirilmis"]=false,["DosylarVar"]=true,["GibeGonderildi"]=sent,["HataAldi"]=false,["Imzalandi"]=signed!=null,["Silindi"]=false};
        if (existing.Count==0)
        {
            // The creation timestamp is supplied only when no row exists yet.
            values["TarihSaat"]=DateTime.Now;
        }
        if (signed!=null)
        {
            values["Imzalayan"]=Actor;
            values["ImzalamaZamani"]=DateTime.Now;
        }
        // Passes 0 as the key when no row was found and the existing Id otherwise, and returns the
        // writer's result.
        return await SqlRecordWriter.Write(c,t,"Efaturalar","Id",existing.Count==0?0:N(existing[0],"Id"),values,settings.CommandTimeoutSeconds,ct);
    }
    /// <summary>
    /// Updates the asset or ordinary document header, chosen by work.Asset, with the send flag, a
    /// matching status text and the editing user.
    /// </summary>
    private Task<int> CompleteHeader(SqlConnection c,SqlTransaction t,Work work,bool sent,CancellationToken ct)=>SqlRecordWriter.Write(c,t,work.Asset?"DemirbasBelgeleri":"Belgeler","BelgeId",work.Id,new Dictionary<string,object?>{["GibeGonderildi"]=sent,["EfaturaDurumYazi"]=sent?"Gönderildi":"Gönderilmedi",["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=Actor,["DuzeltmeZamani"]=DateTime.Now},settings.CommandTimeoutSeconds,ct);
    /// <summary>
    /// Adds one Log row that records both the record id and the operation id, flagged as a
    /// modification.
    /// </summary>
    private Task<int> OutgoingAudit(SqlConnection c,SqlTransaction t,int id,string action,int operation,CancellationToken ct)=>SqlRecordWriter.Write(c,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=DateTime.Now,["Header"]=$"Web App · {action}",["Details"]=$"Web App · E-belge işlem ID: {operation}",["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=Actor,["ModuleNo"]=16,["ProgramNo"]=3,["KayitId"]=id,["SirketKodu"]=menu.SirketNo,["Degistirme"]=true,["Ekleme"]=false,["Silme"]=false},settings.CommandTimeoutSeconds,ct);
    /// <summary>
    /// Locks the matching queue rows. The transaction may be null, in which case the lock lasts
    /// only for this statement.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> Operations(SqlConnection c,SqlTransaction? t,string kind,int id,bool asset,CancellationToken ct)=>SqlRowReader.Read(c,t,"SELECT * FROM dbo.WebOutgoingInvoice WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeId=@id AND Demirbas=@asset AND Earsiv=@archive",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@id",id),("@asset",asset),("@archive",kind=="archive"));
    private async Task<Dictionary<string,object?>?> Operation(SqlConnection c,SqlTransaction t,string kind,int id,bool asset,CancellationToken ct)
    {
        var rows=await Operations(c,t,kind,id,asset,ct);
        // SingleOrDefault returns null for no row and throws when more than one row matches.
        return rows.SingleOrDefault();
    }
    private async Task EnsureOutgoingStore(SqlConnection c,CancellationToken ct)
    {
        using var probe=new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.WebOutgoingInvoice','U') IS NOT NULL AND OBJECT_ID('dbo.WebOutgoingPrintLayout','U') IS NOT NULL AND OBJECT_ID('dbo.WebOutgoingOutput','U') IS NOT NULL THEN 1 ELSE NULL END",c);
        // The probe yields 1 only when all three tables exist. Otherwise it yields SQL NULL, which
        // arrives as DBNull.
        if ((await probe.ExecuteScalarAsync(ct)) is not null and not DBNull)
        {
            return;
        }
        var path=Path.Combine(AppContext.BaseDirectory,"Configuration","005-WebOutgoingInvoice.sql");
        if (!File.Exists(path))
        {
            throw new CardRuleException("Gönderim kuyruğu kurulum betiği bulunamadı.",503);
        }
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(ct);
        var script=await File.ReadAllTextAsync(path,ct);
        // The application lock is owned by the transaction and waits up to 15000 ms. A negative
        // result raises error 51020 before the script runs, so concurrent installers run the
        // script one at a time.
        using var install=new SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=N'Web App Outgoing Schema',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;IF @r<0 THROW 51020,'Schema lock unavailable',1;"+script,c,t);
        await install.ExecuteNonQueryAsync(ct);
        await t.CommitAsync(ct);
    }
    private async Task DeliverPostbox(string uuid,byte[] bytes,string hash,CancellationToken ct,Dictionary<string,object?> company,Action dispatched)
    {
        // Postbox connection details are looked up from the company's code and ID.
        var connection=await ErpPostboxConnection.Read(menu,identities,settings,ct,S(company,"SirketKodu"),N(company,"ID"),company);
        await ErpPostboxStore.Deliver(connection,uuid,bytes,hash,dispatched,settings.CommandTimeoutSeconds,ct);
    }
    internal async Task<object> OpenDesigner(string kind,OutgoingDesignerOpenInput input,WebReportDesignerHost host,CancellationToken ct)
    {
        await Authorize(kind,ct);
        if (Demo)
        {
            throw new ErpAccessDeniedException();
        }
        var layout=await MatbuLayout(ct);
        IReadOnlyDictionary<string,object?>? snapshot=null;
        if (input.Document!=null)
        {
            // A supplied document is prepared only to obtain a data snapshot for the designer
            // preview.
            snapshot=(await Prepare(kind,input.Document,ct,true)).Snapshot;
        }
        // The session stores the current layout's version, which SaveDesigner later presents as
        // its concurrency token.
        var session=await host.Create(menu.AktifKullanici.Id,menu.AktifSirket.Id,menu.SirketNo,kind,LayoutVersion(layout),layout,snapshot,ct);
        return new{sessionId=session.Id,url="/api/report-designer/"+session.Id+"/Default.aspx",expiresAt=session.ExpiresAt};
    }
    internal async Task<WebReportDesignSession> DesignerScope(Guid id,WebReportDesignerHost host,CancellationToken ct)
    {
        var session=host.Session(id);
        await Authorize(session.Kind,ct);
        // A session is usable only by the user, company id and company code that created it.
        if (Demo || session.UserId!=menu.AktifKullanici.Id || session.CompanyId!=menu.AktifSirket.Id || session.Company!=menu.SirketNo)
        {
            throw new ErpAccessDeniedException();
        }
        return session;
    }
    internal async Task<object> SaveDesigner(string kind,OutgoingDesignerSaveInput input,WebReportDesignerHost host,CancellationToken ct)
    {
        var session=await DesignerScope(input.SessionId,host,ct);
        if (session.Kind!=kind)
        {
            throw new ErpAccessDeniedException();
        }
        var path=Path.Combine(session.Directory,"draft.repx");
        if (!File.Exists(path))
        {
            throw new CardRuleException("Tasarımı önce tasarımcıda kaydedin.",409);
        }
        var info=new FileInfo(path);
        // Empty files and files over 5,000,000 bytes are rejected before being read.
        if (info.Length>5_000_000 || info.Length==0)
        {
            throw new ArgumentException("Tasarım boyutu geçersiz.");
        }
        var bytes=ValidateDesignerLayout(await File.ReadAllBytesAsync(path,ct));
        // The transform ignores the stored bytes and substitutes the validated draft. The version
        // check in UpdateLayout still applies.
        var result=await UpdateLayout(kind,session.Version,_=>bytes,ct);
        // Records the new version on the session, so a second save from the same session does not
        // fail the concurrency check.
        host.UpdateVersion(session.Id,LayoutVersion(bytes));
        return result;
    }
    internal static byte[]ValidateDesignerLayout(byte[] bytes)
    {
        var document=LayoutDocument(bytes);
        // ToArray snapshots the elements, so removing nodes does not disturb the enumeration.
        foreach(var element in document.Descendants().ToArray())
        {
            if (element.Name.LocalName is "ObjectStorage" or "ComponentStorage")
            {
                element.Remove();
                continue;
            }
            foreach(var attribute in element.Attributes().ToArray())
            {
                if (attribute.Name.LocalName.StartsWith("Scripts",StringComparison.OrdinalIgnoreCase))
                {
                    attribute.Remove();continue;
                }
                // Connection and URL attributes are allowed only when empty. Any value rejects the
                // whole layout.
                if (attribute.Name.LocalName is "ConnectionString" or "ConnectionName" or "ImageUrl" or "SourceUrl" or "ReportSourceUrl" && attribute.Value!="")
                {
                    throw new ArgumentException("Matbu tasarım şirketin belge alanlarını ve gömülü görselleri kullanmalıdır.");
                }
            }
        }
        document.Root!.Attribute("DataSource")?.Remove();
        // Data sources are dropped and the root control type is forced to the fixed report type,
        // whatever the uploaded draft declared.
        document.Root.SetAttributeValue("ControlType","DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1");
        return Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
    }
    private async Task<byte[]> DefaultMatbuLayout(CancellationToken ct)
    {
        // Falls back to the layout shipped beside the configured legacy executable, using a
        // built-in path when the setting is absent.
        var legacy=Path.GetDirectoryName(configuration["Erp:LegacyExecutablePath"]??@"D:\Belgeler\Visual Studio 2017\Projects\Quantum Erp\Quantum Erp\bin\Debug\Quantum Erp.exe")!;
        var path=Path.Combine(legacy,"Dizayn","EarsivFatura.repx");
        if (!File.Exists(path))
        {
            throw new CardRuleException("ERP matbu e-arşiv dizaynı bulunamadı.",409);
        }
        var bytes=await File.ReadAllBytesAsync(path,ct);
        return bytes;
    }
    private static XDocument LayoutDocument(byte[] bytes)
    {
        using var stream=new MemoryStream(bytes);using var reader=IncomingInvoiceUbl.Reader(stream);
        var document=XDocument.Load(reader,LoadOptions.PreserveWhitespace);
        // Only documents whose root is the report layout serializer are accepted.
        if (document.Root?.Name.LocalName!="XtraReportsLayoutSerializer")
        {
            throw new ArgumentException("Matbu tasarım belgesi geçersiz.");
        }
        return document;
    }
    /// <summary>
    /// Yields 64 uppercase hex characters, which serve as the layout's concurrency token.
    /// </summary>
    private static string LayoutVersion(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
    private static decimal[] Pair(XElement node,string name,decimal defaultX=0,decimal defaultY=0)
    {
        // Parses "12.5, 30" into [12.5, 30]: NumberStyles.Number allows the leading space, and
        // invariant culture fixes the decimal point. A missing attribute, a non-number, or a value
        // like "12,5, 30" that splits into three parts yields the defaults.
        var parts=((string?)node.Attribute(name)??"").Split(',');return parts.Length!=2 || !decimal.TryParse(parts[0],NumberStyles.Number,CultureInfo.InvariantCulture,out var x) || !decimal.TryParse(parts[1],NumberStyles.Number,CultureInfo.InvariantCulture,out var y)?new[]{defaultX,defaultY}:new[]{x,y};
    }
    internal async Task<object> Layout(string kind,CancellationToken ct)
    {
        await Authorize(kind,ct);
        if (Demo)
        {
            throw new CardRuleException("Örnek ortamda matbu tasarım yok.",409);
        }
        var bytes=await MatbuLayout(ct);
        var document=LayoutDocument(bytes);
        // Only elements with Ref, Name and SizeF are exposed, and these same three attributes let
        // ApplyLayout find them again.
        var items=document.Descendants().Where(e=>e.Attribute("Ref")!=null && e.Attribute("Name")!=null && e.Attribute("SizeF")!=null).Select(e=>
        {
            var loc=Pair(e,"LocationFloat");var size=Pair(e,"SizeF");var reference=(string)e.Attribute("Ref")!;var name=(string)e.Attribute("Name")!;
            var text=(string?)e.Attribute("Text")??"";var x=loc[0];var y=loc[1];var width=size[0];var height=size[1];
            var font=(string?)e.Attribute("Font")??"Arial, 9.75pt";var type=(string?)e.Attribute("ControlType")??"";
            // Expression bindings contribute their text, while legacy DataBindings are returned as
            // raw XML.
            var data=e.Element("ExpressionBindings")?.Value??e.Element("DataBindings")?.ToString(SaveOptions.DisableFormatting)??"";
            return new{id=reference,name,text,x,y,width,height,font,type,data};
        }).ToArray();
        return new{version=LayoutVersion(bytes),items,canSave=!Demo,pageWidth=(string?)document.Root!.Attribute("PageWidth"),pageHeight=(string?)document.Root!.Attribute("PageHeight"),dpi=(string?)document.Root!.Attribute("Dpi")};
    }
    private static byte[] ApplyLayout(byte[] original,OutgoingLayoutInput input)
    {
        // At most 1000 items are allowed, and ids must be unique so that no element is edited
        // twice.
        if (input.Items==null || input.Items.Length>1000 || input.Items.Select(i=>i.Id).Distinct().Count()!=input.Items.Length)
        {
            throw new ArgumentException("Tasarım öğeleri geçersiz.");
        }
        if (LayoutVersion(original)!=input.Version)
        {
            throw new CardRuleException("Matbu tasarım başka bir oturumda değişti. Yenileyin.",409);
        }
        var document=LayoutDocument(original);
        foreach(var item in input.Items)
        {
            // Coordinates must fall within 0..10000, and width and height within just above
            // 0..10000.
            if((item.Text?.Length??0)>2000 || (item.Font?.Length??0)>150 || item.X<0 || item.Y<0 || item.Width<=0 || item.Width>10000 || item.Height<=0 || item.Height>10000 || item.X>10000 || item.Y>10000)
            {
                throw new ArgumentException("Tasarım metni, yazı tipi veya ölçüleri geçersiz.");
            }
            // The lookup throws when no element has this Ref and a SizeF. SingleOrDefault also
            // throws when several do.
            var node=document.Descendants().SingleOrDefault(e=>(string?)e.Attribute("Ref")==item.Id && e.Attribute("SizeF")!=null)??throw new ArgumentException("Tasarım öğesi bulunamadı.");
            // Writes "x, y" in invariant form, the same shape that Pair parses back.
            node.SetAttributeValue("Text",item.Text??"");node.SetAttributeValue("LocationFloat",item.X.ToString(CultureInfo.InvariantCulture)+", "+item.Y.ToString(CultureInfo.InvariantCulture));
            node.SetAttributeValue("SizeF",item.Width.ToString(CultureInfo.InvariantCulture)+", "+item.Height.ToString(CultureInfo.InvariantCulture));
            node.SetAttributeValue("Font",item.Font??"Arial, 9.75pt");
        }
        return Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
    }
    /// <summary>
    /// Field edits are applied to the stored bytes inside UpdateLayout's locked transaction.
    /// </summary>
    internal Task<object> SaveLayout(string kind,OutgoingLayoutInput input,CancellationToken ct)=>UpdateLayout(kind,input.Version,original=>ApplyLayout(original,input),ct);
    private async Task<object> UpdateLayout(string kind,string version,Func<byte[],byte[]>transform,CancellationToken ct)
    {
        await Authorize(kind,ct);
        if (Demo)
        {
            throw new ErpAccessDeniedException();
        }
        using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Runs before the transaction starts because table creation uses its own transaction on
        // this connection.
        await EnsureOutgoingStore(c,ct);
        // Serializable isolation with range locks makes two saves for the same company run one
        // after the other. The later save then sees a changed version and fails with 409.
        using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var rows=await SqlRowReader.Read(c,t,"SELECT LayoutXml FROM dbo.WebOutgoingPrintLayout WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
        // When the company has no stored row, the shipped default layout is the baseline, and its
        // hash is the version a first save must match.
        var original=rows.Count==1 ? (byte[])rows[0]["LayoutXml"]! : await DefaultMatbuLayout(ct);
        if (LayoutVersion(original)!=version)
        {
            throw new CardRuleException("Matbu tasarım başka bir oturumda değişti. Yenileyin.",409);
        }
        var bytes=transform(original);
        // Updates the company row, or inserts one when the update touched no rows. The row lock
        // taken earlier prevents a duplicate insert.
        using var command=new SqlCommand("UPDATE dbo.WebOutgoingPrintLayout SET LayoutXml=@xml,UserId=@user,UserName=@name,UpdatedAt=@now WHERE SirketKodu=@company;IF @@ROWCOUNT=0 INSERT dbo.WebOutgoingPrintLayout(SirketKodu,LayoutXml,UserId,UserName,UpdatedAt) VALUES(@company,@xml,@user,@name,@now)",c,t);
        command.Parameters.AddWithValue("@xml",bytes);command.Parameters.AddWithValue("@user",menu.AktifKullanici.Id);command.Parameters.AddWithValue("@name",Actor);command.Parameters.AddWithValue("@now",DateTime.Now);command.Parameters.AddWithValue("@company",menu.SirketNo);
        await command.ExecuteNonQueryAsync(ct);
        // The audit row is written in the same transaction, so a failed audit rolls back the
        // layout change. The returned version is the token for the next save.
        await OutgoingAudit(c,t,0,"Matbu e-belge tasarımı güncellendi",0,ct);await t.CommitAsync(ct);return new{saved=true,version=LayoutVersion(bytes)};
    }
}
