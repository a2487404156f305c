/*
 * Saves an accounting voucher header with its lines, and builds a general trial balance. Each runs
 * inside a serializable transaction that is stored in the shared transaction field so helpers such
 * as Rows, Write, Reference and Execute use it, and the finally block resets that field. Save
 * validates its input and permissions first, then re-reads the stored voucher to check the
 * version, duplicates and references. It then writes the header, deletes dropped lines, writes the
 * kept lines, consumes the number and logs, and runs an optional callback before committing.
 * GeneralTrial loads the chart of accounts and the visible movements, then passes both to
 * GeneralTrialRules.Calculate.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class AccountingVoucherStore
{
    /// <summary>
    /// Returns the Id produced by writing the header. If anything throws before CommitAsync, the
    /// using disposes the uncommitted transaction, so no header, line, number or log write
    /// persists.
    /// </summary>
    internal async Task<int> Save(AccountingVoucherSave input, CancellationToken ct, Func<SqlTransaction, int, Task>? beforeCommit = null)
    {
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti. Fişi yeniden açın.", 409);
        var modeValid = input.NumberMode is "manual" or "standard" or "dynamic";
        // Id 0 means a new voucher, and a voucher must have between 1 and 1000 lines.
        if (input.Id < 0 || input.Status is not (0 or 1) || string.IsNullOrWhiteSpace(input.Number) || input.DocumentNumber is null || input.DocumentNumber.Length > 16 || input.SpecialCode is null || input.Description is null || input.Lines is null || input.Lines.Count is < 1 or > 1000 || input.Lines.Any(static l => l is null) || !modeValid) throw new ArgumentException("Muhasebe fişi başlığı veya satırları geçersiz.");
        if (!context.Department(input.Department) || input.Hidden is true && !context.CanHidden) throw new ErpAccessDeniedException();
        // The totals are computed once here, and totals.Debit later becomes the header's Tutar.
        var totals = AccountingVoucherRules.DemandSave(input.Type, input.Lines.Select(l => new AccountingVoucherAmount(l.Debit, l.Credit, l.Rate, l.ForeignAmount, l.CurrencyId)));
        if (input.DocumentType is < -1 or > 7 || input.PaymentType is < -1 or > 8 || input.ELedgerNumber is null || input.OtherDocumentType is null) throw new ArgumentException("E-defter belge/ödeme türü geçersiz.");
        // The lower bound is the smallest value SQL Server's datetime type accepts. The check
        // applies only when a document is declared, because with NoDocument set the voucher date
        // is stored as the document date.
        if (!input.NoDocument && input.DocumentDate is { } documentDate && (documentDate < new DateTime(1753, 1, 1) || documentDate.Year >= 9999)) throw new ArgumentException("E-defter belge tarihi geçersiz.");
        AccountingVoucherRules.DemandELedger(context.ELedger, context.ELedgerStart, input.Date, input.Type, input.DocumentNumber, input.NoDocument, input.DocumentType, input.ELedgerNumber, input.DocumentDate, input.NotPayment, input.PaymentType);
        // The source is verified here and again just before commit.
        verifySource();
        var owned = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using var tx = (SqlTransaction)owned;
        transaction = tx;
        try
        {
            var header = input.Id is 0 ? null : await Header(input.Id, ct);
            var old = input.Id is 0 ? [] : await Details(input.Id, ct);
            // A null Hidden is accepted when the user has both CanHidden and TriState. Otherwise
            // it is accepted only when editing a voucher whose stored GizliBelge is already null,
            // so a new voucher always needs it set.
            if (input.Hidden is null && (!context.CanHidden || !context.TriState) && (header is null || header.GetValueOrDefault("GizliBelge") is not null)) throw new ErpAccessDeniedException();
            if (header is not null)
            {
                // The version is recomputed from the header and details read in this transaction,
                // so an edit made in another session since the voucher was opened is rejected with
                // 409.
                if (input.Version != Version(new { header, old })) throw new CardRuleException("Fiş veya detaylar başka oturumda değişti. Yeniden açın.", 409);
                await GuardExisting(header, ct);
            }
            await GuardDate(input.Date, ct);
            await Reference("Bolumler", "BolumKodu", input.Department, ct);
            // UPDLOCK with HOLDLOCK keeps the matching key range locked until commit, so a
            // concurrent save cannot add the same type and number. Id<>@id excludes the voucher
            // itself, while a new voucher passes 0.
            var same = await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no AND Id<>@id", ct, ("@company", context.Company), ("@type", input.Type), ("@no", input.Number.Trim()), ("@id", input.Id));
            if (same.Count > 0) throw new CardRuleException("Bu tür ve numarada kayıtlı muhasebe fişi var.", 409);
            // Positive line Ids must be unique; Id 0 marks a new line and may repeat.
            if (input.Lines.Any(l => l.Id < 0 || l.Description is null || l.ProjectId < 0 || l.CostCenterId < 0 || l.Warehouse is null) || input.Lines.Where(l => l.Id > 0).GroupBy(l => l.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Satır bilgileri geçersiz.");
            List<(int Account, int Offset)> accounts = [];
            foreach (var l in input.Lines)
            {
                // A positive line Id must belong to this voucher's stored details, which blocks
                // overwriting another voucher's line.
                if (l.Id > 0 && !old.Any(r => I(r, "Id") == l.Id)) throw new ErpAccessDeniedException();
                if (string.IsNullOrWhiteSpace(l.Code)) throw new ArgumentException("Tutar içeren satırda hesap seçin.");
                // accounts is filled in the same order as input.Lines so accounts[x] lines up with
                // Lines[x] in the write loop. A blank opposite code is stored as 0.
                accounts.Add((await Account(l.Code, ct), string.IsNullOrWhiteSpace(l.OppositeCode) ? 0 : await Account(l.OppositeCode, ct)));
                if (l.ProjectId > 0) await Reference("ProjeKodlari", "Id", l.ProjectId, ct);
                if (l.CostCenterId > 0) await Reference("MasrafMerkezleri", "Id", l.CostCenterId, ct);
                // An empty warehouse code is stored without a reference check.
                if (l.Warehouse != "") await Reference("MalzemeAmbarlari", "AmbarKodu", l.Warehouse, ct);
                await Reference("Dovizturleri", "DovizTuru", l.CurrencyId, ct, false);
            }
            var now = DateTime.Now; var user = context.UserName + " · Web App";
            // Type 7 takes the free text, and other types take their catalog entry. For -1,
            // ElementAtOrDefault yields null, so the text becomes "".
            Dictionary<string,object?> h = new() { ["SirketKodu"]=context.Company, ["BolumKodu"]=input.Department, ["Turu"]=(short)input.Type, ["Durumu"]=(short)input.Status, ["No"]=input.Number.Trim(), ["Tarih"]=input.Date, ["BelgeNo"]=input.DocumentNumber, ["Ozelkod"]=input.SpecialCode, ["Aciklama"]=input.Description, ["Tutar"]=totals.Debit, ["GizliBelge"]=input.Hidden, ["FormBaBs"]=input.FormBaBs, ["EdefterBelgeYok"]=input.NoDocument, ["EDefterBelgeTuru"]=input.DocumentType, ["EDefterBelgeTuruYazi"]=input.DocumentType == 7 ? input.OtherDocumentType : AccountingVoucherCatalog.DocumentTypes.ElementAtOrDefault(input.DocumentType) ?? "", ["EdefterBelgeTarihi"]=input.NoDocument ? input.Date : input.DocumentDate, ["EdefterBelgeNo"]=input.ELedgerNumber, ["EdefterOdemeKaydiDegil"]=input.NotPayment, ["EdefterOdemeTuru"]=input.PaymentType, ["EdefterOdemeTuruYazi"]=AccountingVoucherCatalog.PaymentTypes.ElementAtOrDefault(input.PaymentType) ?? "" };
            if (input.Id is 0) { h["Kaydeden"]=user; h["KayitTarihi"]=now; h["EkleyenKullaniciId"]=context.UserId; h["EkleyenKullaniciAdiSoyadi"]=user; h["EklemeZamani"]=now; }
            else { h["Degistiren"]=user; h["DegistirmeTarihi"]=now; h["DuzeltenKullaniciId"]=context.UserId; h["DuzeltenKullaniciAdiSoyadi"]=user; h["DuzeltmeZamani"]=now; }
            // The returned id is the new or existing header Id, and every detail row links to it.
            var id = await Write("MuhasebeFisleri", input.Id, h, ct);
            // An existing line sent with Debit 0 and Credit 0 is not retained, so it is deleted
            // below and skipped in the write loop. For example, line Id 5 with both amounts at 0
            // disappears.
            var retained = input.Lines.Where(l => l.Id > 0 && (l.Debit > 0 || l.Credit > 0)).Select(l=>l.Id).ToHashSet();
            foreach (var r in old.Where(r => !retained.Contains(I(r,"Id"))))
            {
                // Each removed line must have no MuhasebeFisDetayId reference elsewhere before it
                // is deleted.
                await SqlRecordReferenceGuard.DemandNone(connection,tx,timeout,"MuhasebeFisDetaylari","Id",I(r,"Id"),["MuhasebeFisDetayId"],(_,_,_)=>false,ct);
                await Execute("DELETE dbo.MuhasebeFisDetaylari WHERE Id=@id AND FisId=@fis", ct, ("@id", I(r, "Id")), ("@fis", id));
            }
            // x is kept even for skipped lines so accounts[x] still matches.
            for (var x = 0; x < input.Lines.Count; x++) { var l = input.Lines[x]; if (l.Debit == 0 && l.Credit == 0) continue;
                // For currency 1, the foreign amount equals Debit+Credit. GirisCikisKodu is 0 for
                // a nonzero status; otherwise it is -1 for a debit line and 1 for a credit line,
                // so Debit 100 with status 0 gives -1.
                Dictionary<string,object?> d = new() { ["FisId"]=id, ["SirketKodu"]=context.Company, ["BolumKodu"]=input.Department, ["Tarih"]=input.Date, ["Turu"]=input.Type, ["Durumu"]=input.Status, ["HesapId"]=accounts[x].Account, ["KarsiHesap"]=accounts[x].Offset, ["Borc"]=l.Debit, ["Alacak"]=l.Credit, ["Tutar"]=l.Debit+l.Credit, ["Aciklama"]=l.Description, ["ProjeKoduId"]=l.ProjectId, ["MasrafMerkeziId"]=l.CostCenterId, ["DovizTuru"]=l.CurrencyId, ["DovizKuru"]=l.Rate, ["DovizTutari"]=l.CurrencyId==1 ? l.Debit+l.Credit : l.ForeignAmount, ["AmbarKodu"]=l.Warehouse, ["GizliBelge"]=input.Hidden, ["GirisCikisKodu"]=input.Status != 0 ? 0 : l.Debit > 0 ? -1 : 1 };
                // The source document fields and creation stamp are set only on inserted lines.
                if (l.Id == 0) { d["KaynakBelgeTuru"]=0; d["KaynakBelgeReferans"]=0; d["KayitTarihi"]=now; d["KayıtEden"]=user; } await Write("MuhasebeFisDetaylari", l.Id, d, ct);
            }
            // The number is consumed only for a new voucher, inside the same transaction as the
            // save.
            if (input.Id == 0) await ErpNumbering.Consume(connection,tx,new ErpNumberScope(context.Company,context.UserId,input.Department,11,input.Type),input.NumberMode,input.NumberTemplateId,input.Number.Trim(),ct);
            await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,11,1,id,"Muhasebe fişi",input.Id==0,ct);
            // The callback gets the open transaction and the saved Id, so its writes commit or
            // roll back together with the voucher.
            if (beforeCommit is not null) await beforeCommit(tx,id);
            verifySource();
            await tx.CommitAsync(ct);
            return id;
        }
        finally { transaction = null; }
    }
    internal async Task<object> GeneralTrial(GeneralTrialFilter f,CancellationToken ct)
    {
        GeneralTrialRules.Validate(f);
        if (f.Visibility=="hidden" && !context.CanHidden) throw new ErpAccessDeniedException();
        // Reading under a serializable transaction keeps accounts and movements consistent with
        // each other.
        var owned=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);using var tx=(SqlTransaction)owned;transaction=tx;
        try{
            // An empty bound leaves that side open, so from "100" with an empty to marks every
            // code comparing at or above "100". Unmarked accounts are still returned.
            var e=await Rows("SELECT Id,Kod,Adi,NameEnglish,AnaHesap,OzelKodu,CASE WHEN (@from=N'' OR Kod>=@from) AND (@to=N'' OR Kod<=@to) THEN 1 ELSE 0 END Selected FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company ORDER BY Kod,Id",ct,("@from",f.CodeFrom),("@to",f.CodeTo),("@company",context.Company));
            var accounts=e.Select(r=>new AccountingReportAccount(I(r,"Id"),S(r,"Kod"),S(r,"Adi"),S(r,"NameEnglish"),S(r,"AnaHesap"),S(r,"OzelKodu"),I(r,"Selected")!=0)).ToArray();
            // TOP(200001) fetches one extra row only to detect the limit. Unless access is
            // unrestricted, the department of both the detail and the header must be listed, and a
            // null department matches only an empty entry. Without CanHidden, hidden rows are
            // excluded in SQL.
            var g=await Rows($"""
SELECT TOP(200001) d.Id,d.HesapId,d.Turu,d.Borc,d.Alacak,d.GizliBelge,d.BolumKodu,f.BolumKodu FisBolumKodu,f.GizliBelge FisGizliBelge
FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company
  AND (@all=1 OR ISNULL(d.BolumKodu,N'') IN(SELECT [value] FROM {SqlXmlList.Rows("@departments")}) AND ISNULL(f.BolumKodu,N'') IN(SELECT [value] FROM {SqlXmlList.Rows("@departments")}))
  AND (@hidden=1 OR ISNULL(d.GizliBelge,0)=0 AND ISNULL(f.GizliBelge,0)=0)
ORDER BY d.HesapId,d.Id
""",ct,("@company",context.Company),("@all",context.Access.Unrestricted),("@departments",SqlXmlList.Serialize(context.Access.Departments)),("@hidden",context.CanHidden));
            // Going over the limit fails outright instead of returning a partial total.
            if(g.Count>200000)throw new CardRuleException("Genel Mizan 200.000 hareket sınırını aşıyor; kısmi toplam gösterilmedi.",409);
            // Visibility "normal" keeps the rows whose detail and header are both not hidden;
            // "hidden" keeps the rows where either is hidden.
            g=[.. g
               .Where(r=>f.Visibility switch{"normal"=>!(r.GetValueOrDefault("GizliBelge") is true)&&!(r.GetValueOrDefault("FisGizliBelge") is true),"hidden"=>r.GetValueOrDefault("GizliBelge") is true||r.GetValueOrDefault("FisGizliBelge") is true,_=>true})];
            // Only Id, HesapId, Turu, Borc and Alacak are filled, and the other movement fields
            // take placeholder values.
            var rows=g.Select(r=>new AccountingReportMovement(I(r,"Id"),I(r,"HesapId"),default,I(r,"Turu"),0,N(r,"Borc"),N(r,"Alacak"),0,0,"",0,"","","","","",0));
            var result=GeneralTrialRules.Calculate(accounts,rows,f);
            await tx.CommitAsync(ct);
            // The scope is returned with the values, presumably so the caller can detect a later
            // change of user or company.
            return new{values=result.Select(Exact),scope=context.Scope};
        }
        finally{transaction=null;}
    }
}
