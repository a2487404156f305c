/*
 * Record of one part's job, nest, thickness, quantity, gross, net and seconds values.
 */
namespace BrivoVel.Application;

public sealed record LantekNewPart(string Job, string Nest, string Quality, decimal Thickness, string Operation, string Name, decimal Quantity, decimal Gross, decimal Net, decimal Seconds);
