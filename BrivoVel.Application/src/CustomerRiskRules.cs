/*
 * Sums the open-account, check, note and dispatch amounts with equal weight.
 */
namespace BrivoVel.Application;
public static class CustomerRiskRules
{
    public static decimal Total(decimal openAccount,decimal checks,decimal notes,decimal dispatches)=>openAccount+checks+notes+dispatches;
}
