/*
 * Turns one source order into an invoice or dispatch document inside a single serializable
 * transaction. It authorizes the caller, loads the order's conversion graph, checks the caller's
 * version, and requires the draft to match the source header; in batch mode it may renumber the
 * draft. It then saves through the given document service on the same connection and transaction,
 * and records the conversion. When a loading order is involved, it links the new document to it
 * and logs the step. Authorization is read again before commit, and any change throws before
 * commit, so the transaction is never committed.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OrderEditorService
{
    /// <summary>
    /// numberOverride is accepted only in batch mode without a loading order, and only when the
    /// draft's NumberingMode is "batch-prefix". batchHidden requires batch mode, target "invoice"
    /// and no loading order.
    /// </summary>
    public async Task<object> CreateInvoicesFromOrders(OrderConversionInput request,string kind,CancellationToken ct,bool batch,Func<SqlConnection,SqlTransaction,CancellationToken,Task<string>>? numberOverride,bool batchHidden,InvoiceEditorService documents)
    {
        VerifyListCommands();
        if(request.Source is null || request.Document is null || request.Source.Id<=0)throw new ArgumentException("Sipariş dönüşüm kaynağı gerekli.");
        var start=await Authorize(kind,ct);
        var write=await WriteContext(start,ct);
        using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation keeps the rows read for the version check stable until commit.
        // Leaving this method without CommitAsync disposes the transaction, which rolls back the
        // saved document as well.
        using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        if(request.Source.LoadingOrderId>0)await DemandLoadingConversion(connection,transaction,start.Access,request.Source.LoadingOrderId,request.Source.Id,request.Source.Target,ct);
        var store=new OrderSaveStore(connection,write,erpSettings.CommandTimeoutSeconds,VerifyListCommands);
        var source=await store.ConversionGraph(transaction,kind,request.Source.Id,request.Source.Target,ct,batch,request.Source.LoadingOrderId,request.Source.SkipInactive);
        var header=source.Header;
        var document=request.Document;
        // The 409 status marks a concurrency conflict: the order changed after the caller read its
        // version.
        if(store.Version(source)!=request.Source.Version)throw new CardRuleException("Kaynak sipariş değişti. Dönüşüm formunu yeniden açın.",409);
        // The draft must be new (Id 0) and copy the header's customer, department, warehouse and
        // shipping branch. A null ShippingBranchId is compared as 0.
        if(document.Id!=0 || document.Kind!=kind || document.Type!=OrderConversionRules.Type(kind,request.Source.Target) || document.CustomerId!=(int)N(header,"CariId") || document.Department!=S(header,"BolumKodu") || document.WarehouseId!=(int)N(header,"AmbarId") || document.ShippingBranchId.GetValueOrDefault()!=(int)N(header,"CariSubeId") || document.DispatchBilling is not null || document.Incoming is not null)throw new ArgumentException("Sipariş dönüşümünde belge türü, cari, bölüm, ambar ve sevk şubesi kaynakla aynı olmalıdır.");
        if(numberOverride!=null)
        {
            if(!batch || request.Source.LoadingOrderId!=0 || document.NumberingMode!="batch-prefix")throw new ArgumentException("Özel toplu numara bağlamı geçersiz.");
            // Setting the mode to "manual" with template 0 lets the save keep the number produced
            // under this transaction.
            var numbered=document with{Number=await numberOverride(connection,transaction,ct),NumberingMode="manual",NumberTemplateId=0};
            document=numbered;
            // The request is rebuilt so that CompleteConversion receives the renumbered document.
            request=request with{Document=document};
        }
        if(batchHidden && (!batch || request.Source.Target!="invoice" || request.Source.LoadingOrderId!=0))throw new ArgumentException("Gizli toplu faturalama bağlamı geçersiz.");
        // Visibility is null for dispatch targets and loading-order conversions; loading-order
        // conversions pass LoadingHidden to the save instead.
        var visibility=OrderConversionRules.Dispatch(request.Source.Target) || request.Source.LoadingOrderId!=0 ? null : InvoiceSourceVisibility.FromOrder(header.GetValueOrDefault("GizliBelge") as bool?,write.CompanyOptions.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true,batchHidden);
        var created=OrderConversionRules.Dispatch(request.Source.Target)
            ? await documents.DispatchSave(new(document,request.DispatchDate),ct,false,connection,transaction)
            : await documents.Save(document,ct,false,null,connection,transaction,request.Source.LoadingOrderId>0?request.Source.LoadingHidden:null,null,null,false,visibility);
        var element=JsonSerializer.SerializeToElement(created,new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The save result is untyped, so the new id is read from its web-cased "id" property. A
        // missing property throws.
        var id=element.GetProperty("id").GetInt32();
        await store.CompleteConversion(transaction,source,request,id,ct);
        if(request.Source.LoadingOrderId>0)
        {
            // ISNULL counts a null invoiced-order total as 0, so the first conversion stores 1.
            using var loading=new SqlCommand("UPDATE dbo.Belgeler SET YuklemeemirId=@loading WHERE BelgeId=@document AND SirketKodu=@company; UPDATE dbo.YuklemeEmirleri SET FaturalanmisSiparisSayisi=ISNULL(FaturalanmisSiparisSayisi,0)+1 WHERE Id=@loading AND SirketKodu=@company",connection,transaction){CommandTimeout=erpSettings.CommandTimeoutSeconds};
            loading.Parameters.AddWithValue("@loading",request.Source.LoadingOrderId);loading.Parameters.AddWithValue("@document",id);loading.Parameters.AddWithValue("@company",menu.SirketNo);
            await loading.ExecuteNonQueryAsync(ct);
            await ErpBusinessLog.Write(connection,transaction,erpSettings.CommandTimeoutSeconds,menu.SirketNo,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,19,6,request.Source.LoadingOrderId,"Yükleme Emri Sipariş Faturalama",false,ct);
        }
        var end=await Authorize(kind,ct);
        // Snapshots are compared by version and serialized access, so any permission or record
        // change during the conversion aborts it.
        if(CardRecordValues.Version(start.User)!=CardRecordValues.Version(end.User) || CardRecordValues.Version(start.Company)!=CardRecordValues.Version(end.Company) || JsonSerializer.Serialize(start.Access)!=JsonSerializer.Serialize(end.Access))throw new ErpAccessDeniedException();
        VerifyListCommands();
        await transaction.CommitAsync(ct);
        return created;
    }
}
