/*
 * Checks sales invoices against an external e-invoice registry query and updates the invoices'
 * e-invoice or e-archive fields and, where needed, their customers' registration and alias, all in
 * one transaction. Work runs in two passes: per-invoice read-only snapshots that decide what to
 * change, then one serializable transaction that re-verifies every version before anything is
 * written. Registry answers are cached per tax number, so each distinct number is queried once per
 * call. Also validates extra-tax definitions on edited invoice lines and maps a line's extra tax
 * onto its stored columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
 /// <summary>
 /// The supplied query receives the company row and a trimmed tax number and returns registry
 /// aliases; an empty array means not registered, and null aborts the run.
 /// </summary>
 internal async Task<object?> CheckElectronicInvoices(string kind, InvoiceContextCommand input, Func<Dictionary<string,object?>,string,CancellationToken,Task<string[]>> query, CancellationToken ct){
  // Ids must be positive and unique, with between 1 and 100000 items, each carrying a non-empty
  // version, and the request must be confirmed.
  if(kind!="sales" || input.Action!="electronic-check" || !input.Confirmed || input.Items==null || input.Items.Length<1 || input.Items.Length>100000 || input.Items.Any(i=>i==null || i.Id<=0 || string.IsNullOrEmpty(i.Version)) || input.Items.Select(i=>i.Id).Distinct().Count()!=input.Items.Length) throw new ArgumentException("E-fatura kontrolü için tekil faturalar, güncel sürümler ve açık onay gerekir.");
  await AuthorizeContext(kind,input.Action,ct);
  using var system=menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
  var company=(await Rows(system,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id",ct,("@id",menu.AktifSirket.Id))).Single();
  using var src=menu.SirketBaglantisiOlustur(); await src.OpenAsync(ct);
  var decisions=new Dictionary<int,ElectronicCheckDecision>(); var serviceResults=new Dictionary<string,string[]>();
  // Items are visited in ascending id order in both passes. Each item gets its own short
  // serializable read that checks the version and locks the customer row with HOLDLOCK, then
  // commits before any service call, so no lock is held while the registry is queried.
  foreach(var item in input.Items.OrderBy(i=>i.Id)){ await Scope(kind,item.Id,ct); Dictionary<string,object?> header; Dictionary<string,object?> customer; using(var read=src.BeginTransaction(System.Data.IsolationLevel.Serializable)){var state=await ReadCancellation(src,read,item.Id,ct,false); header=state.Header; await ValidateInvoiceSnapshotScope(src,read,kind,header,ct); if(item.Version!=await ContextVersion(src,read,state,ct,input.Action)) throw new CardRuleException("Fatura veya cari bilgileri değişti. Kontrolü yeniden başlatın.",409); customer=(await Rows(src,read,"SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id",(int)N(header,"CariId")),("@company",menu.SirketNo))).SingleOrDefault()??new Dictionary<string,object?>(); await read.CommitAsync(ct); }
  // A missing customer or an ineligible header yields a null decision, and the invoice is later
  // reported as skipped.
  if(customer.Count==0 || !ElectronicCheckEligible(header)){ decisions[item.Id]=new ElectronicCheckDecision(item.Id,customer,null,null,false); continue;}
  // A customer already flagged as e-invoice needs no query. Its invoice is rewritten only if the
  // header flag is not yet set, and the null alias keeps the customer row untouched.
  if(Present(customer.GetValueOrDefault("Efatura"))) { decisions[item.Id]=new ElectronicCheckDecision(item.Id,customer,true,null,!Present(header.GetValueOrDefault("Efatura"))); continue;}
  // Without SirketTuru, VergiNo is used unless it is blank, in which case TckNo is used.
  // SirketTuru 0 selects TckNo, and any other value selects VergiNo. A blank result stops the
  // whole run.
  var tax=customer.GetValueOrDefault("SirketTuru") is null ? (string.IsNullOrWhiteSpace(S(customer,"VergiNo")) ? S(customer,"TckNo"):S(customer,"VergiNo")) : N(customer,"SirketTuru")==0 ? S(customer,"TckNo"):S(customer,"VergiNo"); tax=tax.Trim(); if(tax.Length==0) throw new CardRuleException("Mükellef kontrolü için carinin vergi/TCK numarası eksik. Fatura: "+S(header,"No"),409);
  // Two invoices whose customers share tax number "123" cause one query, and the second reads the
  // cached array.
  if(!serviceResults.TryGetValue(tax,out var urns)){ urns=await query(company,tax,ct) ?? throw new CardRuleException("Mükellef servisi geçerli sonuç döndürmedi; kayıtlar değiştirilmedi.",502); serviceResults[tax]=urns;}
  decisions[item.Id]=new ElectronicCheckDecision(item.Id,customer,urns.Length>0,urns.FirstOrDefault(),true);
 }
 // Nothing has been written yet. This single transaction re-reads every invoice and fails with 409
 // if any version moved during the queries, so either every planned change is written or none is.
 using var t=src.BeginTransaction(System.Data.IsolationLevel.Serializable);
 var states=new Dictionary<int,InvoiceCancellationState>();
 foreach(var item in input.Items.OrderBy(i=>i.Id)){ var state=await ReadCancellation(src,t,item.Id,ct,false); await ValidateInvoiceSnapshotScope(src,t,kind,state.Header,ct); if(item.Version!=await ContextVersion(src,t,state,ct,input.Action)) throw new CardRuleException("Sorgu sırasında fatura veya cari değişti. Hiçbir kayıt güncellenmedi; kontrolü yenileyin.",409); states[item.Id]=state; }
 var items=new List<object?>(); var skipped=new List<object?>(); var changedCustomers=new HashSet<int>(); var now=DateTime.Now; var actor=menu.AktifKullanici.DisplayName+" · Web App";
 // Reasons returned for skipped items distinguish ineligible invoices from ones whose flag is
 // already current.
 foreach(var item in input.Items.OrderBy(i=>i.Id)){ var state=states[item.Id]; var decision=decisions[item.Id]; var d=state.Header; if(decision.Electronic is null || !decision.ChangeInvoice){skipped.Add(new{id=item.Id,no=S(d,"No"),reason=decision.Electronic is null?"GİB/gizli belge/tür koşuluna uymuyor":"E-fatura işareti zaten güncel"});continue;}
  if(d.GetValueOrDefault("Tarih") is not DateTime issue) throw new ArgumentException("Fatura tarihi geçersiz.");
  // The HashSet ensures a customer shared by several invoices is logged and updated once per run.
  // The business log captures the customer's earlier field values before the update.
  if(decision.Electronic==true && decision.Alias!=null && changedCustomers.Add((int)N(decision.Customer!,"CariId"))){await ErpBusinessLog.Write(src,t,settings.CommandTimeoutSeconds,menu.SirketNo,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,2,0,(int)N(decision.Customer!,"CariId"),"Fatura e-fatura kontrolünden cari PK güncelleme",false,ct,false,RecordAuditHtml.Create("Cari e-fatura kontrolü",new[]{"CariId","Kodu","Adi","Efatura","EfaturaPkEtiketi","DuzeltenKullaniciId","DuzeltenKullaniciAdiSoyadi","DuzeltmeZamani"}.ToDictionary(k=>k,k=>decision.Customer!.GetValueOrDefault(k)),Array.Empty<Dictionary<string,object?>>(),menu.SirketNo,actor)); await Write(src,t,"Cariler","CariId",(int)N(decision.Customer!,"CariId"),new Dictionary<string,object?>{["Efatura"]=true,["EfaturaPkEtiketi"]=decision.Alias,["DuzeltenKullaniciAdiSoyadi"]=actor,["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltmeZamani"]=now},ct);}
  // Earsivfatura is always the opposite of Efatura, so an unregistered customer's invoice becomes
  // e-archive.
  await Write(src,t,"Belgeler","BelgeId",item.Id,new Dictionary<string,object?>{["Efatura"]=decision.Electronic.Value,["Earsivfatura"]=decision.Electronic==false,["EFaturaTipi"]=0,["EfaturaTipiText"]="SATIS",["EfaturaSenaryo"]=0,["EfaturaSenaryoText"]="TEMELFATURA",["EfaturaOdemeKodu"]="48",["EfaturaOdemeYazi"]="KREDIKARTI/BANKAKARTI",["EarsivInternetSatis"]=false,["DuzeltenKullaniciAdiSoyadi"]=actor,["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltmeZamani"]=now},ct);
  // Each changed invoice gets its own log row holding an HTML snapshot of its header and lines
  // taken in this transaction.
  await Write(src,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=now,["Header"]="Web App · Fatura e-fatura kontrolü",["Details"]=$"Web App · Fatura ID: {item.Id} · E-fatura: {decision.Electronic}",["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=actor,["ModuleNo"]=3,["ProgramNo"]=0,["KayitId"]=item.Id,["SirketKodu"]=menu.SirketNo,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false,["OncekiHaliHtml"]=RecordAuditHtml.Create("Fatura e-fatura kontrolü",d,state.Lines,menu.SirketNo,actor)},ct); items.Add(new{id=item.Id,electronic=decision.Electronic});
 } await t.CommitAsync(ct); return new{ok=true,items,skipped};
 }
 /// <summary>
 /// Each distinct extra tax on the lines is checked once.
 /// </summary>
 private async Task ValidateExtraTaxes(SqlConnection c,SqlTransaction t,InvoiceEditInput input,CancellationToken ct) {
  // Incoming invoices use their own validation. Otherwise an extra tax without a code may not be
  // stopaj or carry a VAT rate, and a coded one must match exactly one catalog row on VAT rate and
  // stopaj flag, or the call fails with 409.
  foreach(var tax in input.Lines.Select(l=>l.ExtraTax).OfType<InvoiceExtraTax>().Distinct()) {
   if(input.Incoming is not null) await ValidateIncomingExtraTax(c,t,tax,ct);
   else if(string.IsNullOrWhiteSpace(tax.Code)) { if(tax.Stopaj || tax.VatRate!=0) throw new ArgumentException("Ek vergi KDV/stopaj tanımı için vergi kodu seçin."); }
   else { var r=await SqlInvoiceExtraTaxCatalog.Read(c,t,settings.CommandTimeoutSeconds,ct,tax.Code); if(r.Count!=1 || N(r[0],"KdvOrani")!=tax.VatRate || Present(r[0].GetValueOrDefault("Stopaj"))!=tax.Stopaj) throw new CardRuleException("Ek vergi tanımı değişmiş veya geçersiz. Vergi kodunu yeniden seçin: "+tax.Code,409); }
  }
 }
 /// <summary>
 /// A line without an extra tax gets an empty code and zero rates. The GvStopaj columns copy the
 /// code, rate and amount only when Stopaj is set. GenelTutar is the line total minus the signed
 /// extra-tax amount from InvoiceExtraTaxRules.
 /// </summary>
 internal static void ExtraTaxLineValues(InvoiceLineInput line,InvoiceLineAmounts amount,Dictionary<string,object?> values)
{ var x=line.ExtraTax; values["EkVergiKodu"]=x?.Code??""; values["EkVergiOrani"]=x?.Rate??0m; values["EkVergiTutari"]=amount.ExtraTax; values["EkVergiKdvOrani"]=x?.VatRate??0m; values["Stopajli"]=x?.Stopaj==true; values["GvStopajKodu"]=x?.Stopaj==true?x.Code:""; values["GvStopajOrani"]=x?.Stopaj==true?x.Rate:0m; values["GvStopajTutari"]=x?.Stopaj==true?amount.ExtraTax:0m; values["GenelTutar"]=amount.Total-InvoiceExtraTaxRules.SignedAmount(line,amount.ExtraTax); }
}
