/*
 * Immutable record of a linked cash receipt or payment; ProjectId and SalespersonId default to
 * zero when omitted.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed record LinkedCashReceipt(bool Payment,string Department,int CustomerId,int CashId,DateTime Date,string Number,string DocumentNumber,decimal Amount,decimal ForeignAmount,int CurrencyId,decimal Rate,string Description,bool Hidden,DateTime DueDate,int ProjectId=0,int SalespersonId=0);
