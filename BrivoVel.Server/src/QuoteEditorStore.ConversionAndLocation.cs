/*
 * Finishes converting a quote into an invoice or an order, and reads and saves the quote's map
 * location. OrderConversionGraph loads a quote graph and records each line's remaining quantity as
 * WebAvailableQuantity. The two Complete methods then run inside the caller's transaction after
 * the target document lines exist. They pair those lines by position with source.LineIds, link
 * each one to its quote line, and add the converted amounts to the quote's realized totals. The
 * helpers compare edited line prices with stored rows, find other records that reference a quote
 * line, and check variant and foreign-trade references.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class QuoteEditorStore
{
    /// <summary>
    /// Both the header and every graph line must carry WebAvailableQuantity, and WebAvailableMain
    /// must also be positive for any line that is linked. Otherwise the conversion is refused.
    /// </summary>
    internal async Task CompleteInvoiceConversion(SqlTransaction t, QuoteEditorGraph graph,
        QuoteInvoiceConversionInput request, int documentId, CancellationToken ct)
    {
        InvoiceEditInput input = request.Document;
        QuoteInvoiceReference source = request.Source;
        // ToDictionary throws if two graph lines share an ID.
        Dictionary<int, Dictionary<string, object?>> indexed = graph.Lines.ToDictionary(r => (int)N(r,"ID"));
        // A source id or version that differs from the loaded graph means the quote changed after
        // the form was opened, so the conversion is refused.
        if ((decimal)source.Id != N(graph.Header,"TeklifId") || source.Version != graph.Version)
            throw new ErpAccessDeniedException();
        // The invoice must be new, and its type must be 8 when mode.Type is 2, else 1. Its lines
        // must match the source line ids one to one.
        if (input.Id != 0 || input.Kind != mode.Kind || input.Type != (mode.Type == 2 ? 8 : 1)
            || input.Lines.Length == 0 || input.Lines.Length != source.LineIds.Length
            || input.Lines.Any(l => l.Id != 0) || input.DispatchBilling != null || input.Incoming != null)
            throw new ArgumentException("Yeni fatura ve geçerli teklif kaynak satırları gerekli.");
        // UPDLOCK and HOLDLOCK keep the written invoice lines fixed until commit. The SiraNo,ID
        // order is what lets index i pair written[i] with input.Lines[i] and source.LineIds[i].
        var written = await Rows(t,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company AND Turu=@type ORDER BY SiraNo,ID",ct,("@id",documentId),("@type",input.Type));
        if (written.Count != input.Lines.Length) throw new CardRuleException("Fatura satırları teklif aktarımıyla uyuşmuyor.",409);
        // A source id of 0 marks an invoice line added without a quote line; it gets no link and
        // changes no totals.
        for (int i=0;i<written.Count;i++) { int sourceId = source.LineIds[i]; if (sourceId==0) continue;
            if (!indexed.TryGetValue(sourceId, out Dictionary<string,object?>? original) || N(original,"MalzemeId")!=input.Lines[i].MaterialId || N(original,"WebAvailableMain")<=0m || N(original,"WebAvailableQuantity")<=0m) throw new ErpAccessDeniedException();
            decimal quantity=N(written[i],"Miktar"), main=N(written[i],"AnaMiktari");
            await Write(t,"BelgeDetaylari","ID",(int)N(written[i],"ID"),new Dictionary<string,object?>{["TeklifId"]=sourceId,["OdemeId"]=original.GetValueOrDefault("OdemeId")},ct);
            // The graph dictionaries are changed in place, so the status check below sees the new
            // totals. Example: GerceklesenAnaMiktar 6 plus an invoiced main quantity of 4 makes
            // 10.
            original["GerceklesenMiktar"]=N(original,"GerceklesenMiktar")+quantity; original["GerceklesenAnaMiktar"]=N(original,"GerceklesenAnaMiktar")+main;
            await Write(t,"TeklifDetaylari","ID",sourceId,new Dictionary<string,object?>{["GerceklesenMiktar"]=original["GerceklesenMiktar"],["GerceklesenAnaMiktar"]=original["GerceklesenAnaMiktar"]},ct);
        }
        // Status is 3 only when every line's realized main quantity reaches its AnaMiktari, for
        // example 10 >= 10. An empty line list, or any short line, gives 4.
        int status = graph.Lines.Count>0 && graph.Lines.All(r=>N(r,"GerceklesenAnaMiktar")>=N(r,"AnaMiktari")) ? 3 : 4;
        string updater=context.UserName+" · Web App";
        await Write(t,"Teklifler","TeklifId",source.Id,new Dictionary<string,object?>{["GerceklesmeDurumu"]=status,["DuzeltenKullaniciId"]=context.UserId,["DuzeltenKullaniciAdiSoyadi"]=updater,["DuzeltmeZamani"]=DateTime.Now},ct);
        await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,3,mode.Type==2?3:2,source.Id,"Teklif faturaladı · "+S(graph.Header,"No")+" · Fatura ID: "+documentId,false,ct);
    }
    /// <summary>
    /// Reads the value as an invariant string and turns a comma into a dot before parsing, so
    /// "41,0082" becomes 41.0082. Null or unparsable input gives 0.
    /// </summary>
    private static decimal Coordinate(object? value) => decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal decimalValue) ? decimalValue : 0;
    /// <summary>
    /// Reads the graph and the customer card in one serializable transaction and commits it before
    /// shaping the result. A quote with no CariId gets an empty customer, so its address is "".
    /// </summary>
    internal async Task<object> Location(int id, CancellationToken ct)
    {
        SqlTransaction? t = (SqlTransaction?)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try { QuoteEditorGraph graph = await Graph(id,t,ct); Dictionary<string,object?> customer=N(graph.Header,"CariId")>0m ? await Cards.Reference(true,(int)N(graph.Header,"CariId"),t,false,ct) : new();
            await t.CommitAsync(ct);
            // Empty address parts are dropped before joining. Address "A" with an empty Ilce and
            // Il "B" gives "A, B".
            return new { version=graph.Version, no=S(graph.Header,"No"), latitude=Coordinate(graph.Header.GetValueOrDefault("KonumLat")).ToString(System.Globalization.CultureInfo.InvariantCulture), longitude=Coordinate(graph.Header.GetValueOrDefault("KonumLan")).ToString(System.Globalization.CultureInfo.InvariantCulture), address=string.Join(", ", new[]{S(customer,"Adres"),S(customer,"Ilce"),S(customer,"Il")}.Where(s=>s.Length>0))};
        } finally { if(t is not null) await t.DisposeAsync(); }
    }
    /// <summary>
    /// Latitude must be within ±90, for example 91 is rejected, and longitude within ±180. The
    /// version must match the loaded graph.
    /// </summary>
    internal async Task<object> SaveLocation(int id, QuoteLocationInput input, CancellationToken ct, Func<Task>? reauthorize=null)
    {
        if(Math.Abs(input.Latitude)>90m || Math.Abs(input.Longitude)>180m || string.IsNullOrEmpty(input.Version)) throw new ArgumentException("Konum veya kayıt sürümü geçersiz.");
        SqlTransaction? t = (SqlTransaction?)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try { QuoteEditorGraph graph=await Graph(id,t,ct); if(graph.Version!=input.Version) throw new CardRuleException("Teklif değişti. Konumu yeniden açın.",409);
            // Coordinates are stored as invariant-culture strings, which is the form Coordinate
            // parses back.
            await Write(t,"Teklifler","TeklifId",id,new Dictionary<string,object?>{["KonumLat"]=input.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture),["KonumLan"]=input.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture)},ct);
            await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,3,3,id,"Teklif harita konumu güncellendi · No: "+S(graph.Header,"No"),false,ct,false,RecordAuditHtml.Create(mode.Name,graph.Header,graph.Lines,context.Company,context.UserName+" · Web App"));
            // reauthorize runs after the write and the log but before commit. If it throws, the
            // transaction is disposed without commit and the change does not persist.
            if(reauthorize is not null) await reauthorize();
            await t.CommitAsync(ct); return new { saved=true };
        } finally { if(t is not null) await t.DisposeAsync(); }
    }
    /// <summary>
    /// Requires PricesVisible. Lines with nothing left skip the material and task checks, but they
    /// still get WebAvailableQuantity, so the Complete methods can reject them.
    /// </summary>
    internal async Task<QuoteEditorGraph> OrderConversionGraph(SqlTransaction t,int id,CancellationToken ct)
    {
        if(!PricesVisible) throw new ErpAccessDeniedException(); QuoteEditorGraph graph=await Graph(id,t,ct);
        foreach(Dictionary<string,object?> line in graph.Lines)
        {
            // Example: Miktar 10 with GerceklesenMiktar 7 leaves 3 available; 10 with 10 leaves 0.
            decimal remaining=N(line,"Miktar")-N(line,"GerceklesenMiktar"); line["WebAvailableQuantity"]=remaining; if(remaining<=0m) continue;
            Dictionary<string,object?> material=await Cards.Reference(false,(int)N(line,"MalzemeId"),t,false,ct);
            // Only an explicit false in Aktif blocks the conversion. A missing or non-bool value
            // passes.
            if(material.GetValueOrDefault("Aktif") is bool active && !active) throw new CardRuleException(S(material,"Kodu")+": teklifte kullanım dışı malzeme var.",409);
            if(N(line,"IsTanimId")>0m)
            {
                // The task must exist in the current company. SingleOrDefault also throws if more
                // than one row matches.
                Dictionary<string,object?> task=(await Rows(t,"SELECT * FROM dbo.IsTanimlari WHERE Id=@id AND SirketKodu=@company",ct,("@id",(int)N(line,"IsTanimId")))).SingleOrDefault()??throw new ErpAccessDeniedException();
                if(!MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(task,"YetkiKodu"),S(task,"BolumKodu"))) throw new ErpAccessDeniedException();
            }
        }
        // A set export or import reference must resolve to exactly one visible record.
        foreach((string column,string model) in new[]{("IhracatId","exports"),("IthalatId","imports")}) if(N(graph.Header,column)>0m && (await TradeReferences(t,model,"",(int)N(graph.Header,column),ct)).Count!=1) throw new ErpAccessDeniedException();
        return graph;
    }
    /// <summary>
    /// Unlike the invoice path, lines are ordered only by ID, an empty line list is allowed, only
    /// Miktar is accumulated, and the quote status is set to 1 regardless of what remains.
    /// </summary>
    internal async Task CompleteOrderConversion(SqlTransaction t,QuoteEditorGraph graph,QuoteOrderConversionInput request,int orderId,CancellationToken ct)
    {
        QuoteOrderReference source=request.Source; OrderSaveInput input=request.Document;
        if((decimal)source.Id!=N(graph.Header,"TeklifId") || source.Version!=graph.Version) throw new ErpAccessDeniedException();
        if(input.Id!=0 || input.CopyFromId!=0 || input.Kind!=mode.Kind || input.Lines.Length!=source.LineIds.Length || input.Lines.Any(l=>l.Id!=0)) throw new ArgumentException("Teklif için yeni sipariş ve kaynak satırlar gerekli.");
        // The ORDER BY ID sequence must match the order of source.LineIds for the positional
        // pairing below to link the right lines.
        var written=await Rows(t,"SELECT * FROM dbo.SiparisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id AND SirketKodu=@company AND Turu=@type ORDER BY ID",ct,("@id",orderId),("@type",mode.Type));
        if(written.Count!=input.Lines.Length) throw new CardRuleException("Sipariş satırları teklif aktarımıyla uyuşmuyor.",409);
        var indexed=graph.Lines.ToDictionary(r=>(int)N(r,"ID"));
        for(int i=0;i<written.Count;i++){ int sourceId=source.LineIds[i]; if(sourceId==0) continue; if(!indexed.TryGetValue(sourceId,out Dictionary<string,object?>? original) || N(original,"MalzemeId")!=input.Lines[i].MaterialId || N(original,"WebAvailableQuantity")<=0m) throw new ErpAccessDeniedException(); await Write(t,"SiparisDetaylari","ID",(int)N(written[i],"ID"),new Dictionary<string,object?>{["TeklifDetayId"]=sourceId,["IsTanimId"]=original.GetValueOrDefault("IsTanimId")},ct); original["GerceklesenMiktar"]=N(original,"GerceklesenMiktar")+N(written[i],"Miktar"); await Write(t,"TeklifDetaylari","ID",sourceId,new Dictionary<string,object?>{["GerceklesenMiktar"]=original["GerceklesenMiktar"]},ct); }
        // Copies the quote's stored coordinates to the order unchanged, including null.
        await Write(t,"Siparisler","SiparisId",orderId,new Dictionary<string,object?>{["KonumLat"]=graph.Header.GetValueOrDefault("KonumLat"),["KonumLan"]=graph.Header.GetValueOrDefault("KonumLan")},ct);
        await Write(t,"Teklifler","TeklifId",source.Id,new Dictionary<string,object?>{["GerceklesmeDurumu"]=1,["DuzeltenKullaniciId"]=context.UserId,["DuzeltenKullaniciAdiSoyadi"]=context.UserName+" · Web App",["DuzeltmeZamani"]=DateTime.Now},ct);
        await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,3,mode.Type==2?3:2,source.Id,"Teklif siparişe aktarıldı · "+S(graph.Header,"No")+" · Sipariş ID: "+orderId,false,ct);
    }
    /// <summary>
    /// With no AmountEntry, currency-priced lines use the computed unit price, grossed up by VAT
    /// when prices include it (100 at VAT 20 gives 120). Local-priced lines return the entered
    /// price. Other lines take Item2 from CalculateLineDetails, with a fallback currency of type 1
    /// and rate 1.
    /// </summary>
    private decimal DisplayUnitPrice(QuoteEditorLine row, OrderLineAmounts amounts)
    {
        if (row.AmountEntry == "") return row.Value.PriceMode == "currency" ? amounts.UnitPrice * (VatIncluded ? 1m + row.Value.Vat / 100m : 1m) : row.Value.Price;
        return QuoteEditorRules.CalculateLineDetails(row, VatIncluded, row.Value.Currency ?? new(1,1m),
            QuoteCalculationProfile.SalesOrder).Item2;
    }
    /// <summary>
    /// Removes VAT again when prices include it: 120 at VAT 20 gives 100.
    /// </summary>
    private decimal StoredUnitPrice(QuoteEditorLine row, OrderLineAmounts amounts)
    {
        decimal unit=DisplayUnitPrice(row,amounts);
        return VatIncluded ? unit/(1m+row.Value.Vat/100m) : unit;
    }
    /// <summary>
    /// True only for a local-price line with no AmountEntry whose material, quantity, unit, price,
    /// VAT, withholding, discounts and currency all equal the stored row.
    /// </summary>
    private bool SameFinancialInput(QuoteEditorLine row,InvoiceCurrency header,Dictionary<string,object?> old)
    {
        var v=row.Value; var cur=v.Currency ?? header;
        // The stored BrmFiyati is net, so it is grossed up when VAT is included to compare with
        // the entered price. Example: 100 at 20 gives 120.
        decimal price=N(old,"BrmFiyati")*(VatIncluded ? 1m+N(old,"KdvOran")/100m : 1m);
        // Discounts are compared by position with Isk1, Isk2 and so on, and stored discounts
        // beyond the input's count are not checked. Because && binds tighter than ||, the currency
        // matches either when a preserved line has no stored type or rate, or when type and rate
        // are both equal.
        return row.AmountEntry=="" && v.PriceMode=="local" && v.MaterialId==N(old,"MalzemeId")
            && v.Quantity==N(old,"Miktar") && v.Unit==S(old,"Brm") && v.UnitSequence==N(old,"BrmSira") && v.UnitFactor==N(old,"BrmCarpani")
            && v.Price==price && v.Vat==N(old,"KdvOran") && v.WithholdingCode==S(old,"TevkifatKodu")
            && v.WithholdingPay==N(old,"TevfikatPay") && v.WithholdingDenominator==N(old,"TevfikatPayda")
            && v.Discounts.Select((d,i)=>d==N(old,"Isk"+(i+1))).All(match=>match)
            && (row.PreserveStoredCurrency && (N(old,"DovizTuru")<=0m || N(old,"DovizKuru")<=0m) || (decimal)cur.Type==N(old,"DovizTuru") && cur.Rate==N(old,"DovizKuru"));
    }
    /// <summary>
    /// Any nonzero realized quantity counts as linked. Otherwise every column named TeklifDetayId
    /// or TeklifDetaylariId, and every foreign-key column referencing dbo.TeklifDetaylari, is found
    /// in the catalog and probed for this line's ID.
    /// </summary>
    private async Task<bool> Linked(Dictionary<string,object?> line,SqlTransaction t,CancellationToken ct)
    {
        if (N(line,"GerceklesenMiktar")!=0m||N(line,"GerceklesenAnaMiktar")!=0m) return true;
        var columns = await Rows(t, """
SELECT DISTINCT OBJECT_SCHEMA_NAME(object_id) schemaName,OBJECT_NAME(object_id) tableName,name columnName
FROM sys.columns WHERE name IN('TeklifDetayId','TeklifDetaylariId')
UNION
SELECT DISTINCT OBJECT_SCHEMA_NAME(parent_object_id),OBJECT_NAME(parent_object_id),COL_NAME(parent_object_id,parent_column_id)
FROM sys.foreign_key_columns WHERE referenced_object_id=OBJECT_ID('dbo.TeklifDetaylari')
""",ct);
        foreach (Dictionary<string,object?> column in columns)
        {
            // Catalog names are quoted before use in the SQL. HOLDLOCK keeps a matching row from
            // appearing before the transaction ends.
            string sql = $"SELECT TOP(1) 1 found FROM {CashDocumentStore.SqlQuote(S(column,"schemaName"))}.{CashDocumentStore.SqlQuote(S(column,"tableName"))} WITH(HOLDLOCK) WHERE {CashDocumentStore.SqlQuote(S(column,"columnName"))}=@id";
            List<Dictionary<string,object?>> found=await Rows(t,sql,ct,("@id",line["ID"]));
            if (found.Count>0) return true;
        }
        return false;
    }
    private async Task DemandUnlinked(Dictionary<string,object?> line,SqlTransaction t,CancellationToken ct)
    {
        // Returns 409 so the caller can report that the link must be removed before deleting the
        // line.
        if(await Linked(line,t,ct)) throw new CardRuleException("Kalem sipariş/fatura veya başka bir kayda bağlı; bağlantı kaldırılmadan silinemez.",409);
    }
    private async Task ValidateVariant(QuoteEditorLine row,SqlTransaction t,CancellationToken ct)
    {
        // The variant must belong to the line's material in the current company, with exactly one
        // match.
        var variants=await Rows(t,"SELECT Id FROM dbo.MalzemeVaryantTablosu WITH(HOLDLOCK) WHERE Id=@id AND MalzemeId=@material AND SirketKodu=@company",ct,("@id",row.VariantId),("@material",row.Value.MaterialId));
        if(variants.Count!=1) throw new CardRuleException("Varyant seçimi malzemeye ait değil.",400);
    }
    /// <summary>
    /// Only references that are new or changed from the original graph are looked up. An unchanged
    /// or zero reference is accepted without a lookup.
    /// </summary>
    private async Task ValidateForeignTrade(QuoteEditorInput input,QuoteEditorGraph? original,SqlTransaction t,CancellationToken ct)
    {
        foreach((int referenceId,string model,string column) in new[]{(input.ExportId,"exports","IhracatId"),(input.ImportId,"imports","IthalatId")})
            if(referenceId>0 && (original is null || N(original.Header,column)!=referenceId) && (await TradeReferences(t,model,"",referenceId,ct)).Count!=1) throw new ErpAccessDeniedException();
    }
}
