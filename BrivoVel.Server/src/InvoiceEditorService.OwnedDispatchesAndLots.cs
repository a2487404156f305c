/*
 * Handles invoice changes that reach into linked dispatch notes and lots. It toggles a list-state
 * flag on an invoice header, runs the delete-time steps for dispatches whose FaturaId points at
 * the invoice, and serves lot lookups. For deletion, PrepareInvoiceDeleteDispatches does one of
 * two things: it validates the dispatches for removal through ValidateOwnedDispatchDeletion and
 * ValidateOwnedDispatchLinks, or it moves their lines onto the dispatches and unlinks them.
 * DeleteOwnedDispatchHeaders removes the owned headers. These methods take the caller's connection
 * and transaction, so their locks, writes and log rows commit or roll back together.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class InvoiceEditorService {
 /// <summary>
 /// Rejects a missing id or version before any database work. The version is later compared with
 /// one computed from the locked header, so a stale list row cannot overwrite a newer change.
 /// </summary>
 internal async Task<object> SetListState(string kind,int id,InvoiceListStateInput input,CancellationToken ct){ Program(kind); if(id<=0||string.IsNullOrEmpty(input.Version))throw new ArgumentException("Fatura ve güncel kayıt sürümü gerekir."); if(Demo)throw new CardRuleException("Örnek faturaların durumu değiştirilemez.");
  // The rule, chosen from the action and the user's admin flag, supplies the header column to set
  // and its date and user columns. It also gives the target value, an optional undo prefix and the
  // title used in the log.
  await menu.YukleAsync(ct);var user=menu.AktifKullanici;var rule=InvoiceListStateRules.Get(input.Action,user.Admin);
  await Scope(kind,id,ct);
  // Serializable isolation, together with UPDLOCK and HOLDLOCK on the read below, keeps the header
  // locked from the version check until commit, so two requests cannot both pass the checks.
  await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=c.BeginTransaction(IsolationLevel.Serializable);
  // A row from another company reads as not found and is reported as access denied.
  var header=(await Rows(c,t,"SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
  if(Version(header,new())!=input.Version)throw new CardRuleException("Fatura başka bir işlemle değişti. Listeyi yenileyip tekrar deneyin.");
  // SELECT * makes the row's keys mirror the table's columns, so a database lacking any of the
  // rule's columns is refused before the update is attempted.
  if(!header.ContainsKey(rule.Field)||!header.ContainsKey(rule.DateField)||!header.ContainsKey(rule.UserField))throw new CardRuleException("Bu ERP veritabanı durum alanlarını desteklemiyor.");
  // Asking for the state the invoice already has is refused rather than rewritten.
  if(Present(header.GetValueOrDefault(rule.Field))==rule.Value)throw new CardRuleException("Fatura zaten seçilen durumda. Listeyi yenileyin.");
  var now=DateTime.Now;var username=user.DisplayName+" · Web App";var values=new Dictionary<string,object?>{[rule.Field]=rule.Value,["DuzeltmeZamani"]=now,["DuzeltenKullaniciId"]=user.Id,["DuzeltenKullaniciAdiSoyadi"]=username};
  // Setting the flag stamps its date and user. Clearing it leaves the date as is and writes the
  // user column only when the rule has an undo prefix, as prefix plus "Name · Web App".
  if(rule.Value){values[rule.DateField]=now;values[rule.UserField]=username;}
  else if(rule.UndoPrefix.Length>0)values[rule.UserField]=rule.UndoPrefix+username;
  await Write(c,t,"Belgeler","BelgeId",id,values,ct);
  // The log row records the field's old and new value and is marked as a change under module 3. It
  // is written in the same transaction, so it commits only with the update.
  await Write(c,t,"Log","ID",0,new(){["Tarih"]=now,["Header"]="Web App · Fatura "+rule.Title,["Details"]="Web App · Fatura ID: "+id+" · "+rule.Field+": "+header.GetValueOrDefault(rule.Field)+" -> "+rule.Value,["KullaniciId"]=user.Id,["KullaniciAdiSoyadi"]=username,["ModuleNo"]=3,["ProgramNo"]=0,["KayitId"]=id,["SirketKodu"]=menu.SirketNo,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false},ct);
  await t.CommitAsync(ct);return new{success=true};
 }
 /// <summary>
 /// Every dispatch row pointing at the invoice is read under lock and checked against the state
 /// loaded earlier.
 /// </summary>
 async Task ValidateOwnedDispatchLinks(SqlConnection c,SqlTransaction t,InvoiceCancellationState state,CancellationToken ct){ var id=(int)N(state.Header,"BelgeId");
  foreach(var row in await Rows(c,t,"SELECT * FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE FaturaId=@id",ct,("@id",id))){
   // Headers listed as non-invoice consignment are skipped entirely.
   if(state.NonInvoiceConsignmentHeaders.Contains((int)N(row,"Id")))continue;
   // A consignment shipment tied to this invoice has to be reversed on its own first.
   if(Present(row.GetValueOrDefault("EmanetSevki"))&&state.ConsignmentHeaders.Any(d=>N(d,"Id")==N(row,"Id")))throw new CardRuleException("Faturaya bağlı emanet sevkiyatı önce geri alınmalıdır.");
   // A row from another company, or one absent from the loaded state, fails as access denied.
   if(S(row,"SirketKodu")!=menu.SirketNo||!state.Linked.Any(d=>N(d,"Id")==N(row,"Id")))throw new ErpAccessDeniedException();
   // A positive WebOtherDispatchDetails count means the dispatch also carries lines of other
   // documents.
   if(N(row,"WebOtherDispatchDetails")>0)throw new CardRuleException("İrsaliyede başka belge kalemleri var.");}
  // Repeats the count check on the snapshot rows, which also covers linked dispatches the locked
  // query did not return.
  foreach(var dispatch in state.Linked.Where(d=>N(d,"FaturaId")==id))if(N(dispatch,"WebOtherDispatchDetails")>0)throw new CardRuleException("İrsaliyede başka belge kalemleri var.");
 }
 async Task ValidateOwnedDispatchDeletion(SqlConnection c,SqlTransaction t,InvoiceCancellationState state,CancellationToken ct){ await ValidateOwnedDispatchLinks(c,t,state,ct);
  // For each owned dispatch, the user needs remove rights for its kind, every line's serials must
  // allow removal, and a dispatch flagged GibeGonderildi is refused.
  foreach(var dispatch in state.Linked.Where(d=>N(d,"FaturaId")==N(state.Header,"BelgeId"))){var kind=await DispatchKind((int)N(dispatch,"Turu"),ct);await DispatchAuthorize(kind,"remove",ct);var serialStore=new DocumentSerialStore(c,t,settings.CommandTimeoutSeconds,menu.SirketNo);foreach(var line in state.Lines.Where(l=>N(l,"IrsaliyeId")==N(dispatch,"Id")))await serialStore.ValidateRemoval(line,ct);if(Present(dispatch.GetValueOrDefault("GibeGonderildi")))throw new CardRuleException("GİB'e gönderilmiş bağlı irsaliye silinemez; irsaliyeyi koruyarak faturayı silebilirsiniz.");
   // Any table still referencing the dispatch id through these columns blocks deletion; references
   // from MalzemeFisi are excluded by the filter.
   var id=(int)N(dispatch,"Id");await SqlRecordReferenceGuard.DemandNone(c,t,settings.CommandTimeoutSeconds,"MalzemeFisleri","Id",id,new[]{"IrsaliyeId","MalzemeFisId","MalzemeFisiId"},(table,_,__)=>!string.Equals(table,"MalzemeFisi",StringComparison.OrdinalIgnoreCase),ct);
   var documents=await Rows(c,t,"SELECT TOP(1) FisId FROM dbo.MalzemeFisiDokuman WITH(HOLDLOCK) WHERE FisId=@id",ct,("@id",id));
   if(documents.Count>0)throw new CardRuleException("Bağlı irsaliyenin doküman ilişkisi var; irsaliyeyi koruyarak faturayı silebilirsiniz.");
   // Any enabled, non-system trigger on the dispatch table blocks deletion.
   var triggers=await Rows(c,t,"SELECT TOP(1) name FROM sys.triggers WHERE parent_id=OBJECT_ID(N'dbo.MalzemeFisleri') AND is_disabled=0 AND is_ms_shipped=0",ct);
   if(triggers.Count>0)throw new CardRuleException("İrsaliye tablosunda özel tetikleyici var.");
  }
 }
 /// <summary>
 /// With deleteDispatches true, nothing is moved: the dispatches are only validated and every
 /// invoice line is returned for deletion.
 /// </summary>
 async Task<List<Dictionary<string,object?>>> PrepareInvoiceDeleteDispatches(SqlConnection c,SqlTransaction t,InvoiceCancellationState state,bool deleteDispatches,CancellationToken ct){ if(deleteDispatches){await ValidateOwnedDispatchDeletion(c,t,state,ct);return state.Lines;}
  var retained=new HashSet<int>();var graph=new LotDocumentGraphStore(c,t,menu.SirketNo,settings.CommandTimeoutSeconds,3);
  foreach(var dispatch in state.Linked.Where(d=>N(d,"FaturaId")==N(state.Header,"BelgeId"))){var id=(int)N(dispatch,"Id");var lines=state.Lines.Where(l=>N(l,"IrsaliyeId")==id).ToList();
   // A line is kept by moving it to its dispatch. Its lot links are transferred, then the detail
   // row takes the dispatch id as BelgeId and Turu plus 10, matching Lots, where types of 10 or
   // more are dispatch types. For example, Turu 2 becomes 12.
   foreach(var line in lines){var detail=(int)N(line,"ID");await graph.Transfer(line,detail,id,N(line,"AnaMiktari"),line,ct);await Write(c,t,"BelgeDetaylari","ID",detail,new(){["BelgeId"]=id,["Turu"]=(int)N(line,"Turu")+10,["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",["DuzeltmeZamani"]=DateTime.Now},ct);
    // The line's serial rows get the same BelgeId and Turu so they stay with the moved detail.
    await using var serialCommand=Command(c,t,"UPDATE dbo.BelgeDetaySeriler SET BelgeId=@dispatch,Turu=@type WHERE BelgeDetayId=@detail AND SirketKodu=@company");serialCommand.Parameters.AddWithValue("@dispatch",id);serialCommand.Parameters.AddWithValue("@type",(int)N(line,"Turu")+10);serialCommand.Parameters.AddWithValue("@detail",detail);serialCommand.Parameters.AddWithValue("@company",menu.SirketNo);await serialCommand.ExecuteNonQueryAsync(ct);retained.Add(detail);}
   // Setting FaturaId to 0 detaches the kept dispatch from the invoice being deleted.
   await Write(c,t,"MalzemeFisleri","Id",id,new(){["FaturaId"]=0,["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",["DuzeltmeZamani"]=DateTime.Now},ct);
   await DispatchLog(c,t,id,"Fatura silindi; irsaliye ve lot hareketleri korundu",dispatch,lines,ct);}
  return state.Lines.Where(l=>!retained.Contains((int)N(l,"ID"))).ToList();
 }
 async Task DeleteOwnedDispatchHeaders(SqlConnection c,SqlTransaction t,InvoiceCancellationState state,CancellationToken ct){foreach(var dispatch in state.Linked.Where(d=>N(d,"FaturaId")==N(state.Header,"BelgeId"))){var id=(int)N(dispatch,"Id");
    // FaturaId in the WHERE clause makes the delete miss a dispatch that was relinked meanwhile.
    // Any count other than exactly one throws, leaving rollback to the caller's transaction.
    await using var command=Command(c,t,"DELETE dbo.MalzemeFisleri WHERE Id=@id AND SirketKodu=@company AND FaturaId=@invoice");command.Parameters.AddWithValue("@id",id);command.Parameters.AddWithValue("@company",menu.SirketNo);command.Parameters.AddWithValue("@invoice",(int)N(state.Header,"BelgeId"));int affected=await command.ExecuteNonQueryAsync(ct);if(affected!=1)throw new CardRuleException("Bağlı irsaliye değişti.");await DispatchLog(c,t,id,"Faturayla birlikte silindi",dispatch,state.Lines.Where(l=>N(l,"IrsaliyeId")==id).ToList(),ct);}}
 /// <summary>
 /// Each distinct positive lot is fetched once, outside any transaction. A line gets the lot's
 /// LOTNO only when the card exists and its material matches the line's MalzemeId; otherwise it
 /// gets an empty LotNo.
 /// </summary>
 async Task AttachLotNames(SqlConnection c,List<Dictionary<string,object?>> lines,CancellationToken ct){foreach(var id in lines.Select(l=>(int)N(l,"LotId")).Where(id=>id>0).Distinct()){var card=await LotStore.DocumentCard(c,null,id,menu.SirketNo,settings.CommandTimeoutSeconds,ct);foreach(var line in lines.Where(l=>N(l,"LotId")==id))line["LotNo"]=card==null||N(card,"MalzemeID")!=N(line,"MalzemeId")?"":S(card,"LOTNO");}}
 /// <summary>
 /// Types of 10 or more are authorised as dispatch lookups and must be among the kind's dispatch
 /// types; lower types go through the invoice lookup checks.
 /// </summary>
 internal async Task<object> Lots(string kind,int type,int materialId,string? search,CancellationToken ct){var dispatch=type>=10;
  if(dispatch){await DispatchAuthorize(kind,"lookup",ct);var types=await DispatchTypes(kind,ct);if(!types.Contains(type))throw new ErpAccessDeniedException();}else{await AuthorizeLookup(kind,ct);await ValidateDocumentList(kind,type,ct,false);}
  // A null search passes this check and is later sent as an empty string. Demo mode returns no
  // lots.
  if(materialId<=0||search?.Length>100)throw new ArgumentException("Lot aramasını kontrol edin.");if(Demo)return new{items=Array.Empty<object>()};
  var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,dispatch?DispatchDocumentTypes.Program(kind):Program(kind));
  await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
  var material=(await Rows(c,null,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",materialId),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
  // The material must fall inside the customer scope resolved for the user and program.
  if(!RecordInScope(access,material))throw new ErpAccessDeniedException();
  // This local settings row carries the company's LotBarkodlariTumuGelsin flag from the system
  // database, while this.settings below still refers to the service's field for the command
  // timeout.
  await using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);var settings=(await Rows(system,null,"SELECT LotBarkodlariTumuGelsin FROM dbo.Sirketler WHERE ID=@id",ct,("@id",menu.AktifSirket.Id))).Single();
  return new{items=await new LotStore(c,null,menu.SirketNo,this.settings.CommandTimeoutSeconds,access).DocumentChoices(materialId,Present(settings.GetValueOrDefault("LotBarkodlariTumuGelsin")),search??"",ct)};
 }
}
