/*
 * Batch of TaxCodeChange rows sent together with one version string.
 */
namespace BrivoVel.Application;

public sealed record TaxCodeSave(string Version, TaxCodeChange[] Rows);
