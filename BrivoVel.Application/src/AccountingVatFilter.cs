/*
 * Holds a date range and three text filters, each defaulting to "all".
 */
using System;

namespace BrivoVel.Application;

public sealed record AccountingVatFilter(DateOnly From, DateOnly To, string Source = "all", string Direction = "all", string Electronic = "all");
