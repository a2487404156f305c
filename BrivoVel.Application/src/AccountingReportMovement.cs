/*
 * Defines an immutable record holding one accounting movement with its amounts, currency, project
 * and document references.
 */
using System;

namespace BrivoVel.Application;

/// <summary>
/// As a record, two instances compare equal only when all seventeen positional values match.
/// </summary>
public sealed record AccountingReportMovement(Int32 Id, Int32 AccountId, System.DateTime Date, Int32 Type, Int32 Status, Decimal Debit, Decimal Credit, Decimal Foreign, Int32 Currency, String CurrencyName, Int32 ProjectId, String ProjectCode, String ProjectName, String Number, String Description, String DocumentType, Int32 VoucherId);
