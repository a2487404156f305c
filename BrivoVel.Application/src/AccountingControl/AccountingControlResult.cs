using System.Collections.Generic;

namespace BrivoVel.Application.AccountingControl;

/// <summary>
/// Denetim sonucunu kod/görünüm katmanlarından bağımsız taşıyan sözleşmedir.
/// </summary>
public sealed record AccountingControlResult(
    IReadOnlyList<AccountingControlEngine.KontrolOzetSatir> Summary,
    IReadOnlyList<AccountingControlEngine.KontrolBelgeSatir> Documents);
