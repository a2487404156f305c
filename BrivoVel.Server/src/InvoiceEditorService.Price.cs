/*
 * Builds a price quote for one material on a date and unit sequence, optionally for a customer.
 * After lookup authorization and argument checks, demo mode returns a fixed sample. Otherwise the
 * material and customer rows come from the company connection and the company row from the system
 * connection, and each is checked against the user's customer access. ErpPricingService.Quote does
 * the pricing, and the result is then extended with the customer's material code and default
 * measurements.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    internal async Task<object> Price(string kind,int materialId,int customerId,DateTime date,int sequence,CancellationToken ct,string? contextProgram=null,string? pricingKind=null,ErpPricePurpose purpose=ErpPricePurpose.Sales)
    {
        await AuthorizeLookup(kind,ct,contextProgram);
        // A customerId of 0 means no customer, and only unit sequences 1 to 4 are accepted.
        if(materialId<=0||customerId<0||sequence is<1 or>4)throw new ArgumentException("Fiyat bağlamı geçersiz.");
        if(pricingKind is not(null or "sales" or "purchases"))throw new ArgumentException("Fiyat türü geçersiz.");
        // For example, a sales quote with sequence 2 gives 100 × 12 = 1200; a purchases quote with
        // sequence 1 gives 80.
        if(Demo)return new{UnitPrice=((pricingKind??kind)=="sales"?100m:80m)*(sequence==2?12:1),Description="Örnek fiyat",Kdv=5};
        var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,contextProgram??Program(kind));
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // A material that is missing, inactive or of Turu 5 raises the same access-denied error as
        // a forbidden one.
        var material=(await Rows(c,null,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company AND (Aktif IS NULL OR Aktif=1) AND Turu<>5",ct,("@id",materialId),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
        EnsureRecordAccess(material,access,false);
        var unit=InvoiceUnits.Read(material).SingleOrDefault(x=>x.Sequence==sequence)??throw new ArgumentException("Birim tanımı geçersiz.");
        Dictionary<string,object> customer=null;
        if(customerId>0){customer=(await Rows(c,null,"SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company AND (Aktif IS NULL OR Aktif=1)",ct,("@id",customerId),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();EnsureRecordAccess(customer,access,true);}
        using var s=menu.SistemBaglantisiOlustur();await s.OpenAsync(ct);
        var company=(await Rows(s,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id",ct,("@id",menu.AktifSirket.Id))).Single();
        var scale=await PriceScale(c,ct);
        // pricingKind, when given, overrides kind, and the chosen unit's Factor scales the quote.
        var quote=await new ErpPricingService(c,menu.SirketNo,settings.CommandTimeoutSeconds).Quote(material,customer,company,pricingKind??kind,date,unit.Factor,scale,ct,purpose);
        return quote with{CustomerMaterialCode=await InvoiceCustomerMaterialCode.Read(c,null,settings.CommandTimeoutSeconds,materialId,customerId,ct),Measurements=DocumentMeasurementReader.Defaults(material)};
    }
}
