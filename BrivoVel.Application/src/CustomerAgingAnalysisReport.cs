/*
 * Immutable data records for customer aging analysis: filter settings, report bands and ledger
 * movements, with no logic.
 */
using System;

namespace BrivoVel.Application;

public sealed record CustomerAgingAnalysisFilter(string Mode = "due-days", bool Fifo = true, string Status = "active", string CodeFrom = "", string CodeTo = "", int ProjectId = 0, int SalespersonId = 0, int[] Usages = null, int[] Sectors = null, int CustomerId = 0, string TaxId = "");
/// <summary>
/// Every bound is optional, so a band may be limited by dates, by day counts, or not at all.
/// </summary>
public sealed record AgingBand(string Field, string Title, DateTime? From = null, DateTime? Until = null, int? MinDays = null, int? MaxDays = null);
public sealed record AgingMovement(DateTime? Date, DateTime? Due, decimal? Debit, decimal? Credit, int Direction);
