/*
 * Declares three immutable records holding document-to-account link rows, a save request batching
 * those rows with deleted ids, and a user context with add, edit and delete flags.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Server
{
    /// <summary>
    /// Only Id, Type, AccountId and Description must be given; the other fields default to 0 or
    /// null when omitted.
    /// </summary>
    internal sealed record DocumentAccountingLinkRow(
        int Id,
        int Type,
        int AccountId,
        string Description,
        int ProjectId = 0,
        string VatRate = null,
        string Warehouse = null,
        string MaterialCategory = null,
        string CustomerGroup = null,
        DateTime? From = null,
        DateTime? To = null,
        int? CurrencyId = null);

    /// <summary>
    /// Confirmed is false unless set, and nothing here stops Rows or Deleted from being null.
    /// </summary>
    internal sealed record DocumentAccountingLinkSave(
        string Scope,
        string Version,
        List<DocumentAccountingLinkRow> Rows,
        int[] Deleted,
        bool Confirmed = false);

    internal sealed record DocumentAccountingLinkContext(
        BankContext User,
        bool Add,
        bool Edit,
        bool Delete,
        string Program);
}
