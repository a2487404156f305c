/*
 * Handles a change to a dispatch note tied to an invoice being edited, in two phases that share
 * the caller's connection and transaction. PrepareDispatchMutation checks the requested action
 * (attach, detach, create, renumber or update) against a version snapshot, access rights, matching
 * header fields, locked periods and blockers. For attach and detach it already rewrites line rows.
 * It returns a DispatchMutation holding the change, the dispatch row, its lines and the pre-change
 * audit HTML. CompleteDispatchMutation then applies the rest and writes a log row; both methods
 * edit the caller's linked list in place.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Returns null when the input carries no dispatch change. ArgumentException means a malformed
    /// request, CardRuleException a broken business rule and ErpAccessDeniedException an access
    /// failure; on any throw the caller must roll back, because attach and detach may already have
    /// written rows.
    /// </summary>
    private async Task<DispatchMutation?> PrepareDispatchMutation(
        SqlConnection c,
        SqlTransaction t,
        InvoiceEditInput input,
        Dictionary<string, object?>? invoice,
        List<Dictionary<string, object?>> oldLines,
        List<Dictionary<string, object?>> linked,
        CancellationToken ct)
    {
        InvoiceDispatchChange? action = input.DispatchChange;
        if (action == null) return null;
        // Only a saved invoice (invoice not null) of type 1 or 8 qualifies, with an explicitly
        // confirmed action from the five known names; anything else counts as bad input.
        if (invoice == null || input.Type is not (1 or 8) || !action.Confirmed ||
            action.Action is not ("attach" or "detach" or "create" or "renumber" or "update"))
            throw new ArgumentException("İrsaliye işlemi yalnız kayıtlı uygun faturada, onayla yapılabilir.");
        if (action.Action == "create")
        {
            // Create needs at least one line that is new (Id 0) or a saved line whose stored
            // IrsaliyeId is 0. The dispatch is built later in CompleteDispatchMutation, so no row,
            // lines or audit HTML are returned.
            if (!input.Lines.Any(l => l.Id == 0 || oldLines.Any(r => N(r, "ID") == l.Id && N(r, "IrsaliyeId") == 0m)))
                throw new CardRuleException("İrsaliyeye bağlanacak boşta fatura satırı yok.");
            return new DispatchMutation(action, null, new(), null);
        }
        (Dictionary<string, object?>? dispatch, var dispatchLines, var targetInvoices) = await DispatchSnapshot(c, t, action.Id, ct);
        if (DispatchVersion(dispatch, dispatchLines, targetInvoices) != action.Version)
            throw new CardRuleException("İrsaliye veya eski fatura bağlantısı değişmiş. Rehberi yeniden açın.");
        Dictionary<string, object?> d = dispatch!;
        // The dispatch's state is captured before any write so the final log row can show it as it
        // was.
        byte[] previousHtml = RecordAuditHtml.Create("İrsaliye önceki hali", d, dispatchLines, formlar.SirketNo,
            formlar.AktifKullanici.DisplayName + " · Web App");
        CustomerAccess access = await kimlik.CustomersAsync(formlar.AktifKullanici, formlar.SirketNo, ct,
            Program(input.Kind));
        // Restricted users need the dispatch's department in their list and, if the dispatch has a
        // non-empty authorization code, that code as well.
        if (!access.Unrestricted && (!access.Departments.Contains(S(d, "BolumKodu")) ||
            !string.IsNullOrEmpty(S(d, "YetkiKodu")) && !access.Codes.Contains(S(d, "YetkiKodu"))))
            throw new ErpAccessDeniedException();
        // The dispatch type is the invoice type plus 10, so invoice type 8 expects dispatch Turu
        // 18. Customer, warehouse and department must match exactly.
        if (N(d, "Turu") != input.Type + 10m || N(d, "CariId") != input.CustomerId ||
            N(d, "AmbarId") != input.WarehouseId || S(d, "BolumKodu") != input.Department)
            throw new CardRuleException("İrsaliyenin cari/tür/ambar/bölüm bilgileri faturayla uyuşmuyor.");
        // Any populated column outside SafeLinkedDispatch becomes a blocker named after that
        // column. The status, currency and shipping-branch checks below add more reasons, and all
        // of them are reported in a single message.
        var blockers = d.Where(p => !SafeLinkedDispatch.Contains(p.Key) && Present(p.Value)).Select(p => p.Key).ToList();
        if (N(d, "Durumu") != 0 || !InvoiceCurrencyRules.Valid(CurrencyOf(d)) ||
            N(d, "DovizTuru") != N(invoice, "DovizTuru") || N(d, "DovizKuru") != N(invoice, "DovizKuru")) blockers.Add("Özel durum/fatura ile farklı döviz türü veya kur");
        // When the input has no shipping branch, the invoice's stored branch is used for the
        // comparison.
        if (N(d, "CariSubeId") != (input.ShippingBranchId ?? (int)N(invoice, "CariSubeId"))) blockers.Add("Sevk şubesi uyuşmuyor");
        if (blockers.Count > 0) throw new CardRuleException($"İrsaliye işleme kapalı: {string.Join(", ", blockers)}");
        // Three dates are checked against locked periods: the dispatch's current date, the invoice
        // date and the requested new dispatch date. The first and third fall back to the invoice
        // date when missing.
        DateTime[] dates = [d.GetValueOrDefault("Tarih") as DateTime? ?? input.Date, input.Date, action.Date ?? input.Date];
        foreach (DateTime it in dates)
            if ((await Rows(c, t,"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,3) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",formlar.SirketNo),("@date",it))).Count > 0)
                throw new CardRuleException("İrsaliye tarihi kilitli dönemdedir.");
        // Every action except attach requires the dispatch to be linked to this invoice already.
        if (action.Action != "attach" && !linked.Any(r => N(r, "Id") == action.Id)) throw new ErpAccessDeniedException();
        if (action.Action == "attach")
        {
            // An empty oldLines also fails here, because All returns true on an empty list. Attach
            // needs at least one old line with IrsaliyeId 0.
            if (linked.Any(r => N(r, "Id") == action.Id) || oldLines.All(r => N(r, "IrsaliyeId") > 0))
                throw new CardRuleException("İrsaliye zaten bağlı veya bağlanacak boşta fatura satırı yok.");
            // Attach moves the dispatch away from each invoice it currently belongs to. Each old
            // owner must be in this company and of this type, accessible, in an existing
            // department, outside locked periods, and free of blockers and settlement issues. For
            // each owner a log row records its previous state.
            foreach (var owner in targetInvoices)
            {
                if (S(owner, "SirketKodu") != formlar.SirketNo || N(owner, "Turu") != input.Type)
                    throw new ErpAccessDeniedException();
                List<Dictionary<string,object?>> customers=await Rows(c,t,"SELECT YetkiKodu FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id",(int)N(owner,"CariId")),("@company",formlar.SirketNo));
                Dictionary<string,object?>? targetCustomer=customers.SingleOrDefault();
                if(!access.Unrestricted){
                    // The owner's own authorization code and its customer's code are both checked.
                    // Empty codes are ignored, including the empty string used when no customer
                    // row is found.
                    if(!access.Departments.Contains(S(owner,"BolumKodu")) ||
                        new[]{S(owner,"YetkiKodu"),targetCustomer==null?"":S(targetCustomer,"YetkiKodu")}.Any(code=>code.Length>0&&!access.Codes.Contains(code)))
                        throw new ErpAccessDeniedException();
                }
                List<Dictionary<string,object?>> departments=await Rows(c,t,"SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department",ct,("@company",formlar.SirketNo),("@department",S(owner,"BolumKodu")));
                if(departments.Count!=1)throw new ErpAccessDeniedException();
                List<Dictionary<string,object?>> closures=await Rows(c,t,"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,3) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",formlar.SirketNo),("@date",owner.GetValueOrDefault("Tarih")));
                if(closures.Count>0)throw new CardRuleException("Eski faturanın tarihi kilitli dönemdedir.");
                // The locks keep the owner's invoice lines (Turu below 10) unchanged until commit.
                List<Dictionary<string,object?>> ownerLines=await Rows(c,t,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu<10 ORDER BY ID",ct,("@id",(int)N(owner,"BelgeId")));
                List<Dictionary<string, object?>> ownerDispatches = await LinkedDispatches(c, t, (int)N(owner, "BelgeId"), ct);
                if (StandardBlockers(owner, ownerLines, ownerDispatches).Count > 0 ||
                    (await ReadSettlement(c, t, owner, ct, false)).Issues.Count > 0) throw new CardRuleException("Eski fatura işleme kapalı. Bağlantı taşınamaz.");
                await Write(c, t, "Log", "ID", 0, new Dictionary<string, object?>{
                    ["Tarih"] = DateTime.Now, ["Header"] = "Web App · İrsaliye başka faturaya taşındı",
                    ["Details"] = $"Web App · İrsaliye: {S(d, "No")} · Eski fatura: {S(owner, "No")} · Yeni fatura: {input.Number}",
                    ["KullaniciId"] = formlar.AktifKullanici.Id, ["KullaniciAdiSoyadi"] = formlar.AktifKullanici.DisplayName + " · Web App",
                    ["ModuleNo"] = 3, ["ProgramNo"] = 0, ["KayitId"] = (int)N(owner, "BelgeId"), ["SirketKodu"] = formlar.SirketNo, ["Degistirme"] = true,
                    ["OncekiHaliHtml"] = RecordAuditHtml.Create("Önceki fatura bağlantısı", owner, ownerLines, formlar.SirketNo, formlar.AktifKullanici.DisplayName + " · Web App")}, ct);
            }
            // Every dispatch line must be in this company and be either an invoice-type row or a
            // dispatch-type (type plus 10) row.
            if (dispatchLines.Any(r => S(r, "SirketKodu") != formlar.SirketNo ||
                    N(r, "Turu") != input.Type && N(r, "Turu") != input.Type + 10))
                throw new CardRuleException("İrsaliyenin başka türde kayıt bağlantıları var.");
            // The dispatch's own lines are checked for removal links, their lot graph entries are
            // deleted, and then the lines themselves are deleted. After attach, the invoice lines
            // carry the dispatch through IrsaliyeId, which CompleteDispatchMutation sets.
            var own = dispatchLines.Where(r => N(r, "Turu") == input.Type + 10).ToList();
            await ValidateLineRemovalLinks(c, t, own.Select(r => (int)N(r, "ID")).ToArray(),
                ct, true, false, false);
            await new LotDocumentGraphStore(c, t, formlar.SirketNo, ayar.CommandTimeoutSeconds, 3).Delete(own, ct, false);
            foreach (Dictionary<string, object?> x in own)
            {
                // Each line is re-checked as though it were an invoice line. Only the
                // linked-dispatch blocker is tolerated; any other blocker aborts.
                Dictionary<string, object?> lineInvoice = new(x) { ["Turu"] = input.Type };
                var unexpectedLineBlockers = StandardBlockers(invoice, [lineInvoice], []);
                if (unexpectedLineBlockers.Any(x => !x.StartsWith("Satırın bağlı irsaliyesi")))
                    throw new CardRuleException("İrsaliye kalemi özel bağlantı içeriyor; kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
                using SqlCommand delete = Command(c,t,"DELETE dbo.BelgeDetaylari WHERE ID=@id");
                delete.Parameters.AddWithValue("@id",(int)N(x,"ID"));await delete.ExecuteNonQueryAsync(ct);
            }
        }
        if (action.Action == "detach")
        {
            // The client must drop every invoice line tied to the dispatch from Lines and list
            // each one in RemovedLineIds. A null RemovedLineIds counts as empty, so it always
            // fails when such lines exist.
            Dictionary<string, object?>[] removed = oldLines.Where(r => N(r, "IrsaliyeId") == action.Id).ToArray();
            if (removed.Length == 0 || removed.Any(r => input.Lines.Any(l => l.Id == (int)N(r, "ID"))) ||
                removed.Any(r => !(input.RemovedLineIds ?? Array.Empty<int>()).Contains((int)N(r, "ID"))))
                throw new ArgumentException("İrsaliye çıkarılırken bağlı fatura satırları da çıkarılmalıdır.");
            await ValidateLineRemovalLinks(c, t, removed.Select(r => (int)N(r, "ID")).ToArray(),
                ct, true, false, false);
            foreach (Dictionary<string, object?> x in removed)
            {
                // Null columns and ID are dropped so that Write with key 0 inserts a new row. The
                // copy is then moved onto the dispatch: it takes the dispatch's number and date,
                // type plus 10, BelgeId and IrsaliyeId set to the dispatch id, and the current
                // user as creator.
                Dictionary<string, object?> copy = x.Where(p => p.Value != null).ToDictionary(p => p.Key, p => p.Value);
                copy.Remove("ID");
                copy["No"] = S(d, "No");copy["Tarih"] = d.GetValueOrDefault("Tarih");
                copy["EkleyenKullaniciId"] = formlar.AktifKullanici.Id;
                copy["EkleyenKullaniciAdiSoyadi"] = formlar.AktifKullanici.DisplayName + " · Web App";
                copy["EklemeZamani"] = DateTime.Now;
                copy["BelgeId"] = action.Id;copy["Turu"] = input.Type + 10;copy["IrsaliyeId"] = action.Id;
                int newLine=await Write(c,t,"BelgeDetaylari","ID",0,copy,ct);
                // Lot records move from the removed invoice line to the new dispatch line, using
                // that line's AnaMiktari quantity.
                await new LotDocumentGraphStore(c,t,formlar.SirketNo,ayar.CommandTimeoutSeconds,3).Transfer(x,newLine,action.Id,N(x,"AnaMiktari"),copy,ct);
            }
            // The dispatch header is unlinked from the invoice, and removing it from linked lets
            // later code see the detached state.
            await Write(c, t, "MalzemeFisleri", "Id", action.Id, new Dictionary<string, object?> {
                ["FaturaId"] = 0, ["FaturadanOlusanIrsaiye"] = false }, ct);
            linked.RemoveAll(r => N(r, "Id") == action.Id);
        }
        // d is the live dictionary that CompleteDispatchMutation updates and adds back into
        // linked.
        return new DispatchMutation(action, d, dispatchLines, previousHtml);
    }
    /// <summary>
    /// Runs after the invoice is saved, since create and attach use input.Id. Does nothing when no
    /// mutation was prepared.
    /// </summary>
    private async Task CompleteDispatchMutation(
        SqlConnection c, SqlTransaction t, InvoiceEditInput input,
        DispatchMutation? mutation, Dictionary<string, object?> header,
        Dictionary<string, object?> company, Dictionary<string, object?> customer,
        List<Dictionary<string, object?>> linked, CancellationToken ct)
    {
        if (mutation == null) return;
        InvoiceDispatchChange action = mutation.Change;
        if (action.Action == "create")
        {
            // A new dispatch is built from the invoice in "paper" mode. Linked is then reloaded
            // from the database, because the new dispatch id is not known here.
            await CreateAutomaticDispatch(c, t, input, company, customer, header, input.Id, "paper",
                new List<Dictionary<string, object?>>(), ct);
            linked.Clear();
            linked.AddRange(await LinkedDispatches(c, t, input.Id, ct));
        }
        if (action.Action == "attach")
        {
            using SqlCommand link = Command(c,t,"UPDATE dbo.BelgeDetaylari SET IrsaliyeId=0 WHERE IrsaliyeId=@dispatch AND Turu<10;UPDATE dbo.BelgeDetaylari SET IrsaliyeId=@dispatch WHERE BelgeId=@invoice AND Turu=@type AND SirketKodu=@company AND ISNULL(IrsaliyeId,0)=0");
            link.Parameters.AddWithValue("@dispatch",action.Id);link.Parameters.AddWithValue("@invoice",input.Id);
            link.Parameters.AddWithValue("@type",input.Type);link.Parameters.AddWithValue("@company",formlar.SirketNo);
            await link.ExecuteNonQueryAsync(ct);
            await Write(c,t,"MalzemeFisleri","Id",action.Id,new Dictionary<string,object?>{
                ["FaturaId"]=input.Id,["FaturadanOlusanIrsaiye"]=true},ct);
            mutation.Row["FaturaId"]=input.Id;mutation.Row["FaturadanOlusanIrsaiye"]=true;linked.Add(mutation.Row);
        }
        if (action.Action == "renumber")
        {
            // A populated Eirsaliye column marks the dispatch as electronic, which selects a
            // different numbering series. Only electronic numbers are checked, and any warning is
            // logged after the new number is written.
            bool electronic = Present(mutation.Row.GetValueOrDefault("Eirsaliye"));
            string number = await SettlementNumber(c, t, electronic ? 16 : 3, electronic ? 10 : input.Type + 10,
                input.Department, "MalzemeFisleri", "Id", ct);
            string? warning = electronic ? await CheckDispatchNumber(c, t, number, input.Date,
                action.Id, input.ElectronicDispatchNumberApproval, ct, true) : null;
            await Write(c, t, "MalzemeFisleri", "Id", action.Id, new Dictionary<string, object?> { ["No"] = number }, ct);
            mutation.Row["No"] = number;
            if (warning != null) await LogDispatchNumber(c, t, action.Id, warning, ct);
        }
        if (action.Action == "update")
        {
            // The date's year must be at least 1900, the number non-blank and at most 50
            // characters, the document number at most 50 and the description at most 2000.
            if (action.Date is not { Year: >= 1900 } || string.IsNullOrWhiteSpace(action.Number) ||
                action.Number.Length > 50 || action.DocumentNumber.Length > 50 || action.Description.Length > 2000)
                throw new ArgumentException("İrsaliye tarih/no/başlık alanları geçersiz.");
            // An electronic dispatch's number cannot be edited directly; only renumber may change
            // it.
            if (Present(mutation.Row.GetValueOrDefault("Eirsaliye")) && action.Number != S(mutation.Row, "No"))
                throw new ArgumentException("E-irsaliye numarası için Yeni Numara Ver kullanın.");
            // The number must be unique among dispatches of this company and type, excluding this
            // one. The locks keep a concurrent insert from taking it before commit.
            List<Dictionary<string, object?>> duplicate=await Rows(c,t,"SELECT TOP(1) Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no AND Id<>@id",ct,("@company",formlar.SirketNo),("@type",input.Type+10),("@no",action.Number),("@id",action.Id));
            if(duplicate.Count>0)throw new CardRuleException("İrsaliye numarası zaten kullanılıyor.");
            Dictionary<string, object?> updates = new()
            {
                ["Tarih"] = action.Date, ["No"] = action.Number, ["BelgeNo"] = action.DocumentNumber,
                ["Aciklama"] = action.Description
            };
            // The in-memory row mirrors the write so linked shows the new values without a
            // re-read.
            foreach (KeyValuePair<string, object?> x in updates) mutation.Row[x.Key] = x.Value;
            await Write(c, t, "MalzemeFisleri", "Id", action.Id, new Dictionary<string, object?> {
                ["Tarih"] = action.Date, ["No"] = action.Number, ["BelgeNo"] = action.DocumentNumber,
                ["Aciklama"] = action.Description }, ct);
        }
        // The stale entry in linked is replaced with the updated row.
        if (action.Action is "update" or "renumber")
        {
            linked.RemoveAll(r => N(r, "Id") == action.Id);
            linked.Add(mutation.Row);
        }
        Dictionary<string, object?> log = new()
        {
            ["Tarih"] = DateTime.Now, ["Header"] = "Web App · Bağlı irsaliye işlemi",
            ["Details"] = $"Web App · Fatura: {input.Number} · İşlem: {action.Action} · İrsaliye ID: {action.Id}",
            ["KullaniciId"] = formlar.AktifKullanici.Id, ["KullaniciAdiSoyadi"] = formlar.AktifKullanici.DisplayName + " · Web App",
            ["SirketKodu"] = formlar.SirketNo, ["ModuleNo"] = 3, ["ProgramNo"] = 0, ["KayitId"] = input.Id, ["Degistirme"] = true
        };
        // PreviousHtml is null only for create, which has no prior dispatch. The log's KayitId is
        // the invoice id, not the dispatch id.
        if (mutation.PreviousHtml != null) log["OncekiHaliHtml"] = mutation.PreviousHtml;
        await Write(c, t, "Log", "ID", 0, log, ct);
    }
}
