/*
 * Reads company-scoped e-commerce integration context: warehouse lists, an order-date flag from a
 * system database and per-integration settings rows. Every query binds the store's company code as
 * @company, and queries on the store's own connection go through Read.
 */
namespace BrivoVel.Server;
using Microsoft.Data.SqlClient; using BrivoVel.Application; using System.Data;
internal sealed class ECommerceContextStore{readonly SqlConnection _connection;readonly int _timeout;readonly string _company;
public ECommerceContextStore(SqlConnection connection,int timeout,string company){_connection=connection;_timeout=timeout;_company=company;}
internal Task<List<Dictionary<string,object?>>>Warehouses(CancellationToken ct)=>Read("SELECT ID AS id, AmbarKodu AS code, Adi AS name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu,ID",ct);
/// <summary>
/// Returns true when the company row is missing or its value is NULL or non-zero; only an explicit
/// 0 yields false. More than one matching row makes SingleOrDefault throw.
/// </summary>
internal async Task<bool>EntegraShowsOrderDate(SqlConnection system,int companyId,CancellationToken ct){var rows=await SqlRowReader.Read(system,null,"SELECT EntegraEntegrasyonTuru FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",_timeout,ct,("@id",companyId),("@company",_company));var value=rows.SingleOrDefault()?.GetValueOrDefault("EntegraEntegrasyonTuru");return value is null||Convert.ToInt32(value)!=0;}
/// <summary>
/// The mode picks the settings table and columns. An unknown mode returns null without a query, as
/// does a mode with no settings row, and TOP(1) ORDER BY Id takes the lowest-Id row when several
/// exist.
/// </summary>
internal async Task<Dictionary<string,object?>?>Options(string mode,CancellationToken ct){string? sql=mode switch{
"nop"=>"SELECT TOP(1) StokAc AS createStock, CariAc AS createCustomer,\r\n    KontrolZamanDk AS interval, ErpTarihiEntegraTarihiOlsun AS useOrderDate\r\nFROM dbo.EntegraAyarlari WHERE SirketKodu=@company ORDER BY Id",
"entegra"=>"SELECT TOP(1) StokAc AS createStock, CariAc AS createCustomer, StokKoduBarkodKullan AS useBarcode,\r\n    KontrolZamanDk AS interval, ErpTarihiEntegraTarihiOlsun AS useOrderDate,\r\n    FiyatGuncelle AS updatePrice, StokGuncelle AS updateStock, EntegraMusteriKoduKullan AS useCustomerCode\r\nFROM dbo.EntegraAyarlari WHERE SirketKodu=@company ORDER BY Id",
"sentos"=>"SELECT TOP(1) StokAc AS createStock, CariAc AS createCustomer, StokKoduBarkodKullan AS useBarcode,\r\n    KontrolZamanDk AS interval, ErpTarihiSentosTarihiOlsun AS useOrderDate\r\nFROM dbo.SentosAyarlari WHERE SirketKodu=@company ORDER BY Id",
_=>null};var rows=sql==null?null:await Read(sql,ct);return rows?.SingleOrDefault();}
Task<List<Dictionary<string,object?>>>Read(string sql,CancellationToken ct)=>SqlRowReader.Read(_connection,null,sql,_timeout,ct,("@company",_company));
}
