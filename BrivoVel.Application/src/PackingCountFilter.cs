/*
 * Immutable filter record whose value equality compares the Packages array by reference, not
 * contents.
 */
using System;

namespace BrivoVel.Application;

public sealed record PackingCountFilter(
	int[] Packages,
	int WarehouseId,
	DateTime Date,
	string Category = null,
	string CodeFrom = null,
	string CodeTo = null);
