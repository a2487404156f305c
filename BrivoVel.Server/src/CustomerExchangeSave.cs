/*
 * Bundles a filter, four nullable strings, edit lines and a confirmation flag into one record.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System;
using System.Collections.Concurrent;
using ExcelDataReader;
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Confirmed is false unless given; record equality compares Lines by array reference, not by
/// element contents.
/// </summary>
internal sealed record CustomerExchangeSave(
	CustomerExchangeFilter Filter,
	string? Scope,
	string? Version,
	string? Department,
	string? Description,
	CustomerExchangeEdit[] Lines,
	bool Confirmed = false);
