/*
 * Checks a user's rights to dispatch documents of the active company, loads such a document, and
 * decides whether it may be edited. DispatchAuthorize turns a document kind and an action into a
 * permission check, and DispatchPermissions runs that check once for each write action.
 * DispatchTypes reads the company's return-visibility settings to choose which type codes belong
 * to a kind. DispatchRecord uses that type list, the caller's customer scope and optional row
 * locks to load a header with its lines. DispatchIssues lists why a loaded record can't be edited,
 * and DispatchPeriod rejects dates that fall in a locked period.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;
internal sealed partial class InvoiceEditorService {
    /// <summary>
    /// Demo mode grants access with empty lists before any identity lookup. A missing user, or a
    /// company the user may not use, ends in ErpAccessDeniedException.
    /// </summary>
    private async Task<CustomerAccess> DispatchAuthorize(string kind, string action, CancellationToken ct) { string program = DispatchDocumentTypes.Program(kind);
        if (Demo) return new(true,[],[],[]); await menu.YukleAsync(ct); ErpIdentity user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException(); CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
        // Admins return here, so they skip the action mapping, the permission check and the
        // price-field flag below. An unknown action raises ArgumentException only for non-admins.
        if (user.Admin) return access; using SqlConnection c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); string needed = action switch { "read" or "financial-read" => "Oku", "add" => "Ekle", "edit" => "Duzenle", "remove" => "Cikar", "lookup" => "Ekle", _ => throw new ArgumentException("İrsaliye işlemi geçersiz.") };
        // For "lookup", edit permission is accepted as well as add permission.
        bool ok = await identities.CustomerPermission(user, needed, ct, program); if (action == "lookup") ok |= await identities.CustomerPermission(user, "Duzenle", ct, program); if (!ok) throw new ErpAccessDeniedException();
        // Every action except plain "read", including "financial-read", is refused when the user's
        // row has DigerYetkiFiyatTutarsalAlanlarKapali set.
        if (action != "read" && ((await Rows(c, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",ct,("@id",user.Id))).Any(r=>Present(r.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali"))))) throw new ErpAccessDeniedException(); return access; }
    /// <summary>
    /// Read access is required first, and its denial propagates. Add, edit and remove each rerun
    /// the full authorization, and a denial becomes false instead of an exception.
    /// </summary>
    internal async Task<object> DispatchPermissions(string kind, CancellationToken ct) { await DispatchAuthorize(kind, "read", ct); return new { add=await Authorize("add"), edit=await Authorize("edit"), remove=await Authorize("remove"), demo=Demo };
        async Task<bool> Authorize(string action) { try { await DispatchAuthorize(kind, action, ct); return true; } catch (ErpAccessDeniedException) { return false; } } }
    /// <summary>
    /// Type 19 maps to credit without consulting the lists. Sales is tested before purchases, so a
    /// type in both lists resolves to sales.
    /// </summary>
    private async Task<string> DispatchKind(int type, CancellationToken ct) { if (type == 19) return "credit"; if ((await DispatchTypes("sales", ct)).Contains(type)) return "sales"; if ((await DispatchTypes("purchases", ct)).Contains(type)) return "purchases"; throw new ArgumentException("İrsaliye türü geçersiz."); }
    private async Task<int[]> DispatchTypes(string kind, CancellationToken ct) {
        // Single throws unless exactly one company row matches. The two flags decide whether sales
        // returns appear under purchases and purchase returns under sales; demo mode treats both
        // as off.
        if (Demo) return DispatchDocumentTypes.Types(kind,false,false); using SqlConnection c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); var company = (await Rows(c,null,"SELECT SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun FROM dbo.Sirketler WHERE ID=@id",ct,("@id",menu.AktifSirket.Id))).Single();
        return DispatchDocumentTypes.Types(kind,Present(company.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun")),Present(company.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun"))); }
    private async Task<(Dictionary<string, object> Header, List<Dictionary<string, object>> Lines)> DispatchRecord(SqlConnection c, SqlTransaction? t, string kind, int id, CustomerAccess access, CancellationToken ct) {
        // With a transaction, UPDLOCK and HOLDLOCK keep the header, customer and line rows locked
        // until it ends. A header of another company, of a type outside this kind, or outside the
        // caller's scope gets the same denial as a missing one.
        var hint = t == null ? "" : " WITH(UPDLOCK,HOLDLOCK)"; var header = (await Rows(c,t,$"SELECT * FROM dbo.MalzemeFisleri{hint} WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException(); int[] allowed=await DispatchTypes(kind,ct); if(!allowed.Contains((int)N(header,"Turu")) || !RecordInScope(access,header)) throw new ErpAccessDeniedException();
        // A missing customer is tolerated, but a present one must be in scope and not of a hidden
        // type.
        var customer = (await Rows(c,t,$"SELECT * FROM dbo.Cariler{hint} WHERE CariId=@id AND SirketKodu=@company",ct,("@id",(int)N(header,"CariId")),("@company",menu.SirketNo))).SingleOrDefault(); if(customer!=null && (!RecordInScope(access,customer) || access.HiddenTypes.Contains((short)N(customer, "Turu")))) throw new ErpAccessDeniedException();
        // Fetching 501 rows is enough to detect a 501st line, so a document with more than 500
        // lines is refused rather than cut short.
        var lines = await Rows(c,t,$"SELECT TOP(501) * FROM dbo.BelgeDetaylari{hint} WHERE IrsaliyeId=@id OR (BelgeId=@id AND Turu=@type) ORDER BY SiraNo,ID",ct,("@id",id),("@type",(int)N(header,"Turu"))); if(lines.Count>500) throw new CardRuleException("500 kalem üzerindeki irsaliye bu formda açılmaz.");
        // Serials and the lot version are attached only after every line passes the company and
        // scope check.
        if(lines.Any(l=>S(l,"SirketKodu")!=menu.SirketNo || !RecordInScope(access,l))) throw new ErpAccessDeniedException(); await new DocumentSerialStore(c,t,settings.CommandTimeoutSeconds,menu.SirketNo).Load(lines,ct); await StampLotVersion(c,t,header,lines,ct); return (header,lines);
    }
    /// <summary>
    /// Builds a new case-insensitive set on each access.
    /// </summary>
    private static HashSet<string> DispatchHeaderFields => new(SafeHeader.Concat(SafeLinkedDispatch).Concat("Maliyet,KarZarar,NakliyeBedelsiz,NakliyeMiktari,NakliyeBrmFiyati,NakliyeTutari,FaturalanmayacakSevkAmacli,SevkTarihi,Id,Eirsaliye,EirsaliyeSenaryo,EirsaliyeSenaryoText,EirsaliyeTipi,EirsaliyeTipiText,FaturaId,FaturadanOlusanIrsaiye".Split(',')),StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Collects messages instead of throwing, so every problem is reported together.
    /// </summary>
    private static List<string> DispatchIssues(Dictionary<string, object> header,List<Dictionary<string, object>> lines,bool allowCancelled=false,bool forBilling=false) { var issues=new List<string>(); int t=(int)N(header,"Turu"); if(!DispatchCalculations.Editable(t)) issues.Add("Özel irsaliye türü");
        if(!InvoiceCurrencyRules.Valid(CurrencyOf(header)) || lines.Any(l=>!InvoiceCurrencyRules.Valid(CurrencyOf(l)))) issues.Add("Geçersiz döviz türü/kuru");
        if(!allowCancelled && N(header,"Durumu")!=0) issues.Add("İptal edilmiş irsaliye");
        // forBilling skips the GibeGonderildi issue here and again in the field scan below.
        if(N(header,"FaturaId")>0) issues.Add("Faturalanmış irsaliye; kalemler faturadan düzenlenir"); if(!forBilling && Present(header.GetValueOrDefault("GibeGonderildi"))) issues.Add("GİB'e gönderilmiş irsaliye");
        if(Present(header.GetValueOrDefault("Eirsaliye")) && (N(header,"EirsaliyeSenaryo")!=0 || N(header,"EirsaliyeTipi")!=0)) issues.Add("Özel e-irsaliye senaryo/tipi");
        foreach(var v in header.Where(p=>!DispatchHeaderFields.Contains(p.Key) && (!forBilling || p.Key!="GibeGonderildi") && Present(p.Value))) issues.Add("Başlık · "+v.Key);
        // Lines were fetched by IrsaliyeId or BelgeId, but here both must equal the header Id and
        // the type must match.
        foreach(var l in lines) { if(N(l,"Turu")!=t || N(l,"BelgeId")!=N(header,"Id") || N(l,"IrsaliyeId")!=N(header,"Id")) issues.Add("Kalem sahipliği/fatura bağlantısı"); foreach(var v in l.Where(p=>!SafeLine.Contains(p.Key) && Present(p.Value))) issues.Add("Kalem · "+v.Key); }
        // Distinct collapses repeated messages, such as one ownership message per bad line, into
        // one entry.
        return issues.Distinct().ToList(); }
    /// <summary>
    /// A row with KitlenenModul -1 or 3 whose inclusive Baslangic–Bitis range covers the date
    /// blocks it. HOLDLOCK keeps the scanned range locked until the transaction ends.
    /// </summary>
    private async Task DispatchPeriod(SqlConnection c,SqlTransaction t,DateTime date,CancellationToken ct) { if((await Rows(c,t,"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,3) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",menu.SirketNo),("@date",date))).Count>0) throw new CardRuleException("İrsaliye tarihi kilitli dönemdedir."); }
}
