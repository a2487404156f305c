/*
 * Positional record holding one machine's report on a job: claim, outcome, progress count and
 * optional path and files.
 */
using System;

namespace BrivoVel.Server;

internal sealed record RetailAgentAck(
	Guid Id,
	string Machine,
	string Claim,
	string Outcome,
	int Done,
	string? Path = null,
	RetailAgentFile[]? ReadFiles = null);
