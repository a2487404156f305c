/*
 * Runs the checks that must pass before an invoice is cancelled or its cancellation is reversed,
 * all inside the caller's SqlConnection and SqlTransaction. One check looks at the invoice's
 * e-document state: whether it was sent, signed, queued or typed inconsistently. One checks that
 * the party movement and payment plan attached to the invoice match what the invoice itself would
 * produce, and passes complex cases to grouped or legacy-restore validation. One scans the dbo
 * schema for any column that still references the invoice, its lines, payments or movements. Rule
 * violations are thrown as CardRuleException, so the caller can roll back; UPDLOCK and HOLDLOCK
 * hints keep the checked rows stable until the transaction ends.
 */
using System.Data;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using System.Net.Mail;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Http;
using Newtonsoft.Json;
using Microsoft.Win32;
using ExcelDataReader;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using BrivoVel.Contracts;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    private async Task ValidateCancellationElectronic(SqlConnection c, SqlTransaction t, Dictionary<string, object> header, System.Threading.CancellationToken ct)
    {
        // A confirmed, already-sent cancellation satisfies this check, so none of the later
        // e-document tests run.
        if (await ConfirmedSentCancellation(c, t, header, ct))
            return;
        bool electronic = Present(header.GetValueOrDefault("Efatura")), archive = Present(header.GetValueOrDefault("Earsivfatura"));
        if (Present(header.GetValueOrDefault("GibeGonderildi")))
            throw new CardRuleException("Fatura GİB'e gönderilmiş. Elektronik iptal/ret ve gönderim mutabakatı tamamlanmadan webden ERP iptali yapılamaz.");
        if (electronic && archive)
            throw new CardRuleException("Fatura hem e-fatura hem e-arşiv işaretli. E-belge türü tutarsızlığı giderilmeden işlem yapılamaz.");
        // Only Turu 7, 8 and 9 go on to the draft and queue checks; any other type passes only
        // when neither e-document flag is set.
        if ((int)N(header, "Turu") is not (7 or 8 or 9))
        {
            if (electronic || archive)
                throw new CardRuleException("Bu gelen/özel e-belge türünün iptal akışı henüz aktarılmadı. İşlem bu e-belge türü için henüz desteklenmiyor.");
            return;
        }
        // Reads which of the two tables exist, so the method works on databases that lack either
        // one.
        var tables = await Rows(c, t, "SELECT name FROM sys.tables WHERE schema_id=SCHEMA_ID('dbo') AND name IN('Efaturalar','WebOutgoingInvoice')", ct);
        if (tables.Any(r => S(r, "name") == "WebOutgoingInvoice"))
        {
            // UPDLOCK with HOLDLOCK keeps the matching range locked until the transaction ends, so
            // a send record cannot appear between this check and the cancellation.
            var i = await Rows(c, t, "SELECT TOP(1) ID FROM dbo.WebOutgoingInvoice WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeId=@id AND Demirbas=0", ct, ("@company", menu.SirketNo), ("@id", (int)N(header, "BelgeId")));
            if (i.Count > 0)
                throw new CardRuleException("E-belgenin gönderim işlem kaydı var. İmzalama/gönderim veya sonucu belirsiz işlem için önce e-belge gönderim mutabakatı yapılmalıdır.");
        }
        // Without the Efaturalar table a flagged invoice cannot be verified and is rejected; an
        // unflagged one passes.
        if (!tables.Any(r => S(r, "name") == "Efaturalar"))
        {
            if (electronic || archive)
                throw new CardRuleException("Kayıtlı e-belgenin gönderim/imza durumu doğrulanamıyor. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
            return;
        }
        // TOP(2) is enough to tell one match from duplicates without reading every row.
        var rows = await Rows(c, t, "SELECT TOP(2) Id,Imzalandi,GibeGonderildi,Earsiv FROM dbo.Efaturalar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND FaturaNo=@number AND ISNULL(DemirbasBelgeId,0)=0 ORDER BY Id", ct, ("@company", menu.SirketNo), ("@number", S(header, "No")));
        if (rows.Any(r => Present(r.GetValueOrDefault("GibeGonderildi"))))
            throw new CardRuleException("Kayıtlı e-belge GİB'e gönderilmiş; fatura başlığındaki gönderim işaretiyle uyuşmuyor. Önce gönderim mutabakatı yapılmalıdır.");
        if (rows.Any(r => Present(r.GetValueOrDefault("Imzalandi"))))
            throw new CardRuleException("Kayıtlı e-belge imzalanmış. İmzalı belge çözülmeden ERP iptali yapılamaz.");
        if (rows.Count > 1)
            throw new CardRuleException("Fatura numarası birden fazla e-belgeyle eşleşiyor. E-belge kayıtlarının eşleştirilmesi gerekiyor.");
        // A single draft also fails when the header has no e-document flag, or when its Earsiv
        // flag differs from the header's. Example: header Efatura set and Earsivfatura unset,
        // draft Earsiv set, gives true != false, which throws.
        if (rows.Count == 1 && ((!electronic && !archive) || Present(rows[0].GetValueOrDefault("Earsiv")) != archive))
            throw new CardRuleException("Faturanın e-belge türü kayıtlı taslakla uyuşmuyor. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
    }

    private async Task ValidateCancellationEntries(SqlConnection c, SqlTransaction t, InvoiceCancellationState state,
        System.Threading.CancellationToken ct, bool deleting = false, int? legacyPartyProjectId = null)
    {
        var header = state.Header;
        // With Durumu equal to 1 the checks expect the recorded cancellation posting rather than
        // live open movements.
        var cancelling = N(header, "Durumu") == 1;
        if (state.Party != null)
        {
            if (state.Movements.Count != 0 || state.Plans.Count != 0)
                throw new CardRuleException("Banka/personel faturasına ayrıca cari/ödeme hareketi bağlı.");
            // A missing posting or a posting without a Party yields a null Kind, which never
            // equals the state's Kind, so it throws. The check is skipped when deleting.
            if (cancelling && !deleting && (await ReadCancellationPosting(c, t, state, ct, legacyPartyProjectId))?.Party?.Kind != state.Party.Kind)
                throw new CardRuleException("Banka/personel faturası için özgün iptal kanıtı bulunamadı. Geri alma öncesinde kaynak kayıt ilişkisi doğrulanmalıdır.");
            return;
        }
        if (cancelling)
        {
            // The result is not used here; the LegacyRestore test right after reads state.
            await ReadCancellationPosting(c, t, state, ct);
            if (state.LegacyRestore != null)
            {
                await ValidateLegacyRestorePlan(c, t, state, ct, !deleting);
                return;
            }
            if (state.Movements.Count != 0 || state.Plans.Count != 0)
                throw new CardRuleException("İptal faturada cari/ödeme hareketi hâlâ var. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
            return;
        }
        // Any non-simple arrangement goes to grouped validation: several movements or plans, a
        // project on a movement, a line with OdemeId, a plan amount differing from GenelToplam, or
        // a plan due date differing from the header Vade.
        if (state.Movements.Count > 1 || state.Movements.Any(m => N(m, "ProjeId") > 0) || state.Plans.Count > 1
            || state.Lines.Any(l => N(l, "OdemeId") > 0)
            || state.Plans.Any(p => !InvoiceLegacyRestoreRules.SameDocumentMoney(N(p, "Tutar"), N(header, "GenelToplam"))
                || (p.GetValueOrDefault("Vade") is DateTime vd && vd != (DateTime)header["Vade"])))
        {
            await ValidateGroupedCancellationEntries(c, t, state, ct);
            return;
        }
        // Reached only when the simple shape holds; zero movements or zero plans are still
        // rejected here.
        if (state.Movements.Count != 1 || state.Plans.Count != 1)
            throw new CardRuleException("İptal için tek açık cari hareket ve tek basit ödeme hareketi gerekir. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
        var movement = state.Movements.Single();
        var plan = state.Plans.Single();
        if (!PlannedPaymentMatches(header, movement))
            throw new CardRuleException("Cari hareket planlanan ödeme bilgisi faturayla uyuşmuyor.");
        // Rebuilds the movement this invoice would post and compares ten fields exactly; a changed
        // AcikTutar, for example, shows the movement was partly closed.
        var b = await CancellationExpectedMovement(c, t, header, (int)N(header, "BelgeId"), ct);
        foreach (var f in new[] { "Turu", "CariId", "GirisCikisKodu", "Tutar", "Borc", "Alacak", "AcikTutar",
            "DovizTuru", "DovizKuru", "DovizTutar" })
        {
            if (N(movement, f) != N(b, f))
                throw new CardRuleException("Cari hareket tutarı/dövizi/kapatma durumu fatura ile uyuşmuyor. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
        }
        // The company check throws an access error rather than a rule error.
        if (S(movement, "SirketKodu") != menu.SirketNo || S(plan, "SirketKodu") != menu.SirketNo)
            throw new ErpAccessDeniedException();
        // Allowed columns are the expected movement's keys plus ID, KayitTarihi and
        // KaydedenKullanici. Any other column holding a present value rejects the movement.
        var allowed = new HashSet<string>(b.Keys.Concat(["ID", "KayitTarihi", "KaydedenKullanici"]), StringComparer.OrdinalIgnoreCase);
        if (movement.Any(p => !allowed.Contains(p.Key) && Present(p.Value)))
            throw new CardRuleException("Cari hareket proje, tahsilat/onay veya özel bağlantı içeriyor. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
        // The expected plan is built with the movement's ID, so the plan's CariHareketId must
        // point at this exact movement.
        var d = CustomerPaymentPlan(header, (int)N(header, "BelgeId"), (int)N(movement, "ID"), N(header, "GenelToplam"));
        foreach (var f in new[] { "CariId", "DovizTuru", "OdemeId", "CariHareketId", "KarsiIslemId", "KarsiIslemCariHareketId" })
        {
            if (N(plan, f) != N(d, f))
                throw new CardRuleException("Ödeme hareketi kapatılmış, taksitli veya değişmiş. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
        }
        // Amounts use SameDocumentMoney rather than the exact != comparison applied to the
        // identifier fields above.
        if (!InvoiceLegacyRestoreRules.SameDocumentMoney(N(plan, "Tutar"), N(d, "Tutar")) || !InvoiceLegacyRestoreRules.SameDocumentMoney(N(plan, "DovizTutari"), N(d, "DovizTutari")))
            throw new CardRuleException("Ödeme hareketi tutarı/dövizi faturayla uyuşmuyor.");
        var allowedPlan = new HashSet<string>(d.Keys.Append("ID"), StringComparer.OrdinalIgnoreCase);
        // The plan's Vade must be a DateTime equal to the header's; a null or non-date value
        // throws.
        if (plan.Any(p => !allowedPlan.Contains(p.Key) && Present(p.Value))
            || plan.GetValueOrDefault("Vade") is not DateTime vd || vd != (DateTime)header["Vade"])
            throw new CardRuleException("Ödeme hareketi özel veri içeriyor veya vadesi değişmiş.");
        await Task.CompletedTask;
    }

    private async Task ValidateCancellationReferences(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, System.Threading.CancellationToken ct)
    {
        // Finds candidate reference columns in two ways, by naming convention and by declared
        // foreign keys to the four root tables. Each column gets a Root naming the ID set it
        // points at, and UNION drops pairs found both ways.
        var refs = await Rows(c,t,@"SELECT tb.name [Table],cl.name [Field],
            CASE WHEN cl.name IN('BelgeId','FaturaId','FaturaBelgeId') THEN 'header'
                 WHEN cl.name LIKE '%BelgeDetayId' OR cl.name LIKE '%FaturaDetayId' THEN 'line'
                 WHEN cl.name IN('OdemeHareketId','OdemeHareketleriId') THEN 'payment' ELSE 'movement' END [Root]
            FROM sys.tables tb JOIN sys.columns cl ON cl.object_id=tb.object_id JOIN sys.schemas s ON s.schema_id=tb.schema_id
            WHERE s.name='dbo' AND (cl.name IN('BelgeId','FaturaId','FaturaBelgeId','CariHareketId','KarsiIslemCariHareketId','CariHareketBorcId','CariHareketAlacakId','OdemeHareketId','OdemeHareketleriId') OR cl.name LIKE '%BelgeDetayId' OR cl.name LIKE '%FaturaDetayId')
            UNION SELECT tb.name,cl.name,CASE WHEN f.referenced_object_id=OBJECT_ID('dbo.Belgeler') THEN 'header' WHEN f.referenced_object_id=OBJECT_ID('dbo.BelgeDetaylari') THEN 'line' WHEN f.referenced_object_id=OBJECT_ID('dbo.OdemeHareketleri') THEN 'payment' ELSE 'movement' END
            FROM sys.foreign_key_columns f JOIN sys.tables tb ON tb.object_id=f.parent_object_id JOIN sys.columns cl ON cl.object_id=tb.object_id AND cl.column_id=f.parent_column_id JOIN sys.schemas s ON s.schema_id=tb.schema_id
            WHERE s.name='dbo' AND f.referenced_object_id IN(OBJECT_ID('dbo.Belgeler'),OBJECT_ID('dbo.BelgeDetaylari'),OBJECT_ID('dbo.CariHareketleri'),OBJECT_ID('dbo.OdemeHareketleri'))", ct);
        foreach (var r in refs)
        {
            var table = S(r,"Table"); var f=S(r,"Field"); var h=S(r,"Root");
            // The skipped pairs below are excluded from the scan, so they never count as external
            // links.
            if(table=="BelgeDetaySeriler" && ((f=="BelgeId" && h=="header") || (f=="BelgeDetayId" && h=="line"))) continue;
            if(LotDocumentGraphStore.OwnReference("dbo",table,f) && h=="line") continue;
            if(table=="Belgeler" && f=="BelgeId") continue;
            if(table=="BelgeDetaylari" && f=="BelgeId") continue;
            if(table=="WebOutgoingOutput" && f=="BelgeId" && h=="header") continue;
            if(table=="CariHareketleri" && h=="movement" && f=="ID") continue;
            // Root subqueries: header is the invoice id itself, lines are limited to Turu<10,
            // payments to ModulNo=3 and movements to HareketModul=3.
            var root = h == "header" ? "SELECT @id" : h == "line" ? "SELECT ID FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu<10" : h == "payment" ? "SELECT ID FROM dbo.OdemeHareketleri WHERE ModulNo=3 AND BelgeId=@id" : "SELECT ID FROM dbo.CariHareketleri WHERE HareketModul=3 AND HareketBelgeId=@id";
            // The invoice's own payment rows in this company are excluded so they are not reported
            // as foreign links.
            var accounting = table=="OdemeHareketleri" ? " AND ID NOT IN(SELECT ID FROM dbo.OdemeHareketleri WHERE BelgeId=@id AND ModulNo=3 AND SirketKodu=@company)" : "";
            if(table=="MalzemeFisleri" && f=="FaturaId" && h=="header" && state.Linked.Count+state.ConsignmentHeaders.Count>0)
                accounting += " AND Id NOT IN(" + string.Join(',',state.Linked.Concat(state.ConsignmentHeaders).Select(d=>(int)N(d,"Id")).Distinct()) + ")";
            // When Contract is null the parameters default to 0 and this filter is not added.
            if(table=="SatisSozlesmeDetaylari" && f=="FaturaId" && h=="header" && state.Contract!=null)accounting+=" AND NOT(Id=@contractLine AND SozlesmeId=@contract)";
            // Party rows stored for this table are excluded by the value in each row's Key column.
            if(h=="header"&&state.Party!=null){var rows=state.Party.Rows.Where(r=>r.Table==table).ToArray();if(rows.Length!=0)accounting+=" AND ID NOT IN("+string.Join(',',rows.Select(r=>(int)N(r.Data,r.Key)))+")";}
            if(table=="MalzemeFisleri" && f=="FaturaId" && h=="header" && state.NonInvoiceConsignmentHeaders.Length!=0)
                accounting += " AND Id NOT IN(" + string.Join(',',state.NonInvoiceConsignmentHeaders) + ")";
            if(table=="RestaurantAdisyonlar" && f=="KapanisBelgeId" && h=="header" && state.Settlement?.Retail is {} retail)
                accounting += " AND Id NOT IN(" + string.Join(',',retail.Headers.Select(r=>(int)N(r,"Id"))) + ")";
            // Q wraps the identifiers. TOP(1) suffices because existence alone decides, and
            // HOLDLOCK keeps the range locked so no new reference appears before commit.
            var sql = $"SELECT TOP(1) 1 N FROM dbo.{Q(table)} WITH(HOLDLOCK) WHERE {Q(f)} IN({root}){accounting}";
            // All four parameters are passed for every query, even when its SQL uses only @id.
            var rf = await Rows(c,t,sql,ct,("@id",(int)N(state.Header,"BelgeId")),("@company",menu.SirketNo),("@contractLine",state.Contract?.Line??0),("@contract",state.Contract?.Contract??0));
            // The first referencing table found aborts the whole check.
            if(rf.Count>0) throw new CardRuleException("Faturanın dış bağlantısı var: "+table+". Bağlı kayıtlar çözülmeden iptal/geri alma yapılamaz.");
        }
    }
}
