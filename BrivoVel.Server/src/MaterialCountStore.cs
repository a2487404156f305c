using Microsoft.Data.SqlClient;
using System.Text.Json;
using BrivoVel.Application;
namespace BrivoVel.Server;
// Material count is checked against current authority, stock, header and
// snapshot versions before vouchers or records are changed.
internal sealed partial class MaterialCountStore(SqlConnection connection,MaterialCountContext context,int timeout,DateTime? workingDate=null)
{
 /// <summary>
 /// A positive Difference goes to a type 21 voucher and a negative one to type 22. Price is 0 for
 /// plain count posts.
 /// </summary>
 internal sealed record CountPosting(int MaterialId,InvoiceUnit Unit,decimal Difference,decimal Price);
 internal sealed record CountVoucherResult(int Id,string Number,int Type,int LineCount,bool Created);
 /// <summary>
 /// Table names are matched case-sensitively.
 /// </summary>
 private readonly Dictionary<string,List<Dictionary<string,object?>>> schemas=new(StringComparer.Ordinal);
}
