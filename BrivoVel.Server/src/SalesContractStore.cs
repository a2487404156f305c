/*
 * Stores and reads sales contracts for one company: a header row with payment plans, other
 * receivables and item lines, plus the cash, bank, invoice and ledger records linked to them.
 * Nearly every change opens a serializable transaction and reloads the whole contract through
 * State. State rebuilds a version string from the header and all child rows and rejects the call
 * when it differs from the one the card sent, so a stale card fails before anything is written.
 * Reads pass through Open, Children, Lines and Customer, which filter by company and the caller's
 * customer scope. Writes pass through Write, which checks values against the table schema, and
 * most change paths add a business-log entry through Log before committing.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

/// <summary>Satış sözleşmesini tek şirket filtresi ve sürüm kapısıyla kaydeder.</summary>
internal sealed class SalesContractStore
{
    /// <summary>
    /// Every query and transaction runs on this one connection. Helper stores built here
    /// (BankVoucherStore, CashDocumentStore, CrmLocalStore) get the same connection and, where the
    /// contract work needs it, the open transaction too.
    /// </summary>
    private readonly SqlConnection connection;
    /// <summary>
    /// Company code used to filter headers, plan and other rows, customers, cash cards, bank
    /// records and ledger rows, and stamped onto every new row. DemandBankContext and
    /// DemandCashContext refuse contexts that carry a different company.
    /// </summary>
    private readonly string company;
    /// <summary>
    /// Command timeout passed to every SQL call and to each helper store created here.
    /// </summary>
    private readonly int timeout;
    /// <summary>
    /// Caller's access scope. It limits which customers, materials, cash cards, advance rows and
    /// print projects are visible, and Customer turns an out-of-scope customer into an
    /// access-denied error.
    /// </summary>
    private readonly CustomerAccess access;
    /// <summary>
    /// Compared with the user in bank and cash contexts, and passed into numbering scopes and
    /// business-log entries.
    /// </summary>
    private readonly int userId;
    /// <summary>
    /// userName appears in audit and actor fields with a " · Web App" suffix. department is stamped
    /// on new plan, other, cash and ledger rows, and also selects the numbering scope.
    /// </summary>
    private readonly string userName, department;
    /// <summary>
    /// When true, Save refuses a new or changed contract number longer than 16 characters, and Card
    /// reports fileLimit 16 to the client.
    /// </summary>
    private readonly bool limitNumber;
    /// <summary>
    /// Table names reused by Children, Write, Delete and Print. The contract header table is also
    /// named literally in several SQL strings.
    /// </summary>
    private const string HeaderTable = "SatisSozlesmeleri", PlanTable = "SozlesmeOdemePlani", OtherTable = "SozlesmeDigerOdemeAlacaklar", LineTable = "SatisSozlesmeDetaylari";

    /// <summary>
    /// Checks and loads the source of a bank collection. An advance (down payment) must have Child
    /// 0 and only needs a valid contract version. A plan collection needs an approved contract and
    /// an unpaid plan row of that contract whose row version the client also sent. For an advance
    /// the selected row is null.
    /// </summary>
    private async Task<(Snapshot Source, Dictionary<string, object?>? Selected)> BankSource(SalesContractCommand input, bool advance, SqlTransaction tx, CancellationToken ct)
    {
        // The Child rule depends on the mode. With advance=true, Id 5 and Child 3 is rejected.
        // With advance=false, Child 0 is rejected. A non-positive contract id is always rejected.
        if (input.Id <= 0 || (advance && input.Child != 0) || (!advance && input.Child <= 0)) throw new ArgumentException("Sözleşme banka ödeme kaynağı geçersiz.");
        // Reloads the header and all child rows under the transaction's locks and compares their
        // version with input.Version. The origin and parent are passed on so that a meeting-origin
        // call also rechecks the meeting.
        var source = await State(input.Id, input.Version, tx, ct, input.Origin, input.Parent);
        if (advance) return (source, null);
        // Durumu 1 is the value SetStatus writes for "approve". A plan can only be collected once
        // the contract is approved.
        if (Convert.ToInt32(source.Header.GetValueOrDefault("Durumu")) != 1) throw new CardRuleException("Önce Sözleşme Onaylanmalı !");
        // A plan id that is not among this contract's rows gives access denied rather than a
        // not-found error, so an id from another contract looks the same as an absent one.
        var selected = source.Plans.SingleOrDefault(row => Convert.ToInt32(row["Id"]) == input.Child) ?? throw new ErpAccessDeniedException();
        // A null ChildVersion is passed as an empty string.
        CrmLocalStore.Check(selected, input.ChildVersion ?? string.Empty);
        // A null OdenenTutar counts as 0, so only a positive paid amount blocks a second
        // collection on the same plan.
        if (Convert.ToDecimal(selected.GetValueOrDefault("OdenenTutar") ?? 0m) > 0) throw new CardRuleException("Bu ödeme planının tahsilatı zaten alınmış.");
        return (source, selected);
    }
    /// <summary>
    /// Rejects a bank context whose company or user differs from the ones this store was built
    /// with.
    /// </summary>
    private void DemandBankContext(BankVoucherContext context) { if (context.Bank.Company != company || context.Bank.UserId != userId) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Builds the draft for a new incoming bank voucher (type 2) from the contract and its
    /// customer. The shown code writes nothing. The serializable transaction keeps the rows it read
    /// locked until the commit at the end.
    /// </summary>
    internal async Task<object> PrepareBank(SalesContractCommand input, bool advance, BankVoucherContext bankContext, CancellationToken ct)
    {
        DemandBankContext(bankContext);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var (source, selected) = await BankSource(input, advance, tx, ct);
        // The customer comes from the contract header, not from the client. A customer outside the
        // caller's scope therefore makes Customer throw access denied.
        var customer = await Customer(Convert.ToInt32(source.Header["CariId"]), tx, ct);
        // Aktif only blocks when it is a stored false. A null Aktif passes. A customer of type 90
        // is rejected together with inactive ones.
        if (customer.GetValueOrDefault("Aktif") is false || Convert.ToInt32(customer.GetValueOrDefault("Turu")) == 90) throw new CardRuleException("Pasif veya arşiv cariyle yeni banka işlemi yapılamaz.");
        // For an advance the amount starts at 0 and the user fills it in. For a plan it is the
        // plan's TaksitTutari, and a null installment is an error. BankSource guarantees that
        // selected is non-null when advance is false.
        var amount = advance ? 0m : Convert.ToDecimal(selected!.GetValueOrDefault("TaksitTutari") ?? throw new CardRuleException("Ödeme planının taksit tutarı boş."));
        // Reads numbering options under lock for the scope (company, user, department, 7, 2) and
        // takes the first "standard" one. When none exists, the result reports Source "manual" and
        // NumberRef 0, and the number preview stays empty.
        var numbers = await ErpNumbering.Read(connection, tx, new(company, userId, department, 7, 2), ct, true);
        var automatic = numbers.FirstOrDefault(row => row.Mode == "standard");
        // The customer's GizliBelgeOndeger default is read as a nullable bool. If it is null and
        // the context does not allow a tri-state value, it becomes false. Otherwise it stays null,
        // true or false as stored.
        var varFlag = customer.GetValueOrDefault("GizliBelgeOndeger") as bool?; if (!varFlag.HasValue && !bankContext.TriState) varFlag = false;
        // Amounts are sent as invariant-culture strings: 1250.5m becomes "1250.5", and an advance
        // or a non-positive amount becomes "0". The currency is fixed to 1 with rate "1". A null
        // PlasiyerId is sent as 0.
        var header = new Dictionary<string, object?>{["CariId"]=customer["CariId"],["CariKodu"]=customer.GetValueOrDefault("Kodu"),["CariAdi"]=customer.GetValueOrDefault("Adi"),["PlasiyerId"]=customer.GetValueOrDefault("PlasiyerId")??0,["DovizTuru"]=1,["DovizKuru"]="1",["DovizTutar"]=amount>0?amount.ToString(CultureInfo.InvariantCulture):"0",["Tutar"]=amount>0?amount.ToString(CultureInfo.InvariantCulture):"0"};
        // Preview values for the voucher header: the next standard number (or empty), the store's
        // department and the current time.
        var sketch = new Dictionary<string, object?>{["No"]=automatic?.Preview??string.Empty,["BolumKodu"]=department,["Tarih"]=DateTime.Now};
        // Asks BankVoucherStore for its empty form of type 2, the same voucher type CollectBank
        // later insists on. The callback passed to it does nothing.
        var fresh = new BankVoucherStore(connection, bankContext, timeout, () => { }).Fresh(2);
        // The contract version and child version are echoed back so the client can return them
        // unchanged to CollectBank, where BankSource checks them again.
        var result = new{Fresh=fresh,Sketch=sketch,Header=header,GizliBelgeOndeger=varFlag,Source=automatic==null?"manual":"standard",NumberRef=automatic?.Id??0,NumberOption=new{value=2,label=BankRules.TypeName(2)},input.Version,ChildVersion=input.ChildVersion};
        await tx.CommitAsync(ct);
        return result;
    }
    /// <summary>
    /// Saves the voucher the client filled in from PrepareBank and ties it to the contract.
    /// Everything runs in one transaction: BankSource rechecks the contract and plan,
    /// BankVoucherStore saves the voucher with that transaction, and the voucher and its movements
    /// are tagged with the plan or advance link. For a plan collection the paid total is then
    /// written onto the plan row.
    /// </summary>
    internal async Task<object> CollectBank(SalesContractBankPayment input, BankVoucherContext bankContext, CancellationToken ct)
    {
        DemandBankContext(bankContext);
        // Only a brand-new voucher (Id 0) of type 2 is accepted. Editing an existing voucher
        // through this path is refused before any transaction starts.
        if (input.Voucher is null || input.Voucher.Id != 0 || input.Voucher.Type != 2) throw new ArgumentException("Sözleşmeden yalnız yeni Gelen EFT fişi oluşturulabilir.");
        // Rebuilds a SalesContractCommand with command "bank" so that BankSource can run the same
        // checks PrepareBank used.
        var command = new SalesContractCommand(input.Id,input.Version,input.Scope,"bank",input.Child,input.ChildVersion,input.Origin,input.Parent,input.Lease);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var source = await BankSource(command, input.Advance, tx, ct);
        var bankStore = new BankVoucherStore(connection, bankContext, timeout, () => { });
        // The voucher is saved with the contract's transaction. The returned id is used to tag the
        // voucher's rows and to read the post-save data.
        var voucher = await bankStore.Save(input.Voucher, ct, null, tx, false);
        // Tagging follows one fixed pairing, which DemandPostSaveVoucher later checks. An advance
        // gets plan 0, advance flag true and SozlesmeId set to the contract. A plan collection
        // gets plan = Child, advance false and SozlesmeId 0. Both updates are limited to this
        // company.
        await Rows(tx, "UPDATE dbo.BankaFisleri SET SozlesmeOdemePlaniId=@plan WHERE ID=@id AND SirketKodu=@company; UPDATE dbo.BankaHareketleri SET SozlesmeOdemePlaniId=@plan,SozlesmePesinatOdemesi=@advance,SozlesmeId=@contract WHERE BankaFisId=@id AND SirketKodu=@company", ct, ("@plan",input.Advance?0:input.Child),("@advance",input.Advance),("@contract",input.Advance?input.Id:0),("@id",voucher),("@company",company));
        object? plan = null;
        // ContractPlanTotal returns the amount paid for the plan and a movement id. When the paid
        // amount is positive it is added to the snapshot's OdenenTutar, which BankSource already
        // required to be zero, null or negative. For example, a stored 0 plus a paid 500 gives
        // 500. The plan rows are then read again so the returned card shows the new values.
        if (!input.Advance){ var (paid,movement)=await bankStore.ContractPlanTotal(input.Child,tx,ct); if(paid>0)await Write(PlanTable, input.Child, new(){["OdenenTutar"]=Convert.ToDecimal(source.Selected!.GetValueOrDefault("OdenenTutar")??0)+paid,["OdemeBankaHareketId"]=movement}, tx, ct); var rows=await Children(PlanTable, input.Id, tx, ct); plan=ChildCard(rows.Single(row=>Convert.ToInt32(row["Id"])==input.Child));}
        await Log(tx, input.Id, input.Advance ? "Sözleşme Banka Peşinatı Alındı" : "Sözleşme Planı Banka Tahsilatı Alındı", false, ct);
        // Post-save data is read inside the transaction, before commit, so it reflects the tagged
        // rows.
        var result=new{ok=true,id=voucher,plan,save=await FinancialPostSaveReader.Bank(connection,tx,bankContext,voucher,timeout,ct)}; await tx.CommitAsync(ct); return result;
    }
    /// <summary>
    /// Same check as DemandBankContext, for cash write contexts.
    /// </summary>
    private void DemandCashContext(CashWriteContext context) { if (context.Company != company || context.UserId != userId) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Validates the contract and picks a cash card for a down payment, then returns an empty cash
    /// document form with dates and department filled in. When input.Cash is 0, the first card by
    /// ID that CanCash allows is chosen.
    /// </summary>
    internal async Task<object> PrepareCashAdvance(SalesContractCashAdvancePrepare input, CashWriteContext context, CancellationToken ct, DateTime? workingDate = default, string? defaultDepartment = null)
    {
        DemandCashContext(context);
        if (input.Id <= 0) throw new ArgumentException("Önce sözleşme kaydı oluşturulmalıdır.");
        var cash=input.Cash;
        // The transaction sits in an explicit using block. It is committed and disposed before
        // CashDocumentStore.Open runs, so Open does not run inside it.
        await using (var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct)){await State(input.Id,input.Version,tx,ct,input.Origin,input.Parent);
            // Only runs when the client sent no cash card. For example, if card 3 has an authority
            // code the caller lacks and card 5 is allowed, card 5 is chosen. HOLDLOCK keeps the
            // scanned cards locked until commit.
            if(cash==0){var cashes=await Rows(tx,"SELECT ID,YetkiKodu,BolumKodu FROM dbo.KasaKartlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY ID",ct,("@company",company));var chosen=cashes.FirstOrDefault(CanCash);cash=chosen==null?0:Convert.ToInt32(chosen["ID"]);}
            // Covers both a negative client value and the case where no allowed card exists.
            if(cash<=0) throw new CardRuleException("Yetkili kasa kartı bulunamadı. Önce kasa kartı oluşturun.");
            // CashAccount checks the chosen or client-supplied card for company and authority, and
            // throws access denied if it fails.
            await CashAccount(cash,tx,ct);await tx.CommitAsync(ct);}
        // Opens an empty cash document (id 0) on the chosen card outside the transaction.
        var fresh=await new CashDocumentStore(connection,context,timeout,()=>{}).Open(cash,0,ct);
        // Both Tarih and VadeTarihi use workingDate when given, otherwise the current time.
        var today=workingDate ?? DateTime.Now;
        return new{Cash=cash,Fresh=fresh,input.Version,Header=new Dictionary<string,object?>{["Tarih"]=today,["VadeTarihi"]=today,["BolumKodu"]=defaultDepartment??department}};
    }
    /// <summary>
    /// Saves a new general cash collection (type 1, not quick entry) as a down payment on the
    /// contract. Checks run in this order: contract version, the voucher's own customer through
    /// Customer, and the voucher's cash card through CashAccount. The descriptions are then
    /// adjusted, the voucher saved, and the voucher tagged with the contract and the down-payment
    /// flag.
    /// </summary>
    internal async Task<object> CollectCashAdvance(SalesContractCashAdvance input, CashWriteContext context, CancellationToken ct)
    {
        DemandCashContext(context);
        // Editing an existing voucher, using another type or using quick entry are all refused
        // before a transaction is opened.
        if (input.Id <= 0 || input.Voucher is null || input.Voucher.Id != 0 || input.Voucher.Type != 1 || input.Voucher.QuickEntry) throw new ArgumentException("Sözleşme peşinatı yalnız yeni genel kasa tahsilatından alınabilir.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var state=await State(input.Id,input.Version,tx,ct,input.Origin,input.Parent);var customer=await Customer(input.Voucher.CustomerId,tx,ct);await CashAccount(input.Voucher.CashId,tx,ct);
        var customerName=Convert.ToString(customer.GetValueOrDefault("Adi"))??string.Empty;
        // ExtraDescription gets the contract number and a down-payment phrase appended; a null
        // ExtraDescription simply yields a text that starts with a space. Description is the type
        // name plus at most 25 characters of the customer name, so a 30-character name is cut to
        // its first 25.
        var save=input.Voucher with{ExtraDescription=input.Voucher.ExtraDescription+" "+Convert.ToString(state.Header.GetValueOrDefault("No"))+" Sözleşme Peşinat Ödemesi",Description=CashRules.TypeName(1)+" ( "+customerName[..Math.Min(customerName.Length,25)]+" )"};
        // After SaveInTransaction returns the new id, KasaFisleri gets SozlesmeId and
        // SozlesmePesinatOdemesi=1. Advances and DemandPostSaveVoucher both select on exactly
        // these two values, so down payments are only listed and accepted once they are set.
        var id=await new CashDocumentStore(connection,context,timeout,()=>{}).SaveInTransaction(save,tx,ct); await Rows(tx,"UPDATE dbo.KasaFisleri SET SozlesmeId=@contract,SozlesmePesinatOdemesi=1 WHERE ID=@id AND SirketKodu=@company",ct,("@contract",input.Id),("@id",id),("@company",company));await Log(tx,input.Id,"Sözleşme Kasa Peşinatı Alındı",false,ct);var result=new{ok=true,id,save=await FinancialPostSaveReader.Cash(connection,tx,context,id,false,timeout,ct)}; await tx.CommitAsync(ct); return result;
    }
    /// <summary>
    /// Collects one plan installment in cash by writing the cash voucher and the customer ledger
    /// row directly with Write, not through CashDocumentStore. The plan row is then marked fully
    /// paid and linked to the new voucher. CancelPayment reverses this link later.
    /// </summary>
    internal async Task<object> CollectCash(SalesContractCashPayment input, CancellationToken ct)
    {
        // The cash id must fit a 16-bit signed value. The date must not be earlier than
        // 1753-01-01, the lower limit of SQL Server datetime.
        if (input.Id<=0 || input.Child<=0 || input.Cash<=0 || input.Cash>32767) throw new ArgumentException("Geçerli sözleşme, ödeme planı ve kasa seçin."); if (input.Date<new DateTime(1753,1,1)) throw new ArgumentException("Tahsilat tarihini kontrol edin.");
        // The plan's OdenenTutar must be non-null and not positive: null is rejected, 0 is
        // accepted, 100 is rejected. The whole TaksitTutari becomes the collected amount, and a
        // null installment is rejected.
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var state=await State(input.Id,input.Version,tx,ct,input.Origin,input.Parent); if(Convert.ToInt32(state.Header.GetValueOrDefault("Durumu"))!=1)throw new CardRuleException("Önce Sözleşme Onaylanmalı !");var row=state.Plans.SingleOrDefault(r=>Convert.ToInt32(r["Id"])==input.Child)??throw new ErpAccessDeniedException();CrmLocalStore.Check(row,input.ChildVersion);if(row.GetValueOrDefault("OdenenTutar")==null||Convert.ToDecimal(row["OdenenTutar"])>0)throw new CardRuleException("Kaynak kasa tahsilatı yalnız ödenen tutarı boş olmayan ve sıfırdan büyük olmayan planda açılır.");if(row.GetValueOrDefault("TaksitTutari")==null)throw new CardRuleException("Ödeme planının taksit tutarı boş.");var amount=Convert.ToDecimal(row["TaksitTutari"]);
        // Unless the caller is unrestricted, the store's own department must be among the caller's
        // departments. The voucher number comes from automatic numbering in scope (company, user,
        // department, 4, 1).
        await CashAccount(input.Cash,tx,ct);if(!access.Unrestricted && !access.Departments.Contains(department))throw new ErpAccessDeniedException();var customer=await Customer(Convert.ToInt32(state.Header["CariId"]),tx,ct);var number=await ErpAutomaticNumbering.Next(connection,tx,new ErpNumberScope(company,userId,department,4,1),timeout,ct);
        var today=DateTime.Now;var actor=userName+" · Web App";var special="Sözleşme "+Convert.ToString(state.Header.GetValueOrDefault("No"));
        // The label holds the contract number followed by two spaces and the customer name in
        // parentheses.
        var label="Sözleşme Ödeme Planı Tahsilatı "+Convert.ToString(state.Header.GetValueOrDefault("No"))+"  ( "+Convert.ToString(customer.GetValueOrDefault("Adi"))+" )";
        // Inserts the cash voucher (id 0 means insert). The installment is written to Borc, Toplam
        // and DovizToplami, with currency 1 and Alacak 0. The returned id is the new voucher's ID,
        // and the plan row and ledger row below refer to it.
        var voucher=await Write("KasaFisleri",0,new(){["No"]=number,["Ozelkod"]=special,["Turu"]=1,["Aciklama"]=label,["Alacak"]=0m,["Borc"]=amount,["PlasiyerId"]=0,["SirketKodu"]=company,["BolumKodu"]=department,["BelgeNo"]="Sözleşme",["Tarih"]=input.Date,["Toplam"]=amount,["CariFisId"]=0,["CariId"]=state.Header["CariId"],["DovizToplami"]=amount,["DovizTuru"]=1,["Durumu"]=0,["EkAciklama"]=row.GetValueOrDefault("Aciklama"),["KasaId"]=input.Cash,["EklemeZamani"]=today,["EkleyenKullaniciId"]=userId,["EkleyenKullaniciAdiSoyadi"]=actor},tx,ct);
        // The customer ledger row takes the opposite side: the installment goes to Alacak with
        // Borc 0. It points back to the voucher through HareketBelgeId with HareketModul 4, and to
        // the contract through SozlesmeId.
        await Write("CariHareketleri",0,new(){["Aciklama"]=CashRules.TypeName(1),["BolumKodu"]=department,["CariId"]=state.Header["CariId"],["HareketBelgeId"]=voucher,["HareketModul"]=4,["SirketKodu"]=company,["No"]=number,["KayitTarihi"]=today,["Tarih"]=input.Date,["PlasiyerId"]=0,["Turu"]=1,["GirisCikisKodu"]=1,["Borc"]=0m,["Alacak"]=amount,["Tutar"]=amount,["AcikTutar"]=amount,["SozlesmeId"]=input.Id,["BelgeOzelKodu"]=special,["BelgeNo"]=number,["DovizTuru"]=1,["DovizTutar"]=amount,["KaydedenKullanici"]=actor},tx,ct);
        // Marks the plan paid with the full installment and stores the voucher id in
        // OdemeKasaHareketId. CancelPayment uses that id to find the voucher. Two log entries
        // follow: one for the voucher (module 4) and one for the contract.
        await Write(PlanTable,input.Child,new(){["OdemeKasaHareketId"]=voucher,["OdenenTutar"]=amount},tx,ct);await ErpBusinessLog.Write(connection,tx,timeout,company,userId,userName,4,1,voucher,"Sözleşme Kasa Tahsilatı",true,ct);await Log(tx,input.Id,"Sözleşme Planı Kasa Tahsilatı Alındı",false,ct);
        // Reads the plan rows again so the returned card carries the updated row and its new
        // version.
        var planRows=await Children(PlanTable,input.Id,tx,ct);var selected=planRows.Single(p=>Convert.ToInt32(p["Id"])==input.Child);
        var result=new{ok=true,id=voucher,number,plan=ChildCard(selected)}; await tx.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Loads the contract and its three child lists and checks them against the client's version.
    /// With id 0 the header and lists are empty, which is also how Card computes the version of a
    /// new card. A mismatch throws with code 409. For the "meeting" origin, the meeting is checked
    /// first.
    /// </summary>
    private async Task<Snapshot> State(int id, string version, SqlTransaction? tx, CancellationToken ct, string origin = "list", int parent = 0)
    {
        if (id < 0) throw new ArgumentException("Sözleşme kimliği geçersiz.");
        if (origin == "meeting") await DemandMeeting(parent, tx, ct);
        // Open also runs Customer on the contract's customer, so a contract whose customer is out
        // of scope is denied here.
        var header = id > 0 ? await Open(id, tx, ct) : new();
        var plans = id > 0 ? await Children(PlanTable, id, tx, ct) : [];
        var others = id > 0 ? await Children(OtherTable, id, tx, ct) : [];
        var lines = id > 0 ? await Lines(id, tx, ct) : [];
        if (Version(header, plans, others, lines) != version) throw new CardRuleException("Sözleşme veya satırları değişti. Kartı yeniden açın.", 409);
        return new(header, plans, others, lines);
    }
    /// <summary>
    /// Appends installments computed by SalesContractRules.Generate to the contract's plan. They
    /// are computed before the transaction opens. Existing plan rows are left as they are. Each new
    /// row is type "Taksit", unpaid and linked to no bank movement.
    /// </summary>
    internal async Task Generate(SalesContractGenerate input, CancellationToken ct)
    {
        if (input.Id <= 0) throw new CardRuleException("Önce sözleşme kaydı oluşturulmalıdır.");
        var installments = SalesContractRules.Generate(input.Start, input.Amount, input.Count);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await State(input.Id, input.Version, tx, ct, input.Origin, input.Parent);
        foreach (var installment in installments) await Write(PlanTable, 0, new() { ["SozlesmeId"] = input.Id, ["SirketKodu"] = company, ["BolumKodu"] = department, ["TaksitNo"] = installment.Number, ["Vade"] = installment.DueDate, ["TaksitTutari"] = installment.Amount, ["Aciklama"] = installment.Description, ["OdenenTutar"] = 0m, ["OdemeBankaHareketId"] = 0, ["TaksitTipi"] = "Taksit" }, tx, ct);
        await Log(tx, input.Id, "Sözleşme Ödeme Planı Oluşturuldu", false, ct);
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Saves the client's edited plan list. CheckChildren first requires that the client's existing
    /// ids match the current plan rows exactly. SavePlans then updates rows with an id and inserts
    /// rows with id 0.
    /// </summary>
    internal async Task SavePlan(SalesContractPlansSave input, CancellationToken ct)
    {
        if (input.Id <= 0 || input.Plans is null || input.Plans.Any(row => row is null)) throw new ArgumentException("Sözleşme ödeme planı isteği geçersiz.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var source = await State(input.Id, input.Version, tx, ct, input.Origin, input.Parent); CheckChildren(source.Plans, input.Plans, row => row.Id, row => row.Version); await SavePlans(input.Id, input.Plans, tx, ct); await Log(tx, input.Id, "Sözleşme Ödeme Planı Kaydedildi", false, ct); await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Consumes the current standard contract number, if one exists, and returns the preview of the
    /// next one, or empty text. A log entry with contract id 0 is written only when a number was
    /// actually consumed.
    /// </summary>
    internal async Task<string> AdvanceNumber(CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var current = await Number(tx, ct, true);
        if (current is not null) await ErpNumbering.Consume(connection, tx, new(company, userId, department, 26, 1), current.Mode, current.Id, current.Preview, ct);
        // Read again after Consume so the returned preview is the number that follows the consumed
        // one.
        var next = (await Number(tx, ct, true))?.Preview ?? string.Empty;
        if (current is not null) await Log(tx, 0, "Satış Sözleşmesi Yeni Numara Ver", false, ct);
        await tx.CommitAsync(ct);
        return next;
    }
    /// <summary>
    /// A plan counts as paid when its paid amount is positive or when any of its three payment link
    /// ids is positive. For example, OdenenTutar 0 with OdemeKasaHareketId 12 is still paid.
    /// </summary>
    private static bool Paid(Dictionary<string, object?> row) => Convert.ToDecimal(row.GetValueOrDefault("OdenenTutar") ?? 0) > 0 || new[]{"OdemeBankaHareketId","OdemeKasaHareketId","OdemeCariFisHareketId"}.Any(field=>Convert.ToInt32(row.GetValueOrDefault(field))>0);
    /// <summary>
    /// Fails if any cash voucher, bank movement or bank voucher row points at the plan through
    /// SozlesmeOdemePlaniId. UPDLOCK and HOLDLOCK keep the checked range locked until the
    /// transaction ends.
    /// </summary>
    private async Task GuardPlanPayment(int id, SqlTransaction tx, CancellationToken ct){foreach(var table in new[]{"KasaFisleri","BankaHareketleri","BankaFisleri"}){var rows=await Rows(tx,$"SELECT TOP(1) 1 used FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SozlesmeOdemePlaniId=@id",ct,("@id",id));if(rows.Count>0)throw new CardRuleException("Ödeme planına bağlı ödeme hareketi var. Önce ilgili ödemeyi iptal edin.");}}
    /// <summary>
    /// Deletes a whole contract or one of its plan, other or line rows, after checks that nothing
    /// paid, invoiced or posted still depends on it.
    /// </summary>
    internal async Task Delete(SalesContractCommand input, string kind, CancellationToken ct)
    {
        if (input.Id <= 0 || kind is not ("contract" or "plan" or "other" or "line")) throw new ArgumentException("Silinecek sözleşme kaydı geçersiz.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var state = await State(input.Id, input.Version, tx, ct, input.Origin, input.Parent);
        if (kind == "contract")
        {
            // Only a contract still in status 0 ("Yeni Bekliyor") can be deleted. Approved (1) and
            // unapproved (2) contracts are refused.
            if (Convert.ToInt32(state.Header.GetValueOrDefault("Durumu")) != 0) throw new CardRuleException("Yalnız Yeni Bekliyor durumundaki sözleşmeler silinebilir.");
            // First checks the snapshot: any paid plan (see Paid) or invoiced line blocks the
            // deletion.
            if (state.Plans.Any(Paid) || state.Lines.Any(row => row.GetValueOrDefault("Faturalandi") is true)) throw new CardRuleException("Ödenmiş veya faturalanmış hareket var. Önce ilgili işlemi iptal edin.");
            // Then checks each plan against payment rows in the database that link to it, even if
            // the plan row itself shows nothing paid.
            foreach(var plan in state.Plans) await GuardPlanPayment(Convert.ToInt32(plan["Id"]), tx, ct);
            // Any cash voucher, bank movement, document or customer ledger row that points at the
            // contract through SozlesmeId blocks the deletion.
            foreach(var table in new[]{"KasaFisleri","BankaHareketleri","Belgeler","CariHareketleri"}){var linked=await Rows(tx,$"SELECT TOP(1) 1 used FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SozlesmeId=@id",ct,("@id",input.Id));if(linked.Count>0)throw new CardRuleException("Sözleşmeye bağlı ödeme, fatura veya cari hareket var. Önce ilgili işlemi iptal edin.");}
            // Children only loads rows of this company, but the DELETE below filters by SozlesmeId
            // alone. This check stops the deletion if plan or other rows exist with another or
            // null company, since the snapshot never showed them.
            foreach(var table in new[]{PlanTable,OtherTable}){var mixed=await Rows(tx,$"SELECT TOP(1) 1 used FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SozlesmeId=@id AND (SirketKodu<>@company OR SirketKodu IS NULL)",ct,("@id",input.Id),("@company",company));if(mixed.Count>0)throw new CardRuleException("Sözleşme satırlarında şirket eşlemesi tutarsız. Kayıtlar değiştirilmedi.",409);}
            // Passing true checks every matching invoice, whatever its Durumu. The single-line
            // delete only counts invoices with Durumu 0.
            foreach(var row in state.Lines) await GuardLineInvoice(row,tx,ct,true);
            foreach(var row in state.Others) await GuardOther(row,tx,ct);
            // Child rows are deleted before the header. Plan, other and line rows are deleted by
            // contract id only.
            foreach(var table in new[]{PlanTable,OtherTable,LineTable}) await Rows(tx,$"DELETE dbo.[{table}] WHERE SozlesmeId=@id",ct,("@id",input.Id));
            await Rows(tx,"DELETE dbo.SatisSozlesmeleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",company));
            // The customer is read after the header is deleted, only to name it in the deletion
            // log. The log records the contract's date, number, total and description.
            var customer=await Customer(Convert.ToInt32(state.Header["CariId"]),tx,ct);await Log(tx,input.Id,"Satış Sözleşmesi Silindi",false,ct,true,ErpBusinessLog.Document(state.Header.GetValueOrDefault("Tarih"),state.Header.GetValueOrDefault("No"),"Satış Sözleşmesi",Convert.ToDecimal(state.Header.GetValueOrDefault("ToplamSozlesmeTutari")??0),ErpBusinessLog.RecordName(customer.GetValueOrDefault("Kodu"),customer.GetValueOrDefault("Adi")),null,null,state.Header.GetValueOrDefault("Aciklama"),"Tutar (TL)"));
        }
        else
        {
            // Picks the snapshot list that matches kind. Kind was already restricted to these four
            // values, so "line" is the only remaining case here.
            var rows = kind == "plan" ? state.Plans : kind == "other" ? state.Others : state.Lines;
            // The child id must be among this contract's rows in the snapshot. Otherwise the call
            // gets access denied.
            var row = rows.SingleOrDefault(value => Convert.ToInt32(value["Id"]) == input.Child) ?? throw new ErpAccessDeniedException();
            CrmLocalStore.Check(row, input.ChildVersion ?? string.Empty);
            // A plan is refused both when its own fields show a payment and when payment rows link
            // to it.
            if (kind == "plan" && Paid(row)) throw new CardRuleException("Ödenmiş ödeme planı silinemez. Önce ilgili ödemeyi iptal edin.");
            // Other rows are blocked by an open customer receivable voucher. Lines are blocked
            // only by invoices with Durumu 0.
            if (kind=="plan") await GuardPlanPayment(input.Child,tx,ct);
            else if (kind=="other") await GuardOther(row,tx,ct); else await GuardLineInvoice(row,tx,ct,false);
            var table = kind == "plan" ? PlanTable : kind == "other" ? OtherTable : LineTable;
            // The delete matches both the row id and the contract id, so a child id from another
            // contract deletes nothing.
            await Rows(tx, $"DELETE dbo.[{table}] WHERE Id=@child AND SozlesmeId=@id", ct, ("@child", input.Child), ("@id", input.Id));
            // For a plan the logged amount is TaksitTutari. For other and line rows it is Tutar.
            await Log(tx, input.Id, "Satış Sözleşmesi Satırı Silindi", false, ct,true,ErpBusinessLog.Fields(("Fiş Tarihi",state.Header.GetValueOrDefault("Tarih")),("Fiş No",state.Header.GetValueOrDefault("No")),("Satır Türü",kind),("Vade",row.GetValueOrDefault("Vade")),("Tutar (TL)",row.GetValueOrDefault(kind=="plan"?"TaksitTutari":"Tutar")),("Açıklama",row.GetValueOrDefault("Aciklama"))));
        }
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Blocks when the customer receivable voucher referenced by the row's CariAlacakFisId has
    /// Durumu 0. A null reference is looked up as id 0.
    /// </summary>
    private async Task GuardOther(Dictionary<string,object?> row,SqlTransaction tx,CancellationToken ct){var account=await Rows(tx,"SELECT TOP(1) 1 used FROM dbo.CariHareketFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND Durumu=0",ct,("@id",row.GetValueOrDefault("CariAlacakFisId")??0));if(account.Count>0)throw new CardRuleException("İşlem Cari Alacak Fişi Var İlgili Fişi İptal Edip Yada Siliniz!");}
    /// <summary>
    /// Looks for an invoice document either by the line's FaturaId or by the contract and line ids
    /// stored on the document. With all=false only documents with Durumu 0 count.
    /// </summary>
    private async Task GuardLineInvoice(Dictionary<string,object?> row,SqlTransaction tx,CancellationToken ct,bool all)
    {
        var invoice=await Rows(tx,"SELECT TOP(1) 1 used FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE (BelgeId=@invoice OR (SozlesmeId=@parent AND SozlesmeDetayId=@line))"+(all?"":" AND Durumu=0"),ct,("@invoice",row.GetValueOrDefault("FaturaId")??0),("@parent",row.GetValueOrDefault("SozlesmeId")??0),("@line",row["Id"]));
        if(invoice.Count>0)throw new CardRuleException("İşlem Faturalanmış Önce Faturayı İptal Edip Yada Siliniz!");
    }
    /// <summary>
    /// Clears one flag on an item line: "unreserve" sets RezerveEdilsin false, "uninvoiced" sets
    /// Faturalandi false. The contract and line versions must match. No invoice lookup is made
    /// here.
    /// </summary>
    internal async Task LineFlag(SalesContractCommand input, CancellationToken ct)
    {
        if (input.Id <= 0 || input.Command is not ("unreserve" or "uninvoiced")) throw new ArgumentException("Sözleşme kalem işlemi geçersiz.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var source = await State(input.Id, input.Version, tx, ct, input.Origin, input.Parent);
        var row = source.Lines.SingleOrDefault(value => Convert.ToInt32(value["Id"]) == input.Child) ?? throw new ErpAccessDeniedException();
        CrmLocalStore.Check(row, input.ChildVersion ?? string.Empty);
        await Write(LineTable, input.Child, new() { [input.Command == "unreserve" ? "RezerveEdilsin" : "Faturalandi"] = false }, tx, ct);
        await Log(tx, input.Id, input.Command == "unreserve" ? "Sözleşme Rezervasyonu İptal Edildi" : "Sözleşme Kalemi Faturalanmadı İşaretlendi", false, ct);
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// The user argument is stored as userId. limitNumber defaults to false.
    /// </summary>
    public SalesContractStore(SqlConnection connection, string company, int timeout, CustomerAccess access, int user, string userName, string department, bool limitNumber = false) { this.connection=connection; this.company=company; this.timeout=timeout; this.access=access; userId=user; this.userName=userName; this.department=department; this.limitNumber=limitNumber; }
    /// <summary>
    /// Shared query helper. It always uses this store's connection and timeout, and runs inside tx
    /// when one is given.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    /// <summary>
    /// Adds update/hold lock hints only when a transaction is given, so reads for display run
    /// without them. The trailing space keeps the hint apart from the WHERE that follows.
    /// </summary>
    private static string Lock(SqlTransaction? tx) => tx is not null ? "WITH(UPDLOCK,HOLDLOCK) " : "";
    /// <summary>
    /// Loads one customer of this company that also passes the caller's customer scope. No visible
    /// row gives access denied. Many store methods call it only for this check and ignore the
    /// returned row.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Customer(int id, SqlTransaction? tx, CancellationToken ct)
    {
        await using var query = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        // The scope predicate is built against this same command and placed into its WHERE clause
        // under the alias "c".
        var sql = SqlAccessScope.Customer(query, access, "c");
        query.CommandText = $"SELECT c.* FROM dbo.Cariler c {Lock(tx)}WHERE c.CariId=@id AND c.SirketKodu=@company AND {sql}";
        query.Parameters.AddWithValue("@id", id); query.Parameters.AddWithValue("@company", company);
        var rows = await SqlRowReader.Read(query, ct);
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Loads the contract header by id and company, then runs Customer on its CariId. A header
    /// whose customer is outside the caller's scope is therefore denied, even though the row
    /// exists.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Open(int id, SqlTransaction? tx, CancellationToken ct)
    {
        var rows = await Rows(tx, $"SELECT * FROM dbo.SatisSozlesmeleri {Lock(tx)}WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id),("@company", company));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        await Customer(Convert.ToInt32(row.GetValueOrDefault("CariId")), tx, ct);
        return row;
    }
    /// <summary>
    /// Lists the company's contracts without a transaction or locks. The inner join on Cariler with
    /// the customer scope leaves out contracts whose customer is hidden or absent.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct)
    {
        await using var query = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        var sql = SqlAccessScope.Customer(query, access, "c");
        query.CommandText = $"SELECT s.* FROM dbo.SatisSozlesmeleri s INNER JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=s.SirketKodu WHERE s.SirketKodu=@company AND {sql} ORDER BY s.Id";
        query.Parameters.AddWithValue("@company", company);
        var rows = await SqlRowReader.Read(query, ct); return rows;
    }
    /// <summary>
    /// Ordering by Id keeps the child lists, and so the joined version strings, in the same order
    /// on every read of unchanged data.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Children(string table, int id, SqlTransaction? tx, CancellationToken ct) => Rows(tx, $"SELECT * FROM dbo.[{table}] {Lock(tx)}WHERE SozlesmeId=@id AND SirketKodu=@company ORDER BY Id", ct, ("@id",id),("@company",company));
    /// <summary>
    /// Requires the source meeting to be visible through CrmLocalStore and to have a positive
    /// customer id. Otherwise the contract cannot be created from or used with that meeting.
    /// </summary>
    internal async Task DemandMeeting(int parent,SqlTransaction? tx,CancellationToken ct)
    {
        var meeting=await new CrmLocalStore(connection,company,timeout,access).Open("meetings",parent,tx,ct);
        if(Convert.ToInt32(meeting.GetValueOrDefault("CariId"))<=0)throw new CardRuleException("Önce Cari Hesap Kartı Oluşturulmalı Aktarılmalı!");
    }
    /// <summary>
    /// Builds the data for the contract card without a transaction. For a new card it fills
    /// defaults and the next number preview. When opened from a meeting with id 0, the customer is
    /// prefilled from the meeting.
    /// </summary>
    internal async Task<object> Card(int id, string origin, int parent, CancellationToken ct)
    {
        SalesContractEditing.Context(origin,parent,id);
        var header = id > 0 ? await Open(id, null, ct) : new();
        // The meeting is checked first. For a new card the meeting's CariId is then copied into
        // the header so the customer fields below are filled from it.
        if(origin=="meeting"){await DemandMeeting(parent,null,ct);if(id==0)header["CariId"]=(await new CrmLocalStore(connection,company,timeout,access).Open("meetings",parent,null,ct))["CariId"];}
        var plans = id > 0 ? await Children(PlanTable, id, null, ct) : [];
        var others = id > 0 ? await Children(OtherTable, id, null, ct) : [];
        var lines = id > 0 ? await Lines(id, null, ct) : [];
        // Advances (down payments) are only loaded for an existing contract.
        var advances = id > 0 ? await Advances(id, ct) : [];
        var customer = Convert.ToInt32(header.GetValueOrDefault("CariId")) > 0 ? await Customer(Convert.ToInt32(header["CariId"]), null, ct) : null;
        var values = CardRecordValues.Text(header);
        if (id == 0)
        {
            // A new card defaults to the current time, today's date as the installment start, one
            // installment and zero totals. The number preview is read without locks, so Save
            // checks it again before consuming it.
            values["Tarih"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture); values["TaksitBaslangici"] = DateTime.Today.ToString("yyyy-MM-dd"); values["TaksitSayisi"] = "1"; values["VadeliTutarToplami"] = values["PesinatTutarToplami"] = "0"; var automatic = await Number(null,ct,false); values["No"] = automatic?.Preview ?? string.Empty;
        }
        if (customer != null) foreach (var (target, source) in (IEnumerable<(string target,string source)>)[("CariAdi","Adi"),("Tel","Tel1"),("Email","Email"),("IkemetgahAdres","Adres")])
            values[target] = Convert.ToString(customer.GetValueOrDefault(source)) ?? string.Empty;
        return new
        {
            id,
            Header = values,
            VersionInput = Version(id == 0 ? new() : header, plans, others, lines),
            Plans = plans.Select(ChildCard),
            Others = others.Select(ChildCard),
            Lines = lines.Select(row =>
            {
                // Each line row carries its own _version, which the client sends back as
                // ChildVersion for line actions.
                var value = CardRecordValues.GridRow(row, "Id");
                value["_version"] = CardRecordValues.Version(row);
                return value;
            }),
            Advances = advances.Select(row => (Dictionary<string,object?>)CardRecordValues.GridRow(row, "Id")),
            customer=customer?.GetValueOrDefault("Kodu"),
            fileLimit=limitNumber?16:(int?)null
        };
    }
    /// <summary>
    /// Wraps a child row for the client together with its version, which later returns as
    /// ChildVersion or Version.
    /// </summary>
    private static object ChildCard(Dictionary<string, object?> row) => new { row = CardRecordValues.GridRow(row, "Id"), version = CardRecordValues.Version(row) };
    /// <summary>
    /// Copies the header so the caller's dictionary is left unchanged. The three child lists are
    /// added as "|"-joined row versions and one version is taken over the combined dictionary. Any
    /// change to the header or to any child row changes the result.
    /// </summary>
    private static string Version(Dictionary<string, object?> header, List<Dictionary<string, object?>> plans, List<Dictionary<string, object?>> others, List<Dictionary<string, object?>> lines)
    { var copy = new Dictionary<string, object?>(header); copy["_plans"] = string.Join("|", plans.Select(CardRecordValues.Version)); copy["_others"] = string.Join("|", others.Select(CardRecordValues.Version)); copy["_lines"] = string.Join("|", lines.Select(CardRecordValues.Version)); return CardRecordValues.Version(copy); }
    /// <summary>
    /// Loads item lines with their material code and name, and the currency code. Lines are
    /// filtered by contract id only. The material join is limited to this company. Lock hints
    /// follow the detail table alias, so they apply to d only.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Lines(int id, SqlTransaction? tx, CancellationToken ct) => Rows(tx, $"SELECT d.*,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,v.[MerkezBankasıKodu] DovizTuruYazi FROM dbo.SatisSozlesmeDetaylari d {Lock(tx)}LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Dovizturleri v ON v.DovizTuru=d.DovizTuru WHERE d.SozlesmeId=@id ORDER BY d.Id", ct, ("@company",company),("@id",id));
    /// <summary>
    /// Lists the contract's down payments from cash vouchers (type 1) and bank movements, each
    /// flagged with SozlesmePesinatOdemesi=1. Rows outside the caller's scope are dropped, and the
    /// scope columns are removed before returning.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> Advances(int id,CancellationToken ct)
    {
        var rows=await Rows(null,"SELECT f.ID id,f.Tarih,N'Nakit Tahsilat' FisTuru,CONCAT(f.No,N' ',f.Aciklama) Aciklama,f.Borc Tutar,k.YetkiKodu ScopeAuthority,f.BolumKodu ScopeDepartment FROM dbo.KasaFisleri f JOIN dbo.KasaKartlari k ON k.ID=f.KasaId AND k.SirketKodu=f.SirketKodu WHERE f.SozlesmeId=@id AND f.SirketKodu=@company AND f.SozlesmePesinatOdemesi=1 AND f.Turu=1 UNION ALL SELECT f.ID,f.Tarih,N'Banka Gelen',CONCAT(f.No,N' ',f.Aciklama),f.Borc,k.YetkiKodu,f.BolumKodu FROM dbo.BankaHareketleri f JOIN dbo.BankaHesaplari k ON k.ID=f.BankaId AND k.SirketKodu=f.SirketKodu WHERE f.SozlesmeId=@id AND f.SirketKodu=@company AND f.SozlesmePesinatOdemesi=1",ct,("@id",id),("@company",company));
        // An unrestricted caller sees every row. Otherwise the card's authority code must be empty
        // or among access.Codes, and the row's department must be among access.Departments. For
        // example, authority "" in department "A" is shown only when "A" is among the caller's
        // departments.
        rows=rows.Where(row=>access.Unrestricted || ((string.IsNullOrEmpty(Convert.ToString(row["ScopeAuthority"])) || access.Codes.Contains(Convert.ToString(row["ScopeAuthority"])))&&access.Departments.Contains(Convert.ToString(row["ScopeDepartment"])??string.Empty))).ToList();
        foreach(var row in rows){row.Remove("ScopeAuthority");row.Remove("ScopeDepartment");}return rows;
    }
    /// <summary>
    /// Returns the first "standard" numbering option for scope (company, user, department, 26, 1),
    /// or null. With locked=true the read takes locks inside tx.
    /// </summary>
    internal async Task<ErpNumberOption?> Number(SqlTransaction? tx,CancellationToken ct,bool locked=false){var options=await ErpNumbering.Read(connection,tx,new(company,userId,department,26,1),ct,locked);return options.FirstOrDefault(n=>n.Mode=="standard");}
    /// <summary>
    /// Checks that the client's child list matches the rows loaded under lock. Positive ids must be
    /// distinct and form exactly the same set as the existing ids. Id 0 marks a new row. Each
    /// positive id's row is passed to CrmLocalStore.Check with the client's version.
    /// </summary>
    private static void CheckChildren<T>(List<Dictionary<string, object?>> existing, IReadOnlyList<T> input, Func<T,int> id, Func<T,string> version)
    {
        var ids = input.Select(id).Where(key=>key>0).ToArray();
        // With existing ids {4,7}, the input ids [7,0,4] pass. The input [4] (a row dropped) and
        // [4,4,7] (a duplicate) both fail with code 409.
        if (ids.Length != ids.Distinct().Count() || !existing.Select(row => Convert.ToInt32(row["Id"])).Order().SequenceEqual(ids.Order())) throw new CardRuleException("Sözleşme satırları değişti. Kartı yeniden açın.", 409);
        // Negative ids are ignored by the set test above and are rejected here instead.
        foreach (var item in input) { if (id(item)<0) throw new ArgumentException("Sözleşme satır kimliği geçersiz."); if (id(item)>0) CrmLocalStore.Check(existing.Single(row=>Convert.ToInt32(row["Id"])==id(item)),version(item));}
    }
    /// <summary>
    /// Reads the table schema on every call and validates values against it, with id 0 treated as a
    /// new row. CariHareketleri and KasaFisleri use "ID" as key column, other tables "Id". Callers
    /// use the returned int as the row's id.
    /// </summary>
    private async Task<int> Write(string table, int id, Dictionary<string, object?> values, SqlTransaction? tx, CancellationToken ct)
    { SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, table, timeout, ct), values, id==0); return await SqlRecordWriter.Write(connection, tx, table, table is "CariHareketleri" or "KasaFisleri" ? "ID" : "Id", id, values, timeout, ct); }
    /// <summary>
    /// Creates or updates a contract header and saves its plan and other rows in one transaction.
    /// Order: meeting check, version and child-set checks, customer and optional quote checks,
    /// totals and header values, number limit and uniqueness, numbering and audit fields. The
    /// header is written first so that new child rows receive its id.
    /// </summary>
    internal async Task<int> Save(SalesContractSave input, CancellationToken ct)
    {
        SalesContractEditing.Context(input.Origin,input.Parent,input.Id);
        if (input.Values is null || input.Plans is null || input.Others is null || input.Plans.Any(row => row is null) || input.Others.Any(row => row is null)) throw new ArgumentException("Sözleşme isteği eksik.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The meeting is checked here, so State below is called with its default origin and does
        // not check it again.
        if(input.Origin=="meeting")await DemandMeeting(input.Parent,tx,ct);
        var source = await State(input.Id, input.Version, tx, ct); var old = source.Header; var plans = source.Plans; var others = source.Others; var lines = source.Lines;
        CheckChildren(plans, input.Plans, p => p.Id, p => p.Version);
        CheckChildren(others, input.Others, p => p.Id, p => p.Version);
        // CariId must parse as a positive integer. The customer must then pass Customer, and its
        // row supplies the contact fields below.
        if (!int.TryParse(input.Values.GetValueOrDefault("CariId"),out var customerId)||customerId<=0)throw new CardRuleException("Müşteri Hesap Kodu Boş Olamaz");var customer=await Customer(customerId,tx,ct);BrivoVel.Application.SalesContractQuote? quote=null;
        // A linked quote must belong to this company and customer and is locked. When it differs
        // from the quote already on the contract, it must also have Turu 2 and Durumu 0. The quote
        // already linked is accepted in any state. Its totals and currency code feed
        // SalesContractRules.Totals.
        if(int.TryParse(input.Values.GetValueOrDefault("TeklifId"),out var quoteId)&&quoteId>0){var quotes=await Rows(tx,"SELECT q.*,v.[MerkezBankasıKodu] Currency FROM dbo.Teklifler q WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.Dovizturleri v ON v.DovizTuru=q.DovizTuru WHERE q.TeklifId=@id AND q.SirketKodu=@company AND q.CariId=@customer",ct,("@id",quoteId),("@company",company),("@customer",customerId));var row=quotes.SingleOrDefault()??throw new ErpAccessDeniedException();if(Convert.ToInt32(old.GetValueOrDefault("TeklifId"))!=quoteId&&(Convert.ToInt32(row["Turu"])!=2||Convert.ToInt32(row["Durumu"])!=0))throw new CardRuleException("Aktif bir verilen teklif seçin.");quote=new(Convert.ToDecimal(row.GetValueOrDefault("GenelToplam")??0),Convert.ToDecimal(row.GetValueOrDefault("DovizGenelToplam")??0),Convert.ToString(row.GetValueOrDefault("Currency")));}
        // Line amounts come from the stored lines, since lines are edited through AddLine and
        // EditLine. Plan and other amounts come from the client's lists.
        var totals = SalesContractRules.Totals(lines.Select(row => (decimal?)row.GetValueOrDefault("Tutar")), input.Plans, input.Others.Select(p=>(decimal?)p.Amount), [], quote);
        var values = SalesContractEditing.Header(input, totals, old); values["SirketKodu"] = company;
        // The length limit only applies when the contract is new or its number changes. For
        // example, with limitNumber on, a new 17-character number is refused, while an existing
        // contract that already has that number can still be saved unchanged.
        if (limitNumber && Convert.ToString(values["No"])!.Length>16 && (input.Id==0||!Equals(old.GetValueOrDefault("No"),values["No"]))) throw new CardRuleException("Sözleşme numarası şirket ayarına göre en fazla 16 karakter olabilir.");
        // Contact fields are always overwritten from the customer record, whatever the client
        // sent. A null value is written as empty text.
        foreach (var field in (IEnumerable<(string Field, string Source)>)[("CariAdi","Adi"),("Tel","Tel1"),("Email","Email"),("IkemetgahAdres","Adres")]) values[field.Field] = customer.GetValueOrDefault(field.Source) ?? string.Empty;
        // The number must be unique within the company, excluding the contract itself. The locks
        // keep a concurrent save from claiming the same number before commit.
        var duplicate = await Rows(tx, "SELECT Id FROM dbo.SatisSozlesmeleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Id<>@id", ct, ("@company",company),("@no",values["No"]),("@id",input.Id)); if(duplicate.Count>0) throw new CardRuleException("Fiş Numarası Zaten Başka Bir Kartta Kullanılmış. Lütfen Fiş No Değiştirerek Tekrar Deneyiniz!");
        if (input.Id == 0)
        {
            // A new contract starts in status 0 ("Yeni Bekliyor").
            values["Durumu"] = 0; values["DurumYazi"] = "Yeni Bekliyor"; var option = await Number(tx,ct,true);
            // The standard number is consumed only when the saved number equals its preview. A
            // number typed by hand leaves the sequence untouched.
            if(option is not null&&option.Preview==Convert.ToString(values["No"])) await ErpNumbering.Consume(connection,tx,new(company,userId,department,26,1),"standard",option.Id,option.Preview,ct,false);
        }
        // Audit fields are only set when the header table has a column of that exact name. The
        // names are used as they stand.
        var schema = await SqlRecordSchema.Read(connection, tx, HeaderTable, timeout, ct);
        foreach (var (field, value) in (input.Id == 0 ? (IEnumerable<(string field,object? value)>)[("KayıtEden",userName+" · Web App"),("KayıtTarihi",DateTime.Now)] : (IEnumerable<(string field,object? value)>)[("Duzenleyen",userName+" · Web App"),("DıuzenlemeTarihi",DateTime.Now)]))
            if (schema.Any(column => Equals(column["name"], field))) values[field] = value;
        // For id 0 this inserts and returns the new id, which the child rows and log entry below
        // use.
        var id = await Write(HeaderTable, input.Id, values, tx, ct);
        await SavePlans(id, input.Plans, tx, ct); await SaveOthers(id, input.Others, tx, ct);
        await Log(tx, id, input.Id == 0 ? "Satış Sözleşmesi Eklendi" : "Satış Sözleşmesi Güncellendi", input.Id == 0, ct);
        await tx.CommitAsync(ct); return id;
    }
    /// <summary>
    /// Writes the client's plan rows in list order. A due date before year 1753 is refused. New
    /// rows take their installment number from their position and start unpaid. Existing rows only
    /// get amount, type, due date, currency and description updated, so their number and payment
    /// fields stay as they are.
    /// </summary>
    private async Task SavePlans(int id, IReadOnlyList<SalesContractPlanValue> plans, SqlTransaction tx, CancellationToken ct)
    {
        for (var i = 0; i < plans.Count; i++)
        {
            var plan = plans[i]; if(plan.DueDate.Year<1753)throw new CardRuleException("Ödeme planı vadesi geçersiz.");
            var values = new Dictionary<string, object?> { ["TaksitTutari"] = plan.Amount, ["TaksitTipi"] = plan.Type, ["Vade"] = plan.DueDate, ["DovizTuru"] = plan.Currency, ["Aciklama"] = plan.Description ?? string.Empty };
            // For [existing 4, new, new], the two new rows get TaksitNo 2 and 3.
            if (plan.Id == 0) { values["SozlesmeId"]=id; values["SirketKodu"]=company; values["BolumKodu"]=department; values["TaksitNo"]=i+1; values["OdenenTutar"]=0m; values["OdemeBankaHareketId"]=0; }
            await Write(PlanTable, plan.Id, values, tx, ct);
        }
    }
    /// <summary>
    /// Writes other receivable rows. New rows get the contract, company, department, the current
    /// time and zero receivable voucher links. Existing rows only get amount and description
    /// updated.
    /// </summary>
    private async Task SaveOthers(int id, IReadOnlyList<SalesContractOtherValue> others, SqlTransaction tx, CancellationToken ct)
    {
        foreach (var other in others)
        {
            var values = new Dictionary<string, object?> { ["Tutar"] = other.Amount, ["Aciklama"] = other.Description ?? string.Empty };
            if (other.Id == 0) { values["SozlesmeId"]=id; values["SirketKodu"]=company; values["BolumKodu"]=department; values["Tarih"]=DateTime.Now; values["CariAlacakFisId"]=0;values["CariAlacakHareketId"]=0; } await Write(OtherTable, other.Id, values, tx, ct);
        }
    }
    /// <summary>
    /// Writes a business-log entry under module 26, entry 1, the same scope used for contract
    /// numbering, inside the caller's transaction.
    /// </summary>
    private Task Log(SqlTransaction tx, int id, string title, bool added, CancellationToken ct, bool deleted=false,string? details=null) => ErpBusinessLog.Write(connection, tx, timeout, company, userId, userName, 26, 1, id, title, added, ct, deleted, null, details);
    /// <summary>
    /// Checks that one item line of an approved contract can be invoiced and gathers what invoicing
    /// needs. It loads the header, the line, the full material row, and the contract's customer
    /// ledger row chosen by SalesContractInvoiceLedger. With no usable ledger row it fails with
    /// code 409.
    /// </summary>
    private async Task<InvoiceSource> InvoiceSourceState(SalesContractCommand input, SqlTransaction tx, CancellationToken ct)
    {
        if (input.Id <= 0 || input.Child <= 0) throw new ArgumentException("Faturalanacak sözleşme kalemini seçin.");
        var source = await State(input.Id, input.Version, tx, ct, input.Origin, input.Parent);
        if (Convert.ToInt32(source.Header.GetValueOrDefault("Durumu")) != 1) throw new CardRuleException("Önce Sözleşme Onaylanmalı !");
        var line = source.Lines.SingleOrDefault(row => Convert.ToInt32(row["Id"]) == input.Child) ?? throw new ErpAccessDeniedException();
        CrmLocalStore.Check(line, input.ChildVersion ?? string.Empty);
        // A line flagged invoiced is only blocked while its FaturaId points to a document of this
        // company with Durumu 0. A flagged line whose invoice no longer meets that condition can
        // be invoiced again.
        if (line.GetValueOrDefault("Faturalandi") is true && (await Rows(tx,"SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@invoice AND SirketKodu=@company AND Durumu=0",ct,("@invoice",line.GetValueOrDefault("FaturaId")??0),("@company",company))).Count > 0) throw new CardRuleException("İşlem zaten faturalanmış. Önce ilgili faturayı kontrol edin.");
        var materialId = Convert.ToInt32(line.GetValueOrDefault("MalzemeId"));
        // existing=true skips the active and type filters, so a material that is already on the
        // line can still be invoiced. The company and material scope checks still apply.
        await LineMaterial(materialId, tx, ct, true);
        var materialRows = await Rows(tx,"SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",materialId),("@company",company));
        var material=materialRows.Single();
        // The ledger candidates are read for this contract and its customer, then narrowed with
        // the caller's access.
        var ledger = SalesContractInvoiceLedger.Select(await SalesContractInvoiceLedger.Read(connection,tx,company,input.Id,Convert.ToInt32(source.Header.GetValueOrDefault("CariId")),timeout,ct),access)??throw new CardRuleException("Sözleşmenin pozitif 261 borç hareketi bulunamadı. Kaynak faturalama hesabı uygulanamadı; fatura oluşturulmadı.",409);
        return new(source.Header,line,material,ledger);
    }
    /// <summary>
    /// Runs the same checks as Invoice and returns the gathered data for the invoice form. Nothing
    /// is written.
    /// </summary>
    internal async Task<InvoiceSource> PrepareInvoice(SalesContractCommand input, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var source = await InvoiceSourceState(input, tx, ct); await tx.CommitAsync(ct); return source;
    }
    /// <summary>
    /// Creates an invoice for one item line in the contract's transaction. The createInvoice
    /// callback receives the transaction, header and line, and returns the new document id. The
    /// document is then read back and must match, the ledger row is reduced by the invoiced total,
    /// and the line is flagged invoiced. Any exception leaves the transaction uncommitted, which
    /// discards the callback's work too.
    /// </summary>
    internal async Task<object> Invoice(SalesContractCommand input, Func<SqlTransaction, Dictionary<string, object?>, Dictionary<string, object?>, CancellationToken, Task<int>> createInvoice, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var source = await InvoiceSourceState(input, tx, ct);
        var line = source.Line;
        var ledger = source.Ledger;
        var invoiceId = await createInvoice(tx, source.Header, line, ct);
        // The new document must be of type 8 and carry this customer, contract and line. Otherwise
        // the call is denied and nothing is committed.
        var rows = await Rows(tx, "SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company AND Turu=8 AND CariId=@customer AND SozlesmeId=@contract AND SozlesmeDetayId=@line", ct,
            ("@id",invoiceId),("@company",company),("@customer",source.Header.GetValueOrDefault("CariId")),("@contract",input.Id),("@line",input.Child));
        var invoice=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
        // SalesContractInvoiceRules.Reduce gets the ledger row's debit and foreign amount together
        // with the invoice's totals. A value that is not stored as a decimal is read as null. An
        // invoice with a null GenelToplam stops the call with code 409.
        var converted=SalesContractInvoiceRules.Reduce(Convert.ToDecimal(ledger["Borc"]),ledger.GetValueOrDefault("DovizTutar") as decimal?,Convert.ToDecimal(invoice.GetValueOrDefault("GenelToplam")??throw new CardRuleException("Ortak fatura kaydının son toplamı okunamadı; sözleşme işlemi geri alındı.",409)),invoice.GetValueOrDefault("DovizGenelToplam") as decimal?);
        // Rewrites the ledger row's debit, amount and foreign amount with the reduced values. Its
        // key column is "ID".
        await Write("CariHareketleri",Convert.ToInt32(ledger["ID"]),new(){["Borc"]=converted.Debit,["Tutar"]=converted.Amount,["DovizTutar"]=converted.ForeignAmount},tx,ct);
        // The line keeps the document id in FaturaId. InvoiceSourceState and GuardLineInvoice use
        // it later.
        await Write(LineTable, input.Child, new Dictionary<string, object?> { ["Faturalandi"] = true, ["FaturaId"] = invoiceId }, tx, ct);
        await Log(tx, input.Id, "Sözleşme Kalemi Faturalandı", false, ct,false,ErpBusinessLog.Fields(("Fiş No",source.Header.GetValueOrDefault("No")),("Fatura No",invoice.GetValueOrDefault("No")),("Fatura Tarihi",invoice.GetValueOrDefault("Tarih")),("Kalem ID",input.Child)));
        await tx.CommitAsync(ct); return new { ok = true, id = invoiceId };
    }
    /// <summary>
    /// Loads a material of this company within the caller's material scope. With existing false it
    /// must also be active, have a positive TasinmazTipi and a Turu below 5, the same filters the
    /// "materials" choice list uses. No match gives access denied.
    /// </summary>
    private async Task<Dictionary<string,object?>> LineMaterial(int material, SqlTransaction tx, CancellationToken ct, bool existing=false)
    {
        await using var query = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        query.CommandText = "SELECT m.MalzemeId,m.Adi FROM dbo.Malzemeler m WITH(UPDLOCK,HOLDLOCK) WHERE m.MalzemeId=@id AND m.SirketKodu=@company AND " + SqlAccessScope.Material(query, access, "m") + (existing ? "" : " AND m.Aktif=1 AND m.TasinmazTipi>0 AND m.Turu<5");
        query.Parameters.AddWithValue("@id", material); query.Parameters.AddWithValue("@company", company);
        var rows = await SqlRowReader.Read(query, ct);
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Collects warnings the user must confirm before a line is written. Reservation and sale
    /// conflicts are only checked when sector is 5. A zero or negative amount asks whether the line
    /// is free of charge. Each warning is suppressed when its matching confirm flag is true.
    /// exclude leaves the edited line itself out of the conflict checks.
    /// </summary>
    private async Task<List<object>> LineWarnings(int material, int sector, decimal amount, bool reserved, bool sold, bool free, Dictionary<string, object?> card, SqlTransaction tx, CancellationToken ct, int exclude=0)
    {
        var warnings = new List<object>();
        if (sector == 5)
        {
            // Another line with the same material and RezerveEdilsin set counts as a reservation
            // conflict, whichever contract it is on.
            var reserveRows=await Rows(tx,"SELECT TOP(1) 1 used FROM dbo.SatisSozlesmeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@material AND RezerveEdilsin=1 AND Id<>@exclude",ct,("@material",material),("@exclude",exclude));
            if (reserveRows.Count > 0 && !reserved) warnings.Add(new { message = "reserved", warning = card["Adi"]?.ToString() + " İsimli Stok Başka Bir Sözleşmede Rezerver Edilmiş?" });
            // Another line with the same material on a contract with status 1 counts as already
            // sold.
            var soldRows=await Rows(tx,"SELECT TOP(1) 1 used FROM dbo.SatisSozlesmeDetaylari d WITH(UPDLOCK,HOLDLOCK) JOIN dbo.SatisSozlesmeleri s WITH(UPDLOCK,HOLDLOCK) ON s.Id=d.SozlesmeId WHERE d.MalzemeId=@material AND s.Durumu=1 AND d.Id<>@exclude",ct,("@material",material),("@exclude",exclude));
            if (soldRows.Count > 0 && !sold) warnings.Add(new { message = "sold", warning = card["Adi"]?.ToString() + " İsimli Stok Başka Bir Sözleşmede Satışı Yapılmış Sözleşme İmzalı?" });
        }
        if (amount <= 0 && !free) warnings.Add(new { message = "free", warning = "Dövizli Tutar Sıfır Bedelsiz Geçilsin mi?" });
        return warnings;
    }
    /// <summary>
    /// Adds an item line to an unapproved contract that has no linked quote. Unconfirmed warnings
    /// roll back and return the confirmation list. The client can then resend the call with the
    /// confirm flags set. After the insert, the header total is recalculated from all lines.
    /// </summary>
    internal async Task<object> AddLine(SalesContractLineAdd input, int sector, CancellationToken ct)
    {
        if (input.Id<=0)throw new CardRuleException("Önce sözleşme kaydı oluşturulmalıdır.");
        if(input.Material<=0)throw new CardRuleException("Mal Hizmet Seçilmemiş");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var source = await State(input.Id, input.Version, tx, ct, input.Origin, input.Parent);
        // Lines of an approved contract (status 1) are locked. Removing the approval first allows
        // editing.
        if(Convert.ToInt32(source.Header.GetValueOrDefault("Durumu"))==1)throw new CardRuleException("Kalemi düzenlemek için önce sözleşme onayını geri alın.");
        // A contract with a linked quote gets its items from the quote, so the material tab is
        // closed for it.
        if(Convert.ToInt32(source.Header.GetValueOrDefault("TeklifId"))>0)throw new CardRuleException("Bağlantılı teklif kullanan sözleşmede malzeme sekmesi kapalıdır. Önce teklif bağlantısını açıkça kaldırıp kaydedin.");
        var material = await LineMaterial(input.Material, tx, ct);
        var warnings = await LineWarnings(input.Material, sector, input.Amount, input.ConfirmReserved, input.ConfirmSold, input.ConfirmFree, material, tx, ct);
        // Nothing has been written yet. Rolling back releases the locks taken by the checks before
        // the warnings return.
        if (warnings.Count > 0) { await tx.RollbackAsync(ct); return new { ok = false, confirmations = warnings }; }
        // A new line always has quantity 1, so unit price and line amount are both the entered
        // foreign amount. The local Tutar comes from SalesContractRules.LineAmount with the rate.
        Dictionary<string, object?> values = new() { ["SozlesmeId"]=input.Id, ["Miktar"]=1m, ["RezerveEdilsin"]=input.Reserve, ["MalzemeId"]=input.Material, ["DovizliTutar"]=input.Amount, ["DovizliFiyat"]=input.Amount, ["DovizTuru"]=input.Currency, ["DovizKuru"]=input.Rate, ["Tutar"]=SalesContractRules.LineAmount(input.Amount,input.Rate), ["FaturaId"]=0, ["Faturalandi"]=false };
        var id = await Write(LineTable, 0, values, tx, ct);
        // The header total is the sum of every line's Tutar, including the new one, with null
        // counted as 0.
        var all=await Lines(input.Id,tx,ct);var total=all.Sum(row=>Convert.ToDecimal(row.GetValueOrDefault("Tutar")??0m));
        await Write(HeaderTable,input.Id,new(){["ToplamSozlesmeTutari"]=total,["Duzenleyen"]=userName+" · Web App",["DıuzenlemeTarihi"]=DateTime.Now},tx,ct);
        await Log(tx, input.Id, "Satış Sözleşmesi Kalemi Eklendi", true, ct,false,ErpBusinessLog.Fields(("Kalem ID",id),("Malzeme",material["Adi"]),("Sözleşme ID",input.Id)));
        await tx.CommitAsync(ct); return new { ok = true, id };
    }
    /// <summary>
    /// Edits an item line under the same status and quote rules as AddLine. An invoice with Durumu
    /// 0 blocks the edit. The amounts come from quantity, unit price and rate, and the header total
    /// is recalculated afterwards.
    /// </summary>
    internal async Task<object> EditLine(SalesContractLineEdit input, int sector, CancellationToken ct)
    {
        if (input.Id<=0||input.Child<=0||input.Material<=0)throw new ArgumentException("Düzenlenecek sözleşme kalemi geçersiz.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var source=await State(input.Id,input.Version,tx,ct,input.Origin,input.Parent);
        if(Convert.ToInt32(source.Header.GetValueOrDefault("Durumu"))==1)throw new CardRuleException("Kalemi düzenlemek için önce sözleşme onayını geri alın.");
        if(Convert.ToInt32(source.Header.GetValueOrDefault("TeklifId"))>0)throw new CardRuleException("Bağlantılı teklif kullanan sözleşmede malzeme sekmesi kapalıdır. Önce teklif bağlantısını açıkça kaldırıp kaydedin.");
        var line=source.Lines.SingleOrDefault(row=>Convert.ToInt32(row["Id"])==input.Child)??throw new ErpAccessDeniedException();
        // Keeping the same material skips the active and type filters. Switching to another
        // material requires it to pass them.
        CrmLocalStore.Check(line, input.ChildVersion); await GuardLineInvoice(line,tx,ct,false); var material = await LineMaterial(input.Material, tx, ct, Convert.ToInt32(line.GetValueOrDefault("MalzemeId"))==input.Material);
        // EditedLineAmount returns the foreign and local amounts. The free-of-charge warning tests
        // the foreign amount, and this line is excluded from the conflict checks.
        var (foreignAmount,amount)=SalesContractRules.EditedLineAmount(input.Quantity,input.UnitPrice,input.Rate);var warnings=await LineWarnings(input.Material,sector,foreignAmount,input.ConfirmReserved,input.ConfirmSold,input.ConfirmFree,material,tx,ct,input.Child);if(warnings.Count>0){await tx.RollbackAsync(ct);return new{ok=false,confirmations=warnings};}
        await Write(LineTable,input.Child,new(){["MalzemeId"]=input.Material,["Miktar"]=input.Quantity,["DovizliFiyat"]=input.UnitPrice,["DovizliTutar"]=foreignAmount,["DovizTuru"]=input.Currency,["DovizKuru"]=input.Rate,["Tutar"]=amount,["RezerveEdilsin"]=input.Reserve},tx,ct);
        var all=await Lines(input.Id,tx,ct);var total=all.Sum(row=>Convert.ToDecimal(row.GetValueOrDefault("Tutar")??0m));
        await Write(HeaderTable,input.Id,new(){["ToplamSozlesmeTutari"]=total,["Duzenleyen"]=userName+" · Web App",["DıuzenlemeTarihi"]=DateTime.Now},tx,ct);
        await Log(tx,input.Id,"Satış Sözleşmesi Kalemi Düzenlendi",false,ct,false,ErpBusinessLog.Fields(("Kalem ID",input.Child),("Malzeme",material["Adi"]),("Miktar",input.Quantity),("Tutar (TL)",amount)));
        await tx.CommitAsync(ct);return new{ok=true,id=input.Child};
    }
    /// <summary>
    /// Asks CashAccountScope.Allows whether the caller may use a cash card, using the card's
    /// YetkiKodu and the caller's codes.
    /// </summary>
    private bool CanCash(Dictionary<string, object?> row) => CashAccountScope.Allows(access.Unrestricted, access.Codes, row.GetValueOrDefault("YetkiKodu"));
    /// <summary>
    /// Loads a cash card of this company under lock. An absent card and a card the caller may not
    /// use both give access denied.
    /// </summary>
    private async Task<Dictionary<string,object?>> CashAccount(int id,SqlTransaction tx,CancellationToken ct)
    {
        var rows=await Rows(tx,"SELECT * FROM dbo.KasaKartlari WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",id),("@company",company));var row=rows.SingleOrDefault();if(row is null||!CanCash(row))throw new ErpAccessDeniedException();return row;
    }
    /// <summary>
    /// Returns the currency list and the two plan types the card offers. "Taksit" is also the type
    /// Generate writes.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct) {
        var currencies = await Rows(null,"SELECT DovizTuru id,[MerkezBankasıKodu] code FROM dbo.Dovizturleri ORDER BY DovizTuru",ct);
        return new { currencies, installmentTypes = new[] { "Taksit", "Ara Ödeme" } }; }
    /// <summary>
    /// Serves the card's lookup lists by kind. The search text is limited to 100 characters. An
    /// unknown kind is an argument error.
    /// </summary>
    internal async Task<object> Choices(string kind, string search, int customer, CancellationToken ct) {
        if (search.Length > 100) throw new ArgumentException("Seçim araması en fazla 100 karakter olabilir.");
        if (kind == "financial-customers") { var rows = await CustomerLookupReader.Read(connection,company,access,search,timeout,ct,false,true,false); return new { rows }; }
        if (kind == "customers") { var rows = await CustomerLookupReader.ReadCards(connection, company, access, search, timeout, ct, false); return new { rows }; }
        // An empty search matches every card. Cards the caller may not use are removed after the
        // query, and the result exposes only id, code and name.
        if (kind == "cash") { var rows = await Rows(null,"SELECT ID id,KasaKodu code,Adi name,YetkiKodu,BolumKodu FROM dbo.KasaKartlari WHERE SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,KasaKodu)>0 OR CHARINDEX(@search,Adi)>0) ORDER BY KasaKodu,ID",ct,("@company",company),("@search",search)); return new { rows = rows.Where(CanCash).Select(row => new { id = row["id"], code = row["code"], name = row["name"] }) }; }
        // Without a customer the quote list is empty. Otherwise the customer must pass Customer,
        // and only quotes with Turu 2 and Durumu 0 are listed, newest first.
        if (kind == "quotes") { if (customer <= 0) return new { rows = Array.Empty<object>() }; await Customer(customer,null,ct); var rows = await Rows(null,"SELECT TeklifId id,No code,Tarih date,GenelToplam amount,Aciklama description FROM dbo.Teklifler WHERE SirketKodu=@company AND CariId=@customer AND Turu=2 AND Durumu=0 AND (@search=N'' OR CHARINDEX(@search,No)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),Aciklama))>0) ORDER BY Tarih DESC,TeklifId DESC",ct,("@company",company),("@customer",customer),("@search",search)); return new { rows }; }
        // Uses the same material filters and scope as LineMaterial for new lines. A null unit is
        // returned as empty text.
        if (kind == "materials") { await using var query = new SqlCommand{Connection=connection,CommandTimeout=timeout};var scope=SqlAccessScope.Material(query,access,"m");query.CommandText=$"SELECT m.MalzemeId id,m.Kodu code,m.Adi name,{MaterialLookupPresentation.Columns("m")} FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.TasinmazTipi>0 AND m.Turu<5 AND {scope} AND (@search=N'' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),m.Adi))>0) ORDER BY m.Kodu,m.MalzemeId";query.Parameters.AddWithValue("@company",company);query.Parameters.AddWithValue("@search",search);var rows=await SqlRowReader.Read(query,ct);foreach(var row in rows) row["unit"]??=string.Empty;return new{rows}; }
        throw new ArgumentException("Sözleşme seçim listesi geçersiz.");
    }
    internal async Task<object> CustomerInfo(int id,CancellationToken ct)
    {
        // Customer enforces company and scope before any contact field is returned.
        var row=await Customer(id,null,ct);return new{id,code=row.GetValueOrDefault("Kodu"),name=row.GetValueOrDefault("Adi"),address=row.GetValueOrDefault("Adres"),phone=row.GetValueOrDefault("Tel1"),email=row.GetValueOrDefault("Email")};
    }
    /// <summary>
    /// Returns a quote's totals and currency for the card. The quote must belong to the customer
    /// and company and have Turu 2 and Durumu 0. When a contract id is given, the quote already
    /// linked to that contract is accepted in any state, as in Save.
    /// </summary>
    internal async Task<BrivoVel.Application.SalesContractQuote> Quote(int id,int customer,CancellationToken ct,int contract=0)
    {
        await Customer(customer,null,ct);
        var existing=contract>0?Convert.ToInt32((await Open(contract,null,ct)).GetValueOrDefault("TeklifId")):0;
        var rows=await Rows(null,"SELECT q.GenelToplam,q.DovizGenelToplam,v.[MerkezBankasıKodu] Currency FROM dbo.Teklifler q LEFT JOIN dbo.Dovizturleri v ON v.DovizTuru=q.DovizTuru WHERE q.TeklifId=@id AND q.CariId=@customer AND q.SirketKodu=@company AND ((q.Turu=2 AND q.Durumu=0) OR q.TeklifId=@existing)",ct,("@id",id),("@customer",customer),("@company",company),("@existing",existing));var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
        return new(Convert.ToDecimal(row.GetValueOrDefault("GenelToplam")??0),Convert.ToDecimal(row.GetValueOrDefault("DovizGenelToplam")??0),Convert.ToString(row.GetValueOrDefault("Currency")));
    }
    /// <summary>
    /// Reverses a paid plan's cash or bank collection. It finds the linked cash vouchers and bank
    /// movements and checks that each belongs only to this plan and contract. Any inconsistency
    /// stops the call with code 409 before changes. Otherwise the plan's payment fields are reset,
    /// the links cleared, and the vouchers deleted through the callbacks inside the same
    /// transaction.
    /// </summary>
    internal async Task<object> CancelPayment(SalesContractCommand input, Func<SqlTransaction,int,int,CancellationToken,Task> deleteCash, Func<SqlTransaction,int,CancellationToken,Task> deleteBank, CancellationToken ct)
    {
        if (input.Id<=0 || input.Child<=0) throw new ArgumentException("Sözleşme ödeme planını seçin.");
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var source=await State(input.Id,input.Version,tx,ct,input.Origin,input.Parent);var plan=source.Plans.SingleOrDefault(row=>Convert.ToInt32(row["Id"])==input.Child)??throw new ErpAccessDeniedException();
        // Only a plan with a positive paid amount can be cancelled.
        CrmLocalStore.Check(plan,input.ChildVersion??string.Empty);if(Convert.ToDecimal(plan.GetValueOrDefault("OdenenTutar")??0m)<=0)throw new CardRuleException("Yalnız Ödenmiş Taksitler İptal edilir!!");
        // IntField reads null or absent values as 0, so a plan without a cash or bank link gives
        // cashId or bankAnchor 0.
        var customer=IntField(source.Header,"CariId");var cashId=IntField(plan,"OdemeKasaHareketId");var bankAnchor=IntField(plan,"OdemeBankaHareketId");
        // Finds the voucher the plan points to and any voucher tagged with the plan. CollectCash
        // does not set SozlesmeOdemePlaniId on its voucher, so the plan's OdemeKasaHareketId is
        // how that voucher is found.
        var cashRows=await Rows(tx,"SELECT * FROM dbo.KasaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@cash OR SozlesmeOdemePlaniId=@plan",ct,("@cash",cashId),("@plan",input.Child));
        var bankRows=await Rows(tx,"SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SozlesmeOdemePlaniId=@plan OR (@anchor>0 AND ID=@anchor)",ct,("@plan",input.Child),("@anchor",bankAnchor));
        // With a cash link, exactly one row must come back. Every row must be that voucher, of
        // this company and customer, type 1, not a down payment, with its plan and contract links
        // empty or matching. If cashId is 0 but a voucher is tagged with the plan, its ID cannot
        // equal 0, so the call stops.
        if((cashId>0&&cashRows.Count!=1)||cashRows.Any(row=>!(IntField(row,"ID")==cashId&&Convert.ToString(row.GetValueOrDefault("SirketKodu"))==company&&IntField(row,"CariId")==customer&&IntField(row,"Turu")==1&&row.GetValueOrDefault("SozlesmePesinatOdemesi") is not true&&BelongsTo(row,"SozlesmeOdemePlaniId",input.Child)&&BelongsTo(row,"SozlesmeId",input.Id))))throw new CardRuleException("Planın kasa fişi ilişkisi tutarsız veya erişim dışında. Ödeme iptal edilmedi.",409);
        // A bank anchor must be among the rows found. Every movement must carry this plan, belong
        // to this company, not be a down payment, and have a bank voucher id.
        if((bankAnchor>0&&!bankRows.Any(row=>IntField(row,"ID")==bankAnchor))||bankRows.Any(row=>!(IntField(row,"SozlesmeOdemePlaniId")==input.Child&&Convert.ToString(row.GetValueOrDefault("SirketKodu"))==company&&row.GetValueOrDefault("SozlesmePesinatOdemesi") is not true&&IntField(row,"BankaFisId")>0)))throw new CardRuleException("Planın banka hareketi ilişkisi tutarsız veya erişim dışında. Ödeme iptal edilmedi.",409);
        // A paid plan with neither a cash nor a bank row is refused, and nothing is changed.
        if(cashRows.Count==0&&bankRows.Count==0)throw new CardRuleException("Ödenen planın kasa/banka bağlantısı bulunamadı. Kayıtlar değiştirilmedi.",409);
        // Each bank voucher is deleted as a whole, so its header must be this company's and linked
        // to no plan or to this one. Every movement on it must be of this company and this plan,
        // with the contract link empty or this contract. A voucher that also carries another
        // plan's movements stops the call.
        var voucherIds=bankRows.Select(row=>IntField(row,"BankaFisId")).Distinct().ToArray();foreach(var voucher in voucherIds){var headerRows=await Rows(tx,"SELECT * FROM dbo.BankaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id",ct,("@id",voucher));var header=headerRows.SingleOrDefault();var movements=await Rows(tx,"SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE BankaFisId=@id",ct,("@id",voucher));if(header is not null&&Convert.ToString(header.GetValueOrDefault("SirketKodu"))==company&&BelongsTo(header,"SozlesmeOdemePlaniId",input.Child)&&!movements.Any(row=>Convert.ToString(row.GetValueOrDefault("SirketKodu"))!=company||IntField(row,"SozlesmeOdemePlaniId")!=input.Child||!BelongsTo(row,"SozlesmeId",input.Id)))continue;throw new CardRuleException("Banka fişi seçili plan dışındaki hareketler içeriyor veya ilişkisi tutarsız. Fiş silinmedi.",409);}
        // A cash voucher or bank movement that another plan also references stops the call, so
        // cancelling one plan cannot delete a payment another plan still counts.
        var otherPayment=await Rows(tx,"SELECT TOP(1) Id FROM dbo.SozlesmeOdemePlani WITH(UPDLOCK,HOLDLOCK) WHERE Id<>@plan AND ((@cash>0 AND OdemeKasaHareketId=@cash) OR (@anchor>0 AND OdemeBankaHareketId=@anchor))",ct,("@plan",input.Child),("@cash",cashId),("@anchor",bankAnchor));if(otherPayment.Count>0)throw new CardRuleException("Ödeme fişi başka bir plana da bağlı. Kayıtlar değiştirilmedi.",409);
        // The plan returns to unpaid with all payment link ids at 0.
        await Write(PlanTable,input.Child,new(){["OdenenTutar"]=0m,["OdemeKasaHareketId"]=0,["OdemeCariFisHareketId"]=0,["OdemeBankaHareketId"]=0},tx,ct);
        // Each cash voucher's plan and contract links are cleared before deleteCash receives the
        // transaction, the voucher's cash card id and the voucher id.
        foreach(var header in cashRows){await Rows(tx,"UPDATE dbo.KasaFisleri SET SozlesmeOdemePlaniId=0,SozlesmeId=0 WHERE ID=@id AND SirketKodu=@company",ct,("@id",IntField(header,"ID")),("@company",company));await deleteCash(tx,IntField(header,"KasaId"),IntField(header,"ID"),ct);}
        // The links on the bank voucher and its movements are cleared before deleteBank receives
        // the transaction and the voucher id.
        foreach(var voucher in voucherIds){await Rows(tx,"UPDATE dbo.BankaFisleri SET SozlesmeOdemePlaniId=0 WHERE ID=@id AND SirketKodu=@company; UPDATE dbo.BankaHareketleri SET SozlesmeOdemePlaniId=0,SozlesmeId=0 WHERE BankaFisId=@id AND SirketKodu=@company",ct,("@id",voucher),("@company",company));await deleteBank(tx,voucher,ct);}
        // The plan rows are read again so the returned card has the reset row and its new version.
        await Log(tx,input.Id,"Sözleşme Ödemesi İptal Edildi",false,ct);var children=await Children(PlanTable,input.Id,tx,ct);var selected=children.Single(row=>IntField(row,"Id")==input.Child);var result=new{ok=true,plan=ChildCard(selected)};await tx.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Checks that a saved cash or bank voucher is linked to the contract the way this store links
    /// it. Each customer on the voucher must pass Customer, and the set of those customer ids is
    /// returned. Cash vouchers must be down payments of the contract. Bank vouchers must follow the
    /// pairing CollectBank writes.
    /// </summary>
    internal async Task<IReadOnlySet<int>> DemandPostSaveVoucher(SalesContractContext context,string kind,int voucher,SqlTransaction tx,CancellationToken ct)
    {
        if(context.Id<=0||voucher<=0||kind is not ("cash"or"bank"))throw new ArgumentException("Sözleşme kayıt sonrası fiş bağlamı geçersiz.");
        // Open checks the contract's company and customer scope. The meeting is checked first when
        // the card came from one.
        if(context.Origin=="meeting")await DemandMeeting(context.Parent,tx,ct);
        await Open(context.Id,tx,ct);
        if(kind=="cash")
        {
            // A cash voucher must be type 1, carry this contract's id and have the down-payment
            // flag. Its customer is then checked and returned as the only member of the set.
            var cashRows=await Rows(tx,"SELECT CariId FROM dbo.KasaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@voucher AND SirketKodu=@company AND Turu=1 AND SozlesmeId=@id AND SozlesmePesinatOdemesi=1",ct,("@voucher",voucher),("@company",company),("@id",context.Id));var row=cashRows.SingleOrDefault()??throw new ErpAccessDeniedException();var customer=Convert.ToInt32(row.GetValueOrDefault("CariId"));await Customer(customer,tx,ct);return new HashSet<int>{customer};
        }
        // The bank voucher must be type 2 in this company. Its plan link decides which kind of
        // movements are expected.
        var headers=await Rows(tx,"SELECT SozlesmeOdemePlaniId FROM dbo.BankaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@voucher AND SirketKodu=@company AND Turu=2",ct,("@voucher",voucher),("@company",company));var header=headers.SingleOrDefault()??throw new ErpAccessDeniedException();
        // A positive plan link must name a plan row of this contract and company.
        var plan=Convert.ToInt32(header.GetValueOrDefault("SozlesmeOdemePlaniId"));if(plan>0&&!(await Rows(tx,"SELECT Id FROM dbo.SozlesmeOdemePlani WITH(UPDLOCK,HOLDLOCK) WHERE Id=@plan AND SozlesmeId=@id AND SirketKodu=@company",ct,("@plan",plan),("@id",context.Id),("@company",company))).Any())throw new ErpAccessDeniedException();
        var rows=await Rows(tx,"SELECT CariId,SozlesmeOdemePlaniId,SozlesmeId,SozlesmePesinatOdemesi,Turu,HareketBelgeId FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE BankaFisId=@voucher AND SirketKodu=@company ORDER BY ID",ct,("@voucher",voucher),("@company",company));
        // Every movement must be type 2 and point back to the voucher with the header's plan id.
        // With plan 0 each must be a down payment carrying this contract's id. With plan 9 each
        // must not be a down payment and must have SozlesmeId 0. An empty voucher is also refused.
        if(rows.Count==0||rows.Any(row=>!(Convert.ToInt32(row.GetValueOrDefault("Turu"))==2&&Convert.ToInt32(row.GetValueOrDefault("HareketBelgeId"))==voucher&&Convert.ToInt32(row.GetValueOrDefault("SozlesmeOdemePlaniId"))==plan&&(plan<=0?row.GetValueOrDefault("SozlesmePesinatOdemesi") is true&&Convert.ToInt32(row.GetValueOrDefault("SozlesmeId"))==context.Id:row.GetValueOrDefault("SozlesmePesinatOdemesi") is not true&&Convert.ToInt32(row.GetValueOrDefault("SozlesmeId"))==0))))throw new ErpAccessDeniedException();
        var customers=rows.Select(row=>Convert.ToInt32(row.GetValueOrDefault("CariId"))).Distinct().ToHashSet();foreach(var customer in customers)await Customer(customer,tx,ct);return customers;
    }
    /// <summary>
    /// Reads the report tables for printing the contract under one serializable transaction. It
    /// fails with access denied when a plan, other or quoted row belongs to another company, or
    /// when the linked quote is not this customer's. It also fails when a material or its project
    /// is outside the caller's scope.
    /// </summary>
    internal async Task<IReadOnlyList<BrivoVel.Application.ReportDataTable>> Print(int id, CancellationToken ct)
    {
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // Every table query gets the same parameter list. The access codes, departments and hidden
        // types are passed as JSON text.
        var header=await Open(id,tx,ct);var parameters=new(string,object?)[]{("@id",id),("@company",company),("@quote",header.GetValueOrDefault("TeklifId")??0),("@codes",JsonSerializer.Serialize(access.Codes)),("@departments",JsonSerializer.Serialize(access.Departments)),("@types",JsonSerializer.Serialize(access.HiddenTypes))};
        Task<ReportDataTable> Table(string name,string sql)=>SqlReportTableReader.Read(connection,tx,name,sql,timeout,ct,parameters);
        // A row counts as foreign only when it has a non-empty company that differs from this one.
        // A null or empty company passes.
        bool Foreign(Dictionary<string,object?> row){var owner=Convert.ToString(row.GetValueOrDefault("SirketKodu"));return !string.IsNullOrEmpty(owner)&&owner!=company;}
        var plans=await Table("OdemePlani","SELECT * FROM dbo.SozlesmeOdemePlani WHERE SozlesmeId=@id ORDER BY Id");
        var others=await Table("DigerOdemeler","SELECT * FROM dbo.SozlesmeDigerOdemeAlacaklar WHERE SozlesmeId=@id ORDER BY Id");
        foreach(var row in plans.Rows.Concat(others.Rows)) if(Foreign(row)) throw new ErpAccessDeniedException();
        var lines=await Lines(id,tx,ct);
        var quote=Convert.ToInt32(header.GetValueOrDefault("TeklifId"));
        if(quote>0&&!(await Rows(tx,"SELECT TeklifId FROM dbo.Teklifler WHERE TeklifId=@quote AND SirketKodu=@company AND CariId=@customer",ct,("@quote",quote),("@company",company),("@customer",header.GetValueOrDefault("CariId")))).Any())throw new ErpAccessDeniedException();
        // Without a linked quote, no quote rows are read and the list is empty.
        var quoted=quote>0?await Rows(tx,"SELECT MalzemeId,SirketKodu FROM dbo.TeklifDetaylari WHERE TeklifId=@quote",ct,("@quote",quote)):[];
        if(quoted.Any(Foreign))throw new ErpAccessDeniedException();
        // Builds the project scope predicate for alias "p", which the project lookup below appends
        // to its WHERE clause.
        var projectScope=await new SqlFinancialReportScope(connection,tx,access,timeout,null).Where("ProjeKodlari","p",ct,false);
        // Each distinct material from contract lines and quote rows is checked once.
        foreach(var material in lines.Concat(quoted).Select(row=>Convert.ToInt32(row.GetValueOrDefault("MalzemeId"))).Distinct())
        {
            await LineMaterial(material,tx,ct,true);
            // The project id is read from the material. LineMaterial has already confirmed that
            // the material exists in this company.
            var project=Convert.ToInt32((await Rows(tx,"SELECT ProjeId FROM dbo.Malzemeler WHERE MalzemeId=@material AND SirketKodu=@company",ct,("@material",material),("@company",company))).Single().GetValueOrDefault("ProjeId"));
            // A material with a project is allowed only when that project passes the caller's
            // project scope.
            if(project>0&&!(await Rows(tx,"SELECT p.Id FROM dbo.ProjeKodlari p WHERE p.Id=@project AND "+projectScope,ct,("@project",project),("@company",company),("@codes",JsonSerializer.Serialize(access.Codes)),("@departments",JsonSerializer.Serialize(access.Departments)))).Any())throw new ErpAccessDeniedException();
        }
        var materials=await Table("Kalemler","SELECT d.BelgeDetayId,d.DovizKuru,d.DovizliFiyat,d.DovizliTutar,d.DovizTuru,v.[MerkezBankasıKodu] DovizTuruYazi,d.FaturaId,d.Faturalandi,d.Id,d.MalzemeId,d.Miktar,d.RezerveEdilsin,d.SozlesmeId,d.Tutar,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,m.Kdv MalzemeKdvOrani,m.InsaatKat Kat,m.InsaatBlok Blok,m.InsaatNo DaireNo,p.Kodu ProjeKodu,p.Adi ProjeAdi,p.InsaatAda ProjeAda,p.InsaatParsel ProjeParsel,p.InsaatMahalle ProjeMahalle,t.BrutM2 TasinmazBrutM2,t.NetM2 TasinmazNetM2,t.Adi TasinmazTipi FROM dbo.SatisSozlesmeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Dovizturleri v ON v.DovizTuru=d.DovizTuru LEFT JOIN dbo.ProjeKodlari p ON p.Id=m.ProjeId AND p.SirketKodu=@company LEFT JOIN dbo.TasinmazTipi t ON t.Id=m.TasinmazTipi  WHERE d.SozlesmeId=@id ORDER BY d.Id");
        // The @quote>0 condition returns an empty table when no quote is linked.
        var quoteMaterials=await Table("TeklifKalemler","SELECT d.ID,d.DovizKuru,d.DovizBirimFiyat,d.DovizGenelTutar,d.DovizTuru,v.[MerkezBankasıKodu] DovizTuruYazi,d.TeklifId,d.GerceklesenAnaMiktar,d.MalzemeId,d.Miktar,d.GerceklesenMiktar,@id SozlesmeId,d.GenelTutar,d.Net,d.Kdv,d.Brm,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,m.Kdv MalzemeKdvOrani,m.InsaatKat Kat,m.InsaatBlok Blok,m.InsaatNo DaireNo,p.Kodu ProjeKodu,p.Adi ProjeAdi,p.InsaatAda ProjeAda,p.InsaatParsel ProjeParsel,p.InsaatMahalle ProjeMahalle,t.BrutM2 TasinmazBrutM2,t.NetM2 TasinmazNetM2,t.Adi TasinmazTipi FROM dbo.TeklifDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Dovizturleri v ON v.DovizTuru=d.DovizTuru LEFT JOIN dbo.ProjeKodlari p ON p.Id=m.ProjeId AND p.SirketKodu=@company LEFT JOIN dbo.TasinmazTipi t ON t.Id=m.TasinmazTipi  WHERE @quote>0 AND d.TeklifId=@quote ORDER BY d.ID");
        var main=await Table("SozlesmeAnaKaydi","SELECT * FROM dbo.SatisSozlesmeleri WHERE Id=@id AND SirketKodu=@company");
        await tx.CommitAsync(ct);
        // The tables are returned in a fixed order: others, header, plans, contract items, quote
        // items.
        return [others,main,plans,materials,quoteMaterials];
    }
    /// <summary>
    /// Changes the contract status. "approve" posts one 261 ledger row for the contract total and
    /// one 262 row per other receivable. "unapprove" and "waiting" both require no payments and no
    /// invoices, then delete those ledger rows. The command sets Durumu to 1, 2 or 0.
    /// </summary>
    internal async Task SetStatus(SalesContractCommand input, CancellationToken ct)
    {
        if (input.Id <= 0 || input.Command is not ("approve" or "unapprove" or "waiting")) throw new ArgumentException("Sözleşme durum işlemi geçersiz.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var source = await State(input.Id, input.Version, tx, ct, input.Origin, input.Parent); var header = source.Header; var plans = source.Plans; var others = source.Others; var lines = source.Lines;
        // Approving an already approved contract commits and returns without posting, logging or
        // rewriting the status.
        if (input.Command == "approve") { if (Convert.ToInt32(header.GetValueOrDefault("Durumu")) == 1) { await tx.CommitAsync(ct); return; }
            // Existing 261 or 262 rows for the contract stop a new approval with code 409, so the
            // postings cannot be doubled.
            var duplicates=await Rows(tx,"SELECT ID FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SozlesmeId=@id AND SirketKodu=@company AND Turu IN(261,262)",ct,("@id",input.Id),("@company",company));if(duplicates.Count>0)throw new CardRuleException("Bu sözleşmenin 261/262 cari hareketleri zaten var. Mükerrer kayıt oluşturulmadı. Önce sözleşmeyi geri alıp kayıtlarını kontrol edin.",409);
            // The contract total is posted with the contract id as document id. Each other
            // receivable is posted with its own row id.
            await PostContract(header, input.Id, 261, Convert.ToDecimal(header.GetValueOrDefault("ToplamSozlesmeTutari") ?? 0m), tx, ct);
            foreach (var other in others) await PostContract(header, Convert.ToInt32(other["Id"]), 262, Convert.ToDecimal(other.GetValueOrDefault("Tutar") ?? 0m), tx, ct);
        }
        else
        {
            // Any plan with a positive paid amount blocks the status change.
            if (plans.Any(row => Convert.ToDecimal(row.GetValueOrDefault("OdenenTutar") ?? 0m) > 0)) throw new CardRuleException("Ödeme Planında Ödenmiş Hareketler Var Önce Ödemeleri İptal Edin.");
            // The stored invoiced flag on a line blocks here, before the database is searched for
            // invoices.
            if (lines.Any(row => row.GetValueOrDefault("Faturalandi") is true)) throw new CardRuleException("Faturalanmış Hareketler Var Önce Faturalanmış İptal Edin.");
            // Also blocks when an invoice with Durumu 0 is found by a line's FaturaId or by the
            // contract and line ids stored on the document, even if the flag was cleared.
            var billed = await Rows(tx, "SELECT TOP(1) 1 used FROM dbo.Belgeler b WITH(UPDLOCK,HOLDLOCK) JOIN dbo.SatisSozlesmeDetaylari d WITH(UPDLOCK,HOLDLOCK) ON b.BelgeId=d.FaturaId OR (b.SozlesmeId=d.SozlesmeId AND b.SozlesmeDetayId=d.Id) WHERE d.SozlesmeId=@id AND b.Durumu=0", ct, ("@id",input.Id));
            if (billed.Count>0) throw new CardRuleException("Faturalanmış Hareketler Var Önce İlgili Faturayı İptal Edin.");
            // The rows are read before they are deleted so the log can record how many were
            // removed.
            var ledger=await Rows(tx,"SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SozlesmeId=@id AND SirketKodu=@company AND Turu IN(261,262)",ct,("@id",input.Id),("@company",company));await Rows(tx,"DELETE dbo.CariHareketleri WHERE SozlesmeId=@id AND SirketKodu=@company AND Turu IN(261,262)",ct,("@id",input.Id),("@company",company));
            await Log(tx,input.Id,"Sözleşme Onay Hareketleri Geri Alındı",false,ct,false,ErpBusinessLog.Fields(("Fiş No",header.GetValueOrDefault("No")),("Tarih",header.GetValueOrDefault("Tarih")),("Hareket Sayısı",ledger.Count),("İşlem",input.Command)));
        }
        // For example, "waiting" gives status 0 with the text "Yeni Bekliyor", and "unapprove"
        // gives status 2.
        var status = input.Command == "approve" ? 1 : input.Command == "unapprove" ? 2 : 0;
        var text = status switch { 1 => "Onaylandı İmzalandı.", 2 => "Onaylanmadı", _ => "Yeni Bekliyor" };
        await Write(HeaderTable, input.Id, new() { ["Durumu"]=status, ["DurumYazi"]=text }, tx, ct);
        await Log(tx, input.Id, "Satış Sözleşmesi · " + text,false,ct); await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Writes one customer ledger row for an approval posting. Type 261 puts the amount in Borc
    /// with GirisCikisKodu -1. Type 262 puts it in Alacak with GirisCikisKodu 1 and adds the
    /// other-receivables note to the description. For example, 1000 of type 261 gives Borc 1000,
    /// Alacak 0 and Tutar 1000.
    /// </summary>
    private async Task PostContract(Dictionary<string,object?> header, int document, int type, decimal amount, SqlTransaction tx, CancellationToken ct)
    {
        var sourceId=Convert.ToInt32(header["Id"]);var debit = type == 262; var no = Convert.ToString(header.GetValueOrDefault("No")) ?? string.Empty;
        // The row links back to the contract through SozlesmeId, which SetStatus later uses to
        // find and delete it. HareketModul 26 matches the module used by Log.
        var values = new Dictionary<string, object?> { ["Aciklama"]=no+" Numaralı Sözleşme Gereği."+(debit?"Diğer Alacaklar":""), ["BolumKodu"]=department, ["CariId"]=header.GetValueOrDefault("CariId"), ["HareketBelgeId"]=document, ["HareketModul"]=26, ["SirketKodu"]=company, ["ProjeId"]=0, ["No"]=no, ["KayitTarihi"]=DateTime.Now, ["Tarih"]=header.GetValueOrDefault("Tarih"), ["PlasiyerId"]=0, ["BelgeOzelKodu"]=debit?"Sözleşme Diğer":"Sözleşme", ["BelgeNo"]=no, ["AmbarId"]=-1, ["GizliBelge"]=true, ["Turu"]=type, ["GirisCikisKodu"]=debit?1:-1, ["Alacak"]=debit?amount:0m, ["Borc"]=debit?0m:amount, ["Tutar"]=amount, ["DovizTuru"]=1, ["DovizTutar"]=amount, ["AcikTutar"]=amount, ["SozlesmeId"]=sourceId, ["KaydedenKullanici"]=userName+" · Web App" };
        await Write("CariHareketleri", 0, values, tx, ct);
    }
    /// <summary>
    /// Reads a field as int, with null or absent treated as 0.
    /// </summary>
    internal static int IntField(Dictionary<string, object?> row, string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
    /// <summary>
    /// True when the field is 0 (no link yet) or equals owner. With owner 7, a value of 0 or 7
    /// passes and 8 fails.
    /// </summary>
    internal static bool BelongsTo(Dictionary<string, object?> row, string key, int owner) => IntField(row, key) == 0 || IntField(row, key) == owner;
    /// <summary>
    /// The contract as State loaded it: the header and the three child lists, in the order the
    /// version string is built from.
    /// </summary>
    private sealed record Snapshot(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Plans, List<Dictionary<string, object?>> Others, List<Dictionary<string, object?>> Lines);
    /// <summary>
    /// What InvoiceSourceState gathers for invoicing: the contract header, the chosen line, the
    /// full material row and the ledger row that Invoice later reduces.
    /// </summary>
    internal sealed record InvoiceSource(Dictionary<string, object?> Header, Dictionary<string, object?> Line, Dictionary<string, object?> Material, Dictionary<string, object?> Ledger);
}
