/*
 * Gates edits of an existing invoice. `Warnings` lists a keyed prompt for each flag that is set
 * (sent, archived, controlled). `Demand` rejects installment documents outright and otherwise
 * requires a matching acknowledgement for every flag that is set.
 */
using System;
namespace BrivoVel.Application;

public sealed record InvoiceEditAcknowledgements(bool Sent = false, bool Archived = false, bool Controlled = false);
public sealed record InvoiceEditWarning(string Key, string Message);

public static class InvoiceEditPolicy
{
    public static System.Collections.Generic.IReadOnlyList<InvoiceEditWarning> Warnings(bool sent, bool archived, bool controlled)
    {
        var w = new System.Collections.Generic.List<InvoiceEditWarning>();
        if (sent) w.Add(new("sent", "Fatura GİB'e gönderilmiş. Değiştirilsin mi?")); if (archived) w.Add(new("archived", "Fatura arşivlenmiş. Değiştirilsin mi?")); if (controlled) w.Add(new("controlled", "Fatura kontrol edilmiş. Değiştirilsin mi?"));
        return w;
    }
    public static void Demand(bool sent, bool installments, bool archived, bool controlled, InvoiceEditAcknowledgements? acknowledged)
    {
        // Installments are checked first and cannot be acknowledged away. A null acknowledgements
        // record fails whenever any flag is set, and flags that are not set need no
        // acknowledgement.
        DemandInstallments(installments); if (sent && acknowledged?.Sent != true || archived && acknowledged?.Archived != true || controlled && acknowledged?.Controlled != true) throw new ArgumentException("Belgenin gönderim, arşiv veya kontrol uyarılarını onaylayıp yeniden deneyin.");
    }
    public static void DemandInstallments(bool installments) { if (installments) throw new ArgumentException("Belge taksitlendirilmiş. Düzenlemek için taksitleri iptal edin."); }
}
