/*
 * Undoes the automated import of a station shift: its sales detail rows, its credit-sale rows, the
 * customer ledger movements those credits posted and its linked material voucher are removed in
 * one serializable transaction. AutomationState gathers and validates all of these under update
 * and range locks, rejecting a closed or invoiced shift, rows the caller cannot see, and links
 * that do not close within the shift. UndoPreview runs that check and returns counts plus a
 * version. Undo requires the same version, reference-guards every row, clears the cross links,
 * then audits and deletes each row before logging and committing.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class StationShiftStore
{
    /// <summary>
    /// Loads and validates everything an undo would touch, inside the caller's transaction. It
    /// throws rather than returning partial state, so a returned value means every row is visible
    /// to the caller and every link stays inside this shift. The UPDLOCK,HOLDLOCK hints keep the
    /// read rows and ranges locked until that transaction ends.
    /// </summary>
    private async Task<StationAutomationState> AutomationState(int id, int companyId, bool admin, SqlTransaction tx, CancellationToken ct)
    {
        var shift = await Snapshot(id, tx, ct);
        // Only a Kapandi value of true blocks; NULL or false falls through, because a database
        // NULL is not a bool.
        if (shift.Header["Kapandi"] is bool closed && closed)
        {
            throw new CardRuleException("Kapalı vardiyanın otomasyonu geri alınamaz.");
        }

        var fuel = await Rows(tx, "SELECT * FROM dbo.IstasyonVardiyaDetay WITH(UPDLOCK,HOLDLOCK) WHERE VardiyaId=@id ORDER BY Id", ct, ("@id", id));
        var credit = await Rows(tx, "SELECT * FROM dbo.IstasyonVardiyaVeresiye WITH(UPDLOCK,HOLDLOCK) WHERE VardiyaId=@id ORDER BY Id", ct, ("@id", id));
        // A row counts as invoiced by its Faturalandi flag or by a positive FaturaId; either one
        // on any sale or credit blocks the whole shift.
        if (fuel.Concat(credit).Any(r => (r["Faturalandi"] is bool b && b) || UndoId(r, "FaturaId") > 0))
        {
            throw new CardRuleException("Faturalanmış satış/veresiye bulunan vardiya geri alınamaz. Önce ilgili faturayı kendi işleminden geri alın.");
        }
        // Visibility is checked by counting: the same rows are re-read with the caller's access
        // filters appended. Any difference from the unfiltered count means some row is hidden and
        // is reported as access denied instead of being skipped. The command is created before its
        // text because the scope helpers receive it.
        await using (var q = Query("", tx))
        {
            q.CommandText = "SELECT Id FROM dbo.IstasyonVardiyaDetay d WHERE d.VardiyaId=@id AND " + FuelScope(q, "d");
            q.Parameters.AddWithValue("@id", id);
            var visible = await SqlRowReader.Read(q, ct);
            if (visible.Count != fuel.Count)
            {
                throw new ErpAccessDeniedException();
            }
        }
        await using (var q = Query("", tx))
        {
            q.CommandText = "SELECT Id FROM dbo.IstasyonVardiyaVeresiye v WHERE v.VardiyaId=@id AND " + VisibleCustomer(q, "v.CariId") + " AND " + VisibleMaterial(q, "v.MalzemeId") + " AND " + VisiblePerson("v.Personeld");
            q.Parameters.AddWithValue("@id", id);
            var visible = await SqlRowReader.Read(q, ct);
            if (visible.Count != credit.Count)
            {
                throw new ErpAccessDeniedException();
            }
        }

        // Each sale's positive VeresiyeId must name a credit row loaded for this same shift, so
        // the later unlink and deletes never leave a sale pointing at a credit outside the undo.
        foreach (var tx1 in fuel)
        {
            var refId = UndoId(tx1, "VeresiyeId");
            if (refId > 0 && !credit.Any(v => UndoId(v, "Id") == refId))
            {
                throw new CardRuleException("Satışın veresiye ilişkisi bu vardiyada doğrulanamadı; geri alma yapılmadı.");
            }
        }
        // The mirror check: a credit's positive VardiyaDetayId must name a sale row of this shift.
        foreach (var row in credit)
        {
            var refId = UndoId(row, "VardiyaDetayId");
            if (refId > 0 && !fuel.Any(v => UndoId(v, "Id") == refId))
            {
                throw new CardRuleException("Veresiyenin satış detayı bu vardiyada doğrulanamadı; geri alma yapılmadı.");
            }
        }
        // One CariHareketleri row is collected per linked credit. A second credit pointing at a
        // movement already collected is rejected before that movement is queried again.
        var ledger = new List<Dictionary<string, object?>>();
        foreach (var row in credit.Where(r => UndoId(r, "CariHareketId") > 0))
        {
            var refId = UndoId(row, "CariHareketId");
            if (ledger.Any(l => UndoId(l, "ID") == refId))
            {
                throw new CardRuleException("Bir cari hareketi birden fazla veresiye kaydına bağlı; kesin ilişki incelenmelidir.");
            }
            await using var q = Query("", tx);
            q.Parameters.AddWithValue("@ledger", refId);
            // The movement must belong to the session company, the caller's department scope and a
            // visible customer. SingleOrDefault turns no match into a rule error.
            q.CommandText = "SELECT * FROM dbo.CariHareketleri c WITH(UPDLOCK,HOLDLOCK) WHERE c.ID=@ledger AND c.SirketKodu=@company AND " + SqlAccessScope.Department(q, context.Access, "c") + " AND " + VisibleCustomer(q, "c.CariId");
            var movements = await SqlRowReader.Read(q, ct);
            var movement = movements.SingleOrDefault() ?? throw new CardRuleException("Bağlı cari hareketi yetkili şirket kapsamında doğrulanamadı; geri alma yapılmadı.");
            var module = UndoId(movement, "HareketModul");
            var type = UndoId(movement, "Turu");
            var document = UndoId(movement, "HareketBelgeId");
            // Accepted shapes: the same customer as the credit, and either module 99/type 99 with
            // document 0 or the credit Id, or module 40/type 40 with document equal to the credit
            // Id. Example: module 40, type 40, document 0 fails both branches and is rejected,
            // while module 99, type 99, document 0 passes.
            if (UndoId(movement, "CariId") != UndoId(row, "CariId") ||
                ((module != 99 || type != 99 || (document != 0 && document != UndoId(row, "Id"))) &&
                 (module != 40 || type != 40 || document != UndoId(row, "Id"))))
            {
                throw new CardRuleException("Cari hareketi kaynak vardiya/veresiye ilişkisiyle uyuşmuyor. Otomatik silme yapılmadı.");
            }
            // Unlike the in-batch duplicate check, this query has no VardiyaId filter and spans
            // all shifts, so the credit row itself must be the only reference to the movement.
            var others = await Rows(tx, "SELECT Id FROM dbo.IstasyonVardiyaVeresiye WITH(UPDLOCK,HOLDLOCK) WHERE CariHareketId=@ledger", ct, ("@ledger", refId));
            if (others.Count != 1)
            {
                throw new CardRuleException("Cari hareketinin başka veresiye bağlantısı var; geri alma yapılmadı.");
            }
            ledger.Add(movement);
        }

        // Demand resolves the shift's import link. A linked material voucher is loaded through the
        // material store built with the same company id and admin flag, and its version is later
        // handed to the delete.
        var link = await new StationImportVoucherLinks(connection, context.Company, timeout).Demand(id, tx, ct);
        var voucher = link.MaterialVoucherId is { } voucherId
            ? await LinkedMaterialStore(companyId, admin).Snapshot(voucherId, tx, ct)
            : null;
        // A voucher with a positive AmbarId must reference a warehouse of the session company;
        // otherwise the undo is denied.
        if (voucher is not null && UndoId(voucher.Header, "AmbarId") > 0 &&
            (await Rows(tx, "SELECT ID FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct,
                ("@id", voucher.Header["AmbarId"]),
                ("@company", context.Company))).Count != 1)
        {
            throw new ErpAccessDeniedException();
        }
        return new(shift, fuel, credit, ledger, link, voucher);
    }

    /// <summary>
    /// Dry run for Undo. It validates inside a serializable transaction and commits only to end
    /// that transaction, changing no rows. The returned scope and Version are what Undo expects
    /// back.
    /// </summary>
    internal async Task<object> UndoPreview(int id, int companyId, bool admin, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var shift = await Snapshot(id, tx, ct);
        if (shift.Header["Kapandi"] is bool closed && closed)
        {
            throw new CardRuleException("Kapalı vardiyanın otomasyonu geri alınamaz.");
        }
        var hasFuel = (await Rows(tx, "SELECT TOP(1) Id FROM dbo.IstasyonVardiyaDetay WITH(UPDLOCK,HOLDLOCK) WHERE VardiyaId=@id", ct, ("@id", id))).Count > 0;
        var hasCredit = (await Rows(tx, "SELECT TOP(1) Id FROM dbo.IstasyonVardiyaVeresiye WITH(UPDLOCK,HOLDLOCK) WHERE VardiyaId=@id", ct, ("@id", id))).Count > 0;
        var hasVoucher = (await Rows(tx, "SELECT TOP(1) ShiftId FROM dbo.WebStationImportVoucherLink WITH(UPDLOCK,HOLDLOCK) WHERE ShiftId=@id AND MaterialVoucherId IS NOT NULL", ct, ("@id", id))).Count > 0;
        // With no sales, no credits and no voucher link there is nothing to undo, so undone = true
        // is returned and AutomationState is skipped. A link row only counts here when its
        // MaterialVoucherId is set.
        if (!hasFuel && !hasCredit && !hasVoucher)
        {
            await tx.CommitAsync(ct);
            return new { scope = context.Scope, undone = true, fuel = 0, credit = 0, movements = 0, voucherId = (int?)null };
        }
        var state = await AutomationState(id, companyId, admin, tx, ct);
        await tx.CommitAsync(ct);
        return new { scope = context.Scope, undone = false, state.Version, fuel = state.Fuel.Count, credit = state.Credit.Count, movements = state.Ledger.Count, voucherId = state.Link.MaterialVoucherId };
    }

    /// <summary>
    /// Performs the undo shown by UndoPreview. The caller must echo the session scope, set
    /// Confirmed and pass the preview's Version. The demand callback runs once before validation
    /// and again just before commit, so it can stop the commit after all the work is done.
    /// </summary>
    internal async Task<object> Undo(StationShiftUndo input, int companyId, bool admin, Func<CancellationToken, Task> demand, CancellationToken ct)
    {
        if (input.Scope != context.Scope || !input.Confirmed)
        {
            throw new ArgumentException("Geri alma onayı veya oturum kapsamı geçersiz.");
        }
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        await demand(ct);
        var state = await AutomationState(input.Id, companyId, admin, tx, ct);
        // A version mismatch means the shift, its sales or its linked financial records changed
        // after the preview, and the user must preview again.
        if (state.Version != input.Version)
        {
            throw new CardRuleException("Vardiya, satışlar veya bağlı mali kayıtlar değişmiş. Geri alma önizlemesini yeniden açın.");
        }
        // Before anything is modified, every row is checked for references that would survive the
        // deletes. Links from other shifts are caught by the explicit query. The guard then checks
        // the listed column names, with a predicate that singles out
        // IstasyonVardiyaVeresiye.VardiyaDetayId, a link this undo clears itself.
        foreach (var row in state.Fuel)
        {
            if ((await Rows(tx, "SELECT TOP(1) Id FROM dbo.IstasyonVardiyaVeresiye WITH(UPDLOCK,HOLDLOCK) WHERE VardiyaDetayId=@detail AND ISNULL(VardiyaId,0)<>@shift", ct, ("@detail", row["Id"]), ("@shift", input.Id))).Count > 0)
            {
                throw new CardRuleException("Başka vardiyanın veresiye bağlantısı var; geri alma yapılmadı.");
            }
            await SqlRecordReferenceGuard.DemandNone(connection, tx, timeout, "IstasyonVardiyaDetay", "Id", UndoId(row, "Id"),
                new[] { "VardiyaDetayId", "IstasyonVardiyaDetayId" },
                (schema, table, column) => schema == "dbo" && table == "IstasyonVardiyaVeresiye" && column == "VardiyaDetayId", ct);
        }
        foreach (var row in state.Credit)
        {
            if ((await Rows(tx, "SELECT TOP(1) Id FROM dbo.IstasyonVardiyaDetay WITH(UPDLOCK,HOLDLOCK) WHERE VeresiyeId=@id AND ISNULL(VardiyaId,0)<>@shift", ct, ("@id", row["Id"]), ("@shift", input.Id))).Count > 0)
            {
                throw new CardRuleException("Başka vardiyanın satış bağlantısı var; geri alma yapılmadı.");
            }
            // The @detail>0 term makes a credit whose VardiyaDetayId is zero or NULL match
            // nothing.
            if ((await Rows(tx, "SELECT TOP(1) Id FROM dbo.IstasyonVardiyaVeresiye WITH(UPDLOCK,HOLDLOCK) WHERE VardiyaDetayId=@detail AND ISNULL(VardiyaId,0)<>@shift AND @detail>0", ct, ("@detail", row["VardiyaDetayId"]), ("@shift", input.Id))).Count > 0)
            {
                throw new CardRuleException("Başka vardiyanın veresiye bağlantısı var; geri alma yapılmadı.");
            }
            await SqlRecordReferenceGuard.DemandNone(connection, tx, timeout, "IstasyonVardiyaVeresiye", "Id", UndoId(row, "Id"),
                new[] { "VeresiyeId" },
                (schema, table, column) => schema == "dbo" && table == "IstasyonVardiyaDetay" && column == "VeresiyeId", ct);
        }
        foreach (var row in state.Ledger)
        {
            await SqlRecordReferenceGuard.DemandNone(connection, tx, timeout, "CariHareketleri", "ID", UndoId(row, "ID"),
                new[] { "CariHareketId", "CariHareketleriId", "KarsiIslemCariHareketId", "CariHareketBorcId", "CariHareketAlacakId" },
                (schema, table, column) => schema == "dbo" && table == "IstasyonVardiyaVeresiye" && column == "CariHareketId", ct);
        }
        // The voucher is deleted first, in the same transaction, passing the version loaded by
        // AutomationState.
        if (state.Voucher is not null)
        {
            await LinkedMaterialStore(companyId, admin).Delete(state.Link.MaterialVoucherId!.Value, new(state.Voucher.Version, $"{context.UserId}:{companyId}", true), ct, tx);
        }
        // Cross links are cleared before any row is deleted. Sales stop pointing at credits and
        // credits stop pointing at ledger movements, so ledger, credit and sales rows can then be
        // removed in that order.
        await Rows(tx, "UPDATE dbo.IstasyonVardiyaDetay SET VeresiyeId=NULL,VeresiyeOnayladi=0 WHERE VardiyaId=@id", ct, ("@id", input.Id));
        await Rows(tx, "UPDATE dbo.IstasyonVardiyaVeresiye SET CariHareketId=NULL WHERE VardiyaId=@id", ct, ("@id", input.Id));
        // Each row is audited before its delete, while its data is still in hand. Ledger rows use
        // module 99, which makes the audit read the document number from No instead of FisNo.
        foreach (var row in state.Ledger)
        {
            await AuditUndoRow(row, "ID", "Vardiya cari hareketi", 99, tx, ct);
            await Rows(tx, "DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company", ct, ("@id", row["ID"]), ("@company", context.Company));
        }
        foreach (var row in state.Credit)
        {
            await AuditUndoRow(row, "Id", "Vardiya veresiye satışı", 41, tx, ct);
            // Deletes stay filtered by shift, or by company for ledger rows, matching the scope
            // the rows were loaded under.
            await Rows(tx, "DELETE dbo.IstasyonVardiyaVeresiye WHERE Id=@id AND VardiyaId=@shift", ct, ("@id", row["Id"]), ("@shift", input.Id));
        }
        foreach (var row in state.Fuel)
        {
            await AuditUndoRow(row, "Id", "Vardiya otomasyon satışı", 41, tx, ct);
            await Rows(tx, "DELETE dbo.IstasyonVardiyaDetay WHERE Id=@id AND VardiyaId=@shift", ct, ("@id", row["Id"]), ("@shift", input.Id));
        }
        // The import link is removed after the rows it tied to the shift. One summary log entry
        // then records the sale and credit counts and the voucher id.
        await new StationImportVoucherLinks(connection, context.Company, timeout).Remove(state.Link, tx, ct);
        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 41, 1, input.Id, "Vardiya otomasyonu geri alındı", false, ct,
            details: ErpBusinessLog.Fields(("Vardiya No", input.Id), ("Satış", state.Fuel.Count), ("Veresiye", state.Credit.Count), ("Sarf Fişi", state.Link.MaterialVoucherId)));
        await demand(ct);
        await tx.CommitAsync(ct);
        return new { undone = true, shiftId = input.Id, fuel = state.Fuel.Count, credit = state.Credit.Count };
    }

    /// <summary>
    /// Writes one business-log entry for a row being undone. The customer's code and name are
    /// looked up only when CariId is positive, within the session company. The document number
    /// falls back to the key value, and the description is dropped when GizliBelge is true.
    /// </summary>
    private async Task AuditUndoRow(Dictionary<string, object?> row, string key, string type, int module, SqlTransaction tx, CancellationToken ct)
    {
        var customer = UndoId(row, "CariId") > 0
            ? (await Rows(tx, "SELECT Kodu,Adi FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", row["CariId"]), ("@company", context.Company))).SingleOrDefault()
            : null;
        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, module, 1, UndoId(row, key), $"{type} geri alındı", false, ct, true,
            details: ErpBusinessLog.Document(row.GetValueOrDefault("Tarih"), row.GetValueOrDefault(module == 99 ? "No" : "FisNo") ?? row[key], type,
                MaterialVoucherStore.N(row, "Tutar"),
                customer is null ? null : ErpBusinessLog.RecordName(customer["Kodu"], customer["Adi"]),
                description: row.GetValueOrDefault("GizliBelge") is bool hidden && hidden ? null : row.GetValueOrDefault("Aciklama")));
    }

    /// <summary>
    /// Carries a row together with its delete mode, linked receipt deletion, bank receipt link and
    /// version string as one value.
    /// </summary>
    private sealed record CollectionDeleteState(Dictionary<string, object?> Row, string Mode, LinkedReceiptDelete Receipt, StationBankReceiptLink BankLink, string Version);

    private sealed partial record CreditDeletion
    {
        /// <summary>
        /// Copies each argument unchanged into the member of the same name.
        /// </summary>
        public CreditDeletion(StationShiftSnapshot Parent, Dictionary<string, object?> Credit, Dictionary<string, object?> Ledger, List<Dictionary<string, object?>> Fuel, string Version)
        {
            this.Parent = Parent;
            this.Credit = Credit;
            this.Ledger = Ledger;
            this.Fuel = Fuel;
            this.Version = Version;
        }
    }
}
