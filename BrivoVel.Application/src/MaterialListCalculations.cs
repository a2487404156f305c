/*
 * Computes a document unit price from net plus expenses, minus price-difference income, divided by
 * quantity.
 */
namespace BrivoVel.Application;
public static class MaterialListCalculations
{
 /// <summary>
 /// A null quantity gives null, a zero quantity divides by 1, and null amounts count as zero.
 /// </summary>
 public static decimal? LastDocumentPrice(decimal? net,decimal? warehouseExpenses,decimal? expenses,decimal? foreignTrade,decimal? priceDifferenceIncome,decimal? quantity)=>quantity==null?null:((net??0)+(warehouseExpenses??0)+(expenses??0)+(foreignTrade??0)-(priceDifferenceIncome??0))/(quantity==0?1:quantity.Value);
}
