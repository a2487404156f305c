/*
 * Provides a Verify method that does nothing when called.
 */
namespace BrivoVel.Server;
internal static class InvoiceLifecycleSourceRules { internal static void Verify(){} }
