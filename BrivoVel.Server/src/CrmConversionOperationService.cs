/*
 * Immutable records pairing a source identity with a customer card to save.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Record value equality compares Id, Version and Scope together.
/// </summary>
internal sealed record CrmCustomerConversionSource(int Id, string Version, string Scope);
internal sealed record CrmCustomerConversionSave(CrmCustomerConversionSource Source, SaveCustomerCard Customer);
