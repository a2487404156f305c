/*
 * Carries warehouse codes together with a scope string for the purchase console.
 */
namespace BrivoVel.Server;

sealed record PurchaseConsoleWarehouses(string[]Warehouses,string Scope);
