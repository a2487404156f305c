/*
 * Immutable positional records that bundle request inputs for purchase difference and adjustment
 * operations; every record carries Scope and Version strings alongside its own fields.
 */
using System;

namespace BrivoVel.Server;

internal sealed record PurchaseDifferenceParameters(string Scope, string Version, string Code0, string Code1, string Code8, string Code18);
internal sealed record PurchaseDifferenceInvoice(string Scope, string Version, int Id, Application.InvoiceEditInput Document);
/// <summary>
/// Id defaults to 0 when the caller omits it.
/// </summary>
internal sealed record PurchaseDifferenceCalculate(string Scope, string Version, DateTime From, DateTime To, int Mode, bool Recheck, int Id = 0);
/// <summary>
/// AssignPrice and ExcludeVat default to false unless set explicitly.
/// </summary>
internal sealed record PurchaseAdjustmentSave(string Scope, string Version, int InvoiceId, int[] LineIds, PurchaseAdjustmentSource[] Sources, string Description, bool AssignPrice = false, bool ExcludeVat = false);
