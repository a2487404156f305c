/*
 * Bundles scope, version, filter and corrections, and its equality compares the Corrections array
 * by reference.
 */
namespace BrivoVel.Application;

public sealed record PackingCountSave(
	string                  Scope,
	string                  Version,
	PackingCountFilter      Filter,
	PackingCountCorrection[] Corrections,
	string                  Description = null);
