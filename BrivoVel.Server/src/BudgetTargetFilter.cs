/*
 * Holds the options of a budget target query, with defaults for all but the dates.
 */
namespace BrivoVel.Server;
internal sealed record BudgetTargetFilter(System.DateTime From,System.DateTime To,string GroupBy="product",string Type="",bool Main=true,bool Other=false,bool IncludeWithoutTarget=false,string SalespersonFrom="",string SalespersonTo="",string Output="report");
