/*
 * Checks whether an invoice's paid-on-the-spot settlement (cash voucher, company card expense or
 * POS voucher) still matches the invoice closely enough to be edited, and resolves the payment
 * account chosen for a new settlement. ReadSettlement loads the linked payment rows, runs many
 * consistency checks and collects each failure as an entry in Issues instead of throwing, so
 * callers get one state object listing every problem. SettlementAccount throws instead, rejecting
 * accounts that are missing, outside the user's access or not usable. When a transaction is
 * passed, every read adds UPDLOCK and HOLDLOCK hints so the rows stay locked until that
 * transaction ends.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

sealed partial class InvoiceEditorService {
  async Task<InvoiceSettlementState> ReadSettlement(SqlConnection c,SqlTransaction? t,Dictionary<string,object?>? header,CancellationToken ct,bool cancellation=false)
  { var input=SettlementOf(header); var state=new InvoiceSettlementState(input,[],[]);
    // The retail part is read in its cancellation form when the caller asks for it, or when the
    // header has Turu 7 and Durumu 1. Otherwise the normal reader runs and may add its own entries
    // to Issues.
    state.Retail=cancellation||(header!=null&&N(header,"Turu")==7&&N(header,"Durumu")==1)?await ReadRetailCancellation(c,t,header,ct):await ReadRetail(c,t,header,state.Issues,ct);
    state.PaymentTerm=await ReadPaymentTerm(c,t,header,state,ct);
    if(header is null)return state;
    if(N(header,"BelgeId")>0){
      // Lock hints are added only inside a transaction, because outside one a held lock would have
      // no transaction to last until.
      var snapshotHint=t is null?"":" WITH(UPDLOCK,HOLDLOCK)";
      // Adds the invoice's own ledger rows and payment-plan rows, both stored with module 3, to
      // References for the caller. They are not checked here.
      foreach(var reference in new[]{("CariHareketleri","HareketModul=3 AND HareketBelgeId=@id"),("OdemeHareketleri","ModulNo=3 AND BelgeId=@id")})
        state.References.AddRange(await Rows(c,t,$"SELECT * FROM dbo.{reference.Item1}{snapshotHint} WHERE {reference.Item2} ORDER BY ID",ct,("@id",(int)N(header,"BelgeId"))));}
    // Exactly one of the three paid-on-the-spot flags may be set. The three link ids below follow
    // the same cash, card, POS order.
    var count=new[]{"Pesin","PesinKart","PesinVisaPos"}.Count(x=>Convert.ToBoolean(header[x]??false));
    var links=new[]{"KasaHareketId","PesinKartHarcamaId","PesinPosFisId"}.Select(k=>N(header,k)>0?(int)N(header,k):0).ToArray();
    // With no flag set the invoice is an ordinary open invoice, so the only check is that no
    // leftover payment link remains.
    if(count==0){if(links.Any(i=>i>0))state.Issues.Add("Kapalı ödeme bayrağı ve kayıt ilişkileri uyuşmuyor");return state;}
    // Example: Pesin true, KasaHareketId 55 and the other links 0 give one flag and one link, so
    // this passes as long as AccountId is positive.
    if(count!=1||links.Count(i=>i>0)!=1||input.AccountId<=0){state.Issues.Add("Kapalı faturanın ödeme ilişkisi eksik veya birden fazla");return state;}
    try{input.Validate((int)N(header,"Turu"));}catch(ArgumentException ex){state.Issues.Add(ex.Message);return state;}
    var mode=input.Mode; var rootTable=mode=="cash"?"KasaFisleri":mode=="card"?"KrediKartHarcama":"CariHareketFisleri";
    // Picks the link that belongs to the mode. If Pesin is set but only PesinKartHarcamaId is
    // filled, rootId is 0 and the types are reported as mismatched.
    var rootKey=mode=="card"?"HarcamaId":"ID"; var rootId=links[mode=="cash"?0:mode=="card"?1:2]; if(rootId<=0){state.Issues.Add("Kapalı ödeme kaydı türü uyuşmuyor");return state;}
    var hint=t is null?"":" WITH(UPDLOCK,HOLDLOCK)";
    var rootRows=await Rows(c,t,$"SELECT * FROM dbo.[{rootTable}]{hint} WHERE [{rootKey}]=@id",ct,("@id",rootId));
    if(rootRows.Count!=1){state.Issues.Add("Bağlı ödeme kaydı bu şirkette bulunamadı");return state;}
    var root=rootRows[0]; state.Rows.Add(new(rootTable,rootKey,root));
    // Module numbers identify the root's own ledger and bank movements: 4 for cash, 8 for card and
    // 2 for POS.
    var module=mode=="cash"?4:mode=="card"?8:2;
    // Both dates must be DateTime and exactly equal. A missing date on either side counts as a
    // mismatch.
    if(root.GetValueOrDefault("Tarih") is not DateTime m || header.GetValueOrDefault("Tarih") is not DateTime n || m!=n)state.Issues.Add("Bağlı ödeme tarihi faturayla uyuşmuyor");
    var accountTable=mode=="cash"?"KasaKartlari":mode=="card"?"KrediKartlari":"VisaPoslar";var accountKey=mode=="cash"?"ID":mode=="card"?"Id":"PosId";
    var accounts=await Rows(c,t,$"SELECT * FROM dbo.[{accountTable}]{hint} WHERE [{accountKey}]=@id AND SirketKodu=@company",ct,("@id",input.AccountId),("@company",menu.SirketNo));state.References.AddRange(accounts);
    if(accounts.Count!=1)state.Issues.Add("Bağlı ödeme hesabı bulunamadı");
    if(accounts.Any(a=>a.GetValueOrDefault("Aktif") is bool b && !b))state.Issues.Add("Bağlı ödeme hesabı pasif");
    if(accounts.Count==1&&mode!="cash")state.References.AddRange(await Rows(c,t,"SELECT * FROM dbo.BankaHesaplari"+hint+" WHERE ID=@id AND SirketKodu=@company",ct,("@id",(int)N(accounts[0],"BankaHesapId")),("@company",menu.SirketNo)));
    // Exactly one ledger movement must belong to the root. It joins Rows so the flag checks
    // further down cover it.
    var ledger=await Rows(c,t,"SELECT * FROM dbo.CariHareketleri"+hint+" WHERE HareketModul=@module AND HareketBelgeId=@id",ct,("@module",module),("@id",rootId));
    if(ledger.Count!=1)state.Issues.Add("Bağlı ödeme cari hareketi tek kayıt olmalıdır");
    state.Rows.AddRange(ledger.Select(r=>new InvoiceSettlementRow("CariHareketleri","ID",r)));
    // When a cash voucher names a ledger row, that row must be the single movement found above.
    if(mode=="cash"&&N(root,"CariFisId")>0&&(ledger.Count!=1||N(root,"CariFisId")!=N(ledger[0],"ID")))state.Issues.Add("Kasa fişine farklı cari fiş bağlantısı var");
    // A card expense must not be referenced by any ledger row other than its own movement.
    if(mode=="card"&&ledger.Count==1&&(await Rows(c,t,"SELECT TOP(1) ID FROM dbo.CariHareketleri"+hint+" WHERE KrediKartHarcamaId=@id AND ID<>@ledger",ct,("@id",rootId),("@ledger",(int)N(ledger[0],"ID")))).Count>0)state.Issues.Add("Kart harcamasına ek cari hareket bağlı");
    var banks=mode=="cash"?[]:await Rows(c,t,"SELECT * FROM dbo.BankaHareketleri"+hint+" WHERE HareketModul=@module AND HareketBelgeId=@id",ct,("@module",module),("@id",rootId));
    if(mode!="cash"&&banks.Count!=1)state.Issues.Add("Bağlı ödeme banka hareketi tek kayıt olmalıdır");
    state.Rows.AddRange(banks.Select(r=>new InvoiceSettlementRow("BankaHareketleri","ID",r)));
    if(mode=="card"){var detail=await Rows(c,t,"SELECT * FROM dbo.KrediKartHarcamaDetay"+hint+" WHERE HarcamaId=@id ORDER BY ID",ct,("@id",rootId));
      if(detail.Count!=1||N(root,"TaksitSayisi")!=1)state.Issues.Add("Yalnız tek taksitli şirket kartı bağlantısı düzenlenebilir");
      state.Rows.AddRange(detail.Select(r=>new InvoiceSettlementRow("KrediKartHarcamaDetay","ID",r)));
      // The card expense stores the ids of its ledger and bank rows, and those must point at the
      // rows actually found.
      if((ledger.Count==1&&N(root,"CariFisId")!=N(ledger[0],"ID"))||(banks.Count==1&&N(root,"BankaHareketId")!=N(banks[0],"ID")))state.Issues.Add("Kart harcaması alt kayıt ilişkileri uyuşmuyor");
      // Each installment row must carry the full invoice total on the selected card as installment
      // 1.
      foreach(var d in detail)if(N(d,"Tutar")!=N(header,"GenelToplam")||N(d,"KrediKartId")!=input.AccountId||N(d,"TaksitNo")!=1)state.Issues.Add("Kart taksit tutarı/hesabı değişmiş");}
    var expected=N(header,"GenelToplam");var customer=N(header,"CariId");
    // The amount column is Toplam on cash vouchers and Tutar on card and POS roots.
    if(N(root,mode=="cash"?"Toplam":"Tutar")!=expected||N(root,"CariId")!=customer||S(root,"BolumKodu")!=S(header,"BolumKodu"))state.Issues.Add("Ödeme ve fatura toplam/cari/bölüm bilgileri uyuşmuyor");
    var accountField=mode=="cash"?"KasaId":mode=="card"?"KrediKartId":"";
    // POS roots have no account column, so for POS the account is checked on each ledger row
    // further down.
    if(accountField.Length>0&&N(root,accountField)!=input.AccountId)state.Issues.Add("Ödeme hesabı fatura ilişkisiyle uyuşmuyor");
    // A cash voucher's Turu must be 1 for sales invoice types and 2 otherwise, and a POS voucher's
    // must be 2. Card roots are not checked here.
    if(mode=="cash"&&N(root,"Turu")!=(BrivoVel.Application.InvoiceDocumentTypes.Sales((int)N(header,"Turu"))?1:2)||mode=="pos"&&N(root,"Turu")!=2)state.Issues.Add("Bağlı ödeme fişinin türü uyuşmuyor");
    // Cash foreign totals match when they are equal. During cancellation they also match when both
    // the voucher and header amounts agree with the local total under the header currency.
    var cashForeignMatches=mode=="cash"&&(N(root,"DovizToplami")==N(header,"DovizGenelToplam")||
      (cancellation&&BrivoVel.Application.InvoiceLegacyRestoreRules.HeaderForeignCoherent(expected,N(root,"DovizToplami"),CurrencyOf(header))&&
       BrivoVel.Application.InvoiceLegacyRestoreRules.HeaderForeignCoherent(expected,N(header,"DovizGenelToplam"),CurrencyOf(header))));
    if(mode=="cash"&&!cashForeignMatches&&!(N(header,"Turu")==7&&BrivoVel.Application.InvoiceRetailRules.SameMoney(N(root,"DovizToplami"),N(header,"DovizGenelToplam"))))state.Issues.Add("Kasa döviz toplamı fatura ile uyuşmuyor");
    if(mode=="card"&&N(root,"ErtelemeSayisi")!=0)state.Issues.Add("Ertelenmiş kart ödemesinin bu ekrandan düzenlenmesi henüz desteklenmiyor");
    if(mode=="cash"){
      // A cash account with DovizTuru 0 counts as 1, so an account holding 0 still matches a
      // header holding 1.
      if(N(root,"DovizTuru")!=N(header,"DovizTuru")||(accounts.Count==1&&Math.Max(1,(int)N(accounts[0],"DovizTuru"))!=N(header,"DovizTuru")))
        state.Issues.Add("Kasa ve faturanın para birimi uyuşmuyor");
      var ledgerColumns=await SqlRecordSchema.Read(c,t,"CariHareketleri",settings.CommandTimeoutSeconds,ct);
      // In cancellation with matching foreign totals, the voucher's own foreign total is the
      // expected value. Both expected values are derived through ComputedDecimal against the
      // CariHareketleri schema read above.
      var foreignAmount=SqlRecordSchema.ComputedDecimal(ledgerColumns,"DovizTutar",cancellation&&cashForeignMatches?N(root,"DovizToplami"):N(header,"DovizGenelToplam"))
        ;var foreignRate=SqlRecordSchema.ComputedDecimal(ledgerColumns,"DovizKuru",N(header,"DovizKuru"));
      // A zero rate on the ledger row is accepted in place of the header rate.
      foreach(var row in ledger)if(N(row,"DovizTuru")!=N(header,"DovizTuru")||N(row,"DovizTutar")!=foreignAmount||(N(row,"DovizKuru")!=foreignRate&&N(row,"DovizKuru")!=0))
        state.Issues.Add("Kasa cari hareketinin döviz bilgileri faturayla uyuşmuyor");}
    // sale chooses the direction of the ledger movement. When true, the total must sit in Borc
    // with GirisCikisKodu -1, and otherwise in Alacak with 1.
    var sale=mode=="card"||(mode=="cash"&&!BrivoVel.Application.InvoiceDocumentTypes.Sales((int)N(header,"Turu")));
    foreach(var row in ledger){if(N(row,"Borc")!=(sale?expected:0m)||N(row,"Alacak")!=(sale?0m:expected)||N(row,"GirisCikisKodu")!=(sale?-1:1)||
      N(row,"Turu")!=(mode=="cash"?(sale?10:1):mode=="card"?11:2))state.Issues.Add("Ödeme cari hareketinin yönü veya türü uyuşmuyor");
    if(mode=="pos"&&N(row,"PosId")!=input.AccountId)state.Issues.Add("POS cari hareketinin hesabı uyuşmuyor");}
    // POS bank movements must hold the total as Borc with Turu 22. Card bank movements must hold
    // it as Alacak with Turu 14.
    foreach(var b in banks){if(N(b,"Borc")!=(mode=="pos"?expected:0m)||N(b,"Alacak")!=(mode=="card"?expected:0m)||N(b,"Turu")!=(mode=="card"?14:22))state.Issues.Add("Ödeme banka hareketinin yönü veya türü uyuşmuyor");
    if(accounts.Count==1&&N(b,"BankaId")!=N(accounts[0],"BankaHesapId"))state.Issues.Add("Kart/POS banka ilişkisi değişmiş");}
    // Rows now holds the root, its ledger and bank movements and, for cards, the installment rows.
    // Account rows in References are not checked here.
    foreach(var r in state.Rows){var d=r.Data;
      // A value in any of these columns, as Present judges it, means the row has been carried
      // further or linked to other records. Each one found is reported as table and column.
      foreach(var key in new[]{"Muhasebelesti","MuhasebeFisId","Onaylandi","KontrolEdildi","Kilitlendi","EmaneteAlindi","VisaPosCozuldu","VisaPosVirmanFisId","BlokeCozulmeZamani","VirmanSatirHareketi","DbsKayitId","DbsTanimId","DisProgramaAktarim","KurFarkiHareketineDonustu","Odendi","OdenenTutar","OdemeKasaId","OdemeBankaFisId","KesinlesmisOdemeId","SozlesmeId","SozlesmeOdemePlaniId","TaksitOdemeId","BankaFisId","OzelHesapKapatildi","OdemePlanlandi","KurFarkinaDonustu","KonsinyeFarkiDonuldu","KasaFisId","CekSenId","PersonelFisDetayId","PersonelFisHareketId","ZiraatSicilIslemId","DekontId","SirketAktarildi","IslemFisiMuhasebeHesapId","CanliHareketId","KrediMasrafOdemeFaturasi","KrediId","KrediOdemePlanıd"})if(Present(d.GetValueOrDefault(key)))state.Issues.Add(r.Table+" · "+key);
      // Only lock dates after 1900 count, so an early placeholder date does not mark a row as
      // locked.
      if(d.GetValueOrDefault("KilitTarihi") is DateTime k&&k.Year>1900)state.Issues.Add(r.Table+" · Kilit tarihi");
      if(mode!="cash"&&(N(d,"DovizTuru")>1 ||(N(d,"DovizKuru")!=0&&N(d,"DovizKuru")!=1)))state.Issues.Add("Dövizli kapalı ödeme henüz desteklenmiyor");
      if(r.Table is "CariHareketleri" or "BankaHareketleri")
      {if(N(d,"Tutar")!=expected||N(d,"CariId")!=customer)state.Issues.Add("Ödeme hareketi toplamı/carisi değişmiş");}
      if(r.Table=="CariHareketleri")
      {if(N(d,"AcikTutar")!=N(d,"Tutar"))state.Issues.Add("Ödeme cari hareketi başka kayıtla kapatılmış");
       if((await Rows(c,t,"SELECT TOP(1) ID FROM dbo.CariOzelHesap"+hint+" WHERE CariHareketBorcId=@id OR CariHareketAlacakId=@id",ct,("@id",(int)N(d,"ID")))).Count>0)state.Issues.Add("Özel hesap kapatma bağlantısı var");
       if((await Rows(c,t,"SELECT TOP(1) ID FROM dbo.OdemeHareketleri"+hint+" WHERE CariHareketId=@id OR KarsiIslemCariHareketId=@id",ct,("@id",(int)N(d,"ID")))).Count>0)state.Issues.Add("Ödeme hareketine bağlı ödeme planı var");}
    }
    // No other invoice may point at the same payment root through the link column for this mode.
    var other=await Rows(c,t,"SELECT TOP(1) BelgeId FROM dbo.Belgeler"+hint+$" WHERE [{(mode=="cash"?"KasaHareketId":mode=="card"?"PesinKartHarcamaId":"PesinPosFisId")}]=@root AND BelgeId<>@invoice",ct,("@root",rootId),("@invoice",(int)N(header,"BelgeId")));
    if(other.Count>0)state.Issues.Add("Ödeme fişi başka faturaya da bağlı");
    if(mode=="cash"&&(await Rows(c,t,"SELECT TOP(1) ID FROM dbo.BankaHareketleri"+hint+" WHERE HareketModul=4 AND HareketBelgeId=@id",ct,("@id",rootId))).Count>0)state.Issues.Add("Kasa fişine ek banka hareketi bağlı");
    if(mode=="card"&&banks.Count==1&&(await Rows(c,t,"SELECT TOP(1) ID FROM dbo.BankaHareketleri"+hint+" WHERE KrediKartiHarcamaFisId=@id AND ID<>@bank",ct,("@id",rootId),("@bank",(int)N(banks[0],"ID")))).Count>0)state.Issues.Add("Kart harcamasına ek banka hareketi bağlı");
    return state;}
  /// <summary>
  /// Loads the account for the input's mode within the current company and enforces access and
  /// usability rules. Failures are thrown: ErpAccessDeniedException for a missing or forbidden
  /// account, and CardRuleException with status 409 for rule violations. Returns the account row on
  /// success.
  /// </summary>
  async Task<Dictionary<string,object?>> SettlementAccount(SqlConnection c,SqlTransaction? t,BrivoVel.Application.InvoiceSettlementInput input,string kind,CancellationToken ct)
  { var mode=input.Mode; var table=mode=="cash"?"KasaKartlari":mode=="card"?"KrediKartlari":"VisaPoslar";
    var key=mode=="cash"?"ID":mode=="card"?"Id":"PosId";
    var rows=await Rows(c,t,$"SELECT * FROM dbo.[{table}]{(t is null?"":" WITH(UPDLOCK,HOLDLOCK)")} WHERE [{key}]=@id AND SirketKodu=@company",ct,("@id",input.AccountId),("@company",menu.SirketNo));
    // A missing account raises the same exception as a forbidden one. More than one matching row
    // makes SingleOrDefault throw.
    var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
    var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,Program(kind));
    // Unless access is unrestricted, a non-empty YetkiKodu must be in the user's codes and a
    // non-empty BolumKodu must be in the user's departments.
    if(!access.Unrestricted&&((!string.IsNullOrEmpty(S(row,"YetkiKodu"))&&!access.Codes.Contains(S(row,"YetkiKodu")))||(!string.IsNullOrEmpty(S(row,"BolumKodu"))&&!access.Departments.Contains(S(row,"BolumKodu")))))throw new ErpAccessDeniedException();
    if(row.GetValueOrDefault("Aktif") is bool nested && !nested)throw new BrivoVel.Application.CardRuleException("Seçilen ödeme hesabı pasif.",409,null);
    if(mode!="cash"&&N(row,"DovizTuru")>1)throw new BrivoVel.Application.CardRuleException("Kapalı ödeme hesabının para birimi TRY olmalıdır.",409,null);
    // Card and POS accounts need a bank account in this company that is active, holds currency 1
    // or less, and passes the same access check.
    if(mode!="cash")
    {var accounts=await Rows(c,t,"SELECT * FROM dbo.BankaHesaplari"+(t is null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE ID=@id AND SirketKodu=@company",ct,("@id",(int)N(row,"BankaHesapId")),("@company",menu.SirketNo)); var account=accounts.SingleOrDefault()??throw new BrivoVel.Application.CardRuleException("Kart/POS banka hesabı bu şirkette bulunamadı.",409,null);
     if(account.GetValueOrDefault("Aktif") is bool active && !active || N(account,"DovizTuru")>1)throw new BrivoVel.Application.CardRuleException("Bağlı banka hesabı aktif ve TRY olmalıdır.",409,null);
     if(!access.Unrestricted&&((!string.IsNullOrEmpty(S(account,"YetkiKodu"))&&!access.Codes.Contains(S(account,"YetkiKodu")))||(!string.IsNullOrEmpty(S(account,"BolumKodu"))&&!access.Departments.Contains(S(account,"BolumKodu")))))throw new ErpAccessDeniedException();}
    // The POS commission rate must lie between 0 and 100 inclusive.
    if(mode=="pos"&&(N(row,"KomisyonOrani")<0||N(row,"KomisyonOrani")>100))throw new BrivoVel.Application.CardRuleException("POS komisyon oranı geçersiz.",409,null);
    return row;}}
