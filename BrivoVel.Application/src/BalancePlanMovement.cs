/*
 * Immutable record of one account's dated movement with Debit, Credit, Type and a nullable Hidden.
 */
using System;

namespace BrivoVel.Application;

public sealed record BalancePlanMovement(int AccountId, DateTime Date, int Type, bool? Hidden, decimal Debit, decimal Credit);
