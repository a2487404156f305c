/*
 * Carries one closing request for a customer's debit and credit rows.
 */
namespace BrivoVel.Server;
internal sealed record SpecialAccountClosingCommand(int CustomerId,string Scope,string Version,string Action,int[] DebitIds,int[] CreditIds,bool Confirmed=false,bool UseListedRows=false);
