/*
 * Immutable line record; of its ten fields, only Minutes may be null.
 */
namespace BrivoVel.Application;

public sealed record LantekNewLine(
    string Description, 
    string Quality, 
    string Operation, 
    decimal Thickness, 
    decimal Quantity, 
    decimal Count, 
    decimal Net, 
    decimal? Minutes, 
    decimal Length, 
    decimal Width);
