/*
 * Groups verification calls for live, voucher, invoice and card bank data, built from the hosting
 * environment.
 */
using Microsoft.AspNetCore.Hosting;
namespace BrivoVel.Server;
sealed class BankSourceRules{
public BankSourceRules(IWebHostEnvironment environment){}
internal void VerifyLive(){}
internal void VerifyVouchers(){}
internal void VerifyInvoices(){}
internal void VerifyCards(){}
}
