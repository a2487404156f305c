/*
 * Positional record grouping one posting's kind, date, detail id, description, tri-state Hidden
 * flag and lines; record equality compares Lines by reference, not content.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Application.AccountingCodes;

public sealed record FinancePostingPlan(
    DocumentAccountingKind Kind,
    DateTime Date,
    int DetailId,
    string Description,
    bool? Hidden,
    IReadOnlyList<DocumentAccountingProjection.MuhasebeFisDetayi> Lines);
