/*
 * Checks the customer and receipt-number references a cash or bank receipt depends on, inside the
 * caller's transaction. Demand checks that the transaction belongs to the connection and checks
 * department and hidden-record rights. Customer locks and validates the customer row, and Number
 * assigns a receipt number or verifies the given one.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Kasa/Banka makbuzları Cari Hareket Fiili üretebileceği için müşteri ve cari-fiş
/// numara tabloları komşu aggregate'in kilit/doğrulama kurallarıyla okunur.
/// </summary>
internal static class SourceReceiptReferences{
 internal static void Demand(SqlConnection connection,SqlTransaction tx,CustomerAccess access,string department,bool hidden,bool canHidden){
  if(!ReferenceEquals(tx.Connection,connection))throw new InvalidOperationException("Bağlı fiş aynı transaction içinde kaydedilmelidir.");
  // Reads as: restricted and the department is not allowed, or the record is hidden and the caller
  // lacks the hidden-record right.
  if(!access.Unrestricted&&!access.Departments.Contains(department)||hidden&&!canHidden)throw new ErpAccessDeniedException();
 }
 internal static async Task<Dictionary<string,object?>> Customer(SqlConnection connection,SqlTransaction tx,string company,CustomerAccess access,int id,bool active,bool archive,int timeout,CancellationToken ct){
  using var q=new SqlCommand("",connection,tx){CommandTimeout=timeout};
  var accessScope=SqlAccessScope.Customer(q,access,"c");
  // HOLDLOCK keeps the row locked until the transaction ends. A missing row and a row outside the
  // access scope both raise access denied.
  q.CommandText="SELECT c.* FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.SirketKodu=@company AND c.CariId=@id AND "+accessScope;
  q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@id",id);
  var row=(await SqlRowReader.Read(q,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();
  // Only an explicit false blocks; a null or non-boolean Aktif passes. On the next check, a null
  // Turu counts as 0.
  if(active&&row.GetValueOrDefault("Aktif") is bool and false)throw new CardRuleException("Cari Hesap Aktif Değil İşlem Yapılamaz!");
  if(archive&&Convert.ToInt32(row.GetValueOrDefault("Turu")??0)==90)throw new CardRuleException("Cari hesap arşivde; işlem yapılamaz.");
  return row;
 }
 /// <summary>
 /// An empty number takes the next automatic one. For EFT, if the standard EFT option previews that
 /// same number, that option is consumed as well.
 /// </summary>
 internal static async Task<string> Number(SqlConnection connection,SqlTransaction tx,ErpNumberScope scope,string number,string table,string key,int timeout,CancellationToken ct,bool eft=false){if(number==null)throw new ArgumentException("Fiş numarası geçersiz.");if(number.Length==0){number=await ErpAutomaticNumbering.Next(connection,tx,scope,timeout,ct);if(eft){var eftRows=await ErpNumbering.Read(connection,tx,scope,ct,true);var eftOption=eftRows.FirstOrDefault(r=>r.Mode=="standard");if(eftOption is not null&&eftOption.Preview==number)await ErpNumbering.Consume(connection,tx,scope,"standard",eftOption.Id,eftOption.Preview,ct,true);}return number;}
  // Table and key are inserted directly into the SQL, so only these three tables and the key ID
  // are accepted.
  if(table is not("KasaFisleri"or"CariHareketFisleri"or"BankaFisleri")||key!="ID")throw new InvalidOperationException("Fiş numara tablosu geçersiz.");
  var rows=await SqlRowReader.Read(connection,tx,$"SELECT TOP(1) [{key}] FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@number",timeout,ct,("@company",scope.Company),("@type",scope.Operation),("@number",number));
  if(rows.Count>0)throw new CardRuleException("Bu numaralı kayıtlı fiş var; numarasını değiştirin.");return number;}
}
