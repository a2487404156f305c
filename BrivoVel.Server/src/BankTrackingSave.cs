/*
 * Carries one bank tracking save: its identity, scope, version, department, field values, optional
 * loan plan and invoice version.
 */
using BrivoVel.Application;
namespace BrivoVel.Server;
sealed record BankTrackingSave(int Id,string?Scope,string?Version,string?Department,Dictionary<string,string?>Values,LoanScheduleLine[]?Plan=null,bool AcceptPastDue=false,string?InvoiceVersion=null);
