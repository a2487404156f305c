/*
 * Takes the host environment but keeps no state, and Verify performs no work.
 */
using Microsoft.AspNetCore.Hosting;

namespace BrivoVel.Server;

internal sealed class DekontSourceRules
{
    public DekontSourceRules(IWebHostEnvironment environment) { }
    internal void Verify() { }
}
