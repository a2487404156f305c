/*
 * Carries an action string and a version string as one immutable value.
 */
namespace BrivoVel.Application;

public sealed record InvoiceListStateInput(string Action, string Version);
