using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Imports whose e-document draft comes from the source rather than from the editor: their
/// electronic kind follows the company and customer flags, and the scenario is the one on the
/// customer card.
/// </summary>
internal static class ImportedElectronicDrafts
{
    internal static bool UsesSourceDraft(string? importProgram) => importProgram is "98-014-12" or "98-014-13" or "98-014-04" or "98-014-06";

    /// <summary>
    /// Any scenario the ERP knows is accepted from the source; every other rule is the editor's.
    /// </summary>
    internal static void Validate(InvoiceElectronicInfo info, string medium, InvoiceEditInput input, InvoiceAmounts amounts)
    {
        if (info.Scenario < 0 || info.Scenario >= InvoiceElectronicRules.Scenarios.Length) throw new ArgumentException("E-fatura senaryosu geçersiz.");
        InvoiceElectronicRules.Validate(medium == "efatura" && info.Scenario > 1 ? info with { Scenario = 1 } : info, medium, input, amounts);
    }
}
