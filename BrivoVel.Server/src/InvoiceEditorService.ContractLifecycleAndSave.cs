/*
 * Validates and applies what an invoice lifecycle action (delete, restore and others) does to a
 * linked sales-contract debt row, and provides helpers used when saving invoices.
 * ReadSalesContractLink re-reads the invoice's contract and line under HOLDLOCK inside the
 * caller's transaction and checks the contract's customer against the current user's customer
 * scope. ValidateContractInvoiceLifecycle and ApplyContractInvoiceLifecycle both skip the contract
 * work when deleting an invoice whose Durumu is 1, and Apply rewrites the debt row's Borc, Tutar
 * and DovizTutar through Write. The remaining members build audit text, decide whether a sent
 * e-document cancellation is confirmed, forward Save to its logging overload and map header
 * payment flags to a settlement kind.
 */
using ExcelDataReader;
using ImageMagick;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Newtonsoft.Json;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using BrivoVel.Application;
using System.Text.Json;
using System.Data.Common;
using System.Data;
using System.Xml.Serialization;

namespace BrivoVel.Server;

    internal sealed partial class InvoiceEditorService
    {
        private static void ValidateContractInvoiceLifecycle(
            InvoiceCancellationState state, string action,
            CustomerAccess? allowed = null)
        {
            // Both conditions are the same test written two ways: it is true unless the action is
            // delete and Durumu is 1. A linked invoice must then have GenelToplam, because
            // ApplyContractInvoiceLifecycle uses it to adjust the debt.
            if (state.Contract is not null
                && (action != "delete" || N(state.Header, "Durumu") != 1)
                && state.Header.GetValueOrDefault("GenelToplam") is null)
                throw new CardRuleException("Faturanın kayıtlı genel toplamı okunamadı; sözleşme hareketi değiştirilmedi.");
            // Makes the same SalesContractInvoiceLedger.Select call that
            // ApplyContractInvoiceLifecycle makes. It uses the allowed access when given and
            // otherwise the access captured in the state, and the returned row is discarded here.
            if (state.Contract is not null
                && !(action == "delete" && N(state.Header, "Durumu") == 1))
                SalesContractInvoiceLedger.Select(state.ContractDebts,
                    allowed ?? state.Contract.Access, action != "restore");
        }

        /// <summary>
        /// Re-reads the contract link inside the transaction and re-runs the validation with the
        /// scope resolved now instead of the one stored in the state. A missing link on a
        /// contract-linked invoice is treated as access denied.
        /// </summary>
        private async Task ReauthorizeContractInvoiceLifecycle(
            SqlConnection connection,
            SqlTransaction transaction, InvoiceCancellationState state,
            string action, CancellationToken ct)
        {
            if (state.Contract is null) return;
            SalesContractInvoiceLink current = await ReadSalesContractLink(
                connection, transaction, state.Header, ct) ?? throw new ErpAccessDeniedException();
            ValidateContractInvoiceLifecycle(state, action, current.Access);
        }

        /// <summary>
        /// Returns an audit suffix with the contract and line IDs, or an empty string when the
        /// invoice has no contract.
        /// </summary>
        private static string ContractInvoiceAudit(InvoiceCancellationState state)
            => state.Contract is null ? string.Empty
                : $" · Satış Sözleşmesi ID: {state.Contract.Contract} · Kalem ID: {state.Contract.Line}";

        private async Task<SalesContractInvoiceLink?> ReadSalesContractLink(
            SqlConnection connection, SqlTransaction transaction,
            Dictionary<string, object?> header, CancellationToken ct,
            CustomerAccess? allowed = null)
        {
            int contract = (int)N(header, "SozlesmeId");
            int line = (int)N(header, "SozlesmeDetayId");
            // Both IDs zero or negative means the invoice has no contract link and null is
            // returned.
            if (contract <= 0 && line <= 0) return null;
            // Only one ID set, for example SozlesmeId 12 with SozlesmeDetayId 0, is a broken link
            // and is rejected.
            if (contract <= 0 || line <= 0)
                throw new CardRuleException("Faturanın satış sözleşmesi/kalem bağlantısı eksik. Bağlı kayıtlar değiştirilmedi.");
            ErpIdentity identity = await identities!.FindAsync(menu!.AktifKullanici.Id, ct)
                ?? throw new ErpAccessDeniedException();
            // A scope passed in by the caller wins; otherwise the active user's customer scope for
            // the current company is loaded.
            CustomerAccess scope = allowed
                ?? await identities.CustomerScopeAsync(identity, menu.SirketNo, ct);
            // HOLDLOCK keeps the contract and line rows locked until the transaction ends, so the
            // link checked here cannot change before the later write.
            var links = await Rows(connection, transaction,
                "SELECT s.Id ContractId,s.CariId CustomerId,d.Id LineId FROM dbo.SatisSozlesmeleri s WITH(HOLDLOCK) JOIN dbo.SatisSozlesmeDetaylari d WITH(HOLDLOCK) ON d.SozlesmeId=s.Id WHERE s.Id=@contract AND d.Id=@line AND s.SirketKodu=@company",
                ct,
                 new("@contract", contract), new("@line", line), new("@company", menu.SirketNo));
            // No matching row raises CardRuleException. More than one row makes SingleOrDefault
            // throw InvalidOperationException.
            Dictionary<string, object?> link = links.SingleOrDefault()
                ?? throw new CardRuleException("Faturanın satış sözleşmesi bağlantısı bu şirkette doğrulanamadı. Bağlı kayıtlar değiştirilmedi.");
            using SqlCommand query = new() { Connection = connection, Transaction = transaction, CommandTimeout = settings!.CommandTimeoutSeconds };
            // The customer-scope filter is built for alias c on this same command. The contract's
            // customer must pass it within the company; any count other than one means access is
            // denied.
            string customerWhere = SqlAccessScope.Customer(query, scope, "c");
            query.CommandText = $"SELECT c.CariId FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.CariId=@customer AND c.SirketKodu=@company AND {customerWhere}";
            query.Parameters.AddWithValue("@customer", (int)N(link, "CustomerId"));
            query.Parameters.AddWithValue("@company", menu.SirketNo);
            var visible = await SqlRowReader.Read(query, ct);
            if (visible.Count != 1) throw new ErpAccessDeniedException();
            // Stores a version fingerprint of the link row in the caller's header dictionary, so
            // the header is changed as a side effect.
            header["WebSalesContractFingerprint"] = CardRecordValues.Version(link);
            return new(contract, line, (int)N(link, "CustomerId")) { Access = scope };
        }

        private async Task ApplyContractInvoiceLifecycle(
            SqlConnection connection, SqlTransaction transaction,
            InvoiceCancellationState state, string action, CancellationToken ct)
        {
            // This is the same skip rule ValidateContractInvoiceLifecycle applies, so validation
            // and the write cover the same cases.
            if (state.Contract is null || (action == "delete" && N(state.Header, "Durumu") == 1)) return;
            SalesContractInvoiceLink link = await ReadSalesContractLink(connection, transaction, state.Header, ct)
                ?? throw new ErpAccessDeniedException();
            // Selects the debt row with the freshly read access. A null result means there is
            // nothing to adjust and nothing is written.
            Dictionary<string, object?>? debt = SalesContractInvoiceLedger
                .Select(state.ContractDebts, link.Access, action != "restore");
            if (debt is null) return;
            decimal oldDebt = N(debt, "Borc");
            // The as decimal? cast yields null when the stored value is not a boxed decimal, for
            // example DBNull.
            decimal? oldAmount = debt.GetValueOrDefault("DovizTutar") as decimal?;
            // Restore sends the invoice totals through Reduce, and every other action sends them
            // through Restore. Both receive the old debt, the old foreign amount, GenelToplam and
            // DovizGenelToplam.
            var adjusted = action == "restore"
                ? SalesContractInvoiceRules.Reduce(oldDebt, oldAmount,
                    N(state.Header, "GenelToplam"),
                    state.Header.GetValueOrDefault("DovizGenelToplam") as decimal?)
                : SalesContractInvoiceRules.Restore(oldDebt, oldAmount,
                    N(state.Header, "GenelToplam"),
                    state.Header.GetValueOrDefault("DovizGenelToplam") as decimal?);
            // Updates only Borc, Tutar and DovizTutar on the selected CariHareketleri row, inside
            // the caller's transaction.
            await Write(connection, transaction, "CariHareketleri", "ID",
                (int)N(debt, "ID"), new()
                {
                    { "Borc", adjusted.Debit },
                    { "Tutar", adjusted.Amount },
                    { "DovizTutar", adjusted.ForeignAmount }
                }, ct);
        }

        /// <summary>
        /// Forwards to the private Save overload with the arguments reordered, wrapped in
        /// WithWarningLog under the label Fatura. The key is built from Id and Number, for example
        /// 42:INV001.
        /// </summary>
        internal async Task<object> Save(
            InvoiceEditInput input, CancellationToken ct, bool rollbackOnly = false,
            PartialDispatchPlan? partialDispatch = null,
            SqlConnection? batchConnection = null,
            SqlTransaction? batchTransaction = null,
            bool? loadingHidden = null, int[]? importedWarehouses = null,
            string? importProgram = null, bool generatedSales = false,
            InvoiceSourceVisibility? sourceVisibility = null)
            => await WithWarningLog(async () => await Save(input, partialDispatch,
                importedWarehouses, sourceVisibility, loadingHidden,
                importProgram, generatedSales, rollbackOnly, batchConnection, batchTransaction, ct),
                rollbackOnly, "Fatura", input.Id + ":" + input.Number);

        private static string InvoiceAuditDescription(
            Dictionary<string, object?> current, Dictionary<string, object?>? old,
            int oldCount, int count, Dictionary<string, object?> customer)
        {
            string text = $"Web App · Fatura No: {Text(current, "No")} · Tür: {Text(current, "Turu")} · Tarih: {Text(current, "Tarih")} · Cari: {Text(customer, "Kodu")} / {Text(customer, "Adi")} · Belge No: {Text(current, "BelgeNo")} · Kalem: {count}";
            // For a new record each total shows its current value, for example Brut: 100. For an
            // edit it shows the old and new values, for example Brut: 100 -> 120.
            foreach (string key in new[] { "Brut", "Isk", "Net", "Kdv", "TevfikatTutar", "EkVergiTutari", "GenelToplam" })
                text += "\n" + key + ": " + (old == null ? Text(current, key) : Text(old, key) + " -> " + Text(current, key));
            if (old is not null)
            {
                // Only keys present in current are compared, so a key that exists only in old is
                // not listed. Keys starting with Duzelt, in any letter case, are left out, and
                // values are compared through RecordAuditHtml.Value.
                var changedHeaderFields = current.Where(item =>
                    !item.Key.StartsWith("Duzelt", StringComparison.OrdinalIgnoreCase)
                    && RecordAuditHtml.Value(old.GetValueOrDefault(item.Key))
                        != RecordAuditHtml.Value(item.Value)).Select(item => item.Key);
                text += "\nDeğişen başlık alanları: " + string.Join(", ", changedHeaderFields)
                    + $"\nKalem sayısı: {oldCount} -> {count}. Değişiklik öncesi başlık ve tüm kalem alanları HTML arşivindedir.";
            }
            return text;
        }

        /// <summary>
        /// Applies the configured command timeout to each record write.
        /// </summary>
        private Task<int> Write(SqlConnection c, SqlTransaction? t, string table, string key, int id,
            Dictionary<string, object?> values, CancellationToken ct)
            => SqlRecordWriter.Write(c, t, table, key, id, values, settings!.CommandTimeoutSeconds, ct);

        internal async Task<bool> ConfirmedSentCancellation(
            SqlConnection c, SqlTransaction? t,
            Dictionary<string, object?> header, CancellationToken ct)
        {
            // Only invoices flagged as sent, with Durumu 0 and Turu 7, 8 or 9, qualify. Any other
            // invoice returns false before any query runs.
            if (!Present(header.GetValueOrDefault("GibeGonderildi")) || N(header, "Durumu") != 0
                || N(header, "Turu") is not (7 or 8 or 9)) return false;
            var schema = await Rows(c, t,
                "SELECT name FROM sys.tables WHERE schema_id=SCHEMA_ID('dbo') AND name IN('Efaturalar','WebOutgoingInvoice')",
                ct);
            // Without an Efaturalar table there is no e-document to confirm, so the result is
            // false.
            if (!schema.Any(r => S(r, "name") == "Efaturalar")) return false;
            // Matches by company and invoice number and excludes rows with a nonzero
            // DemirbasBelgeId. UPDLOCK and HOLDLOCK keep the row locked until the transaction
            // ends.
            var rows = await Rows(c, t, "SELECT Id,Earsiv,GibeGonderildi,Iptal FROM dbo.Efaturalar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND FaturaNo=@number AND ISNULL(DemirbasBelgeId,0)=0", ct, new("@company", menu!.SirketNo), new("@number", S(header, "No")));
            // Requires exactly one row that is both sent and cancelled; zero rows, several rows or
            // missing flags return false.
            if (rows.Count != 1 || !Present(rows[0].GetValueOrDefault("GibeGonderildi")) || !Present(rows[0].GetValueOrDefault("Iptal")))
                return false;
            bool electronicTarget = Present(header.GetValueOrDefault("Earsivfatura"));
            var electronicReader = Present(header.GetValueOrDefault("Efatura"));
            // Exactly one of Earsivfatura and Efatura must be set on the header, and the
            // e-document's Earsiv flag must match Earsivfatura. A mismatch throws instead of
            // returning false.
            if (electronicReader == electronicTarget
                || Present(rows[0].GetValueOrDefault("Earsiv")) != electronicTarget)
                throw new CardRuleException("İptal edilen e-belgenin türü mali faturayla uyuşmuyor.");
            // Calls CustomersAsync with a permission code chosen by whether the target is
            // e-archive. The result is not used here.
            await identities!.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct,
                electronicTarget ? "16-2-1" : "16-1-2");
            if (schema.Any(r => S(r, "name") == "WebOutgoingInvoice"))
            {
                // When the outgoing queue table exists, any non-fixed-asset entry for this BelgeId
                // still in Pending, Ready, Unknown or Signed blocks the cancellation.
                var pending = await Rows(c, t, "SELECT ID FROM dbo.WebOutgoingInvoice WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeId=@id AND Demirbas=0 AND State IN('Pending','Ready','Unknown','Signed')", ct, new("@company", menu.SirketNo), new("@id", (int)N(header, "BelgeId")));
                if (pending.Count > 0)
                    throw new CardRuleException("Aktif veya sonucu belirsiz e-belge gönderimi var; önce gönderim mutabakatı yapılmalıdır.");
            }
            return true;
        }

        /// <summary>
        /// Checks Pesin, then PesinKart, then PesinVisaPos, and the first flag found wins. For
        /// example, if both Pesin and PesinKart are set, the result is cash with PesinKasaId. A
        /// null header or no flag gives open with id 0.
        /// </summary>
        private static InvoiceSettlementInput SettlementOf(Dictionary<string, object?>? header) => header is null
            ? new("open", 0)
            : Present(header.GetValueOrDefault("Pesin")) ? new("cash", (int)N(header, "PesinKasaId"))
                : Present(header.GetValueOrDefault("PesinKart")) ? new("card", (int)N(header, "PesinFirmaKKartId"))
                : Present(header.GetValueOrDefault("PesinVisaPos")) ? new("pos", (int)N(header, "PesinPosId"))
                : new("open", 0);
    }
