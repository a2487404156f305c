/*
 * Saves a cheque or note receipt and all the rows that depend on it, inside the delegate passed to
 * Atomic, using its shared connection, tx and timeout. The method first checks the input,
 * permissions, locked periods and number uniqueness. For an edit, it also confirms that nothing
 * downstream has touched the old receipt, and only then writes. An edit releases the cards dropped
 * from the receipt, deletes the old card movements and current-account postings, and rewrites them
 * from the input. Cards locked during validation are kept in a list indexed like input.Lines, so
 * the write loop reuses those rows.
 */
using BrivoVel.Application;
using BrivoVel.Server;
using System.Globalization;
using ErpNumberOption = BrivoVel.Server.ErpNumberOption;

namespace BrivoVel.Server;

internal sealed partial class ChequeReceiptStore
{
    /// <summary>
    /// Reads taken WITH(UPDLOCK,HOLDLOCK) below keep their locks until the surrounding transaction
    /// ends, which serializes concurrent saves that touch the same rows.
    /// </summary>
    public Task<object> Save(ChequeReceiptInput input, CancellationToken ct) => Atomic<object>(async () =>
    {
        DemandType(input.Type);
        admin();
        ChequeReceiptRules.Demand(input);
        var mode = ChequeReceiptMode.Get(input.Type);
        // The receipt must be in the caller's scope, and only users with CanHidden may request a
        // hidden document.
        if (input.Scope != context.Scope || (input.Hidden == true && !context.CanHidden)) throw new ErpAccessDeniedException();
        // 1753-01-01 is the lowest value SQL Server's datetime type accepts; the upper check also
        // rejects year 9999, so 9998-12-31 is the last date allowed.
        if (input.Date < new DateTime(1753, 1, 1) || input.Date.Year >= 9999) throw new ArgumentException("Çek bordrosu tarihi geçersiz.");
        // Users with restricted bank access may only save for departments in their list.
        if (!context.Bank.Access.Unrestricted && !context.Bank.Access.Departments.Contains(input.Department)) throw new ErpAccessDeniedException();
        var customer = await Customer(input.CustomerId, ct);
        Graph? old = input.Id > 0 ? await Read(input.Id, ct) : null;
        // The client echoes the version it loaded, and a new receipt must match Version(null). Any
        // change to the receipt, its cheques or its linked movements since the form opened makes
        // the save fail.
        if (input.Version != Version(old)) throw new CardRuleException("Bordro, çek veya bağlı hareketler değişti. Formu yeniden açın.");
        // An existing receipt cannot change its Turu through this path.
        if (old is not null && I(old.Header, "Turu") != input.Type) throw new ErpAccessDeniedException();
        // For a new receipt visible is false, not null, so the next check forces users without
        // CanHidden to send Hidden=false. For an edit it is the stored GizliBelge, which may be
        // null.
        var visible = old is null ? false : old.Header.GetValueOrDefault("GizliBelge") as bool?;
        if (!context.CanHidden && input.Hidden != visible) throw new ErpAccessDeniedException();
        // A null Hidden marks a shared document and needs ActualVisibility. The exception is an
        // existing receipt whose stored value is already null, which may keep it.
        if (input.Hidden is null && !context.ActualVisibility && (old is null || visible.HasValue)) throw new ArgumentException("Ortak belge seçimi için şirketin fiili/gerçek belge yapısı açık olmalıdır.");
        var departments = await Rows("SELECT ID FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@dept", ct, ("@company", context.Bank.Company), ("@dept", input.Department));
        // Zero or several matching departments both count as no access.
        if (departments.Count != 1) throw new ErpAccessDeniedException();
        // Both the new date and the stored date are checked, so a receipt can neither move into
        // nor out of a locked period. For a new receipt the new date is simply checked twice.
        foreach (DateTime date in new[] { input.Date, old?.Header.GetValueOrDefault("Tarih") is DateTime oldDate ? oldDate : input.Date })
        {
            // HOLDLOCK keeps the range locked, so a lock period cannot be inserted over this date
            // until the transaction ends.
            var closed = await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,6) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", context.Bank.Company), ("@date", date));
            if (closed.Count > 0) throw new CardRuleException("Çek bordrosu tarihi kilitli dönemdedir.");
        }
        // Which requirement flag applies depends on the direction of the mode.
        if ((mode.Incoming ? context.RequireSalespersonIn : context.RequireSalespersonOut) && input.SalespersonId <= 0) throw new ArgumentException("Satış Tems(Plasiyer) seçimi zorunludur.");
        if (input.SalespersonId > 0 && (await Rows("SELECT PlasiyerId FROM dbo.Plasiyer WHERE PlasiyerId=@id AND SirketKodu=@company", ct, ("@id", input.SalespersonId), ("@company", context.Bank.Company))).Count != 1) throw new ErpAccessDeniedException();
        // Numbers are unique per company and type, skipping the receipt itself; a new receipt has
        // Id 0 and so skips nothing.
        if ((await Rows("SELECT ID FROM dbo.CekSenetBordrolari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@number AND ID<>@id", ct, ("@company", context.Bank.Company), ("@type", input.Type), ("@number", input.Number.Trim()), ("@id", input.Id))).Count > 0) throw new CardRuleException("Bu numarada çek bordrosu kayıtlı.");
        if (old is not null)
        {
            // A receipt already posted to accounting cannot be edited here.
            if (B(old.Header, "Muhasebelesti") || I(old.Header, "MuhasebeFisId") > 0) throw new CardRuleException("Önce bordronun muhasebe fişini ilgili modülden geri alın.");
            foreach (var l in old.Lines)
            {
                // Single throws if a line's card is missing from old.Cards or appears there twice.
                var card = old.Cards.Single(c=>I(c,"Id")==I(l,"CekSenetId"));
                // The expected status comes from the receipt type, its IslemBordroTuru, the
                // collateral flag and the line's SonrakiDurumu, with null passed through as null.
                var expected = ChequeMovementStateRules.Expected(input.Type, I(old.Header,"IslemBordroTuru"), B(old.Header,"Teminat"), l.GetValueOrDefault("SonrakiDurumu")==null ? null : I(l,"SonrakiDurumu"));
                // Fails when the card's status is null or no longer equals what this receipt left
                // it in. It also fails when any history row for the same card has a higher Id than
                // this line.
                if (card.GetValueOrDefault("Durumu") is null || I(card,"Durumu") != expected || old.History.Any(h=>I(h,"CekSenetId")==I(l,"CekSenetId") && I(h,"Id") > I(l,"Id"))) throw new CardRuleException("Bordrodaki çek daha sonra işlem görmüş. Önce sonraki işlemleri geri alın.");
            }
            foreach (var m in old.Movements)
            {
                // A posting must still be fully open. With Borc 0 and Alacak 500, AcikTutar must
                // be 500; if it was partly closed to 300 the edit is refused. Approved or locked
                // postings are refused as well.
                if (N(m,"AcikTutar") != Math.Max(N(m,"Borc"),N(m,"Alacak")) || B(m,"Onaylandi") || B(m,"Kilitlendi")) throw new CardRuleException("Cari hareket kapatılmış, onaylanmış veya kilitlenmiş.");
                // The posting's ID is checked against the four listed reference columns of other
                // records before it is deleted further down.
                await SqlRecordReferenceGuard.DemandNone(connection, tx, timeout, "CariHareketleri", "ID", I(m,"ID"), new[] { "CariHareketId", "KarsiIslemCariHareketId", "CariHareketBorcId", "CariHareketAlacakId" }, (_,_,_) => false, ct);
            }
        }
        // Holds one entry per input line, in the same order, and null where the line has no
        // existing card. The write loop reads it by index.
        var cards = new List<Dictionary<string, object?>?>();
        foreach (var l in input.Lines)
        {
            // The card table's schema is read for each line, and the amount, foreign amount and
            // rate are validated against it.
            var current = await SqlRecordSchema.Read(connection, tx, mode.Cards, timeout, ct);
            SqlRecordSchema.Validate(current, new Dictionary<string, object?> { ["Tutar"] = l.Amount, ["DovizTutari"] = l.ForeignAmount, ["DovizKuru"] = l.Rate }, false);
            if (l.BankId > 0)
            {
                // A referenced bank account must exist in the company and pass Scoped, else access
                // is denied.
                var bank = (await Rows("SELECT * FROM dbo.BankaHesaplari WHERE ID=@id AND SirketKodu=@company", ct, ("@id", l.BankId), ("@company", context.Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                if (!Scoped(bank)) throw new ErpAccessDeniedException();
            }
            if ((await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct, ("@id", l.CurrencyId))).Count != 1) throw new ArgumentException("Çekin döviz türü geçersiz.");
            // The line's project and every split project are each checked once; ids of zero or
            // below are skipped.
            foreach (int project in new[] { l.ProjectId }.Concat((l.Splits ?? Array.Empty<ChequeReceiptSplit>()).Select(s=>s.ProjectId)).Where(p=>p>0).Distinct())
                if ((await Rows("SELECT Id FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company", ct, ("@id", project), ("@company", context.Bank.Company))).Count != 1) throw new ErpAccessDeniedException();
            // Each distinct split customer goes through the same Customer check as the receipt's
            // customer.
            foreach (int customer2 in (l.Splits ?? Array.Empty<ChequeReceiptSplit>()).Select(s=>s.CustomerId).Distinct()) await Customer(customer2, ct);
            Dictionary<string,object?>? card=null;
            if (l.CardId > 0)
            {
                // The existing card stays locked for update for the rest of the transaction. A
                // card outside the company is treated as no access.
                card = (await Rows($"SELECT * FROM dbo.[{mode.Cards}] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", l.CardId), ("@company", context.Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            }
            if (card is not null)
            {
                // Cards that have had partial collections cannot be edited.
                if (N(card,"ParcaliTahsilati")!=0) throw new CardRuleException("Parçalı tahsilat görmüş senet düzenlenemez.");
                if (B(card,"GizliBelge") && !context.CanHidden) throw new ErpAccessDeniedException();
                // The giving and receiving customers stored on the card must also pass the
                // Customer check.
                foreach (int ownLocked in new[] { I(card,"VerenCariId"), I(card,"VerilenCariId") }.Where(c=>c>0).Distinct()) await Customer(ownLocked, ct);
                // A card that was not on the old receipt is being picked from the portfolio in
                // this save.
                if (old is null || !old.Cards.Any(c=>I(c,"Id") == l.CardId))
                {
                    // Picking is allowed only for outgoing receipts and only for a card with
                    // Durumu 0 and Tur 1.
                    if (mode.Incoming || I(card,"Durumu")!=0 || I(card,"Tur")!=1) throw new CardRuleException("Yalnız portföydeki çek/senet çıkış bordrosuna eklenebilir.");
                    // The client's card version must still match, so a card changed since it was
                    // selected is rejected.
                    string? cardVersion = l.CardVersion; if (cardVersion!=await CardVersion(card,mode,ct)) { throw new CardRuleException("Portföyden seçilen çek/senet değişti. Kartı yeniden seçin."); }
                }
                // A split guid shared with another card is refused, because that guid's split rows
                // are deleted and rewritten below.
                if (!string.IsNullOrEmpty(S(card,mode.SplitGuid)) && (await Rows($"SELECT TOP(1) Id FROM dbo.[{mode.Cards}] WITH(HOLDLOCK) WHERE [{mode.SplitGuid}]=@guid AND Id<>@id",ct,("@guid",S(card,mode.SplitGuid)),("@id",l.CardId))).Count>0) throw new CardRuleException("Çek parça dağılımı başka bir kartla ortak kullanılıyor.");
            }
            cards.Add(card);
        }
        if (old is not null)
        {
            // Cards on the old receipt but absent from the input are released. Their status
            // returns to the OncekiDurum on their old line, and for types 2 and 12 the receiving
            // customer is cleared.
            foreach (var c in old.Cards.Where(c=>!input.Lines.Any(l=>l.CardId==I(c,"Id"))))
            {
                var bas = old.Lines.Single(l=>I(l,"CekSenetId")==I(c,"Id"));
                await Execute($"UPDATE dbo.[{mode.Cards}] SET Durumu=@status,VerilenCariId=CASE WHEN @type IN(2,12) THEN 0 ELSE VerilenCariId END WHERE Id=@id AND SirketKodu=@company",ct,("@status",I(bas,"OncekiDurum")),("@type",input.Type),("@id",I(c,"Id")),("@company",context.Bank.Company));
            }
            // The receipt's old current-account postings and all its card movements are deleted;
            // both are rewritten from the input below.
            await Execute("DELETE dbo.CariHareketleri WHERE HareketModul=6 AND HareketBelgeId=@id AND SirketKodu=@company;DELETE dbo.CekSenetHareketleri WHERE BordroId=@id AND SirketKodu=@company", ct, ("@id", input.Id), ("@company", context.Bank.Company));
        }
        var now = DateTime.Now;
        var user = WebAppAudit.UserLabel(context.Bank.UserName);
        // Postings keep the original creator's name, falling back to the current user when the
        // stored name is blank.
        var recordUser = old is null ? user : WebAppAudit.UserLabel(string.IsNullOrWhiteSpace(S(old.Header,"EkleyenKullaniciAdiSoyadi")) ? context.Bank.UserName : S(old.Header,"EkleyenKullaniciAdiSoyadi"));
        // The total uses the company's TotalScale, and the average due date is derived from the
        // input lines.
        decimal total = ChequeReceiptRules.Total(input, context.TotalScale); DateTime average = ChequeReceiptRules.AverageDue(input);
        // IslemBordroTuru is always written as 0 for receipts saved here.
        var header = new Dictionary<string, object?> { ["SirketKodu"]=context.Bank.Company,["BolumKodu"]=input.Department,["Turu"]=(short)input.Type,["IslemBordroTuru"]=0,["CariId"]=input.CustomerId,["PlasiyerId"]=input.SalespersonId,["No"]=input.Number.Trim(),["Tarih"]=input.Date,["BelgeNo"]=input.DocumentNumber,["Aciklama"]=input.Description,["GizliAciklama"]=input.PrivateDescription,["Durumu"]=(short)input.Status,["GizliBelge"]=input.Hidden,["Teminat"]=input.Collateral,["Tutar"]=total,["BordroOrtVade"]=average };
        if (old is null) { header["EklemeZamani"]=now;header["EkleyenKullaniciId"]=context.Bank.UserId;header["EkleyenKullaniciAdiSoyadi"]=user; }
        else { header["DuzeltmeZamani"]=now;header["DuzeltenKullaniciId"]=context.Bank.UserId;header["DuzeltenKullaniciAdiSoyadi"]=user; }
        // Maturity fields are set only when Maturity returns a result, and ValorTutar only when it
        // has a value.
        ChequeMaturityResult? signal = await Maturity(input,ct); if (signal is not null) { header["CariOrtVade"]=signal.CustomerAverage;header["ValorGun"]=signal.StoredDays;if(signal.ValorAmount.HasValue) header["ValorTutar"]=signal.ValorAmount; }
        // The id returned by Write is the one that the card movements and postings reference.
        header["Ozelkod"]=input.SpecialCode;int id=await Write("CekSenetBordrolari","ID",input.Id,header,ct);
        for (int index = 0; index < input.Lines.Length; index++)
        {
            var l = input.Lines[index];
            // Uses the same index as the validation loop, so card is the row locked there, or null
            // for a line without a card.
            var card = cards[index];
            bool isNew = card is null;
            // This value is written as the card status and as SonrakiDurumu: 0 for incoming, 1 for
            // outgoing.
            int toPortfolio = mode.Incoming ? 0 : 1;
            bool split=(l.Splits?.Length??0)>0;
            // No splits gives an empty guid. Otherwise the existing card's guid is reused, or a
            // new one is generated.
            string splitGuid=!split?"":card is null||string.IsNullOrEmpty(S(card,mode.SplitGuid))?Guid.NewGuid().ToString():S(card,mode.SplitGuid);
            // A new card with a blank number takes the preview of the first standard template,
            // which is consumed only after the card is written. The trimmed number must be unique
            // among the company's cards of this card type, excluding the card itself, whose CardId
            // is 0 when new.
            var number=l.Number; ErpNumberOption? chequeNumber=null; if(isNew&&string.IsNullOrWhiteSpace(number)){var numberched=(await ErpNumbering.Read(connection,tx,new ErpNumberScope(context.Bank.Company,context.Bank.UserId,input.Department,6,mode.CardNumber(input.Hidden==true)),ct,true)).FirstOrDefault(n=>n.Mode=="standard"&&!string.IsNullOrWhiteSpace(n.Preview));if(numberched is null)throw new CardRuleException("Çek kartı numara şablonu tanımlı değil.");chequeNumber=numberched;number=chequeNumber.Preview!;}number=number.Trim();if((await Rows($"SELECT TOP(1) Id FROM dbo.[{mode.Cards}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Tur=@type AND No=@number AND Id<>@id",ct,("@company",context.Bank.Company),("@type",mode.CardType),("@number",number),("@id",l.CardId))).Count>0)throw new CardRuleException("Portföy No başka bir kartta kullanılmış.");
            // A zero foreign amount falls back to the amount, so Amount 1000 with ForeignAmount 0
            // stores DovizTutari 1000. A new cheque gets a null rate. A blank debtor defaults to
            // the customer name for incoming receipts and to the company name for outgoing ones.
            var dict = new Dictionary<string,object?>{["No"]=number,["SirketKodu"]=context.Bank.Company,["Tutar"]=l.Amount,["DovizTutari"]=l.ForeignAmount==0?l.Amount:l.ForeignAmount,["DovizTuru"]=l.CurrencyId,["DovizKuru"]=isNew&&!mode.Note?null:l.Rate,["Vade"]=l.DueDate,["SeriNo"]=l.SerialNumber,["Banka"]=l.Bank,["BankaId"]=l.BankId,["BankaHesapNo"]=l.BankAccount,["BankaIBAN"]=l.Iban,["BankaSubeKodu"]=l.BankBranchCode,["BankaSubeAdi"]=l.BankBranchName,["BorcluAdi"]=string.IsNullOrWhiteSpace(l.Debtor)?(mode.Incoming?S(customer,"Adi"):context.CompanyName):l.Debtor,["BorcluVergiNoTckNo"]=l.TaxNumber,["OdemeYeri"]=l.PaymentPlace,["Ozelkod"]=l.SpecialCode,["Aciklama"]=l.Description,["ProjeId"]=l.ProjectId,["Ciro"]=l.Endorsed,[mode.SplitFlag]=split,[mode.SplitGuid]=splitGuid};
            // Only new cards get type, status, owning customer and creator fields, and the fixed
            // entry date is set for cheques only. Existing cards on an outgoing receipt move to
            // the receipt's customer, and get the status only when newly picked.
            if(isNew) { dict["Tur"]=(short)mode.CardType;dict["Durumu"]=(short)toPortfolio;dict[mode.Incoming?"VerenCariId":"VerilenCariId"]=input.CustomerId;dict["GizliBelge"]=input.Hidden;if(!mode.Note)dict["SabitGirisTarihi"]=input.Date;dict["EkleyenKullaniciId"]=context.Bank.UserId;dict["EkleyenKullaniciAdiSoyadi"]=user;dict["EklemeZamani"]=now; }
            else { dict["DuzeltenKullaniciId"]=context.Bank.UserId;dict["DuzeltenKullaniciAdiSoyadi"]=user;dict["DuzeltmeZamani"]=now; if(!mode.Incoming){dict["VerilenCariId"]=input.CustomerId;dict["TahsileCikilanBankaHesapId"]=0;if(old is null||!old.Cards.Any(c=>I(c,"Id")==l.CardId))dict["Durumu"]=(short)toPortfolio;} }
            // Existing cheques on an outgoing receipt get an endorsement text that replaces the
            // line description, with the receipt date formatted in tr-TR.
            if(!isNew&&!mode.Note&&!mode.Incoming) dict["Aciklama"]=$"{input.Date.ToString(CultureInfo.GetCultureInfo("tr-TR"))} Tarihinde  Ciro Edildi (Cari : {S(customer,"Adi")})";
            // Notes carry no bank fields, so those keys are removed before the write.
            if (mode.Note) foreach (var sil in new[]{"Banka","BankaId","BankaHesapNo","BankaIBAN","BankaSubeKodu","BankaSubeAdi"}) dict.Remove(sil);
            if (mode.Note) { dict["Kefil1"]=l.Guarantor1;dict["Kefil2"]=l.Guarantor2; }
            // cardId is the new or existing card id that the split rows and the movement point to.
            int cardId=await Write(mode.Cards,"Id",l.CardId,dict,ct);
            // card was read before the write, so this is the card's guid from before this save.
            // Its split rows are removed even when the same guid is reused for the new rows.
            if(card is not null && !string.IsNullOrEmpty(S(card,mode.SplitGuid)))
                await Execute($"DELETE dbo.[{mode.SplitTable}] WHERE Guid=@guid",ct,("@guid",S(card,mode.SplitGuid)));
            // Split rows are linked to the card by both its key and the guid, with DovizTuru fixed
            // at 1.
            if(split)foreach(var p in l.Splits!)await Write(mode.SplitTable,"Id",0,new(){[mode.SplitKey]=cardId,["CariId"]=p.CustomerId,["ProjeId"]=p.ProjectId,["DovizTuru"]=1,["DovizTutar"]=p.ForeignAmount,["Guid"]=splitGuid},ct,false);
            // For a card already on the receipt, OncekiDurum comes from its deleted old line,
            // because the card's current Durumu is the status this receipt gave it. Otherwise the
            // card's status is used, or null for a new card.
            var old2 = old?.Lines.SingleOrDefault(h=>I(h,"CekSenetId")==l.CardId);
            var movement = new Dictionary<string,object?>{["BordroId"]=id,["CekSenetId"]=cardId,["CekSenetTuru"]=card?.GetValueOrDefault("Tur")??mode.CardType,["Cek"]=!mode.Note,["Senet"]=mode.Note,["OncekiDurum"]=old2?.GetValueOrDefault("OncekiDurum")??card?.GetValueOrDefault("Durumu"),["SonrakiDurumu"]=(short)toPortfolio,["SirketKodu"]=context.Bank.Company,["BolumKodu"]=input.Department,["Tarih"]=input.Date,["CariId"]=input.CustomerId,["PlasiyerId"]=input.SalespersonId,["ProjeId"]=l.ProjectId,["Tutar"]=l.Amount,["DovizTutari"]=l.ForeignAmount==0?l.Amount:l.ForeignAmount,["DovizTuru"]=l.CurrencyId,["Banka"]=l.Bank,["BankaId"]=l.BankId,["BankaHesapNo"]=l.BankAccount,["BankaIBAN"]=l.Iban,["BorcluAdi"]=l.Debtor,["BorcluVergiNoTckNo"]=l.TaxNumber,["Aciklama"]=l.Description };
            if (mode.Note) movement["Tur"]=(short)input.Type;
            await Write("CekSenetHareketleri","Id",0,movement,ct,false);
            // The generated card number is consumed only now, after the card carrying it has been
            // written.
            if (chequeNumber is not null) await ErpNumbering.Consume(connection,tx,new ErpNumberScope(context.Bank.Company,context.Bank.UserId,input.Department,6,mode.CardNumber(input.Hidden==true)),chequeNumber.Mode,chequeNumber.Id,number,ct);
            await ErpBusinessLog.Write(connection,tx,timeout,context.Bank.Company,context.Bank.UserId,context.Bank.UserName,6,mode.Note?1:0,cardId,$"{(mode.Note ? "Senet " : "Çek ")}{(isNew ? "eklendi" : "düzenlendi")}",isNew,ct);
        }
        // typeName ends with two spaces and prefixes both posting descriptions.
        await SaveAttachments(input,id,ct); string typeName = ChequeReceiptStore.TypeName(input.Type) + "  ";
        // Writes one posting per entry from Postings: incoming receipts fill Alacak and outgoing
        // ones fill Borc. AcikTutar starts at the full amount, which is what the open check on
        // later edits expects. KayitTarihi keeps the original insert time on edits.
        foreach(var m in await Postings(input,ct)) await Write("CariHareketleri","ID",0,new(){["SirketKodu"]=context.Bank.Company,["BolumKodu"]=input.Department,["CariId"]=m.CustomerId,["HareketModul"]=6,["HareketBelgeId"]=id,["Turu"]=(short)mode.MovementType,["GirisCikisKodu"]=(short)(mode.Incoming?1:-1),["No"]=input.Number.Trim(),["BelgeNo"]=input.Number.Trim(),["Tarih"]=input.Date,["Vade"]=m.DueDate,["Tutar"]=m.Amount,["Borc"]=mode.Incoming?0:m.Amount,["Alacak"]=mode.Incoming?m.Amount:0,["AcikTutar"]=m.Amount,["DovizTuru"]=m.CurrencyId,["DovizTutar"]=m.ForeignAmount,["DovizKuru"]=m.Rate,["ProjeId"]=m.ProjectId,["PlasiyerId"]=input.SalespersonId,["GizliBelge"]=input.Hidden,["Aciklama"]=typeName+input.Description,["GizliAciklama"]=typeName+input.PrivateDescription,["AmbarId"]=-1,["KayitTarihi"]=old?.Header.GetValueOrDefault("EklemeZamani")??now,["KaydedenKullanici"]=recordUser,["DegistirmeTarihi"]=now,["DegistirenKullanici"]=user},ct,true);
        // The receipt number is consumed only for new receipts whose number did not come from
        // manual entry.
        if(input.Id==0 && input.NumberMode!="manual") await ErpNumbering.Consume(connection,tx,new ErpNumberScope(context.Bank.Company,context.Bank.UserId,input.Department,6,input.Type),input.NumberMode,input.NumberTemplateId,input.Number.Trim(),ct);
        // For edits, the log also receives the HTML of the previous state.
        await ErpBusinessLog.Write(connection,tx,timeout,context.Bank.Company,context.Bank.UserId,context.Bank.UserName,6,2,id,$"{(mode.Note ? "Senet bordrosu " : "Çek bordrosu ")}{(input.Id == 0 ? "eklendi" : "düzenlendi")}",input.Id==0,ct,false,old is null?null:PreviousHtml(old));
        admin();
        return SaveReceipt(id,input,total,average);
    }, ct);
}
