/*
 * Carries a grid layout for a form and grid, with a scope and a confirmation flag.
 */
namespace BrivoVel.Server;
internal sealed record GridLayoutApplyAll(string Form, string Grid, GridLayoutData Layout, string Scope, bool Confirmed = false);
