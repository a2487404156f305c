/*
 * Approves a station shift's sale as credit or transfers it to another customer, writing a credit
 * row and a customer ledger movement in one serializable transaction. ApproveSale compares session
 * scope, shift version and sale row version with what the caller saw, runs the demand callback
 * before reading and again before committing, then passes both dictionaries to StationCreditWriter
 * and logs the result. CreditDeletion holds a shift snapshot with its credit, ledger and fuel rows
 * plus a version, and deconstructs into those five parts.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class StationShiftStore
{
    public async Task<object> ApproveSale(StationSalesCommand input, StationSaleSelection selected, string department, Func<CancellationToken, Task> demand, CancellationToken ct)
    {
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        if (input.Action != "approve" && input.Action != "transfer") throw new ArgumentException("Satış işlemi geçersiz.");
        // Serializable isolation keeps the shift and sale rows read below stable until commit; if
        // any later step throws, disposing the uncommitted transaction discards everything
        // written.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // demand runs here before any read and again after all writes, just before commit, so a
        // failure at either point leaves nothing committed.
        await demand(ct);
        var snapshot = await Snapshot(input.Id, transaction, ct);
        // Optimistic concurrency: a shift changed since the caller loaded it is rejected with 409
        // instead of being overwritten.
        if (snapshot.Version != input.Version) throw new CardRuleException("Vardiya değişmiş. Listeyi yenileyin.", 409);
        // A sale id that matches no row of this shift is reported as access denied, not as
        // not-found.
        var sale = (await SaleRows(input.Id, transaction, ct, selected.Id)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (SaleVersion(sale) != selected.Version) throw new CardRuleException("Satış satırı değişmiş. Listeyi yenileyin.", 409);
        var transfer = input.Action == "transfer";
        var fleet = Convert.ToString(sale["FiloAdi"]) ?? "";
        // && binds tighter than ||, so a transfer is skipped when the fleet fails
        // StationAutomationRules.Transfer, or when the sale is already approved with a positive
        // VeresiyeId; the empty transaction is committed and skipped=true is returned.
        if (transfer && (!StationAutomationRules.Transfer(fleet) || sale["VeresiyeOnayladi"] is true && Convert.ToInt32(sale["VeresiyeId"] ?? 0) > 0))
        {
            await transaction.CommitAsync(ct);
            return new { id = selected.Id, skipped = true };
        }
        // Plain approval only accepts sales whose Personel is exactly "Cari Satış" and that are
        // not already approved.
        if (!transfer)
        {
            if (Convert.ToString(sale["Personel"]) != "Cari Satış") throw new ArgumentException("Dikkat Sadece Cari Satışlar Veresiye Onaylanır!");
            if (sale["VeresiyeOnayladi"] is true) throw new CardRuleException("İlgili Veresiye Onaylanmış!", 409);
        }
        // The department check comes after the skip path, so skipped transfers return before it
        // runs.
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        var customerId = sale["CariId"];
        var customerCode = "";
        // A transfer books against the customer chosen in input.CustomerId; an approval keeps the
        // sale's own CariId and leaves customerCode empty.
        if (transfer)
        {
            var customer = await SaleCustomer(input.CustomerId, transaction, ct);
            customerId = customer["CariId"];
            customerCode = Convert.ToString(customer["Kodu"]) ?? "";
        }
        // Approval requires a sale date; a transfer without one falls back to the current time.
        if (!transfer && sale["Tarih"] is not DateTime) throw new ArgumentException("Cari satışın tarihi boş; kaynak onay işlemi tarih gerektiriyor.");
        var date = sale["Tarih"] is DateTime saleDate ? saleDate : DateTime.Now;
        var approver = context.UserName + " · Web App";
        var plate = Convert.ToString(sale["Plaka"]) ?? "";
        // The credit row is marked approved, with the approver's name, only for transfers; neither
        // path marks it invoiced.
        var credit = new Dictionary<string, object>
        {
            { "VardiyaId", input.Id },
            { "VardiyaDetayId", selected.Id },
            { "Tarih", date },
            { "Plaka", sale["Plaka"] },
            { "Personeld", sale["PersonelId"] },
            { "MalzemeId", sale["MalzemeId"] },
            { "Miktar", sale["Litre"] },
            { "Fiyat", sale["Fiyat"] },
            { "Tutar", sale["Tutar"] },
            { "CariId", customerId },
            { "Aciklama", transfer ? "TRANSFER" : sale["FiloAdi"] },
            { "Onaylandi", transfer },
            { "Onaylayan", transfer ? approver : "" },
            { "Faturalandi", false },
            { "FaturaId", 0 }
        };
        // Borc and AcikTutar both take the full sale amount and Alacak is zero, so the movement is
        // booked entirely as debt.
        var ledger = new Dictionary<string, object>
        {
            { "SirketKodu", context.Company },
            { "BolumKodu", department },
            { "CariId", customerId },
            { "Turu", (short)(transfer ? 99 : 40) },
            { "HareketModul", transfer ? 99 : 40 },
            { "GirisCikisKodu", (short)(transfer ? 0 : -1) },
            { "Tarih", date },
            { "Vade", date },
            { "KayitTarihi", DateTime.Now },
            { "No", sale["FisNo"] },
            { "BelgeNo", transfer ? sale["FisNo"] : sale["Plaka"] },
            { "BelgeOzelKodu", sale["Plaka"] },
            { "PlasiyerId", 0 },
            { "DovizKuru", 1m },
            { "DovizTuru", (short)1 },
            { "DovizTutar", sale["Tutar"] },
            { "Tutar", sale["Tutar"] },
            { "Borc", sale["Tutar"] },
            { "Alacak", 0m },
            { "AcikTutar", sale["Tutar"] },
            { "KaydedenKullanici", approver }
        };
        // tr-TR formatting uses a decimal comma, so a volume of 12.5 prints as "Lt:12,50".
        ledger["Aciklama"] = transfer
            ? string.Format(CultureInfo.GetCultureInfo("tr-TR"), "TRANSFER ({0}) {1:dd.MM.yyyy HH:mm} Plaka:{2} Lt:{3:N2} F:{4:N2} T:{5:N2}", customerCode, date, plate, sale["Litre"] ?? 0m, sale["Fiyat"] ?? 0m, sale["Tutar"] ?? 0m)
            : "Veresiye Fişi : " + plate;
        if (transfer) ledger["GizliBelge"] = false;
        // Only transfers pass a target customer to the writer; approvals pass null.
        var target = transfer ? new Dictionary<string, object> { { "CariId", customerId } } : null;
        // Item1 of the returned pair is the new credit id and Item2 the ledger id, as used in the
        // log and the result.
        var ids = await new StationCreditWriter(connection, timeout).Insert(selected.Id, credit, ledger, true, target, transaction, ct, false);
        // The log entry is written on the same transaction, so it is committed or discarded
        // together with the records.
        await ErpBusinessLog.Write(connection, transaction, timeout, context.Company, context.UserId, context.UserName, 41, 1, input.Id,
            transfer ? "TRANSFER veresiye kaydedildi" : "Cari satış veresiye onaylandı", false, ct, false, null,
            ErpBusinessLog.Fields(("Vardiya No", input.Id), ("Satış", selected.Id), ("Veresiye", ids.Item1), ("Cari Hareket", ids.Item2), ("Plaka", plate), ("Tutar TL", sale["Tutar"])), null);
        await demand(ct);
        await transaction.CommitAsync(ct);
        return new { id = selected.Id, skipped = false, creditId = ids.Item1, ledgerId = ids.Item2 };
    }

    private sealed partial record CreditDeletion
    {
        /// <summary>
        /// Explicit backing fields sit behind init-only properties, so values are set only during
        /// object initialization.
        /// </summary>
        private StationShiftSnapshot parent; private Dictionary<string, object> credit, ledger; private List<Dictionary<string, object>> fuel; private string version;
        public StationShiftSnapshot Parent { get => parent; init => parent = value; }
        public Dictionary<string, object> Credit { get => credit; init => credit = value; }
        public Dictionary<string, object> Ledger { get => ledger; init => ledger = value; }
        public List<Dictionary<string, object>> Fuel { get => fuel; init => fuel = value; }
        public string Version { get => version; init => version = value; }

        /// <summary>
        /// Lets callers unpack a deletion positionally, in the order Parent, Credit, Ledger, Fuel,
        /// Version.
        /// </summary>
        public void Deconstruct(out StationShiftSnapshot Parent, out Dictionary<string, object> Credit, out Dictionary<string, object> Ledger, out List<Dictionary<string, object>> Fuel, out string Version)
        {
            Parent = this.Parent;
            Credit = this.Credit;
            Ledger = this.Ledger;
            Fuel = this.Fuel;
            Version = this.Version;
        }
    }
}
