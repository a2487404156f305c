/*
 * One machine's poll: its printer names and two flags, both default false.
 */
namespace BrivoVel.Server;

internal sealed record RetailAgentPoll(
	string Machine,
	string[] Printers,
	bool RestaurantPrinting = false,
	bool NcrTransfer = false);
